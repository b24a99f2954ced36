/*
 * Runs a diagnostic against a running SolidWorks process: it opens a hash-checked private copy of
 * a part, finds one driving dimension on each direct cosmetic child, edits each value up and down,
 * snapshots the model after every edit and then restores it. ProbeWizardMultiThreadDepth does the
 * file, open, close and guard work, and hands snapshots, edits and restores to MultiThreadProbe
 * objects that its local functions build afresh from its own locals. A single JSON result and its
 * phase array collect every step and are written out again after each one. The helpers above it
 * resolve a Wizard feature from an identity record and check captured properties and UI context
 * against that record.
 */
using ElveVel.Executor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using swcomm = SolidWorks.Interop.swcommands;
using Object = ElveVel.Executor.Core.JsonValue.Object;
using String = ElveVel.Executor.Core.JsonValue.String;
using Array = ElveVel.Executor.Core.JsonValue.Array;
using Number = ElveVel.Executor.Core.JsonValue.Number;
using Bool = ElveVel.Executor.Core.JsonValue.Bool;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        /// <summary>
        /// Resolves the feature named by the identity's base64 persistent reference and accepts it
        /// only if the lookup status is OK, the object is an IFeature and its type name equals
        /// feature_type. The reference is then read back from the resolved feature and must match
        /// the stored bytes both byte for byte and by IsSamePersistentID, so a lookup that lands on
        /// some other feature fails.
        /// </summary>
        private static IFeature WizardEditorOwner(IModelDoc2 doc, Object identity)
        {
            var bytes = Convert.FromBase64String(identity.Get("feature_persistent_reference").AsString());
            object read; int wizardHr;
            read = ((IModelDocExtension)doc.Extension).GetObjectByPersistReference3(bytes, out wizardHr);
            var wizardRead = read as IFeature;
            if (wizardHr != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok ||
                wizardRead == null || wizardRead.GetTypeName2() != identity.Get("feature_type").AsString())
                throw new SwExportFailure("profile_identity", "exact Wizard editor owner did not resolve");
            var wizardRet = ((IModelDocExtension)doc.Extension).GetPersistReference3(wizardRead) as byte[];
            if (wizardRet == null || !bytes.SequenceEqual(wizardRet) ||
                ((IModelDocExtension)doc.Extension).IsSamePersistentID(bytes, wizardRet) != 1)
                throw new SwExportFailure("profile_identity", "Wizard editor owner reference did not round trip");
            return wizardRead;
        }

        /// <summary>
        /// Finds the identity's feature in an inspection record and returns that row's
        /// definition.native_properties. It fails unless the configurations match, exactly one
        /// feature row carries the same persistent reference string, that row's type equals
        /// feature_type, and its properties equal the identity's native_properties under
        /// SimplePmpSame.
        /// </summary>
        private static Object WizardEditorCapturedProperties(Object inspection, Object identity)
        {
            if (inspection.Get("configuration").AsString() != identity.Get("configuration").AsString())
                throw new SwExportFailure("source_mismatch", "Wizard editor source configuration differs");
            var wizardFeatureReference = identity.Get("feature_persistent_reference").AsString();
            var wizardRows = ((Array)inspection.Get("features")).Items.Cast<Object>()
                .Where(row => row.TryGet("persistent_reference", out JsonValue reference) &&
                    reference is String value && value.Value == wizardFeatureReference).ToArray();
            if (wizardRows.Length != 1 || wizardRows[0].Get("type").AsString() != identity.Get("feature_type").AsString() ||
                !(wizardRows[0].Get("definition") is Object definition) ||
                !(definition.Get("native_properties") is Object capturedProperties))
                throw new SwExportFailure("profile_identity", "inspection lacks one exact native Wizard owner/property vector");
            if (!SimplePmpSame(capturedProperties, identity.Get("native_properties")))
                throw new SwExportFailure("source_mismatch", "actual Wizard SDK properties differ from the source-pinned vector");
            return capturedProperties;
        }

        /// <summary>
        /// Compares only command_id, page_name, title and ui_active, and throws on the first key
        /// that differs. Other keys in either object are ignored.
        /// </summary>
        private static void WizardEditorSameObservedContext(Object expected, Object actual)
        {
            foreach (var key in new[] { "command_id", "page_name", "title", "ui_active" })
                if (!SimplePmpSame(expected.Get(key), actual.Get(key)))
                    throw new SwExportFailure("native_ui_observation_unavailable", "actual owned Wizard edit command/page changed: " + key);
        }

        /// <summary>
        /// Entry point for the diagnostic. The output path must not exist yet as a file or as a
        /// directory. The result is written to disk after every phase, on failure and again in the
        /// outer finally, so a partial run still leaves a record behind.
        /// </summary>
        public static Object ProbeWizardMultiThreadDepth(int pid, string source, string identityPath, string output)
        {
            source = Path.GetFullPath(source); output = Path.GetFullPath(output);
            if (!File.Exists(source) || !File.Exists(identityPath) || Directory.Exists(output) || File.Exists(output))
                throw new SwExportFailure("precondition", "multi-thread probe requires pinned source/identity and a fresh output directory");
            var identity = Json.Parse(File.ReadAllText(identityPath)) as Object;
            // The hash and the last-write ticks are taken before anything else runs, so the outer
            // finally can prove that the original file was never touched.
            string actualSha = SwIntake.Sha256OfFile(source); var originalMtime = File.GetLastWriteTimeUtc(source).Ticks;
            if (identity == null || identity.Get("source_sha256").AsString() != actualSha)
                throw new SwExportFailure("source_mismatch", "multi-thread source bytes differ from identity");
            string configuration = identity.Get("configuration").AsString();
            byte[] parentReference = Convert.FromBase64String(identity.Get("parent_feature_reference").AsString());
            if (string.IsNullOrWhiteSpace(configuration) || parentReference.Length == 0)
                throw new SwExportFailure("precondition", "multi-thread identity needs configuration and exact parent reference");
            Directory.CreateDirectory(output);
            // The GUID-named subfolder keeps the working copy under its original file name, so the
            // copy can be told apart from the source only by its path.
            var ownedDirectory = Path.Combine(output, "owned_" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(ownedDirectory);
            string working = Path.Combine(ownedDirectory, Path.GetFileName(source)); File.Copy(source, working, false);
            if (SwIntake.Sha256OfFile(working) != actualSha)
                throw new SwExportFailure("source_mismatch", "multi-thread owned copy differs from pinned source");
            Action<string> log = MultiThreadLog;
            var result = new Object();
            result.Add("schema", new String("wizard_multi_thread_depth_diagnostic.v1"));
            result.Add("target_pid", new Number(pid, true, false));
            result.Add("source_sha256", new String(actualSha)); result.Add("identity_sha256", new String(SwIntake.Sha256OfFile(identityPath)));
            result.Add("working_path", new String(working));
            result.Add("inherited_export_stamp_status", new String("diagnostic provenance only; not binding authority"));
            result.Add("working_copy_saved", new Bool(false));
            var phases = new Array(); result.Add("phases", phases);
            // The result of this check is only trusted if the bound object reports the same
            // process id that was asked for.
            var previous = SwRot.BindByPid(pid, 5000, log);
            if (previous == null || previous.GetProcessID() != pid)
                throw new SwExportFailure("solidworks_bind", "explicit multi-thread instance is unavailable");
            // The document count and the active title are recorded here so that the outer finally
            // can check the count again and reactivate the same document.
            int previousCount = previous.GetDocumentCount();
            string previousTitle = (previous.ActiveDoc as IModelDoc2)?.GetTitle();
            result.Add("baseline_document_count", new Number(previousCount, true, false));
            const int dimensionDisplayToggle = 32;
            // doc stays null unless this probe opened the copy on its own, so the finally never
            // closes a document it did not open. toggleRestored starts true, so a run that never
            // reads the toggle does not trip the final guard.
            IModelDoc2 doc = null; bool? previousDisplay = null; bool allRestored = false, toggleRestored = true;
            Object baseline = null; var targets = new List<MultiThreadDepthTarget>();
            using (SwSession.BorrowForFixture(previous, output, log)) try {
                if (previous.GetOpenDocumentByName(source) != null)
                    throw new SwExportFailure("precondition", "multi-thread original source is already open");
                // Both files have the same name without extension, so any open document with that
                // title would clash with the copy and is refused up front.
                foreach (IModelDoc2 open in SwCom.Objs(previous.GetDocuments()).OfType<IModelDoc2>())
                    if (string.Equals(Path.GetFileNameWithoutExtension(open.GetTitle()), Path.GetFileNameWithoutExtension(source), StringComparison.OrdinalIgnoreCase))
                        throw new SwExportFailure("precondition", "an existing document title conflicts with the owned copy");
                int openErrors = 0, warnings = 0;
                var opened = previous.OpenDoc6(working, (int)swDocumentTypes_e.swDocPART,
                    (int)swOpenDocOptions_e.swOpenDocOptions_Silent, configuration, ref openErrors, ref warnings);
                bool alreadyOpen = (warnings & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0;
                bool openedWorking = opened != null && string.Equals(opened.GetPathName(), working, StringComparison.OrdinalIgnoreCase);
                // doc is set only for a new, independent open. The checks in the condition below
                // stop before doc.ConfigurationManager is read whenever doc is still null.
                if (openedWorking && !alreadyOpen) doc = opened;
                if (!openedWorking || alreadyOpen || openErrors != 0 ||
                    doc.ConfigurationManager.ActiveConfiguration.Name != configuration)
                    throw new SwExportFailure("document_open", "multi-thread owned copy did not open independently in the pinned configuration");
                previousDisplay = doc.GetUserPreferenceToggle(dimensionDisplayToggle);
                // Nothing has been edited yet, so allRestored is true right after the baseline
                // snapshot is taken.
                baseline = CapturePhase("baseline"); allRestored = true;
                var children = DirectCosmeticChildren();
                if (children.Count < 2)
                    throw new SwExportFailure("precondition", "multi-thread diagnostic needs at least two direct cosmetic children");
                var censusEntries = ((Array)baseline.Get("owned_dimension_census")).Items.Cast<Object>().ToArray();
                foreach (var child in children)
                {
                    string childReference = FeatureReference(child);
                    // Single throws unless exactly one census entry carries this child's
                    // reference.
                    var dimensions = ((Array)censusEntries.Single(entry => entry.Get("feature_reference").AsString() == childReference).Get("dimensions")).Items.Cast<Object>().ToArray();
                    // The numeric display, parameter and driven-state codes, feature ownership and
                    // a proven identity must all hold, and they must hold for exactly one
                    // dimension.
                    var candidates = dimensions.Where(entry => ((Number)entry.Get("display_type")).Value == 2 &&
                        ((Number)entry.Get("parameter_type")).Value == 0 && ((Number)entry.Get("driven_state")).Value == 2 &&
                        DimensionBelongsToFeature(entry.Get("dimension_name").AsString(), child) && DimensionIdentityProven(entry)).ToArray();
                    if (candidates.Length != 1)
                        throw new SwExportFailure("precondition", "owned cosmetic child has no unique identity-proven driving linear dimension; diagnostic retained");
                    var target = new MultiThreadDepthTarget { ChildReference = childReference, DimensionName = candidates[0].Get("dimension_name").AsString(), OriginalValue = ((Number)candidates[0].Get("value_si")).Value };
                    // Written as !(x > 0) so that NaN fails as well as zero and negative values.
                    if (!(target.OriginalValue > 0) || double.IsInfinity(target.OriginalValue))
                        throw new SwExportFailure("precondition", "child depth target is not finite and positive");
                    targets.Add(target);
                }
                // The finally here runs once for each target, so every child is restored before
                // the loop moves on or an error leaves the loop. allRestored is false while a
                // child is edited and takes its value back from the restore.
                for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++) try {
                    allRestored = false;
                    foreach (double factor in new[] { 1.10, 0.90 })
                    {
                        string prefix = "child_" + targetIndex + (factor > 1 ? "_positive" : "_negative");
                        // Each child is set to its original value times the factor. An original of
                        // 0.010 becomes 0.011 in the child_0_positive phase, then 0.009 in
                        // child_0_negative.
                        SetChildDepth(targets[targetIndex], targets[targetIndex].OriginalValue * factor, prefix + "_set");
                        CapturePhase(prefix).Add("edited_child_reference", new String(targets[targetIndex].ChildReference));
                        WriteResult();
                    }
                } finally { RestoreChildDepth("child_" + targetIndex + "_restored"); }
                allRestored = true; result.Add("completed", new Bool(true)); WriteResult(); return result;
            }
            catch (Exception error) {
                // Set, not Add, is used so the error fields replace any entry of the same name.
                // The exception is rethrown after the result is written.
                result.Set("fixture_error", new String(error.GetType().Name + ": " + error.Message));
                if (error is COMException com) result.Set("com_hresult", new Number(com.ErrorCode, true, false));
                WriteResult(); throw;
            }
            finally {
                // The toggle is put back and read again before the document is closed. The inner
                // finally closes the document even if the toggle restore throws.
                try { if (doc != null && string.Equals(doc.GetPathName(), working, StringComparison.OrdinalIgnoreCase)) {
                    try { if (previousDisplay.HasValue) { doc.SetUserPreferenceToggle(dimensionDisplayToggle, previousDisplay.Value);
                        toggleRestored = doc.GetUserPreferenceToggle(dimensionDisplayToggle) == previousDisplay.Value; result.Set("dimension_display_preference_restored", new Bool(toggleRestored)); }
                    } finally { previous.CloseDoc(doc.GetTitle()); }
                } }
                finally {
                    // The source passes only if both its hash and its last-write ticks still equal
                    // the values read at the start.
                    bool shaUnchanged = SwIntake.Sha256OfFile(source) == actualSha && File.GetLastWriteTimeUtc(source).Ticks == originalMtime;
                    result.Set("source_sha_mtime_unchanged", new Bool(shaUnchanged));
                    result.Set("all_depths_restored_before_close", new Bool(allRestored));
                    int finalCount = previous.GetDocumentCount(); result.Set("final_document_count", new Number(finalCount, true, false));
                    result.Set("document_count_preserved", new Bool(finalCount == previousCount));
                    if (previousTitle != null) { int restore = 0; previous.ActivateDoc3(previousTitle, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref restore); result.Set("restore_active_error", new Number(restore, true, false)); }
                    // This guard throws even after a run that finished, and inside a finally any
                    // exception it throws replaces one that is already in flight.
                    WriteResult(); if (!shaUnchanged || finalCount != previousCount || !toggleRestored) throw new SwExportFailure("source_mismatch", "multi-thread source/document preservation guards failed");
                }
            }
            // The closure the calls above name: each call builds the multi-thread run over this
            // probe's own locals; a restore hands its restored state back.
            MultiThreadProbe MultiThreadRun() => new MultiThreadProbe { output = output, result = result, doc = doc, parentReference = parentReference, log = log, sw = previous, phases = phases, baseline = baseline, targets = targets, allRestored = allRestored };
            // Builds a probe that carries only output, so logging can start at bind time, before
            // the other locals this closure set captures have been assigned.
            void MultiThreadLog(string text) => new MultiThreadProbe { output = output }.Log(text);
            // The baseline capture runs while baseline is still null. Later captures see the
            // assigned baseline because the probe is rebuilt on every call.
            Object CapturePhase(string label) => MultiThreadRun().Snapshot(label);
            List<IFeature> DirectCosmeticChildren() => MultiThreadRun().CosmeticChildren();
            string FeatureReference(IFeature feature) => MultiThreadRun().PersistentIdentity(feature);
            void SetChildDepth(MultiThreadDepthTarget target, double value, string stage) => MultiThreadRun().SetDepth(target, value, stage);
            // Unlike the other wrappers, this one copies the probe's allRestored flag back into
            // the local, because each probe is thrown away after one call.
            void RestoreChildDepth(string stage)
            {
                MultiThreadProbe run = MultiThreadRun();
                run.Restore(stage);
                allRestored = run.allRestored;
            }
            void WriteResult() => MultiThreadRun().WriteResult();
        }

        /// <summary>
        /// Wraps each double as a JSON Number, keeping order. An empty input gives an empty array.
        /// </summary>
        private static Array MultiThreadNumbers(double[] values)
        {
            var array = new Array(); foreach (double item in values) array.Add(new Number(item, false, true)); return array;
        }

        /// <summary>
        /// Runs the shared census routine with null as its fourth argument.
        /// </summary>
        public static Object ProbeWizardPropertyManagerCensus(int pid, string source, string output) =>
            ProbeWizardPropertyManagerCensusCore(pid, source, output, null);
    }
}
