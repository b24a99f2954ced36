/*
 * Drives a SolidWorks instance that is already running, chosen by process id. Each entry point
 * binds to that instance and stops if the bound process id differs. ProbeWizardPositions opens a
 * source part read-only and adds a through-all Hole Wizard feature at a fixed point on an
 * upward-facing plane. It then adds two more locations to the hole's sketch, checks the volume
 * loss against three bores, saves the part, inspects it and writes JSON.
 * CaptureHolesInExistingInstance and ExportHolesInExistingInstance borrow a session, turn off the
 * dimension-entry preference under a preference guard, and hand the work to the capture or
 * exporter code. CloseHoleFixtureCopies closes open documents whose names match the hole_probe_
 * pattern the export generates.
 */
using System;
using System.Diagnostics;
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
        /// Passed to CreateDefinition; the result is cast to the Hole Wizard feature data type.
        /// </summary>
        private const int HoleWizardFeatureId = 25;
        /// <summary>
        /// Fastener type passed to InitializeHole together with the "M6" size.
        /// </summary>
        private const int ProbeFastenerType = 40;
        /// <summary>
        /// The created hole's Type must equal this, or the probe fails.
        /// </summary>
        private const int ProbeExpectedHoleType = 25;

        /// <summary>
        /// Returns the before and after volumes, the expected removed volume and the saved path. It
        /// also writes probe.log, inspection.json and result.json into the output directory.
        /// </summary>
        public static JsonValue.Object ProbeWizardPositions(int pid, string source, string output)
        {
            source = Path.GetFullPath(source);
            output = Path.GetFullPath(output);
            // The output path must not exist at all, so every artifact in it comes from this run.
            if (!File.Exists(source) || Directory.Exists(output) || File.Exists(output))
            {
                throw new SwExportFailure("precondition", "Wizard probe needs a source and fresh output directory");
            }
            Directory.CreateDirectory(output);
            // Appends to probe.log, so the output directory must be created before anything logs.
            Action<string> log = message => File.AppendAllText(Path.Combine(output, "probe.log"), message + Environment.NewLine);
            // The process id check catches a binding that resolved to a different SolidWorks
            // process.
            Sw.ISldWorks app = SwRot.BindByPid(pid, 5000, log);
            if (app == null || app.GetProcessID() != pid) throw new SwExportFailure("solidworks_bind", "selected instance unavailable");
            // Captured so the finally block can reactivate whatever the user had in front.
            string beforeActiveTitle = (app.ActiveDoc as Sw.IModelDoc2)?.GetTitle();
            Sw.IModelDoc2 model = null;
            try
            {
                int errors = 0;
                int warnings = 0;
                // The finally block closes the model, so a document the user already had open must
                // never be adopted here.
                if (app.GetOpenDocumentByName(source) != null)
                    throw new SwExportFailure("precondition", "probe source must not already be open");
                model = app.OpenDoc6(source, (int)SwConst.swDocumentTypes_e.swDocPART,
                    (int)(SwConst.swOpenDocOptions_e.swOpenDocOptions_Silent | SwConst.swOpenDocOptions_e.swOpenDocOptions_ReadOnly),
                    "", ref errors, ref warnings);
                if ((warnings & (int)SwConst.swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
                {
                    // Cleared before throwing so the finally block does not close the user's
                    // already-open copy.
                    model = null;
                    throw new SwExportFailure("precondition", "probe source must not already be open");
                }
                if (model == null) throw new SwExportFailure("precondition", "probe source could not be opened");
                var measure = new SwMeasure(app, log);
                // Baseline volume in mm³, taken before any hole exists.
                double before = measure.Measure(model).VolumeMm3;
                Sw.SelectData entry = ((Sw.ISelectionMgr)model.SelectionManager).CreateSelectData();
                // SolidWorks API coordinates are in metres, so this entry point is (15, 27.5, 15)
                // mm.
                entry.Mark = 0; entry.X = .015; entry.Y = .0275; entry.Z = .015;
                Sw.IFace2 face = null;
                Sw.Feature createdHole;
                Sw.ISketch createdSketch;
                Sw.Feature createdSketchFeature;
                double bore;
                // Looks for a planar face with a +Z normal whose closest point to the entry point
                // is that point itself, within 1e-9 m. That test shows the point lies on the face.
                // A second matching face makes the entry ambiguous and stops the probe.
                foreach (object itemBody in measure.SolidBodies(model))
                    foreach (Sw.IFace2 candidate in SwCom.Objs(((Sw.IBody2)itemBody).GetFaces()))
                        if ((candidate.GetSurface() as Sw.ISurface).IsPlane())
                        {
                            double[] normal = SwCom.Dbls(candidate.Normal);
                            double[] point = SwCom.Dbls(candidate.GetClosestPointOn(.015, .0275, .015));
                            if (normal.Length == 3 && normal[2] > .999999 && point.Length >= 3 &&
                                Math.Abs(point[0] - .015) < 1e-9 && Math.Abs(point[1] - .0275) < 1e-9 && Math.Abs(point[2] - .015) < 1e-9)
                            {
                                if (face != null) throw new SwExportFailure("precondition", "ambiguous probe entry");
                                face = candidate;
                            }
                        }
                // Clearing first leaves the chosen face as the only selection, which CreateFeature
                // uses as the placement face.
                model.ClearSelection2(true);
                if (face == null || !((Sw.IEntity)face).Select4(false, entry))
                    throw new SwExportFailure("precondition", "probe entry face unavailable");
                Sw.WizardHoleFeatureData2 data = (Sw.WizardHoleFeatureData2)((Sw.IFeatureManager)model.FeatureManager).CreateDefinition(HoleWizardFeatureId);
                // The definition is released whether or not CreateFeature throws.
                try
                {
                    ((Sw.IWizardHoleFeatureData2)data).InitializeHole((int)SwConst.swWzdGeneralHoleTypes_e.swWzdHole,
                        (int)SwConst.swWzdHoleStandards_e.swStandardAnsiMetric, ProbeFastenerType,
                        "M6", (int)SwConst.swEndConditions_e.swEndCondThroughAll);
                    createdHole = ((Sw.IFeatureManager)model.FeatureManager).CreateFeature(data);
                }
                finally { Marshal.ReleaseComObject(data); }
                if (createdHole == null) throw new SwExportFailure("native_step", "probe Wizard creation returned null");
                ((Sw.IFeature)createdHole).Name = "native_three_position_wizard";
                Sw.IWizardHoleFeatureData2 createdData = (Sw.IWizardHoleFeatureData2)((Sw.IFeature)createdHole).GetDefinition();
                try
                {
                    // GetSketchPoints needs selection access, which is released before any further
                    // checks. Single() throws unless the wizard made exactly one location point at
                    // this stage.
                    if (!createdData.AccessSelections(model, null)) throw new SwExportFailure("native_step", "Wizard selections unavailable");
                    try { createdSketch = ((Sw.ISketchPoint)SwCom.Objs(createdData.GetSketchPoints()).Single()).GetSketch(); }
                    finally { createdData.ReleaseSelectionAccess(); }
                    if (createdData.Type != ProbeExpectedHoleType)
                        throw new SwExportFailure("native_step", "probe did not create the expected through-hole type");
                    // The diameter is in metres. It must be finite and positive because the
                    // expected removed volume is computed from it.
                    bore = createdData.ThruHoleDiameter;
                    if (double.IsNaN(bore) || double.IsInfinity(bore) || bore <= 0)
                        throw new SwExportFailure("native_step", "Wizard bore diameter unavailable");
                }
                finally { Marshal.ReleaseComObject(createdData); }
                createdSketchFeature = null;
                // COM identity is compared through IUnknown pointers because two managed
                // references can wrap the same sketch. Each GetIUnknownForObject adds a reference,
                // so each is paired with a Release.
                IntPtr sketchIdentity = Marshal.GetIUnknownForObject(createdSketch);
                try
                {
                    for (Sw.Feature child = (Sw.Feature)((Sw.IFeature)createdHole).GetFirstSubFeature();
                        child != null; child = (Sw.Feature)((Sw.IFeature)child).GetNextSubFeature())
                    {
                        // Sub-features that are not sketches are skipped. If none matches,
                        // createdSketchFeature stays null and the check below fails.
                        if (!(((Sw.IFeature)child).GetSpecificFeature2() is Sw.ISketch childSketch)) continue;
                        IntPtr childIdentity = Marshal.GetIUnknownForObject(childSketch);
                        try { if (sketchIdentity == childIdentity) createdSketchFeature = child; }
                        finally { Marshal.Release(childIdentity); }
                    }
                }
                finally { Marshal.Release(sketchIdentity); }
                model.ClearSelection2(true);
                // Selecting the location sketch feature is what lets EditSketch open that sketch
                // and not some other one.
                if (createdSketchFeature == null || !((Sw.IFeature)createdSketchFeature).Select2(false, 0))
                    throw new SwExportFailure("native_step", "Wizard location sketch identity unavailable");
                model.EditSketch();
                try
                {
                    Sw.IMathUtility math = (Sw.IMathUtility)app.GetMathUtility();
                    // Adds points at x = 40 and 65 mm with the entry's y and z, giving three
                    // positions 25 mm apart, starting at 15 mm.
                    foreach (double positionX in new[] { .040, .065 })
                    {
                        // Model coordinates go through ModelToSketchTransform because
                        // SketchManager.CreatePoint takes sketch-space coordinates.
                        double[] local = SwCom.Dbls(((Sw.IMathPoint)((Sw.IMathPoint)math.CreatePoint(new[] { positionX, .0275, .015 }))
                            .MultiplyTransform(createdSketch.ModelToSketchTransform)).ArrayData);
                        if (((Sw.ISketchManager)model.SketchManager).CreatePoint(local[0], local[1], local[2]) == null)
                            throw new SwExportFailure("native_step", "Wizard location point creation failed");
                    }
                }
                finally { ((Sw.ISketchManager)model.SketchManager).InsertSketch(true); }
                if (!model.ForceRebuild3(false)) throw new SwExportFailure("native_step", "multi-position Wizard rebuild failed");
                double after = measure.Measure(model).VolumeMm3;
                // Three cylinders of the bore diameter, converted to mm, each 15 mm long. For
                // example, a bore of 0.006 m gives radius 3 mm, area 28.274 mm², times 15 gives
                // 424.1 mm³, times 3 gives 1272.3 mm³.
                double expected = 3 * Math.PI * Math.Pow(bore * 1000 / 2, 2) * 15;
                // The measured loss must match the expected value within 0.001 mm³.
                if (Math.Abs(before - after - expected) > .001)
                    throw new SwExportFailure("verify_failed", "multi-position Wizard removed unexpected material");
                string saved = Path.Combine(output, "native_wizard_positions.sldprt");
                SaveAs(app, model, saved);
                // The saved copy is closed, and the check that it closed runs before model is
                // cleared. The inspector then works on what is on disk.
                app.CloseDoc(model.GetTitle());
                if (app.GetOpenDocumentByName(saved) != null) throw new SwExportFailure("save_failed", "probe document did not close before reopen");
                model = null;
                JsonValue.Object inspection = new SwInspector(app, log).Inspect(saved, null);
                File.WriteAllText(Path.Combine(output, "inspection.json"), Json.Write(inspection), new UTF8Encoding(false));
                var result = new JsonValue.Object();
                result.Add("before_volume_mm3", new JsonValue.Number(before));
                result.Add("after_volume_mm3", new JsonValue.Number(after));
                result.Add("expected_removed_volume_mm3", new JsonValue.Number(expected));
                result.Add("saved_path", new JsonValue.String(saved));
                File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(result), new UTF8Encoding(false));
                return result;
            }
            finally
            {
                // Closes the probe document only if it is still owned. The previous active
                // document is reactivated even if that close throws.
                try { if (model != null) app.CloseDoc(model.GetTitle()); }
                finally { if (beforeActiveTitle != null) { int activateErrors = 0; app.ActivateDoc3(beforeActiveTitle, false, 1, ref activateErrors); } }
            }
        }

        /// <summary>
        /// Returns the capture result. Its files go under output\capture, and the log goes in
        /// executor.log.
        /// </summary>
        public static JsonValue.Object CaptureHolesInExistingInstance(int pid, string source, string output,
            bool probeNativeDimensions = true)
        {
            output = Path.GetFullPath(output);
            if (Directory.Exists(output) || File.Exists(output))
                throw new SwExportFailure("precondition", "existing-instance capture needs a fresh output directory");
            // Binding happens before the directory is created, with a no-op log, so a failed bind
            // leaves no output directory behind.
            Sw.ISldWorks app = SwRot.BindByPid(pid, 5000, _ => { });
            if (app == null || app.GetProcessID() != pid)
                throw new SwExportFailure("solidworks_bind", "selected instance unavailable");
            Directory.CreateDirectory(output);
            Action<string> log = message => File.AppendAllText(Path.Combine(output, "executor.log"), message + Environment.NewLine);
            // The guard snapshots the toggle and restores it on dispose. The using blocks dispose
            // the guard before the session.
            using (var session = SwSession.BorrowForFixture(app, output, log))
            using (new SwPrefGuard(app, Path.Combine(Path.GetDirectoryName(SwPrefGuard.SnapshotPath),
                "solidworks-hole-fixture-pref-snapshot.txt"), new[] { (int)SwConst.swUserPreferenceToggle_e
                .swInputDimValOnCreate }, new int[0], log))
            {
                app.SetUserPreferenceToggle((int)SwConst.swUserPreferenceToggle_e.swInputDimValOnCreate, false);
                return SwReverseCapture.CaptureHolesInBorrowedFixture(session, source,
                    Path.Combine(output, "capture"), log, probeNativeDimensions);
            }
        }

        /// <summary>
        /// Returns the full paths it actually closed. Paths that are valid but not open are skipped
        /// and not listed.
        /// </summary>
        public static JsonValue.Object CloseHoleFixtureCopies(int pid, string[] paths)
        {
            Sw.ISldWorks application = SwRot.BindByPid(pid, 5000, _ => { });
            if (application == null || application.GetProcessID() != pid)
                throw new SwExportFailure("solidworks_bind", "selected instance unavailable");
            var closed = new JsonValue.Array();
            foreach (string path in paths)
            {
                string full = Path.GetFullPath(path);
                string name = Path.GetFileNameWithoutExtension(full);
                // 11 is the length of "hole_probe_". The rest must be a 32-digit GUID in "N"
                // format. One bad path throws for the whole call, and copies closed earlier in the
                // loop stay closed.
                if (!name.StartsWith("hole_probe_", StringComparison.Ordinal) ||
                    !Guid.TryParseExact(name.Substring(11), "N", out _) || !File.Exists(full))
                    throw new SwExportFailure("precondition", "cleanup accepts only explicitly named generated hole-probe copies");
                Sw.IModelDoc2 document = application.GetOpenDocumentByName(full) as Sw.IModelDoc2;
                if (document == null) continue;
                // Case-insensitive, because the open document must resolve to exactly the
                // requested copy before it is closed.
                if (!string.Equals(Path.GetFullPath(document.GetPathName()), full, StringComparison.OrdinalIgnoreCase))
                    throw new SwExportFailure("precondition", "cleanup document path differs from the fixture copy");
                application.CloseDoc(document.GetTitle());
                // The document counts as closed only if a fresh lookup by name no longer finds it.
                if (application.GetOpenDocumentByName(full) != null)
                    throw new SwExportFailure("save_failed", "fixture copy did not close");
                closed.Add(new JsonValue.String(full));
            }
            var result = new JsonValue.Object();
            result.Add("closed_fixture_copies", closed);
            return result;
        }

        // Debug-owner only: creates one generated Part in an explicitly selected already-running
        // compatible instance and writes it through the same trusted disposable-save verifier.
        public static JsonValue.Object ExportHolesInExistingInstance(int pid, string bundle, string output,
            bool captureInspection = true)
        {
            // Returns the export report JSON. It also writes report.json, executor.log, and
            // inspection.json when inspection runs.
            bundle = Path.GetFullPath(bundle);
            output = Path.GetFullPath(output);
            if (Directory.Exists(output) || File.Exists(output))
                throw new SwExportFailure("precondition", "existing-instance fixture needs a fresh output directory");
            BuildPlan plan = PlanLoader.LoadDocument(File.ReadAllText(Path.Combine(bundle, "plan.json")));
            // Plans for anything other than a new part, or plans with an existing_document step,
            // are refused before any directory is created.
            if (plan.Document.Kind != "part" || Array.Exists(plan.Steps, step => step.Op == "existing_document"))
                throw new SwExportFailure("precondition", "existing-instance fixture accepts only a new part plan");
            Directory.CreateDirectory(output);
            // Each entry is timestamped in UTC, and the raw message is also echoed to standard
            // error.
            Action<string> log = message => { File.AppendAllText(Path.Combine(output, "executor.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine); Console.Error.WriteLine(message); };
            Sw.ISldWorks application = SwRot.BindByPid(pid, 5000, log);
            if (application == null || application.GetProcessID() != pid)
                throw new SwExportFailure("solidworks_bind", "the explicitly selected existing instance is unavailable");
            string beforeActiveTitle = (application.ActiveDoc as Sw.IModelDoc2)?.GetTitle();
            var session = SwSession.BorrowForFixture(application, output, log);
            SwExporter exporter = null;
            SwPrefGuard prefGuard = null;
            // The caller's CommandInProgress value is saved so the finally block can put it back.
            bool inProgress = application.CommandInProgress;
            try
            {
                application.CommandInProgress = true;
                string prefs = Path.Combine(Path.GetDirectoryName(SwPrefGuard.SnapshotPath),
                    "solidworks-hole-fixture-pref-snapshot.txt");
                prefGuard = new SwPrefGuard(application, prefs,
                    new[] { (int)SwConst.swUserPreferenceToggle_e.swInputDimValOnCreate }, new int[0], log);
                // Suppress SolidWorks' blocking Edit Dimension dialogs while the generated fixture
                // is built; the preference guard restores the previous setting afterwards.
                application.SetUserPreferenceToggle(
                    (int)SwConst.swUserPreferenceToggle_e.swInputDimValOnCreate, false);
                // Reading the toggle back confirms the setting actually took effect before any
                // geometry is built.
                if (application.GetUserPreferenceToggle((int)SwConst.swUserPreferenceToggle_e.swInputDimValOnCreate))
                    throw new SwExportFailure("solidworks_preferences", "could not suppress fixture dimension-entry prompts");
                // This random name matches the pattern that CloseHoleFixtureCopies accepts.
                string saveAs = Path.Combine(output, "hole_probe_" + Guid.NewGuid().ToString("N") + ".sldprt");
                log("owned fixture document=" + Path.GetFileNameWithoutExtension(saveAs));
                exporter = new SwExporter(new SwExportOptions { BundleDir = bundle, SavePath = saveAs, RunDir = output, Log = log }, session);
                ExportReport report = exporter.Run(plan);
                File.WriteAllText(Path.Combine(output, "report.json"), Json.Write(report.ToJson()), new UTF8Encoding(false));
                log("fixture post-export inspection requested=" + captureInspection.ToString());
                // Inspection runs only after an export with no error kind, and only when
                // captureInspection is set.
                if (report.ErrorKind == null && captureInspection)
                {
                    JsonValue.Object inspection = new SwInspector(application, log).Inspect(saveAs);
                    File.WriteAllText(Path.Combine(output, "inspection.json"), Json.Write(inspection), new UTF8Encoding(false));
                }
                return report.ToJson();
            }
            finally
            {
                // The nested finally blocks make each cleanup step run even if an earlier one
                // throws. In order, they close a failed working document, restore preferences,
                // restore CommandInProgress, dispose the session and reactivate the previous
                // document.
                try { if (exporter != null) exporter.CloseFailedWorkingDocument(); }
                finally
                {
                    try { if (prefGuard != null) prefGuard.Dispose(); }
                    finally
                    {
                        application.CommandInProgress = inProgress;
                        session.Dispose();
                        if (beforeActiveTitle != null)
                        {
                            int activateErrors = 0;
                            application.ActivateDoc3(beforeActiveTitle, false, 1, ref activateErrors);
                        }
                    }
                }
            }
        }
    }
}
