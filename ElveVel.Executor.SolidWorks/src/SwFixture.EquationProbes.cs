/*
 * Drives a running SolidWorks instance through COM to run fixture diagnostics on part files. One
 * entry starts its own session, opens a part silently, selects the face found at a given top
 * point, and returns the selection read-back plus the process id; it then closes the part and
 * tears the session down. The two equation probes instead bind to an already running instance by
 * process id and borrow it for the fixture. They copy the source part into a fresh output
 * directory, add prefixed global equations to the copy, evaluate, rebuild, save and reopen it,
 * recording equation state at each stage into a JSON result. Both probes hash and timestamp the
 * source first and compare again in their finally blocks, so any change to the original fails the
 * probe after cleanup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElveVel.Executor.Core;
using _swCE = SolidWorks.Interop.swconst;
using SW = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks;

public static partial class SwFixture
{
    /// <summary>
    /// Starts a session, opens the supplied part copy silently, selects the face at the model's
    /// top point and returns the owned selection read-back together with the session's process id.
    /// The selection is cleared and the part closed afterwards; nothing is saved.
    /// </summary>
    public static JsonValue.Object ReadSelectionOfPreparedInstance(
        string exePath, string runDir, string partPath, double topZMm)
    {
        // Makes the path absolute with platform separators so OpenDoc6 receives one consistent
        // spelling of the file.
        partPath = Path.GetFullPath(partPath).Replace('/', Path.DirectorySeparatorChar);
        // The run directory has to exist before the session is built on it.
        Directory.CreateDirectory(runDir);
        // The session is created outside the try, so the outer finally tears it down whether
        // opening, selection or read-back fails; the discard lambda drops every observation
        // message.
        var session = new SwSession(runDir, exePath, _ => { });
        try
        {
            // Start returns the handle later used for the selection read-back and the reported
            // pid; Sw is read only after Start, hence the null-forgiving access.
            var handle = session.Start();
            var sw = session.Sw!;
            // OpenDoc6 fills err and warn by reference; only err appears in the failure message.
            int err = 0, warn = 0;
            var doc = SwCom.Call(() => sw.OpenDoc6(partPath, (int)_swCE.swDocumentTypes_e.swDocPART,
                (int)_swCE.swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn),
                "OpenDoc6(select)", _ => { });
            // A null document is the open-failure signal, reported with the load error code.
            if (doc == null)
                throw new SwExportFailure("precondition", "could not open the part for selection (errors " + err + ")");
            // The title, not the path, is what ActivateDoc3 and CloseDoc take, so it is captured
            // once and reused in the finally below.
            string title = doc.GetTitle();
            int activateErr = 0;
            // Makes the opened part active without rebuilding so SelectByID2 acts on it;
            // activateErr is not inspected.
            SwCom.Call(() => sw.ActivateDoc3(title, false, (int)_swCE.swRebuildOnActivation_e.swDontRebuildActiveDoc,
                ref activateErr), "ActivateDoc3(select)", _ => { });
            // Select for real: the caller passes the topmost point of the model it built; the
            // selected face is whatever the kernel hits there, neither guessed nor assumed.
            try
            {
                // The pick point sits at the origin in X and Y, so only the caller's top height
                // varies.
                const double x = 0.0, y = 0.0;
                // SolidWorks API coordinates are in metres while the caller passes millimetres;
                // for example 25 mm becomes 0.025.
                double z = topZMm * 0.001;
                // An empty name with type FACE and a point picks the face at that point; append is
                // false, so any earlier selection is replaced.
                bool selected = SwCom.Call(() => doc.Extension.SelectByID2(
                    "", "FACE", x, y, z, false, 0, null, 0), "SelectByID2(face@point)", _ => { });
                // A false return means nothing was hit there, which becomes a precondition failure
                // rather than an empty snapshot.
                if (!selected)
                    throw new SwExportFailure("precondition", "no face selected at the model's top point");
                // The read-back is taken while the selection is still live, before the finally
                // clears it.
                var snapshot = SwSelection.ReadOwned(handle, _ => { });
                snapshot.Add("prepared_pid", new JsonValue.Number(handle.Pid, true));
                return snapshot;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the returned snapshot or an
                // earlier exception; the part is closed without saving.
                try { doc.ClearSelection2(true); } catch { }
                try { sw.CloseDoc(title); } catch { }
            }
        }
        finally
        {
            // Runs after the inner finally has cleared the selection and closed the part.
            session.Teardown();
        }
    }

    /// <summary>
    /// Saves the document silently to the given path (SaveAs3, current version); a failed call
    /// only counts as a failure when no file exists at the path afterwards.
    /// </summary>
    private static void SaveAs(SW.ISldWorks sw, SW.IModelDoc2 doc, string path)
    {
        // SaveAs3 writes error and warning codes into these by reference; only errs is reported.
        int errs = 0, warns = 0;
        // Export data and advanced options are passed as null.
        object? exp = null, adv = null;
        bool ok = SwCom.Call(() => doc.Extension.SaveAs3(path,
                (int)_swCE.swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)_swCE.swSaveAsOptions_e.swSaveAsOptions_Silent,
                exp, adv, ref errs, ref warns), "SaveAs3(fixture)", _ => { });
        // The file check decides the outcome: ok false with a file present returns normally, while
        // ok false with no file throws save_failed carrying errs.
        if (!ok && !File.Exists(path))
            throw new SwExportFailure("save_failed", "SaveAs3 failed for " + path + " (errors " + errs + ")");
    }

    /// <summary>
    /// Closes by title and swallows any exception, so a failed close never replaces an earlier
    /// error on a cleanup path.
    /// </summary>
    private static void CloseDoc(SW.ISldWorks sw, SW.IModelDoc2 doc)
    {
        try
        {
            string title = doc.GetTitle();
            sw.CloseDoc(title);
        }
        catch { }
    }

    /// <summary>
    /// Diagnostic on an owned copy: adds numeric and tan-based global equations, evaluates,
    /// rebuilds twice, saves, reopens and records the results. External equation links are
    /// refused and the original source must stay byte- and timestamp-unchanged.
    /// </summary>
    public static JsonValue.Object ProbeEquationEvaluator(int pid, string source, string output)
    {
        // Both paths are made absolute so the existence checks, the copy, the open-by-name check
        // and the final comparison all name the same files.
        source = Path.GetFullPath(source);
        output = Path.GetFullPath(output);
        // The source must exist and output must be absent as both file and directory, so the probe
        // works only in a tree it creates itself.
        if (!File.Exists(source) || Directory.Exists(output) || File.Exists(output))
            throw new SwExportFailure("precondition", "equation probe requires existing generated source and fresh output");
        // This hash and the last-write ticks are the baseline compared in the outermost finally.
        string originalHash = SwIntake.Sha256OfFile(source);
        long originalTicks = File.GetLastWriteTimeUtc(source).Ticks;
        Directory.CreateDirectory(output);
        // A GUID-named subdirectory gives the working copy a path unique to this run.
        string ownedDir = Path.Combine(output, "owned_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ownedDir);
        string working = Path.Combine(ownedDir, Path.GetFileName(source));
        // overwrite is false, and the hash comparison right after confirms the copy is
        // byte-identical before anything edits it.
        File.Copy(source, working, false);
        if (SwIntake.Sha256OfFile(working) != originalHash)
            throw new SwExportFailure("source_mismatch", "equation probe copy differs");
        Action<string> observe = _ => { };
        var result = new JsonValue.Object();
        result.Add("schema", new JsonValue.String("solidworks_equation_evaluator_probe.v1"));
        result.Add("source_sha256", new JsonValue.String(originalHash));
        result.Add("owned_path", new JsonValue.String(working));
        // Binds to the running instance identified by pid; the reported process id is re-checked
        // so a different instance is never driven.
        var sw = SwRot.BindByPid(pid, 5000, observe);
        if (sw == null || sw.GetProcessID() != pid) throw new SwExportFailure("solidworks_bind", "explicit instance unavailable");
        // Refuses to run if the original is open in that instance, keeping all edits and saves on
        // the copy.
        if (sw.GetOpenDocumentByName(source) != null) throw new SwExportFailure("precondition", "original source must not be open");
        // The active document's title is remembered so the finally can reactivate it after the
        // probe's document closes.
        string? priorActive = (sw.ActiveDoc as SW.IModelDoc2)?.GetTitle();
        SW.IModelDoc2? doc = null;
        int errors = 0, warnings = 0;
        var names = new System.Collections.Generic.List<string>();
        // created is attached to result at once and filled in place by Add with each accepted
        // quoted global name.
        var created = new JsonValue.Array();
        result.Add("created", created);
        // The borrow is a using declaration, so it is disposed at the end of the method, after the
        // try/finally below has finished.
        using var session = SwSession.BorrowForFixture(sw, output, observe);
        try
        {
            // Local opener reused for the first open and for the reopen after save; it writes into
            // the shared errors and warnings locals.
            SW.IModelDoc2 OpenWorking() => SwCom.Call(() => sw.OpenDoc6(working,
                (int)_swCE.swDocumentTypes_e.swDocPART,
                (int)_swCE.swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings),
                "OpenDoc6", observe);

            doc = OpenWorking();
            var manager = doc.GetEquationMgr();
            // Parts whose equations link to an external file are refused, so the probe edits only
            // equations stored in the copy.
            if (manager.LinkToFile || !string.IsNullOrEmpty(manager.FilePath))
                throw new SwExportFailure("precondition", "external equation links refused");
            // Eight hex characters from a new GUID keep this run's names apart from existing
            // globals and from earlier runs.
            string prefix = "Evaluator" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Appends at index GetCount(), the end of the list; for example Add("NearA", "90")
            // adds "EvaluatorXXXXXXXXNearA", quoted, = 90. A negative index from Add2 aborts the
            // probe.
            void Add(string name, string equation)
            {
                string target = "\"" + prefix + name + "\"";
                string text = target + "=" + equation;
                int index = SwCom.Call(() => manager.Add2(
                    manager.GetCount(), text, false), "Add2(global)", observe);
                if (index < 0) throw new SwExportFailure("native_step", "diagnostic global rejected");
                created.Add(new JsonValue.String(target));
            }

            // A fixed set first: pi built in and as a decimal literal, tan(45), and NearA and
            // DisplayD, which the Helper equations later reference by name.
            Add("PiBuiltin", "pi");
            Add("PiLiteral", "3.1415926535897931");
            Add("TanDirect45", "tan(45)");
            Add("NearA", "90");
            Add("DisplayD", "14");
            // Three decimal strings, labelled by Item1, each run through the same family of
            // equations so their evaluated results can be compared.
            var coefficients = new[] {
                Tuple.Create("Existing", "0.008726646259972"),
                Tuple.Create("Full", "0.0087266462599716477"),
                Tuple.Create("Rounded8", "0.00872665") };
            // Per coefficient: the value, 90 times it, four equations for each of the counts 81,
            // 90 and 99, and two Helper equations, so 2 + 12 + 2 = 16 globals.
            foreach (var coefficient in coefficients)
            {
                Add("Coefficient" + coefficient.Item1, coefficient.Item2);
                Add("Product90" + coefficient.Item1, "90 * " + coefficient.Item2);
                foreach (int count in new[] { 81, 90, 99 })
                {
                    string suffix = coefficient.Item1 + count;
                    // Multiplying by 180 / pi turns the radian product into degrees before tan;
                    // for Existing and 81 this gives tan((81 * 0.008726646259972) * 180 / pi).
                    string used = "tan((" + count + " * " + coefficient.Item2 + ") * 180 / pi)";
                    Add("Tan" + suffix, used);
                    // The same expression with pi written as a decimal literal, so built-in and
                    // literal pi can be compared.
                    Add("TanNumericPi" + suffix, "tan((" + count + " * "
                        + coefficient.Item2 + ") * 180 / 3.1415926535897931)");
                    // Raw wraps the tan term as 14 - 2 * tan; Display adds 2 * tan(count / 2) back
                    // onto Raw.
                    Add("Raw" + suffix, "14 - 2 * " + used);
                    Add("Display" + suffix, "(14 - 2 * " + used + ") + 2 * tan(" + count + " / 2)");
                }
                // The same tan term, but the count comes from the NearA global by its quoted
                // prefixed name instead of a literal.
                string helperA = "tan((\"" + prefix + "NearA\" * " + coefficient.Item2 + ") * 180 / pi)";
                Add("Helper" + coefficient.Item1, "(\"" + prefix + "DisplayD\" - 2 * " + helperA
                    + ") + 2 * tan(\"" + prefix + "NearA\" / 2)");
                // HelperMM repeats Helper with mm-valued constants in place of DisplayD and
                // unitless factors; only the decimal coefficients get this variant.
                Add("HelperMM" + coefficient.Item1, "(14mm - 2mm * " + helperA + ") + 2mm * tan(\""
                    + prefix + "NearA\" / 2)");
            }
            // A rational written as integer division, added alone and minus the built-in pi, and
            // used by TanRationalPi in place of pi.
            const string ratio = "(884279719003555 / 281474976710656)";
            Add("PiRatio", ratio);
            Add("PiRatioMinusBuiltin", ratio + " - pi");
            // The two rational coefficients follow the decimal family except that the pi variant
            // uses ratio and no HelperMM is added, so 2 + 12 + 1 = 15 globals each.
            var rationalCoefficients = new[] {
                Tuple.Create("RatioShort", "(1257642267027329 / 144115188075855872)"),
                Tuple.Create("RatioFull", "(5030569068109113 / 576460752303423488)") };
            foreach (var coefficient in rationalCoefficients)
            {
                Add("Coefficient" + coefficient.Item1, coefficient.Item2);
                Add("Product90" + coefficient.Item1, "90 * " + coefficient.Item2);
                foreach (int count in new[] { 81, 90, 99 })
                {
                    string suffix = coefficient.Item1 + count;
                    string used = "tan((" + count + " * " + coefficient.Item2 + ") * 180 / pi)";
                    Add("Tan" + suffix, used);
                    Add("TanRationalPi" + suffix, "tan((" + count + " * " + coefficient.Item2
                        + ") * 180 / " + ratio + ")");
                    Add("Raw" + suffix, "14 - 2 * " + used);
                    Add("Display" + suffix, "(14 - 2 * " + used + ") + 2 * tan(" + count + " / 2)");
                }
                string helperA = "tan((\"" + prefix + "NearA\" * " + coefficient.Item2 + ") * 180 / pi)";
                Add("Helper" + coefficient.Item1, "(\"" + prefix + "DisplayD\" - 2 * " + helperA
                    + ") + 2 * tan(\"" + prefix + "NearA\" / 2)");
            }
            // Small values as a decimal literal, as a chained division and as its negation.
            const string smallRatio = "(4951760157141521 / 9007199254740992 / 549755813888)";
            Add("SmallLiteral", "0.000000000001");
            Add("SmallRatio", smallRatio);
            Add("SmallNegativeRatio", "-" + smallRatio);
            // The same rational with a length or angle unit applied outside versus inside the
            // division, to compare how units attach.
            Add("RatioLengthOutside", "((5030569068109113 / 576460752303423488) * 1mm)");
            Add("RatioLengthInside", "(5030569068109113 * 1mm / 576460752303423488)");
            Add("RatioAngleOutside", "((5030569068109113 / 576460752303423488) * 1deg)");
            Add("RatioAngleInside", "(5030569068109113 * 1deg / 576460752303423488)");
            // Denominators written as powers of two with ^ rather than as full integers.
            Add("CoefficientPow2", "(5030569068109113 / (2 ^ 59))");
            Add("SmallPow2", "(4951760157141521 / (2 ^ 92))");
            // Built as text: "1" followed by twenty divisions by 9007199254740992 and one by
            // 16384, so no single literal in the equation is extreme.
            string subnormal = "1";
            for (int i = 0; i < 20; i++) subnormal += " / 9007199254740992";
            subnormal += " / 16384";
            Add("SubnormalSplit", subnormal);
            // Likewise 9007199254740991 multiplied eighteen times by 9007199254740992 and then by
            // 131072.
            string maximumFinite = "9007199254740991";
            for (int i = 0; i < 18; i++) maximumFinite += " * 9007199254740992";
            maximumFinite += " * 131072";
            Add("MaximumFiniteSplit", maximumFinite);
            // State is recorded after adding, then after EvaluateAll and two forced rebuilds whose
            // results are stored separately, so the stages can be compared.
            ProbeEquationRecord(doc, manager, result, "after_add");
            result.Add("evaluate_status", Num(manager.EvaluateAll()));
            result.Add("rebuild_one", new JsonValue.Bool(doc.ForceRebuild3(false)));
            result.Add("rebuild_two", new JsonValue.Bool(doc.ForceRebuild3(false)));
            ProbeEquationRecord(doc, manager, result, "rebuilt");
            // A false return or any nonzero error code fails the probe, but only after the save
            // values are stored in result.
            bool saved = doc.Save3((int)_swCE.swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
            result.Add("save_success", new JsonValue.Bool(saved));
            result.Add("save_errors", Num(errors));
            result.Add("save_warnings", Num(warnings));
            if (!saved || errors != 0) throw new SwExportFailure("save_failed", "equation probe copy could not save");
            // Closing and reopening from disk shows which equations and values persisted in the
            // saved file.
            sw.CloseDoc(doc.GetTitle());
            // doc is nulled before reopening so that, if the reopen throws, the finally does not
            // close the same document twice.
            doc = null;
            doc = OpenWorking();
            manager = doc.GetEquationMgr();
            ProbeEquationRecord(doc, manager, result, "reopened");
            result.Add("completed", new JsonValue.Bool(true));
            return result;
        }
        finally
        {
            // Closes any document still open; the nested finally runs the source check even if
            // this close throws.
            try { if (doc != null) sw.CloseDoc(doc.GetTitle()); }
            finally
            {
                // The original counts as unchanged only if it still exists with the same SHA-256
                // and the same last-write ticks.
                bool unchanged = File.Exists(source) && SwIntake.Sha256OfFile(source) == originalHash
                    && File.GetLastWriteTimeUtc(source).Ticks == originalTicks;
                result.Add("source_unchanged", new JsonValue.Bool(unchanged));
                // The whole output directory, which holds the owned copy, is handed to
                // DeleteProbeTree on every outcome.
                DeleteProbeTree(output);
                if (priorActive != null)
                {
                    // COM failures while reactivating are only observed, so they cannot replace
                    // the result or a pending exception.
                    try { sw.ActivateDoc3(priorActive, false, (int)_swCE.swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors); }
                    catch (System.Runtime.InteropServices.COMException e)
                    { observe("restore previous active document: " + e.ErrorCode); }
                }
                // Thrown last, after cleanup, so a modified original fails the probe even when the
                // body succeeded; if the body already threw, this exception replaces that one.
                if (!unchanged)
                    throw new SwExportFailure("source_mismatch", "equation diagnostic changed original source");
            }
        }
    }

    /// <summary>
    /// Save diagnostic on owned copies: per axis, adds diagnostic globals (and for the dimension
    /// axes an equation driving a known datum dimension), evaluates, rebuilds twice, saves with
    /// Save3 or same-path SaveAs3, closes, hashes and reopens the copy. The original source must
    /// stay byte- and timestamp-unchanged.
    /// </summary>
    public static JsonValue.Object ProbeEquationSaveMatrix(int pid, string source, string output)
    {
        // Same path normalisation, fresh-output rule and baseline capture as the evaluator probe.
        source = Path.GetFullPath(source);
        output = Path.GetFullPath(output);
        if (!File.Exists(source) || Directory.Exists(output) || File.Exists(output))
            throw new SwExportFailure("precondition", "save matrix requires owned source and fresh output");
        string originalHash = SwIntake.Sha256OfFile(source);
        long originalTicks = File.GetLastWriteTimeUtc(source).Ticks;
        Directory.CreateDirectory(output);
        var result = new JsonValue.Object();
        var cells = new JsonValue.Array();
        result.Add("cells", cells);
        result.Add("schema", new JsonValue.String("solidworks_equation_save_matrix.v1"));
        result.Add("source_sha256", new JsonValue.String(originalHash));
        Action<string> observe = _ => { };
        SW.ISldWorks? sw = SwRot.BindByPid(pid, 5000, observe);
        // Unlike the evaluator probe, the instance must have no documents open at all, so each
        // per-case count check below can detect a document left open.
        if (sw == null || sw.GetProcessID() != pid || sw.GetDocumentCount() != 0)
            throw new SwExportFailure("precondition", "explicit instance must be empty before save diagnostic");
        SW.IModelDoc2? doc = null;
        int errors = 0, warnings = 0;
        // total is handed to every recorded cell through BudgetProbe.
        var total = Stopwatch.StartNew();
        using var session = SwSession.BorrowForFixture(sw, output, observe);
        try
        {
            // A fresh owned working copy per axis: each axis starts from an untouched copy of the source.
            foreach (string name in new[] { "globals_save3", "globals_saveas3", "dimension_save3", "dimension_saveas3" })
            {
                // Confirms the previous case closed both its documents before a new copy opens.
                if (sw.GetDocumentCount() != 0)
                    throw new SwExportFailure("precondition", "preceding owned diagnostic document did not close");
                // Each case gets its own GUID-named directory and a fresh, hash-checked copy of
                // the source.
                string caseOutput = Path.Combine(output, name + "_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(caseOutput);
                string copy = Path.Combine(caseOutput, Path.GetFileName(source));
                File.Copy(source, copy, false);
                if (SwIntake.Sha256OfFile(copy) != originalHash)
                    throw new SwExportFailure("source_mismatch", "save matrix copy differs");
                var cell = new JsonValue.Object();
                cells.Add(cell);
                cell.Add("case", new JsonValue.String(name));
                cell.Add("owned_path", new JsonValue.String(copy));
                cell.Add("initial_sha256", new JsonValue.String(originalHash));
                // Fixed descriptors: every save targets the opened path and nothing is unlinked
                // before saving.
                cell.Add("save_target_same_as_opened_path", new JsonValue.Bool(true));
                cell.Add("pre_save_unlink", new JsonValue.Bool(false));
                var events = new JsonValue.Array();
                cell.Add("events", events);
                doc = SwCom.Call(() => sw.OpenDoc6(copy, (int)_swCE.swDocumentTypes_e.swDocPART,
                    (int)_swCE.swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings), "OpenDoc6", observe);
                // The open must report no errors, no already-open warning, and the copy's path
                // (ignoring case), or the case fails as not independently opened.
                if (doc == null || errors != 0 || (warnings & (int)_swCE.swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0
                    || !string.Equals(doc.GetPathName(), copy, StringComparison.OrdinalIgnoreCase))
                    throw new SwExportFailure("document_open", "owned save matrix copy did not open independently");
                var manager = doc.GetEquationMgr();
                if (manager.LinkToFile || !string.IsNullOrEmpty(manager.FilePath))
                    throw new SwExportFailure("precondition", "external equations refused");
                // A new prefix per case keeps each case's globals distinct.
                string prefix = "SaveProbe" + Guid.NewGuid().ToString("N").Substring(0, 8);
                const string ratio = "(5030569068109113 / 576460752303423488)";
                // Coefficient, Angle = 90, and Display built from both by quoted name, in the
                // shape of the evaluator probe's Display equations.
                string[] globals = {
                    "\"" + prefix + "Coefficient\" = " + ratio,
                    "\"" + prefix + "Angle\" = 90",
                    "\"" + prefix + "Display\" = (14 - 2 * tan((\"" + prefix + "Angle\" * " + ratio +
                    ") * 180 / pi)) + 2 * tan(\"" + prefix + "Angle\" / 2)" };
                foreach (string equation in globals)
                    if (SwCom.Call(() => manager.Add2(manager.GetCount(), equation, false), "Add2(global)", observe) < 0)
                        throw new SwExportFailure("native_step", "diagnostic global rejected");
                SW.IDimension? dimension = null;
                string? fullName = null;
                // Only the dimension_* cases add an equation driving a datum dimension.
                if (name.StartsWith("dimension", StringComparison.Ordinal))
                {
                    // A fixed base64 persistent reference; resolving it must succeed with error 0
                    // and give a feature with the expected name and type RefPlane.
                    string ownerReference = "OEoAAAEAAAD//v8AAAAAACcAAAA=";
                    var feature = doc.Extension.GetObjectByPersistReference3(
                        Convert.FromBase64String(ownerReference), out int persistError) as SW.IFeature;
                    if (persistError != 0 || feature == null || feature.Name != "internal datum"
                        || feature.GetTypeName2() != "RefPlane")
                        throw new SwExportFailure("precondition", "exact native datum reference unavailable");
                    // Round trip: the reference produced for the resolved feature must be
                    // byte-equal to the stored one.
                    var replay = doc.Extension.GetPersistReference3(feature) as byte[];
                    if (replay == null || !replay.SequenceEqual(Convert.FromBase64String(ownerReference)))
                        throw new SwExportFailure("precondition", "exact native datum reference does not replay");
                    fullName = "D1@internal datum@hole_probe_b307cc51f3f34bcb9529f85a5e1ab876.Part";
                    var matches = new System.Collections.Generic.List<SW.IDimension>();
                    var owners = new System.Collections.Generic.HashSet<string>();
                    // Walks the feature's display dimensions; owners rejects a repeated FullName,
                    // which also ends a walk that revisits a dimension, and a null dimension fails
                    // too.
                    for (SW.IDisplayDimension? first = feature.GetFirstDisplayDimension() as SW.IDisplayDimension;
                        first != null;
                        first = feature.GetNextDisplayDimension(first) as SW.IDisplayDimension)
                    {
                        var candidate = first.GetDimension2(0);
                        if (candidate == null || !owners.Add(candidate.FullName))
                            throw new SwExportFailure("precondition", "datum dimension census missing/cyclic");
                        if (candidate.FullName == fullName) matches.Add(candidate);
                    }
                    // Exactly one match is required and its GetType must be 0; any other count or
                    // type fails the case.
                    if (matches.Count != 1 || matches[0].GetType() != 0)
                        throw new SwExportFailure("precondition", "exact owned native length displayDIM missing/ambiguous");
                    dimension = matches[0];
                    cell.Add("dimension_name", new JsonValue.String(fullName));
                    cell.Add("owner_reference", new JsonValue.String(ownerReference));
                    // The SI value before the equation is attached is stored for comparison with
                    // later stages.
                    cell.Add("original_dimension_si", NumberOf(dimension.SystemValue));
                    string lhs = "D1@internal datum";
                    // Any existing equation equal to the bare left-hand name, ignoring case,
                    // counts as already driving the target and fails the case.
                    if (Enumerable.Range(0, manager.GetCount()).Any(
                            index => string.Equals((string)manager.get_Equation(index), lhs,
                                StringComparison.OrdinalIgnoreCase)))
                        throw new SwExportFailure("precondition", "diagnostic target already equation-driven");
                    // Drives the dimension to 15/2 mm plus the ratio in mm, with explicit mm units
                    // on both terms.
                    string drive = "\"" + lhs + "\" = ((15 / 2) * 1mm) + (" + ratio + " * 1mm)";
                    if (SwCom.Call(() => manager.Add2(manager.GetCount(), drive, false), "Add2(exact DIM)", observe) < 0)
                        throw new SwExportFailure("native_step", "exact datum equation refused");
                    cell.Add("requested_dimension_equation", new JsonValue.String(drive));
                }
                // Here the evaluate and rebuild results go through SwCom.Call without being stored
                // in the cell.
                SwCom.Call(() => manager.EvaluateAll(), "EvaluateAll", observe);
                SwCom.Call(() => doc.ForceRebuild3(false), "Rebuild1", observe);
                SwCom.Call(() => doc.ForceRebuild3(false), "Rebuild2", observe);
                // RecordEquation, declared at the end of this loop body, builds a BudgetCell from
                // this case's locals and the shared probe state, including errors and warnings as
                // they stand at the call, then records the stage.
                RecordEquation(doc, manager, cell, "before_save");
                doc.ClearSelection2(true);
                // The case suffix chooses the save: saveas3 cases run SaveAs3 onto the same path
                // with current version and silent options, the others run Save3.
                bool saved = name.EndsWith("saveas3", StringComparison.Ordinal)
                    ? SwCom.Call(() => doc.Extension.SaveAs3(copy,
                        (int)_swCE.swSaveAsVersion_e.swSaveAsCurrentVersion,
                        (int)_swCE.swSaveAsOptions_e.swSaveAsOptions_Silent,
                        null, null, ref errors, ref warnings), "SaveAs3(same path)", observe)
                    : SwCom.Call(() => doc.Save3((int)_swCE.swSaveAsOptions_e.swSaveAsOptions_Silent,
                        ref errors, ref warnings), "Save3", observe);
                cell.Add("save_success", new JsonValue.Bool(saved));
                cell.Add("save_errors", NumberOf(errors));
                cell.Add("save_warnings", NumberOf(warnings));
                // Save values are stored before the check, so a refused save still leaves them in
                // the cell.
                if (!saved || errors != 0) throw new SwExportFailure("save_failed", "matrix save refused");
                // Close the saved document before hashing: an open document whose backing path was just
                // rewritten can make SolidWorks prompt about the changed file and stall the automation.
                SwCom.Call(() => { sw.CloseDoc(doc.GetTitle()); return true; }, "CloseDoc", observe);
                // doc is nulled so the finally won't close it again; the open-by-name check then
                // confirms the copy really closed.
                doc = null;
                if (sw.GetOpenDocumentByName(copy) != null)
                    throw new SwExportFailure("save_failed", "owned saved document did not close before hashing");
                // The saved bytes are hashed and stored next to initial_sha256 so the two can be
                // compared.
                cell.Add("saved_sha256", new JsonValue.String(SwIntake.Sha256OfFile(copy)));
                doc = SwCom.Call(() => sw.OpenDoc6(copy, (int)_swCE.swDocumentTypes_e.swDocPART,
                    (int)_swCE.swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings), "OpenDoc6(reopen)", observe);
                // The reopen gets the same error and already-open checks as the first open, but no
                // path comparison.
                if (doc == null || errors != 0 || (warnings & (int)_swCE.swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
                    throw new SwExportFailure("save_failed", "matrix reopen failed");
                manager = doc.GetEquationMgr();
                RecordEquation(doc, manager, cell, "reopened");
                SwCom.Call(() => { sw.CloseDoc(doc.GetTitle()); return true; }, "CloseDoc(reopened)", observe);
                doc = null;
                cell.Add("completed", new JsonValue.Bool(true));
                DeleteProbeTree(output);
                // The save-matrix cell closure (BudgetCell) over this axis' own locals.
                void RecordEquation(SW.IModelDoc2 current, SW.IEquationMgr equations, JsonValue.Object target, string stage) =>
                    new BudgetCell { events = events, copy = copy, manager = equations, prefix = prefix, cell = target, dimension = dimension, fullName = fullName,
                        probe = new BudgetProbe { output = output, result = result, total = total, pid = pid, sw = sw, errors = errors, warnings = warnings, doc = current } }.Record(stage);
            }
            // Reached only after all four cases complete.
            result.Add("completed", new JsonValue.Bool(true));
            return result;
        }
        finally
        {
            // Closes a document left open by a failed case; the nested finally still checks the
            // source if this throws.
            try { if (doc != null) sw.CloseDoc(doc.GetTitle()); }
            finally
            {
                // The source passes only if both its hash and its last-write ticks match the
                // baseline.
                bool unchanged = SwIntake.Sha256OfFile(source) == originalHash
                    && File.GetLastWriteTimeUtc(source).Ticks == originalTicks;
                result.Add("source_unchanged", new JsonValue.Bool(unchanged));
                DeleteProbeTree(output);
                // Thrown after cleanup; if the body already threw, this exception replaces that
                // one.
                if (!unchanged) throw new SwExportFailure("source_mismatch", "save diagnostic changed source");
            }
        }
    }
}
