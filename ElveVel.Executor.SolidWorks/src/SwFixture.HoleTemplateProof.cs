/*
 * ProveHoleTemplate copies a saved part into a fresh output folder, binds to an empty SolidWorks
 * instance by process id and opens the copy, then runs whichever optional edit phases the JSON
 * controls name, always in the order written below. The phases are: legacy seed creation,
 * orphan-equation cleanup, global creation, driver seeding, library insertion with placement,
 * dissolve, repositioning and remapping, size changes, retargeting, origin and constraint cleanup,
 * global edits, native seed preparation and seed equation trimming. It ends by saving either a
 * library feature file or the working copy and reopening that file. The local helpers mark,
 * timingUntil and artifactProgress share the result object, the timings array and a
 * diagnostic-time counter, and result.json is rewritten after each recorded stage. The finally
 * block closes what was opened, compares the source and any inserted library against their
 * starting hashes, and throws if the source changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SwConst = SolidWorks.Interop.swconst;
using SwSld = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>Bounded proof-fixture operations. Private and SolidWorks COM only.</summary>
    public static partial class SwFixture
    {
        /// <summary>
        /// Returns result only when every requested phase succeeds. Each failed check throws
        /// SwExportFailure with a category such as precondition, native_step or save_failed and a
        /// message. Any exception that reaches the catch block is first recorded in result. Each
        /// phase runs only when its key is present in the controls object, so an empty controls
        /// object just opens, saves and reopens the copy.
        /// </summary>
        public static JsonValue.Object ProveHoleTemplate(
            int pid, string source, string controlsPath, string output)
        {
            // Hole type codes compared against a Wizard definition's Type. The first three are the
            // only types the legacy seed builder accepts. tapHole and counterTapHole choose which
            // drill diameter property a size-change bore update writes, and how many equations
            // seed trimming expects.
            const int plainHole = 0;
            const int counterboredHole = 2;
            const int drilledHole = 5;
            const int tapHole = 46;
            const int counterTapHole = 48;
            // Results of IDimension.GetType for distance and angle. Driver and marker checks
            // compare against them, so each named dimension must be of the quantity the controls
            // declare.
            const int distanceParameter = 0;
            const int angleParameter = 1;
            // libraryFeatureDefinition is passed to CreateDefinition to obtain library feature
            // data. allFeatureSketchReferences is the filter passed to GetReferences3.
            const int libraryFeatureDefinition = 69;
            const int allFeatureSketchReferences = 1;

            // Both paths are made absolute, so the path comparison after opening and the hash
            // checks in the finally block refer to the same files whatever the current directory
            // is.
            source = Path.GetFullPath(source);
            output = Path.GetFullPath(output);
            // The source must already exist on disk. The output path must not exist at all, as a
            // file or as a directory, so every artifact in it comes from this run.
            if (!File.Exists(source) || Directory.Exists(output) || File.Exists(output))
            {
                throw new SwExportFailure(
                    "precondition", "template proof requires a saved source and fresh output");
            }

            // If the controls file is not a JSON object, this cast throws before the output
            // directory is created or any SolidWorks call is made.
            var controls = (JsonValue.Object)Json.Parse(File.ReadAllText(controlsPath));
            // The source's hash and last-write ticks are taken before SolidWorks is touched. The
            // finally block compares both again and turns any difference into a source_mismatch
            // failure.
            string sourceHash = SwIntake.Sha256OfFile(source);
            long sourceTicks = File.GetLastWriteTimeUtc(source).Ticks;
            Directory.CreateDirectory(output);
            // The working copy gets a random name (a Guid in N format, 32 hex digits) inside
            // output. Every later edit is made to this copy, which is opened in place of the
            // source.
            string working = Path.Combine(
                output, "template_copy_" + Guid.NewGuid().ToString("N") + ".sldprt");
            // overwrite is false, so the copy throws if a file with that name already exists.
            File.Copy(source, working, false);
            // Every stage line goes to standard error with the sld_proof-stage: prefix. The same
            // delegate is handed to the binder, the preference guard, the session, the measurer
            // and the inspector.
            Action<string> log = line => Console.Error.WriteLine("sld_proof-stage:" + line);
            // result collects everything reported. artifactProgress rewrites it to result.json at
            // each checkpoint, so a partial record stays on disk when a later step throws.
            var result = new JsonValue.Object();
            result.Add("source", new JsonValue.String(source));
            result.Add("source_sha256", new JsonValue.String(sourceHash));
            result.Add("working", new JsonValue.String(working));
            var timings = new JsonValue.Array();
            result.Add("timings", timings);
            // Running total of milliseconds spent writing inspection and result files. mark and
            // artifactProgress add to it, and the library phase subtracts its own share from its
            // elapsed time.
            double diagnosticMilliseconds = 0;
            // Binds to the running instance with this process id, passing 5000 as the BindByPid
            // bound. The instance's own process id is read back, so a null or different instance
            // is rejected.
            ISldWorks sw = SwRot.BindByPid(pid, 5000, log);
            if (sw == null || sw.GetProcessID() != pid)
            {
                throw new SwExportFailure(
                    "solidworks_bind", "template proof instance unavailable");
            }
            // The active document title and the open-document count are read before anything is
            // opened here.
            string previousTitle = (sw.ActiveDoc as IModelDoc2)?.GetTitle();
            int initialDocuments = sw.GetDocumentCount();
            // The instance must have no active document and no open documents. The
            // documents_restored value in the finally block then reports whether everything opened
            // during the run was closed again.
            if (initialDocuments != 0 || previousTitle != null)
            {
                throw new SwExportFailure(
                    "precondition",
                    "template proof requires an empty selected instance");
            }

            // doc is declared outside the try so the finally block can close whatever document is
            // open when a step throws.
            IModelDoc2 doc = null;
            // insertedLibrary is set only once the insert phase has resolved the library path. The
            // finally block then closes that library if it is still open and reports whether its
            // hash changed.
            string insertedLibrary = null;
            string insertedLibraryHash = null;
            // The two using blocks dispose in reverse order, so the borrowed session ends before
            // the preference guard. The guard receives the two integer lists unchanged and writes
            // to template-preferences.txt in the output folder.
            using (var _Prefs = new SwPrefGuard(
                       sw, Path.Combine(output, "template-preferences.txt"),
                       new[] { 10, 96, 100, 77, 329, 249, 9, 95, 278, 290, 691, 220, 686 },
                       new[] { 306, 75, 577 }, log))
            using (SwSession.BorrowForFixture(sw, output, log))
            {
                try
                {
                    // Unattended preferences are applied inside the try, so a failure here still
                    // runs the catch and finally blocks before the guards are disposed.
                    _Prefs.ApplyUnattended(log);
                    int openError = 0;
                    int openWarning = 0;
                    // The working copy is opened silently as a part. Only openError and the
                    // returned path are checked; openWarning is read but not used.
                    doc = (IModelDoc2)sw.OpenDoc6(
                        working, (int)SwConst.swDocumentTypes_e.swDocPART,
                        (int)SwConst.swOpenDocOptions_e.swOpenDocOptions_Silent, "",
                        ref openError, ref openWarning);
                    // The returned document must be the working copy itself. Any document whose
                    // path differs, compared without regard to case, is rejected.
                    if (doc == null || openError != 0
                        || !string.Equals(doc.GetPathName(), working,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SwExportFailure(
                            "document_open", "template owned copy failed to open");
                    }
                    // Each mark writes an inspection snapshot of the open document named after the
                    // stage, so stage-baseline.inspection.json records the copy before any edit.
                    mark("baseline");

                    // Optional phase that creates one legacy Hole Wizard feature on the top face
                    // of a known block, checks its native classification and names it as the
                    // controls say.
                    if (controls.TryGet("create_legacy_seed", out JsonValue seed))
                    {
                        var seedObj = (JsonValue.Object)seed;
                        // The checked casts throw OverflowException for values outside the int
                        // range, including NaN. Fractional values are truncated toward zero.
                        int wantedType = checked((int)((JsonValue.Number)
                            seedObj.Get("legacy_type")).Value);
                        int seedEnd = checked((int)((JsonValue.Number)
                            seedObj.Get("end_condition")).Value);
                        // Only plain, drilled and counterbored types with a Blind or ThroughAll
                        // end condition pass this check. For example, legacy_type 5 with a Blind
                        // end passes, while legacy_type 46 fails whatever its end condition.
                        if ((wantedType != plainHole
                            && wantedType != drilledHole
                            && wantedType != counterboredHole)
                            || (seedEnd != (int)SwConst.swEndConditions_e.swEndCondBlind
                            && seedEnd != (int)
                                SwConst.swEndConditions_e.swEndCondThroughAll))
                        {
                            throw new SwExportFailure("precondition",
                                "seed fixture only accepts plain, drilled or "
                                + "counterbored Blind/ThroughAll");
                        }
                        // The stock must be a single solid of 120000 mm³ whose top lies at Z = 25
                        // mm, which matches the 80 × 60 × 25 mm block named in the message. The
                        // tolerances are 1e-5 mm³ for volume and 1e-7 mm for height.
                        var seedMetrics = new SwMeasure(sw, log).Measure(doc);
                        if (seedMetrics.SolidCount != 1
                            || Math.Abs(seedMetrics.VolumeMm3 - 120000) > 0.00001
                            || Math.Abs(seedMetrics.BboxMax.Z - 25) > .0000001)
                        {
                            throw new SwExportFailure("precondition",
                                "seed creation requires the untouched synthetic "
                                + "80x60x25 stock");
                        }
                        // The selection is cleared so the ray pick below is the only selected
                        // entity when HoleWizard5 runs.
                        doc.ClearSelection2(true);
                        // The ray starts at X 40 mm, Y 30 mm, Z 26 mm, given in metres, which is 1
                        // mm above the 25 mm top. It points along -Z with a 1e-6 radius, so the
                        // face it selects is the top face.
                        if (!doc.Extension.SelectByRay(.04, .03, .026, 0, 0, -1, 1e-6,
                                (int)SwConst.swSelectType_e.swSelFACES, false, 0, 0))
                        {
                            throw new SwExportFailure("precondition",
                                "seed stock top face unavailable");
                        }
                        // The end condition is narrowed to short with a checked cast. The two
                        // arguments after wantedType depend on it: counterbored passes 0.010 and
                        // 0.003, drilled passes its own fixed value and -1, and plain passes -1
                        // for both.
                        SwSld.Feature seedWizard = doc.FeatureManager.HoleWizard5(
                            (int)SwConst.swWzdGeneralHoleTypes_e.swWzdLegacy, 0, 0,
                            "", checked((short)seedEnd), .006, .010, -1, wantedType,
                            wantedType == drilledHole ? 2.0594885173533086
                                : wantedType == counterboredHole ? .010 : -1,
                            wantedType == counterboredHole ? .003 : -1,
                            -1, -1, -1, -1, -1, -1, -1, -1, -1, "", false, false,
                            false, false, true, false);
                        // A null feature means SolidWorks refused to create the hole, and the run
                        // stops with a native_step failure.
                        if (seedWizard == null)
                        {
                            throw new SwExportFailure(
                                "native_step", "genuine legacy seed creator refused");
                        }
                        // The feature is renamed at once, so later phases can find it by that name
                        // through FeatureByName.
                        seedWizard.Name = seedObj.Get("name").AsString();
                        // Reading the definition back confirms that the created feature really has
                        // the requested type and end condition, not only that some feature was
                        // returned.
                        var created = (SwSld.IWizardHoleFeatureData2)
                            seedWizard.GetDefinition();
                        if (created.Type != wantedType
                            || created.EndCondition != seedEnd)
                        {
                            throw new SwExportFailure("native_step",
                                "seed creator native classification differs");
                        }
                        mark("created-legacy-seed");
                    }

                    // Optional phase that deletes, for each listed target, the single non-global
                    // equation whose quoted left side names it. Each target must already fail to
                    // resolve as a parameter.
                    if (controls.TryGet("remove_orphan_equation_targets",
                                out JsonValue orphanTargets))
                    {
                        var equations = doc.GetEquationMgr();
                        var removed = new JsonValue.Array();
                        result.Add("removed_orphan_equations", removed);
                        foreach (JsonValue item in ((JsonValue.Array)orphanTargets).Items)
                        {
                            string target = item.AsString();
                            // A target that still resolves is not orphaned, so the run stops
                            // instead of deleting an equation that still drives a dimension.
                            if (doc.Parameter(target) != null)
                            {
                                throw new SwExportFailure(
                                    "precondition", "requested orphan target still resolves");
                            }
                            // A match compares the trimmed text before the first '=' with the
                            // target wrapped in double quotes. For example, target T matches an
                            // equation that starts with "T" =. Global variables are excluded.
                            int[] killed = Enumerable.Range(0, equations.GetCount())
                                .Where(i => !equations.GlobalVariable[i]
                                    && equations.Equation[i].Split('=')[0].Trim()
                                        == "\"" + target + "\"").ToArray();
                            // Zero matches and two or more matches both fail, so exactly one
                            // equation is removed for each target.
                            if (killed.Length != 1)
                            {
                                throw new SwExportFailure("precondition",
                                    "orphan equation is not unique");
                            }
                            // The text is recorded before the deletion. Delete shifts later
                            // indices, which is why the search is repeated for every target
                            // instead of reusing earlier indices.
                            removed.Add(new JsonValue.String(equations.Equation[killed[0]]));
                            equations.Delete(killed[0]);
                        }
                        // Evaluation runs once after all deletions. With an empty target list
                        // nothing is deleted, but an empty removed array is still reported and
                        // evaluation still runs.
                        equations.EvaluateAll();
                        mark("cleaned-retained-copy");
                    }

                    // Optional phase that appends one global per entry, written as "name" = value
                    // mm with the number in round-trip invariant form. For example, name g with mm
                    // 6.5 becomes "g" = 6.5mm.
                    if (controls.TryGet("preseed_globals", out JsonValue preseed))
                    {
                        var produce = Stopwatch.StartNew();
                        var eq = doc.GetEquationMgr();
                        foreach (var g in ((JsonValue.Array)preseed).Items
                                     .Cast<JsonValue.Object>())
                        {
                            string equation = "\"" + g.Get("name").AsString() + "\" = "
                                + ((JsonValue.Number)g.Get("mm")).Value.ToString(
                                    "R", CultureInfo.InvariantCulture) + "mm";
                            // Add2 with index -1 appends at the end, and the final true asks for
                            // the equations to be solved. A negative return is treated as failure.
                            if (eq.Add2(-1, equation, true) < 0)
                            {
                                throw new SwExportFailure(
                                    "native_step", "template global creation failed");
                            }
                        }
                        // The timing covers only the creation of globals. No mark follows, so this
                        // phase writes no inspection file and does not rewrite result.json.
                        timingUntil("create-global-definitions", produce);
                    }

                    // Optional phase handling each driver entry in turn. The target must be a
                    // distance dimension owned by a direct sub-feature of the named Wizard and
                    // have exactly one non-global equation. That equation is then pointed at a
                    // global, or removed while the current value is kept, or replaced by a new
                    // literal value.
                    if (controls.TryGet("seed_driver_equations", out JsonValue drivers))
                    {
                        var eq = doc.GetEquationMgr();
                        var restored = new Dictionary<string, double>(StringComparer.Ordinal);
                        foreach (var item in ((JsonValue.Array)drivers).Items
                                     .Cast<JsonValue.Object>())
                        {
                            string target = item.Get("target").AsString();
                            // doc.Parameter returns null for an unknown name, and the as-cast also
                            // gives null for a parameter that is not a dimension. Both cases end
                            // at the precondition below.
                            var dim = doc.Parameter(target) as SwSld.IDimension;
                            var wizard = ((SwSld.IPartDoc)doc)
                                .FeatureByName(item.Get("wizard").AsString())
                                as SwSld.IFeature;
                            SwSld.IFeature owner = dim?.GetFeatureOwner();
                            // The null checks come before dim.GetType, so that call only runs on a
                            // resolved dimension owned by some feature.
                            if (wizard == null || owner == null
                                || dim.GetType() != distanceParameter)
                            {
                                throw new SwExportFailure("precondition",
                                    "seed driver dimension unavailable");
                            }
                            // Ownership is tested only against direct sub-features of the Wizard.
                            // A dimension owned by the Wizard itself or by a deeper descendant
                            // fails this test.
                            bool ownedBySeed = false;
                            for (SwSld.IFeature child = wizard.GetFirstSubFeature()
                                    as SwSld.IFeature;
                                child != null;
                                child = child.GetNextSubFeature() as SwSld.IFeature)
                            {
                                // Features are compared with IsSame rather than by wrapper
                                // references. The loop keeps going after a match, which does not
                                // change the outcome.
                                if (sw.IsSame(child, owner)
                                    == (int)SwConst.swObjectEquality.swObjectSame)
                                {
                                    ownedBySeed = true;
                                }
                            }
                            if (!ownedBySeed)
                            {
                                throw new SwExportFailure("precondition",
                                    "seed driver dimension belongs to another feature");
                            }
                            // Exactly one non-global equation must drive this target. Zero or
                            // duplicate matches stop the run before anything is edited for this
                            // entry.
                            var owned = Enumerable.Range(0, eq.GetCount())
                                .Where(i => !eq.GlobalVariable[i]
                                    && eq.Equation[i].Split('=')[0].Trim()
                                        == "\"" + target + "\"").ToArray();
                            if (owned.Length != 1)
                            {
                                throw new SwExportFailure("precondition",
                                    "seed driver equation is not unique");
                            }
                            // Global mode rewrites the equation in place as "target" = "global",
                            // so the dimension follows that global variable. No value check is
                            // made and nothing goes into restored.
                            if (item.TryGet("global", out JsonValue global))
                            {
                                eq.Equation[owned[0]] = "\"" + target + "\" = \""
                                    + global.AsString() + "\"";
                                continue;
                            }
                            // literal_current_mm mode deletes the equation but first asserts the
                            // value already present. For example, recorded 6 mm is compared as
                            // 0.006 m against SystemValue within 1e-9 m. The pair goes into
                            // restored so it can be checked again after the rebuild.
                            if (item.TryGet("literal_current_mm", out JsonValue literalCurrent))
                            {
                                double value = dim.SystemValue;
                                double recorded = ((JsonValue.Number)literalCurrent)
                                    .Value / 1000;
                                if (double.IsNaN(value) || double.IsInfinity(value)
                                    || double.IsNaN(recorded) || double.IsInfinity(recorded)
                                    || Math.Abs(value - recorded) > 1e-9)
                                {
                                    throw new SwExportFailure("precondition",
                                        "seed current literal assertion differs: "
                                        + target);
                                }
                                eq.Delete(owned[0]);
                                restored.Add(target, value);
                                continue;
                            }

                            // Default mode deletes the equation and then writes literal_mm,
                            // converted from millimetres to metres, into the dimension for the
                            // active configuration only. Any status other than successful fails.
                            eq.Delete(owned[0]);
                            if (dim.SetSystemValue3(
                                    ((JsonValue.Number)item.Get("literal_mm")).Value / 1000,
                                    (int)SwConst.swSetValueInConfiguration_e
                                        .swSetValue_InThisConfiguration,
                                    null) != (int)SwConst.swSetValueReturnStatus_e
                                        .swSetValue_Successful)
                            {
                                throw new SwExportFailure(
                                    "native_step", "seed literal dimension edit refused");
                            }
                        }
                        // Evaluation and rebuild run once after all entries have been handled. A
                        // rebuild that returns false stops the run.
                        eq.EvaluateAll();
                        if (!doc.ForceRebuild3(false))
                        {
                            throw new SwExportFailure(
                                "native_step", "seed driver preparation rebuild failed");
                        }
                        // After the rebuild, each literal_current target must still resolve, must
                        // have no non-global equation left and must keep its recorded value within
                        // 1e-9 m. This shows that removing the equation did not move the
                        // dimension.
                        foreach (var literal in restored)
                        {
                            var dim = doc.Parameter(literal.Key) as SwSld.IDimension;
                            bool owned = Enumerable.Range(0, eq.GetCount())
                                .Any(index => !eq.GlobalVariable[index]
                                    && SwDefinitionHash.EquationTarget(
                                        eq.Equation[index]) == literal.Key);
                            if (dim == null || owned || double.IsNaN(dim.SystemValue)
                                || double.IsInfinity(dim.SystemValue)
                                || Math.Abs(dim.SystemValue - literal.Value) > 1e-9)
                            {
                                throw new SwExportFailure("native_step",
                                    "seed current literal was not preserved: "
                                    + literal.Key);
                            }
                        }
                        mark("prepared-seed-drivers");
                    }

                    // Optional phase that inserts a library feature file, places it, can dissolve
                    // it, can reposition its hole points and remap its driver equations, and then
                    // records one combined timing net of diagnostics.
                    if (controls.TryGet("insert_library", out JsonValue addVal))
                    {
                        var stopWatch = Stopwatch.StartNew();
                        double diagnosticsStart = diagnosticMilliseconds;
                        var ins = (JsonValue.Object)addVal;
                        IEquationMgr beforeEquations = doc.GetEquationMgr();
                        // Snapshot of every dimension target already driven by a non-global
                        // equation before insertion. The remap step uses it to consider only
                        // equations the library brought in.
                        HashSet<string> existingDimensionTargets = new HashSet<string>(
                            Enumerable.Range(0, beforeEquations.GetCount())
                                .Where(index => !beforeEquations.GlobalVariable[index])
                                .Select(index => SwDefinitionHash.EquationTarget(
                                    beforeEquations.Equation[index])),
                            StringComparer.Ordinal);
                        // The library path is made absolute before the open-document lookup and
                        // the hashing, so both refer to the same file.
                        string libPath = Path.GetFullPath(ins.Get("path").AsString());
                        // The library must not already be open in this instance. The finally block
                        // closes it if insertion left it open and compares its hash with the value
                        // taken here.
                        if (sw.GetOpenDocumentByName(libPath) != null)
                        {
                            throw new SwExportFailure("precondition",
                                "template library must be closed");
                        }
                        insertedLibrary = libPath;
                        insertedLibraryHash = SwIntake.Sha256OfFile(libPath);
                        // CreateDefinition with the library constant yields the library feature
                        // data that Initialize loads from the file.
                        var lib = (SwSld.ILibraryFeatureData)doc.FeatureManager
                            .CreateDefinition(libraryFeatureDefinition);
                        var initWatch = Stopwatch.StartNew();
                        // The Initialize result is timed, recorded and written to result.json
                        // before it is checked, so a false result still appears in the artifact.
                        bool initialized = lib.Initialize(libPath);
                        timingUntil("library-initialize", initWatch);
                        result.Add("library_initialized", new JsonValue.Bool(initialized));
                        artifactProgress();
                        if (!initialized)
                        {
                            throw new SwExportFailure(
                                "native_step", "library Initialize returned false");
                        }
                        // The inserted feature is not linked back to the library part.
                        lib.LinkToLibraryPart = false;
                        object refTypes = null;
                        object refNames = null;
                        // The array returned by GetReferences3 passes through SwCom.Objs and is
                        // discarded. The reference types and names come back through the two ref
                        // parameters and are reported as invariant-culture strings together with
                        // GetReferencesCount.
                        SwCom.Objs(lib.GetReferences3(
                            allFeatureSketchReferences, ref refTypes, ref refNames));
                        var referenceNames = new JsonValue.Object();
                        referenceNames.Add("count", new JsonValue.Number(
                            lib.GetReferencesCount(), true));
                        var typesOut = new JsonValue.Array();
                        referenceNames.Add("types", typesOut);
                        foreach (object t in SwCom.Objs(refTypes))
                        {
                            typesOut.Add(new JsonValue.String(
                                Convert.ToString(t, CultureInfo.InvariantCulture)));
                        }
                        var namesOut = new JsonValue.Array();
                        referenceNames.Add("names", namesOut);
                        foreach (object n in SwCom.Objs(refNames))
                        {
                            namesOut.Add(new JsonValue.String(
                                Convert.ToString(n, CultureInfo.InvariantCulture)));
                        }
                        result.Add("library_references", referenceNames);
                        artifactProgress();
                        // Clearing the selection first ensures that only the placement entity
                        // chosen below is selected when CreateFeature runs.
                        doc.ClearSelection2(true);
                        // Placement has two modes: a named reference plane with an optional exact
                        // pick point, or a planar face found geometrically from a point and a
                        // normal.
                        if (ins.TryGet("placement_feature", out JsonValue placeFeat))
                        {
                            var feat = ((SwSld.IPartDoc)doc).FeatureByName(placeFeat.AsString())
                                as SwSld.IFeature;
                            // The named feature must exist, be of type RefPlane and be selectable.
                            // Select2(false, 0) replaces the current selection with this plane
                            // under mark 0.
                            if (feat == null
                                || feat.GetTypeName2() != "RefPlane"
                                || !feat.Select2(false, 0))
                            {
                                throw new SwExportFailure(
                                    "precondition", "exact target plane unavailable");
                            }
                            // The pick point is converted from mm to metres and set as the
                            // selection point of item 1 with mark 0, then read back.
                            if (ins.TryGet("placement_point_mm", out JsonValue pointMm))
                            {
                                double[] xyz = ((JsonValue.Array)pointMm).Items
                                    .Cast<JsonValue.Number>()
                                    .Select(v => v.Value / 1000).ToArray();
                                SwSld.ISelectionMgr select =
                                    (SwSld.ISelectionMgr)doc.SelectionManager;
                                // Fewer or more than three coordinates fail before
                                // SetSelectionPoint2 runs, because the length test comes first.
                                if (xyz.Length != 3 || !select.SetSelectionPoint2(
                                        1, 0, xyz[0], xyz[1], xyz[2]))
                                {
                                    throw new SwExportFailure("precondition",
                                        "exact target plane pick assignment refused");
                                }
                                double[] actual = SwCom.Dbls(
                                    select.GetSelectionPoint2(1, 0));
                                // Every read-back coordinate must match within 1e-9 m, one
                                // nanometre; otherwise the pick was not stored as given.
                                if (actual.Length != 3 || Enumerable.Range(0, 3)
                                        .Any(i => Math.Abs(actual[i] - xyz[i]) > 1e-9))
                                {
                                    throw new SwExportFailure("precondition",
                                        "exact target plane pick readback mismatch");
                                }
                                log("library placement point verified in world metres: "
                                    + string.Join(",", actual.Select(v => v.ToString(
                                        "R", CultureInfo.InvariantCulture))));
                            }
                        }
                        else
                        {
                            // In face mode point_mm is converted to metres and the normal is used
                            // exactly as given. Each must have three components.
                            var face = (JsonValue.Object)ins.Get("placement_face");
                            double[] point = ((JsonValue.Array)face.Get("point_mm")).Items
                                .Cast<JsonValue.Number>().Select(v => v.Value / 1000)
                                .ToArray();
                            double[] normal = ((JsonValue.Array)face.Get("normal")).Items
                                .Cast<JsonValue.Number>().Select(v => v.Value).ToArray();
                            if (point.Length != 3 || normal.Length != 3)
                            {
                                throw new SwExportFailure(
                                    "precondition", "proof face requires XYZ and normal");
                            }
                            var supportFaces = new List<SwSld.IFace2>();
                            // Each planar face of each solid body is tested. Its normal and its
                            // closest point to the given point must both match within 1e-8 per
                            // component. For example, normal (0, 0, 1) matches only faces whose
                            // normal is +Z and that contain the point.
                            foreach (object body in new SwMeasure(sw, log).SolidBodies(doc))
                            {
                                foreach (SwSld.IFace2 face2 in SwCom.Objs(
                                    ((SwSld.IBody2)body).GetFaces()).OfType<SwSld.IFace2>())
                                {
                                    // Non-planar faces are skipped before their normal is read.
                                    if (!((SwSld.ISurface)face2.GetSurface()).IsPlane())
                                    {
                                        continue;
                                    }
                                    double[] candidateNormal = SwCom.Dbls(face2.Normal);
                                    double[] closest = SwCom.Dbls(
                                        face2.GetClosestPointOn(point[0], point[1], point[2]));
                                    if (candidateNormal.Length == 3 && closest.Length >= 3
                                        && Enumerable.Range(0, 3).All(i =>
                                            Math.Abs(candidateNormal[i] - normal[i]) < 1e-8
                                            && Math.Abs(closest[i] - point[i]) < 1e-8))
                                    {
                                        supportFaces.Add(face2);
                                    }
                                }
                            }
                            // Zero or several matching faces both fail. The single match is then
                            // selected with the given point as its pick location, replacing any
                            // earlier selection.
                            if (supportFaces.Count != 1)
                            {
                                throw new SwExportFailure("precondition", "proof support face is not unique");
                            }
                            // SelectData carries mark 0 and the pick coordinates in metres for
                            // Select4.
                            SwSld.SelectData supportData =
                                ((SwSld.ISelectionMgr)doc.SelectionManager).CreateSelectData();
                            supportData.Mark = 0;
                            supportData.X = point[0];
                            supportData.Y = point[1];
                            supportData.Z = point[2];
                            if (!((SwSld.IEntity)supportFaces[0]).Select4(false, supportData))
                            {
                                throw new SwExportFailure("precondition", "proof face selection refused");
                            }
                        }
                        var createWatch = Stopwatch.StartNew();
                        // CreateFeature builds the library feature from the prepared data and the
                        // selection made above. The result, named dim here, is the feature whose
                        // sub-features are walked next.
                        SwSld.Feature dim = doc.FeatureManager.CreateFeature(lib);
                        timingUntil("library-create-feature", createWatch);
                        // Whether creation succeeded is recorded and flushed to result.json before
                        // the null check throws.
                        result.Add("library_created", new JsonValue.Bool(dim != null));
                        artifactProgress();
                        if (dim == null)
                        {
                            throw new SwExportFailure("native_step",
                                "library CreateFeature returned null");
                        }
                        var createdWizards = new List<SwSld.IFeature>();
                        // Collects the Wizard features the inserted library brought in, walking its
                        // sub-features depth first.
                        void visit(SwSld.IFeature feature)
                        {
                            // The 256 limit counts the children of a single feature, not the whole
                            // tree, and each level has its own counter.
                            int children = 0;
                            for (var child = feature.GetFirstSubFeature() as SwSld.IFeature; child != null; child = child.GetNextSubFeature() as SwSld.IFeature)
                            {
                                if (++children > 256) throw new SwExportFailure("native_step", "library sub-feature census exceeds bound");
                                if (child.GetTypeName2() == "HoleWzd") createdWizards.Add(child);
                                visit(child);
                            }
                        }
                        visit(dim);
                        // Single throws InvalidOperationException unless the library brought in
                        // exactly one HoleWzd feature. That feature is the one every later step of
                        // this phase edits.
                        SwSld.IFeature dissolvedFeature = createdWizards.Single();
                        // Optional dissolve. The Wizard's persistent reference is taken before
                        // dissolving and resolved afterwards, so dissolvedFeature points at the
                        // same Wizard once the library feature around it is gone.
                        if (ins.TryGet("dissolve_library", out JsonValue dissolvePhase)
                            && dissolvePhase is JsonValue.Bool dissolveAfter
                            && dissolveAfter.Value)
                        {
                            var stridWatch = Stopwatch.StartNew();
                            byte[] dissolvedIdentity = (byte[])doc.Extension
                                .GetPersistReference3(dissolvedFeature);
                            doc.ClearSelection2(true);
                            // The library feature must be selected alone before
                            // DissolveLibraryFeature. A refusal at either step stops the run.
                            if (!dim.Select2(false, 0) || !doc.DissolveLibraryFeature())
                            {
                                throw new SwExportFailure("native_step",
                                    "template library dissolve refused");
                            }
                            int persistError;
                            dissolvedFeature = doc.Extension.GetObjectByPersistReference3(
                                dissolvedIdentity, out persistError) as SwSld.IFeature;
                            // Resolution must report Ok and still yield a HoleWzd feature. A null
                            // result or a different type means the Wizard did not survive the
                            // dissolve as the same object.
                            if (persistError != (int)SwConst.swPersistReferencedObjectStates_e
                                    .swPersistReferencedObject_Ok
                                || dissolvedFeature == null
                                || dissolvedFeature.GetTypeName2() != "HoleWzd")
                            {
                                throw new SwExportFailure("native_step",
                                    "template dissolve did not retain native Wizard identity");
                            }
                            timingUntil("library-dissolve", stridWatch);
                        }
                        mark("inserted-library");
                        // Optional repositioning. Each world point in millimetres becomes a point
                        // of the Wizard's location sketch: existing points are moved in order, and
                        // points beyond them are added.
                        if (ins.TryGet("world_points_mm", out JsonValue pointsVal))
                        {
                            var posWatch = Stopwatch.StartNew();
                            SwSld.IFeature wizard = dissolvedFeature;
                            var def = (SwSld.IWizardHoleFeatureData2)
                                wizard.GetDefinition();
                            // Access opened with AccessSelections is released in the finally block
                            // after the points and their sketch have been read, because nothing is
                            // modified here.
                            if (!def.AccessSelections((object)doc, null))
                            {
                                throw new SwExportFailure("precondition",
                                    "inserted Wizard point access refused");
                            }
                            SwSld.ISketch sketch;
                            SwSld.ISketchPoint[] existing;
                            try
                            {
                                existing = SwCom.Objs(def.GetSketchPoints())
                                    .OfType<SwSld.ISketchPoint>().ToArray();
                                // First throws when the Wizard reports no sketch points. The
                                // sketch of the first point is taken as the location sketch for
                                // all of them.
                                sketch = existing.First().GetSketch();
                            }
                            finally
                            {
                                def.ReleaseSelectionAccess();
                            }

                            SwSld.IFeature sketchFeature = null;
                            // The sketch feature is found by comparing the IUnknown pointer of
                            // each child's sketch with this one, which compares COM identity. Each
                            // GetIUnknownForObject adds a reference, so every pointer is released
                            // in a finally block.
                            IntPtr sketchIdentity = Marshal.GetIUnknownForObject(sketch);
                            try
                            {
                                for (SwSld.IFeature child = wizard.GetFirstSubFeature()
                                        as SwSld.IFeature;
                                    child != null;
                                    child = child.GetNextSubFeature() as SwSld.IFeature)
                                {
                                    object specific = child.GetSpecificFeature2();
                                    if (!(specific is SwSld.ISketch childSketch))
                                    {
                                        continue;
                                    }
                                    // Pointers are compared inside the try, so the child's pointer
                                    // is released whether or not it matches.
                                    IntPtr childIdentity = Marshal.GetIUnknownForObject(
                                        childSketch);
                                    try
                                    {
                                        if (childIdentity == sketchIdentity)
                                        {
                                            sketchFeature = child;
                                        }
                                    }
                                    finally
                                    {
                                        Marshal.Release(childIdentity);
                                    }
                                }
                            }
                            finally
                            {
                                Marshal.Release(sketchIdentity);
                            }
                            doc.ClearSelection2(true);
                            // The sketch feature must be selected before EditSketch, so the
                            // location sketch is the one opened for editing.
                            if (sketchFeature == null || !sketchFeature.Select2(false, 0))
                            {
                                throw new SwExportFailure("precondition",
                                    "inserted location sketch unavailable");
                            }
                            // Each desired entry must itself be a JSON array of coordinates; the
                            // cast throws otherwise.
                            JsonValue.Array[] desired = ((JsonValue.Array)pointsVal).Items
                                .Cast<JsonValue.Array>().ToArray();
                            // Fewer desired points than existing ones is refused, because points
                            // are only moved or added here. For example, 2 existing and 3 desired
                            // points move two and create one.
                            if (desired.Length < existing.Length)
                            {
                                throw new SwExportFailure("precondition",
                                    "this proof only moves or adds positions");
                            }
                            // InsertSketch(true) in the finally block leaves sketch editing even
                            // when a move or an addition throws.
                            doc.EditSketch();
                            try
                            {
                                SwSld.IMathUtility math =
                                    (SwSld.IMathUtility)sw.GetMathUtility();
                                for (int i = 0; i < desired.Length; i++)
                                {
                                    // Coordinates are converted from millimetres to metres, and
                                    // each point must have exactly three of them.
                                    double[] world = desired[i].Items
                                        .Cast<JsonValue.Number>()
                                        .Select(v => v.Value / 1000).ToArray();
                                    if (world.Length != 3)
                                    {
                                        throw new SwExportFailure("precondition",
                                            "proof world point needs XYZ");
                                    }
                                    // World coordinates in metres become sketch coordinates by
                                    // applying the sketch's ModelToSketchTransform to a math
                                    // point. SetCoords and CreatePoint both take sketch-space
                                    // values.
                                    double[] local = SwCom.Dbls(
                                        ((SwSld.IMathPoint)((SwSld.IMathPoint)math
                                            .CreatePoint(world)).MultiplyTransform(
                                            sketch.ModelToSketchTransform)).ArrayData);
                                    // Indices below the existing count move a point; later indices
                                    // create a new point in the open sketch.
                                    if (i < existing.Length)
                                    {
                                        if (!existing[i].SetCoords(
                                                local[0], local[1], local[2]))
                                        {
                                            throw new SwExportFailure("native_step",
                                                "template point move refused");
                                        }
                                    }
                                    else if (doc.SketchManager.CreatePoint(
                                                 local[0], local[1], local[2]) == null)
                                    {
                                        throw new SwExportFailure("native_step",
                                            "template point addition refused");
                                    }
                                }
                            }
                            finally
                            {
                                doc.SketchManager.InsertSketch(true);
                            }
                            // Optional custom tap drill diameter, converted from millimetres to
                            // metres and committed through ModifyDefinition. The finally block
                            // calls ReleaseSelectionAccess only when that modification did not
                            // succeed.
                            if (ins.TryGet("tap_drill_diameter_mm", out JsonValue tapMm))
                            {
                                var custom = (SwSld.IWizardHoleFeatureData2)
                                    wizard.GetDefinition();
                                if (!custom.AccessSelections((object)doc, null))
                                {
                                    throw new SwExportFailure("precondition",
                                        "template custom diameter access refused");
                                }
                                bool customApplied = false;
                                try
                                {
                                    custom.TapDrillDiameter =
                                        ((JsonValue.Number)tapMm).Value / 1000;
                                    customApplied = wizard.ModifyDefinition(
                                        custom, doc, null);
                                    if (!customApplied)
                                    {
                                        throw new SwExportFailure("native_step",
                                            "template custom diameter update refused");
                                    }
                                }
                                finally
                                {
                                    if (!customApplied)
                                    {
                                        custom.ReleaseSelectionAccess();
                                    }
                                }
                            }
                            timingUntil("library-set-positions", posWatch);
                            mark("repositioned-library");
                        }

                        // Optional remap, done per pair. Exactly one global named by to must
                        // exist, and exactly one newly brought-in non-global equation must read
                        // exactly the quoted from name on its right side. That right side is
                        // replaced by the quoted to name.
                        if (ins.TryGet("remap_driver_globals", out JsonValue remapsVal))
                        {
                            var remapWatch = Stopwatch.StartNew();
                            var eq = doc.GetEquationMgr();
                            foreach (var remap in ((JsonValue.Array)remapsVal).Items
                                         .Cast<JsonValue.Object>())
                            {
                                string quotedFrom = "\"" + remap.Get("from").AsString()
                                    + "\"";
                                string quotedTo = "\"" + remap.Get("to").AsString() + "\"";
                                // Globals are matched by their quoted left side; zero or duplicate
                                // destination globals fail.
                                if (Enumerable.Range(0, eq.GetCount())
                                        .Where(i => eq.GlobalVariable[i]
                                            && eq.Equation[i].Split('=')[0].Trim()
                                                == quotedTo).Count() != 1)
                                {
                                    throw new SwExportFailure("precondition",
                                        "template destination global is not unique");
                                }
                                // Equations whose target was driven before insertion are skipped,
                                // and only equations with a single '=' qualify. "D" = "from"
                                // therefore matches, while "D" = "from" + 1 does not.
                                int[] driver = Enumerable.Range(0, eq.GetCount())
                                    .Where(i => !eq.GlobalVariable[i]
                                        && !existingDimensionTargets.Contains(
                                            SwDefinitionHash.EquationTarget(
                                                eq.Equation[i]))
                                        && eq.Equation[i].Split(new[] { '=' },
                                            StringSplitOptions.None).Length == 2
                                        && eq.Equation[i].Split(new[] { '=' },
                                            StringSplitOptions.None)[1].Trim()
                                            == quotedFrom).ToArray();
                                if (driver.Length != 1)
                                {
                                    throw new SwExportFailure("precondition",
                                        "template driver equation is not unique");
                                }
                                int driverIndex = driver[0];
                                // The text before the first '=' is kept untrimmed, then " = " and
                                // the new quoted global are appended.
                                eq.Equation[driverIndex] = eq.Equation[driverIndex]
                                    .Split('=')[0] + " = " + quotedTo;
                            }
                            // Evaluation runs once after all pairs have been rewritten.
                            eq.EvaluateAll();
                            timingUntil("library-remap-equations", remapWatch);
                            mark("remapped-template-drivers");
                        }

                        // The combined insert timing subtracts the diagnostics written during this
                        // phase. For example, 900 ms elapsed while the counter rose from 100 to
                        // 350 ms records 650 ms.
                        var insertTiming = new JsonValue.Object();
                        timings.Add(insertTiming);
                        insertTiming.Add("phase",
                            new JsonValue.String(
                                "library-insert-position-bind-excluding-diagnostics"));
                        insertTiming.Add("elapsed_ms", new JsonValue.Number(
                            stopWatch.Elapsed.TotalMilliseconds
                            - (diagnosticMilliseconds - diagnosticsStart), false, true));
                    }

                    // Optional size changes, processed in order. Each entry names a Wizard, a
                    // standard, a fastener type and a size, plus optional thread class, end
                    // condition, tap drill, thread diameter and cosmetic refresh. It ends with
                    // evaluation, a rebuild, a timing entry and a stage snapshot.
                    if (controls.TryGet("size_changes", out JsonValue sizeChanges))
                    {
                        // The first time a Wizard name is seen its persistent reference is stored.
                        // Later entries for that name resolve the reference instead of looking the
                        // name up, so they reach the same feature by identity.
                        var persistentByName = new Dictionary<string, byte[]>(
                            StringComparer.Ordinal);
                        foreach (var change in ((JsonValue.Array)sizeChanges).Items
                                     .Cast<JsonValue.Object>())
                        {
                            string size = change.Get("size").AsString();
                            string stage = change.Get("stage").AsString();
                            string featureName = change.Get("wizard").AsString();
                            SwSld.IFeature wizard;
                            byte[] stable;
                            if (persistentByName.TryGetValue(featureName, out stable))
                            {
                                int error;
                                wizard = doc.Extension.GetObjectByPersistReference3(
                                    stable, out error) as SwSld.IFeature;
                                // Only the error code is tested here. A null or non-Wizard result
                                // is caught by the type check below.
                                if (error != (int)SwConst.swPersistReferencedObjectStates_e
                                        .swPersistReferencedObject_Ok)
                                {
                                    throw new SwExportFailure("precondition",
                                        "size-change Wizard persistent identity failed");
                                }
                            }
                            else
                            {
                                // A name that does not resolve stores nothing, so a later entry
                                // with that name tries the name lookup again.
                                wizard = ((SwSld.IPartDoc)doc).FeatureByName(featureName)
                                    as SwSld.IFeature;
                                if (wizard != null)
                                {
                                    persistentByName.Add(featureName,
                                        (byte[])doc.Extension
                                            .GetPersistReference3(wizard));
                                }
                            }
                            // Both lookup paths meet here: the result must be a HoleWzd feature.
                            if (wizard == null || wizard.GetTypeName2() != "HoleWzd")
                            {
                                throw new SwExportFailure("precondition",
                                    "exact size-change Wizard unavailable");
                            }
                            var changeWatch = Stopwatch.StartNew();
                            var def = (SwSld.IWizardHoleFeatureData2)
                                wizard.GetDefinition();
                            // The timing starts before access is opened, so it includes every
                            // definition update, evaluation and rebuild of this entry.
                            if (!def.AccessSelections((object)doc, null))
                            {
                                throw new SwExportFailure("precondition",
                                    "size-change selection access refused");
                            }
                            bool applied = false;
                            try
                            {
                                // ChangeStandard takes the standard and fastener type as integers,
                                // both converted with checked casts, and the size string. Its
                                // result is logged either way, and false stops the run.
                                bool changed = def.ChangeStandard(
                                    checked((int)((JsonValue.Number)change
                                        .Get("standard")).Value),
                                    checked((int)((JsonValue.Number)change
                                        .Get("fastener_type")).Value), size);
                                log("ChangeStandard " + size + " returned=" + changed);
                                if (!changed)
                                {
                                    throw new SwExportFailure("native_step",
                                        "ChangeStandard refused size " + size);
                                }
                                // Thread class and end condition are written only when present,
                                // and one ModifyDefinition commits them together with the new
                                // standard.
                                if (change.TryGet("thread_class", out JsonValue declaredClass))
                                {
                                    def.ThreadClass = declaredClass.AsString();
                                }
                                if (change.TryGet("end_condition", out JsonValue declaredEnd))
                                {
                                    def.EndCondition = checked((int)((JsonValue
                                        .Number)declaredEnd).Value);
                                }
                                applied = wizard.ModifyDefinition(def, doc, null);
                                if (!applied)
                                {
                                    throw new SwExportFailure("native_step",
                                        "size change ModifyDefinition refused");
                                }
                            }
                            finally
                            {
                                if (!applied)
                                {
                                    def.ReleaseSelectionAccess();
                                }
                            }
                            // Optional bore: the new diameter goes to ThruTapDrillDiameter for
                            // type 48 and to TapDrillDiameter for type 46, and any other type
                            // fails. Each optional update here fetches a fresh definition and
                            // opens its own access.
                            if (change.TryGet(
                                    "tap_drill_diameter_mm", out JsonValue declaredBore))
                            {
                                var holeDef = (SwSld.IWizardHoleFeatureData2)
                                    wizard.GetDefinition();
                                if (!holeDef.AccessSelections((object)doc, null))
                                {
                                    throw new SwExportFailure("precondition",
                                        "size-change bore access refused");
                                }
                                bool boreApplied = false;
                                try
                                {
                                    double diameter = ((JsonValue.Number)declaredBore)
                                        .Value / 1000;
                                    if (holeDef.Type == counterTapHole)
                                    {
                                        holeDef.ThruTapDrillDiameter = diameter;
                                    }
                                    else if (holeDef.Type == tapHole)
                                    {
                                        holeDef.TapDrillDiameter = diameter;
                                    }
                                    else
                                    {
                                        throw new SwExportFailure("precondition",
                                            "size-change bore requires actual46 or48");
                                    }
                                    boreApplied = wizard.ModifyDefinition(
                                        holeDef, doc, null);
                                    if (!boreApplied)
                                    {
                                        throw new SwExportFailure("native_step",
                                            "size-change bore update refused");
                                    }
                                }
                                finally
                                {
                                    if (!boreApplied)
                                    {
                                        holeDef.ReleaseSelectionAccess();
                                    }
                                }
                            }
                            // Optional thread diameter, converted from millimetres to metres and
                            // committed with its own definition and access.
                            if (change.TryGet(
                                    "reapply_thread_diameter_mm", out JsonValue threadMm))
                            {
                                var threadDef = (SwSld.IWizardHoleFeatureData2)
                                    wizard.GetDefinition();
                                if (!threadDef.AccessSelections((object)doc, null))
                                {
                                    throw new SwExportFailure("precondition",
                                        "size-change thread diameter access refused");
                                }
                                bool threadApplied = false;
                                try
                                {
                                    threadDef.ThreadDiameter = ((JsonValue.Number)threadMm)
                                        .Value / 1000;
                                    threadApplied = wizard.ModifyDefinition(
                                        threadDef, doc, null);
                                    if (!threadApplied)
                                    {
                                        throw new SwExportFailure("native_step",
                                            "size-change thread diameter update refused");
                                    }
                                }
                                finally
                                {
                                    if (!threadApplied)
                                    {
                                        threadDef.ReleaseSelectionAccess();
                                    }
                                }
                            }
                            // Optional cosmetic refresh. It copies the Wizard's current standard,
                            // fastener type, size and thread diameter into every CosmeticThread
                            // direct child, together with the callout of the child that owns the
                            // named controller dimension.
                            if (change.TryGet("refresh_cosmetic_catalog",
                                    out JsonValue refreshCatalog)
                                    && refreshCatalog is JsonValue.Bool refreshNative
                                    && refreshNative.Value)
                            {
                                var wizardDef = (SwSld.IWizardHoleFeatureData2)
                                    wizard.GetDefinition();
                                // These values are read after all earlier edits of this entry were
                                // committed, so the cosmetic threads receive the new size.
                                int standard = wizardDef.Standard2;
                                string standardType = wizardDef.FastenerType;
                                string fastenerSize = wizardDef.FastenerSize;
                                double threadDiameter = wizardDef.ThreadDiameter;
                                // Cosmetic children are remembered as persistent references and
                                // resolved again at the point of use.
                                var cosmeticPersistent = new List<byte[]>();
                                for (SwSld.IFeature child = wizard.GetFirstSubFeature()
                                        as SwSld.IFeature;
                                    child != null;
                                    child = child.GetNextSubFeature() as SwSld.IFeature)
                                {
                                    if (child.GetTypeName2() == "CosmeticThread")
                                    {
                                        cosmeticPersistent.Add((byte[])doc.Extension
                                            .GetPersistReference3(child));
                                    }
                                }
                                var eqRefresh = doc.GetEquationMgr();
                                // The controller is the single non-global equation whose quoted
                                // left side is the thread_driver_global name.
                                string controller = "\""
                                    + change.Get("thread_driver_global").AsString() + "\"";
                                int[] controllers = Enumerable.Range(0, eqRefresh.GetCount())
                                    .Where(i => !eqRefresh.GlobalVariable[i]
                                        && eqRefresh.Equation[i].Split('=')[0].Trim()
                                            == controller).ToArray();
                                if (controllers.Length != 1)
                                {
                                    throw new SwExportFailure("precondition",
                                        "native thread controller equation is not unique");
                                }
                                // The dimension name is taken from the equation's left side by
                                // trimming spaces and then the quotes.
                                SwSld.IDimension controlDimension = doc.Parameter(
                                    eqRefresh.Equation[controllers[0]].Split('=')[0].Trim()
                                        .Trim('"')) as SwSld.IDimension;
                                SwSld.IFeature controllerOwner = controlDimension?
                                    .GetFeatureOwner();
                                // The controller dimension's owner must resolve to one of the
                                // collected cosmetic children, compared with IsSame. A null owner
                                // or any other owner fails.
                                if (controllerOwner == null || !cosmeticPersistent.Any(byteId =>
                                {
                                    int identityError;
                                    SwSld.IFeature candidate = doc.Extension
                                        .GetObjectByPersistReference3(byteId,
                                            out identityError) as SwSld.IFeature;
                                    return candidate != null && identityError == (int)
                                        SwConst.swPersistReferencedObjectStates_e
                                            .swPersistReferencedObject_Ok
                                        && sw.IsSame(candidate, controllerOwner)
                                            == (int)SwConst.swObjectEquality.swObjectSame;
                                }))
                                {
                                    throw new SwExportFailure("precondition",
                                        "native thread controller is not an owned cosmetic child");
                                }
                                // The controller's callout text is copied to every cosmetic child,
                                // including the controller itself.
                                string callout = ((SwSld.ICosmeticThreadFeatureData)
                                    controllerOwner.GetDefinition()).ThreadCallout;
                                log("size refresh copies native controller callout from "
                                    + controllerOwner.Name + ": " + callout);
                                // Each child is resolved again; an error code other than Ok or a
                                // null feature stops the run.
                                foreach (byte[] identity in cosmeticPersistent)
                                {
                                    int error;
                                    SwSld.IFeature cosmetic = doc.Extension
                                        .GetObjectByPersistReference3(identity, out error)
                                        as SwSld.IFeature;
                                    if (error != (int)SwConst
                                            .swPersistReferencedObjectStates_e
                                            .swPersistReferencedObject_Ok
                                        || cosmetic == null)
                                    {
                                        throw new SwExportFailure("precondition",
                                            "size refresh cosmetic child identity failed");
                                    }
                                    var threadDef = (SwSld
                                        .ICosmeticThreadFeatureData)cosmetic.GetDefinition();
                                    // Each cosmetic definition gets its own access, released in
                                    // the finally block only when its ModifyDefinition did not
                                    // succeed.
                                    if (!threadDef.AccessSelections((object)doc, null))
                                    {
                                        throw new SwExportFailure("native_step",
                                            "size refresh cosmetic access refused");
                                    }
                                    bool refreshApplied = false;
                                    try
                                    {
                                        threadDef.Standard = standard;
                                        threadDef.StandardType = standardType;
                                        threadDef.Size = fastenerSize;
                                        threadDef.Diameter = threadDiameter;
                                        threadDef.ThreadCallout = callout;
                                        refreshApplied = cosmetic.ModifyDefinition((object)
                                            threadDef, doc, null);
                                        if (!refreshApplied)
                                        {
                                            throw new SwExportFailure("native_step",
                                                "size refresh cosmetic definition refused");
                                        }
                                    }
                                    finally
                                    {
                                        if (!refreshApplied)
                                        {
                                            threadDef.ReleaseSelectionAccess();
                                        }
                                    }
                                }
                            }
                            // Every size entry ends with evaluation and a rebuild. A false rebuild
                            // is only logged here and does not fail the entry.
                            doc.GetEquationMgr().EvaluateAll();
                            bool rebuilt = doc.ForceRebuild3(false);
                            timingUntil("change-size-" + stage, changeWatch);
                            log("size-change rebuild returned=" + rebuilt);
                            mark("size-" + stage);
                        }
                    }

                    // Optional retarget. It finds the single non-global equation whose right side
                    // is exactly "seed_thread_depth", requires its old target to no longer
                    // resolve, and points it at the Wizard's regenerated thread depth dimension.
                    if (controls.TryGet("retarget_seed_thread_equation", out JsonValue retarget))
                    {
                        var seedWizard = ((SwSld.IPartDoc)doc).FeatureByName(retarget.AsString())
                            as SwSld.IFeature;
                        if (seedWizard == null || seedWizard.GetTypeName2() != "HoleWzd")
                        {
                            throw new SwExportFailure("precondition",
                                "regenerated thread Wizard missing");
                        }
                        var eq = doc.GetEquationMgr();
                        int[] seedEqs = Enumerable.Range(0, eq.GetCount()).Where(i =>
                        {
                            if (eq.GlobalVariable[i])
                            {
                                return false;
                            }
                            // Splitting on every '=' and requiring two sides excludes equations
                            // with more than one '='.
                            string[] sides = eq.Equation[i].Split('=');
                            return sides.Length == 2
                                && sides[1].Trim() == "\"seed_thread_depth\"";
                        }).ToArray();
                        if (seedEqs.Length != 1)
                        {
                            throw new SwExportFailure("precondition",
                                "regenerated seed equation not unique");
                        }

                        int seedIndex = seedEqs[0];
                        // The old target is the left side with spaces and quotes trimmed. If it
                        // still resolves as a parameter the run stops, because the equation is not
                        // orphaned.
                        string seedTarget = eq.Equation[seedIndex]
                            .Split('=')[0].Trim().Trim('"');
                        if (doc.Parameter(seedTarget) != null)
                        {
                            throw new SwExportFailure("precondition",
                                "seed target has not disappeared");
                        }
                        // The replacement dimension comes from NativeTapTemplateMetadata, and its
                        // FullName is converted into equation target form by
                        // EquationText.DimensionTarget.
                        SwSld.IDimension replacement =
                            NativeTapTemplateMetadata.RegeneratedThreadDepthDimension(
                                doc, seedWizard);
                        string target = ElveVel.Executor.Core.EquationText
                            .DimensionTarget(replacement.FullName);
                        // set_Equation rewrites the equation at the same index, so the equation
                        // keeps its place in the list.
                        eq.set_Equation(seedIndex,
                            "\"" + target + "\" = \"seed_thread_depth\"");
                        eq.EvaluateAll();
                        // After evaluation exactly one non-global equation must target the new
                        // dimension and still read "seed_thread_depth" on its right side.
                        int[] retained = Enumerable.Range(0, eq.GetCount()).Where(i =>
                            !eq.GlobalVariable[i]
                            && SwDefinitionHash.EquationTarget(eq.Equation[i]) == target)
                            .ToArray();
                        if (retained.Length != 1
                            || eq.Equation[retained[0]].Split('=')[1].Trim()
                                != "\"seed_thread_depth\"")
                        {
                            throw new SwExportFailure("native_step",
                                "retargeted seed equation was not retained");
                        }
                        log("retargeted existing seed thread equation from "
                            + seedTarget + " to " + target);
                        mark("retargeted-seed-thread");
                    }

                    // Optional cleanup of the Wizard's location point lying at the sketch origin.
                    if (controls.TryGet("remove_origin_from_wizard",
                                out JsonValue cleanupWizard))
                    {
                        var wizard = ((SwSld.IPartDoc)doc).FeatureByName(cleanupWizard.AsString())
                            as SwSld.IFeature;
                        var def = wizard?.GetDefinition()
                            as SwSld.IWizardHoleFeatureData2;
                        // A missing feature, a definition of another kind or refused access all
                        // end in the same precondition failure.
                        if (def == null || !def.AccessSelections((object)doc, null))
                        {
                            throw new SwExportFailure("precondition",
                                "origin cleanup Wizard unavailable");
                        }
                        SwSld.ISketchPoint origin;
                        SwSld.ISketch sketch;
                        try
                        {
                            // A point counts as the origin when each coordinate is within 1e-12 of
                            // zero. Single throws unless exactly one point qualifies.
                            origin = SwCom.Objs(def.GetSketchPoints())
                                .OfType<SwSld.ISketchPoint>().ToArray().Single(p =>
                                    Math.Abs(p.X) < 1e-12 && Math.Abs(p.Y) < 1e-12
                                    && Math.Abs(p.Z) < 1e-12);
                            sketch = origin.GetSketch();
                        }
                        finally
                        {
                            def.ReleaseSelectionAccess();
                        }
                        SwSld.IFeature locationFeature = null;
                        // The location sketch feature is found with the same pointer-identity walk
                        // over direct sub-features as in the repositioning step.
                        IntPtr sketchIdentity = Marshal.GetIUnknownForObject(sketch);
                        try
                        {
                            for (SwSld.IFeature candidate = wizard.GetFirstSubFeature()
                                    as SwSld.IFeature;
                                candidate != null;
                                candidate = candidate.GetNextSubFeature() as SwSld.IFeature)
                            {
                                if (!(candidate.GetSpecificFeature2() is SwSld.ISketch lined))
                                {
                                    continue;
                                }
                                IntPtr identity = Marshal.GetIUnknownForObject(lined);
                                try
                                {
                                    if (identity == sketchIdentity)
                                    {
                                        locationFeature = candidate;
                                    }
                                }
                                finally
                                {
                                    Marshal.Release(identity);
                                }
                            }
                        }
                        finally
                        {
                            Marshal.Release(sketchIdentity);
                        }
                        doc.ClearSelection2(true);
                        // The sketch feature is selected alone so that EditSketch opens it.
                        if (locationFeature == null || !locationFeature.Select2(false, 0))
                        {
                            throw new SwExportFailure("precondition",
                                "origin cleanup location unavailable");
                        }
                        // Inside the sketch the origin point is selected alone and deleted.
                        // InsertSketch(true) leaves sketch editing in every case.
                        doc.EditSketch();
                        try
                        {
                            doc.ClearSelection2(true);
                            if (!origin.Select2(false, 0))
                            {
                                throw new SwExportFailure("precondition",
                                    "origin cleanup point selection refused");
                            }
                            doc.EditDelete();
                        }
                        finally
                        {
                            doc.SketchManager.InsertSketch(true);
                        }
                        mark("two-position-cleanup");
                    }

                    // Optional detach. It opens the named Wizard's location sketch, removes all
                    // its sketch relations and then deletes every dimension shown on that sketch
                    // feature that the feature itself owns.
                    if (controls.TryGet("detach_location_constraints", out JsonValue nativeName))
                    {
                        var nativeWizard = ((SwSld.IPartDoc)doc).FeatureByName(nativeName.AsString())
                            as SwSld.IFeature;
                        var nativeDef = (SwSld.IWizardHoleFeatureData2)
                            nativeWizard.GetDefinition();
                        if (!nativeDef.AccessSelections((object)doc, null))
                        {
                            throw new SwExportFailure("precondition",
                                "template location access refused");
                        }
                        SwSld.ISketch locationSketch;
                        try
                        {
                            // The sketch of the first reported point is taken as the location
                            // sketch.
                            locationSketch = SwCom.Objs(nativeDef.GetSketchPoints())
                                .OfType<SwSld.ISketchPoint>().First().GetSketch();
                        }
                        finally
                        {
                            nativeDef.ReleaseSelectionAccess();
                        }
                        // The owning sketch feature is matched by IUnknown pointer identity, and
                        // both pointers are released in finally blocks.
                        IntPtr ownerIdentity = Marshal.GetIUnknownForObject(locationSketch);
                        SwSld.IFeature ownerFeature = null;
                        try
                        {
                            for (SwSld.IFeature feature = nativeWizard.GetFirstSubFeature()
                                    as SwSld.IFeature;
                                feature != null;
                                feature = feature.GetNextSubFeature() as SwSld.IFeature)
                            {
                                if (!(feature.GetSpecificFeature2() is SwSld.ISketch sketch))
                                {
                                    continue;
                                }
                                IntPtr candidateIdentity = Marshal.GetIUnknownForObject(sketch);
                                try
                                {
                                    if (candidateIdentity == ownerIdentity)
                                    {
                                        ownerFeature = feature;
                                    }
                                }
                                finally
                                {
                                    Marshal.Release(candidateIdentity);
                                }
                            }
                        }
                        finally
                        {
                            Marshal.Release(ownerIdentity);
                        }
                        doc.ClearSelection2(true);
                        // The sketch feature must be found and selected alone before EditSketch.
                        if (ownerFeature == null || !ownerFeature.Select2(false, 0))
                        {
                            throw new SwExportFailure("precondition",
                                "template location feature missing");
                        }
                        doc.EditSketch();
                        try
                        {
                            // DeleteAllRelations must return true. Dimensions are removed
                            // separately afterwards, by selection.
                            if (!locationSketch.RelationManager.DeleteAllRelations())
                            {
                                throw new SwExportFailure("native_step",
                                    "template location constraints removal refused");
                            }
                            // Full names are gathered first and deleted afterwards, so no deletion
                            // happens while the display dimensions are being walked.
                            var owned = new List<string>();
                            for (SwSld.DisplayDimension dispDim =
                                    ownerFeature.GetFirstDisplayDimension()
                                        as SwSld.DisplayDimension;
                                dispDim != null;
                                dispDim = ownerFeature.GetNextDisplayDimension(
                                    dispDim) as SwSld.DisplayDimension)
                            {
                                // Only dimensions whose owner is this sketch feature itself,
                                // compared with IsSame, are collected.
                                SwSld.IDimension dimension = dispDim.GetDimension2(0);
                                if (dimension != null
                                    && sw.IsSame(dimension.GetFeatureOwner(), ownerFeature)
                                        == (int)SwConst.swObjectEquality.swObjectSame)
                                {
                                    owned.Add(dimension.FullName);
                                }
                            }
                            foreach (string full in owned)
                            {
                                doc.ClearSelection2(true);
                                // Each dimension is selected alone by full name with type
                                // DIMENSION, and EditDelete removes it.
                                if (!doc.Extension.SelectByID2(full, "DIMENSION",
                                        0, 0, 0, false, 0, null,
                                        (int)SwConst.swSelectOption_e.swSelectOptionDefault))
                                {
                                    throw new SwExportFailure("precondition",
                                        "template location dimension selection refused");
                                }
                                doc.EditDelete();
                            }
                        }
                        finally
                        {
                            doc.SketchManager.InsertSketch(true);
                        }
                        mark("detached-location");
                    }

                    // Optional global edits. Each named global must exist exactly once and is
                    // rewritten to its new value in millimetres, followed by evaluation and a
                    // snapshot. For example, name g with mm 8 becomes "g" = 8mm, with stage
                    // global-g.
                    if (controls.TryGet("globals", out JsonValue globalsVal))
                    {
                        IEquationMgr eq = doc.GetEquationMgr();
                        foreach (var script in ((JsonValue.Array)globalsVal).Items
                                     .Cast<JsonValue.Object>())
                        {
                            string name = script.Get("name").AsString();
                            int[] owned = Enumerable.Range(0, eq.GetCount()).Where(i =>
                                eq.GlobalVariable[i]
                                && eq.Equation[i].Split('=')[0].Trim()
                                    == "\"" + name + "\"").ToArray();
                            if (owned.Length != 1)
                            {
                                throw new SwExportFailure("precondition",
                                    "template global is not unique: " + name);
                            }
                            eq.set_Equation(owned[0], "\"" + name + "\" = "
                                + ((JsonValue.Number)script.Get("mm")).Value.ToString(
                                    "R", CultureInfo.InvariantCulture) + "mm");
                            eq.EvaluateAll();
                            mark("global-" + name);
                        }
                    }

                    // Optional native seed preparation on the Wizard named by
                    // save_library_feature. It can clear the body scope and reduce the location
                    // sketch to its first point. It then turns each marker dimension into a new
                    // global and deletes every other non-global equation.
                    if (controls.TryGet("prepare_native_seed", out JsonValue seedEnabled))
                    {
                        if (!controls.TryGet("save_library_feature", out JsonValue seedName))
                        {
                            throw new SwExportFailure("precondition",
                                "seed preparation requires an exact library feature");
                        }
                        var seedSpec = (JsonValue.Object)seedEnabled;
                        var seedWizard = ((SwSld.IPartDoc)doc).FeatureByName(seedName.AsString())
                            as SwSld.IFeature;
                        // The named feature must be a HoleWzd; seed preparation works on no other
                        // feature type.
                        if (seedWizard == null || seedWizard.GetTypeName2() != "HoleWzd")
                        {
                            throw new SwExportFailure("precondition",
                                "seed preparation requires native Wizard identity");
                        }
                        IEquationMgr eq = doc.GetEquationMgr();
                        // driverTargets holds the targets already given a marker. HashSet.Add
                        // returns false for a repeated target, so duplicate markers fail.
                        var driverTargets = new HashSet<string>(StringComparer.Ordinal);
                        if (seedSpec.TryGet("clear_body_scope", out JsonValue clearScope)
                            && clearScope is JsonValue.Bool clearBodies && clearBodies.Value)
                        {
                            var wizardData = (SwSld.IWizardHoleFeatureData2)
                                seedWizard.GetDefinition();
                            if (!wizardData.AccessSelections((object)doc, null))
                            {
                                throw new SwExportFailure("precondition",
                                    "seed scope access refused");
                            }
                            bool scopeApplied = false;
                            try
                            {
                                // Feature scope and auto-select are switched off and the body list
                                // is emptied, all committed by one ModifyDefinition.
                                wizardData.FeatureScope = false;
                                wizardData.AutoSelect = false;
                                wizardData.FeatureScopeBodies = new object[0];
                                scopeApplied = seedWizard.ModifyDefinition(
                                    wizardData, doc, null);
                                if (!scopeApplied)
                                {
                                    throw new SwExportFailure("native_step",
                                        "seed scope reset refused");
                                }
                            }
                            finally
                            {
                                if (!scopeApplied)
                                {
                                    wizardData.ReleaseSelectionAccess();
                                }
                            }
                        }
                        // single_position keeps points[0] and deletes every later point inside the
                        // sketch. The sketch feature is matched with IsSame.
                        if (seedSpec.TryGet("single_position", out JsonValue singlePosition)
                            && singlePosition is JsonValue.Bool single && single.Value)
                        {
                            var wizardData = (SwSld.IWizardHoleFeatureData2)
                                seedWizard.GetDefinition();
                            if (!wizardData.AccessSelections((object)doc, null))
                            {
                                throw new SwExportFailure("precondition",
                                    "seed position access refused");
                            }
                            SwSld.ISketchPoint[] points;
                            try
                            {
                                points = SwCom.Objs(wizardData.GetSketchPoints())
                                    .OfType<SwSld.ISketchPoint>().ToArray();
                            }
                            finally
                            {
                                wizardData.ReleaseSelectionAccess();
                            }
                            // With no points there is no sketch to find, so the run stops here.
                            if (points.Length == 0)
                            {
                                throw new SwExportFailure("precondition",
                                    "seed has no locating points");
                            }
                            SwSld.Sketch seedSketch = points[0].GetSketch();
                            SwSld.IFeature sketchFeature = null;
                            for (SwSld.IFeature child = seedWizard.GetFirstSubFeature()
                                    as SwSld.IFeature;
                                child != null;
                                child = child.GetNextSubFeature() as SwSld.IFeature)
                            {
                                if (child.GetSpecificFeature2() is SwSld.ISketch childSketch
                                    && sw.IsSame(childSketch, seedSketch)
                                        == (int)SwConst.swObjectEquality.swObjectSame)
                                {
                                    sketchFeature = child;
                                }
                            }
                            doc.ClearSelection2(true);
                            if (sketchFeature == null || !sketchFeature.Select2(false, 0))
                            {
                                throw new SwExportFailure("precondition",
                                    "seed locating sketch unavailable");
                            }
                            doc.EditSketch();
                            try
                            {
                                // Each extra point is selected alone before EditDelete. With a
                                // single point, Skip(1) yields nothing and the sketch is opened
                                // and closed unchanged.
                                foreach (SwSld.ISketchPoint point in points.Skip(1))
                                {
                                    doc.ClearSelection2(true);
                                    if (!point.Select2(false, 0))
                                    {
                                        throw new SwExportFailure("precondition",
                                            "seed extra-point selection refused");
                                    }
                                    doc.EditDelete();
                                }
                            }
                            finally
                            {
                                doc.SketchManager.InsertSketch(true);
                            }
                        }
                        // Each marker names a dimension, a new global and optionally quantity
                        // angle. The dimension must be owned by a ProfileFeature direct child of
                        // the seed Wizard and have the matching type.
                        foreach (var marker in
                                ((JsonValue.Array)seedSpec.Get("markers")).Items
                                    .Cast<JsonValue.Object>())
                        {
                            string target = marker.Get("target").AsString();
                            string global = marker.Get("global").AsString();
                            // Any quantity other than angle, or none, means distance.
                            bool angle = marker.TryGet("quantity", out JsonValue quantity)
                                && quantity.AsString() == "angle";
                            var seedDim = doc.Parameter(target) as SwSld.IDimension;
                            SwSld.IFeature owner = seedDim?.GetFeatureOwner();
                            bool profile = false;
                            for (SwSld.IFeature child = seedWizard.GetFirstSubFeature()
                                    as SwSld.IFeature;
                                child != null;
                                child = child.GetNextSubFeature() as SwSld.IFeature)
                            {
                                if (owner != null && sw.IsSame(child, owner)
                                    == (int)SwConst.swObjectEquality.swObjectSame)
                                {
                                    profile = child.GetTypeName2() == "ProfileFeature";
                                }
                            }
                            // profile can be true only when owner, and so seedDim, is non-null,
                            // which makes the GetType call after it safe to reach.
                            if (!profile || seedDim.GetType() != (angle
                                    ? angleParameter
                                    : distanceParameter)
                                || !driverTargets.Add(target))
                            {
                                throw new SwExportFailure("precondition",
                                    "seed marker must name a unique owned profile dimension "
                                    + "of its declared quantity");
                            }
                            // The dimension's current value becomes the global's value: metres
                            // times 1000 for a distance, radians times 180/π for an angle. For
                            // example, 0.0125 m gives 12.5 mm and π/2 rad gives 90 deg. The value
                            // must be finite and above zero.
                            double existing = seedDim.SystemValue * (angle
                                ? 180 / Math.PI : 1000);
                            if (double.IsNaN(existing) || double.IsInfinity(existing)
                                || existing <= 0)
                            {
                                throw new SwExportFailure("precondition",
                                    "seed marker dimension is not finite and positive");
                            }
                            // The global name must not already exist among the global equations.
                            bool globalExists = Enumerable.Range(0, eq.GetCount())
                                .Any(i => eq.GlobalVariable[i]
                                    && SwDefinitionHash.EquationTarget(eq.Equation[i])
                                        == global);
                            if (globalExists)
                            {
                                throw new SwExportFailure("precondition",
                                    "seed marker global already exists");
                            }
                            // The global is appended with its unit suffix, deg or mm, and must
                            // succeed before the dimension is bound to it.
                            int created = eq.Add2(-1, "\"" + global + "\" = "
                                + existing.ToString("R", CultureInfo.InvariantCulture)
                                + (angle ? "deg" : "mm"), true);
                            if (created < 0)
                            {
                                throw new SwExportFailure("native_step",
                                    "seed marker global creation failed");
                            }
                            int[] existingOwns = Enumerable.Range(0, eq.GetCount())
                                .Where(i => !eq.GlobalVariable[i]
                                    && SwDefinitionHash.EquationTarget(eq.Equation[i])
                                        == target).ToArray();
                            // The marker target ends up driven by "target" = "global", either by
                            // rewriting its single existing equation or by appending a new one.
                            // Two or more existing equations fail.
                            string retained = "\"" + target + "\" = \"" + global + "\"";
                            if (existingOwns.Length > 1)
                            {
                                throw new SwExportFailure("precondition",
                                    "seed marker equation is ambiguous");
                            }
                            if (existingOwns.Length == 1)
                            {
                                eq.Equation[existingOwns[0]] = retained;
                            }
                            else if (eq.Add2(-1, retained, true) < 0)
                            {
                                throw new SwExportFailure("native_step",
                                    "seed marker dimension equation creation failed");
                            }
                        }
                        // Exported seeds keep only the declared native dimensions;
                        // every coordinate and ordinary seed proportion is literal.
                        for (int index = eq.GetCount() - 1; index >= 0; index--)
                        {
                            // The walk runs from the last index down, so a Delete never shifts an
                            // index still to be visited. Globals and marker targets stay.
                            if (!eq.GlobalVariable[index]
                                && !driverTargets.Contains(SwDefinitionHash.EquationTarget(
                                    eq.Equation[index])))
                            {
                                eq.Delete(index);
                            }
                        }
                        // Evaluation and a rebuild run once after the trim, and here a false
                        // rebuild fails.
                        eq.EvaluateAll();
                        if (!doc.ForceRebuild3(false))
                        {
                            throw new SwExportFailure("native_step",
                                "seed marker rebuild failed");
                        }
                        mark("prepared-native-seed");
                    }

                    // Optional seed equation trimming, which needs save_library_feature and
                    // seed_driver_equations. Only the listed dimension equations are kept, each
                    // driven by its declared global, and every other non-global equation is
                    // removed.
                    if (controls.TryGet("seed_keep_dimension_equations", out JsonValue retainedEquations))
                    {
                        if (!controls.TryGet("save_library_feature", out JsonValue selectedSeed)
                            || !controls.TryGet("seed_driver_equations", out JsonValue selectedDrivers))
                        {
                            throw new SwExportFailure("precondition",
                                "seed equation cleanup requires the selected library "
                                + "Wizard and explicit seed drivers");
                        }

                        // The retained names are kept both as an array, for counting and blank
                        // checks, and as an ordinal set, for lookups.
                        string[] retained = ((JsonValue.Array)retainedEquations).Items
                            .Select(item => item.AsString()).ToArray();
                        var retainedSet = new HashSet<string>(retained, StringComparer.Ordinal);
                        SwSld.IFeature wizard = ((SwSld.IPartDoc)doc).FeatureByName(
                                selectedSeed.AsString())
                            as SwSld.IFeature;
                        if (wizard == null || wizard.GetTypeName2() != "HoleWzd")
                        {
                            throw new SwExportFailure("precondition",
                                "seed equation cleanup Wizard unavailable");
                        }
                        var exportedDefinition = wizard.GetDefinition()
                            as SwSld.IWizardHoleFeatureData2;
                        if (exportedDefinition == null)
                        {
                            throw new SwExportFailure("precondition",
                                "seed equation cleanup Wizard definition unavailable");
                        }
                        int exportedType;
                        try
                        {
                            exportedType = exportedDefinition.Type;
                        }
                        finally
                        {
                            // The definition is released right after Type is read, since nothing
                            // else is taken from it.
                            Marshal.ReleaseComObject(exportedDefinition);
                        }
                        // Type 46 needs exactly two distinct retained targets and type 48 exactly
                        // one. Any other type gives 0 and fails, as does a blank or repeated
                        // entry.
                        int expectedTapEquations = exportedType == tapHole ? 2
                            : exportedType == counterTapHole ? 1 : 0;
                        if (expectedTapEquations == 0
                            || retained.Length != expectedTapEquations
                            || retainedSet.Count != expectedTapEquations
                            || retained.Any(string.IsNullOrWhiteSpace))
                        {
                            throw new SwExportFailure("precondition",
                                "seed equation cleanup target count differs from "
                                + "actual native tap type");
                        }

                        var expectedGlobals = new Dictionary<string, string>(
                            StringComparer.Ordinal);
                        // Each retained target needs exactly one seed driver row, for the same
                        // Wizard and in global mode. That global is what its equation must point
                        // at.
                        foreach (string target in retained)
                        {
                            JsonValue.Object[] rows = ((JsonValue.Array)selectedDrivers).Items
                                .Cast<JsonValue.Object>().Where(row =>
                                    row.Get("target").AsString() == target).ToArray();
                            if (rows.Length != 1
                                || rows[0].Get("wizard").AsString()
                                    != selectedSeed.AsString()
                                || !rows[0].TryGet("global", out JsonValue global))
                            {
                                throw new SwExportFailure("precondition",
                                    "retained seed target needs one explicit global "
                                    + "driver: " + target);
                            }
                            expectedGlobals.Add(target, global.AsString());
                        }
                        // The globals must be exactly seed_drill_depth and seed_thread_depth for
                        // type 46, or only seed_thread_depth for type 48.
                        if (!new HashSet<string>(
                                expectedGlobals.Values,
                                StringComparer.Ordinal).SetEquals(
                                    exportedType == counterTapHole
                                        ? new[] { "seed_thread_depth" }
                                        : new[] { "seed_drill_depth",
                                            "seed_thread_depth" }))
                        {
                            throw new SwExportFailure("precondition",
                                "retained seed equations do not match the native "
                                + "tap's seed globals");
                        }

                        IEquationMgr manager = doc.GetEquationMgr();
                        // Runs before and after trimming. Each non-global equation on a retained
                        // target must have a right side that is a single quoted name, and no
                        // target may appear twice. The resulting target-to-global map must equal
                        // the declared one.
                        Action checkRetainedGlobals = () =>
                        {
                            var found = new Dictionary<string, string>(
                                StringComparer.Ordinal);
                            for (int index = 0; index < manager.GetCount(); index++)
                            {
                                if (manager.GlobalVariable[index])
                                {
                                    continue;
                                }
                                string equation = manager.Equation[index];
                                string target = SwDefinitionHash.EquationTarget(equation);
                                string[] sides = equation.Split('=');
                                // A null target, when EquationTarget yields none, never counts as
                                // a retained owner.
                                bool seedOwner = target != null
                                    && retainedSet.Contains(target);
                                // A length of at least 3 requires at least one character between
                                // the quotes.
                                bool globalOwner = sides.Length == 2
                                    && sides[1].Trim().Length >= 3
                                    && sides[1].Trim().StartsWith("\"",
                                        StringComparison.Ordinal)
                                    && sides[1].Trim().EndsWith("\"", StringComparison.Ordinal);
                                string name = globalOwner ? sides[1].Trim().Trim('"') : null;
                                if (seedOwner
                                    && (!globalOwner || found.ContainsKey(target)))
                                {
                                    throw new SwExportFailure("native_step",
                                        "seed global equation ownership is not exact");
                                }
                                if (seedOwner)
                                {
                                    found.Add(target, name);
                                }
                            }
                            // Both maps are ordered by key with ordinal comparison, so
                            // SequenceEqual compares matching key and value pairs.
                            if (!expectedGlobals.OrderBy(pair => pair.Key, StringComparer.Ordinal).SequenceEqual(
                                    found.OrderBy(pair => pair.Key, StringComparer.Ordinal)))
                            {
                                throw new SwExportFailure("native_step",
                                    "declared seed global/dimension equations did not survive");
                            }
                        };
                        checkRetainedGlobals();

                        var removed = new JsonValue.Array();
                        // Deleting from the end keeps unvisited indices valid. After each Delete
                        // the count must drop by exactly one, and each removed text is reported.
                        for (int index = manager.GetCount() - 1; index >= 0; index--)
                        {
                            if (manager.GlobalVariable[index])
                            {
                                continue;
                            }
                            string equation = manager.Equation[index];
                            string target = SwDefinitionHash.EquationTarget(equation);
                            if (target != null && retainedSet.Contains(target))
                            {
                                continue;
                            }
                            int before = manager.GetCount();
                            manager.Delete(index);
                            if (manager.GetCount() != before - 1)
                            {
                                throw new SwExportFailure("native_step",
                                    "seed cleanup dimension equation was not removed");
                            }
                            removed.Add(new JsonValue.String(equation));
                        }
                        // A false rebuild after the removals fails, and the retained equations are
                        // then checked again.
                        manager.EvaluateAll();
                        if (!doc.ForceRebuild3(false))
                        {
                            throw new SwExportFailure("native_step",
                                "seed cleanup rebuild failed");
                        }

                        checkRetainedGlobals();

                        // Only the retained targets may remain as non-global equations; both their
                        // count and their set must match.
                        string[] remaining = Enumerable.Range(0, manager.GetCount())
                            .Where(index => !manager.GlobalVariable[index])
                            .Select(index => SwDefinitionHash.EquationTarget(
                                manager.Equation[index])).ToArray();
                        if (remaining.Length != expectedTapEquations
                            || !retainedSet.SetEquals(remaining))
                        {
                            throw new SwExportFailure("precondition",
                                "seed cleanup left additional dimension equations");
                        }
                        result.Add("seed_removed_dimension_equations", removed);
                        mark("cleaned-seed-equations");
                    }

                    // With save_library_feature, the named Wizard alone is selected and the part
                    // is saved as M6_tapped.sldlfp in the output folder. Otherwise the working
                    // copy is saved in place through SaveAs.
                    if (controls.TryGet("save_library_feature", out JsonValue saveFeat))
                    {
                        doc.ClearSelection2(true);
                        var exported = ((SwSld.IPartDoc)doc).FeatureByName(saveFeat.AsString())
                            as SwSld.IFeature;
                        if (exported == null || exported.GetTypeName2() != "HoleWzd"
                            || !exported.Select2(false, 0))
                        {
                            throw new SwExportFailure("precondition",
                                "exact native Wizard library selection unavailable");
                        }
                        string libraryPath = Path.Combine(output, "M6_tapped.sldlfp");
                        int saveError = 0;
                        int saveWarning = 0;
                        bool saved = doc.Extension.SaveAs3(
                            libraryPath,
                            (int)SwConst.swSaveAsVersion_e.swSaveAsCurrentVersion,
                            (int)SwConst.swSaveAsOptions_e.swSaveAsOptions_Silent,
                            null, null, ref saveError, ref saveWarning);
                        // The save flag, error and warning codes are recorded before the check, so
                        // result.json written in the finally block holds them even when the save
                        // fails.
                        result.Add("library_save_ok", new JsonValue.Bool(saved));
                        result.Add("library_save_errors", new JsonValue.Number(saveError, true));
                        result.Add("library_save_warnings", new JsonValue.Number(saveWarning, true));
                        if (!saved || saveError != 0 || !File.Exists(libraryPath))
                        {
                            throw new SwExportFailure("save_failed", "native library save failed");
                        }
                        result.Add("library", new JsonValue.String(libraryPath));
                    }
                    else
                    {
                        doc.ClearSelection2(true);
                        SaveAs(sw, doc, working);
                    }
                    // current is the library file after a library save, otherwise the working
                    // copy. The document is closed and opened again from that path, so the saved
                    // file is loaded back from disk.
                    string current = doc.GetPathName();
                    sw.CloseDoc(doc.GetTitle());
                    // doc is cleared before reopening, so if OpenDoc6 throws, the finally block
                    // does not close the already closed document again.
                    doc = null;
                    int reopenError = 0;
                    int reopenWarning = 0;
                    doc = (IModelDoc2)sw.OpenDoc6(current,
                        (int)SwConst.swDocumentTypes_e.swDocPART,
                        (int)SwConst.swOpenDocOptions_e.swOpenDocOptions_Silent, "",
                        ref reopenError, ref reopenWarning);
                    // A failed reopen throws. A successful one is snapshotted as stage reopened
                    // and is closed by the finally block.
                    if (doc == null || reopenError != 0)
                    {
                        throw new SwExportFailure("document_open", "template reopen failed");
                    }
                    mark("reopened");
                    result.Add("completed", new JsonValue.Bool(true));
                    return result;
                }
                catch (Exception ex)
                {
                    // The exception type and message are added to result, and the same exception
                    // is rethrown. The finally block then writes result.json with this entry.
                    result.Add("error", new JsonValue.String(ex.GetType().Name
                        + ": " + ex.Message));
                    throw;
                }
                finally
                {
                    // Cleanup runs on success and failure alike: close the document, close the
                    // library if it is open, compare hashes and compare the document count.
                    if (doc != null)
                    {
                        sw.CloseDoc(doc.GetTitle());
                    }
                    // If a library was inserted it is closed when still open, and
                    // library_source_unchanged reports whether its hash equals the one taken
                    // before insertion.
                    if (insertedLibrary != null)
                    {
                        if (sw.GetOpenDocumentByName(insertedLibrary)
                                is IModelDoc2 openedLibrary)
                        {
                            sw.CloseDoc(openedLibrary.GetTitle());
                        }
                        result.Add("library_source_unchanged", new JsonValue.Bool(
                            SwIntake.Sha256OfFile(insertedLibrary)
                            == insertedLibraryHash));
                    }
                    if (previousTitle != null)
                    {
                        int activateError = 0;
                        sw.ActivateDoc3(previousTitle, false,
                            (int)SwConst.swRebuildOnActivation_e.swUserDecision,
                            ref activateError);
                    }
                    // The source must match both its starting hash and its last-write ticks.
                    // documents_restored compares the open-document count with the initial zero.
                    bool restored = SwIntake.Sha256OfFile(source) == sourceHash
                        && File.GetLastWriteTimeUtc(source).Ticks == sourceTicks;
                    result.Add("source_unchanged", new JsonValue.Bool(restored));
                    result.Add("documents_restored", new JsonValue.Bool(
                        sw.GetDocumentCount() == initialDocuments));
                    // result.json is written one last time, with the restoration checks included,
                    // before any source_mismatch is thrown.
                    artifactProgress();
                    // A changed source throws from the finally block, which replaces any exception
                    // already propagating and any pending return.
                    if (!restored)
                    {
                        throw new SwExportFailure(
                            "source_mismatch", "template original changed");
                    }
                }
            }
            // The proof's progress: each phase's elapsed time, each named stage's inspection (its
            // time counted as diagnostics) and the result so far.
            void timingUntil(string phase, Stopwatch watch)
            {
                // Appends one phase entry holding the watch's current elapsed milliseconds. It
                // neither stops the watch nor writes result.json.
                var timing = new JsonValue.Object();
                timing.Add("phase", new JsonValue.String(phase));
                timing.Add("elapsed_ms", new JsonValue.Number(watch.Elapsed.TotalMilliseconds, false, true));
                timings.Add(timing);
            }
            void artifactProgress()
            {
                // Serialises the whole result as UTF-8 without a byte order mark, overwriting
                // result.json, and adds the write time to the diagnostic counter.
                var watch = Stopwatch.StartNew();
                File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(result), new System.Text.UTF8Encoding(false));
                diagnosticMilliseconds += watch.Elapsed.TotalMilliseconds;
            }
            void mark(string stage)
            {
                // Logs the stage and writes an inspection of the current doc to
                // stage-<name>.inspection.json. That time is counted as diagnostics, and
                // artifactProgress then flushes result.json and counts its own time too.
                var watch = Stopwatch.StartNew();
                log(stage);
                File.WriteAllText(Path.Combine(output, "stage-" + stage + ".inspection.json"),
                    Json.Write(new SwInspector(sw, log).InspectOpen(doc)), new System.Text.UTF8Encoding(false));
                diagnosticMilliseconds += watch.Elapsed.TotalMilliseconds;
                artifactProgress();
            }
        }
    }
}
