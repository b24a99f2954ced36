/*
 * Turns a drawing plan from a verified bundle into one SolidWorks drawing. The drawing is staged
 * in the run directory, saved, closed, reopened from disk, checked against what the build
 * recorded, and then published with its SHA-256 hash. Run calls RunCore, which loads the model
 * plan. It then either opens the user's linked model read-only and gates it on measured geometry,
 * or exports the drawing's own model first. Next it builds each sheet in order: furniture, native
 * model and section views, graphics views, then annotations. Any native view or annotation
 * SolidWorks refuses is deleted or hidden, its planned graphics are drawn in its place, and the
 * outcome is recorded in the report. The session, open model, drawing handles, edge cache,
 * component maps and report are instance state that these steps fill in turn, and Run does not
 * reset them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Exports a verified drawing bundle into one native drawing document and
    /// verifies it by reopening the saved file. Every mark is recorded with
    /// the bundle item that produced it, and an annotation or view the API
    /// refuses becomes graphics rather than a failed drawing. The drawing
    /// fails only when the drawing itself cannot be produced or its reopen
    /// does not reproduce the plan.
    /// </summary>
    public sealed class SwDrawingExporter
    {
        /// <summary>
        /// Read-back tolerance for a dimension's measured value against the plan. It is in
        /// millimetres for linear kinds and in degrees for angular_dimension, and it is used both
        /// while building and in the reopen census.
        /// </summary>
        private const double ValueToleranceMm = 0.001;
        private const double ValueToleranceDeg = 0.001;

        // How close a probe must be to a model edge to match it.
        private const double ProbeToleranceMm = 0.001;

        // How close a printed vertex must be to its paper point.
        private const double VertexToleranceMm = 0.02;

        // The cached model geometry of the model opened for views, in model
        // metres, lengths in millimetres. Collected once per opened model.
        private List<MatchCandidate> _edgeCandidates;
        /// <summary>
        /// Runs in step with _edgeCandidates: the edge at position i is the one whose candidate
        /// carries Index i, so a matched candidate index leads straight back to its IEdge.
        /// OpenPartForViews sets both lists to null whenever it opens a model.
        /// </summary>
        private List<IEdge> _edges;

        /// <summary>
        /// Allowed distance between a table's planned anchor and the position SolidWorks reports
        /// after SetPosition2, in sheet millimetres.
        /// </summary>
        private const double TableToleranceMm = 0.02;

        // The fillet mark written into a weld side's symbol slot.
        private const string AnsiFillet = "<AWLD-FILL>";

        // In sheet millimetres.
        private const double CenterMarkToleranceMm = 0.05;

        /// <summary>
        /// Preferred drawing template. When this file is absent, NewDrawing uses the template path
        /// held in a SolidWorks user preference string instead, and fails if neither file exists.
        /// </summary>
        private const string DrawingTemplate = @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2026\templates\Drawing.drwdot";

        /// <summary>
        /// Each named model view is this prefix plus the plan's view id.
        /// CreateDrawViewFromModelView3 later looks the view up by that same name, so the naming in
        /// OpenPartForViews and the lookup in BuildModelView and BuildSectionView must agree.
        /// </summary>
        private const string NamedViewPrefix = "cadx_";
        /// <summary>
        /// Appended to a section view's id to name the model view that its hidden parent drawing
        /// view is created from.
        /// </summary>
        private const string SectionParentSuffix = "__parent";

        /// <summary>
        /// Value written to IAnnotation.Visible to hide an annotation. The reopen census treats any
        /// annotation holding this value as not visible, and the removal sweep skips it.
        /// </summary>
        private const int AnnotationHidden = 3;
        /// <summary>
        /// Annotation type that both the foreign-annotation sweep and the reopen census leave
        /// alone, whoever created it.
        /// </summary>
        private const int KeptAnnotationType = 15;

        private readonly SwDrawingOptions _options;
        private SwSession _session;
        private ISldWorks _sw;
        private MathUtility _math;
        /// <summary>
        /// Created fresh in Run. Every step writes its outcomes, names and notes here, and the
        /// reopen census reads those records back to decide what the export owns.
        /// </summary>
        private DrawingReport _report;
        /// <summary>
        /// Model document currently open for naming views and matching anchors. OpenPartForViews
        /// swaps it when a view needs another component, and RunCore sets it to null once the
        /// drawing closes before the reopen.
        /// </summary>
        private IModelDoc2 _part;
        private string _partPath;
        private DrawingPlan _plan;
        /// <summary>
        /// The drawing being built. It is null after the close that precedes the reopen, and
        /// ReopenPass works on its own reopened document instead.
        /// </summary>
        private IModelDoc2 _drawing;
        private IDrawingDoc _dd;
        /// <summary>
        /// Set only by LoadLink, which runs when a linked model path is given. The Linked property
        /// tests it, and that switches the export between exporting its own model and opening the
        /// user's file read-only.
        /// </summary>
        private DrawingLink _link;
        /// <summary>
        /// Component key ("" for the root model) whose document _part currently holds.
        /// EnsurePartViews compares against it to avoid reopening the same model for every view.
        /// </summary>
        private string _activeModelComponent;
        /// <summary>
        /// How far a view's model origin may sit from the plan's origin on the sheet, in
        /// millimetres. It applies when placing, after cropping, and on reopen.
        /// </summary>
        private const double OriginToleranceMm = 0.001;
        /// <summary>
        /// Number of section labels handed out so far. SectionLabel turns it into a letter label
        /// and advances it, even for a section that is later refused.
        /// </summary>
        private int _sectionLabels;
        /// <summary>
        /// Tolerance in sheet metres for crop-corner read-back. It is also the tolerance for the
        /// scale element read from a view transform against the planned scale.
        /// </summary>
        private const double CropToleranceM = 1e-09;
        /// <summary>
        /// Margin in sheet millimetres that pushes each crop corner outward. CropCorner divides it
        /// by the view scale in model terms, so after scaling it amounts to 0.01 mm on the sheet at
        /// any scale.
        /// </summary>
        private const double CropMarginMm = 0.01;

        /// <summary>
        /// Resolved configuration per component key ("" for the root). It is filled only on the
        /// linked path, and a null value means no configuration is enforced for that component.
        /// </summary>
        private readonly Dictionary<string, string> _modelConfigurations = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Captured state of every linked file that was read, root first.
        /// CheckLinkedSourcesUnchanged compares it again before publishing, and
        /// RecordLinkedSourcesAfterExit compares it once more after the session ends.
        /// </summary>
        private readonly List<SourceFileState> _linkedSources = new List<SourceFileState>();
        /// <summary>
        /// Absolute model file path per component key, filled by ExportDrawingModels or by the link
        /// resolution. A lookup for an unregistered component throws KeyNotFoundException, and a
        /// second Add for the same key throws too.
        /// </summary>
        private readonly Dictionary<string, string> _modelPaths = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// "part" or "assembly" per component key. ModelDocumentType uses it to choose the document
        /// type passed to OpenDoc6.
        /// </summary>
        private readonly Dictionary<string, string> _modelKinds = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Tolerances GateGeometry uses to compare a linked model's measured volume, lengths and
        /// angles with the plan's expected state.
        /// </summary>
        private static readonly PlanTolerances LinkTolerances = new PlanTolerances
        {
            VolumeRelative = 0.001,
            LinearAbsoluteMm = 0.01,
            LinearRelative = 0.0001,
            AngularAbsoluteDeg = 0.001,
        };

        public SwDrawingExporter(SwDrawingOptions options)
        {
            // Options are kept as given. Log is called directly throughout, so the options must
            // carry a Log delegate, while Progress is optional.
            _options = options;
        }

        private Action<string> Log => _options.Log;

        private bool Linked => _link != null;

        /// <summary>
        /// Failures thrown from RunCore are classified into the report's ErrorKind and ErrorDetail
        /// rather than rethrown. The SolidWorks session is torn down in the finally block, and for
        /// a linked drawing the source files are checked once more after teardown, so a change made
        /// while SolidWorks held them still shows in the report.
        /// </summary>
        public DrawingReport Run(DrawingPlan plan)
        {
            Stopwatch clock = Stopwatch.StartNew();
            _report = new DrawingReport
            {
                PlanId = plan.PlanId,
                ModelPlanId = plan.Source.ModelPlanId,
                ExecutorVersion = typeof(SwDrawingExporter).Assembly.GetName().Version.ToString(),
            };
            try
            {
                Notify("start", "drawing plan " + plan.PlanId + " with " + plan.Sheets.Length + " sheet(s)");
                RunCore(plan);
                Notify("done", "drawing export finished");
            }
            catch (SwExportFailure failure)
            {
                // An SwExportFailure already names its kind. Both catch branches hand the
                // exception to SwWatchdog.Classify, which writes the two error fields on the
                // report.
                SwWatchdog.Classify(failure, out _report.ErrorKind, out _report.ErrorDetail);
                Notify("failed", _report.ErrorKind + ": " + _report.ErrorDetail);
            }
            catch (Exception e)
            {
                SwWatchdog.Classify(e, out _report.ErrorKind, out _report.ErrorDetail);
                Notify("failed", e.Message);
            }
            finally
            {
                // _session is still null when the failure came before any session started, for
                // example an invalid bundle or a drawing name that is not a plain file name.
                if (_session != null)
                {
                    _session.Teardown();
                }
            }
            // Runs after teardown, so SwWatchdog may revise the error fields once the session is
            // gone.
            SwWatchdog.AttributeRecordedFailure(ref _report.ErrorKind, ref _report.ErrorDetail);
            // _report.Link is set only once OpenLinkedModels has read the root file. A failure
            // before that leaves it null, and the after-exit recheck is skipped.
            if (Linked && _report.Link != null)
            {
                RecordLinkedSourcesAfterExit();
            }
            clock.Stop();
            _report.TotalMs = clock.Elapsed.TotalMilliseconds;
            return _report;
        }

        private void Notify(string phase, string message)
        {
            // Progress is optional. Every phase also goes to the log as "phase: message".
            if (_options.Progress != null)
            {
                _options.Progress(ExportProgress.Of(phase, message));
            }
            Log(phase + ": " + message);
        }

        /// <summary>
        /// The order here matters. The bundle and name are validated before any SolidWorks work.
        /// The destination is checked before models open. Models must be open before views are
        /// named. The drawing is saved and closed, then reopened from file before anything is
        /// published.
        /// </summary>
        private void RunCore(DrawingPlan plan)
        {
            // Relative save and run directories are resolved here. Both directories are created,
            // so a fresh run directory needs no setup.
            string saveDir = Path.GetFullPath(_options.SaveDir);
            Directory.CreateDirectory(saveDir);
            Directory.CreateDirectory(_options.RunDir);
            // plan.ModelPath is relative to the bundle. The plan.json in that folder is the model
            // plan the drawing was made from, and its absence makes the bundle invalid.
            string modelDir = Path.Combine(_options.BundleDir, plan.ModelPath);
            string modelPlanPath = Path.Combine(modelDir, "plan.json");
            if (!File.Exists(modelPlanPath))
            {
                throw new SwExportFailure("bundle_invalid", "the drawing bundle has no model/plan.json");
            }
            BuildPlan modelPlan = PlanLoader.LoadDocument(File.ReadAllText(modelPlanPath));
            try
            {
                // Both the drawing-to-model bindings and the drawing linework are validated before
                // SolidWorks is touched. A PlanSchemaError from either becomes a bundle_invalid
                // failure with the schema's own message.
                DrawingModelBindings.Validate(plan, modelPlan);
                PlanLoader.LoadDrawingLinework(plan, _options.BundleDir);
            }
            catch (PlanSchemaError e)
            {
                throw new SwExportFailure("bundle_invalid", ((Exception)e).Message);
            }
            // Set before LoadLink, because ResolveLinkedComponents reads _plan.ModelPath to find
            // each component's plan. EnsurePartViews and BuildWeld read it later too.
            _plan = plan;
            if (_options.DrawingName != null && !DrawingSaveTarget.IsDrawingName(_options.DrawingName))
            {
                throw new SwExportFailure("precondition", "the drawing name is not a plain file name: " + _options.DrawingName);
            }
            if (_options.LinkedModelPath != null)
            {
                LoadLink(plan, modelPlan);
            }
            // DrawingSaveTarget builds the file name from the requested name, the linked model
            // path (only when linked) and the plan name. The path sits in the resolved save
            // directory.
            string destination = Path.Combine(saveDir, DrawingSaveTarget.FileName(
                _options.DrawingName, Linked ? _options.LinkedModelPath : null, plan.Name));
            // A linked drawing never overwrites an existing file. This check runs before any model
            // opens, and it runs again just before publishing.
            if (Linked && File.Exists(destination))
            {
                throw new SwExportFailure("publish_target_exists", "a drawing already exists at " + destination);
            }
            if (Linked)
            {
                // The linked path opens the user's files and starts the session itself. The
                // unlinked path exports the model first and starts or reuses a session there.
                // Either way _modelPaths holds the root under "" afterwards.
                OpenLinkedModels(modelPlan);
            }
            else
            {
                ExportDrawingModels(plan, modelPlan, modelDir, saveDir);
            }
            // Sets SolidWorks' working directory to the folder holding the drawing's models.
            // ReopenAndVerify sets it again before the reopen, whose session may be a new one.
            PinModelDirectory();
            // Opens the root model and names its model views. Views of other components reopen
            // their own document later through EnsurePartViews.
            OpenPartForViews(plan, "");

            // Each run stages into a fresh GUID-named folder under RunDir, so a failed export
            // leaves the destination untouched. The staged file already carries the destination's
            // file name.
            string stageDir = Path.Combine(_options.RunDir, "drawing-stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stageDir);
            string stagePath = Path.Combine(stageDir, Path.GetFileName(destination));
            NewDrawing(plan, stagePath);
            for (int i = 0; i < plan.Sheets.Length; i++)
            {
                Notify("sheet", "sheet " + plan.Sheets[i].Id);
                BuildSheet(plan, plan.Sheets[i], i);
            }
            // One rebuild after all sheets are built. It comes before the sweep, so the sweep sees
            // the drawing in its rebuilt state.
            SwCom.Call<bool>(() => _drawing.EditRebuild3(), "EditRebuild3(drawing)", Log, 6);
            RemoveForeignAnnotations(plan, _drawing);
            // Every sheet is activated again and pinned back to 1:1, as BuildSheet does after each
            // view. A sheet that cannot be activated fails the drawing.
            foreach (DrawingSheet sheet in plan.Sheets)
            {
                if (!_dd.ActivateSheet(sheet.Id))
                {
                    throw new SwExportFailure("sheet_failed", "sheet " + sheet.Id + " could not be activated");
                }
                PinSheetScale(sheet);
            }
            // Fills counted by FillSolid as refused by a known hatch pattern are reported once
            // here, not once per fill.
            if (_hollowFills > 0)
            {
                _report.Notes.Add(_hollowFills + " solid fill(s) print as outlines: SolidWorks refused their boundary hatch");
            }

            int errors = 0;
            int warnings = 0;
            object exportData = null;
            object advanced = null;
            // Saves over the staged path, which NewDrawing already saved once to fix the title.
            // Success needs both a true return and the file on disk.
            if (!SwCom.Call<bool>(() => _drawing.Extension.SaveAs3(stagePath,
                        (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                        exportData, advanced, ref errors, ref warnings), "SaveAs3(drawing)", Log, 6)
                || !File.Exists(stagePath))
            {
                throw new SwExportFailure("save_failed",
                    "the drawing did not save (errors " + errors + ", warnings " + warnings + ")");
            }
            // SolidWorks must end with no open documents. Only then can the reopen read the saved
            // file instead of a document still in memory.
            if (!CloseBeforeReopen(stagePath) || _sw.GetDocumentCount() != 0)
            {
                throw new SwExportFailure("save_failed",
                    "the drawing and its part did not close; a reopen would read memory, not the file");
            }
            // These handles belong to closed documents. They are cleared so nothing later uses
            // them, and the reopen works on its own document.
            _drawing = null;
            _dd = null;
            _part = null;

            ReopenAndVerify(plan, stagePath);
            // A linked source that changed between opening and now fails the export before
            // anything is published.
            if (Linked)
            {
                CheckLinkedSourcesUnchanged();
            }
            // Checked again because a file may have appeared at the destination while the drawing
            // was being built.
            if (Linked && File.Exists(destination))
            {
                throw new SwExportFailure("publish_target_exists", "a drawing appeared at " + destination + " during the export");
            }
            Publish(stagePath, destination);
            // The report names the published file, not the staged one, and its size and hash are
            // read from the destination.
            _report.SavedPath = destination;
            _report.SavedBytes = new FileInfo(destination).Length;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(destination))
            {
                // The hash is prefixed with its algorithm name. For example, a hash beginning with
                // bytes 0xAB, 0x01 reads "sha256:ab01...".
                _report.SavedSha256 = "sha256:" + ToHex(sha.ComputeHash(stream));
            }
        }

        // An add-in's save prompt on close stops SolidWorks; the saved
        // drawing is then reopened in a fresh session.
        private bool CloseBeforeReopen(string stagePath)
        {
            // Only a linked export is recovered here: the watchdog must have fired on a SolidWorks
            // dialog and the staged file must exist. Every other exception propagates. On recovery
            // the old session is torn down, a new one started and true returned, and RunCore still
            // requires a document count of zero.
            try
            {
                return SwCom.Call<bool>(() => _sw.CloseAllDocuments(true), "CloseAllDocuments(before reopen)", Log, 6);
            }
            catch (Exception e) when (Linked && SwWatchdog.Fired != null
                && SwWatchdog.Fired.ErrorKind == "solidworks_dialog" && File.Exists(stagePath))
            {
                string detail = SwWatchdog.Fired.Detail;
                Log("drawing: SolidWorks was stopped while closing after the drawing was saved (" + detail
                    + "); reopening the saved drawing in a new SolidWorks. Close error: " + e.Message);
                _session.Teardown();
                _drawing = null;
                _dd = null;
                _part = null;
                StartDrawingSession();
                _report.Notes.Add("SolidWorks was restarted before the reopen check: an add-in asked to save the read-only part as it closed, and nothing was saved into the part");
                return true;
            }
        }

        // Every method that reports a refused SolidWorks call checks this
        // first, because a watchdog-killed process answers a pending call with
        // the same COMException as a call it refused itself.
        private static bool IsComRefusal(Exception e)
        {
            // While the watchdog has fired, no exception counts as a refusal. It then propagates
            // and fails the run instead of quietly falling back to graphics.
            return SwWatchdog.Fired == null
                && (e is COMException || e is InvalidCastException);
        }

        private static string Describe(Exception e)
        {
            // Only the first line of the message is kept. For example, a two-line COM message
            // gives "SolidWorks refused a call (COMException: <first line>)".
            string first = (e.Message ?? "").Split('\n')[0].Trim();
            return "SolidWorks refused a call (" + e.GetType().Name + ": " + first + ")";
        }

        /// <summary>
        /// Reopens the view's model only when another component is active or the held document no
        /// longer answers. After reopening, the drawing is activated again, so views and
        /// annotations are created in the drawing and not in the model.
        /// </summary>
        private void EnsurePartViews(DrawingView view)
        {
            string component = view.ModelComponent ?? "";
            if (_activeModelComponent == component)
            {
                try
                {
                    // A title that reads back shows the handle is still live. A COM or
                    // invalid-object error is taken as a dead handle and falls through to a
                    // reopen.
                    if (_part != null && _part.GetTitle() != null)
                    {
                        return;
                    }
                }
                catch (Exception e) when (e is COMException || e is InvalidComObjectException)
                {
                }
            }
            OpenPartForViews(_plan, component);
            int activateErrors = 0;
            SwCom.Call<object>(() => _sw.ActivateDoc3(_drawing.GetTitle(), false, 1, ref activateErrors),
                "ActivateDoc3(drawing after part reopen)", Log, 6);
        }

        // Opens a model for its views and names one model view per planned
        // view, so each drawing view takes the plan's orientation.
        private void OpenPartForViews(DrawingPlan plan, string component = "")
        {
            // Set first, so EnsurePartViews can tell which component _part serves, even if the
            // open below fails.
            _activeModelComponent = component;
            _partPath = _modelPaths[component];
            int errors = 0;
            int warnings = 0;
            // Linked models open silent and read-only. Models the export produced open silent
            // only.
            int openOptions = (int)swOpenDocOptions_e.swOpenDocOptions_Silent
                | (Linked ? (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly : 0);
            string linkedConfiguration;
            // A linked component opens in the configuration it was resolved with. Otherwise, or
            // when that configuration is null, an empty configuration name is passed.
            string configuration = Linked && _modelConfigurations.TryGetValue(component, out linkedConfiguration)
                ? linkedConfiguration ?? ""
                : "";
            _part = SwCom.Call<ModelDoc2>(() => _sw.OpenDoc6(_partPath, ModelDocumentType(component), openOptions,
                configuration, ref errors, ref warnings), "OpenDoc6(model for views)", Log, 6);
            if (_part == null)
            {
                throw new SwExportFailure("model_reopen_failed",
                    "the exported model did not open for its drawing (errors " + errors + ")");
            }
            // The opened model is activated, and the active document's path must equal the
            // intended path, compared case-insensitively after normalisation. The views are named
            // on the active document's model view, so a different active model would receive them.
            int activateErrors = 0;
            _part = SwCom.Call<IModelDoc2>(() => _sw.ActivateDoc3(_partPath, false, 1, ref activateErrors) as IModelDoc2,
                "ActivateDoc3(model for views)", Log, 6);
            if (_part == null || activateErrors == (int)swActivateDocError_e.swGenericActivateError
                || !string.Equals(Path.GetFullPath(_part.GetPathName()), _partPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new SwExportFailure("model_view_unavailable",
                    "the intended model did not activate for its drawing (errors " + activateErrors + ")");
            }
            var modelView = _part.ActiveView as IModelView;
            if (modelView == null)
            {
                throw new SwExportFailure("model_view_unavailable", "the model has no model view to orient");
            }
            // Only views of this component are named here. Each component has its own document,
            // and EnsurePartViews opens it when one of its views is built.
            foreach (DrawingView view in plan.Sheets.SelectMany(s => s.Views)
                .Where(v => (v.ModelComponent ?? "") == component))
            {
                // A model view takes the plan's right, up and direction as given. A section view
                // needs a differently oriented parent view instead.
                if (view.Kind == "model")
                {
                    NameView(modelView, NamedViewPrefix + view.Id, view.Right, view.Up, view.Direction);
                }
                else if (view.Kind == "section")
                {
                    // The section's parent looks down on the cutting plane.
                    Vec3 up = view.Up;
                    Vec3 direction = view.Direction;
                    // right is direction × up. The parent is named with this right, the section's
                    // direction as its up, and the section's up as its viewing direction, so the
                    // cutting plane is seen edge-on as a line along the right axis. Example:
                    // direction (0,0,1) with up (0,1,0) gives right (-1,0,0).
                    var right = new Vec3(
                        direction.Y * up.Z - direction.Z * up.Y,
                        direction.Z * up.X - direction.X * up.Z,
                        direction.X * up.Y - direction.Y * up.X);
                    NameView(modelView, NamedViewPrefix + view.Id + SectionParentSuffix, right, direction, up);
                }
            }
            // A new model has new edges, so the edge cache is dropped here, and LoadEdgeCandidates
            // rebuilds it the next time an anchor is resolved.
            _edgeCandidates = null;
            _edges = null;
        }

        private void NameView(IModelView modelView, string name, Vec3 right, Vec3 up, Vec3 direction)
        {
            // The three axes become the rotation of a transform with zero translation and unit
            // scale. Its inverse is set as the model view's orientation, and that orientation is
            // then saved under the given name.
            MathTransform orientation = _math.ComposeTransform(
                (MathVector)_math.CreateVector(new[] { right.X, right.Y, right.Z }),
                (MathVector)_math.CreateVector(new[] { up.X, up.Y, up.Z }),
                (MathVector)_math.CreateVector(new[] { direction.X, direction.Y, direction.Z }),
                (MathVector)_math.CreateVector(new double[3]),
                1);
            modelView.Orientation3 = (MathTransform)orientation.Inverse();
            SwCom.Call(() => _part.NameView(name), "NameView", Log, 6);
        }

        private void NewDrawing(DrawingPlan plan, string stagePath)
        {
            // The fixed template path wins when it exists. Otherwise the template named by a
            // SolidWorks user preference string is used, and an empty or missing path stops the
            // drawing.
            string template = File.Exists(DrawingTemplate)
                ? DrawingTemplate
                : _sw.GetUserPreferenceStringValue(10);
            if (string.IsNullOrEmpty(template) || !File.Exists(template))
            {
                throw new SwExportFailure("document_create", "no drawing template is available");
            }
            // The document is created at the first sheet's size, converted from millimetres to
            // metres. SetupSheet applies every sheet's own size and checks it afterwards.
            DrawingSheet first = plan.Sheets[0];
            _drawing = SwCom.Call<IModelDoc2>(() => (IModelDoc2)_sw.NewDocument(template,
                (int)swDwgPaperSizes_e.swDwgPapersUserDefined, first.WidthMm / 1000, first.HeightMm / 1000),
                "NewDocument(drawing)", Log, 6);
            if (_drawing == null)
            {
                throw new SwExportFailure("document_create", "SolidWorks did not create a drawing from " + template);
            }
            _dd = (IDrawingDoc)_drawing;
            ModelDocExtension extension = _drawing.Extension;
            // "ISO" maps to 2 and any other standard to 1. The value is written as a document
            // preference.
            int standard = plan.Standard == "ISO" ? 2 : 1;
            extension.SetUserPreferenceInteger(13, 0, standard);
            // This preference is the only one read back here. The failure message ties it to
            // millimetre units, which every measurement read later assumes.
            extension.SetUserPreferenceInteger(263, 0, 5);
            if (extension.GetUserPreferenceInteger(263, 0) != 5)
            {
                throw new SwExportFailure("document_create", "the drawing would not take millimetre units");
            }
            // A fixed set of document toggles is switched off. Toggle 41 is read again in the
            // reopen census as the cosmetic-thread display, and it decides whether a thread
            // without a callout counts as shown.
            extension.SetUserPreferenceToggle(196, 0, false);
            extension.SetUserPreferenceToggle(41, 0, false);
            foreach (int toggle in new[] { 309, 402, 248, 247, 499 })
            {
                extension.SetUserPreferenceToggle(toggle, 0, false);
            }
            // The new drawing is activated so the save and every sheet call that follows act on
            // it.
            int activateErrors = 0;
            SwCom.Call<object>(() => _sw.ActivateDoc3(_drawing.GetTitle(), false, 1, ref activateErrors),
                "ActivateDoc3(drawing)", Log, 6);

            // Saving at once gives the drawing its final title.
            int errors = 0;
            int warnings = 0;
            object exportData = null;
            object advanced = null;
            // A failed save here means nothing has been drawn yet. The drawing fails at creation,
            // and nothing is staged.
            if (!SwCom.Call<bool>(() => _drawing.Extension.SaveAs3(stagePath,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                    exportData, advanced, ref errors, ref warnings), "SaveAs3(adopt drawing title)", Log, 6))
            {
                throw new SwExportFailure("document_create", "the drawing could not adopt its title (errors " + errors + ")");
            }
        }

        private void SetupSheet(DrawingSheet sheet, int index)
        {
            // Sheet sizes are given in metres to the API. The projection flag is passed into both
            // SetupSheet6 and NewSheet4.
            bool firstAngle = sheet.Projection == "first_angle";
            double width = sheet.WidthMm / 1000;
            double height = sheet.HeightMm / 1000;
            // The document's first sheet already exists, so it is reconfigured and renamed to the
            // plan's id. Every later sheet is created with NewSheet4 under its id. Sheet ids are
            // then the names every later ActivateSheet call uses.
            if (index == 0)
            {
                var current = (ISheet)_dd.GetCurrentSheet();
                string oldName = current.GetName();
                if (!SwCom.Call<bool>(() => _dd.SetupSheet6(oldName, 12, 13, 1, 1, firstAngle, "",
                        width, height, "", false, 0, 0, 0, 0, 1, 1), "SetupSheet6", Log, 6))
                {
                    throw new SwExportFailure("sheet_failed", "sheet " + sheet.Id + " could not be set up");
                }
                current.SetName(sheet.Id);
            }
            else if (!SwCom.Call<bool>(() => _dd.NewSheet4(sheet.Id, 12, 13, 1, 1, firstAngle, "",
                         width, height, "", 0, 0, 0, 0, 1, 1), "NewSheet4", Log, 6))
            {
                throw new SwExportFailure("sheet_failed", "sheet " + sheet.Id + " could not be created");
            }
            if (!_dd.ActivateSheet(sheet.Id))
            {
                throw new SwExportFailure("sheet_failed", "sheet " + sheet.Id + " could not be activated");
            }
            // The sheet's properties are read back. Elements 5 and 6 must equal the width and
            // height within 1e-6 m, and element 4 must be non-zero exactly when the projection is
            // first angle. For example, a 420 mm sheet must read 0.42.
            double[] properties = SwCom.Dbls(((ISheet)_dd.GetCurrentSheet()).GetProperties2());
            if (Math.Abs(properties[5] - width) > 1e-06
                || Math.Abs(properties[6] - height) > 1e-06
                || (properties[4] != 0) != firstAngle)
            {
                throw new SwExportFailure("sheet_failed", "sheet " + sheet.Id + " did not take its size or projection");
            }
        }

        private void BuildSheet(DrawingPlan plan, DrawingSheet sheet, int index)
        {
            // Order on a sheet: setup, furniture, views in plan order, the queued ink of graphics
            // views, then annotations. Annotations need the native views collected in views.
            SetupSheet(sheet, index);
            DrawFurniture(sheet);
            var views = new Dictionary<string, IView>();
            foreach (DrawingView view in sheet.Views)
            {
                // Each native attempt is followed by re-pinning the sheet to 1:1, whether it
                // succeeded or fell back.
                if (view.Kind == "model" || view.Kind == "section")
                {
                    // A null return means the view fell back to graphics. Its annotations then
                    // find no native view in the dictionary and fall back too.
                    IView swView = view.Kind == "model"
                        ? BuildModelView(sheet, view)
                        : BuildSectionView(sheet, view);
                    if (swView != null)
                    {
                        views[view.Id] = swView;
                    }
                    PinSheetScale(sheet);
                }
                else
                {
                    // A view that is graphics in the plan never tries SolidWorks. Its linework is
                    // queued like a fallen-back view's, and all its center marks count as ink.
                    _viewInk.Add(view.Graphics);
                    var graphicsRecord = new DrawingViewRecord
                    {
                        Id = view.Id,
                        Sheet = sheet.Id,
                        Kind = view.Kind,
                        Outcome = "graphics",
                        Reason = view.Reason,
                    };
                    InkMarks(graphicsRecord, view);
                    _report.Views.Add(graphicsRecord);
                }
                // Every branch has added a record for this view by now. Last takes the newest
                // record with this sheet and id, which is the one just added.
                DrawingViewRecord record = _report.Views.Last(v => v.Sheet == sheet.Id && v.Id == view.Id);
                record.ModelComponent = view.ModelComponent;
                record.ModelPath = ModelPath(view);
            }
            // Queued ink is drawn once every view of the sheet exists, and the queue is cleared so
            // the next sheet starts empty.
            foreach (DrawingGraphics ink in _viewInk)
            {
                DrawOnSheet(sheet, ink);
            }
            _viewInk.Clear();
            foreach (DrawingAnnotation annotation in sheet.Annotations)
            {
                BuildAnnotation(sheet, annotation, views);
            }
        }

        // The annotations this export made, keyed "sheet/view/annotation",
        // and the native views, keyed "sheet/view".
        private Tuple<HashSet<string>, HashSet<string>> OwnedAnnotations()
        {
            // Maps sheet/viewId to the native view name, which is null for fallback views. A
            // repeated sheet/view pair in the report would throw here.
            Dictionary<string, string> viewNames = _report.Views.ToDictionary(
                v => v.Sheet + "/" + v.Id, v => v.SolidWorksName);
            // Native annotations that sit in a view contribute their own name and, if present,
            // their entry note's name, keyed by sheet, native view name and annotation name. For
            // example, sheet S1, view name DV1 and annotation D1 give "S1/DV1/D1". Sheet-level
            // annotations are left out.
            var annotations = new HashSet<string>(_report.Annotations
                .Where(a => a.Outcome == "native" && a.SolidWorksName != null && a.View != null)
                .SelectMany(a => new[] { a.SolidWorksName, a.EntrySolidWorksName }
                    .Where(n => n != null)
                    .Select(n => a.Sheet + "/" + viewNames[a.Sheet + "/" + a.View] + "/" + n)));
            // Center marks a native view carries count as owned too, under the same
            // sheet/view/name form.
            annotations.UnionWith(_report.Views
                .Where(v => v.Outcome == "native")
                .SelectMany(v => v.CenterMarkNames.Select(n => v.Sheet + "/" + v.SolidWorksName + "/" + n)));
            // Only views whose outcome is native are swept and censused. Fallback and graphics
            // views are never entered.
            var views = new HashSet<string>(_report.Views
                .Where(v => v.Outcome == "native")
                .Select(v => v.Sheet + "/" + v.SolidWorksName));
            return Tuple.Create(annotations, views);
        }

        // Model annotations SolidWorks inserts into a native view on its own
        // are deleted, or hidden where SolidWorks will not delete them.
        private void RemoveForeignAnnotations(DrawingPlan plan, IModelDoc2 drawing)
        {
            var drawingDoc = (IDrawingDoc)drawing;
            Tuple<HashSet<string>, HashSet<string>> owned = OwnedAnnotations();
            HashSet<string> ownedAnnotations = owned.Item1;
            HashSet<string> ownedViews = owned.Item2;
            foreach (DrawingSheet sheet in plan.Sheets)
            {
                drawingDoc.ActivateSheet(sheet.Id);
                // The first view returned is the sheet itself and is skipped. The loop starts from
                // the first real drawing view.
                var view = (IView)drawingDoc.GetFirstView();
                for (view = (IView)view.GetNextView(); view != null; view = (IView)view.GetNextView())
                {
                    SwWatchdog.BeatCurrent("remove model annotations");
                    // Views this export did not create natively are left as they are.
                    if (!ownedViews.Contains(sheet.Id + "/" + view.GetName2()))
                    {
                        continue;
                    }
                    int deleted = 0;
                    int hidden = 0;
                    foreach (IAnnotation ann in SwCom.Objs(view.GetAnnotations()))
                    {
                        // Annotations of the kept type, owned annotations and already hidden
                        // annotations stay. Anything else SolidWorks placed in the view is
                        // deleted, or hidden when it will not delete.
                        if (ann.GetType() == KeptAnnotationType
                            || ownedAnnotations.Contains(sheet.Id + "/" + view.GetName2() + "/" + ann.GetName())
                            || ann.Visible == AnnotationHidden)
                        {
                            continue;
                        }
                        string what = "model annotation " + view.GetName2() + "/" + ann.GetName()
                            + " (type " + ann.GetType() + ")";
                        if (DeleteAnnotation(drawing, ann))
                        {
                            deleted++;
                            Log("deleted " + what);
                        }
                        else
                        {
                            ann.Visible = AnnotationHidden;
                            hidden++;
                            Log("hid " + what + " SolidWorks would not delete");
                        }
                    }
                    // One note per view that changed. Views with nothing removed add nothing to
                    // the report.
                    if (deleted + hidden > 0)
                    {
                        _report.Notes.Add("view " + view.GetName2() + ": deleted " + deleted + " and hid " + hidden
                            + " model annotation(s) SolidWorks added to the view");
                    }
                }
            }
        }

        private bool DeleteAnnotation(IModelDoc2 drawing, IAnnotation ann)
        {
            try
            {
                // The selection is cleared before and after, so only this annotation is deleted
                // and nothing stays selected for the next step. A COM refusal returns false, and
                // the caller then hides the annotation.
                drawing.ClearSelection2(true);
                bool deleted = ann.Select3(false, null) && drawing.Extension.DeleteSelection2(
                    (int)swDeleteSelectionOptions_e.swDelete_Children);
                drawing.ClearSelection2(true);
                return deleted;
            }
            catch (Exception e) when (IsComRefusal(e))
            {
                Log("delete refused: " + Describe(e));
                return false;
            }
        }

        // One reopen of the saved drawing: a census of every annotation and
        // view, checked against what the export recorded. Returns true when
        // the drawing was repaired and saved again, so it needs another pass.
        private bool ReopenPass(DrawingPlan plan, string stagePath, bool allowRepair)
        {
            // Records a previous pass marked lost are restored to native. A second pass then
            // judges the repaired file afresh instead of keeping the first pass's verdicts.
            foreach (DrawingAnnotationRecord lost in _report.Annotations.Where(a => a.Outcome == "lost"))
            {
                lost.Outcome = "native";
                lost.Reason = null;
            }
            foreach (DrawingViewRecord lost in _report.Views.Where(v => v.Outcome == "lost"))
            {
                lost.Outcome = "native";
                lost.Reason = null;
            }

            int errors = 0;
            int warnings = 0;
            // The staged drawing opens silent, with no configuration, as a drawing document.
            ModelDoc2 doc = SwCom.Call<ModelDoc2>(() => _sw.OpenDoc6(stagePath,
                (int)swDocumentTypes_e.swDocDRAWING, (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                "", ref errors, ref warnings), "OpenDoc6(reopen drawing)", Log, 6);
            Log("drawing reopen: errors=" + errors + ", warnings=" + warnings);
            if (doc == null)
            {
                throw new SwExportFailure("verify_failed", "the saved drawing did not reopen (errors " + errors + ")");
            }
            // An AlreadyOpen warning means SolidWorks returned a document still in memory. The
            // round trip would then not test the file, so it fails.
            if ((warnings & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
            {
                throw new SwExportFailure("verify_failed",
                    "the reopen returned the still-open in-memory drawing; round trip invalid");
            }
            _report.Reopened = true;
            // The What's Wrong count is recorded on every pass. ReopenAndVerify only notes it and
            // never fails on it.
            _report.ReopenWhatsWrong = doc.Extension.GetWhatsWrongCount();
            var drawing = (IDrawingDoc)doc;

            // Per annotation key: dangling, visible, and a dimension's value.
            var annotations = new Dictionary<string, List<Tuple<bool, bool, double?>>>();
            int dangling = 0;
            int foreign = 0;
            int threadsSuppressed = 0;
            // Ownership is computed from the report as it stands. The names recorded while
            // building are compared with the names SolidWorks reports after the reopen.
            Tuple<HashSet<string>, HashSet<string>> owned = OwnedAnnotations();
            // The same toggle NewDrawing switched off, now read from the reopened file.
            bool threadDisplay = doc.Extension.GetUserPreferenceToggle(41, 0);
            var transforms = new Dictionary<string, MathTransform>();
            var cropped = new Dictionary<string, bool>();
            var referencedModels = new Dictionary<string, string>();
            var referencedConfigurations = new Dictionary<string, string>();
            // Every sheet is visited in turn. Unlike the removal sweep, the first view (the sheet
            // itself) is included, and its annotations are keyed with an empty view name.
            foreach (string sheetName in SwCom.Objs(drawing.GetSheetNames()).Cast<string>())
            {
                drawing.ActivateSheet(sheetName);
                for (var view = (IView)drawing.GetFirstView(); view != null; view = (IView)view.GetNextView())
                {
                    SwWatchdog.BeatCurrent("reopen census");
                    bool isSheet = view.Type == (int)swDrawingViewTypes_e.swDrawingSheet;
                    string prefix = sheetName + "/" + (isSheet ? "" : view.GetName2()) + "/";
                    foreach (IAnnotation ann in SwCom.Objs(view.GetAnnotations()))
                    {
                        // Every dangling annotation in the file is counted, owned or not, and the
                        // total goes to the report.
                        bool isDangling = ann.IsDangling();
                        if (isDangling)
                        {
                            dangling++;
                        }
                        bool visible = ann.Visible != AnnotationHidden;
                        double? value = null;
                        // Only dimensions carry a value. SystemValue is in metres or radians, and
                        // other annotation kinds get null.
                        if (ann.GetSpecificAnnotation() is IDisplayDimension display)
                        {
                            IDimension dimension = display.GetDimension2(0);
                            if (dimension != null)
                            {
                                value = dimension.SystemValue;
                            }
                        }
                        // Keys take the form sheet/viewName/annotationName. The same key can occur
                        // more than once, so every occurrence is kept in a list with its dangling,
                        // visible and value readings.
                        string key = prefix + ann.GetName();
                        List<Tuple<bool, bool, double?>> entries;
                        if (!annotations.TryGetValue(key, out entries))
                        {
                            annotations[key] = entries = new List<Tuple<bool, bool, double?>>();
                        }
                        entries.Add(Tuple.Create(isDangling, visible, value));
                        // A visible annotation in an owned native view is foreign when it is
                        // neither owned nor of the kept type. A cosmetic thread that
                        // DrawingReport.CountsAsShown judges as printing nothing is counted apart
                        // as suppressed instead of foreign.
                        if (!isSheet && visible
                            && owned.Item2.Contains(sheetName + "/" + view.GetName2())
                            && ann.GetType() != KeptAnnotationType
                            && !owned.Item1.Contains(key))
                        {
                            var thread = ann.GetSpecificAnnotation() as ICThread;
                            bool callout = thread != null && thread.ThreadCallout != null;
                            if (thread != null && !DrawingReport.CountsAsShown(true, threadDisplay, callout))
                            {
                                threadsSuppressed++;
                                Log("suppressed cosmetic thread visible after reopen: " + key
                                    + " (no callout, thread display off)");
                            }
                            else
                            {
                                foreign++;
                                Log("foreign annotation visible after reopen: " + key + " type " + ann.GetType());
                            }
                        }
                    }
                    // Only drawing views with a model-to-view transform are recorded. Each is
                    // keyed sheet/viewName, with its crop state, referenced model file and
                    // referenced configuration.
                    if (!isSheet)
                    {
                        MathTransform transform = view.ModelToViewTransform;
                        if (transform != null)
                        {
                            string viewKey = sheetName + "/" + view.GetName2();
                            transforms[viewKey] = transform;
                            cropped[viewKey] = view.IsCropped();
                            referencedModels[viewKey] = view.GetReferencedModelName();
                            referencedConfigurations[viewKey] = view.ReferencedConfiguration;
                        }
                    }
                }
            }
            _report.ReopenDangling = dangling;
            _report.ReopenForeignVisible = foreign;
            _report.ReopenThreadsSuppressed = threadsSuppressed;

            int found = 0;
            Dictionary<string, string> viewNames = _report.Views.ToDictionary(
                v => v.Sheet + "/" + v.Id, v => v.SolidWorksName);
            foreach (DrawingAnnotationRecord record in _report.Annotations.Where(a => a.Outcome == "native"))
            {
                string viewName;
                // Records on the sheet, or whose view has no native name, are looked up under an
                // empty view name. That is the key form sheet-level annotations got above.
                string swViewName = record.View != null && viewNames.TryGetValue(record.Sheet + "/" + record.View, out viewName)
                    ? viewName ?? ""
                    : "";
                // This reason stands if no occurrence exists. Occurrences are tried in order, and
                // the first clean one clears the reason. If none is clean, the last occurrence's
                // problem is kept.
                string reason = "the reopened drawing no longer holds this annotation";
                List<Tuple<bool, bool, double?>> entries;
                if (record.SolidWorksName != null
                    && annotations.TryGetValue(record.Sheet + "/" + swViewName + "/" + record.SolidWorksName, out entries))
                {
                    foreach (Tuple<bool, bool, double?> entry in entries)
                    {
                        string problem = null;
                        if (entry.Item1)
                        {
                            problem = "the reopened annotation is dangling";
                        }
                        else if (!entry.Item2)
                        {
                            problem = "the reopened annotation is hidden";
                        }
                        else if (record.MeasuredValue.HasValue && entry.Item3.HasValue)
                        {
                            // Readings are converted the same way as at build time. For example,
                            // 0.0254 m reads 25.4 mm, and 0.5236 rad reads about 30 degrees. A
                            // value mismatch counts only when both the build and the reopen
                            // produced a value.
                            bool angular = record.PlannedKind == "angular_dimension";
                            double measured = angular
                                ? entry.Item3.Value * 180 / Math.PI
                                : entry.Item3.Value * 1000;
                            if (Math.Abs(measured - record.MeasuredValue.Value)
                                > (angular ? ValueToleranceDeg : ValueToleranceMm))
                            {
                                problem = "the reopened dimension measures "
                                    + measured.ToString("R", CultureInfo.InvariantCulture);
                            }
                        }
                        reason = problem;
                        if (problem == null)
                        {
                            break;
                        }
                    }
                }
                // A note with an entry also needs at least one visible, non-dangling occurrence of
                // that entry note in the same view.
                if (reason == null && record.EntrySolidWorksName != null)
                {
                    List<Tuple<bool, bool, double?>> entryNotes;
                    if (!annotations.TryGetValue(record.Sheet + "/" + swViewName + "/" + record.EntrySolidWorksName, out entryNotes)
                        || !entryNotes.Any(e => !e.Item1 && e.Item2))
                    {
                        reason = "the reopened drawing no longer holds the attached, visible entry note";
                    }
                }
                if (reason == null)
                {
                    found++;
                }
                else
                {
                    record.Outcome = "lost";
                    record.Reason = reason;
                }
            }
            // Counts records that passed. Records that failed are now lost with a reason, and
            // ReopenAndVerify turns any lost record into a failure.
            _report.ReopenNativeFound = found;

            // Keyed sheet/viewId. A plan with two views of the same id on one sheet would throw
            // here.
            Dictionary<string, DrawingView> plannedViews = plan.Sheets
                .SelectMany(s => s.Views.Select(v => Tuple.Create(s.Id, v)))
                .ToDictionary(t => t.Item1 + "/" + t.Item2.Id, t => t.Item2);
            // Each native view is checked in this order: still present, referencing the intended
            // model file, referencing the resolved configuration when linked, orientation, scale,
            // origin, crop, then center marks. The first failure marks the view lost with that
            // reason.
            foreach (DrawingViewRecord row in _report.Views.Where(v => v.Outcome == "native"))
            {
                string viewKey = row.Sheet + "/" + row.SolidWorksName;
                MathTransform transform;
                if (!transforms.TryGetValue(viewKey, out transform))
                {
                    row.Outcome = "lost";
                    row.Reason = "the reopened drawing no longer holds this view";
                    continue;
                }
                DrawingView planned = plannedViews[row.Sheet + "/" + row.Id];
                string referenced;
                // The referenced model must exist on disk and equal the planned model's path,
                // compared case-insensitively after normalisation. Otherwise the view points at
                // another file or at none.
                if (!referencedModels.TryGetValue(viewKey, out referenced)
                    || string.IsNullOrEmpty(referenced)
                    || !File.Exists(referenced)
                    || !string.Equals(Path.GetFullPath(referenced), ModelPath(planned), StringComparison.OrdinalIgnoreCase))
                {
                    row.Outcome = "lost";
                    row.Reason = "the reopened view lost its intended model reference (expected "
                        + ModelPath(planned) + ", read " + (referenced ?? "<none>") + ")";
                    continue;
                }
                string configuration;
                string readConfiguration;
                // Applies only to linked drawings whose component has a resolved configuration. A
                // view reading any other configuration, or none, is lost.
                if (Linked
                    && _modelConfigurations.TryGetValue(planned.ModelComponent ?? "", out configuration)
                    && configuration != null
                    && (!referencedConfigurations.TryGetValue(viewKey, out readConfiguration) || readConfiguration != configuration))
                {
                    row.Outcome = "lost";
                    row.Reason = "the reopened view does not reference configuration " + configuration;
                    continue;
                }
                row.RotationError = RotationError(transform, planned);
                // Element 12 of the transform array is compared with the planned scale within
                // CropToleranceM, as PlaceView does.
                double scale = SwCom.Dbls(transform.ArrayData)[12];
                // The model origin is mapped onto the sheet in metres and compared with the plan
                // in millimetres. For example, (0.1002, 0.05) against a planned (100, 50) gives
                // 0.2 mm, which is over the 0.001 mm tolerance.
                double[] origin = Transform(transform, 0, 0, 0);
                double dx = origin[0] * 1000 - planned.Origin.X;
                double dy = origin[1] * 1000 - planned.Origin.Y;
                row.OriginErrorMm = Math.Sqrt(dx * dx + dy * dy);
                bool isCropped;
                if (row.RotationError > 1e-06)
                {
                    row.Outcome = "lost";
                    row.Reason = "the reopened view lost its orientation";
                }
                else if (Math.Abs(scale - planned.Scale) > CropToleranceM)
                {
                    row.Outcome = "lost";
                    row.Reason = "the reopened view lost its scale";
                }
                else if (row.OriginErrorMm > OriginToleranceMm)
                {
                    row.Outcome = "lost";
                    row.Reason = "the reopened view moved off the plan's origin";
                }
                else if (planned.Crop != null && !(cropped.TryGetValue(viewKey, out isCropped) && isCropped))
                {
                    row.Outcome = "lost";
                    row.Reason = "the reopened view lost its crop";
                }
                else
                {
                    // A center mark counts as missing when its recorded name has no visible,
                    // non-dangling occurrence left in this view.
                    int missing = row.CenterMarkNames.Count(n =>
                    {
                        List<Tuple<bool, bool, double?>> marks;
                        return !annotations.TryGetValue(viewKey + "/" + n, out marks)
                            || !marks.Any(e => !e.Item1 && e.Item2);
                    });
                    if (missing > 0)
                    {
                        row.Outcome = "lost";
                        row.Reason = "the reopened view lost " + missing + " center mark(s)";
                    }
                }
            }

            // Only the first pass may repair. It deletes or hides the foreign annotations in the
            // reopened drawing, saves over the staged file, closes everything and returns true, so
            // ReopenAndVerify runs one more pass that reports without repairing.
            if (foreign > 0 && allowRepair)
            {
                _report.Notes.Add("a fresh open showed " + foreign
                    + " model annotation(s) the plan does not print; removing them in the reopened drawing");
                RemoveForeignAnnotations(plan, doc);
                int saveErrors = 0;
                int saveWarnings = 0;
                object exportData = null;
                object advanced = null;
                bool saved = SwCom.Call<bool>(() => doc.Extension.SaveAs3(stagePath,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                    exportData, advanced, ref saveErrors, ref saveWarnings), "SaveAs3(repaired drawing)", Log, 6);
                SwCom.Call<bool>(() => _sw.CloseAllDocuments(true), "CloseAllDocuments(after repair)", Log, 6);
                if (!saved || !File.Exists(stagePath))
                {
                    throw new SwExportFailure("save_failed", "the repaired drawing did not save (errors " + saveErrors + ")");
                }
                return true;
            }
            // The evidence PDF is written only by a pass that returns false, which is always the
            // last pass. It therefore shows the file in the state that will be published.
            WriteEvidencePdf(doc, Path.Combine(_options.RunDir, plan.Name + ".pdf"));
            SwCom.Call<bool>(() => _sw.CloseAllDocuments(true), "CloseAllDocuments(after reopen)", Log, 6);
            return false;
        }

        private void ReopenAndVerify(DrawingPlan plan, string stagePath)
        {
            // The working directory is set again because CloseBeforeReopen may have started a new
            // session.
            PinModelDirectory();
            // At most two passes run: a pass that may repair, and a check of the repaired file if
            // a repair happened. The second pass's results overwrite the first pass's in the
            // report.
            if (ReopenPass(plan, stagePath, true))
            {
                ReopenPass(plan, stagePath, false);
            }
            // What's Wrong items are noted but never fail the drawing. The note is added even when
            // the lost check below then fails.
            if (_report.ReopenWhatsWrong > 0)
            {
                _report.Notes.Add("the reopened drawing reports " + _report.ReopenWhatsWrong + " What's Wrong item(s)");
            }
            // Only lost annotations or views fail the export. Foreign visible annotations and
            // suppressed threads that survive the passes are only noted.
            if (_report.Annotations.Any(a => a.Outcome == "lost") || _report.Views.Any(v => v.Outcome == "lost"))
            {
                throw new SwExportFailure("verify_failed", "the reopened drawing lost native annotations or views");
            }
            if (_report.ReopenForeignVisible > 0)
            {
                _report.Notes.Add("the reopened drawing shows " + _report.ReopenForeignVisible
                    + " model annotation(s) the plan does not print (see the evidence PDF)");
            }
            if (_report.ReopenThreadsSuppressed > 0)
            {
                _report.Notes.Add(_report.ReopenThreadsSuppressed
                    + " cosmetic-thread annotation(s) SolidWorks re-derives in the reopened drawing print nothing (their callouts were deleted and the cosmetic-thread display is off)");
            }
        }

        private void WriteEvidencePdf(IModelDoc2 doc, string path)
        {
            try
            {
                // All sheets go into one PDF. Any failure, returned or thrown, becomes a note, and
                // the export goes on.
                var pdf = (IExportPdfData)_sw.GetExportFileData((int)swExportDataFileType_e.swExportPdfData);
                pdf.SetSheets((int)swExportDataSheetsToExport_e.swExportData_ExportAllSheets, null);
                int errors = 0;
                int warnings = 0;
                object advanced = null;
                if (!doc.Extension.SaveAs3(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                        (int)swSaveAsOptions_e.swSaveAsOptions_Silent, pdf, advanced, ref errors, ref warnings))
                {
                    _report.Notes.Add("the evidence PDF did not save (errors " + errors + ")");
                }
            }
            catch (Exception e)
            {
                _report.Notes.Add("the evidence PDF did not save: " + e.Message);
            }
        }

        // The verified drawing lands at its destination in one step, through
        // a temporary copy in the same directory.
        private static void Publish(string stagePath, string destination)
        {
            // The temporary file sits in the destination's folder, so the final Replace or Move
            // happens within one folder.
            string temporary = Path.Combine(Path.GetDirectoryName(destination),
                ".cad-pub-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // A copy, not a move: the staged file stays in RunDir. The copy refuses to
                // overwrite an existing temporary of the same name.
                File.Copy(stagePath, temporary, false);
                // An existing destination is swapped with File.Replace. RunCore fails linked
                // drawings on an existing file, so only unlinked ones reach that branch. Otherwise
                // the copy is renamed into place.
                if (File.Exists(destination))
                {
                    File.Replace(temporary, destination, null);
                }
                else
                {
                    File.Move(temporary, destination);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // I/O and access errors become publish_failed with the destination named. Any
                // other exception propagates unchanged.
                throw new SwExportFailure("publish_failed",
                    "the verified drawing could not be published to " + destination + " (" + e.Message + ")");
            }
            finally
            {
                // After a successful Replace or Move the temporary no longer exists. The cleanup
                // only removes what a failed step left, and its own I/O errors are ignored.
                try
                {
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }
        }

        private static string ToHex(byte[] bytes)
        {
            // Lowercase hex without separators. For example, bytes 0xAB, 0x01 give "ab01".
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private void BuildAnnotation(
            DrawingSheet sheet,
            DrawingAnnotation annotation,
            Dictionary<string, IView> views)
        {
            SwWatchdog.BeatCurrent("annotation " + annotation.Id);
            var record = new DrawingAnnotationRecord
            {
                Id = annotation.Id,
                Pmi = annotation.Pmi,
                Sheet = sheet.Id,
                View = annotation.View,
                PlannedKind = annotation.Kind,
            };
            // The record is added before any attempt, so every planned annotation appears in the
            // report with an outcome, whatever happens below.
            _report.Annotations.Add(record);
            if (annotation.Native == null)
            {
                // A graphics annotation never reached SolidWorks, so there is
                // nothing native to try or to count falling back from.
                record.Outcome = "graphics";
                record.Reason = annotation.Reason;
                DrawOnSheet(sheet, annotation.Graphics);
                return;
            }

            // A null annotation.View means a sheet-level annotation built without a view. A named
            // view missing from views means that view fell back, and the annotation falls back
            // with it.
            IView view = null;
            if (annotation.View != null && !views.TryGetValue(annotation.View, out view))
            {
                Fallback(sheet, annotation, record, "its view is not a native view");
                return;
            }

            string refusal = null;
            try
            {
                if (view != null)
                {
                    // The view's own model must be open, because anchors are matched against its
                    // edges. The selection is cleared and the view activated so the API inserts
                    // the annotation into it.
                    EnsurePartViews(
                        sheet.Views.Single(v => v.Id == annotation.View));
                    _drawing.ClearSelection2(true);
                    // Activating the view by its native name makes it the context for the
                    // selections and insertions that follow.
                    _dd.ActivateView(view.GetName2());
                }
                else
                {
                    // A sheet-level annotation activates the sheet itself as context instead of a
                    // view.
                    ActivateSheetView(sheet);
                }
                var native = BuildNative(annotation, view, record);
                record.SolidWorksName = native.GetName();
                record.AttachedEntities = native.GetAttachedEntityCount3();
                record.Outcome = "native";
                // Only a fully built annotation is recolored. A refused color is a note, not a
                // fallback.
                Blacken(native, annotation.Id);
            }
            catch (NativeRefused r)
            {
                // NativeRefused and COM refusals fall back to graphics. Any other exception,
                // including a COM error after the watchdog fired, propagates and fails the
                // drawing.
                refusal = r.Message;
            }
            catch (Exception e) when (IsComRefusal(e))
            {
                refusal = Describe(e);
            }
            finally
            {
                // The selection is cleared whether the attempt succeeded, fell back or threw.
                _drawing.ClearSelection2(true);
            }
            // Native fields set during the failed attempt are cleared, so neither OwnedAnnotations
            // nor the reopen census looks for an annotation that was discarded.
            if (refusal != null)
            {
                record.SolidWorksName = null;
                record.EntrySolidWorksName = null;
                record.AttachedEntities = null;
                Fallback(sheet, annotation, record, refusal);
            }
        }

        private void Blacken(IAnnotation ann, string id)
        {
            try
            {
                ann.Color = 0;
            }
            catch (Exception e) when (IsComRefusal(e))
            {
                _report.Notes.Add("annotation " + id + " keeps SolidWorks' own color: " + Describe(e));
            }
        }

        private void Fallback(
            DrawingSheet sheet,
            DrawingAnnotation annotation,
            DrawingAnnotationRecord record,
            string reason)
        {
            record.Outcome = "fallback";
            record.Reason = reason;
            Log("annotation " + annotation.Id + " (" + annotation.Kind + ") prints as graphics: " + reason);
            DrawOnSheet(sheet, annotation.Graphics);
        }

        private IAnnotation BuildNative(
            DrawingAnnotation annotation,
            IView view,
            DrawingAnnotationRecord record)
        {
            // Dispatches on the request's runtime type. Tables need no view. An unknown type
            // counts as a refusal, so it falls back to graphics instead of failing the drawing.
            switch (annotation.Native)
            {
                case DimensionRequest d:
                    return BuildDimension(annotation, d, view, record);
                case DatumRequest d:
                    return BuildDatum(annotation, d, view, record);
                case FrameRequest f:
                    return BuildFrame(annotation, f, view, record);
                case WeldRequest w:
                    return BuildWeld(annotation, w, view, record);
                case NoteRequest n:
                    return BuildNote(annotation, n, view, record);
                case TableRequest t:
                    return BuildTable(annotation, t, record);
                default:
                    throw new NativeRefused("unknown native request");
            }
        }

        // The model's edges, their lengths and a SolidWorks measuring handle
        // for each, gathered once and cached; every anchor picks among them.
        private void LoadEdgeCandidates()
        {
            if (_edgeCandidates != null)
            {
                return;
            }
            _edgeCandidates = new List<MatchCandidate>();
            _edges = new List<IEdge>();
            // Only a part document yields edges. For an assembly both lists stay empty, so no
            // model edge can match, and ResolveAnchor relies on the view's own printed curves.
            var part = _part as IPartDoc;
            if (part == null)
            {
                return;
            }
            int index = 0;
            // Only solid bodies are walked. Indexes run across all bodies in visit order, so
            // candidate names are "edge0", "edge1" and so on.
            foreach (IBody2 body in SwCom.Objs(part.GetBodies2((int)swBodyType_e.swSolidBody, true)))
            {
                foreach (IEdge edge in SwCom.Objs(body.GetEdges()))
                {
                    // An edge without a start vertex gets a null length. Any other edge's length
                    // is measured in millimetres by SwEdgeGeometry.
                    double? length = edge.GetStartVertex() != null
                        ? SwEdgeGeometry.LengthMm(edge)
                        : null;
                    // Each closure captures its own copy of the edge, so every candidate measures
                    // against its own edge.
                    IEdge captured = edge;
                    _edgeCandidates.Add(new MatchCandidate
                    {
                        Index = index,
                        Name = "edge" + index,
                        LengthMm = length,
                        ClosestPoint = p =>
                        {
                            SwWatchdog.BeatCurrent(null);
                            // Probe points arrive in millimetres and go to SolidWorks in metres,
                            // and the closest point is returned in millimetres. For example, probe
                            // (10, 0, 0) is sent as (0.01, 0, 0).
                            double[] c = SwCom.Dbls(captured.GetClosestPointOn(
                                p.X * 0.001, p.Y * 0.001, p.Z * 0.001));
                            return new Vec3(c[0] * 1000, c[1] * 1000, c[2] * 1000);
                        },
                    });
                    _edges.Add(edge);
                    index++;
                }
            }
        }

        // The view entity an anchor means: a matched model edge's copy in the
        // view when it prints the anchor's curve, a vertex copy when the
        // anchor is a vertex, and otherwise the view's own printed curve.
        private object ResolveAnchor(
            IView view,
            EdgeAnchor anchor,
            DrawingAnnotationRecord record,
            bool measured)
        {
            LoadEdgeCandidates();
            var refusals = new List<string>();
            // Each probe is tried against the model edges first. Unmatched or ambiguous probes are
            // skipped, and every failure reason is collected for the refusal message.
            foreach (EdgeProbe probe in anchor.Candidates)
            {
                SwWatchdog.BeatCurrent("match anchor edge");
                var result = ProbeMatcher.MatchEdge(
                    probe, _edgeCandidates, ProbeToleranceMm);
                if (result.Result == "unmatched" || result.Result == "ambiguous")
                {
                    refusals.Add(result.Result);
                    continue;
                }
                // A probe can match several edges. They are tried in the matcher's order, and the
                // first one that prints correctly wins.
                foreach (int index in result.MatchedCandidates)
                {
                    // For a vertex anchor, the matched edge's endpoint at the paper point is
                    // mapped into the view. For an edge anchor, the edge's view copy must also
                    // print the anchor's curve through the paper point.
                    if (anchor.Vertex)
                    {
                        IVertex modelVertex = VertexAt(view, _edges[index], anchor.PaperPoint);
                        if (modelVertex != null
                            && view.GetCorrespondingEntity(modelVertex) is IEntity entity)
                        {
                            return entity;
                        }
                    }
                    else if (view.GetCorrespondingEntity(_edges[index]) is IEntity copy
                        && SwViewCurves.Matches(view, copy, anchor.Curve,
                                anchor.PaperPoint, _math))
                    {
                        // The copy only counts when it also prints the
                        // anchor's curve at the paper point.
                        return copy;
                    }
                }
                refusals.Add(anchor.Vertex
                    ? "no visible vertex at the paper point"
                    : "not visible in the view");
            }
            // With no model edge accepted, the view's own printed curve near the paper point is
            // tried. SwViewCurves.Match reports the nearest distance it found.
            double distance;
            object programmatic = SwViewCurves.Match(
                view, anchor.Curve, anchor.PaperPoint, _math, out distance);
            if (programmatic == null)
            {
                // A measured anchor on a line may bind to a view vertex on
                // the printed curve.
                object vertex = measured && anchor.Curve.Kind == "line"
                    ? SwViewCurves.VertexOnCurve(view, anchor.Curve, anchor.PaperPoint, _math)
                    : null;
                if (vertex != null)
                {
                    // ViewGeometryAnchors counts anchors bound through the view's printed geometry
                    // instead of a model edge. BuildWeld compares the counter before and after a
                    // selection to learn which way its joint bound.
                    record.ViewGeometryAnchors = (record.ViewGeometryAnchors ?? 0) + 1;
                    return vertex;
                }
                // distance is in metres, and double.MaxValue means no candidate curve was found at
                // all. For example, 0.00034 m prints as "nearest 0.34 mm".
                refusals.Add(distance < double.MaxValue
                    ? "no visible view edge on the printed curve (nearest "
                      + (distance * 1000).ToString("0.##", CultureInfo.InvariantCulture) + " mm)"
                    : "no visible view edge on the printed curve");
            }
            else if (!anchor.Vertex)
            {
                // An edge anchor takes the printed curve directly. Any earlier model-edge refusals
                // are logged, not thrown.
                record.ViewGeometryAnchors = (record.ViewGeometryAnchors ?? 0) + 1;
                if (refusals.Count > 0)
                {
                    Log("anchor bound by the view's printed curve (model edges: "
                        + string.Join(", ", refusals) + ")");
                }
                return programmatic;
            }
            else if (programmatic is IEdge programmaticEdge
                && VertexAt(view, programmaticEdge, anchor.PaperPoint) is IVertex pairVertex
                && pairVertex is IEntity pairEntity)
            {
                // The printed edge's own vertex at the paper point.
                record.ViewGeometryAnchors = (record.ViewGeometryAnchors ?? 0) + 1;
                return pairEntity;
            }
            else
            {
                // As a last resort, a measured anchor on a line may bind to a vertex on the
                // printed curve, as in the no-curve branch above.
                object vertex = measured && anchor.Curve.Kind == "line"
                    ? SwViewCurves.VertexOnCurve(view, anchor.Curve, anchor.PaperPoint, _math)
                    : null;
                if (vertex != null)
                {
                    record.ViewGeometryAnchors = (record.ViewGeometryAnchors ?? 0) + 1;
                    return vertex;
                }
                refusals.Add("the view's own edge there has no vertex at the paper point");
            }
            // Every reason gathered along the way goes into one message. For example, "anchor edge
            // not found (unmatched, no visible view edge on the printed curve)".
            throw new NativeRefused("anchor edge not found ("
                + string.Join(", ", refusals) + ")");
        }

        // The endpoint of an edge that prints at the given paper point, if
        // either of its endpoints does.
        private IVertex VertexAt(IView view, IEdge edge, Point2 paper)
        {
            // Without a mapping from the edge to the sheet, its endpoints cannot be compared, and
            // no vertex is returned.
            MathTransform toSheet = SwViewCurves.EntityToSheet(view, edge);
            if (toSheet == null)
            {
                return null;
            }
            // The start vertex is tried first, so when both ends lie within tolerance the start
            // wins. A missing endpoint is skipped.
            foreach (object item in new object[] { edge.GetStartVertex(), edge.GetEndVertex() })
            {
                if (!(item is IVertex vertex))
                {
                    continue;
                }
                double[] sheet = Transform(toSheet, SwCom.Dbls(vertex.GetPoint()));
                double dx = sheet[0] * 1000 - paper.X;
                double dy = sheet[1] * 1000 - paper.Y;
                // VertexToleranceMm is 0.02. For example, a vertex printing at (50.01, 20.01)
                // against paper point (50, 20) is about 0.014 mm off and is accepted.
                if (Math.Sqrt(dx * dx + dy * dy) <= VertexToleranceMm)
                {
                    return vertex;
                }
            }
            return null;
        }

        // Resolves an anchor and leaves it selected on the sheet, ready for
        // the API's attach flow. Appended anchors must add exactly one entity
        // to the selection, which catches two anchors the model resolves to
        // the same entity.
        private object SelectAnchor(
            IView view,
            EdgeAnchor anchor,
            bool append,
            DrawingAnnotationRecord record,
            bool measured = false,
            List<object> alreadySelected = null)
        {
            object target = ResolveAnchor(view, anchor, record, measured);
            // IsSame returning 1 marks the same entity. A target an earlier anchor already
            // selected is returned without a second selection, so the count check below is not
            // applied to it.
            if (append && alreadySelected != null
                && alreadySelected.Any(selected => _sw.IsSame(selected, target) == 1))
            {
                // The drawing designates this very entity twice; it is
                // selected once.
                return target;
            }
            var selection = (ISelectionMgr)_drawing.SelectionManager;
            // Without append, the selection must hold exactly one entity afterwards. With append,
            // it must grow by exactly one from the count read here.
            int before = append ? selection.GetSelectedObjectCount2(-1) : 0;
            SelectData data = selection.CreateSelectData();
            data.View = (View)view;
            // The pick point is the anchor's paper point converted to sheet metres, in the given
            // view.
            data.X = anchor.PaperPoint.X / 1000;
            data.Y = anchor.PaperPoint.Y / 1000;
            data.Z = 0;
            // A model edge's copy is an IEntity; any other edge-like entity
            // in a view selects through its ISilhouetteEdge face.
            bool selected = target is IEntity entity
                ? entity.Select4(append, data)
                : ((ISilhouetteEdge)target).Select2(append, data);
            // A failed select, or a count other than before + 1, is refused. The message lists
            // what the selection holds, to show what SolidWorks answered with.
            if (!selected
                || selection.GetSelectedObjectCount2(-1) != before + 1)
            {
                throw new NativeRefused(
                    "the anchor " + (anchor.Vertex ? "vertex" : "edge")
                    + " could not be selected in the view (" + SelectionSummary()
                    + (append ? "; an earlier anchor may resolve to the same entity" : "") + ")");
            }
            return target;
        }

        private object[] SelectAnchors(
            IView view,
            EdgeAnchor[] anchors,
            DrawingAnnotationRecord record,
            bool measured = false)
        {
            // Anchors are selected in order: the first replaces the selection and each later one
            // is appended. The targets come back in anchor order so the caller can attach to them.
            var targets = new object[anchors.Length];
            var selected = new List<object>();
            for (int i = 0; i < anchors.Length; i++)
            {
                targets[i] = SelectAnchor(view, anchors[i], i > 0, record, measured, selected);
                selected.Add(targets[i]);
            }
            return targets;
        }

        private IAnnotation BuildDimension(
            DrawingAnnotation annotation,
            DimensionRequest request,
            IView view,
            DrawingAnnotationRecord record)
        {
            // An angular dimension is also tried from a point inside its
            // sector, with its anchors in both orders; the measured angle is
            // asserted either way.
            var attempts = new List<(Point2 Creation, bool Swap)>
                { (new Point2(request.TextPosition.X, request.TextPosition.Y), false) };
            // When AngularSector.CreationPoint gives a point inside the angle, three attempts run:
            // the planned text position, the sector point, and the sector point with the anchors
            // reversed.
            if (annotation.Kind == "angular_dimension"
                && AngularSector.CreationPoint(request, annotation.Graphics) is Point2 sector)
            {
                attempts.Add((sector, false));
                attempts.Add((sector, true));
            }
            // Only NativeRefused leads to another attempt. Any other exception leaves at once, and
            // when every attempt is refused, the last refusal is thrown.
            Exception last = null;
            foreach ((Point2 creation, bool swap) in attempts)
            {
                try
                {
                    return BuildDimensionAt(
                        annotation, request, view, record, creation, swap);
                }
                catch (NativeRefused r)
                {
                    last = r;
                    // With a single attempt the refusal is rethrown directly, keeping its original
                    // stack.
                    if (attempts.Count == 1)
                    {
                        throw;
                    }
                }
            }
            throw last;
        }

        private IAnnotation BuildDimensionAt(
            DrawingAnnotation annotation,
            DimensionRequest request,
            IView view,
            DrawingAnnotationRecord record,
            Point2 creation,
            bool swap)
        {
            // swap reverses the anchor order. measured: true lets a measured line anchor bind to a
            // view vertex on its printed curve.
            SelectAnchors(view, swap
                ? request.Anchors.Reverse().ToArray()
                : request.Anchors, record, measured: true);
            double x = creation.X / 1000;
            double y = creation.Y / 1000;
            object designated;
            // The kind picks the API call: diameter and radial have their own calls, angular uses
            // AddDimension2, and linear dimensions go by orientation. Any orientation other than
            // horizontal or vertical also uses AddDimension2.
            switch (annotation.Kind)
            {
                case "diameter_dimension":
                    designated = _drawing.AddDiameterDimension2(x, y, 0);
                    break;
                case "radius_dimension":
                    designated = _drawing.AddRadialDimension2(x, y, 0);
                    break;
                case "angular_dimension":
                    designated = _drawing.AddDimension2(x, y, 0);
                    break;
                default:
                    designated = request.Orientation == "horizontal"
                        ? _drawing.AddHorizontalDimension2(x, y, 0)
                        : request.Orientation == "vertical"
                            ? _drawing.AddVerticalDimension2(x, y, 0)
                            : _drawing.AddDimension2(x, y, 0);
                    break;
            }
            // A null result, or an object that is not a display dimension, is refused, with the
            // selection summary showing what was selected.
            var display = designated as IDisplayDimension;
            if (display == null)
            {
                throw new NativeRefused(
                    "SolidWorks did not create the dimension from " + SelectionSummary());
            }
            var ann = (IAnnotation)display.GetAnnotation();
            try
            {
                IDimension dimension = display.GetDimension2(0);
                bool angular = annotation.Kind == "angular_dimension";
                // SystemValue is in metres or radians. For example, 0.012 m reads 12 mm and must
                // be within 0.001 of ExpectedValue. The converted reading is recorded for the
                // reopen census.
                double measured = angular
                    ? dimension.SystemValue * 180 / Math.PI
                    : dimension.SystemValue * 1000;
                record.MeasuredValue = measured;
                if (Math.Abs(measured - request.ExpectedValue)
                    > (angular ? ValueToleranceDeg : ValueToleranceMm))
                {
                    throw new NativeRefused(
                        "the native dimension measures " + measured.ToString("R", CultureInfo.InvariantCulture)
                        + ", not " + request.ExpectedValue.ToString("R", CultureInfo.InvariantCulture));
                }
                // When the creation point differs from the planned text position by more than
                // 1e-9, the text is moved to its planned place and the angle is read again.
                if (angular
                    && (Math.Abs(creation.X - request.TextPosition.X) > CropToleranceM
                        || Math.Abs(creation.Y - request.TextPosition.Y) > CropToleranceM))
                {
                    // Moving the text to its planned place must not flip the
                    // angle it measures.
                    ann.SetPosition2(request.TextPosition.X / 1000, request.TextPosition.Y / 1000, 0);
                    double moved = dimension.SystemValue * 180 / Math.PI;
                    if (Math.Abs(moved - request.ExpectedValue) > ValueToleranceDeg)
                    {
                        throw new NativeRefused(
                            "moving the text to its planned position flipped the measured angle to "
                            + moved.ToString("R", CultureInfo.InvariantCulture));
                    }
                }
                // Tolerance, precision and text are formatted only after the value passed. Text
                // height comes last.
                FormatDimension(display, dimension, request, angular, measured);
                SetHeight(ann, annotation.TextHeight);
            }
            catch (Exception)
            {
                // Any failure deletes the half-built dimension, or hides it, before rethrowing, so
                // the fallback graphics do not sit beside a native copy.
                Discard(ann, annotation.Id);
                throw;
            }
            return ann;
        }

        // The dimension's tolerance, precision, reference parentheses,
        // prefix and suffix text and nominal override, each read back.
        private void FormatDimension(
            IDisplayDimension display,
            IDimension dimension,
            DimensionRequest request,
            bool angular,
            double measured)
        {
            DimensionTolerance tolerance = dimension.Tolerance;
            DimensionTolerancePlan plan = request.Tolerance;
            // Plan tolerances are in millimetres or degrees, and scale converts them to metres or
            // radians. For example, ±0.05 mm becomes ±0.00005 m.
            double scale = angular ? Math.PI / 180 : 0.001;
            string suffix = request.Suffix;
            int type = (int)swTolType_e.swTolNONE;
            double? lower = null;
            double? upper = null;
            switch (plan.Kind)
            {
                case "basic":
                    type = (int)swTolType_e.swTolBASIC;
                    tolerance.Type = type;
                    break;
                case "symmetric":
                    type = (int)swTolType_e.swTolSYMMETRIC;
                    tolerance.Type = type;
                    // Symmetric uses only Upper: the lower value is its negative.
                    upper = plan.Upper.Value * scale;
                    RequireTolerance(
                        tolerance.SetValues(-upper.Value, upper.Value), "symmetric");
                    break;
                case "bilateral":
                    type = (int)swTolType_e.swTolBILAT;
                    tolerance.Type = type;
                    lower = plan.Lower.Value * scale;
                    upper = plan.Upper.Value * scale;
                    RequireTolerance(
                        tolerance.SetValues(lower.Value, upper.Value), "bilateral");
                    break;
                case "limits":
                    // Limits are stored as offsets from the measured value.
                    type = (int)swTolType_e.swTolLIMIT;
                    tolerance.Type = type;
                    // Limits become offsets from the measured value. For example, measured 20 with
                    // limits 19.9 and 20.1 gives −0.1 and +0.1 mm, stored as −0.0001 and 0.0001 m.
                    lower = (plan.Lower.Value - measured) * scale;
                    upper = (plan.Upper.Value - measured) * scale;
                    RequireTolerance(
                        tolerance.SetValues(lower.Value, upper.Value), "limit");
                    break;
                case "fit":
                    type = (int)swTolType_e.swTolFIT;
                    tolerance.Type = type;
                    // Only the designation's first character decides. Upper case goes in the first
                    // fit slot, and anything else in the second.
                    bool ansi = char.IsUpper(plan.Designation[0]);
                    // An upper-case designation is a hole fit, a lower-case
                    // one a shaft fit; a fit SolidWorks refuses prints as
                    // suffix text.
                    if (!tolerance.SetFitValues(
                            ansi ? plan.Designation : "",
                            ansi ? "" : plan.Designation))
                    {
                        // A refused fit falls back to no tolerance, with the designation prepended
                        // to the suffix. For example, H7 with suffix " THRU" prints " H7 THRU".
                        type = (int)swTolType_e.swTolNONE;
                        tolerance.Type = type;
                        suffix = " " + plan.Designation + suffix;
                    }
                    break;
                case "none":
                    break;
                default:
                    throw new NativeRefused("tolerance " + plan.Kind + " has no native form");
            }
            // The tolerance type is read back in every case, including "none". Values set above
            // must then read back within 1e-12 of the metres or radians written.
            if (tolerance.Type != type)
            {
                throw new NativeRefused(
                    "SolidWorks did not take the " + plan.Kind + " tolerance");
            }
            if (upper != null && Math.Abs(tolerance.GetMaxValue() - upper.Value) > 1e-12)
            {
                throw new NativeRefused("the tolerance's upper value did not read back");
            }
            if (lower != null && Math.Abs(tolerance.GetMinValue() - lower.Value) > 1e-12)
            {
                throw new NativeRefused("the tolerance's lower value did not read back");
            }

            // The tolerance's decimals default to the dimension's own decimals. For example, a
            // plan with 2 decimals and no tolerance decimals uses 2 for both.
            int toleranceDecimals = plan.Decimals ?? request.Decimals;
            // A negative return from SetPrecision3 is taken as a refusal.
            if (display.SetPrecision3(request.Decimals, -1, toleranceDecimals, -1) < 0)
            {
                throw new NativeRefused("SolidWorks refused the dimension precision");
            }
            if (request.Reference)
            {
                display.ShowParenthesis = true;
                if (!display.ShowParenthesis)
                {
                    throw new NativeRefused("the reference parentheses did not take");
                }
            }
            if (request.Prefix != null)
            {
                // Text SolidWorks already holds stays after the plan's prefix. For example, an
                // existing "Ø" with plan prefix "2X " becomes "2X Ø".
                string existing = display.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix) ?? "";
                // A prefix SolidWorks already holds stays after the plan's own.
                SetDimensionText(display,
                    swDimensionTextParts_e.swDimensionTextPrefix,
                    request.Prefix + existing, "prefix");
            }
            if (suffix != null)
            {
                SetDimensionText(display,
                    swDimensionTextParts_e.swDimensionTextSuffix, suffix, "suffix");
            }
            if (request.Override != null)
            {
                // The override is parsed with the invariant culture as millimetres or degrees and
                // set in metres or radians. A parse error is a FormatException, not a refusal, so
                // it propagates.
                double value = double.Parse(request.Override, CultureInfo.InvariantCulture);
                if (!display.SetOverride(true, angular ? value * Math.PI / 180 : value / 1000))
                {
                    throw new NativeRefused(
                        "SolidWorks refused the specified nominal override");
                }
            }
        }

        // Writes a dimension's text and asserts it reads back exactly.
        private static void SetDimensionText(
            IDisplayDimension display,
            swDimensionTextParts_e part,
            string text,
            string what)
        {
            // An absent read is treated as empty text, so planning an empty string for a part that
            // reads null still passes.
            display.SetText((int)part, text);
            if ((display.GetText((int)part) ?? "") != text)
            {
                throw new NativeRefused("the dimension " + what + " did not read back as planned");
            }
        }

        // Which entities a selection holds, named by their type: a refusal
        // message must say what SolidWorks answered with.
        private string SelectionSummary()
        {
            var selection = (ISelectionMgr)_drawing.SelectionManager;
            // Selection indexes start at 1. The result reads, for example, "2 selected
            // (swSelEDGES, swSelVERTICES)".
            int count = selection.GetSelectedObjectCount2(-1);
            var kinds = new List<string>();
            for (int i = 1; i <= count; i++)
            {
                kinds.Add(((swSelectType_e)selection.GetSelectedObjectType3(i, -1)).ToString());
            }
            return count + " selected (" + string.Join(", ", kinds) + ")";
        }

        private static void RequireTolerance(bool ok, string kind)
        {
            if (!ok)
            {
                throw new NativeRefused("SolidWorks refused the " + kind + " tolerance values");
            }
        }

        private IAnnotation BuildTable(
            DrawingAnnotation annotation,
            TableRequest request,
            DrawingAnnotationRecord record)
        {
            int columns = request.Columns.Length;
            // One extra row holds the title above the plan's cell rows.
            int rows = request.Cells.Length + 1;
            // The anchor position is passed in sheet metres. The title and cells are then written
            // into an empty grid of the planned size.
            ITableAnnotation table = _dd.InsertTableAnnotation2(
                false, request.Position.X / 1000, request.Position.Y / 1000, 1,
                "", rows, columns);
            if (table == null)
            {
                throw new NativeRefused("SolidWorks did not create the table");
            }
            var ann = (IAnnotation)table.GetAnnotation();
            try
            {
                // The table must hold exactly the requested grid before anything is written. For
                // example, 3 cell rows and 4 columns must read 4x4.
                if (table.RowCount != rows || table.ColumnCount != columns)
                {
                    throw new NativeRefused(
                        "SolidWorks holds " + table.RowCount + "x" + table.ColumnCount
                        + " cells, not " + rows + "x" + columns);
                }
                // The title row's cells merge into one.
                if (columns > 1 && !table.MergeCells(0, 0, 0, columns - 1))
                {
                    throw new NativeRefused("SolidWorks would not merge the title row");
                }
                // Newlines in the title become CR LF for SolidWorks text. Cell text is written
                // exactly as given and must read back unchanged.
                SetCellText(table, 0, 0, request.Title.Replace("\n", "\r\n"), "title");
                for (int r = 0; r < request.Cells.Length; r++)
                {
                    for (int c = 0; c < columns; c++)
                    {
                        // Row r of the plan is table row r + 1. Each plan row must have one entry
                        // per column.
                        SetCellText(table, r + 1, c, request.Cells[r][c], "cell " + r + "," + c);
                    }
                }

                var format = table.GetTextFormat();
                if (format == null)
                {
                    throw new NativeRefused("the table carries no text format");
                }
                // The height goes to the whole table and is read back from the first data cell
                // within 2e-5 m, that is 0.02 mm. For example, 3.5 mm is written as 0.0035.
                format.CharHeight = request.TextHeight / 1000;
                if (!table.SetTextFormat(false, (TextFormat)format))
                {
                    throw new NativeRefused("SolidWorks refused the table's text height");
                }
                var cellFormat = table.GetCellTextFormat(1, 0);
                if (cellFormat == null
                    || Math.Abs(cellFormat.CharHeight - request.TextHeight / 1000) > 2e-5)
                {
                    throw new NativeRefused(
                        "the table's text height reads "
                        + (cellFormat == null ? "<none>" : Mm(cellFormat.CharHeight))
                        + " mm, not " + Mm(request.TextHeight / 1000));
                }

                const int resize = 0;
                for (int c = 0; c < columns; c++)
                {
                    // Each column width is read back within 0.02 mm. For example, a 30 mm column
                    // must read between 29.98 and 30.02.
                    table.SetColumnWidth(c, request.Columns[c] / 1000, resize);
                    if (Math.Abs(table.GetColumnWidth(c) - request.Columns[c] / 1000) > 2e-5)
                    {
                        throw new NativeRefused(
                            "column " + c + "'s width reads " + Mm(table.GetColumnWidth(c))
                            + " mm, not " + Mm(request.Columns[c] / 1000));
                    }
                }
                // RowHeight returns what the table holds after the request, so the comparison
                // checks what SolidWorks actually kept.
                double titleHeight = RowHeight(table, 0, request.TitleHeight / 1000);
                if (Math.Abs(titleHeight - request.TitleHeight / 1000) > 2e-5)
                {
                    throw new NativeRefused(
                        "the title row's height reads " + Mm(titleHeight)
                        + " mm, not " + Mm(request.TitleHeight / 1000));
                }
                for (int r = 0; r < request.Cells.Length; r++)
                {
                    double got = RowHeight(table, r + 1, request.RowHeight / 1000);
                    if (Math.Abs(got - request.RowHeight / 1000) > 2e-5)
                    {
                        throw new NativeRefused(
                            "row " + (r + 1) + "'s height reads " + Mm(got)
                            + " mm, not " + Mm(request.RowHeight / 1000));
                    }
                }

                // Each cell's own justification is set and read back; a cell
                // that will not keep it is noted, not fatal.
                try
                {
                    // The same justification codes are written to every cell, the title row
                    // included. The note's wording calls them centred text.
                    int horizontal = 2;
                    int vertical = 1;
                    int refused = 0;
                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < columns; c++)
                        {
                            table.set_CellTextHorizontalJustification(r, c, horizontal);
                            table.set_CellTextVerticalJustification(r, c, vertical);
                            if (table.get_CellTextHorizontalJustification(r, c) != horizontal
                                || table.get_CellTextVerticalJustification(r, c) != vertical)
                            {
                                refused++;
                            }
                        }
                    }
                    if (refused > 0)
                    {
                        _report.Notes.Add(
                            "table " + annotation.Id + ": " + refused
                            + " cell(s) did not keep centred text");
                    }
                }
                catch (Exception e) when (IsComRefusal(e))
                {
                    _report.Notes.Add(
                        "table " + annotation.Id + " keeps SolidWorks' own cell justification: "
                        + Describe(e));
                }

                // The anchor is set last, after widths and heights have changed, and must then
                // read back within TableToleranceMm.
                ann.SetPosition2(request.Position.X / 1000, request.Position.Y / 1000, 0);
                double[] anchorAt = SwCom.Dbls(ann.GetPosition());
                double dx = anchorAt[0] * 1000 - request.Position.X;
                double dy = anchorAt[1] * 1000 - request.Position.Y;
                if (Math.Sqrt(dx * dx + dy * dy) > TableToleranceMm)
                {
                    throw new NativeRefused(
                        "the table's anchor did not read back ("
                        + (anchorAt[0] * 1000).ToString("0.###", CultureInfo.InvariantCulture) + ", "
                        + (anchorAt[1] * 1000).ToString("0.###", CultureInfo.InvariantCulture) + ")");
                }
            }
            catch (Exception)
            {
                Discard(ann, annotation.Id);
                throw;
            }
            return ann;
        }

        // Sets a table row's height and reads back what the table actually holds.
        private static double RowHeight(ITableAnnotation table, int row, double heightM)
        {
            // The row is set and its height read straight back. A mismatch is judged by the
            // caller.
            table.SetRowHeight(row, heightM, 0);
            return table.GetRowHeight(row);
        }

        private static string Mm(double metres) => (metres * 1000).ToString("0.###", CultureInfo.InvariantCulture);

        private static void SetCellText(ITableAnnotation table, int row, int column, string text, string what)
        {
            table.set_Text2(row, column, false, text);
            if ((table.get_Text2(row, column, false) ?? "") != text)
            {
                throw new NativeRefused("the table's " + what + " did not read back");
            }
        }

        // A native datum feature symbol on its selected anchor, carrying the
        // plan's own label and attached to the model geometry.
        private IAnnotation BuildDatum(
            DrawingAnnotation annotation,
            DatumRequest request,
            IView view,
            DrawingAnnotationRecord record)
        {
            // The single anchor is selected alone before insertion. The tag must then report at
            // least one attached entity.
            SelectAnchor(view, request.Anchor, false, record);
            var tag = _drawing.InsertDatumTag2() as IDatumTag;
            if (tag == null)
            {
                throw new NativeRefused("SolidWorks did not create the datum feature symbol");
            }
            var ann = (IAnnotation)tag.GetAnnotation();
            try
            {
                // The label must be accepted and must read back identical.
                if (!tag.SetLabel(request.Label) || tag.GetLabel() != request.Label)
                {
                    throw new NativeRefused("the datum label did not take");
                }
                ann.SetPosition2(request.TextPosition.X / 1000, request.TextPosition.Y / 1000, 0);
                RequireAttached(ann, 1);
                SetHeight(ann, annotation.TextHeight);
            }
            catch (Exception)
            {
                Discard(ann, annotation.Id);
                throw;
            }
            return ann;
        }

        // A native weld symbol: the arrow and the other-side text, the field
        // and all-around flags and the leader to the joint, each read back.
        // If SolidWorks cannot hold that exact symbol, it falls back to
        // graphics.
        private IAnnotation BuildWeld(
            DrawingAnnotation annotation,
            WeldRequest request,
            IView view,
            DrawingAnnotationRecord record)
        {
            // An ISO drawing always refuses the native weld symbol, so weld symbols on ISO sheets
            // print as graphics.
            if (_plan.Standard == "ISO")
            {
                throw new NativeRefused("an ISO-detailed drawing draws weld symbols as ISO 2553 system A");
            }
            // Comparing the counter before and after the selection tells whether the joint bound
            // to the view's printed edge or to the model edge. Only the log line uses the result.
            int attachments = record.ViewGeometryAnchors ?? 0;
            object target = SelectAnchor(view, request.Anchor, false, record);
            string printed = (record.ViewGeometryAnchors ?? 0) != attachments
                ? "the edge SolidWorks prints on the joint"
                : "the joint's own edge";
            var weld = _drawing.InsertWeldSymbol3() as IWeldSymbol;
            if (weld == null)
            {
                throw new NativeRefused("SolidWorks did not create the weld symbol");
            }
            var ann = (IAnnotation)weld.GetAnnotation();
            try
            {
                // The arrow side is the bottom of the symbol, the other side
                // its top.
                SetWeldSide(weld, false, request.Arrow, "arrow");
                SetWeldSide(weld, true, request.Other, "other");
                if (!weld.SetPeripheral(request.AllAround)
                    || weld.GetPeripheral() != request.AllAround)
                {
                    throw new NativeRefused("the weld's all-around symbol did not read back");
                }
                // The field flag maps to 2 when set and 1 otherwise, and must read back.
                int field = request.Field ? 2 : 1;
                if (!weld.SetFieldWeld(field) || weld.GetFieldWeld() != field)
                {
                    throw new NativeRefused("the weld's field flag did not read back");
                }
                // The symbol is placed before the attachment checks, so the leader is judged from
                // its final position.
                ann.SetPosition2(request.TextPosition.X / 1000, request.TextPosition.Y / 1000, 0);
                if (!weld.IsAttached())
                {
                    throw new NativeRefused("the weld symbol has no leader to the joint");
                }
                RequireAttached(ann, 1);
                // The attached entities must include the very entity selected for the joint,
                // compared with IsSame.
                if (!SwCom.Objs(ann.GetAttachedEntities3()).Any(entity => _sw.IsSame(entity, target) == 1))
                {
                    throw new NativeRefused("the weld symbol is not attached to the joint edge");
                }
                SetHeight(ann, annotation.TextHeight);
                Log("weld " + annotation.Id + " on " + printed + ": " + WeldReadback(weld, ann));
            }
            catch (Exception)
            {
                Discard(ann, annotation.Id);
                throw;
            }
            return ann;
        }

        // One side's size text, fillet mark and welding process, with every
        // slot read back afterwards: a slot that differs from the plan is a
        // mark the plan did not ask for.
        private static void SetWeldSide(
            IWeldSymbol weld,
            bool top,
            WeldSide side,
            string what)
        {
            // An absent side writes empty text and no fillet mark, and a refused write is
            // tolerated only for an absent side. Top reads back slots 1 to 3 and the bottom slots
            // 5 to 7, in the order size, fillet, process.
            string size = side?.Size ?? "";
            string fillet = side == null ? "" : AnsiFillet;
            string process = side?.Segment ?? "";
            bool applied = weld.SetText(top, size, fillet, process, "", 1);
            if (!applied && side != null)
            {
                throw new NativeRefused("SolidWorks refused the weld's " + what + "-side text");
            }
            int[] slots = top ? new[] { 1, 2, 3 } : new[] { 5, 6, 7 };
            string[] planned = { size, fillet, process };
            for (int i = 0; i < slots.Length; i++)
            {
                // A null slot reads as empty, so an absent side passes only when all three of its
                // slots are empty.
                string read = weld.GetText(slots[i]) ?? "";
                if (read != planned[i])
                {
                    throw new NativeRefused(
                        "the weld's " + what + "-side " + (swWeldSymbolTextTypes_e)slots[i] + " reads '"
                        + read + "', not '" + planned[i] + "'");
                }
            }
        }

        private static string WeldReadback(IWeldSymbol weld, IAnnotation ann)
        {
            var parts = new List<string>();
            // Every slot of the text-type enum is read for the log, along with the symbol's counts
            // and its position in millimetres.
            foreach (swWeldSymbolTextTypes_e slot in Enum.GetValues(typeof(swWeldSymbolTextTypes_e)))
            {
                parts.Add(slot + "='" + weld.GetText((int)slot) + "'");
            }
            double[] at = SwCom.Dbls(ann.GetPosition());
            parts.Add("symmetric=" + weld.GetSymmetric());
            parts.Add("triangles=" + weld.GetTriangleCount());
            parts.Add("lines=" + weld.GetLineCount());
            parts.Add("leaders=" + weld.GetLeaderCount());
            parts.Add("position=(" + Mm(at[0]) + ", " + Mm(at[1]) + ")");
            return string.Join(" ", parts);
        }

        // A native feature control frame: rows seeded through the legacy
        // calls, joined as composites where the plan's row has no symbol of
        // its own, converted to the 2022 format and then given each row's
        // exact symbol XML, read back.
        private IAnnotation BuildFrame(
            DrawingAnnotation annotation,
            FrameRequest request,
            IView view,
            DrawingAnnotationRecord record)
        {
            // The targets are kept to attach once the frame is complete.
            object[] targets = SelectAnchors(view, request.Anchors, record);
            var gtol = _drawing.InsertGtol() as IGtol;
            if (gtol == null)
            {
                throw new NativeRefused("SolidWorks did not create the feature control frame");
            }
            var ann = (IAnnotation)gtol.GetAnnotation();
            try
            {
                // GtolFrameXml.Seed gives each row's symbol and value text. A later row with no
                // symbol repeats the previous row's symbol and is joined to it as a composite.
                string previous = "";
                for (int i = 0; i < request.Frames.Length; i++)
                {
                    Tuple<string, string> seed = GtolFrameXml.Seed(request.Frames[i]);
                    bool composite = i > 0 && seed.Item1.Length == 0;
                    string symbols = composite ? previous : seed.Item1;
                    // Rows are 1-based. The symbol text is wrapped in angle brackets when there is
                    // one, and left empty otherwise.
                    gtol.SetFrameSymbols2((short)(i + 1),
                        symbols.Length == 0 ? "" : "<" + symbols + ">",
                        false, "", false, "", "", "", "");
                    if (!gtol.SetFrameValues2((short)(i + 1), seed.Item2, "", "", "", ""))
                    {
                        throw new NativeRefused(
                            "SolidWorks would not seed frame row " + (i + 1));
                    }
                    if (composite)
                    {
                        // The row index passed is i, which is the earlier of the two joined rows
                        // in 1-based numbering (rows i and i + 1). It must read back as composite.
                        gtol.SetCompositeFrame2(true, (short)i);
                        if (!gtol.GetCompositeFrame2((short)i))
                        {
                            throw new NativeRefused(
                                "SolidWorks would not join frame rows " + i + " and "
                                + (i + 1) + " as a composite");
                        }
                    }
                    previous = symbols;
                }
                // The frame must convert. A non-zero result from ConvertFormat is a refusal.
                if (!gtol.CanConvertFormat() || gtol.ConvertFormat() != 0)
                {
                    throw new NativeRefused("the frame would not convert to the SolidWorks 2022 format");
                }
                // The conversion must keep at least as many rows as were seeded. Extra rows are
                // removed below.
                if (gtol.GetFrameCount() < request.Frames.Length)
                {
                    throw new NativeRefused(
                        "SolidWorks holds " + gtol.GetFrameCount() + " of the "
                        + request.Frames.Length + " seeded frame rows");
                }
                // Frames beyond the plan's own are removed from the end.
                while (gtol.GetFrameCount() > request.Frames.Length)
                {
                    // Each deletion removes the last row and must lower the count, so the loop
                    // always ends or refuses.
                    int before = gtol.GetFrameCount();
                    if (!gtol.DeleteFrame(before) || gtol.GetFrameCount() >= before)
                    {
                        throw new NativeRefused("SolidWorks would not remove an extra frame row");
                    }
                }
                // Each row then receives the plan's exact symbol XML, and GtolFrameXml.SameContent
                // compares the XML that SolidWorks returns.
                for (int i = 0; i < request.Frames.Length; i++)
                {
                    var seedFrame = gtol.GetFrame(i + 1) as IGtolFrame;
                    if (seedFrame == null)
                    {
                        throw new NativeRefused(
                            "the frame is not in the SolidWorks 2022 format");
                    }
                    if (!seedFrame.SetSymbolXml(request.Frames[i]))
                    {
                        throw new NativeRefused(
                            "SolidWorks rejected frame row " + (i + 1));
                    }
                    string band = seedFrame.GetSymbolXml();
                    if (!GtolFrameXml.SameContent(request.Frames[i], band))
                    {
                        throw new NativeRefused(
                            "frame row " + (i + 1) + " did not read back as planned: " + band);
                    }
                }
                // Below-frame texts go in at 1-based positions in plan order.
                for (int i = 0; i < request.Below.Length; i++)
                {
                    if (!gtol.InsertBelowFrameTextAt(i + 1, request.Below[i]))
                    {
                        throw new NativeRefused("SolidWorks refused the text below the frame");
                    }
                }

                ann.SetPosition2(request.TextPosition.X / 1000, request.TextPosition.Y / 1000, 0);
                // A scope gives the frame the all-around leader. "all_over" also sets the all-over
                // symbol, and both must read back.
                if (request.Scope != null)
                {
                    int leader = ann.SetLeader3(2, 0, true, false, true, false);
                    if (leader != 0)
                    {
                        throw new NativeRefused(
                            "SolidWorks would not give the frame its all-around leader (" + leader + ")");
                    }
                    if (!gtol.GetAllAround())
                    {
                        throw new NativeRefused("the all-around leader symbol did not read back");
                    }
                    if (request.Scope == "all_over")
                    {
                        gtol.SetAllOver(true);
                        if (!gtol.GetAllOver())
                        {
                            throw new NativeRefused("the all-over leader symbol did not read back");
                        }
                    }
                }
                // Attachments come last, after position and leader are set.
                AttachAll(ann, targets);
                SetHeight(ann, annotation.TextHeight);
            }
            catch (Exception)
            {
                Discard(ann, annotation.Id);
                throw;
            }
            return ann;
        }

        private IAnnotation BuildNote(
            DrawingAnnotation annotation,
            NoteRequest request,
            IView view,
            DrawingAnnotationRecord record)
        {
            // A note with no anchors selects nothing and is placed without a leader. AttachAll is
            // then skipped.
            object[] targets = SelectAnchors(view, request.Anchors, record);
            var note = _drawing.InsertNote(request.Text.Replace("\n", "\r\n"))
                as INote;
            if (note == null)
            {
                throw new NativeRefused("SolidWorks did not create the note");
            }
            var ann = (IAnnotation)note.GetAnnotation();
            try
            {
                note.SetTextJustification(
                    (int)swTextJustification_e.swTextJustificationLeft);
                SetHeight(ann, request.Height);
                ann.SetPosition2(
                    request.TextPosition.X / 1000, request.TextPosition.Y / 1000, 0);
                if (targets.Length > 0)
                {
                    AttachAll(ann, targets);
                }
                // The entry note is built after the main note is placed. If it fails, the catch
                // below also discards the main note, so the whole annotation falls back together.
                if (request.Entry != null)
                {
                    record.EntrySolidWorksName = BuildEntry(
                        annotation, request, view, record);
                }
            }
            catch (Exception)
            {
                Discard(ann, annotation.Id);
                throw;
            }
            return ann;
        }

        // A callout note drawn on its own, with its own leader to its anchor.
        private string BuildEntry(
            DrawingAnnotation annotation,
            NoteRequest request,
            IView view,
            DrawingAnnotationRecord record)
        {
            EntryNote entry = request.Entry;
            // Cleared so the entry's anchor is selected alone, without the main note's anchors.
            _drawing.ClearSelection2(true);
            SelectAnchor(view, entry.Anchor, false, record);
            var note = _drawing.InsertNote(entry.Text) as INote;
            if (note == null)
            {
                throw new NativeRefused("SolidWorks did not create the entry note");
            }
            var ann = (IAnnotation)note.GetAnnotation();
            try
            {
                note.SetTextJustification(
                    (int)swTextJustification_e.swTextJustificationLeft);
                SetHeight(ann, request.Height);
                ann.SetPosition2(entry.TextPosition.X / 1000, entry.TextPosition.Y / 1000, 0);
                // The entry note must be attached to at least one entity, or it is discarded and
                // refused.
                RequireAttached(ann, 1);
            }
            catch (Exception)
            {
                Discard(ann, annotation.Id + " (entry)");
                throw;
            }
            // Recolored here because BuildAnnotation recolors only the main note. Its name is
            // returned for the census's entry check.
            Blacken(ann, annotation.Id + " (entry)");
            return ann.GetName();
        }

        // Attaches the annotation to each distinct target, unless it already
        // holds as many attachments.
        private void AttachAll(IAnnotation ann, object[] targets)
        {
            // Duplicates are dropped by IsSame. For example, three targets where two are the same
            // edge need only two attachments.
            var distinct = new List<object>();
            foreach (object target in targets)
            {
                if (!distinct.Any(held => _sw.IsSame(held, target) == 1))
                {
                    distinct.Add(target);
                }
            }
            // If insertion already attached at least as many entities as there are distinct
            // targets, nothing is set.
            if (ann.GetAttachedEntityCount3() >= distinct.Count)
            {
                return;
            }
            ann.SetAttachedEntities(distinct.ToArray());
            int attached = ann.GetAttachedEntityCount3();
            if (attached < distinct.Count)
            {
                throw new NativeRefused(
                    "the annotation attached " + attached + " of its " + distinct.Count + " leaders");
            }
        }

        private static void RequireAttached(IAnnotation ann, int minimum)
        {
            if (ann.GetAttachedEntityCount3() < minimum)
            {
                throw new NativeRefused("the annotation is not attached to model geometry");
            }
        }

        private static void SetHeight(IAnnotation ann, double heightMm)
        {
            var format = ann.GetTextFormat(0) as ITextFormat;
            if (format == null)
            {
                return;   // no text format: SolidWorks' own size is kept
            }
            // Height is given in millimetres and set in metres on the annotation's first text
            // format.
            format.CharHeight = heightMm / 1000;
            ann.SetTextFormat(0, false, format);
        }

        // Each annotation is selected alone before deletion.
        private bool Delete(IAnnotation ann)
        {
            _drawing.ClearSelection2(true);
            bool selected = ann.Select3(false, null);
            bool deleted = selected && _drawing.Extension.DeleteSelection2(
                (int)swDeleteSelectionOptions_e.swDelete_Children);
            _drawing.ClearSelection2(true);
            return deleted;
        }

        private void Discard(IAnnotation ann, string id)
        {
            try
            {
                // Deletion comes first. If it fails or is refused, the annotation is hidden, and
                // if hiding is refused too, a note records it. Any exception that is not a refusal
                // propagates.
                if (Delete(ann))
                {
                    return;
                }
            }
            catch (Exception e) when (IsComRefusal(e))
            {
            }
            try
            {
                ann.Visible = AnnotationHidden;
                _report.Notes.Add("annotation " + id + ": the refused native attempt would not delete and is hidden");
            }
            catch (Exception e) when (IsComRefusal(e))
            {
                _report.Notes.Add("annotation " + id + ": the refused native attempt would neither delete nor hide");
            }
        }

        // Draws one native center mark at each planned circle centre. A
        // circle the API will not accept a mark for is recorded and its mark
        // printed as plain ink.
        private void MarkCenters(DrawingView view, IView swView, DrawingViewRecord record)
        {
            // The counts are reset for this view. The native and ink counts are filled at the end
            // from what happened.
            record.CenterMarksPlanned = view.CenterMarks.Length;
            record.CenterMarksNative = 0;
            record.CenterMarksInk = 0;
            if (view.CenterMarks.Length == 0)
            {
                return;
            }
            // The view's visible circles, each with its native edge and its
            // sheet centre and radius, gathered once: a mark is matched to a
            // circle by position, never by order.
            var circles = new List<Tuple<IEdge, double[], double>>();
            // Each visible edge for which SwViewCurves.EndOnCircle returns a circle is kept, with
            // its sheet centre and radius in metres.
            try
            {
                foreach (SwViewCurves.VisibleEntity item in SwViewCurves.VisibleEntities(
                             swView, (int)swSelectType_e.swSelEDGES))
                {
                    SwWatchdog.BeatCurrent("center marks " + view.Id);
                    if (!(item.Entity is IEdge edge))
                    {
                        continue;
                    }
                    SheetCurve curve = SwViewCurves.EndOnCircle(edge, item.ToSheet, _math);
                    if (curve != null)
                    {
                        circles.Add(Tuple.Create(edge, new[] { curve.CX, curve.CY }, curve.Radius));
                    }
                }
                // The view is activated for the selections and insertions below.
                _dd.ActivateView(swView.GetName2());
            }
            catch (Exception e) when (IsComRefusal(e))
            {
                // A refusal while collecting circles leaves none. Every mark then prints as ink
                // and is reported as having no end-on circle.
                circles.Clear();
            }

            var ink = new List<CenterMarkPlan>();
            foreach (CenterMarkPlan mark in view.CenterMarks)
            {
                SwWatchdog.BeatCurrent("center marks " + view.Id);
                // The first collected circle within 0.05 mm of the planned centre, on both axes,
                // takes the mark.
                Tuple<IEdge, double[], double> circle = circles.FirstOrDefault(
                    c => Near(c.Item2, mark.Center));
                string inserted = null;
                if (circle != null)
                {
                    try
                    {
                        inserted = InsertCenterMark(swView, circle.Item1, circle.Item2, circle.Item3, mark);
                    }
                    catch (Exception e) when (IsComRefusal(e))
                    {
                        inserted = null;
                    }
                }
                // A mark with no circle, or one SolidWorks would not mark, is queued as ink. A
                // native mark's name is recorded for ownership and the census.
                if (inserted == null)
                {
                    ink.Add(mark);
                }
                else
                {
                    record.CenterMarkNames.Add(inserted);
                }
            }
            _drawing.ClearSelection2(true);

            record.CenterMarksNative = record.CenterMarkNames.Count;
            record.CenterMarksInk = ink.Count;
            if (ink.Count > 0)
            {
                _viewInk.Add(CenterMarkInk(ink));
                // Marks with no circle in tolerance are counted apart from circles SolidWorks
                // refused. For example, 3 ink marks with 1 lacking a circle read "2 circle(s)
                // SolidWorks would not mark, 1 with no end-on circle".
                int atEdge = ink.Count(m => !circles.Any(c => Near(c.Item2, m.Center)));
                _report.Notes.Add("view " + view.Id + ": " + ink.Count
                    + " center mark(s) print as ink ("
                    + (ink.Count - atEdge) + " circle(s) SolidWorks would not mark, "
                    + atEdge + " with no end-on circle in the view)");
            }
        }

        /// <summary>
        /// Compares a sheet centre in metres with a planned centre in millimetres, per axis. For
        /// example, (0.05003, 0.02) against (50, 20) is off by 0.03 mm and counts as near.
        /// </summary>
        private static bool Near(double[] sheet, Point2 planned) =>
            Math.Abs(sheet[0] * 1000 - planned.X) <= CenterMarkToleranceMm
            && Math.Abs(sheet[1] * 1000 - planned.Y) <= CenterMarkToleranceMm;

        // One mark: the circle edge selected on the sheet, then the mark
        // inserted and verified to sit at the plan's own centre.
        private string InsertCenterMark(
            IView swView,
            IEdge edge,
            double[] center,
            double radius,
            CenterMarkPlan mark)
        {
            _drawing.ClearSelection2(true);
            SelectData select = ((ISelectionMgr)_drawing.SelectionManager).CreateSelectData();
            select.View = (View)swView;
            // A point on the circle edge selects the edge itself.
            select.X = center[0] + radius;
            // The pick point is the circle's rightmost point on the sheet. A failed select means
            // no mark.
            select.Y = center[1];
            select.Z = 0;
            if (!((IEntity)edge).Select4(false, select))
            {
                return null;
            }
            // The mark is inserted on the selected edge. A null result gives up with no mark, and
            // the circle's mark prints as ink.
            var designated = _dd.InsertCenterMark3(
                2, false, false) as ICenterMark;
            _drawing.ClearSelection2(true);
            if (designated == null)
            {
                return null;
            }
            var ann = designated.GetAnnotation();
            // The mark must report exactly one centre within tolerance of the plan. Otherwise it
            // is discarded and the caller prints ink.
            List<double[]> pressed = CenterMarkCentres(designated, swView);
            if (pressed.Count == 1
                && Math.Abs(pressed[0][0] - mark.Center.X) <= CenterMarkToleranceMm
                && Math.Abs(pressed[0][1] - mark.Center.Y) <= CenterMarkToleranceMm)
            {
                return ann.GetName();
            }
            Discard(ann, "center mark at " + mark.Center);
            return null;
        }

        // The inserted mark's centres in sheet millimetres, one per group the
        // mark carries. An empty list is refused by the centre check.
        private List<double[]> CenterMarkCentres(ICenterMark mark, IView swView)
        {
            var centres = new List<double[]>();
            if (!(swView.GetSketch() is ISketch sketch))
            {
                return centres;
            }
            // Each position is mapped by the inverse of the sketch's model-to-sketch transform and
            // converted to millimetres.
            MathTransform modelToSketch = (MathTransform)sketch.ModelToSketchTransform.Inverse();
            // At least one group is read, even when GroupCount is zero.
            int groups = Math.Max(1, mark.GroupCount);
            for (int i = 0; i < groups; i++)
            {
                double[] po = SwCom.Dbls(mark.GetPosition(i));
                // A position with fewer than two numbers is skipped, leaving the list short.
                // InsertCenterMark's one-centre check then refuses the mark.
                if (po.Length >= 2)
                {
                    double[] sketchPoint = Transform(modelToSketch, po[0], po[1], 0);
                    centres.Add(new[] { sketchPoint[0] * 1000, sketchPoint[1] * 1000 });
                }
            }
            return centres;
        }

        private static DrawingGraphics CenterMarkInk(IEnumerable<CenterMarkPlan> marks)
        {
            var lines = new List<double[]>();
            foreach (CenterMarkPlan mark in marks)
            {
                // Each mark becomes two lines in the "center" style, crossing at its centre with
                // Arm reaching each way. For example, centre (40, 30) with arm 5 gives 35–45
                // across and 25–35 up.
                double cx = mark.Center.X, cy = mark.Center.Y, r = mark.Arm;
                lines.Add(new[] { cx - r, cy, cx + r, cy });
                lines.Add(new[] { cx, cy - r, cx, cy + r });
            }
            return new DrawingGraphics
            {
                Strokes = new[]
                {
                    new StrokeGroup
                    {
                        Style = "center",
                        Lines = lines.ToArray(),
                        Arcs = new double[0][],
                        Circles = new double[0][],
                    },
                },
            };
        }

        // Linework of the views that print as graphics, drawn once all of a
        // sheet's views are built.
        private readonly List<DrawingGraphics> _viewInk = new List<DrawingGraphics>();

        // Sheet ink is work the supervisor watches like any other: one beat per
        // InkItemsPerBeat items, never one per item.
        private const int InkItemsPerBeat = 256;
        /// <summary>
        /// Counts ink items across the whole export, not per sheet.
        /// </summary>
        private int _inkItems;

        private void InkItem()
        {
            // Beats on every 256th item: the 256th, 512th and so on.
            if (++_inkItems % InkItemsPerBeat == 0)
            {
                SwWatchdog.BeatCurrent("sheet ink");
            }
        }

        /// <summary>
        /// Names of the layers created so far. Each layer is created once and reused.
        /// </summary>
        private readonly HashSet<string> _layers = new HashSet<string>();

        /// <summary>
        /// Hatch pattern names tried in order until one produces a boundary hatch.
        /// </summary>
        private static readonly string[] SolidHatchNames = { "SOLID", "Solid" };
        /// <summary>
        /// Empty while no pattern has worked, the working name once one has, and null once none
        /// worked.
        /// </summary>
        private string _solidHatch = "";

        /// <summary>
        /// Each stroke style maps to a layer name, a line style and a line weight. A style missing
        /// here makes Layer throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, int, int>> StrokeLayers
            = new Dictionary<string, Tuple<string, int, int>>
        {
            { "visible", Tuple.Create("CADX-VISIBLE", (int)swLineStyles_e.swLineCONTINUOUS, (int)swLineWeights_e.swLW_THICK) },
            { "thin", Tuple.Create("CADX-THIN", (int)swLineStyles_e.swLineCONTINUOUS, (int)swLineWeights_e.swLW_THIN) },
            { "hidden", Tuple.Create("CADX-HIDDEN", (int)swLineStyles_e.swLineHIDDEN, (int)swLineWeights_e.swLW_THIN) },
            { "center", Tuple.Create("CADX-CENTER", (int)swLineStyles_e.swLineCENTER, (int)swLineWeights_e.swLW_THIN) },
            { "section", Tuple.Create("CADX-SECTION", (int)swLineStyles_e.swLineCONTINUOUS, (int)swLineWeights_e.swLW_THIN) },
        };

        private string Layer(string style)
        {
            Tuple<string, int, int> definition = StrokeLayers[style];
            // The layer is created the first time its name is added to _layers, and simply
            // returned after that.
            if (_layers.Add(definition.Item1))
            {
                _dd.CreateLayer2(definition.Item1,
                    "printed drawing ink (" + style + ")", 0,
                    definition.Item2, definition.Item3, true, true);
            }
            return definition.Item1;
        }

        // Where the sheet format is editable the frame and title block go on
        // it, otherwise on the sheet.
        private void DrawFurniture(DrawingSheet sheet)
        {
            // Empty furniture is skipped without activating anything.
            if (sheet.Furniture.Empty)
            {
                return;
            }
            ActivateSheetView(sheet);
            bool onFormat = false;
            try
            {
                // onFormat becomes true only when the drawing no longer reports sheet editing
                // after EditTemplate. A failure leaves it false, so the furniture is drawn on the
                // sheet.
                _dd.EditTemplate();
                onFormat = !_dd.GetEditSheet();
            }
            catch (Exception e)
            {
                Log("sheet format edit unavailable, furniture goes on the sheet: " + e.Message);
            }
            try
            {
                DrawGraphics(sheet.Furniture);
            }
            finally
            {
                // Sheet editing is restored even if drawing the furniture throws.
                if (onFormat)
                {
                    _dd.EditSheet2();
                }
            }
        }

        private void DrawOnSheet(DrawingSheet sheet, DrawingGraphics graphics)
        {
            // A null or empty set of graphics draws nothing and activates no sheet.
            if (graphics == null || graphics.Empty)
            {
                return;
            }
            ActivateSheetView(sheet);
            DrawGraphics(graphics);
        }

        // Graphics go on the sheet, which needs the sheet itself as the sketch
        // context: a leftover active view is where a sketch lands by mistake.
        private void ActivateSheetView(DrawingSheet sheet)
        {
            // Clears the selection so nothing selected can become the sketch context.
            _drawing.ClearSelection2(true);
            if (!_dd.ActivateSheet(sheet.Id))
            {
                throw new SwExportFailure("sheet_failed", "sheet " + sheet.Id + " could not be activated");
            }
            _dd.EditSheet2();
            PinSheetScale(sheet);
            // The first view of a sheet is the sheet itself. After activating it, any view still
            // active fails the drawing instead of letting ink land in that view.
            var first = (IView)_dd.GetFirstView();
            _dd.ActivateView(first.GetName2());
            var active = _dd.ActiveDrawingView as IView;
            if (active != null && active.Type != (int)swDrawingViewTypes_e.swDrawingSheet)
            {
                throw new SwExportFailure("sheet_failed", "view " + active.GetName2() + " stays active over the sheet of " + sheet.Id);
            }
        }

        private void PinSheetScale(DrawingSheet sheet)
        {
            var currentSheet = (ISheet)_dd.GetCurrentSheet();
            double[] properties = SwCom.Dbls(currentSheet.GetProperties2());
            // Elements 2 and 3 are the two terms of the sheet scale. Equal terms mean the sheet is
            // already at 1:1.
            if (properties[2] == properties[3])
            {
                return;
            }
            if (!currentSheet.SetScale(1, 1, false, false))
            {
                throw new SwExportFailure("sheet_failed", "sheet " + sheet.Id + " would not return to 1:1");
            }
            properties = SwCom.Dbls(currentSheet.GetProperties2());
            // The scale is read back after SetScale, and unequal terms fail the drawing with the
            // ratio that stayed.
            if (properties[2] != properties[3])
            {
                throw new SwExportFailure("sheet_failed",
                    "sheet " + sheet.Id + " stays at " + properties[2] + ":" + properties[3]);
            }
        }

        private double[] Transform(MathTransform transform, double[] point)
            => Transform(transform, point[0], point[1], point[2]);

        /// <summary>
        /// A point in metres is multiplied by the transform through MathUtility, and the result is
        /// returned in metres.
        /// </summary>
        private double[] Transform(MathTransform transform, double x, double y, double z)
            => SwCom.Dbls(((MathPoint)((MathPoint)_math.CreatePoint(new[] { x, y, z })).MultiplyTransform(transform)).ArrayData);

        /// <summary>
        /// Converts a model point from plan millimetres to metres, then maps it by the view's
        /// model-to-view transform onto the sheet.
        /// </summary>
        private double[] ModelToSheet(IView view, Vec3 point)
            => Transform(view.ModelToViewTransform, point.X / 1000, point.Y / 1000, point.Z / 1000);

        private void DrawGraphics(DrawingGraphics graphics)
        {
            SketchManager manager = _drawing.SketchManager;
            // The sketch manager's add and display modes are saved here, changed for drawing and
            // restored in finally. This holds even when a stroke throws.
            bool previousDb = manager.AddToDB;
            bool previousDisplay = manager.DisplayWhenAdded;
            manager.AddToDB = true;
            manager.DisplayWhenAdded = false;
            try
            {
                foreach (StrokeGroup group in graphics.Strokes)
                {
                    // Each stroke group switches to its style's layer before its lines, arcs and
                    // circles are drawn.
                    _dd.SetCurrentLayer(Layer(group.Style));
                    foreach (double[] line in group.Lines)
                    {
                        InkItem();
                        // Lines are x1, y1, x2, y2 in sheet millimetres.
                        manager.CreateLine(line[0] / 1000, line[1] / 1000, 0,
                            line[2] / 1000, line[3] / 1000, 0);
                    }
                    foreach (double[] arc in group.Arcs)
                    {
                        InkItem();
                        // Arcs are centre x, centre y, radius, start degrees and end degrees. For
                        // example, (10, 10, 5, 0, 90) runs from (15, 10) to (10, 15).
                        double cx = arc[0] / 1000;
                        double cy = arc[1] / 1000;
                        double r = arc[2] / 1000;
                        double start = arc[3] * Math.PI / 180;
                        double end = arc[4] * Math.PI / 180;
                        // Start and end points on the radius; the span runs
                        // counter-clockwise from the start.
                        manager.CreateArc(cx, cy, 0,
                            cx + r * Math.Cos(start), cy + r * Math.Sin(start), 0,
                            cx + r * Math.Cos(end), cy + r * Math.Sin(end), 0, 1);
                    }
                    foreach (double[] circle in group.Circles)
                    {
                        InkItem();
                        // Circles are centre x, centre y and radius in sheet millimetres.
                        manager.CreateCircleByRadius(circle[0] / 1000, circle[1] / 1000, 0,
                            circle[2] / 1000);
                    }
                }

                // A solid fill is a closed outline plus a boundary hatch.
                if (graphics.Fills.Length > 0)
                {
                    string layer = Layer("thin");
                    _dd.SetCurrentLayer(layer);
                    foreach (double[] region in graphics.Fills)
                    {
                        InkItem();
                        // A fill region is a flat list of x, y pairs, closed back to its first
                        // point. For example, 8 numbers give 4 corners and 4 edges.
                        int count = region.Length / 2;
                        var outline = new List<ISketchSegment>();
                        for (int i = 0; i < count; i++)
                        {
                            int j = (i + 1) % count;
                            var edge = manager.CreateLine(
                                region[2 * i] / 1000, region[2 * i + 1] / 1000, 0,
                                region[2 * j] / 1000, region[2 * j + 1] / 1000, 0);
                            if (edge != null)
                            {
                                outline.Add(edge);
                            }
                        }
                        // Only an outline with every edge drawn gets a hatch. A partial outline
                        // stays as plain lines.
                        if (outline.Count == count)
                        {
                            FillSolid(outline, layer);
                        }
                    }
                }
            }
            finally
            {
                manager.AddToDB = previousDb;
                manager.DisplayWhenAdded = previousDisplay;
                _drawing.ClearSelection2(true);
                // A sketch left active is only logged, not closed or failed.
                if (((ISketchManager)_drawing.SketchManager).ActiveSketch != null)
                {
                    Log("a sketch is still active after sheet ink");
                }
            }

            // Texts become notes after the sketch state is restored. Each is left-justified and
            // sized, turned only when its angle is not zero, then placed.
            if (graphics.Texts.Length > 0)
            {
                _dd.SetCurrentLayer(Layer("thin"));
                foreach (GraphicText text in graphics.Texts)
                {
                    InkItem();
                    var note = _drawing.InsertNote(text.Text) as INote;
                    if (note == null)
                    {
                        _report.Notes.Add("a printed text did not become a note: " + text.Text);
                        continue;
                    }
                    var ann = (IAnnotation)note.GetAnnotation();
                    note.SetTextJustification((int)swTextJustification_e.swTextJustificationLeft);
                    SetHeight(ann, text.Height);
                    if (Math.Abs(text.AngleDeg) > CropToleranceM)
                    {
                        note.Angle = text.AngleDeg * Math.PI / 180;
                    }
                    ann.SetPosition2(text.Position.X / 1000, text.Position.Y / 1000, 0);
                    _drawing.ClearSelection2(true);
                }
            }
            // The current layer is reset to none so later notes and views do not land on an ink
            // layer.
            _dd.SetCurrentLayer("");
        }

        // The boundary hatch fills the closed outline just drawn. Until one
        // pattern name has worked, each candidate spelling is tried; once
        // none works, fills print as outlines only. A fill the known pattern
        // refuses is counted as hollow.
        private int _hollowFills;

        private void FillSolid(List<ISketchSegment> outline, string layer)
        {
            // null means an earlier fill found no working pattern, so every later fill stays an
            // outline.
            if (_solidHatch == null)
            {
                return;
            }
            // With a known pattern only that pattern is tried. Otherwise each candidate name is
            // tried in turn.
            foreach (string pattern in _solidHatch.Length > 0
                ? new[] { _solidHatch } : SolidHatchNames)
            {
                _drawing.ClearSelection2(true);
                bool selected = true;
                // All outline edges are selected together, the first replacing the selection. A
                // failed select means no hatch for this pattern.
                for (int i = 0; i < outline.Count && selected; i++)
                {
                    selected = outline[i].Select4(i > 0, null);
                }
                object[] created = selected
                    ? SwCom.Objs(_drawing.SketchManager.CreateBoundaryHatch(0, 1, 0, pattern, layer))
                    : new object[0];
                _drawing.ClearSelection2(true);
                if (created.Length > 0)
                {
                    // The first pattern that creates a hatch is kept for every later fill.
                    _solidHatch = pattern;
                    return;
                }
                // Once a pattern is known, its refusal counts one hollow fill and no other name is
                // retried.
                if (_solidHatch.Length > 0)
                {
                    _hollowFills++;
                    return;
                }
            }
            // No candidate worked before any pattern was known. Fills are switched off for the
            // rest of the export with a single note.
            if (_solidHatch.Length == 0)
            {
                _solidHatch = null;
                _report.Notes.Add("solid fills print as outlines: SolidWorks created no solid boundary hatch");
            }
        }

        private void LoadLink(DrawingPlan plan, BuildPlan modelPlan)
        {
            // A linked drawing needs link.json at the bundle root.
            string linkPath = Path.Combine(_options.BundleDir, "link.json");
            if (!File.Exists(linkPath))
            {
                throw new SwExportFailure("bundle_invalid", "a linked drawing needs the bundle's link.json");
            }
            try
            {
                // The link is loaded and validated against both plans. A PlanSchemaError becomes
                // bundle_invalid.
                _link = PlanLoader.LoadDrawingLinkDocument(File.ReadAllText(linkPath));
                _link.Validate(plan, modelPlan);
            }
            catch (PlanSchemaError e)
            {
                throw new SwExportFailure("bundle_invalid", ((Exception)e).Message);
            }
        }

        // Opens the user's own model read-only and gates it on the geometry
        // the drawing was made from.
        private void OpenLinkedModels(BuildPlan modelPlan)
        {
            string root = Path.GetFullPath(_options.LinkedModelPath);
            if (!File.Exists(root))
            {
                throw new SwExportFailure("link_source_missing", "the linked SolidWorks file does not exist: " + root);
            }
            // The file name must fit the link's document kind, part or assembly.
            if (!DrawingLink.IsDocumentName(Path.GetFileName(root), _link.Kind))
            {
                throw new SwExportFailure("link_source_kind", "the linked file is not a SolidWorks " + _link.Kind + ": " + root);
            }
            // The file state is captured before SolidWorks opens the file. It is the baseline for
            // both change checks later.
            SourceFileState state = SourceFileState.Read(root);
            _linkedSources.Add(state);
            var record = new DrawingLinkRecord
            {
                Kind = _link.Kind,
                RootPath = state.Path,
                SourceFilename = _link.SourceFilename,
                CapturedSha256 = _link.SourceSha256,
                OpenedSha256 = state.Sha256,
                RequestedConfiguration = _link.Configuration,
            };
            _report.Link = record;
            // A different file name is only noted. Geometry decides whether this is the right
            // model.
            if (!string.Equals(Path.GetFileName(root), _link.SourceFilename, StringComparison.OrdinalIgnoreCase))
            {
                _report.Notes.Add("the linked file is named " + Path.GetFileName(root) + "; the capture read " + _link.SourceFilename);
            }
            // On the linked path the session starts only here. The unlinked path starts it in
            // ExportDrawingModels.
            StartDrawingSession();
            // The working directory is the linked file's folder, so the model's own references
            // resolve there.
            if (!SwCom.Call<bool>(() => _sw.SetCurrentWorkingDirectory(Path.GetDirectoryName(root)),
                    "SetCurrentWorkingDirectory(linked source)", Log, 6))
            {
                throw new SwExportFailure("model_reopen_failed", "SolidWorks refused the linked source's directory");
            }
            int type = _link.Kind == "assembly"
                ? (int)swDocumentTypes_e.swDocASSEMBLY
                : (int)swDocumentTypes_e.swDocPART;
            IModelDoc2 doc = OpenLinkedDocument(root, type, _link.Configuration, "the linked " + _link.Kind);
            string configuration = ActiveConfigurationName(doc);
            record.Configuration = configuration;
            // The root registers under "", with the configuration SolidWorks actually made active.
            _modelPaths.Add("", state.Path);
            _modelKinds.Add("", _link.Kind);
            _modelConfigurations.Add("", configuration);
            // A part is gated on the model plan's final checkpoint. An assembly is gated on the
            // link's own expected state, and then each of its components is resolved.
            if (_link.Kind == "part")
            {
                GateGeometry(new SwMeasure(_sw, Log).Measure(doc), modelPlan.FinalCheckpoint, "the linked part");
                return;
            }
            GateGeometry(MeasureAssembly(doc), _link.Expected, "the linked assembly");
            ResolveLinkedComponents((IAssemblyDoc)doc, modelPlan, record);
        }

        private IModelDoc2 OpenLinkedDocument(string path, int type, string configuration, string what)
        {
            int errors = 0;
            int warnings = 0;
            int options = (int)swOpenDocOptions_e.swOpenDocOptions_Silent
                | (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly;
            ModelDoc2 doc = SwCom.Call<ModelDoc2>(() => _sw.OpenDoc6(path, type, options, configuration ?? "",
                ref errors, ref warnings), "OpenDoc6(linked source)", Log, 6);
            Log("linked open " + path + ": errors=" + errors + ", warnings=" + warnings);
            if (doc == null)
            {
                throw new SwExportFailure("link_source_open_failed", what + " did not open (errors " + errors + "): " + path);
            }
            // When a configuration is requested, the active one must be that configuration. For
            // example, asking for "Long" when "Default" opens fails.
            if (configuration != null && ActiveConfigurationName(doc) != configuration)
            {
                throw new SwExportFailure("link_configuration_missing", what + " has no configuration '" + configuration
                    + "' (active: " + ActiveConfigurationName(doc) + ")");
            }
            return doc;
        }

        private static string ActiveConfigurationName(IModelDoc2 doc)
        {
            Configuration active = doc.ConfigurationManager?.ActiveConfiguration;
            if (active == null)
            {
                return null;
            }
            return active.Name;
        }

        // A linked model may lie inside the planned bounding box; anything
        // else that differs from the expected geometry stops the export. An
        // expected state without a surface area is not gated on one.
        private void GateGeometry(MeasuredState measured, Checkpoint expected, string what)
        {
            if (expected == null)
            {
                throw new SwExportFailure("bundle_invalid", what + " has no expected geometry to gate on");
            }
            // An expected surface area of zero or less is replaced by the measured one, so that
            // field always agrees.
            Checkpoint gate = expected.SurfaceAreaMm2 > 0
                ? expected
                : new Checkpoint
                {
                    VolumeMm3 = expected.VolumeMm3,
                    BboxMin = expected.BboxMin,
                    BboxMax = expected.BboxMax,
                    Centroid = expected.Centroid,
                    SolidCount = expected.SolidCount,
                    SurfaceBodyCount = expected.SurfaceBodyCount,
                    SurfaceAreaMm2 = measured.SurfaceAreaMm2,
                };
            // Bounding-box mismatches are dropped when the measured box lies inside the expected
            // one: a measured minimum above the expected minimum, or a measured maximum below the
            // expected maximum. For example, expected max X 100 with measured 98 is dropped, while
            // measured 102 is kept.
            List<string> mismatches = CheckpointCompare.Compare(measured, gate, LinkTolerances)
                .Where(m => (!m.Field.StartsWith("bbox_min_") || !(m.Measured > m.Expected))
                    && (!m.Field.StartsWith("bbox_max_") || !(m.Measured < m.Expected)))
                .ToList()
                .Select(m => m.Field + " expected " + Json.R6(m.Expected) + ", measured " + Json.R6(m.Measured))
                .ToList();
            if (mismatches.Count > 0)
            {
                // The first four mismatches are listed, separated by semicolons.
                throw new SwExportFailure("link_geometry_mismatch",
                    what + " is not the model this drawing was made from: " + string.Join("; ", mismatches.Take(4)));
            }
        }

        // An assembly's volume and centroid from its mass properties, its
        // bounding box from the placed solid bodies of its part components.
        private MeasuredState MeasureAssembly(IModelDoc2 doc)
        {
            var assembly = (IAssemblyDoc)doc;
            // Lightweight components are resolved first, so their bodies and mass are available.
            SwCom.Call<int>(() => assembly.ResolveAllLightWeightComponents(false), "ResolveAllLightWeightComponents", Log, 6);
            doc.ClearSelection2(true);
            var mass = (IMassProperty2)SwCom.Call<object>(() => doc.Extension.CreateMassProperty2(),
                "CreateMassProperty2(assembly)", Log, 6);
            if (mass == null)
            {
                throw new SwExportFailure("link_source_open_failed", "the linked assembly has no mass properties");
            }
            // The mass properties are recalculated after the accuracy level is set. A failed
            // recalculation stops the export.
            mass.AccuracyLevel = 2;
            if (!SwCom.Call<bool>(() => mass.Recalculate(), "mass Recalculate(assembly)", Log, 6))
            {
                throw new SwExportFailure("link_source_open_failed", "the linked assembly's mass properties could not be recalculated");
            }
            double[] centroid = SwCom.Dbls(mass.CenterOfMass);
            var state = new MeasuredState
            {
                VolumeMm3 = mass.Volume * 1e+09,
                Centroid = new Vec3(centroid[0] * 1000, centroid[1] * 1000, centroid[2] * 1000),
                BboxMin = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue),
                BboxMax = new Vec3(double.MinValue, double.MinValue, double.MinValue),
            };
            var directions = new[]
            {
                new Vec3(1, 0, 0), new Vec3(-1, 0, 0),
                new Vec3(0, 1, 0), new Vec3(0, -1, 0),
                new Vec3(0, 0, 1), new Vec3(0, 0, -1),
            };
            // Only unsuppressed part components count. Each body is copied and the copy moved by
            // the component's transform, so the bounds are in assembly space.
            foreach (IComponent2 component in SwCom.Objs(assembly.GetComponents(false)))
            {
                string path = component.GetPathName() ?? "";
                if (component.IsSuppressed() || !path.EndsWith(".sldprt", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                object bodiesInfo;
                foreach (object item in SwCom.Objs(component.GetBodies3((int)swBodyType_e.swSolidBody, out bodiesInfo)))
                {
                    var body = ((IBody2)item).Copy2(false) as IBody2;
                    if (body == null)
                    {
                        continue;
                    }
                    if (!body.ApplyTransform(component.Transform2))
                    {
                        throw new SwExportFailure("link_source_open_failed", "a linked component's body could not be placed for measuring");
                    }
                    state.SolidCount++;
                    // Extreme points along ±X, ±Y and ±Z widen the box, and each direction updates
                    // only its own axis bound.
                    foreach (Vec3 direction in directions)
                    {
                        double px = 0;
                        double py = 0;
                        double pz = 0;
                        if (!body.GetExtremePoint(direction.X, direction.Y, direction.Z, out px, out py, out pz))
                        {
                            throw new SwExportFailure("link_source_open_failed", "a linked body's bounds could not be measured");
                        }
                        var point = new Vec3(px * 1000, py * 1000, pz * 1000);
                        if (direction.X > 0)
                        {
                            state.BboxMax.X = Math.Max(state.BboxMax.X, point.X);
                        }
                        else if (direction.X < 0)
                        {
                            state.BboxMin.X = Math.Min(state.BboxMin.X, point.X);
                        }
                        if (direction.Y > 0)
                        {
                            state.BboxMax.Y = Math.Max(state.BboxMax.Y, point.Y);
                        }
                        else if (direction.Y < 0)
                        {
                            state.BboxMin.Y = Math.Min(state.BboxMin.Y, point.Y);
                        }
                        if (direction.Z > 0)
                        {
                            state.BboxMax.Z = Math.Max(state.BboxMax.Z, point.Z);
                        }
                        else if (direction.Z < 0)
                        {
                            state.BboxMin.Z = Math.Min(state.BboxMin.Z, point.Z);
                        }
                    }
                }
            }
            return state;
        }

        // Each planned component resolves to exactly one document of the
        // linked assembly: by its captured path first, by its file name
        // otherwise. A part component is gated on its own geometry.
        private void ResolveLinkedComponents(IAssemblyDoc assembly, BuildPlan modelPlan, DrawingLinkRecord record)
        {
            // Distinct pairs of full path and configuration for unsuppressed components that have
            // a path.
            List<Tuple<string, string>> documents = SwCom.Objs(assembly.GetComponents(false))
                .Cast<IComponent2>()
                .Where(c => !c.IsSuppressed() && !string.IsNullOrEmpty(c.GetPathName()))
                .Select(c => Tuple.Create(Path.GetFullPath(c.GetPathName()), c.ReferencedConfiguration))
                .Distinct()
                .ToList();
            // Plan components are taken in ordinal name order, so records and failures come out in
            // the same order each run.
            foreach (KeyValuePair<string, LinkedComponent> pair in _link.Components.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                string name = pair.Key;
                LinkedComponent wanted = pair.Value;
                Func<Tuple<string, string>, bool> sameConfiguration =
                    c => wanted.Configuration == null || c.Item2 == wanted.Configuration;
                // A match by the captured full path wins. Only when none matches is the captured
                // file name tried across all documents in a matching configuration. A null wanted
                // configuration matches any configuration.
                List<string> byPath = documents
                    .Where(c => sameConfiguration(c)
                        && string.Equals(c.Item1, SafeFullPath(wanted.SourceDocumentPath), StringComparison.OrdinalIgnoreCase))
                    .Select(c => c.Item1)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The captured path may use either separator, so the name is cut at the later of
                // the two.
                string capturedName = WindowsFileName(wanted.SourceDocumentPath);
                List<string> matches = byPath.Count > 0
                    ? byPath
                    : documents
                        .Where(c => sameConfiguration(c)
                            && string.Equals(Path.GetFileName(c.Item1), capturedName, StringComparison.OrdinalIgnoreCase))
                        .Select(c => c.Item1)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                // Exactly one document must match. For example, the same file name in two folders
                // gives 2 and fails.
                if (matches.Count != 1)
                {
                    throw new SwExportFailure("link_component_unresolved", "component " + name + " (" + capturedName
                        + (wanted.Configuration != null ? ", configuration " + wanted.Configuration : "")
                        + ") resolves to " + matches.Count + " document(s) in the linked assembly");
                }
                string path = matches[0];
                // The kind is read from the extension and must agree with the plan's kind for this
                // component.
                string kind = path.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase) ? "assembly" : "part";
                AssemblyComponent planned = modelPlan.Components.First(c => c.Name == name);
                if (planned.Kind != kind)
                {
                    throw new SwExportFailure("link_component_unresolved", "component " + name + " is a " + planned.Kind
                        + " in the plan and a " + kind + " in the linked assembly");
                }
                SourceFileState state = SourceFileState.Read(path);
                _linkedSources.Add(state);
                var component = new DrawingLinkComponentRecord
                {
                    Name = name,
                    Path = path,
                    Configuration = wanted.Configuration,
                    Sha256 = state.Sha256,
                    ResolvedBy = byPath.Count > 0 ? "captured_path" : "file_name",
                };
                record.Components.Add(component);
                // Part components with their own plan path are opened and gated on their geometry.
                // Other components are only hashed.
                if (kind == "part" && planned.Path != null)
                {
                    BuildPlan partPlan = PlanLoader.LoadDocument(File.ReadAllText(
                        Path.Combine(_options.BundleDir, _plan.ModelPath, planned.Path, "plan.json")));
                    IModelDoc2 doc = OpenLinkedDocument(path, (int)swDocumentTypes_e.swDocPART,
                        wanted.Configuration, "linked component " + name);
                    component.Configuration = ActiveConfigurationName(doc);
                    GateGeometry(new SwMeasure(_sw, Log).Measure(doc), partPlan.FinalCheckpoint, "linked component " + name);
                    component.GeometryGated = true;
                }
                // The component registers for views under its plan name, with its path, kind and
                // configuration.
                _modelPaths.Add(name, path);
                _modelKinds.Add(name, kind);
                _modelConfigurations.Add(name, component.Configuration);
            }
        }

        private static string SafeFullPath(string path)
        {
            try
            {
                // On an invalid path the text is returned unchanged, so it simply matches no
                // document.
                return Path.GetFullPath(path);
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                return path;
            }
        }

        private static string WindowsFileName(string path)
        {
            int slash = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            return slash >= 0 ? path.Substring(slash + 1) : path;
        }

        // A linked view references the configuration its component was
        // resolved with.
        private string BindViewConfiguration(IView swView, DrawingView view)
        {
            // Returns null when there is nothing to bind or binding succeeded, and a reason string
            // otherwise. It shares this convention with PlaceView and CropView.
            if (!Linked)
            {
                return null;
            }
            string configuration;
            if (!_modelConfigurations.TryGetValue(view.ModelComponent ?? "", out configuration) || configuration == null)
            {
                return null;
            }
            // The configuration is switched only when it differs, followed by a rebuild, and is
            // then read back.
            if (swView.ReferencedConfiguration != configuration)
            {
                swView.ReferencedConfiguration = configuration;
                SwCom.Call<bool>(() => _drawing.EditRebuild3(), "EditRebuild3(view configuration)", Log, 6);
            }
            if (swView.ReferencedConfiguration != configuration)
            {
                return "the view would not reference configuration " + configuration;
            }
            return null;
        }

        private void CheckLinkedSourcesUnchanged()
        {
            string changed = ChangedLinkedSource();
            if (changed != null)
            {
                throw new SwExportFailure("link_source_modified", "the linked source changed during the export: " + changed);
            }
            // Set only after the comparison passed.
            _report.Link.SourcesUnchanged = true;
        }

        private void RecordLinkedSourcesAfterExit()
        {
            string changed;
            try
            {
                // An unreadable file still counts as changed, with the I/O message.
                changed = ChangedLinkedSource();
            }
            catch (IOException e)
            {
                changed = "(unreadable: " + e.Message + ")";
            }
            _report.Link.SourcesUnchanged = changed == null;
            // A change found after exit overrides an earlier error and keeps it in the detail. For
            // example, a verify_failed run becomes link_source_modified with the earlier failure
            // in parentheses.
            if (changed != null && _report.ErrorKind != "link_source_modified")
            {
                _report.ErrorDetail = "the linked source changed during the export: " + changed
                    + (_report.ErrorKind != null ? " (after " + _report.ErrorKind + ": " + _report.ErrorDetail + ")" : "");
                _report.ErrorKind = "link_source_modified";
            }
        }

        private string ChangedLinkedSource()
        {
            foreach (SourceFileState source in _linkedSources)
            {
                // A file deleted since capture compares against null, and SameAs decides that
                // case.
                SourceFileState now = File.Exists(source.Path) ? SourceFileState.Read(source.Path) : null;
                if (!source.SameAs(now))
                {
                    return source.Path;
                }
            }
            return null;
        }

        private void StartDrawingSession()
        {
            _session = new SwSession(_options.RunDir, _options.SolidWorksExe, Log, null, null, null, null);
            _session.Start(300);
            // _sw and _math are replaced together with the session. Every handle obtained from an
            // older session is stale after this.
            _sw = _session.Sw;
            _math = (MathUtility)_sw.GetMathUtility();
            _report.SolidWorksRevision = _session.Revision;
        }

        // Builds and publishes the drawing's own model first, through the
        // part or assembly exporter.
        private void ExportDrawingModels(DrawingPlan plan, BuildPlan modelPlan, string modelDir, string saveDir)
        {
            var options = new SwExportOptions
            {
                BundleDir = modelDir,
                RunDir = Path.Combine(_options.RunDir, "model"),
                SolidWorksExe = _options.SolidWorksExe,
                Log = Log,
            };
            // An assembly is exported by its own exporter with the save folder. Each component it
            // publishes registers by name, and a missing one fails the drawing.
            if (modelPlan.Document.Kind == "assembly")
            {
                Notify("model", "exporting assembly " + modelPlan.Document.Name);
                options.SavePath = saveDir;
                var exporter = new SwAssemblyExporter(options);
                _report.Model = exporter.Run(modelPlan);
                if (_report.Model.ErrorKind == null)
                {
                    foreach (AssemblyComponent component in modelPlan.Components)
                    {
                        string path;
                        if (!exporter.ExportedDefinitions.TryGetValue(component.Name, out path) || !File.Exists(path))
                        {
                            throw new SwExportFailure("model_failed", "the assembly export did not publish component " + component.Name);
                        }
                        _modelPaths.Add(component.Name, Path.GetFullPath(path));
                        _modelKinds.Add(component.Name, component.Kind);
                    }
                }
            }
            else
            {
                // The part exporter shares this session. The assembly exporter is given none, so a
                // session is started after it.
                StartDrawingSession();
                Notify("model", "exporting part " + modelPlan.Document.Name);
                options.SavePath = Path.Combine(saveDir, plan.Name + ".sldprt");
                var exporter = new SwExporter(options, _session);
                _report.Model = exporter.Run(modelPlan);
                // The failed part document is closed through the exporter before the failure is
                // raised below.
                if (_report.Model.ErrorKind != null)
                {
                    exporter.CloseFailedWorkingDocument();
                }
            }
            if (_report.Model.ErrorKind != null)
            {
                throw new SwExportFailure("model_failed", "the model export failed (" + _report.Model.ErrorKind + "): " + _report.Model.ErrorDetail);
            }
            // The root model must exist where the export said it saved it.
            if (!File.Exists(_report.Model.SavedPath))
            {
                throw new SwExportFailure("model_failed", "the verified root model was not published");
            }
            // The root registers under "" with its full path and the model plan's kind.
            _modelPaths.Add("", Path.GetFullPath(_report.Model.SavedPath));
            _modelKinds.Add("", modelPlan.Document.Kind);
            _report.ModelSavedPath = _report.Model.SavedPath;
            _report.ModelSavedSha256 = _report.Model.SavedSha256;
            if (_session == null)
            {
                StartDrawingSession();
            }
        }

        private string ModelPath(DrawingView view)
        {
            // Views without a component use the root model under "".
            return _modelPaths[view.ModelComponent ?? ""];
        }

        private void PinModelDirectory()
        {
            // Linked drawings use the root model's folder. Otherwise the save folder, where the
            // exported models were published, is used.
            string directory = Linked
                ? Path.GetDirectoryName(_modelPaths[""])
                : Path.GetFullPath(_options.SaveDir);
            if (!SwCom.Call<bool>(() => _sw.SetCurrentWorkingDirectory(directory),
                    "SetCurrentWorkingDirectory(drawing models)", Log, 6))
            {
                throw new SwExportFailure("model_reopen_failed", "SolidWorks refused the drawing model directory");
            }
        }

        private int ModelDocumentType(string component)
        {
            // A component whose kind is not "assembly" opens as a part.
            return _modelKinds[component ?? ""] == "assembly"
                ? (int)swDocumentTypes_e.swDocASSEMBLY
                : (int)swDocumentTypes_e.swDocPART;
        }

        private IView BuildModelView(DrawingSheet sheet, DrawingView view)
        {
            SwWatchdog.BeatCurrent("view " + view.Id);
            // The record is added before any attempt, so a refused view still appears with a
            // fallback outcome.
            var record = new DrawingViewRecord { Id = view.Id, Sheet = sheet.Id, Kind = view.Kind };
            _report.Views.Add(record);
            IView swView = null;
            string reason;
            try
            {
                EnsurePartViews(view);
                // The insert preferences are set before each view is created, since the
                // centre-line toggle follows this view's plan.
                SetAutoInsert(view);
                double x = view.Origin.X / 1000;
                double y = view.Origin.Y / 1000;
                // The view is created from the named model view at the plan origin in sheet
                // metres. PlaceView corrects the position afterwards.
                View created = SwCom.Call<View>(() => _dd.CreateDrawViewFromModelView3(
                    _partPath, NamedViewPrefix + view.Id, x, y, 0), "CreateDrawViewFromModelView3", Log, 6);
                if (created == null)
                {
                    return FailView(record, view, "SolidWorks did not create the view");
                }
                swView = created;
                // Configuration binding, placement and crop each return null or a reason. The
                // first reason stops the chain.
                reason = BindViewConfiguration(swView, view) ?? PlaceView(swView, view, record);
                if (reason == null && view.Crop != null)
                {
                    reason = CropView(swView, view, record);
                }
                if (reason == null)
                {
                    // Center marks are placed only on a fully placed and cropped view.
                    MarkCenters(view, swView, record);
                    return swView;
                }
            }
            catch (Exception e) when (IsComRefusal(e))
            {
                reason = Describe(e);
            }
            // A created but refused view is deleted or hidden before falling back. Its native
            // fields are cleared so it is not counted as owned.
            if (swView != null)
            {
                DeleteView(swView, view.Id);
            }
            ClearNative(record);
            return FailView(record, view, reason);
        }

        private static void ClearNative(DrawingViewRecord record)
        {
            record.RotationError = null;
            record.OriginErrorMm = null;
            record.SolidWorksName = null;
        }

        // A section view is cut from a hidden parent view that looks down on
        // the cutting plane.
        private IView BuildSectionView(DrawingSheet sheet, DrawingView view)
        {
            SwWatchdog.BeatCurrent("view " + view.Id);
            var record = new DrawingViewRecord { Id = view.Id, Sheet = sheet.Id, Kind = view.Kind };
            _report.Views.Add(record);
            double x = view.Origin.X / 1000;
            double y = view.Origin.Y / 1000;
            object created;
            try
            {
                EnsurePartViews(view);
                SetAutoInsert(view);
                // The parent is created from the section's named parent model view, at the
                // section's own origin.
                created = SwCom.Call<View>(() => _dd.CreateDrawViewFromModelView3(
                    _partPath, NamedViewPrefix + view.Id + SectionParentSuffix, x, y, 0),
                    "CreateDrawViewFromModelView3(section parent)", Log, 6);
            }
            catch (Exception e) when (IsComRefusal(e))
            {
                return FailView(record, view, Describe(e));
            }
            if (created == null)
            {
                return FailView(record, view, "SolidWorks did not create the section's parent view");
            }
            var parent = (IView)created;
            IView section = null;
            try
            {
                string refusal = BindViewConfiguration(parent, view);
                if (refusal != null)
                {
                    throw new NativeRefused(refusal);
                }
                // The parent takes the section's scale, so distances on its sketch match the
                // section.
                parent.UseSheetScale = 0;
                parent.ScaleDecimal = view.Scale;
                _drawing.ClearSelection2(true);
                // The cutting line is sketched in the parent view, so that view is activated with
                // a clear selection.
                _dd.ActivateView(parent.GetName2());
                var sketch = parent.GetSketch() as ISketch;
                if (sketch == null)
                {
                    throw new NativeRefused("the parent view has no sketch for the cutting line");
                }
                MathTransform toSketch = sketch.ModelToSketchTransform;
                Tuple<Vec3, Vec3> ends = CuttingLineEnds(view);
                // Model points in millimetres are mapped onto the sheet through the parent view's
                // transform, then into the parent sketch's coordinates.
                double[] start = Transform(toSketch, ModelToSheet(parent, ends.Item1));
                double[] end = Transform(toSketch, ModelToSheet(parent, ends.Item2));
                ISketchSegment line;
                try
                {
                    line = ((ISketchManager)_drawing.SketchManager).CreateLine(start[0], start[1], 0, end[0], end[1], 0);
                }
                finally
                {
                    // The sketch is closed whether or not the line was drawn.
                    CloseSketch();
                }
                if (line == null)
                {
                    throw new NativeRefused("SolidWorks did not draw the cutting line");
                }
                _drawing.ClearSelection2(true);
                if (!line.Select4(false, null))
                {
                    throw new NativeRefused("the cutting line could not be selected");
                }
                // A label is used up even if the section is later refused, so labels may skip
                // letters.
                string label = SectionLabel();
                // The section is created at the plan origin from the selected cutting line, then
                // closed out of any sketch it left open.
                View cut = _dd.CreateSectionViewAt5(x, y, 0, label, 1, null, 0);
                CloseSketch();
                if (cut == null)
                {
                    throw new NativeRefused("SolidWorks did not create the section view");
                }
                section = cut;
                var drSection = section.GetSection() as IDrSection;
                if (drSection == null)
                {
                    throw new NativeRefused("the section view has no section cut");
                }
                refusal = BindViewConfiguration(section, view);
                if (refusal != null)
                {
                    throw new NativeRefused(refusal);
                }
                // Every point of the section line must lie on the cutting plane, or the section is
                // refused.
                CheckCuttingLine(drSection, parent, sketch, view);
                // A negative dot product between the section's view axis and the planned direction
                // means the view looks from the wrong side. The cut is reversed once and checked
                // again.
                if (DirectionDot(section.ModelToViewTransform, view) < 0)
                {
                    drSection.SetReversedCutDirection(true);
                    SwCom.Call<bool>(() => _drawing.EditRebuild3(), "EditRebuild3(reverse section)", Log, 6);
                    if (DirectionDot(section.ModelToViewTransform, view) < 0)
                    {
                        throw new NativeRefused("the section would not look from the removed side");
                    }
                }
                // Rotation in the view's own plane is corrected before PlaceView checks the
                // orientation.
                AlignInPlane(section, view);
                string placement = PlaceView(section, view, record);
                if (placement != null)
                {
                    throw new NativeRefused(placement);
                }
                // The parent is hidden only after the section succeeded. A refused section deletes
                // it instead.
                parent.SetVisible(false, false);
                record.Reason = "section " + label + " of a hidden parent view";
                MarkCenters(view, section, record);
                return section;
            }
            catch (Exception e) when (e is NativeRefused || IsComRefusal(e))
            {
                // On refusal, any open sketch is closed, the section and its parent are deleted or
                // hidden, and the view falls back to graphics.
                try
                {
                    CloseSketch();
                }
                catch (Exception inner) when (IsComRefusal(inner))
                {
                }
                if (section != null)
                {
                    DeleteView(section, view.Id);
                }
                DeleteView(parent, view.Id + " (section parent)");
                ClearNative(record);
                return FailView(record, view, e is NativeRefused ? e.Message : Describe(e));
            }
        }

        // A, B, ..., Z, AA, AB, ...
        private string SectionLabel()
        {
            // Letters in bijective base 26: 0 gives A, 25 gives Z, 26 gives AA and 27 gives AB.
            int index = _sectionLabels++;
            string label = "";
            do
            {
                label = ((char)('A' + index % 26)).ToString() + label;
                index = index / 26 - 1;
            }
            while (index >= 0);
            return label;
        }

        // The cutting line runs along the view's right axis through the
        // section origin, well past the view's bounds on both sides.
        private static Tuple<Vec3, Vec3> CuttingLineEnds(DrawingView view)
        {
            Vec3 origin = view.SectionOrigin.Value;
            Vec3 right = view.Right;
            // along is the origin's position on the right axis, so from and to measure from the
            // origin to the ends of the bounds plus the overshoot. For example, bounds 0 to 50
            // with along 20 give an overshoot of 100 and ends at −120 and +130.
            double along = origin.X * right.X + origin.Y * right.Y + origin.Z * right.Z;
            double width = view.Bounds[2] - view.Bounds[0];
            double overshoot = Math.Max(5, 2 * width);
            double from = view.Bounds[0] - overshoot - along;
            double to = view.Bounds[2] + overshoot - along;
            return Tuple.Create(
                new Vec3(origin.X + from * right.X, origin.Y + from * right.Y, origin.Z + from * right.Z),
                new Vec3(origin.X + to * right.X, origin.Y + to * right.Y, origin.Z + to * right.Z));
        }

        private void CloseSketch()
        {
            // Closes the active sketch by toggling it, and does nothing when no sketch is active.
            if (((ISketchManager)_drawing.SketchManager).ActiveSketch != null)
            {
                ((ISketchManager)_drawing.SketchManager).InsertSketch(true);
            }
        }

        private void CheckCuttingLine(IDrSection cut, IView parent, ISketch sketch, DrawingView view)
        {
            double[] line = SwCom.Dbls(cut.GetLineInfo());
            var sketchToSheet = (MathTransform)sketch.ModelToSketchTransform.Inverse();
            double[] origin = ModelToSheet(parent, view.SectionOrigin.Value);
            // The line info must be whole x, y, z triples with at least two points.
            if (line.Length < 6 || line.Length % 3 != 0)
            {
                throw new NativeRefused("the section line could not be read back");
            }
            for (int i = 0; i < line.Length; i += 3)
            {
                // Each point's sheet Y must match the section origin's sheet Y within 0.001 mm.
                // Only Y is compared, because the parent shows the cut along its horizontal right
                // axis.
                double off = Math.Abs(Transform(sketchToSheet, line[i], line[i + 1], line[i + 2])[1] - origin[1]) * 1000;
                if (off > 0.001)
                {
                    throw new NativeRefused("the section line is off the cutting plane by "
                        + off.ToString("0.###", CultureInfo.InvariantCulture) + " mm on the sheet");
                }
            }
        }

        private static double DirectionDot(MathTransform transform, DrawingView view)
        {
            double[] m = SwCom.Dbls(transform.ArrayData);
            // The third column of the rotation (elements 2, 5 and 8) is dotted with the planned
            // direction. For example, a column (0, 0, 1) against direction (0, 0, −1) gives −1,
            // the reversed case.
            return m[2] * view.Direction.X + m[5] * view.Direction.Y + m[8] * view.Direction.Z;
        }

        // Turns a view in its own plane until it takes the plan's rotation;
        // the angle is restored when neither direction does.
        private void AlignInPlane(IView swView, DrawingView view)
        {
            // Already aligned views are left alone, using the same 1e-6 limit as PlaceView.
            if (RotationError(swView.ModelToViewTransform, view) <= 1e-06)
            {
                return;
            }
            double[] m = SwCom.Dbls(swView.ModelToViewTransform.ArrayData);
            double alongRight = m[0] * view.Right.X + m[3] * view.Right.Y + m[6] * view.Right.Z;
            // turn is the angle of the view's first rotation column, measured from the planned
            // right toward the planned up. For example, a column along the planned up gives 90
            // degrees.
            double turn = Math.Atan2(m[0] * view.Up.X + m[3] * view.Up.Y + m[6] * view.Up.Z, alongRight);
            double original = swView.Angle;
            // Both signs are tried in turn, each followed by a rebuild and a fresh check.
            foreach (double angle in new[] { original - turn, original + turn })
            {
                swView.Angle = angle;
                SwCom.Call<bool>(() => _drawing.EditRebuild3(), "EditRebuild3(rotate view)", Log, 6);
                if (RotationError(swView.ModelToViewTransform, view) <= 1e-06)
                {
                    return;
                }
            }
            // When neither sign works, the original angle is restored and PlaceView's own check
            // decides.
            swView.Angle = original;
        }

        private void SetAutoInsert(DrawingView view)
        {
            ModelDocExtension extension = _drawing.Extension;
            // Two auto-insert toggles are switched off, and a third follows the plan's CenterLines
            // flag for this view.
            extension.SetUserPreferenceToggle(189, 0, false);
            extension.SetUserPreferenceToggle(308, 0, false);
            extension.SetUserPreferenceToggle(190, 0, view.CenterLines);
        }

        // Gives a native view the plan's scale and display, checks its
        // orientation, and moves it onto the plan's origin.
        private string PlaceView(IView swView, DrawingView view, DrawingViewRecord record)
        {
            // The view leaves the sheet scale and takes the plan's scale, display mode and tangent
            // edges before any check.
            swView.UseSheetScale = 0;
            swView.ScaleDecimal = view.Scale;
            SwCom.Call<bool>(() => swView.SetDisplayMode4(false, view.HiddenLines ? 1 : 2, false, true, false),
                "SetDisplayMode4", Log, 6);
            swView.SetDisplayTangentEdges2(view.TangentEdges ? 2 : 0);
            MathTransform transform = swView.ModelToViewTransform;
            record.RotationError = RotationError(transform, view);
            double scale = SwCom.Dbls(transform.ArrayData)[12];
            // Orientation must match within 1e-6 and scale within CropToleranceM before the view
            // is moved.
            if (record.RotationError > 1e-06 || Math.Abs(scale - view.Scale) > CropToleranceM)
            {
                return "the native view did not take the plan's orientation or scale";
            }
            double x = view.Origin.X / 1000;
            double y = view.Origin.Y / 1000;
            // Up to three nudges. Each time the view is moved by the offset between its mapped
            // model origin and the planned origin, and the offset is measured again.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                double[] origin = Transform(swView.ModelToViewTransform, 0, 0, 0);
                double dx = x - origin[0];
                double dy = y - origin[1];
                record.OriginErrorMm = Math.Sqrt(dx * dx + dy * dy) * 1000;
                if (record.OriginErrorMm <= OriginToleranceMm)
                {
                    break;
                }
                double[] position = SwCom.Dbls(swView.Position);
                swView.Position = new[] { position[0] + dx, position[1] + dy };
            }
            // An offset still over tolerance after three tries refuses the view.
            if (record.OriginErrorMm > OriginToleranceMm)
            {
                return "the native view could not be placed on the plan's origin";
            }
            // The view is renamed to the plan's id. The name SolidWorks keeps is what
            // OwnedAnnotations and the census use.
            swView.SetName2(view.Id);
            record.SolidWorksName = swView.GetName2();
            record.Outcome = "native";
            return null;
        }

        // Crops a view to the plan's rectangle, drawn in the view's sketch,
        // and checks that the cropped view still sits on the plan.
        private string CropView(IView swView, DrawingView view, DrawingViewRecord record)
        {
            _drawing.ClearSelection2(true);
            _dd.ActivateView(swView.GetName2());
            var sketch = swView.GetSketch() as ISketch;
            if (sketch == null)
            {
                return "the view has no sketch for its crop";
            }
            MathTransform toSketch = sketch.ModelToSketchTransform;
            // Crop[0..1] and Crop[2..3] are opposite corners in the view's right and up
            // coordinates, widened by CropCorner and mapped onto the sheet.
            double[][] corners = { CropCorner(swView, view, 0, 1), CropCorner(swView, view, 2, 3) };
            double[] first = Transform(toSketch, corners[0]);
            double[] second = Transform(toSketch, corners[1]);
            int status;
            try
            {
                ISketchSegment[] segments = SwCom.Objs(((ISketchManager)_drawing.SketchManager).CreateCornerRectangle(
                        first[0], first[1], 0, second[0], second[1], 0))
                    .OfType<ISketchSegment>()
                    .ToArray();
                ISketchLine[] lines = segments.OfType<ISketchLine>().ToArray();
                // The rectangle must come back as exactly four sketch lines.
                if (segments.Length != 4 || lines.Length != 4)
                {
                    return "SolidWorks did not draw the crop rectangle";
                }
                var toSheet = (MathTransform)toSketch.Inverse();
                // Every line end must lie on one of the planned x values and one of the planned y
                // values, within 1e-9 m on the sheet.
                foreach (ISketchLine line in lines)
                {
                    foreach (ISketchPoint point in new[] { (ISketchPoint)line.GetStartPoint2(), (ISketchPoint)line.GetEndPoint2() })
                    {
                        double[] sheet = Transform(toSheet, point.X, point.Y, point.Z);
                        bool onX = Math.Abs(sheet[0] - corners[0][0]) <= CropToleranceM
                            || Math.Abs(sheet[0] - corners[1][0]) <= CropToleranceM;
                        bool onY = Math.Abs(sheet[1] - corners[0][1]) <= CropToleranceM
                            || Math.Abs(sheet[1] - corners[1][1]) <= CropToleranceM;
                        if (!onX || !onY)
                        {
                            return "the crop rectangle did not take the plan's corners";
                        }
                    }
                }
                _drawing.ClearSelection2(true);
                // One segment is selected before Crop2, whose status must be 1 with the view
                // reporting itself cropped.
                if (!segments[0].Select4(false, null))
                {
                    return "the crop rectangle could not be selected";
                }
                status = swView.Crop2(false, true, 0);
            }
            finally
            {
                CloseSketch();
                _drawing.ClearSelection2(true);
            }
            if (status != 1 || !swView.IsCropped())
            {
                return "SolidWorks did not crop the view (status " + status + ")";
            }
            // After a rebuild, the cropped view must still hold its orientation, scale and origin.
            SwCom.Call<bool>(() => _drawing.EditRebuild3(), "EditRebuild3(crop view)", Log, 6);
            MathTransform transform = swView.ModelToViewTransform;
            record.RotationError = RotationError(transform, view);
            double[] origin = Transform(transform, 0, 0, 0);
            double dx = origin[0] * 1000 - view.Origin.X;
            double dy = origin[1] * 1000 - view.Origin.Y;
            record.OriginErrorMm = Math.Sqrt(dx * dx + dy * dy);
            if (record.RotationError > 1e-06
                || Math.Abs(SwCom.Dbls(transform.ArrayData)[12] - view.Scale) > CropToleranceM
                || record.OriginErrorMm > OriginToleranceMm)
            {
                return "the cropped view moved off the plan's frame, scale or origin";
            }
            record.Reason = "cropped to the detail rectangle";
            return null;
        }

        // A crop corner in sheet metres, pushed outward by a small margin.
        private double[] CropCorner(IView swView, DrawingView view, int u, int v)
        {
            // The first corner moves outward by −margin and the second by +margin on both axes.
            // For example, at scale 0.5 each moves 0.02 model millimetres, which is 0.01 mm on the
            // sheet.
            double margin = CropMarginMm / view.Scale * (u == 0 ? -1 : 1);
            double right = view.Crop[u] + margin;
            double up = view.Crop[v] + margin;
            var point = new Vec3(
                right * view.Right.X + up * view.Up.X,
                right * view.Right.Y + up * view.Up.Y,
                right * view.Right.Z + up * view.Up.Z);
            return ModelToSheet(swView, point);
        }

        private IView FailView(DrawingViewRecord record, DrawingView view, string reason)
        {
            // The record is marked fallback, its center marks become ink, and its linework is
            // queued for the sheet's ink pass.
            record.Outcome = "fallback";
            record.Reason = reason;
            Log("view " + view.Id + " prints as graphics: " + reason);
            _report.Notes.Add("view " + view.Id + ": " + reason);
            InkMarks(record, view);
            _viewInk.Add(view.Graphics);
            _report.Notes.Add("view " + view.Id + ": its linework prints (" + view.Graphics.ItemCount + " item(s))");
            return null;
        }

        private static void InkMarks(DrawingViewRecord record, DrawingView view)
        {
            // Clears any native mark names, so a fallen-back view owns none and the census checks
            // none.
            record.CenterMarkNames.Clear();
            record.CenterMarksPlanned = view.CenterMarks.Length;
            record.CenterMarksNative = 0;
            record.CenterMarksInk = view.CenterMarks.Length;
        }

        private void DeleteView(IView view, string id)
        {
            bool deleted = false;
            try
            {
                _drawing.ClearSelection2(true);
                // The view is selected by name as a drawing view and deleted with its children.
                // Otherwise it is hidden, and a note records the outcome either way.
                deleted = _drawing.Extension.SelectByID2(view.GetName2(), "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0)
                    && _drawing.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
                _drawing.ClearSelection2(true);
            }
            catch (Exception e) when (IsComRefusal(e))
            {
            }
            if (deleted)
            {
                return;
            }
            try
            {
                view.SetVisible(false, false);
                _report.Notes.Add("view " + id + ": the refused native view would not delete and is hidden");
            }
            catch (Exception e) when (IsComRefusal(e))
            {
                _report.Notes.Add("view " + id + ": the refused native view would neither delete nor hide");
            }
        }

        // The largest difference between the view's rotation and the plan's
        // right, up and direction axes.
        private static double RotationError(MathTransform transform, DrawingView view)
        {
            // Column i of the rotation is compared with the right, up and direction axes in turn.
            // A perfect match gives 0, and a view turned a quarter turn gives 1.
            double[] m = SwCom.Dbls(transform.ArrayData);
            double error = 0;
            Vec3[] axes = { view.Right, view.Up, view.Direction };
            for (int i = 0; i < 3; i++)
            {
                error = Math.Max(error, Math.Abs(m[i] - axes[i].X));
                error = Math.Max(error, Math.Abs(m[3 + i] - axes[i].Y));
                error = Math.Max(error, Math.Abs(m[6 + i] - axes[i].Z));
            }
            return error;
        }
    }
}
