/*
 * Runs three SolidWorks probes against owned part copies and records what they observe as JSON
 * evidence in a fresh output directory. The parameter-update and zero-coordinate probes bind to an
 * already running instance by process id and borrow a session for it. Under a preference guard,
 * they switch off the dimension-entry prompt. Their finally blocks restore the prior state and
 * check that the source file's SHA-256 and last-write time are unchanged. The sheet-fold replay
 * instead starts its own session, replays the plan's last step on the copy, and always writes a
 * receipt that compares hashes of the copy taken before and after.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ElveVel.Executor.Core;
using Sw = SolidWorks.Interop.sldworks;
using SwConst = SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        /// <summary>
        /// Runs the parameter-only update of a new bundle against an owned hole_probe copy of a
        /// generated part, inside the explicitly selected running instance, and inspects the
        /// updated copy when asked. The generated source itself is never the update target and must
        /// end byte-identical.
        /// </summary>
        public static JsonValue.Object ProbeParameterUpdate(int pid, string source, string bundle, string output,
            bool captureInspection = true)
        {
            // Absolute paths are used from here on, so the file looked up with
            // GetOpenDocumentByName and the file hashed at the end are the one the caller named,
            // even if a relative path was passed.
            source = Path.GetFullPath(source);
            bundle = Path.GetFullPath(bundle);
            output = Path.GetFullPath(output);
            // The output path must not exist as either a directory or a file, so the log, report
            // and owned copy never mix with files from an earlier run.
            if (!File.Exists(source) || Directory.Exists(output) || File.Exists(output))
                throw new SwExportFailure("precondition", "existing-instance update needs a generated source and a fresh output directory");
            // The plan is read from plan.json in the bundle directory, and the same directory is
            // passed to the updater as BundleDir.
            BuildPlan plan = PlanLoader.LoadDocument(File.ReadAllText(Path.Combine(bundle, "plan.json")));
            // As for the existing-instance export, only new-part plans are accepted.
            if (plan.Document.Kind != "part" || Array.Exists(plan.Steps, IsExistingDocument))
                throw new SwExportFailure("precondition", "existing-instance update accepts only a new part plan");
            // The hash and the last-write ticks are captured before any binding. The innermost
            // finally compares both and raises source_mismatch if either changed, even after an
            // update that succeeded.
            string sourceSha = SwIntake.Sha256OfFile(source);
            long sourceTicks = File.GetLastWriteTimeUtc(source).Ticks;
            Directory.CreateDirectory(output);
            // Each message is appended to executor.log in output, prefixed by a round-trip UTC
            // timestamp, and echoed without the timestamp to stderr. The directory therefore has
            // to exist first, which is why CreateDirectory comes just before.
            Action<string> log = message => { File.AppendAllText(Path.Combine(output, "executor.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine); Console.Error.WriteLine(message); };
            Sw.ISldWorks application = SwRot.BindByPid(pid, 5000, log);
            // The bound application's process id is checked again, so an object for a different
            // instance is refused just as a failed bind is.
            if (application == null || application.GetProcessID() != pid)
                throw new SwExportFailure("solidworks_bind", "the explicitly selected existing instance is unavailable");
            if (application.GetOpenDocumentByName(source) != null)
                throw new SwExportFailure("precondition", "generated update source must not be open");
            // The update replaces its target, so it runs on an owned copy named as the other hole
            // probe copies are, which CloseHoleFixtureCopies accepts.
            string target = Path.Combine(output, "hole_probe_" + Guid.NewGuid().ToString("N") + ".sldprt");
            // With overwrite false, a name collision throws instead of replacing a file. The copy
            // is then hashed, so the update starts from bytes identical to the source.
            File.Copy(source, target, false);
            if (SwIntake.Sha256OfFile(target) != sourceSha)
                throw new SwExportFailure("source_mismatch", "owned update copy differs from the generated source");
            log("owned update document=" + Path.GetFileNameWithoutExtension(target));
            // This is the title of the document active before the probe, or null when none is
            // active or it is not an IModelDoc2. The finally block reactivates it by this title.
            string beforeActiveTitle = (application.ActiveDoc as Sw.IModelDoc2)?.GetTitle();
            var session = SwSession.BorrowForFixture(application, output, log);
            SwPrefGuard prefGuard = null;
            // The previous CommandInProgress value is saved, so the finally block restores it
            // rather than forcing it to false.
            bool inProgress = application.CommandInProgress;
            try
            {
                application.CommandInProgress = true;
                // The snapshot file sits beside SwPrefGuard.SnapshotPath under its own name, which
                // ProbeOwnedZeroCoordinate also uses.
                string prefs = Path.Combine(Path.GetDirectoryName(SwPrefGuard.SnapshotPath),
                    "solidworks-hole-fixture-pref-snapshot.txt");
                // The guard is created with the toggle before the toggle is switched off, and it
                // is disposed first in the finally block.
                prefGuard = new SwPrefGuard(application, prefs,
                    new[] { (int)SwConst.swUserPreferenceToggle_e.swInputDimValOnCreate }, new int[0], log);
                application.SetUserPreferenceToggle((int)SwConst.swUserPreferenceToggle_e.swInputDimValOnCreate, false);
                // Reading the toggle back confirms that the change took effect; if it is still on,
                // the probe stops before any update runs.
                if (application.GetUserPreferenceToggle((int)SwConst.swUserPreferenceToggle_e.swInputDimValOnCreate))
                    throw new SwExportFailure("solidworks_preferences", "could not suppress fixture dimension-entry prompts");
                // The updater applies the plan to the owned copy with output as its run directory,
                // through the borrowed session. report.json is written whatever the report's
                // ErrorKind is.
                UpdateReport report = new SwUpdater(new SwUpdateOptions { BundleDir = bundle, TargetPath = target, RunDir = output, Log = log }, session).Run(plan);
                File.WriteAllText(Path.Combine(output, "report.json"), Json.Write(report.ToJson()), new UTF8Encoding(false));
                log("fixture post-update inspection requested=" + captureInspection.ToString());
                // Inspection runs only when the update reported no error kind and the caller asked
                // for it; a failed update still returns its report JSON.
                if (report.ErrorKind == null && captureInspection)
                {
                    JsonValue.Object inspection = new SwInspector(application, log).Inspect(target);
                    File.WriteAllText(Path.Combine(output, "inspection.json"), Json.Write(inspection), new UTF8Encoding(false));
                }
                // The owned copy path and source hash are added after report.json was written, so
                // the file on disk does not carry these two fields.
                JsonValue.Object result = report.ToJson();
                result.Add("owned_update_path", new JsonValue.String(target));
                result.Add("source_sha256", new JsonValue.String(sourceSha));
                return result;
            }
            finally
            {
                // The nested finally means command state, the session, the earlier active document
                // and the source check are all handled even if disposing the guard throws.
                try { if (prefGuard != null) prefGuard.Dispose(); }
                finally
                {
                    application.CommandInProgress = inProgress;
                    session.Dispose();
                    // The earlier document is reactivated without a rebuild, and the error count
                    // ActivateDoc3 returns is not examined.
                    if (beforeActiveTitle != null)
                    {
                        int activateErrors = 0;
                        application.ActivateDoc3(beforeActiveTitle, false, (int)SwConst.swRebuildOnActivation_e.swDontRebuildActiveDoc, ref activateErrors);
                    }
                    // An exception thrown here takes the place of any exception already
                    // propagating from the try block.
                    if (SwIntake.Sha256OfFile(source) != sourceSha || File.GetLastWriteTimeUtc(source).Ticks != sourceTicks)
                        throw new SwExportFailure("source_mismatch", "existing-instance update changed its generated source");
                }
            }
        }

        /// <summary>
        /// Opens an owned part read-only in the selected instance, takes the one location point of
        /// its one Hole Wizard feature, dimensions it to the part origin with two temporary driving
        /// dimensions and drives both to zero. The rebuilt state is kept as evidence, saved as a copy
        /// in output and inspected from disk; the owned part itself is never saved.
        /// </summary>
        public static JsonValue.Object ProbeOwnedZeroCoordinate(int pid, string source, string output)
        {
            source = Path.GetFullPath(source);
            output = Path.GetFullPath(output);
            if (!File.Exists(source) || Directory.Exists(output) || File.Exists(output))
                throw new SwExportFailure("precondition", "owned zero-coordinate probe needs an owned part and a fresh output directory");
            string sourceSha = SwIntake.Sha256OfFile(source);
            long sourceTicks = File.GetLastWriteTimeUtc(source).Ticks;
            Directory.CreateDirectory(output);
            // The dimensioning object supplies the log now and receives the opened model before
            // any dimension is added.
            var dimensioning = new CoordinateDimensioning { output = output };
            Action<string> log = dimensioning.Log;
            Sw.ISldWorks app = SwRot.BindByPid(pid, 5000, log);
            if (app == null || app.GetProcessID() != pid) throw new SwExportFailure("solidworks_bind", "selected instance unavailable");
            if (app.GetOpenDocumentByName(source) != null)
                throw new SwExportFailure("precondition", "owned zero-coordinate part must not already be open");
            string beforeActiveTitle = (app.ActiveDoc as Sw.IModelDoc2)?.GetTitle();
            // The result is created before the try block, so the finally block can always record
            // source_unchanged and rewrite result.json, even when the probe fails.
            var result = new JsonValue.Object();
            result.Add("schema", new JsonValue.String("solidworks_owned_zero_coordinate_probe.v1"));
            result.Add("source_sha256", new JsonValue.String(sourceSha));
            Sw.IModelDoc2 model = null;
            // The try/finally sits inside both using blocks. The document is therefore closed, the
            // earlier document reactivated and the source checked before the preference guard and
            // then the borrowed session are disposed.
            using (SwSession.BorrowForFixture(app, output, log))
            using (new SwPrefGuard(app, Path.Combine(Path.GetDirectoryName(SwPrefGuard.SnapshotPath),
                "solidworks-hole-fixture-pref-snapshot.txt"), new[] { (int)SwConst.swUserPreferenceToggle_e.swInputDimValOnCreate }, new int[0], log))
            try
            {
                // The dimension-entry prompt is switched off inside the guard, so adding the
                // temporary dimensions below does not wait for typed values.
                app.SetUserPreferenceToggle((int)SwConst.swUserPreferenceToggle_e.swInputDimValOnCreate, false);
                int errors = 0, warnings = 0;
                // The part is opened silently and read-only, so it cannot be saved in place; the
                // evidence is written with SaveAs to output instead.
                model = app.OpenDoc6(source, (int)SwConst.swDocumentTypes_e.swDocPART,
                    (int)(SwConst.swOpenDocOptions_e.swOpenDocOptions_Silent | SwConst.swOpenDocOptions_e.swOpenDocOptions_ReadOnly),
                    "", ref errors, ref warnings);
                // An AlreadyOpen warning means the returned document is not owned by this probe.
                // Clearing model first keeps the finally block from closing it.
                if ((warnings & (int)SwConst.swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
                {
                    model = null;
                    throw new SwExportFailure("precondition", "owned zero-coordinate part must not already be open");
                }
                if (model == null || errors != 0) throw new SwExportFailure("document_open", "owned zero-coordinate part could not be opened");
                // The errors variable is reused as ActivateDoc3's out parameter, and its value
                // after activation is not checked.
                app.ActivateDoc3(model.GetTitle(), false, (int)SwConst.swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
                dimensioning.doc = model;
                // Exactly one Hole Wizard feature, and exactly one location point on it.
                Sw.IFeature wizard = null;
                // The walk covers the top-level feature chain, where a type name of HoleWzd marks
                // a Hole Wizard feature. Finding a second one aborts at once, and finding none
                // aborts after the loop.
                for (var feature = model.FirstFeature() as Sw.IFeature; feature != null; feature = feature.GetNextFeature() as Sw.IFeature)
                {
                    if (feature.GetTypeName2() != "HoleWzd") continue;
                    if (wizard != null) throw new SwExportFailure("precondition", "owned zero-coordinate part needs exactly one native Wizard");
                    wizard = feature;
                }
                if (wizard == null) throw new SwExportFailure("precondition", "owned zero-coordinate part has no native Wizard");
                // AccessSelections must succeed before GetSketchPoints, and ReleaseSelectionAccess
                // is paired with it in a finally block; the definition object is then released as
                // COM. Single throws unless exactly one point comes back.
                var data = (Sw.IWizardHoleFeatureData2)wizard.GetDefinition();
                Sw.ISketchPoint point;
                try
                {
                    if (!data.AccessSelections(model, null)) throw new SwExportFailure("native_step", "Wizard selections unavailable");
                    try { point = (Sw.ISketchPoint)SwCom.Objs(data.GetSketchPoints()).Single(); }
                    finally { data.ReleaseSelectionAccess(); }
                }
                finally { Marshal.ReleaseComObject(data); }
                // The sketch owning the point is matched among the wizard's sub-features with
                // IsSame, where 1 means the same object. Exactly one sub-feature must match,
                // because it is the feature selected for editing below.
                Sw.ISketch sketch = point.GetSketch();
                Sw.IFeature sketchFeature = null;
                for (var child = wizard.GetFirstSubFeature() as Sw.IFeature; child != null; child = child.GetNextSubFeature() as Sw.IFeature)
                    if (child.GetSpecificFeature2() is Sw.ISketch candidate && app.IsSame(candidate, sketch) == 1)
                    {
                        if (sketchFeature != null) throw new SwExportFailure("precondition", "Wizard location sketch is ambiguous");
                        sketchFeature = child;
                    }
                if (sketchFeature == null) throw new SwExportFailure("precondition", "Wizard location point has no owned sketch");
                // The persistent reference lets the same point be looked up again after the
                // rebuild. It is also stored as Base64 in the result.
                byte[] pointReference = model.Extension.GetPersistReference3(point) as byte[];
                if (pointReference == null || pointReference.Length == 0)
                    throw new SwExportFailure("precondition", "Wizard location point has no persistent identity");
                result.Add("wizard", new JsonValue.String(wizard.Name));
                result.Add("location_sketch", new JsonValue.String(sketchFeature.Name));
                result.Add("point_persistent_reference", new JsonValue.String(Convert.ToBase64String(pointReference)));
                result.Add("before", OwnedZeroPointState(app, point));
                result.Add("before_at_sketch_zero", new JsonValue.Bool(IsPoint(point)));
                // result.json is written once here, so the state from before any sketch edit is on
                // disk even if the probe fails later.
                File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(result), new UTF8Encoding(false));
                // The two temporary dimensions are placed in the location sketch and both driven
                // to zero there.
                model.ClearSelection2(true);
                if (!sketchFeature.Select2(false, 0)) throw new SwExportFailure("native_step", "Wizard location sketch selection refused");
                model.EditSketch();
                var dimensions = new JsonValue.Array();
                result.Add("origin_dimensions", dimensions);
                try
                {
                    // The scope is passed by reference and reused for both axes, so any change the
                    // first call makes to it is seen by the second.
                    var authored = new AuthoredPointScope { point = point };
                    foreach (bool xAxis in new[] { true, false })
                    {
                        // The x dimension is added and driven before the y dimension. Each row is
                        // added to the array before its zero is set, so a refused dimension still
                        // leaves its row in the result.
                        Sw.IDimension dimension = dimensioning.AddOriginDimension(xAxis, ref authored);
                        var row = new JsonValue.Object();
                        dimensions.Add(row);
                        row.Add("axis", new JsonValue.String(xAxis ? "x" : "y"));
                        row.Add("full_name", new JsonValue.String(dimension.FullName));
                        row.Add("before_si", new JsonValue.Number(dimension.SystemValue, false, true));
                        // The value is set to 0 in this configuration only. Any non-zero status
                        // stops the probe after the status has been recorded.
                        int status = dimension.SetSystemValue3(0, (int)SwConst.swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null);
                        row.Add("set_zero_status", new JsonValue.Number(status, true, false));
                        if (status != 0) throw new SwExportFailure("native_step", "temporary coordinate dimension refused zero");
                    }
                }
                finally { ((Sw.ISketchManager)model.SketchManager).InsertSketch(true); }
                // ForceRebuild3(false) rebuilds every feature, not only the top-level ones. A
                // failed rebuild is recorded as false before the throw.
                bool rebuilt = model.ForceRebuild3(false);
                result.Add("rebuild", new JsonValue.Bool(rebuilt));
                if (!rebuilt) throw new SwExportFailure("native_step", "owned zero-coordinate rebuild failed");
                // The point is read again through its persistent identity after the rebuild.
                var replayed = model.Extension.GetObjectByPersistReference3(pointReference, out int state) as Sw.ISketchPoint;
                if (state != 0 || replayed == null) throw new SwExportFailure("native_step", "Wizard location point identity did not replay");
                result.Add("after", OwnedZeroPointState(app, replayed));
                bool atZero = IsPoint(replayed);
                result.Add("after_at_sketch_zero", new JsonValue.Bool(atZero));
                // Each dimension is found again by its recorded full name. If the name no longer
                // resolves, after_si is null rather than an error.
                foreach (JsonValue.Object row in dimensions.Items.Cast<JsonValue.Object>())
                {
                    var dimension = model.Parameter(row.Get("full_name").AsString()) as Sw.IDimension;
                    row.Add("after_si", dimension == null ? (JsonValue)new JsonValue.Null() : new JsonValue.Number(dimension.SystemValue, false, true));
                }
                result.Add("whats_wrong_count", new JsonValue.Number(model.Extension.GetWhatsWrongCount(), true, false));
                // The rebuilt model is saved as a copy and as a STEP file, then closed. model is
                // set to null so the finally block does not close it a second time, and inspection
                // reads the saved copy from disk.
                string saved = Path.Combine(output, "owned_zero_coordinate.sldprt");
                SaveAs(app, model, saved);
                SwReverseCapture.SaveStep(model, Path.Combine(output, "owned_zero_coordinate.step"), log);
                app.CloseDoc(model.GetTitle());
                model = null;
                JsonValue.Object inspection = new SwInspector(app, log).Inspect(saved);
                File.WriteAllText(Path.Combine(output, "inspection.json"), Json.Write(inspection), new UTF8Encoding(false));
                result.Add("saved_path", new JsonValue.String(saved));
                // completed reflects only whether the point ended at sketch zero; a refused zero,
                // a failed rebuild or a lost identity have already thrown.
                result.Add("completed", new JsonValue.Bool(atZero));
                return result;
            }
            finally
            {
                // The document is closed here only when the probe failed after the part was opened
                // as its own document.
                try { if (model != null) app.CloseDoc(model.GetTitle()); }
                finally
                {
                    if (beforeActiveTitle != null) { int activateErrors = 0; app.ActivateDoc3(beforeActiveTitle, false, (int)SwConst.swRebuildOnActivation_e.swDontRebuildActiveDoc, ref activateErrors); }
                    // The check runs on both success and failure, and result.json is rewritten
                    // with its outcome. A mismatch throw then takes the place of any exception
                    // already propagating.
                    bool unchanged = SwIntake.Sha256OfFile(source) == sourceSha && File.GetLastWriteTimeUtc(source).Ticks == sourceTicks;
                    result.Set("source_unchanged", new JsonValue.Bool(unchanged));
                    File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(result), new UTF8Encoding(false));
                    if (!unchanged) throw new SwExportFailure("source_mismatch", "owned zero-coordinate probe changed its part");
                }
            }
        }

        // The point in sketch space (metres) and in model space (millimetres).
        static JsonValue.Object OwnedZeroPointState(Sw.ISldWorks app, Sw.ISketchPoint point)
        {
            var state = new JsonValue.Object();
            var local = new JsonValue.Array();
            foreach (double value in new[] { point.X, point.Y, point.Z }) local.Add(new JsonValue.Number(value, false, true));
            state.Add("point_local_m", local);
            // The sketch-space point is mapped to model space by the inverse of
            // ModelToSketchTransform. The coordinates are in metres, so with an identity transform
            // a point at X 0.01 gives 10 mm in point_model_mm.
            var model = SwCom.Dbls(((Sw.IMathPoint)((Sw.IMathPoint)((Sw.IMathUtility)app.GetMathUtility()).CreatePoint(new[] { point.X, point.Y, point.Z }))
                .MultiplyTransform(((Sw.IMathTransform)point.GetSketch().ModelToSketchTransform).Inverse())).ArrayData);
            var modelMm = new JsonValue.Array();
            foreach (double value in model) modelMm.Add(new JsonValue.Number(value * 1000.0, false, true));
            state.Add("point_model_mm", modelMm);
            return state;
        }

        /// <summary>
        /// Opens an owned copy of a part built up to the plan's final step, which must be a sheet
        /// fold, and replays that fold natively: its sketch and fixed face are selected and the bend
        /// is inserted with the plan's angle, radius, position and K-factor. The result is kept as a
        /// STEP and a copy in the output; the owned copy on disk must stay unchanged.
        /// </summary>
        public static JsonValue.Object ReplayFinalSheetFold(string exe, string runDir, string ownedCopyPath, string planPath, string outputDir)
        {
            // Failures here are InvalidOperationException rather than SwExportFailure, and a new
            // session is started from exe in runDir instead of binding to a running instance.
            ownedCopyPath = Path.GetFullPath(ownedCopyPath);
            outputDir = Path.GetFullPath(outputDir);
            if (!File.Exists(ownedCopyPath)) throw new InvalidOperationException("owned prefix copy does not exist");
            if (Directory.Exists(outputDir) || File.Exists(outputDir)) throw new InvalidOperationException("sheet-fold replay output directory must be fresh");
            BuildPlan plan = PlanLoader.LoadDocument(File.ReadAllText(planPath));
            // Only the last step is considered, and an empty plan yields null and fails the same
            // way as a final step that is not a fold.
            PlanStep step = plan.Steps.LastOrDefault();
            if (step == null || !(step.Definition is SheetFoldDefinition fold))
                throw new InvalidOperationException("the plan's final step is not a sheet fold");
            Directory.CreateDirectory(outputDir);
            var session = new FoldSession
            {
                fold = fold, step = step, outputDir = outputDir,
                receipt = Path.Combine(outputDir, "receipt.json"), result = new JsonValue.Object(),
            };
            JsonValue.Object result = session.result;
            // Exactly one plan step must pass IsFoldSketch; that step's sketch definition is the
            // one confirmed against the part.
            PlanStep[] sketches = plan.Steps.Where(session.IsFoldSketch).ToArray();
            if (sketches.Length != 1) throw new InvalidOperationException("the final fold needs exactly one plan sketch");
            session.sketchStep = sketches[0];
            result.Add("schema", new JsonValue.String("solidworks_sheet_fold_replay.v1"));
            result.Add("owned_copy_path", new JsonValue.String(ownedCopyPath));
            result.Add("fold_step", new JsonValue.String(step.Name));
            result.Add("fold_sketch", new JsonValue.String(session.sketchStep.Name));
            // The copy is hashed before the session starts, and the finally block hashes it again
            // to detect any change on disk.
            string before = FlatFixtureHash(ownedCopyPath);
            result.Add("source_sha256_before", new JsonValue.String(before));
            session.SetPhase("before_start");
            try
            {
                string status;
                using (var sw = new SwSession(runDir, exe, session.Log))
                {
                    // The process started from exe, waited on with a limit of 300, supplies the
                    // pid recorded as owned_pid.
                    var first = sw.Start(300);
                    result.Add("owned_pid", new JsonValue.Number(first.Pid, true, false));
                    session.SetPhase("before_open");
                    var doc = OpenButtFixture(sw.Sw, ownedCopyPath);
                    try
                    {
                        // The prefix copy must not already contain a feature for the fold step,
                        // and it must contain exactly one feature for the fold sketch.
                        var features = SwCom.Objs(doc.FeatureManager.GetFeatures(false)).Cast<Sw.Feature>().ToArray();
                        // The prefix copy must not hold the fold yet, and must hold its sketch once.
                        if (features.Any(session.IsStepFeature)) throw new InvalidOperationException("owned prefix copy already holds the final fold");
                        Sw.Feature[] sketchFeatures = features.Where(session.IsSketchFeature).ToArray();
                        if (sketchFeatures.Length != 1) throw new InvalidOperationException("owned prefix copy needs exactly one fold sketch " + session.sketchStep.Name);
                        var measure = new SwMeasure(sw.Sw, session.Log);
                        result.Add("before_volume_mm3", new JsonValue.Number(measure.Measure(doc).VolumeMm3));
                        session.SetPhase("prefix_observed");
                        // The fold sketch is confirmed against the plan in its actual frame, and the
                        // fixed face is the one the plan's fixed-face probe matches, as in the build.
                        var builder = new SwSketchBuilder(new SwDocContext { Sw = sw.Sw, Doc = doc, Measure = measure, Exporter = new SwExporter(new SwExportOptions()), Log = session.Log });
                        var foldSketch = (Sw.ISketch)((Sw.IFeature)sketchFeatures[0]).GetSpecificFeature2();
                        // The plan sketch is compared with the actual sketch in the frame read
                        // from the part, and the comparison is recorded under fold_sketch_match.
                        result.Add("fold_sketch_match", ConfirmReplaySketch((SketchDefinition)session.sketchStep.Definition, foldSketch, builder.ReadSketchFrame(foldSketch)));
                        Sw.IFace2 fixedFace = builder.MatchPlanarFace(fold.FixedFace, "sheet fold fixed face");
                        double[] normal = SwCom.Dbls(fixedFace.Normal);
                        if (normal.Length != 3) throw new InvalidOperationException("fold fixed face normal is unavailable");
                        // The fold direction is the vector from the fixed point toward the target,
                        // compared with the fixed face's normal. That normal must have exactly
                        // three components.
                        bool flip = SheetMetalPolicy.FoldFlip(fold.Toward - fold.FixedPoint, new Vec3(normal[0], normal[1], normal[2]));
                        Sw.CustomBendAllowance allowance = null;
                        // A custom K-factor allowance is built only when the plan gives a
                        // K-factor; otherwise null is passed to the bend.
                        if (fold.KFactor.HasValue)
                        {
                            allowance = doc.FeatureManager.CreateCustomBendAllowance();
                            if (allowance == null) throw new InvalidOperationException("CreateCustomBendAllowance returned null");
                            allowance.Type = (int)SwConst.swBendAllowanceTypes_e.swBendAllowanceKFactor;
                            allowance.KFactor = fold.KFactor.Value;
                        }
                        doc.ClearSelection2(true);
                        // The sketch is selected first, replacing any selection, and the fixed
                        // face is then added to it; both selections must succeed.
                        if (!sketchFeatures[0].Select2(false, 0) || !((Sw.IEntity)fixedFace).Select4(true, null))
                            throw new InvalidOperationException("fold sketch/fixed face selection refused");
                        result.Add("flip", new JsonValue.Bool(flip));
                        result.Add("position", new JsonValue.String(fold.Position));
                        session.SetPhase("before_insert_bend");
                        var bend = new FoldBend { doc = doc, flip = flip, position = SheetMetalPolicy.BendPosition(fold.Position), allowance = allowance, session = session };
                        // A null result aborts the replay; otherwise the new feature is given the
                        // plan step's name.
                        Sw.Feature inserted = bend.InsertBend();
                        if (inserted == null) throw new InvalidOperationException("InsertSheetMetal3dBend returned null");
                        ((Sw.IFeature)inserted).Name = step.Name;
                        result.Add("inserted_type", new JsonValue.String(((Sw.IFeature)inserted).GetTypeName2()));
                        bool rebuilt = doc.ForceRebuild3(false);
                        result.Add("rebuild", new JsonValue.Bool(rebuilt));
                        int code = ((Sw.IFeature)inserted).GetErrorCode2(out bool warning);
                        // A failed rebuild takes precedence over a feature error code, and
                        // warnings are recorded without changing the status. For example, rebuilt
                        // true, code 0 and warning true give replay_complete.
                        status = !rebuilt ? "rebuild_failed" : code != 0 ? "feature_error" : "replay_complete";
                        result.Add("feature_error", new JsonValue.Number(code, true, false));
                        result.Add("feature_warning", new JsonValue.Bool(warning));
                        result.Add("after_volume_mm3", new JsonValue.Number(measure.Measure(doc).VolumeMm3));
                        session.SetPhase("fold_replayed");
                        // The STEP file and the part copy are saved whatever the status is. The
                        // document is closed in the inner finally block, and the session is
                        // disposed before the status is added.
                        SaveButtFixtureStep(doc, Path.Combine(outputDir, "replayed.step"));
                        SaveAs(sw.Sw, doc, Path.Combine(outputDir, "replayed.sldprt"));
                        session.SetPhase("replay_saved");
                    }
                    finally { sw.Sw.CloseDoc(doc.GetTitle()); }
                }
                result.Add("status", new JsonValue.String(status));
                session.SetPhase("owned_session_disposed");
                return result;
            }
            catch (Exception error)
            {
                // Set rather than Add is used because status may already be present; the full
                // exception text is recorded and the exception is rethrown after the finally block
                // runs.
                result.Set("status", new JsonValue.String("failed"));
                result.Set("error", new JsonValue.String(error.ToString()));
                throw;
            }
            finally
            {
                // A changed hash forces status to failed, even after replay_complete. The receipt
                // is written in every case, and the closing throw takes the place of any exception
                // already rethrown.
                var after = FlatFixtureHash(ownedCopyPath);
                result.Set("source_sha256_after", new JsonValue.String(after));
                result.Set("source_file_unchanged", new JsonValue.Bool(before == after));
                if (before != after)
                {
                    result.Set("status", new JsonValue.String("failed"));
                    result.Set("error", new JsonValue.String("owned prefix copy changed on disk"));
                }
                File.WriteAllText(session.receipt, Json.Write(result));
                if (before != after) throw new InvalidOperationException("owned prefix copy changed on disk");
            }
        }
    }
}
