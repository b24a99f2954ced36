/*
 * Runs one diagnostic experiment on an already running, empty SolidWorks instance chosen by PID.
 * It checks a pinned JSON recipe and the source part, copies the source into a fresh output
 * directory, and opens only that copy. It then drives a hole-wizard definition carrier through
 * selection access, an optional restore of defaults, a commit or release, and an optional rebuild,
 * as the chosen arm decides. Every step appends a row to one shared stages array inside the
 * result, and the local functions build a WizardCarrierSession over the probe's current locals for
 * stage rows, carrier acquisition, property capture and result writing. Nested finally blocks
 * release access, close the copy, check source, copy and document set, release retained carriers,
 * and then rethrow the first failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    // Prospective default-carrier proof over an exact freshly materialized copy.
    // It leaves the assigned instance's empty document set unchanged.
    public static partial class SwFixture
    {
        /// <summary>
        /// Which calls run depends on the arm. "control" reads without restoring. Every other arm
        /// calls RestoreDefaultValues. "same_carrier" rereads the original carrier. "fresh_carrier"
        /// also reacquires a second carrier inside access. "rebuild_only" releases access and then
        /// forces a rebuild. "commit" calls ModifyDefinition instead of releasing and then
        /// rebuilds.
        /// </summary>
        public static JsonValue.Object ProbeWizardDefaultCarrier(
            int pid, string source, string recipeFile, string arm, string output)
        {
            // The arm must be one of the five exact strings, compared case-sensitively. A zero or
            // negative PID is rejected before any file is touched.
            if (pid <= 0 || !new[] { "control", "same_carrier", "fresh_carrier",
                "rebuild_only", "commit" }.Contains(arm))
            {
                throw new SwExportFailure("precondition",
                    "default-carrier probe requires an explicit positive PID and exact diagnostic arm");
            }

            // Absolute paths matter here because the working path is built from output and later
            // compared with the document's own path name.
            source = System.IO.Path.GetFullPath(source);
            output = System.IO.Path.GetFullPath(output);

            // The recipe must be a JSON object with exactly these seven fields and no others. An
            // `as` cast that fails yields null, and that null is rejected as well. It must also
            // hold exactly two dimension rows and an object of native properties.
            var recipe = Json.Parse(System.IO.File.ReadAllText(recipeFile)) as JsonValue.Object;
            var recipeFields = new[] { "schema", "source_sha256", "configuration",
                "owner_reference", "profile_reference", "native_properties", "dimensions" };
            if (recipe == null || recipe.Items.Count != recipeFields.Length ||
                recipeFields.Any(field => !recipe.Has(field)) ||
                recipe.Get("schema").AsString() != "solidworks_default_carrier_probe.v1" ||
                !(recipe.Get("dimensions") is JsonValue.Array dimensions) ||
                dimensions.Items.Count != 2 || !(recipe.Get("native_properties") is JsonValue.Object native))
            {
                throw new SwExportFailure("precondition",
                    "default-carrier probe requires exact source/owner/profile/DIM recipe");
            }
            // Each of these five native properties must be present as a number exactly equal to
            // its fixed value. A missing field or a non-number fails just as a different value
            // does.
            foreach (var expected in new[] {
                new Tuple<string, double>("Type", 25), new Tuple<string, double>("EndCondition", 1),
                new Tuple<string, double>("HoleFit", 0), new Tuple<string, double>("Standard2", 1),
                new Tuple<string, double>("FastenerType2", 40) })
            {
                if (!(native.Get(expected.Item1) is JsonValue.Number actual) || actual.Value != expected.Item2)
                    throw new SwExportFailure("precondition",
                        "default-carrier diagnostic is bounded to the observed fit0 plain25 source");
            }
            if (native.Get("FastenerSize").AsString() != "M6")
                throw new SwExportFailure("precondition",
                    "default-carrier diagnostic requires the observed M6 catalog selection");
            // The output path must not exist yet, either as a file or as a directory. The source
            // hash is compared as a string against the recipe's, so both must use the same hex
            // casing.
            if (!System.IO.File.Exists(source) || System.IO.Directory.Exists(output) ||
                System.IO.File.Exists(output) || SwIntake.Sha256OfFile(source) !=
                recipe.Get("source_sha256").AsString())
                throw new SwExportFailure("source_mismatch",
                    "default-carrier source differs or output is not fresh");
            // The hash and the UTC write time in ticks form the baseline that the last finally
            // block compares against. Both must be unchanged for the source to count as preserved.
            string sourceSha = SwIntake.Sha256OfFile(source);
            long sourceWrite = System.IO.File.GetLastWriteTimeUtc(source).Ticks;
            // The directory is created only after every recipe and source check has passed, so a
            // rejected run leaves no output behind.
            System.IO.Directory.CreateDirectory(output);

            // This callback is handed to binding, inspection, measurement and STEP export.
            // Execution.CurrentStage therefore always names the step in progress under one common
            // prefix.
            Action<string> owner = stage => { Execution.CurrentStage = "mounted-isolated/default/" + stage; };
            var result = new JsonValue.Object();
            // The stages array is added to the result first and is then mutated in place. Rows
            // appended later show up in the result and in every written result.json.
            var stages = new JsonValue.Array();
            result.Add("stages", stages);
            result.Add("schema", new JsonValue.String("solidworks_default_carrier_probe.v1"));
            result.Add("arm", new JsonValue.String(arm));
            result.Add("pid", new JsonValue.Number(pid, true));
            result.Add("source_path", new JsonValue.String(source));
            result.Add("source_sha256_before", new JsonValue.String(sourceSha));
            result.Add("source_mtime_before_ticks", new JsonValue.String(sourceWrite.ToString()));
            result.Add("recipe_sha256", new JsonValue.String(SwIntake.Sha256OfFile(
                System.IO.Path.GetFullPath(recipeFile))));
            result.Add("carrier_lifetime_policy", new JsonValue.String(
                "held_through_critical_reads_no_forced_RCW_invalidation"));

            // Every elapsed_ms value is measured from this point, which comes before binding.
            var clock = Stopwatch.StartNew();
            ISldWorks sw = SwRot.BindByPid(pid, 5000, owner);
            // The bound instance must report the same PID, have no open documents and no active
            // document, and have no open command. Otherwise the run fails before any copy exists.
            if (sw == null || sw.GetProcessID() != pid || SwCom.Objs((object)sw.GetDocuments()).Count() != 0 ||
                sw.ActiveDoc != null || !WizardCensusCommandClosed(sw, null))
                throw new SwExportFailure("precondition", "assigned default-carrier instance must be empty and idle");
            // A literal zero is recorded because the check above has just proved that the document
            // count is zero.
            result.Add("document_count_before", new JsonValue.Number(0, true));

            // The "N" GUID format gives 32 hex digits without hyphens, so each run gets its own
            // file name inside output. Passing false to File.Copy makes it throw instead of
            // overwriting an existing file.
            string working = System.IO.Path.Combine(output, "defaults_" + Guid.NewGuid().ToString("N") + ".sldprt");
            System.IO.File.Copy(source, working, false);
            // The copy's hash and write time become the baseline for the copy-unchanged check in
            // the last finally block.
            string copySha = SwIntake.Sha256OfFile(working);
            long copyWrite = System.IO.File.GetLastWriteTimeUtc(working).Ticks;
            if (copySha != sourceSha)
                throw new SwExportFailure("source_mismatch", "owned default-carrier copy differs");
            result.Add("owned_path", new JsonValue.String(working));
            result.Add("copy_mtime_before_ticks", new JsonValue.String(copyWrite.ToString()));

            // These locals are declared outside the try so that cleanup can see them. The local
            // functions also read them through closures: RecordDefaultDiagnostic reads access, and
            // Session copies all of them.
            IModelDoc2 doc = null;
            IFeature heldOwner = null;
            IWizardHoleFeatureData2 original = null;
            // access is true while AccessSelections is held. committed becomes true only when
            // ModifyDefinition returns true. completed is set only when the whole critical
            // sequence finishes.
            bool access = false, committed = false, completed = false;
            // Every acquisition gets this list. The last finally block releases each distinct
            // entry in it exactly once.
            var retainedCarriers = new List<IWizardHoleFeatureData2>();
            // Only the first exception is kept here. Later cleanup and verification errors take
            // this slot only while it is still null.
            Exception failure = null;
            var inspector = new SwInspector(sw, owner);
            try
            {
                int errors = 0, warnings = 0;
                // The copy is opened silently in the recipe's configuration. Its errors and
                // warnings come back through the ref arguments.
                doc = sw.OpenDoc6(working, (int)swDocumentTypes_e.swDocPART,
                    (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                    recipe.Get("configuration").AsString(), ref errors, ref warnings);
                // The reference is dropped before throwing, so cleanup does not verify or close a
                // document that this probe did not open.
                if ((warnings & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
                {
                    doc = null;
                    throw new SwExportFailure("document_open", "default-carrier copy was already open");
                }
                // The path comparison ignores case, which allows for casing differences in the
                // path the application reports.
                if (doc == null || errors != 0 || !string.Equals(doc.GetPathName(), working,
                    StringComparison.OrdinalIgnoreCase))
                    throw new SwExportFailure("document_open", "exact default-carrier copy did not open");
                int selected = 0;
                // The copy is activated without a rebuild, so the baseline reads below see the
                // model as it was loaded.
                sw.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc,
                    ref selected);
                WizardCensusAssertDocument(sw, doc, pid, working);
                if (doc.ConfigurationManager.ActiveConfiguration.Name != recipe.Get("configuration").AsString())
                    throw new SwExportFailure("source_mismatch", "default-carrier configuration differs");
                IEquationMgr equations = doc.GetEquationMgr();
                // Equations linked to an external file, or any non-empty equation file path, end
                // the run as a precondition failure.
                if (equations.LinkToFile || !string.IsNullOrEmpty(equations.FilePath))
                    throw new SwExportFailure("precondition",
                        "external equations are outside this default-carrier diagnostic");

                // The baseline inspection, measurement and STEP are captured before any carrier is
                // acquired. They are the "before" side of the later after-release and
                // after-inspection files.
                DefaultCarrierStage(stages, clock, owner, "baseline_InspectOpen_explicitly_rebuilds");
                SimpleProbeWrite(output, "inspection-before.json", inspector.InspectOpen(doc));
                SimpleProbeWrite(output, "measure-before.json", SimplePmpMeasureJson(
                    new SwMeasure(sw, owner).Measure(doc)));
                SwReverseCapture.SaveStep(doc, System.IO.Path.Combine(output, "before.step"), owner);
                original = DiagnosticGetDefinitionSnapshot(doc, sw, recipe,
                    "acquire_original_before_access", stages, clock, retainedCarriers, ref heldOwner);
                // The true argument asks for the owned dimension census along with the SDK reads.
                // The result must match the pinned recipe before any access is taken.
                JsonValue.Object baseline = DiagnosticRawDefinitionSnapshot(doc, original,
                    "baseline_raw_before_access", true, stages, clock);
                // The comparison is between serialized JSON strings. Key order and number
                // formatting therefore have to match the recipe's native_properties exactly, not
                // just its values.
                if (Json.Write(baseline.Get("sdk_before_dimension_read")) != Json.Write(native) ||
                    !((JsonValue.Bool)((JsonValue.Object)baseline.Get("owned_dimensions")).Get("qualified")).Value)
                    throw new SwExportFailure("source_mismatch",
                        "initial source SDK/DIM identities differ from the pinned recipe");
                // Each owned dimension is matched to its recipe row through DimensionTarget of
                // that row's name. Single throws if no row or more than one row matches.
                foreach (JsonValue.Object dimension in ((JsonValue.Array)((JsonValue.Object)baseline.Get("owned_dimensions")).Get("dimensions")).Items.Cast<JsonValue.Object>())
                {
                    JsonValue.Object expected = dimensions.Items.Cast<JsonValue.Object>().Single(row =>
                        EquationText.DimensionTarget(row.Get("name").AsString()) ==
                        dimension.Get("target").AsString());
                    // Value, parameter type, display type and driven state are all compared with
                    // exact double equality, with no tolerance.
                    if (((JsonValue.Number)dimension.Get("value_si")).Value !=
                            ((JsonValue.Number)expected.Get("value_si")).Value ||
                        ((JsonValue.Number)dimension.Get("parameter_type")).Value !=
                            ((JsonValue.Number)expected.Get("parameter_type")).Value ||
                        ((JsonValue.Number)dimension.Get("display_dimension_type")).Value !=
                            ((JsonValue.Number)expected.Get("display_dimension_type")).Value ||
                        ((JsonValue.Number)dimension.Get("driven_state")).Value !=
                            ((JsonValue.Number)expected.Get("driven_state")).Value)
                        throw new SwExportFailure("source_mismatch",
                            "initial exact source DIM metadata/value differs");
                }

                // The returned flag is stored in the stage row before a false result throws, so
                // the failed access still shows in the result.
                var selection = DefaultCarrierStage(stages, clock, owner, "AccessSelections_original");
                access = original.AccessSelections(doc, null);
                selection.Add("returned", new JsonValue.Bool(access));
                RecordDefaultDiagnostic(stages, sw, doc, original, clock);
                if (!access)
                    throw new SwExportFailure("native_catalog_selection",
                        "exact default-carrier access failed");
                DiagnosticRawDefinitionSnapshot(doc, original, "inside_access_before_action", true, stages, clock);

                // RestoreDefaultValues returns nothing, so "returned" is written as true whenever
                // the call completes without an exception.
                if (arm != "control")
                {
                    var restore = DefaultCarrierStage(stages, clock, owner, "RestoreDefaultValues_original_void_call");
                    original.RestoreDefaultValues();
                    restore.Add("returned", new JsonValue.Bool(true));
                    RecordDefaultDiagnostic(stages, sw, doc, original, clock);
                }
                // The commit arm calls no getters between the restore and ModifyDefinition. A
                // marker stage records this instead of a snapshot.
                if (arm != "commit")
                {
                    DiagnosticRawDefinitionSnapshot(doc, original,
                        arm == "control" ? "control_same_carrier" : "after_restore_same_carrier", true,
                        stages, clock);
                }
                else
                {
                    DefaultCarrierStage(stages, clock, owner,
                        "commit_arm_no_post_Restore_getters_before_ModifyDefinition");
                }

                // The second carrier is read while the original still holds access, with no nested
                // AccessSelections. The original is then read again without the dimension census.
                if (arm == "control" || arm == "fresh_carrier")
                {
                    IWizardHoleFeatureData2 fresh = DiagnosticGetDefinitionSnapshot(doc, sw, recipe,
                        "GetDefinition_reacquired_inside_original_access", stages, clock, retainedCarriers,
                        ref heldOwner);
                    DiagnosticRawDefinitionSnapshot(doc, fresh, "reacquired_inside_access_no_nested_access", true,
                        stages, clock);
                    DiagnosticRawDefinitionSnapshot(doc, original, "original_after_reacquired_reads", false,
                        stages, clock);
                }
                if (arm == "commit")
                {
                    var modify = DefaultCarrierStage(stages, clock, owner, "ModifyDefinition_original");
                    // Before committing, the held owner's persist reference is Base64-encoded and
                    // must equal the recipe's owner_reference. This way the commit can only reach
                    // the source owner the recipe names.
                    if (Convert.ToBase64String((byte[])doc.Extension.GetPersistReference3(heldOwner)) !=
                            recipe.Get("owner_reference").AsString())
                        throw new SwExportFailure("native_catalog_identity",
                            "commit target is not the exact source owner");
                    committed = heldOwner.ModifyDefinition(original, doc, null);
                    modify.Add("returned", new JsonValue.Bool(committed));
                    RecordDefaultDiagnostic(stages, sw, doc, original, clock);
                    if (!committed) throw new SwExportFailure("native_default_commit_refused",
                        "default-carrier ModifyDefinition returned false");
                    // A successful commit counts as ending access, so the cleanup path does not
                    // call ReleaseSelectionAccess on this carrier afterward.
                    access = false;
                }
                else
                {
                    var release = DefaultCarrierStage(stages, clock, owner, "ReleaseSelectionAccess_original");
                    // access is cleared only after the call returns. If the release throws, access
                    // stays true and the cleanup path tries the release again.
                    original.ReleaseSelectionAccess();
                    access = false;
                    release.Add("returned", new JsonValue.Bool(true));
                    RecordDefaultDiagnostic(stages, sw, doc, original, clock);
                }
                // A fresh carrier is acquired and read after access ends and before any rebuild.
                // It shows what the model holds before regeneration.
                IWizardHoleFeatureData2 released = DiagnosticGetDefinitionSnapshot(doc, sw, recipe,
                    "GetDefinition_after_release_or_commit_before_rebuild", stages, clock, retainedCarriers,
                    ref heldOwner);
                DiagnosticRawDefinitionSnapshot(doc, released, "released_fresh_before_any_rebuild", true,
                    stages, clock);

                // Only the commit and rebuild_only arms rebuild here. A false return is recorded
                // in a diagnostic row before the run throws.
                if (arm == "commit" || arm == "rebuild_only")
                {
                    var rebuild = DefaultCarrierStage(stages, clock, owner, "explicit_ForceRebuild3");
                    bool ok = doc.ForceRebuild3(false);
                    rebuild.Add("returned", new JsonValue.Bool(ok));
                    RecordDefaultDiagnostic(stages, sw, doc, original, clock);
                    if (!ok) throw new SwExportFailure("native_default_rebuild_failed",
                        "explicit default-carrier rebuild failed");
                    IWizardHoleFeatureData2 after = DiagnosticGetDefinitionSnapshot(doc, sw, recipe,
                        "GetDefinition_after_explicit_rebuild", stages, clock, retainedCarriers, ref heldOwner);
                    DiagnosticRawDefinitionSnapshot(doc, after, "fresh_after_explicit_rebuild", true,
                        stages, clock);
                }
                // The second measurement and STEP export follow the release, and a carrier
                // reacquired afterward shows whether those calls changed the definition.
                DefaultCarrierStage(stages, clock, owner, "measure_and_STEP_after_release_may_refresh_native_geometry");
                SimpleProbeWrite(output, "measure-after-release.json", SimplePmpMeasureJson(
                    new SwMeasure(sw, owner).Measure(doc)));
                SwReverseCapture.SaveStep(doc, System.IO.Path.Combine(output, "after-release.step"), owner);
                IWizardHoleFeatureData2 afterRelease = DiagnosticGetDefinitionSnapshot(doc, sw, recipe,
                    "GetDefinition_after_STEP_before_Inspector", stages, clock, retainedCarriers, ref heldOwner);
                DiagnosticRawDefinitionSnapshot(doc, afterRelease, "fresh_after_STEP_before_Inspector", true,
                    stages, clock);
                // This is reached only when every step above succeeded without throwing.
                completed = true;
            }
            catch (Exception e)
            {
                // The exception is stored rather than rethrown, so the cleanup below always runs
                // and the result stays complete before the rethrow at the end.
                failure = e;
                var diagnostic = DefaultCarrierStage(stages, clock, owner, "diagnostic_failure");
                diagnostic.Add("error_type", new JsonValue.String(e.GetType().FullName));
                diagnostic.Add("message", new JsonValue.String(e.Message));
                // ErrorCode is written as eight hex digits of its two's-complement value. For
                // example, -2147467259 is written as 80004005.
                if (e is COMException com) diagnostic.Add("hresult",
                    new JsonValue.String(com.ErrorCode.ToString("X8")));
                RecordDefaultDiagnostic(stages, sw, doc, original, clock);
            }
            finally
            {
                try
                {
                    // The cleanup release runs only while access is still held on an uncommitted
                    // original, that is, when the sequence stopped between AccessSelections and
                    // the release.
                    if (access && !committed && original != null)
                    {
                        var cleanup = DefaultCarrierStage(stages, clock, owner, "failure_cleanup_ReleaseSelectionAccess");
                        try { original.ReleaseSelectionAccess(); access = false;
                            cleanup.Add("returned", new JsonValue.Bool(true)); }
                        catch (Exception cleanupFailure)
                        {
                            cleanup.Add("error", new JsonValue.String(
                                cleanupFailure.GetType().FullName + ": " + cleanupFailure.Message));
                            if (failure == null) failure = cleanupFailure;
                        }
                        RecordDefaultDiagnostic(stages, sw, doc, original, clock);
                    }
                    // The copy is verified and closed only when the probe opened it and access has
                    // ended. If access is still held, the copy stays open, the document count
                    // stays nonzero, and preservation fails.
                    if (doc != null && !access)
                    {
                        try
                        {
                            WizardCensusAssertDocument(sw, doc, pid, working);
                            // An open command or an active sketch stops the final observation, and
                            // the same check later decides whether the copy may be closed.
                            if (!WizardCensusCommandClosed(sw, doc) || doc.GetActiveSketch2() != null)
                                throw new SwExportFailure("source_restore_failed",
                                    "default-carrier copy still has an active command/sketch");
                            DefaultCarrierStage(stages, clock, owner,
                                "final_InspectOpen_explicitly_rebuilds_after_critical_reads");
                            // The final inspection comes after all critical reads. The carrier
                            // acquired after it shows the definition once that inspection has
                            // rebuilt the model.
                            SimpleProbeWrite(output, "inspection-after.json", inspector.InspectOpen(doc));
                            IWizardHoleFeatureData2 afterInspector = DiagnosticGetDefinitionSnapshot(
                                doc, sw, recipe, "GetDefinition_after_final_Inspector_rebuild",
                                stages, clock, retainedCarriers, ref heldOwner);
                            DiagnosticRawDefinitionSnapshot(doc, afterInspector,
                                "fresh_after_final_Inspector_rebuild", true, stages, clock);
                            SimpleProbeWrite(output, "measure-after.json", SimplePmpMeasureJson(
                                new SwMeasure(sw, owner).Measure(doc)));
                            SwReverseCapture.SaveStep(doc, System.IO.Path.Combine(output,
                                "after-inspection.step"), owner);
                        }
                        catch (Exception verificationFailure)
                        {
                            // A verification failure is recorded as its own stage row. The inner
                            // finally block below still tries to close the copy.
                            var verification = DefaultCarrierStage(stages, clock, owner,
                                "final_independent_observation_failed");
                            verification.Add("error", new JsonValue.String(
                                verificationFailure.GetType().FullName + ": " +
                                verificationFailure.Message));
                            if (failure == null) failure = verificationFailure;
                            RecordDefaultDiagnostic(stages, sw, doc, original, clock);
                        }
                        finally
                        {
                            try
                            {
                                // The copy is closed only if the document assertion passes again
                                // and no command or sketch is open. Otherwise owned_copy_left_open
                                // is recorded and the document is left as it is.
                                WizardCensusAssertDocument(sw, doc, pid, working);
                                if (WizardCensusCommandClosed(sw, doc) &&
                                    doc.GetActiveSketch2() == null)
                                {
                                    sw.CloseDoc(doc.GetTitle());
                                }
                                else
                                {
                                    result.Add("owned_copy_left_open", new JsonValue.Bool(true));
                                }
                            }
                            catch (Exception cleanupFailure)
                            {
                                // A failed close or assertion is recorded on the result itself
                                // rather than as a stage row.
                                result.Add("owned_cleanup_error", new JsonValue.String(
                                    cleanupFailure.GetType().FullName + ": " + cleanupFailure.Message));
                                if (failure == null) failure = cleanupFailure;
                            }
                        }
                    }
                }
                finally
                {
                    // Compare the user's source and mounted owned copy independently
                    // from COM references and from the accessed-state flag.
                    bool sourceRestored = System.IO.File.Exists(source) &&
                        SwIntake.Sha256OfFile(source) == sourceSha &&
                        System.IO.File.GetLastWriteTimeUtc(source).Ticks == sourceWrite;
                    // The copy gets the same existence, hash and write-time test as the source,
                    // against its baselines taken just after copying.
                    bool copyRestored = System.IO.File.Exists(working) &&
                        SwIntake.Sha256OfFile(working) == copySha &&
                        System.IO.File.GetLastWriteTimeUtc(working).Ticks == copyWrite;
                    // The count is read from the instance again, so a copy left open, or any other
                    // open document, makes the count nonzero.
                    int documents = SwCom.Objs((object)sw.GetDocuments()).Count();
                    result.Add("source_sha_mtime_unchanged", new JsonValue.Bool(sourceRestored));
                    result.Add("copy_sha_mtime_unchanged", new JsonValue.Bool(copyRestored));
                    result.Add("document_count_after", new JsonValue.Number(documents, true));
                    result.Add("original_empty_document_set_preserved", new JsonValue.Bool(documents == 0));
                    result.Add("critical_sequence_finished", new JsonValue.Bool(completed));
                    // All five conditions must hold. A sequence that finished without error still
                    // reports false if, for example, the copy's write time changed.
                    result.Add("completed", new JsonValue.Bool(completed && failure == null &&
                        sourceRestored && copyRestored && documents == 0));
                    RecordDefaultDiagnostic(stages, sw, doc, original, clock);
                    // A preservation failure replaces any earlier failure instead of only filling
                    // an empty slot.
                    if (!sourceRestored || !copyRestored || documents != 0)
                    {
                        failure = new SwExportFailure("source_restore_failed",
                            "default-carrier source/copy/document preservation failed; see retained result");
                    }

                    // Carriers are deduplicated by reference identity, so ReleaseComObject runs
                    // once for each distinct object. The returned remaining count is recorded, or
                    // -1 for an object that is not a COM object.
                    var references = new List<object>();
                    var lateRelease = new JsonValue.Array();
                    foreach (IWizardHoleFeatureData2 carrier in retainedCarriers)
                    {
                        if (references.Any(value => ReferenceEquals(value, carrier))) continue;
                        references.Add(carrier);
                        var census = new JsonValue.Object();
                        lateRelease.Add(census);
                        try
                        {
                            census.Add("rcw_count_after_one_release", new JsonValue.Number(
                                Marshal.IsComObject(carrier) ? Marshal.ReleaseComObject(carrier) : -1, true));
                        }
                        catch (Exception readFailure) when (readFailure is InvalidComObjectException ||
                            readFailure is COMException)
                        {
                            census.Add("unavailable", new JsonValue.String(
                                readFailure.GetType().FullName + ": " + readFailure.Message));
                        }
                    }
                    result.Add("late_carrier_release_observations", lateRelease);
                    result.Add("publishes_catalog_authority", new JsonValue.Bool(false));
                    RecordDefaultDiagnostic(stages, sw, doc, original, clock);
                }
            }
            // Capture and Throw keep the original exception's stack trace. The result object is
            // returned only when nothing failed, but result.json has already been written after
            // each diagnostic row.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            return result;

            // The default-carrier closure (WizardCarrierSession) over this probe's
            // own locals; each call sees their current values.
            WizardCarrierSession Session() => new WizardCarrierSession { recipe = recipe, output = output, result = result, clock = clock,
                access = access, stages = stages, doc = doc, heldOwner = heldOwner, original = original, sw = sw,
                retainedCarriers = retainedCarriers, pid = pid, working = working, inspector = inspector };
            // Marks the stage, then opens its row with the elapsed time and the access state.
            JsonValue.Object DefaultCarrierStage(JsonValue.Array rows, Stopwatch watch, Action<string> marker, string label)
            {
                // The marker runs before the session is built, so Execution.CurrentStage already
                // names the stage when BeginStage opens its row.
                marker(label);
                WizardCarrierSession session = Session();
                // These overrides take the passed rows and watch. In this method they are always
                // the same stages array and clock that Session already copied.
                session.stages = rows;
                session.clock = watch;
                return session.BeginStage(label);
            }
            // Acquires a definition carrier from the verified source owner as its own stage; the
            // first verified owner is handed back through held.
            IWizardHoleFeatureData2 DiagnosticGetDefinitionSnapshot(IModelDoc2 owned, ISldWorks application, JsonValue.Object pinned,
                string label, JsonValue.Array rows, Stopwatch watch, List<IWizardHoleFeatureData2> retained, ref IFeature held)
            {
                // Session copies the probe's current locals, and the arguments then overwrite the
                // fields this acquisition depends on.
                WizardCarrierSession session = Session();
                session.doc = owned;
                session.sw = application;
                session.recipe = pinned;
                session.stages = rows;
                session.clock = watch;
                session.retainedCarriers = retained;
                // The owner is passed in and read back through the session. An owner the session
                // verifies or replaces reaches the caller's heldOwner through the ref parameter.
                session.heldOwner = held;
                IWizardHoleFeatureData2 carrier = session.AcquireCarrier(label);
                held = session.heldOwner;
                return carrier;
            }
            // Reads the carrier's SDK properties around the owned dimension census as its own stage.
            JsonValue.Object DiagnosticRawDefinitionSnapshot(IModelDoc2 owned, IWizardHoleFeatureData2 carrier, string label,
                bool dimensionsToo, JsonValue.Array rows, Stopwatch watch)
            {
                // Only the document, rows and clock are overridden. The carrier being read is
                // passed straight to CaptureStage.
                WizardCarrierSession session = Session();
                session.doc = owned;
                session.stages = rows;
                session.clock = watch;
                return session.CaptureStage(label, carrier, dimensionsToo);
            }
            // Records the native command state and the document count after an action, and writes
            // result.json; a detached instance or document is recorded rather than thrown.
            void RecordDefaultDiagnostic(JsonValue.Array rows, ISldWorks application, IModelDoc2 owned,
                IWizardHoleFeatureData2 carrier, Stopwatch watch)
            {
                WizardCarrierSession session = Session();
                session.stages = rows;
                session.clock = watch;
                session.sw = application;
                session.doc = owned;
                // The row is appended before the COM reads, so a detached instance still leaves a
                // row with its elapsed time and flags.
                var row = new JsonValue.Object();
                row.Add("stage", new JsonValue.String("native_diagnostic"));
                row.Add("elapsed_ms", ElapsedMilliseconds(watch.Elapsed.TotalMilliseconds));
                // access is read through the closure. It reflects the probe's local at the moment
                // of the call, not at the moment Session was built.
                row.Add("access_held", new JsonValue.Bool(access));
                row.Add("carrier_held", new JsonValue.Bool(carrier != null));
                rows.Add(row);
                try
                {
                    row.Add("command_state", SimplePmpCommandState(application, owned));
                    // COM failures and detached-wrapper failures are recorded as
                    // diagnostic_unavailable instead of being thrown. Any other exception
                    // propagates to the caller.
                    row.Add("document_count", new JsonValue.Number(SwCom.Objs((object)application.GetDocuments()).Length, true));
                }
                catch (Exception unavailable) when (unavailable is COMException || unavailable is InvalidComObjectException)
                {
                    row.Add("diagnostic_unavailable", new JsonValue.String(unavailable.GetType().FullName + ": " + unavailable.Message));
                }
                // result.json is rewritten after every diagnostic row, so an interrupted run still
                // leaves the stages recorded so far on disk.
                session.WriteResult();
            }
        }

        /// <summary>
        /// The feature is resolved from a Base64 persist reference. FromBase64String throws
        /// FormatException on malformed input before any document call.
        /// </summary>
        private static IFeature DefaultCarrierResolveFeature(
            IModelDoc2 doc, string encoded, string type)
        {
            byte[] intended = Convert.FromBase64String(encoded);
            var resolved = doc.Extension.GetObjectByPersistReference3(intended,
                out int status) as IFeature;
            // Resolution must report the Ok state, return a feature, and match the expected type
            // name. Any other outcome throws NotSupportedException.
            if (status != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok ||
                resolved == null || resolved.GetTypeName2() != type)
            {
                throw new NotSupportedException(
                    "exact native default-carrier feature reference unavailable");
            }
            // The reference is derived again from the resolved feature. It must be byte-identical
            // to the decoded input, and IsSamePersistentID must also return 1, so a feature
            // reachable only through a different reference is rejected.
            byte[] replay = doc.Extension.GetPersistReference3(resolved) as byte[];
            if (replay == null || !replay.SequenceEqual(intended) ||
                doc.Extension.IsSamePersistentID(intended, replay) != 1)
            {
                throw new NotSupportedException(
                    "exact native default-carrier feature reference did not replay");
            }
            return resolved;
        }
    }
}
