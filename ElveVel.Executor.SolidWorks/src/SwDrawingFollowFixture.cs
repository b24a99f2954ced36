/*
 * Opens a native part and records every display dimension on every feature, in millimetres or
 * degrees, with its driven state. If assignments are given, it applies them: keys starting with
 * "global:" rewrite global-variable equations, and any other key names a dimension that is set in
 * all configurations. It then rebuilds the part once, saves it over its own path and closes every
 * document. Only after that does it open the drawing, rebuild it and walk each sheet's views and
 * annotations. Everything goes into one JSON object. ParseAssignments builds the dictionary that
 * Run takes from a flat JSON object of numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>Test fixture: open a native SolidWorks part, optionally set global variables or named dimensions through
    /// its API, rebuild, save and close it, then open the companion drawing, rebuild, and report what the DRAWING shows:
    /// views, annotations (name, dangling state, visibility) and dimension values.</summary>
    public static class SwDrawingFollowFixture
    {
        /// <summary>
        /// Throws SwExportFailure with "precondition" if the part or drawing does not open, or if a
        /// named global variable or dimension is missing. Throws it with "save_failed" if the
        /// edited part does not save. The using block disposes the session on every path.
        /// </summary>
        public static JsonValue.Object Run(string exePath, string runDir, string partPath, string drawingPath,
                                           IDictionary<string, double> assignments)
        {
            // Absolute paths are used both to open the files and to save the part back over the
            // same file.
            partPath = Path.GetFullPath(partPath);
            drawingPath = Path.GetFullPath(drawingPath);
            Directory.CreateDirectory(runDir);
            // Log messages from SwCom.Call and the session are discarded.
            Action<string> log = s => { };
            var result = new JsonValue.Object();
            using (var s = new SwSession(runDir, exePath, log))
            {
                s.Start();
                var sw = s.Sw;
                int err = 0, warn = 0;

                // With no assignments the part opens read-only, since nothing is saved. Otherwise
                // it opens writable so SaveAs3 can overwrite it. err and warn are later reused for
                // the drawing open.
                var model = SwCom.Call(() => sw.OpenDoc6(partPath, (int)swDocumentTypes_e.swDocPART,
                                                         (int)swOpenDocOptions_e.swOpenDocOptions_Silent
                                                             | (assignments.Count == 0
                                                                  ? (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly
                                                                  : 0),
                                                         "", ref err, ref warn), "OpenDoc6(follow part)", log);
                if (model == null) throw new SwExportFailure("precondition", $"could not open the part (errors {err})");

                // Model dimension inventory.
                var dims = new JsonValue.Array();
                // Features are chained with GetNextFeature, and each feature's display dimensions
                // with GetNextDisplayDimension(dim).
                for (var feat = (Feature)model.FirstFeature(); feat != null; feat = (Feature)feat.GetNextFeature())
                {
                    var dim = (DisplayDimension)feat.GetFirstDisplayDimension();
                    while (dim != null)
                    {
                        // A display dimension without an IDimension gets no row, but the loop
                        // still advances past it.
                        var d = dim.GetDimension2(0) as IDimension;
                        if (d != null)
                        {
                            const double kRadToDeg = 57.29577951308232;
                            var row = new JsonValue.Object();
                            row.Add("feature", new JsonValue.String(feat.Name));
                            row.Add("feature_type", new JsonValue.String(feat.GetTypeName2() ?? ""));
                            row.Add("name", new JsonValue.String(d.FullName ?? ""));
                            // SystemValue is scaled by kRadToDeg for angular dimensions and by
                            // 1000 otherwise, so 0.025 becomes 25 and 0.5235987756 becomes 30,
                            // before Json.R6.
                            row.Add("value", new JsonValue.Number(
                                Json.R6(d.SystemValue * (dim.GetType() == (int)swDimensionType_e.swAngularDimension ? kRadToDeg : 1000.0)),
                                false, false));
                            row.Add("driven", new JsonValue.Bool(d.DrivenState == 1));
                            dims.Add(row);
                        }
                        dim = (DisplayDimension)feat.GetNextDisplayDimension(dim);
                    }
                }
                result.Add("model_dimensions", dims);

                // Global variables are written first, then dimensions. One rebuild follows, and
                // only then are the dimensions' after values read.
                if (assignments.Count > 0)
                {
                    var set = new JsonValue.Object();
                    IEquationMgr eq = model.GetEquationMgr();
                    foreach (var p in assignments)
                    {
                        // For example, "global:Width" looks for a global variable named Width. All
                        // other keys are handled by the next loop.
                        if (!p.Key.StartsWith("global:", StringComparison.Ordinal)) continue;
                        string name = p.Key.Substring("global:".Length);
                        int idx = -1;
                        // Linear scan over the global equations only; the first one whose
                        // SwInspector.DefinedName equals the name is used.
                        for (int i = 0; i < eq.GetCount(); i++)
                            if (eq.get_GlobalVariable(i) && SwInspector.DefinedName(eq.get_Equation(i)) == name) { idx = i; break; }
                        if (idx < 0) throw new SwExportFailure("precondition", $"no global variable '{name}'");
                        var row = new JsonValue.Object();
                        row.Add("before_mm", new JsonValue.Number(Json.R6(eq.get_Value(idx)), false, false));
                        // The value is written unconverted, unlike the dimension path below. With
                        // a value of 12.5 the equation becomes "Width" = 12.5. "R" with the
                        // invariant culture keeps every digit and a dot decimal separator whatever
                        // the locale. EvaluateAll runs before after_mm is read.
                        eq.set_Equation(idx, "\"" + name + "\" = " + p.Value.ToString("R", CultureInfo.InvariantCulture));
                        eq.EvaluateAll();
                        row.Add("after_mm", new JsonValue.Number(Json.R6(eq.get_Value(idx)), false, false));
                        set.Add(p.Key, row);
                    }
                    foreach (var p in assignments)
                    {
                        if (p.Key.StartsWith("global:", StringComparison.Ordinal)) continue;
                        // The value is taken as millimetres and set in metres, so 25 becomes
                        // 0.025. The status code from SetSystemValue3 is recorded, not checked.
                        var pDim = model.Parameter(p.Key) as IDimension;
                        if (pDim == null) throw new SwExportFailure("precondition", $"the part has no dimension {p.Key}");
                        double beforeMm = pDim.SystemValue * 1000.0;          // metres -> millimetres
                        int status = pDim.SetSystemValue3(p.Value / 1000.0,
                                                          (int)swSetValueInConfiguration_e.swSetValue_InAllConfigurations,
                                                          null);
                        var row = new JsonValue.Object();
                        row.Add("before_mm", new JsonValue.Number(Json.R6(beforeMm), false, false));
                        row.Add("status", new JsonValue.Number(status, true, false));
                        set.Add(p.Key, row);
                    }
                    // A failed rebuild is reported in part_rebuilt rather than thrown, and the
                    // save still goes ahead.
                    bool partOk = model.ForceRebuild3(false);
                    foreach (var p in assignments)
                    {
                        if (p.Key.StartsWith("global:", StringComparison.Ordinal)) continue;
                        // The unchecked cast relies on the same key having resolved in the loop
                        // above.
                        var pDim = (IDimension)model.Parameter(p.Key);
                        ((JsonValue.Object)set.Get(p.Key)).Add("after_mm",
                            new JsonValue.Number(Json.R6(pDim.SystemValue * 1000.0), false, false));
                    }
                    result.Add("set", set);
                    result.Add("part_rebuilt", new JsonValue.Bool(partOk));
                    result.Add("part_errors", new JsonValue.Number(((ModelDocExtension)model.Extension).GetWhatsWrongCount(), true, false));
                    string confName = null; string extRefMode = null; int save3Error = 0, save3Warn = 0;
                    // Saves over partPath with no configuration name. A failed save throws before
                    // the drawing is opened.
                    if (!((ModelDocExtension)model.Extension).SaveAs3(partPath,
                            (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                            (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                            confName, extRefMode, ref save3Error, ref save3Warn))
                        throw new SwExportFailure("save_failed", $"the edited part did not save (errors {save3Error})");
                    sw.CloseAllDocuments(true);
                }
                else
                {
                    // Both branches close every document before the drawing is opened.
                    sw.CloseAllDocuments(true);
                }

                // The drawing opens writable in every case. warn below is whatever this call
                // leaves in it.
                var drw = SwCom.Call(() => sw.OpenDoc6(drawingPath, (int)swDocumentTypes_e.swDocDRAWING,
                                                       (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "",
                                                       ref err, ref warn), "OpenDoc6(follow drawing)", log);
                if (drw == null) throw new SwExportFailure("precondition", $"could not open the drawing (errors {err})");
                result.Add("drawing_open_warnings", new JsonValue.Number(warn, true, false));
                result.Add("drawing_rebuilt", new JsonValue.Bool(drw.ForceRebuild3(false)));
                // The cosmetic thread display preference the drawing was rebuilt under.
                const int kCosmeticThreadToggle = 41;
                result.Add("cosmetic_threads_displayed",
                    new JsonValue.Bool(((ModelDocExtension)drw.Extension)
                        .GetUserPreferenceToggle(kCosmeticThreadToggle, 0)));
                var doc = (IDrawingDoc)drw;
                var anns = new JsonValue.Array();
                var views = new JsonValue.Array();
                // Each sheet is activated before its views are walked.
                foreach (object sheetObj in SwCom.Objs(doc.GetSheetNames()))
                {
                    string sheet = (string)sheetObj;
                    doc.ActivateSheet(sheet);
                    for (var view = (IView)doc.GetFirstView(); view != null; view = (IView)view.GetNextView())
                    {
                        // The sheet's own view gets no row in views, but its annotations are still
                        // collected, with an empty view name.
                        bool isSheetView = view.Type == (int)swViewTypes_e.swDrawingSheet;
                        string vname = isSheetView ? "" : view.GetName2();
                        if (!isSheetView)
                        {
                            var vrow = new JsonValue.Object();
                            vrow.Add("sheet", new JsonValue.String(sheet));
                            vrow.Add("view", new JsonValue.String(vname));
                            vrow.Add("model", new JsonValue.String(view.GetReferencedModelName() ?? ""));
                            vrow.Add("configuration", new JsonValue.String(view.ReferencedConfiguration ?? ""));
                            // The outline is scaled from metres to millimetres; for example, 0.21
                            // becomes 210.
                            var outline = SwCom.Dbls(view.GetOutline()); // left, bottom, right, top (metres)
                            var box = new JsonValue.Array();
                            foreach (double v in outline) box.Add(new JsonValue.Number(Json.R6(v * 1000.0), false, false));
                            vrow.Add("outline_mm", box);
                            views.Add(vrow);
                        }
                        foreach (var annObj in SwCom.Objs(view.GetAnnotations()))
                        {
                            var ann = (IAnnotation)annObj;
                            var row = new JsonValue.Object();
                            row.Add("sheet", new JsonValue.String(sheet));
                            row.Add("view", new JsonValue.String(vname));
                            row.Add("name", new JsonValue.String(ann.GetName() ?? ""));
                            row.Add("type", new JsonValue.Number(ann.GetType(), true, false));
                            row.Add("dangling", new JsonValue.Bool(ann.IsDangling()));
                            // Any visibility state other than hidden counts as visible.
                            row.Add("visible", new JsonValue.Bool(ann.Visible != (int)swAnnotationVisibilityState_e.swAnnotationHidden));
                            var thread = ann.GetSpecificAnnotation() as ICThread;
                            // For cosmetic threads, callout is true when ThreadCallout is not
                            // null.
                            if (thread != null) row.Add("callout", new JsonValue.Bool(thread.ThreadCallout != null));
                            var displayDim = ann.GetSpecificAnnotation() as IDisplayDimension;
                            if (displayDim != null)
                            {
                                var dmo = displayDim.GetDimension2(0) as IDimension;
                                if (dmo != null)
                                {
                                    bool ang = displayDim.GetType() == (int)swDimensionType_e.swAngularDimension;
                                    // Same conversion as the model inventory: radians to degrees
                                    // for angular dimensions, metres to millimetres otherwise.
                                    row.Add("value", new JsonValue.Number(
                                        Json.R6(ang ? dmo.SystemValue * 180.0 / Math.PI : dmo.SystemValue * 1000.0),
                                        false, false));
                                }
                            }
                            anns.Add(row);
                        }
                    }
                }
                result.Add("views", views);
                result.Add("annotations", anns);
                // The drawing's what's-wrong count, read after its rebuild and the walk.
                result.Add("whats_wrong", new JsonValue.Number(((ModelDocExtension)drw.Extension).GetWhatsWrongCount(), true, false));
                sw.CloseAllDocuments(true);
            }
            return result;
        }

        /// <summary>
        /// The root must be a JSON object whose values are all numbers; anything else fails the
        /// casts. Ordinal keys match the ordinal "global:" prefix checks in Run.
        /// </summary>
        public static IDictionary<string, double> ParseAssignments(string json)
        {
            var obj = (JsonValue.Object)Json.Parse(json);
            var d = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var k in obj.Keys) d[k] = ((JsonValue.Number)obj.Get(k)).Value;
            return d;
        }
    }
}
