/*
 * Runs a matrix of SolidWorks probes on byte-identical copies of one part file, writing every
 * artefact under a fresh output directory. For each variant it first inspects a witness copy, then
 * opens a second owned copy and rewrites one zero-valued global helper equation to literal values.
 * After each value it records the rebuild result, minimal-state snapshots, and optionally an
 * inspection and a STEP export. A finally block puts the original equation back and compares the
 * restored minimal state with the snapshot taken before mutation. result.json is rewritten after
 * every sample and again at the end, and the method fails if the source file's hash has changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Automation;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
 
namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        /// <summary>
        /// mode chooses the variant set: null runs A–D, "baseline-inspection" runs E–F, and
        /// "transition-no-inspection" runs G–H. Any other value is rejected before anything is
        /// touched.
        /// </summary>
        public static JsonValue.Object ProbeCoordinateLiteralMatrix(int pid, string source, string helperName, string output, string mode = null)
        {
            if (mode != null && mode != "baseline-inspection" && mode != "transition-no-inspection") throw new SwExportFailure("precondition", "unknown coordinate literal matrix mode");
            var transition = mode == "transition-no-inspection";
            // posOnly is true for both named modes, so each of them runs two variants instead of
            // four.
            var posOnly = mode == "baseline-inspection" || transition;
            source = Path.GetFullPath(source);
            output = Path.GetFullPath(output);
            // The output path must not exist as a file or a directory, which guarantees that every
            // artefact comes from this run.
            if (!File.Exists(source) || Directory.Exists(output) || File.Exists(output)) throw new SwExportFailure("precondition", "literal matrix needs existing generated source and fresh output");
            // This hash is the reference for every copy check and for the final check that the
            // source is unchanged.
            var initialHash = SwIntake.Sha256OfFile(source);
            Directory.CreateDirectory(output);
            // Each log line is appended to revision-fixture.log with a round-trip ("O") timestamp,
            // so the output directory has to be created first.
            Action<string> log = s => File.AppendAllText(Path.Combine(output, "revision-fixture.log"), "[" + DateTime.Now.ToString("O") + "] " + s + "\n");
            var sw = SwRot.BindByPid(pid, 5000, log);
            // Comparing the process id guards against binding to a different running instance.
            if (sw == null || sw.GetProcessID() != pid) throw new SwExportFailure("solidworks_bind", "explicit selected instance unavailable");
            if (sw.GetOpenDocumentByName(source) != null) throw new SwExportFailure("precondition", "original source must not be open");
            // The title of the currently active document is captured so that the outer finally can
            // reactivate it.
            var baseTitle = (sw.ActiveDoc as IModelDoc2)?.GetTitle();
            var result = new JsonValue.Object();
            result.Add("mode", new JsonValue.String(mode ?? "fresh-and-history"));
            var variants = new JsonValue.Array(); result.Add("variants", variants);
            // Both scopes wrap the whole matrix, and the preference guard is handed only the
            // input-dimension-value toggle, with a snapshot file placed beside
            // SwPrefGuard.SnapshotPath.
            using (SwSession.BorrowForFixture(sw, output, log))
            using (new SwPrefGuard(sw, Path.Combine(Path.GetDirectoryName(SwPrefGuard.SnapshotPath), "solidworks-coordinate-matrix-fixture-pref-snapshot.txt"), new[] { (int)swUserPreferenceToggle_e.swInputDimValOnCreate }, new int[0], log))
            try {
                // The toggle is turned off inside the guard scope.
                sw.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate, false);
                for (var variantIndex = 0; variantIndex < (posOnly ? 2 : 4); variantIndex++) {
                    // Example: default mode at index 3 gives "D-mm-positive-zero-negative", with
                    // millimetre and full both true, so three samples run with "mm" literals.
                    // Baseline-inspection mode at index 0 gives the E variant, unitless with one
                    // sample.
                    var variant = transition ? new[] { "G-unitless-transition-no-inspection", "H-mm-transition-no-inspection" }[variantIndex] : posOnly ? new[] { "E-unitless-after-baseline-inspection", "F-mm-after-baseline-inspection" }[variantIndex] : new[] { "A-unitless-fresh-negative", "B-mm-fresh-negative", "C-unitless-positive-zero-negative", "D-mm-positive-zero-negative" }[variantIndex];
                    var millimetre = variantIndex == 1 || variantIndex == 3;
                    var full = transition || (!posOnly && variantIndex >= 2);
                    var vh = Path.Combine(output, variant); Directory.CreateDirectory(vh);
                    // File.Copy throws if the target exists, so each variant directory starts
                    // empty.
                    var witness = Path.Combine(vh, "baseline-witness.sldprt"); File.Copy(source, witness);
                    if (SwIntake.Sha256OfFile(witness) != initialHash) throw new SwExportFailure("source_mismatch", "witness copy is not byte-identical");
                    IModelDoc2 wd = null;
                    try {
                        if (sw.GetOpenDocumentByName(witness) != null) throw new SwExportFailure("precondition", "fresh witness unexpectedly open");
                        int we = 0, ww = 0; wd = sw.OpenDoc6(witness, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref we, ref ww);
                        // On an AlreadyOpen warning, wd is cleared so that the finally does not
                        // close a document this code did not open.
                        if ((ww & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0) { wd = null; throw new SwExportFailure("precondition", "witness already open"); }
                        if (wd == null || we != 0) throw new SwExportFailure("document_open", "witness failed to open");
                        File.WriteAllText(Path.Combine(vh, "baseline-witness.json"), Json.Write(new SwInspector(sw, log).InspectOpen(wd)), new UTF8Encoding(false));
                    } finally { if (wd != null) sw.CloseDoc(wd.GetTitle()); }
                    // Rechecking the hash after the close confirms that opening and inspecting the
                    // witness did not write to it.
                    if (SwIntake.Sha256OfFile(witness) != initialHash) throw new SwExportFailure("source_mismatch", "witness source bytes changed");
                    // Only this second copy is mutated. Any exception thrown before the try below
                    // escapes the method instead of being recorded on the variant.
                    var copy = Path.Combine(vh, "owned-copy.sldprt"); File.Copy(source, copy);
                    if (SwIntake.Sha256OfFile(copy) != initialHash) throw new SwExportFailure("source_mismatch", "matrix copy is not byte-identical");
                    var vr = new JsonValue.Object(); vr.Add("variant", new JsonValue.String(variant)); vr.Add("initial_copy_sha256", new JsonValue.String(initialHash));
                    var samples = new JsonValue.Array(); vr.Add("samples", samples); variants.Add(vr);
                    // These locals are declared outside the try so that the finally can restore
                    // and close whatever was reached.
                    IModelDoc2 doc = null; IEquationMgr eq = null; var index = -1; string original = null, originalDimension = null;
                    IDimension dimension = null; byte[] pointReference = null, sketchReference = null; string pointId = null;
                    JsonValue.Object mutationStart = null;
                    Func<JsonValue.Object> minimal = null;
                    try {
                        if (sw.GetOpenDocumentByName(copy) != null) throw new SwExportFailure("precondition", "fresh matrix copy unexpectedly open");
                        int oe = 0, ow = 0; doc = sw.OpenDoc6(copy, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref oe, ref ow);
                        if ((ow & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0) { doc = null; throw new SwExportFailure("precondition", "matrix copy is already open"); }
                        if (doc == null || oe != 0) throw new SwExportFailure("document_open", "matrix owned copy failed to open");
                        // The copy is activated without a rebuild, and oe is reused as the error
                        // output.
                        sw.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref oe);
                        var units = SwCom.Dbls(doc.GetUnits());
                        // A first unit entry of 0 means millimetres in swLengthUnit_e, which
                        // unitless literals rely on.
                        if (units.Length == 0 || units[0] != 0) throw new SwExportFailure("precondition", "matrix unitless input requires actual millimetre document");
                        eq = doc.GetEquationMgr();
                        if (eq.LinkToFile || !string.IsNullOrEmpty(eq.FilePath)) throw new SwExportFailure("precondition", "matrix will not mutate external equation files");
                        // A global variable name is accepted either bare or wrapped in quotes, and
                        // exactly one match is required.
                        var candidates = Enumerable.Range(0, eq.GetCount()).Where(i => eq.EquationIsGlobalVariable[i] && (SwCom.String(eq.GlobalVariableName[i]) == helperName || SwCom.String(eq.GlobalVariableName[i]) == "\"" + helperName + "\"")).ToArray();
                        if (candidates.Length != 1) throw new SwExportFailure("precondition", "helper requires exact unique native global identity");
                        index = candidates[0]; original = eq.get_Equation(index);
                        // The helper must evaluate to exactly 0 and must not be disabled, so
                        // restoring it should bring the value back to 0.
                        if (eq.get_Value(index) != 0d || SwEquationStates.ReadDisabled(eq)[index]) throw new SwExportFailure("precondition", "matrix helper source must be active zero");
                        // A consumer is any non-global equation whose text contains the quoted
                        // helper name, and exactly one is required.
                        var consumers = Enumerable.Range(0, eq.GetCount()).Where(i => !eq.EquationIsGlobalVariable[i] && (eq.get_Equation(i) ?? "").Contains("\"" + helperName + "\"")).ToArray();
                        if (consumers.Length != 1) throw new SwExportFailure("precondition", "requires one exact direct dimension consumer");
                        originalDimension = eq.get_Equation(consumers[0]);
                        // The dimension is resolved by passing the result of LengthExpression on
                        // the consumer equation to doc.Parameter.
                        dimension = doc.Parameter(LengthExpression(originalDimension)) as IDimension;
                        if (dimension == null || dimension.GetType() != (int)swDimensionParamType_e.swDimensionParamTypeUnknown) throw new SwExportFailure("precondition", "exact dimension target is not a native length");
                        // Every feature is scanned, and a second HoleWzd feature fails
                        // immediately.
                        Feature wizard = null; for (var f = doc.FirstFeature() as Feature; f != null; f = f.GetNextFeature() as Feature) {
                            if (f.GetTypeName2() == "HoleWzd") { if (wizard != null) throw new SwExportFailure("precondition", "requires one native Wizard"); wizard = f; } }
                        if (wizard == null) throw new SwExportFailure("precondition", "native Wizard missing");
                        var owned = new List<Tuple<ISketchPoint, Feature>>(); var mark = 0; var seenDimensions = new HashSet<string>();
                        for (var display = wizard.GetFirstDisplayDimension() as IDisplayDimension; display != null; display = wizard.GetNextDisplayDimension(display) as IDisplayDimension) {
                            var dim = display.GetDimension2(0);
                            // A repeated FullName means the display-dimension walk revisited an
                            // entry, so the walk stops with an error.
                            if (dim == null || !seenDimensions.Add(dim.FullName)) throw new SwExportFailure("precondition", "native dimension chain is missing or cyclic");
                            // mark counts how many display dimensions are the target dimension,
                            // and exactly one is required.
                            if (dim.FullName != dimension.FullName) continue; mark++;
                            // Each attached sketch point not of type 8 is matched to the wizard's
                            // own sketch sub-feature by COM identity through IsSame, not by name.
                            foreach (var anchor in SwCom.Objs(display.GetAnnotation().GetAttachedEntities3()).OfType<ISketchPoint>()) if (anchor.Type != 8) { var anchorSketch = anchor.GetSketch(); if (anchorSketch != null) {
                                var seenChildren = new HashSet<string>();
                                for (var child = wizard.GetFirstSubFeature() as Feature; child != null; child = child.GetNextSubFeature() as Feature) {
                                    if (!seenChildren.Add(child.Name)) throw new SwExportFailure("precondition", "native sketch child chain is cyclic");
                                    if ((child.GetSpecificFeature2() as ISketch) is ISketch s && sw.IsSame(s, anchorSketch) == (int)swObjectEquality.swObjectSame) owned.Add(Tuple.Create(anchor, child)); } } } }
                        // Exactly one target dimension and exactly one owned point must result, or
                        // the variant stops here.
                        if (mark != 1 || owned.Count != 1) throw new SwExportFailure("precondition", "exact dimension requires one identity-matched owned locating point");
                        var anchor0 = owned[0].Item1; var ownedSketch = owned[0].Item2;
                        // The persistent references let MinimalState locate the point and sketch
                        // again after rebuilds.
                        pointReference = (byte[])doc.Extension.GetPersistReference3(anchor0); sketchReference = (byte[])doc.Extension.GetPersistReference3(ownedSketch);
                        // Example: a point of type 1 whose GetID returns 3 and 7 gets the id
                        // "1:3:7".
                        pointId = anchor0.Type + ":" + string.Join(":", SwCom.Dbls(anchor0.GetID()));
                        vr.Add("source_helper_equation", new JsonValue.String(original)); vr.Add("source_dimension_equation", new JsonValue.String(originalDimension)); vr.Add("point_id", new JsonValue.String(pointId));
                        vr.Add("point_persistent_reference", new JsonValue.String(Convert.ToBase64String(pointReference)));
                        // The closure captures the same arguments as the pre-mutation snapshot, so
                        // the restored state is directly comparable.
                        var inspector = new SwInspector(sw, log); minimal = () => MinimalState(sw, doc, eq, consumers, dimension, pointReference, sketchReference, pointId, true);
                        // mutationStart is the reference for the restore check, compared as
                        // serialised JSON text.
                        mutationStart = MinimalState(sw, doc, eq, consumers, dimension, pointReference, sketchReference, pointId, true);
                        File.WriteAllText(Path.Combine(vh, "baseline-state.json"), Json.Write(mutationStart), new UTF8Encoding(false));
                        // Baseline modes run a full inspection before any mutation and record
                        // minimal state on both sides of it.
                        if (posOnly) { vr.Add("before_actual_baseline_inspection", MinimalState(sw, doc, eq, consumers, dimension, pointReference, sketchReference, pointId, true)); File.WriteAllText(Path.Combine(vh, "actual-baseline-inspection.json"), Json.Write(inspector.InspectOpen(doc)), new UTF8Encoding(false)); vr.Add("after_actual_baseline_inspection", MinimalState(sw, doc, eq, consumers, dimension, pointReference, sketchReference, pointId, true)); }
                        // Full variants try 0.1, then the original text, then -0.1; the other
                        // variants try only -0.1.
                        foreach (var value in full ? new double?[] { 0.1, null, -0.1 } : new double?[] { -0.1 }) {
                            // Example: -0.1 with millimetre set gives "<helper>" = -0.1mm. The "R"
                            // format with the invariant culture keeps the exact round-trip digits
                            // and a '.' decimal separator.
                            var equation = value.HasValue ? "\"" + helperName + "\" = " + value.Value.ToString("R", CultureInfo.InvariantCulture) + (millimetre ? "mm" : "") : original;
                            // The order is set, then evaluate, then rebuild, so the rebuild sees
                            // the newly evaluated value.
                            eq.set_Equation(index, equation); var evaluateAll = eq.EvaluateAll(); var rebuild = doc.ForceRebuild3(false);
                            var sample = new JsonValue.Object(); sample.Add("requested_helper_equation", new JsonValue.String(equation)); sample.Add("evaluate_all_return", new JsonValue.Number(evaluateAll)); sample.Add("rebuild", new JsonValue.Bool(rebuild));
                            // In transition mode the restored-original sample skips inspection and
                            // STEP export and passes false to MinimalState.
                            if (transition && value == null) {
                                sample.Add("inspection_skipped", new JsonValue.Bool(true)); sample.Add("step_skipped", new JsonValue.Bool(true));
                                sample.Add("minimal_state", MinimalState(sw, doc, eq, consumers, dimension, pointReference, sketchReference, pointId, false)); sample.Add("whats_wrong_count", new JsonValue.Number(doc.Extension.GetWhatsWrongCount()));
                            } else {
                                sample.Add("before_inspection", MinimalState(sw, doc, eq, consumers, dimension, pointReference, sketchReference, pointId, true));
                                // The prefix is taken before the sample is added, so the files are
                                // named sample-0, sample-1 and so on.
                                var prefix = "sample-" + samples.Items.Count;
                                var inspection = inspector.InspectOpen(doc);
                                sample.Add("after_inspection", MinimalState(sw, doc, eq, consumers, dimension, pointReference, sketchReference, pointId, true)); sample.Add("whats_wrong_count", new JsonValue.Number(doc.Extension.GetWhatsWrongCount()));
                                File.WriteAllText(Path.Combine(vh, prefix + ".json"), Json.Write(inspection), new UTF8Encoding(false));
                                SwReverseCapture.SaveStep(doc, Path.Combine(vh, prefix + ".step"), log);
                                // The hashes are computed from the files just written, which ties
                                // each recorded sample to its exact artefacts.
                                sample.Add("inspection_path", new JsonValue.String(prefix + ".json")); sample.Add("inspection_sha256", new JsonValue.String(SwIntake.Sha256OfFile(Path.Combine(vh, prefix + ".json"))));
                                sample.Add("step_path", new JsonValue.String(prefix + ".step")); sample.Add("step_sha256", new JsonValue.String(SwIntake.Sha256OfFile(Path.Combine(vh, prefix + ".step"))));
                            }
                            samples.Add(sample);
                            // Rewriting result.json after each sample keeps partial results on
                            // disk if a later step fails.
                            File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(result), new UTF8Encoding(false));
                            // This check runs after the sample is stored, so the failing sample is
                            // still recorded. The throw then ends this variant's samples through
                            // the catch below.
                            if (!rebuild || eq.get_Equation(index) != equation || eq.get_Equation(consumers[0]) != originalDimension) throw new SwExportFailure("probe_unqualified", "requested equation identity did not remain intact");
                        }
                    } catch (Exception problem) { vr.Add("error", new JsonValue.String(problem.GetType().FullName + ": " + problem.Message)); }
                    finally {
                        if (doc != null) {
                            try {
                                if (eq != null && index >= 0 && original != null) {
                                    // Restoration counts as successful only if the rebuild
                                    // succeeds, the text and value 0 return, and the minimal state
                                    // serialises to the same JSON as mutationStart.
                                    eq.set_Equation(index, original); eq.EvaluateAll(); var r = doc.ForceRebuild3(false); var restored = minimal?.Invoke(); var ok = r && eq.get_Equation(index) == original && eq.get_Value(index) == 0 && mutationStart != null && restored != null && Json.Write(restored) == Json.Write(mutationStart);
                                    vr.Add("restored", new JsonValue.Bool(ok)); if (restored != null) File.WriteAllText(Path.Combine(vh, "restored-state.json"), Json.Write(restored), new UTF8Encoding(false));
                                    if (!ok) vr.Add("restore_error", new JsonValue.String("exact source equations/body restoration failed"));
                                }
                            } finally { sw.CloseDoc(doc.GetTitle()); }
                        }
                        // The copy was mutated in memory, so its hash shows whether anything saved
                        // those changes to disk.
                        vr.Add("copy_bytes_unchanged", new JsonValue.Bool(SwIntake.Sha256OfFile(copy) == initialHash)); File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(result), new UTF8Encoding(false));
                    }
                }
                // The finally below still runs after this return, and its throw would replace the
                // returned result.
                return result;
            } finally {
                // The document that was active before the run is reactivated without a rebuild.
                if (baseTitle != null) { int ae = 0; sw.ActivateDoc3(baseTitle, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref ae); }
                var unchanged = SwIntake.Sha256OfFile(source) == initialHash;
                result.Add("source_sha256", new JsonValue.String(initialHash)); result.Add("source_bytes_unchanged", new JsonValue.Bool(unchanged));
                File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(result), new UTF8Encoding(false));
                // Throwing here overrides both a normal return and any exception already
                // propagating.
                if (!unchanged) throw new SwExportFailure("source_mismatch", "matrix original source bytes changed"); }
        }
    }
}
