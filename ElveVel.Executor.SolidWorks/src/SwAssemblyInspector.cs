/*
 * Opens SolidWorks assemblies through the stored ISldWorks session and turns what it reads into
 * JSON objects. Inspect dumps features, the component tree, mates with per-type definitions and
 * attachment geometry, component patterns, equations and custom properties. PerturbPatterns
 * changes component-pattern spacing, saves a copy, reopens it and reports the rebuilt state.
 * RenderBitmap saves an isometric picture. Each of these three opens its document, works on it and
 * closes it by title in a finally block, while InspectOpen only reads a document that is already
 * open. SolidWorks lengths arrive in metres and are multiplied by 1000 for every field ending in
 * _mm, and most single-field read failures are recorded through ReadInspectionField so that the
 * rest of the dump is still produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SldWorks = SolidWorks.Interop.sldworks;
using SwConst = SolidWorks.Interop.swconst;
using J = ElveVel.Executor.Core.JsonValue;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwAssemblyInspector
    {
        /// <summary>
        /// Feature type names that the pattern scan in InspectOpen treats as component patterns;
        /// each matching feature is handed to ComponentPatternJson. The set uses ordinal
        /// comparison, so a type name must match these spellings exactly, letter case included.
        /// </summary>
        static readonly HashSet<string> ComponentPatternTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "LocalLPattern",
            "LocalCirPattern",
            "DerivedLPattern",
            "DerivedCirPattern",
            "LocalSketchPattern",
            "LocalCurvePattern",
            "LocalChainPattern",
            "MirrorComponent",
            "DerivedSketchPattern"
        };

        /// <summary>
        /// The application session that every instance method uses to open and close documents; the
        /// static helpers never touch it, so they work only on the document or objects passed in.
        /// </summary>
        private readonly SldWorks.ISldWorks _sw;
        /// <summary>
        /// Receives diagnostic lines and is also passed on to SwCom.Call and
        /// SwReverseCapture.SaveStep, so those calls write to the same sink.
        /// </summary>
        private readonly Action<string> _log;

        /// <summary>
        /// Stores both dependencies as given, without checking either for null.
        /// </summary>
        public SwAssemblyInspector(SldWorks.ISldWorks sw, Action<string> log) { _sw = sw; _log = log; }

        /// <summary>
        /// Opens the file read-only and silently in the requested configuration and dumps it
        /// through InspectOpen. It can also save an assembly STEP next to the dump. The document is
        /// always closed again by title, whether the dump succeeds or throws.
        /// </summary>
        public J.Object Inspect(string path, string configuration = null, string stepPath = null)
        {
            // OpenDoc6 fills both codes by reference: err is only copied into the failure message,
            // and warn is tested for one flag.
            int err = 0, warn = 0;
            var m = SwCom.Call(() => _sw.OpenDoc6(path,
                (int)SwConst.swDocumentTypes_e.swDocASSEMBLY,
                (int)(SwConst.swOpenDocOptions_e.swOpenDocOptions_ReadOnly | SwConst.swOpenDocOptions_e.swOpenDocOptions_Silent),
                configuration ?? "", ref err, ref warn), "OpenDoc6(assembly inspect, read-only)", _log);
            // A null model means the open failed; the raw error bitmask goes into the message
            // unchanged.
            if (m == null)
                throw new SwExportFailure("precondition", "could not open " + path + " for assembly inspection (errors " + err + ")");
            // warn can carry several flags at once, so only the AlreadyOpen bit is masked out.
            // This check throws before the try block, so a document that was already open is left
            // open rather than being closed by this method's finally.
            if ((warn & (int)SwConst.swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
                throw new SwExportFailure("precondition", "inspect target is already open; the dump would read memory, not the file");
            // Everything from here on runs under the finally that closes the document, so a failed
            // configuration check, dump or export still releases it.
            try
            {
                // an unsatisfied configuration request must fail rather than
                // dumping whatever configuration is active
                if (!string.IsNullOrEmpty(configuration)
                    && ((SldWorks.IModelDoc2)m).ConfigurationManager.ActiveConfiguration.Name != configuration)
                    throw new SwExportFailure("precondition", "the requested inspection configuration could not be opened: " + configuration);

                var doc = (SldWorks.IModelDoc2)m;
                // The dump is built first, so the STEP hash key can only be appended after the
                // rest of the inspection has succeeded.
                var dump = InspectOpen(doc);
                // With no stepPath, no export is tried. Only an export failure whose kind is
                // step_export_failed is caught below; any other failure leaves the method, with
                // the document still closed by the finally.
                if (stepPath != null)
                    // the assembly STEP is saved alongside the dump; a failed
                    // export is logged and its partial file removed
                    try
                    {
                        SwReverseCapture.SaveStep(doc, stepPath, _log);
                        // The hash is taken from the file that was just written, so
                        // root_step_sha256 appears only when SaveStep returned normally.
                        dump.Add("root_step_sha256", new J.String(Core.NativeCapture.Sha256Hex(stepPath)));
                    }
                    catch (SwExportFailure f) when (f.ErrorKind == "step_export_failed")
                    {
                        // Removes whatever partial file the failed export left behind; File.Delete
                        // does not throw when the file is absent. The dump is then returned
                        // without a root_step_sha256 key.
                        System.IO.File.Delete(stepPath);
                        _log("capture.native: assembly STEP unavailable: " + f.Message);
                    }
                return dump;
            }
            finally
            {
                // The title is needed to close the document. If GetTitle throws, the document is
                // not closed, and that failure is swallowed so it cannot hide the exception or
                // result of the try block.
                string t = null; try { t = m.GetTitle(); } catch { }
                if (t != null) SwCom.Call(() => _sw.CloseDoc(t), "CloseDoc(assembly inspect)", _log);
            }
        }

        /// <summary>
        /// Applies spacing edits to named local component patterns in a read-write copy of the
        /// assembly. It rebuilds, saves the result to savePath and closes that copy, then reopens
        /// the saved file read-only to report what was actually written. Each tuple holds a pattern
        /// name and a spacing, in millimetres for linear patterns and in degrees for circular ones.
        /// </summary>
        public J.Object PerturbPatterns(string path, IReadOnlyList<(string, double)> edits, string savePath)
        {
            // Guards the source file: the edited assembly must never be written back over the path
            // it was read from.
            if (Core.PatternPerturbation.IsInPlace(path, savePath))
                throw new SwExportFailure("precondition", "pattern perturbation savePath must differ from the source path");
            // read-write: the edited pattern definitions are saved to savePath
            int err = 0, warn = 0;
            // Unlike Inspect, this open leaves out the ReadOnly flag so the definitions can be
            // modified and saved, and it does not check for an AlreadyOpen warning.
            var m = SwCom.Call(() => _sw.OpenDoc6(path,
                (int)SwConst.swDocumentTypes_e.swDocASSEMBLY,
                (int)(SwConst.swOpenDocOptions_e.swOpenDocOptions_Silent),
                "", ref err, ref warn), "OpenDoc6(assembly perturb, read-write)", _log);
            if (m == null)
                throw new SwExportFailure("precondition", "could not open " + path + " for pattern perturbation (errors " + err + ")");
            var doc = (SldWorks.IModelDoc2)m;
            string title = null;
            J.Array before = null;
            try
            {
                // The title is read before any edit, so a failure in a later step still lets the
                // finally close the document. If this read fails, title stays null and the
                // document is not closed.
                try { title = doc.GetTitle(); } catch { }
                // This snapshot comes from the unedited document and is the only before-state in
                // the report.
                before = ComponentSnapshot(doc);
                // Edits run in list order. The first one that throws ends the method before
                // SaveAs3, so nothing is written to savePath, and the unsaved document is closed
                // by the finally.
                foreach (var (name, spacingMm) in edits)
                    EditPatternSpacing(doc, name, spacingMm);
                // A rebuild after all edits makes the modified pattern definitions take effect
                // before the document is saved.
                SwCom.Call(() => doc.EditRebuild3(), "EditRebuild3(pattern perturb)", _log);
                ComponentSnapshot(doc);
                int errs = 0, warns = 0;
                object exp = null;
                object adv = null;
                // SaveAs3 reports failure through its boolean result; a false result becomes a
                // save_failed error carrying the error bitmask filled in by reference.
                if (!SwCom.Call(() => doc.Extension.SaveAs3(savePath,
                        (int)SwConst.swSaveAsVersion_e.swSaveAsCurrentVersion,
                        (int)SwConst.swSaveAsOptions_e.swSaveAsOptions_Silent,
                        exp, adv, ref errs, ref warns), "SaveAs3(pattern perturb)", _log))
                    throw new SwExportFailure("save_failed", "pattern perturbation save failed (errors " + errs + ")");
                // The title is read again after the save, so the close in the finally uses the
                // name the document carries after SaveAs3 rather than the one it had when opened.
                try { title = doc.GetTitle(); } catch { }
            }
            finally
            {
                if (title != null)
                    SwCom.Call(() => _sw.CloseDoc(title), "CloseDoc(assembly perturb)", _log);
            }

            // reopen the written file and report its rebuilt state
            int rerr = 0, rwarn = 0;
            // The saved file is read back from disk, read-only, so the report describes the
            // written file and not the in-memory document that produced it.
            var r = SwCom.Call(() => _sw.OpenDoc6(savePath,
                (int)SwConst.swDocumentTypes_e.swDocASSEMBLY,
                (int)(SwConst.swOpenDocOptions_e.swOpenDocOptions_ReadOnly | SwConst.swOpenDocOptions_e.swOpenDocOptions_Silent),
                "", ref rerr, ref rwarn), "OpenDoc6(assembly perturb verify)", _log);
            // A failed reopen is reported as verify_failed, which keeps it apart from the
            // precondition and save errors raised earlier.
            if (r == null)
                throw new SwExportFailure("verify_failed", "could not reopen the perturbed assembly (errors " + rerr + ")");
            string reopenTitle = null;
            try
            {
                var rdoc = (SldWorks.IModelDoc2)r;
                // The title is stored before the rebuild and report reads, so the reopened
                // document is closed even if one of them throws.
                reopenTitle = rdoc.GetTitle();
                // Passing false to ForceRebuild3 rebuilds all levels of the assembly, not only the
                // top level, before its health is read.
                SwCom.Call(() => rdoc.ForceRebuild3(false), "ForceRebuild3(pattern perturb verify)", _log);
                // components_before comes from the source document and components_after from the
                // reopened file, so comparing their translations shows how the pattern instances
                // moved. whats_wrong_count and errored_mates are read after the forced rebuild.
                return new J.Object
                {
                    { "schema",            new J.String("solidworks_assembly_perturb.v1") },
                    { "saved_path",        new J.String(savePath) },
                    { "whats_wrong_count", new J.Number(rdoc.Extension.GetWhatsWrongCount(), isInteger: true) },
                    { "components_before", before },
                    { "components_after",  ComponentSnapshot(rdoc) },
                    { "mate_feature_count", new J.Number(CountMates(rdoc), isInteger: true) },
                    { "errored_mates",     ErroredMates(rdoc) }
                };
            }
            finally
            {
                if (reopenTitle != null)
                    SwCom.Call(() => _sw.CloseDoc(reopenTitle), "CloseDoc(assembly perturb verify)", _log);
            }
        }

        // each component's name and translation in millimetres
        private static J.Array ComponentSnapshot(SldWorks.IModelDoc2 doc)
        {
            var asm = (SldWorks.IAssemblyDoc)doc;
            var arr = new J.Array();
            // Passing false to GetComponents lists components at every level, so nested
            // subassembly components are included as well as top-level ones.
            foreach (var c in SwCom.Objs(asm.GetComponents(false)))
            {
                SwWatchdog.BeatCurrent("snapshot component transform");
                var comp = (SldWorks.IComponent2)c;
                var o = new J.Object();
                o.Add("name", new J.String(comp.Name2));
                // ArrayData is the transform's flat array, with translation in metres at indices 9
                // to 11. Each value is multiplied by 1000, so 0.025 becomes 25 mm, and rotation
                // and scale are not recorded.
                var a = (double[])comp.Transform2.ArrayData;
                var t = new J.Array();
                t.Add(new J.Number(a[9] * 1000, isInteger: false));
                t.Add(new J.Number(a[10] * 1000, isInteger: false));
                t.Add(new J.Number(a[11] * 1000, isInteger: false));
                o.Add("translation_mm", t);
                arr.Add(o);
            }
            return arr;
        }

        // sets the spacing of a local linear (millimetres) or circular
        // (degrees) component pattern through its feature definition
        void EditPatternSpacing(SldWorks.IModelDoc2 doc, string patternName, double spacingMm)
        {
            // Searches only the top-level feature list, because FirstFeature and GetNextFeature do
            // not step into sub-features. The first local linear or circular pattern whose name
            // matches, ignoring case, is used.
            SldWorks.Feature feat = null;
            for (var f = (SldWorks.Feature)doc.FirstFeature(); f != null; f = (SldWorks.Feature)f.GetNextFeature())
            {
                var type = f.GetTypeName2();
                if (type != "LocalLPattern" && type != "LocalCirPattern") continue;
                if (!string.Equals(f.Name, patternName, StringComparison.OrdinalIgnoreCase)) continue;
                feat = f;
                break;
            }
            // An unknown name, or a name that belongs to a feature of some other type, fails here
            // before anything is modified.
            if (feat == null)
                throw new SwExportFailure("precondition", "no local component pattern named '" + patternName + "' in the document");

            doc.ClearSelection2(true);
            object data = feat.GetDefinition();
            // The definition object is both changed and then handed back to ModifyDefinition, so
            // without it there is nothing to edit.
            if (data == null)
                throw new SwExportFailure("step_failed", "pattern '" + patternName + "' GetDefinition returned null");
            // The runtime interface of the definition, not the feature type name found earlier,
            // decides which spacing property is written.
            bool linear = data is SldWorks.ILocalLinearPatternFeatureData;
            bool circular = data is SldWorks.ILocalCircularPatternFeatureData;
            if (!linear && !circular)
                throw new SwExportFailure("precondition", "pattern '" + patternName + "' is not a local linear/circular component pattern");
            // a failed AccessSelections is logged and the edit goes on
            try
            {
                // The boolean that AccessSelections returns is only logged. Neither a false result
                // nor an exception stops the edit, and ModifyDefinition below is still attempted.
                var ok = linear
                    ? SwCom.Call(() => ((SldWorks.ILocalLinearPatternFeatureData)data).AccessSelections(doc, null), "AccessSelections(pattern perturb " + patternName + ")", _log)
                    : SwCom.Call(() => ((SldWorks.ILocalCircularPatternFeatureData)data).AccessSelections(doc, null), "AccessSelections(pattern perturb " + patternName + ")", _log);
                _log("AccessSelections(" + patternName + ") -> " + ok);
            }
            catch (Exception e)
            {
                _log("AccessSelections(" + patternName + ") failed: " + e.Message + " (continuing to ModifyDefinition)");
            }

            if (linear)
            {
                var d = (SldWorks.ILocalLinearPatternFeatureData)data;
                // D1Spacing takes metres, so 12.5 mm is written as 0.0125.
                d.D1Spacing = spacingMm / 1000.0;
            }
            else
            {
                var d = (SldWorks.ILocalCircularPatternFeatureData)data;
                // Equal spacing is switched off before Spacing is written. The degree value is
                // converted to radians, so 30 degrees becomes about 0.5236.
                d.EqualSpacing = false;
                d.Spacing = spacingMm * Math.PI / 180.0;
            }

            // ModifyDefinition commits the changed definition to the feature; a false result
            // becomes a step_failed error and stops any remaining edits.
            if (!SwCom.Call(() => feat.ModifyDefinition(data, doc, null), "ModifyDefinition(pattern perturb " + patternName + ")", _log))
                throw new SwExportFailure("step_failed", "ModifyDefinition failed for pattern '" + patternName + "'");
        }

        // the number of mates under every MateGroup
        static int CountMates(SldWorks.IModelDoc2 doc)
        {
            // Adds one for each direct sub-feature of every top-level MateGroup, whatever its
            // type; nested sub-features are not visited. InspectOpen fills mate_feature_count with
            // the same scope.
            int n = 0;
            for (var f = (SldWorks.Feature)doc.FirstFeature(); f != null; f = (SldWorks.Feature)f.GetNextFeature())
            {
                if (f.GetTypeName2() != "MateGroup") continue;
                for (var m = (SldWorks.Feature)f.GetFirstSubFeature(); m != null; m = (SldWorks.Feature)m.GetNextSubFeature())
                    n++;
            }
            return n;
        }

        // the mates whose error code is nonzero
        static J.Array ErroredMates(SldWorks.IModelDoc2 doc)
        {
            // Walks the same top-level MateGroup children as CountMates but keeps only entries
            // with a nonzero error code.
            var arr = new J.Array();
            for (var f = (SldWorks.Feature)doc.FirstFeature(); f != null; f = (SldWorks.Feature)f.GetNextFeature())
            {
                if (f.GetTypeName2() != "MateGroup") continue;
                for (var m = (SldWorks.Feature)f.GetFirstSubFeature(); m != null; m = (SldWorks.Feature)m.GetNextSubFeature())
                {
                    SwWatchdog.BeatCurrent("read mate health");
                    bool isWarn = false;
                    int code = 0;
                    // A mate whose error code cannot be read keeps code 0 and is skipped, so it is
                    // reported as healthy rather than as errored.
                    try { code = m.GetErrorCode2(out isWarn); } catch { }
                    if (code == 0) continue;
                    var o = new J.Object();
                    o.Add("name", new J.String(m.Name));
                    o.Add("error_code", new J.Number(code, isInteger: true));
                    o.Add("is_warning", new J.Bool(isWarn));
                    arr.Add(o);
                }
            }
            return arr;
        }

        /// <summary>
        /// Opens a part or an assembly read-only, turns it to the isometric view, fits it to the
        /// window and writes a bitmap of the given size. The result echoes the path even when
        /// SaveBMP returns false.
        /// </summary>
        public J.Object RenderBitmap(string path, string savePath, int width, int height)
        {
            int err = 0, warn = 0;
            // The document type comes from the file extension alone: any path not ending in
            // .sldasm, in any letter case, is opened as a part.
            int kind = path.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase)
                ? (int)SwConst.swDocumentTypes_e.swDocASSEMBLY
                : (int)SwConst.swDocumentTypes_e.swDocPART;
            var m = SwCom.Call(() => _sw.OpenDoc6(path, kind,
                (int)(SwConst.swOpenDocOptions_e.swOpenDocOptions_ReadOnly | SwConst.swOpenDocOptions_e.swOpenDocOptions_Silent),
                "", ref err, ref warn), "OpenDoc6(render)", _log);
            if (m == null)
                throw new SwExportFailure("precondition", "could not open " + path + " for rendering (errors " + err + ")");
            var doc = (SldWorks.IModelDoc2)m;
            string title = null;
            try
            {
                // If GetTitle throws here, title stays null and the finally cannot close the
                // document.
                title = doc.GetTitle();
                SwCom.Call(() => doc.ShowNamedView2("*Isometric", (int)SwConst.swStandardViews_e.swIsometricView), "ShowNamedView2(Isometric)", _log);
                // fit the model into the view before SaveBMP captures the window
                SwCom.Call(() => doc.ViewZoomtofit2(), "ViewZoomtofit2(render)", _log);
                // The bitmap is taken after the view change and the zoom, so it shows the whole
                // model in isometric orientation; saved carries SaveBMP's own result.
                var ok = SwCom.Call(() => doc.SaveBMP(savePath, width, height), "SaveBMP(render)", _log);
                var o = new J.Object();
                o.Add("saved", new J.Bool(ok));
                o.Add("path", new J.String(savePath));
                return o;
            }
            finally
            {
                if (title != null) SwCom.Call(() => _sw.CloseDoc(title), "CloseDoc(render)", _log);
            }
        }

        /// <summary>
        /// Builds the inspection dump from a document that is already open and leaves it open.
        /// Sections are added in a fixed order: identity, rebuild and health, unloaded components,
        /// features, the component tree, mates, component patterns, equations and custom
        /// properties. The cast to IAssemblyDoc requires an assembly document.
        /// </summary>
        public J.Object InspectOpen(SldWorks.IModelDoc2 doc)
        {
            var asm = (SldWorks.IAssemblyDoc)doc;
            var root = new J.Object();
            root.Add("schema", new J.String("solidworks_assembly_inspect.v1"));
            root.Add("title", new J.String(doc.GetTitle()));
            root.Add("document_path", new J.String(doc.GetPathName()));
            root.Add("configuration", new J.String(doc.ConfigurationManager.ActiveConfiguration.Name));
            // The forced rebuild runs before the what's-wrong count, so that count reflects the
            // rebuilt model; force_rebuild records the boolean result of the rebuild.
            var forceRebuild = SwCom.Call(() => doc.ForceRebuild3(false), "ForceRebuild3(assembly inspect)", _log);
            root.Add("force_rebuild", new J.Bool(forceRebuild));
            root.Add("whats_wrong_count", new J.Number(doc.Extension.GetWhatsWrongCount(), isInteger: true));
            // The unloaded-components flag also decides whether each component row below gets
            // suppression_state and document_loaded fields.
            var hasUnloaded = SwCom.Call(() => asm.HasUnloadedComponents(), "HasUnloadedComponents(assembly inspect)", _log);
            root.Add("has_unloaded_components", new J.Bool(hasUnloaded));
            // A read failure here lands in the root's extraction_errors array instead of stopping
            // the dump. UnloadedComponents throws InvalidCastException for empty or mismatched
            // arrays, and that exception type is caught.
            if (hasUnloaded) ReadInspectionField(root, "unloaded_components",
                () => UnloadedComponents(asm));

            var features = new J.Array();
            // Feature names already emitted, compared ordinally. AddFeature returns early for a
            // name it has seen, so a feature reached both at the top level and as a sub-feature is
            // listed once, under the first parent that reached it.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var f = (SldWorks.Feature)doc.FirstFeature(); f != null; f = (SldWorks.Feature)f.GetNextFeature())
                AddFeature(features, seen, f, null);
            root.Add("features", features);

            var components = new J.Array();
            int total = 0;
            // Referenced document paths, compared ignoring case, so A.SLDPRT and a.sldprt count as
            // one entry in unique_document_count.
            var documents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Depth-first, pre-order walk: each component's row is added before its children, and
            // the children are sorted ordinally by Name2 so the output order does not depend on
            // the order SolidWorks returns them. total counts every visited component, nested ones
            // included.
            void Walk(object compObj, string parentName)
            {
                var comp = (SldWorks.IComponent2)compObj;
                total++;
                var name = comp.Name2;
                SwWatchdog.BeatCurrent("inspect component " + name);
                string documentPath = null;
                // When the path cannot be read, referring_document becomes null and document_type
                // falls back to part.
                try { documentPath = comp.GetPathName(); } catch { }
                if (documentPath != null) documents.Add(documentPath);
                var c = new J.Object();
                c.Add("name", new J.String(name));
                c.Add("parent_name", parentName != null ? (JsonValue)new J.String(parentName) : new J.Null());
                c.Add("referring_document",
                    documentPath != null ? (JsonValue)new J.String(documentPath) : new J.Null());
                // The type is decided from the extension only: a path ending in .sldasm, in any
                // letter case, is an assembly, and everything else, including a missing path, is a
                // part.
                c.Add("document_type", new J.String(documentPath != null &&
                    documentPath.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase) ? "assembly" : "part"));
                int suppression = 0;
                // A failed suppression read leaves 0, and the component is then reported as not
                // suppressed.
                try { suppression = comp.GetSuppression(); } catch { }
                c.Add("suppressed", new J.Bool(suppression == (int)SwConst.swComponentSuppressionState_e.swComponentSuppressed));
                // Only assemblies with unloaded components get the raw suppression code and the
                // loaded flag, each read guarded so a failure becomes an extraction_errors entry.
                if (hasUnloaded)
                {
                    ReadInspectionField(c, "suppression_state", () => new J.Number(comp.GetSuppression(), isInteger: true));
                    // document_loaded is true only when GetModelDoc2 returns a model document
                    // object; a component whose document is not loaded yields false.
                    ReadInspectionField(c, "document_loaded",
                        () => new J.Bool(comp.GetModelDoc2() is SldWorks.IModelDoc2));
                }
                ReadInspectionField(c, "fixed", () => new J.Bool(comp.IsFixed()));
                ReadInspectionField(c, "constrained_status", () => new J.Number(comp.GetConstrainedStatus(), isInteger: true));
                ReadInspectionField(c, "solving", () => new J.Number(comp.Solving, isInteger: true));
                string ownConfiguration = null;
                // A failed read leaves null, which is written as a JSON null rather than as an
                // error entry.
                try { ownConfiguration = comp.ReferencedConfiguration; } catch { }
                c.Add("referenced_configuration", ownConfiguration != null
                    ? (JsonValue)new J.String(ownConfiguration) : new J.Null());
                ReadInspectionField(c, "is_pattern_instance", () => new J.Bool(comp.IsPatternInstance()));
                string transformError = null;
                // A transform that cannot be represented gives transform_mm null, with the reason
                // in transform_extraction_error.
                var tr = ComponentTransformJson(comp, out transformError);
                c.Add("transform_mm", tr != null ? (JsonValue)tr : new J.Null());
                if (transformError != null)
                    c.Add("transform_extraction_error", new J.String(transformError));
                components.Add(c);
                // Children are fetched and sorted before the recursion, and the current
                // component's name is passed down as their parent_name.
                var children = SwCom.Objs(comp.GetChildren()).OrderBy(item => ((SldWorks.IComponent2)item).Name2, StringComparer.Ordinal).ToArray();
                foreach (var child in children) Walk(child, name);
            }
            // Passing true lists only top-level components. This count becomes
            // top_level_component_count, while component_count also counts every nested child
            // visited by Walk.
            var topLevel = SwCom.Objs(asm.GetComponents(true)).OrderBy(item => ((SldWorks.IComponent2)item).Name2, StringComparer.Ordinal).ToArray();
            foreach (var c in topLevel) Walk(c, null);
            root.Add("top_level_component_count", new J.Number(topLevel.Length, isInteger: true));
            root.Add("component_count", new J.Number(total, isInteger: true));
            root.Add("unique_document_count", new J.Number(documents.Count, isInteger: true));
            root.Add("components", components);

            // Mates are read only from the direct children of top-level MateGroup features, the
            // same scope CountMates uses, and each child is turned into JSON by MateJson.
            var mates = new J.Array();
            for (var f = (SldWorks.Feature)doc.FirstFeature(); f != null; f = (SldWorks.Feature)f.GetNextFeature())
            {
                SwWatchdog.BeatCurrent("scan assembly tree for mates");
                if (f.GetTypeName2() != "MateGroup") continue;
                for (var m = (SldWorks.Feature)f.GetFirstSubFeature(); m != null; m = (SldWorks.Feature)m.GetNextSubFeature())
                    mates.Add(MateJson(m, doc));
            }
            // The count is taken from the array just built, so it always equals the number of mate
            // entries in the dump.
            root.Add("mate_feature_count", new J.Number(mates.Items.Count, isInteger: true));
            root.Add("mates", mates);

            // Names of features already considered for the pattern list. A name is recorded before
            // its type is checked, so each name is examined once, wherever in the tree it is met
            // again.
            var patterns = new J.Array();
            var patternSeen = new HashSet<string>(StringComparer.Ordinal);
            // Walks a chain of sibling sub-features starting at node and descends into each
            // sibling's own sub-features, so patterns nested at any depth are found.
            void visit(SldWorks.Feature node)
            {
                for (; node != null; node = (SldWorks.Feature)node.GetNextSubFeature())
                {
                    SwWatchdog.BeatCurrent("scan assembly tree for component patterns");
                    // Add returns false for a name already recorded, which skips the type check
                    // and keeps a pattern reached twice from being reported twice.
                    if (patternSeen.Add(node.Name) && ComponentPatternTypes.Contains(node.GetTypeName2()))
                        patterns.Add(ComponentPatternJson(node, doc));
                    visit((SldWorks.Feature)node.GetFirstSubFeature());
                }
            }
            // Top-level features are checked first and then searched with visit, so the whole
            // feature tree is covered in document order.
            for (var f = (SldWorks.Feature)doc.FirstFeature(); f != null; f = (SldWorks.Feature)f.GetNextFeature())
            {
                SwWatchdog.BeatCurrent("scan assembly tree for component patterns");
                if (patternSeen.Add(f.Name) && ComponentPatternTypes.Contains(f.GetTypeName2()))
                    patterns.Add(ComponentPatternJson(f, doc));
                visit((SldWorks.Feature)f.GetFirstSubFeature());
            }
            root.Add("component_patterns", patterns);

            var equations = new J.Array();
            // Each equation is packed into one tab-separated row, so a single ordinal sort orders
            // by equation text and then by value. The rows are split back into fields afterwards.
            var mgr = doc.GetEquationMgr();
            var rows = new List<string>();
            // The value is rounded with Json.R6 and printed in invariant culture so that
            // double.Parse below reads it back the same way on any locale. The third field is
            // global for a global variable and dim otherwise.
            for (int i = 0; i < mgr.GetCount(); i++)
                rows.Add(mgr.Equation[i] + "\t" + Json.R6(mgr.Value[i]).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t" + (mgr.GlobalVariable[i] ? "global" : "dim"));
            // Sorting makes the equation order independent of the order in the equation manager,
            // so identical models give identical dumps.
            rows.Sort(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                var parts = row.Split('\t');
                var e = new J.Object();
                e.Add("text", new J.String(parts[0]));
                // The value parsed back is the rounded one written into the row, not the raw value
                // from the equation manager.
                e.Add("value", new J.Number(double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)));
                e.Add("kind", new J.String(parts[2]));
                equations.Add(e);
            }
            root.Add("equations", equations);

            var cpm = ((SldWorks.IModelDocExtension)doc.Extension).get_CustomPropertyManager("");
            var props = new J.Array();
            // A null name list from GetNames is treated as an empty one. The names are sorted
            // ordinally so the property order is deterministic.
            var names = ((string[])cpm.GetNames() ?? new string[0]).ToList();
            names.Sort(StringComparer.Ordinal);
            foreach (var nm in names)
            {
                // The property named elvevel_provenance is left out of the dump.
                if (nm == "elvevel_provenance") continue;
                string v, rv; bool wasResolved, linked;
                // Passing false asks Get6 for values that are not cached. Only the value string is
                // recorded; the resolved value and the link flags are read and dropped, and a null
                // value is written as an empty string.
                cpm.Get6(nm, false, out v, out rv, out wasResolved, out linked);
                var o = new J.Object();
                o.Add("name", new J.String(nm));
                o.Add("value", new J.String(v ?? ""));
                props.Add(o);
            }
            root.Add("custom_properties", props);
            return root;
        }

        /// <summary>
        /// Lists the name and type of each feature in a SolidWorks object array; items that are not
        /// IFeature are skipped without an entry.
        /// </summary>
        static J.Array FeatureNames(object features)
        {
            var arr = new J.Array();
            foreach (var item in SwCom.Objs(features))
            {
                var f = item as SldWorks.IFeature;
                if (f == null) continue;
                var o = new J.Object();
                o.Add("name", new J.String(f.Name));
                o.Add("type", new J.String(f.GetTypeName2()));
                arr.Add(o);
            }
            return arr;
        }

        // probes instance transforms up to limit and stops after three
        // consecutive null transforms
        static J.Array PatternTransforms(Func<int, object> getTransform, int limit)
        {
            // Each probe yields one row, so up to limit + 1 rows (indices 0 to limit inclusive)
            // can be returned. For example, with limit 10, if indices 4, 5 and 6 give no
            // transform, the probe stops after index 6 with seven rows.
            var arr = new J.Array();
            int consecutiveNull = 0;
            for (int i = 0; i <= limit && consecutiveNull < 3; i++)
            {
                SwWatchdog.BeatCurrent("inspect component pattern instance");
                object t = null;
                string terr = null;
                // Only COMException is caught and its message kept; any other exception from the
                // delegate leaves the method.
                try { t = getTransform(i); }
                catch (System.Runtime.InteropServices.COMException e) { terr = e.Message; }
                var o = new J.Object();
                o.Add("index", new J.Number(i, isInteger: true));
                var m = t as SldWorks.IMathTransform;
                // A result that is not a math transform, or one that FromSwTransformArray rejects
                // with null, counts toward the three consecutive misses just as a thrown
                // COMException does.
                var a = m == null ? null : SwTransform.FromSwTransformArray((double[])m.ArrayData);
                if (a == null)
                {
                    consecutiveNull++;
                    o.Add("transform_mm", new J.Null());
                    if (terr != null) o.Add("error", new J.String(terr));
                }
                else
                {
                    // Any readable transform resets the counter, so scattered gaps shorter than
                    // three indices never stop the probe.
                    consecutiveNull = 0;
                    var jv = new J.Array();
                    foreach (var v in a) jv.Add(new J.Number(v, isInteger: false, preservePrecision: true));
                    o.Add("transform_mm", jv);
                }
                arr.Add(o);
            }
            return arr;
        }

        /// <summary>
        /// Describes a pattern's direction reference. A feature is first recorded by name and type,
        /// then replaced by its specific object, and the result is classified as a straight edge, a
        /// planar face or a reference axis. Parameters stay in metres, as the _m suffixes say, and
        /// are not scaled to millimetres.
        /// </summary>
        static J.Object PatternAxisJson(object reference)
        {
            var o = new J.Object();
            if (reference is SldWorks.IFeature seedFeature)
            {
                o.Add("feature", new J.String(seedFeature.Name));
                o.Add("feature_type", new J.String(seedFeature.GetTypeName2()));
                reference = seedFeature.GetSpecificFeature2();
            }
            // A curved edge or a non-planar face falls through to the later branches and ends up
            // as unsupported.
            if (reference is SldWorks.IEdge edge && edge.GetCurve() is SldWorks.ICurve line && line.IsLine())
            {
                o.Add("kind", new J.String("line"));
                o.Add("line_params_m", MateNumbers(SwCom.Dbls(line.LineParams)));
            }
            else if (reference is SldWorks.IFace2 face && face.GetSurface() is SldWorks.ISurface plane && plane.IsPlane())
            {
                o.Add("kind", new J.String("plane"));
                o.Add("plane_params_m", MateNumbers(SwCom.Dbls(plane.PlaneParams)));
            }
            else if (reference is SldWorks.IRefAxis axis)
            {
                o.Add("kind", new J.String("ref_axis"));
                o.Add("ref_axis_params_m", MateNumbers(SwCom.Dbls(axis.GetRefAxisParams())));
            }
            else o.Add("kind", new J.String(reference == null ? "absent" : "unsupported"));
            return o;
        }

        /// <summary>
        /// Adds one row per feature name in pre-order, parent before its sub-features, recursing
        /// through every level. parent_name is the name of the feature through which it was first
        /// reached.
        /// </summary>
        static void AddFeature(J.Array features, HashSet<string> seen, SldWorks.Feature f, string parentName)
        {
            var name = f.Name;
            // HashSet.Add returns false for a name already present, which stops both the row and
            // the descent into that feature's sub-features.
            if (!seen.Add(name)) return;
            SwWatchdog.BeatCurrent("inspect assembly feature " + name);
            var o = new J.Object();
            o.Add("type", new J.String(f.GetTypeName2()));
            o.Add("name", new J.String(name));
            o.Add("parent_name", parentName != null ? (JsonValue)new J.String(parentName) : new J.Null());
            // A nullable code lets a failed read be told apart from a real code 0: both error
            // fields become JSON null, and the exception text goes into error_code_read_error.
            bool warn = false; int? code = null;
            try { code = f.GetErrorCode2(out warn); }
            catch (Exception e) { o.Add("error_code_read_error", new J.String(e.Message)); }
            o.Add("error_code", code != null ? (JsonValue)new J.Number(code.Value, isInteger: true) : new J.Null());
            o.Add("error_is_warning", code != null ? (JsonValue)new J.Bool(warn) : new J.Null());
            // An unreadable suppression state is reported as not suppressed.
            bool sup = false; try { sup = f.IsSuppressed(); } catch { }
            o.Add("suppressed", new J.Bool(sup));
            features.Add(o);
            for (var sub = (SldWorks.Feature)f.GetFirstSubFeature(); sub != null; sub = (SldWorks.Feature)sub.GetNextSubFeature())
                AddFeature(features, seen, sub, name);
        }

        /// <summary>
        /// GetUnloadedComponentNames returns five parallel arrays, one per field; row i combines
        /// element i of each array.
        /// </summary>
        static J.Array UnloadedComponents(SldWorks.IAssemblyDoc asm)
        {
            object paths, configurations, reasons, documentTypes;
            var nameArray = SwCom.Objs(asm.GetUnloadedComponentNames(
                out paths, out configurations, out reasons, out documentTypes)).ToArray();
            var pathArray = SwCom.Objs(paths).ToArray();
            var configurationArray = SwCom.Objs(configurations).ToArray();
            var reasonArray = SwCom.Objs(reasons).ToArray();
            var documentTypeArray = SwCom.Objs(documentTypes).ToArray();
            // This method is only called when the assembly reports unloaded components, so an
            // empty list is treated as a failed read. Mismatched array lengths would pair fields
            // from different components, so they are rejected too. The InvalidCastException is the
            // type that ReadInspectionField records.
            if (nameArray.Length == 0 || pathArray.Length != nameArray.Length
                || configurationArray.Length != nameArray.Length
                || reasonArray.Length != nameArray.Length
                || documentTypeArray.Length != nameArray.Length)
                throw new InvalidCastException(
                    "unloaded component arrays are empty or have different lengths");
            var arr = new J.Array();
            for (int i = 0; i < nameArray.Length; i++)
            {
                var o = new J.Object();
                o.Add("name", new J.String((string)nameArray[i]));
                o.Add("path", new J.String((string)pathArray[i]));
                o.Add("configuration", new J.String((string)configurationArray[i]));
                // Each element is cast to its expected type, and a wrong element type also throws
                // InvalidCastException.
                o.Add("reason", new J.Number((int)reasonArray[i], isInteger: true));
                o.Add("document_type", new J.Number((int)documentTypeArray[i], isInteger: true));
                arr.Add(o);
            }
            return arr;
        }

        /// <summary>
        /// Adds field to row with the value from read. A COMException, InvalidCastException or
        /// NotSupportedException instead becomes an entry in the row's extraction_errors array, and
        /// any other exception type still propagates.
        /// </summary>
        static void ReadInspectionField(J.Object row, string field, Func<JsonValue> read)
        {
            try { row.Add(field, read()); }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException
                || e is InvalidCastException || e is NotSupportedException)
            {
                JsonValue errors;
                // The extraction_errors array is created only on the first failure and then shared
                // by later failures on the same row, so rows that read cleanly have no such key.
                if (!row.TryGet("extraction_errors", out errors))
                {
                    errors = new J.Array();
                    row.Add("extraction_errors", errors);
                }
                var failure = new J.Object();
                failure.Add("field", new J.String(field));
                failure.Add("message", new J.String(e.Message));
                // The HRESULT is written as eight uppercase hexadecimal digits; for example
                // -2147467259 becomes 80004005.
                failure.Add("hresult", new J.String(e.HResult.ToString("X8")));
                ((J.Array)errors).Add(failure);
            }
        }

        /// <summary>
        /// Multiplies each value by scale and keeps full precision; scale 1000 turns metres into
        /// millimetres, so 0.0125 becomes 12.5.
        /// </summary>
        static J.Array MateNumbers(IEnumerable<double> values, double scale = 1d)
        {
            var arr = new J.Array();
            foreach (var v in values)
                arr.Add(new J.Number(v * scale, isInteger: false, preservePrecision: true));
            return arr;
        }

        /// <summary>
        /// The interface checks run in this order and the first match wins, so an object that
        /// implements more than one of them gets the label of the earlier check.
        /// </summary>
        static string ReferenceKind(object reference)
        {
            if (reference == null) return "none";
            if (reference is SldWorks.IFace2) return "face";
            if (reference is SldWorks.IEdge) return "edge";
            if (reference is SldWorks.IVertex) return "vertex";
            if (reference is SldWorks.IFeature) return "feature";
            if (reference is SldWorks.IRefPlane) return "ref_plane";
            if (reference is SldWorks.IRefAxis) return "ref_axis";
            if (reference is SldWorks.IRefPoint) return "ref_point";
            if (reference is SldWorks.IComponent2) return "component";
            return "other";
        }

        /// <summary>
        /// Classifies a mate entity's reference and reads its point and direction from the entity's
        /// own parameters. Features are resolved to their specific object first. A planar face, a
        /// reference plane, a cylindrical face, a reference axis, a straight or circular edge, a
        /// vertex, a sketch point or a reference point is accepted, and everything else throws
        /// NotSupportedException.
        /// </summary>
        static J.Object MateEntityGeometry(SldWorks.IMateEntity2 entity)
        {
            object specific = entity.Reference;
            if (specific is SldWorks.IFeature feature)
                specific = feature.GetSpecificFeature2();
            string kind = null;
            if (specific is SldWorks.IFace2 face)
            {
                var surface = face.GetSurface() as SldWorks.ISurface;
                if (surface != null && surface.IsPlane()) kind = "plane";
                else if (surface != null && surface.IsCylinder()) kind = "axis";
            }
            else if (specific is SldWorks.IRefPlane) kind = "plane";
            else if (specific is SldWorks.IRefAxis) kind = "axis";
            else if (specific is SldWorks.IEdge edge)
            {
                var curve = edge.GetCurve() as SldWorks.ICurve;
                if (curve != null && (curve.IsLine() || curve.IsCircle())) kind = "axis";
            }
            else if (specific is SldWorks.IVertex
                || specific is SldWorks.ISketchPoint
                || specific is SldWorks.IRefPoint) kind = "point";

            // Non-planar, non-cylindrical faces and edges that are neither lines nor circles leave
            // kind null and end here.
            if (kind == null)
                throw new NotSupportedException(
                    "the mate reference is not an analytic point, plane, line, circle, or cylinder");
            var p = SwCom.Dbls(entity.EntityParams);
            // A point needs three finite parameters; planes and axes need six, a point followed by
            // a direction.
            int required = kind == "point" ? 3 : 6;
            if (p.Length < required || p.Take(required)
                .Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                throw new NotSupportedException(
                    "the mate reference has incomplete or non-finite entity parameters");
            // entity parameters are assembly coordinates: points in
            // millimetres, directions as given
            var result = new J.Object();
            result.Add("kind", new J.String(kind));
            result.Add("coordinate_space", new J.String("assembly"));
            // Only the point is scaled to millimetres; the direction is copied unscaled and is not
            // normalized.
            result.Add("point_mm", MateNumbers(p.Take(3), 1000d));
            if (kind != "point") result.Add("direction", MateNumbers(p.Skip(3).Take(3)));
            return result;
        }

        // a selected planar face in component coordinates: its plane, unit
        // normal, a point inside the face and how many faces of its source
        // feature share its direction and plane
        static J.Object MatePlaneAttachment(SldWorks.IMateEntity2 entity,
            SldWorks.IComponent2 component)
        {
            // Only a face selected directly qualifies; a feature or any other reference type
            // throws at once.
            var face = entity.Reference as SldWorks.IFace2
                ?? throw new NotSupportedException("the mate reference is not a selected planar face");
            var surface = face.GetSurface() as SldWorks.ISurface;
            if (surface == null || !surface.IsPlane())
                throw new NotSupportedException("the selected mate face is not planar");
            // The source feature is required because the plane counts below are taken over that
            // feature's faces.
            var ownerRef = face.GetFeature() as SldWorks.IFeature
                ?? throw new NotSupportedException("the selected face has no source feature identity");

            // PlaneParams holds the normal followed by a root point, so point_mm uses elements 3
            // to 5. The normal reported comes from face.Normal instead.
            var p = SwCom.Dbls(surface.PlaneParams);
            var normal = SwCom.Dbls(face.Normal);
            if (p.Length < 6 || normal.Length < 3
                || p.Take(6).Concat(normal.Take(3))
                    .Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                throw new NotSupportedException("the selected planar face has incomplete geometry");

            // normalize before handing the normal on as a unit direction
            var magnitude = Math.Sqrt(normal.Take(3).Sum(v => v * v));
            if (magnitude <= 1e-12)
                throw new NotSupportedException("the selected planar face has a degenerate normal");
            // Scaling to unit length means a normal of (0, 0, 2) is reported as (0, 0, 1).
            normal = normal.Take(3).Select(v => v / magnitude).ToArray();

            var result = new J.Object();
            result.Add("kind", new J.String("selected_planar_face"));
            result.Add("coordinate_space", new J.String("component"));
            result.Add("source_feature", new J.String(ownerRef.Name));
            result.Add("source_feature_type", new J.String(ownerRef.GetTypeName2()));
            result.Add("point_mm", MateNumbers(p.Skip(3).Take(3), 1000d));
            result.Add("normal", MateNumbers(normal));
            // The interior point is optional: if it cannot be found, face_point_error carries the
            // message and the plane description is still returned.
            try { result.Add("face_point_mm", MateNumbers(FaceInteriorPoint(face, surface, component), 1000d)); }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException
                || e is InvalidCastException || e is NotSupportedException)
                { result.Add("face_point_error", new J.String(e.Message)); }
            // The plane counts have their own guard, so a failure there adds plane_count_error and
            // leaves the earlier fields in place.
            try
            {
                SamePlaneFaceCounts(ownerRef, p, normal, out int sameDirectionPlane, out int samePlane);
                result.Add("same_direction_plane_count", new J.Number(sameDirectionPlane, isInteger: true));
                result.Add("same_plane_face_count", new J.Number(samePlane, isInteger: true));
            }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException
                || e is InvalidCastException || e is NotSupportedException)
                { result.Add("plane_count_error", new J.String(e.Message)); }
            return result;
        }

        // one pass over the source feature's planar faces: how many share
        // this selection's normal direction, and of those how many are
        // coplanar with it
        static void SamePlaneFaceCounts(SldWorks.IFeature owner, double[] plane, double[] normal,
            out int matchingDirection, out int matchingPlane)
        {
            // Both counts start at zero, so a feature with no matching planar faces reports 0 for
            // both.
            matchingDirection = 0;
            matchingPlane = 0;
            foreach (var face in SwCom.Objs(owner.GetFaces()))
            {
                SwWatchdog.BeatCurrent("mate plane: source feature face");
                // Faces that are not planar are skipped silently, while a planar face with
                // unreadable geometry throws below.
                if (!(face is SldWorks.IFace2 candidateFace)
                    || !(candidateFace.GetSurface() is SldWorks.ISurface surface)
                    || !surface.IsPlane()) continue;
                var candidateNormal = SwCom.Dbls(candidateFace.Normal);
                var candidatePlane = SwCom.Dbls(surface.PlaneParams);
                if (candidateNormal.Length < 3 || candidatePlane.Length < 6)
                    throw new NotSupportedException("a source feature face has incomplete plane geometry");
                var candidateMagnitude = Math.Sqrt(candidateNormal.Take(3).Sum(v => v * v));
                if (candidateMagnitude <= 1e-12)
                    throw new NotSupportedException("a source feature face has a degenerate normal");
                // The selection's normal is already unit length and the candidate's is divided by
                // its magnitude here, so the sum is a cosine. The limit 0.99999999 accepts angles
                // up to about 0.00008 degrees, and an opposite-facing parallel face is not
                // counted.
                if (Enumerable.Range(0, 3).Sum(index => normal[index] * candidateNormal[index] / candidateMagnitude) < 0.99999999)
                    continue;
                matchingDirection++;
                // The gap between the two root points is projected onto the normal; planes at most
                // 1e-7 m apart along that normal count as coplanar.
                if (Math.Abs(Enumerable.Range(0, 3).Sum(index =>
                    normal[index] * (candidatePlane[3 + index] - plane[3 + index]))) <= 1e-7)
                    matchingPlane++;
            }
        }

        // a point on the face's interior: UV samples are evaluated and kept
        // only when the face returns the same point as its closest point,
        // the point is clear of the face's edges and no more than one nearby
        // face owns it; the largest tessellation triangles' centroids are
        // the fallback. Samples that throw COMException are counted and
        // skipped.
        static double[] FaceInteriorPoint(SldWorks.IFace2 face, SldWorks.ISurface surface,
            SldWorks.IComponent2 component)
        {
            // Elements 0 and 1 are the u range and elements 2 and 3 the v range; each sample maps
            // a fraction into both ranges.
            var uv = SwCom.Dbls(face.GetUVBounds());
            if (uv == null || uv.Length < 4)
                throw new NotSupportedException("the selected face has no UV bounds");
            var edges = SwCom.Objs(face.GetEdges())
                .OfType<SldWorks.IEdge>().ToList();
            var neighbours = FacesNear(component, face);
            // Each fraction is paired with every other one, giving 100 samples that start near the
            // middle of the UV box and move towards its edges. For example, with u from 0 to 0.02,
            // the fraction 0.37 gives u = 0.0074.
            var walk = new[] { 0.37, 0.63, 0.43, 0.57, 0.29, 0.71, 0.17, 0.83, 0.07, 0.93 };
            int unreadable = 0;
            foreach (var uFraction in walk)
                foreach (var vFraction in walk)
                {
                    SwWatchdog.BeatCurrent("mate face interior point");
                    try
                    {
                        // Evaluate returns a point on the underlying surface, which can lie
                        // outside the face's trimmed boundary; the closest-point test below
                        // rejects such points.
                        var candidate = SwCom.Dbls(surface.Evaluate(
                            uv[0] + (uv[1] - uv[0]) * uFraction,
                            uv[2] + (uv[3] - uv[2]) * vFraction, 0, 0));
                        if (candidate == null || candidate.Length < 3) continue;
                        var closest = SwCom.Dbls(face.GetClosestPointOn(candidate[0], candidate[1], candidate[2]));
                        // A surface point that lies on the face comes back unchanged from
                        // GetClosestPointOn, so a gap above 1e-8 m means the sample falls outside
                        // the face.
                        if (closest == null || closest.Length < 3 || Gap(closest, candidate) > 1e-8) continue;
                        if (ClearOfEdges(edges, candidate) && !OnSeveralFaces(neighbours, candidate))
                            return candidate.Take(3).ToArray();
                    }
                    catch (System.Runtime.InteropServices.COMException) { unreadable++; }
                }

            // fallback: the centroids of the face's largest tessellation
            // triangles, checked the same way
            var tri = SwCom.Dbls(face.GetTessTriangles(true));
            var areas = new List<KeyValuePair<double, double[]>>();
            // GetTessTriangles returns nine coordinates per triangle, three per corner. The area
            // is half the length of the cross product of two edge vectors; for corners (0,0,0),
            // (0.01,0,0) and (0,0.01,0) the area is 0.00005.
            for (int i = 0; i + 8 < tri.Length; i += 9)
            {
                var u = new[] { tri[i + 3] - tri[i], tri[i + 4] - tri[i + 1], tri[i + 5] - tri[i + 2] };
                var v = new[] { tri[i + 6] - tri[i], tri[i + 7] - tri[i + 1], tri[i + 8] - tri[i + 2] };
                var cross = new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
                var area = Math.Sqrt(cross[0] * cross[0] + cross[1] * cross[1] + cross[2] * cross[2]) / 2;
                var centroid = new[] { (tri[i] + tri[i + 3] + tri[i + 6]) / 3, (tri[i + 1] + tri[i + 4] + tri[i + 7]) / 3, (tri[i + 2] + tri[i + 5] + tri[i + 8]) / 3 };
                areas.Add(new KeyValuePair<double, double[]>(area, centroid));
            }
            // Only the 64 largest triangles are tried, largest first, because a big triangle's
            // centroid is more likely to sit away from the face's edges.
            foreach (var candidate in areas.OrderByDescending(pair => pair.Key).Take(64))
            {
                SwWatchdog.BeatCurrent("mate face interior point");
                try
                {
                    var closest = SwCom.Dbls(face.GetClosestPointOn(candidate.Value[0], candidate.Value[1], candidate.Value[2]));
                    if (closest == null || closest.Length < 3) continue;
                    var point = closest.Take(3).ToArray();
                    // A centroid lies on a flat chord and can sit off a curved face, so this check
                    // allows 1e-4 m, looser than the UV path. The point returned is the projected
                    // point, not the centroid.
                    if (Gap(point, candidate.Value) > 1e-4) continue;
                    if (ClearOfEdges(edges, point) && !OnSeveralFaces(neighbours, point))
                        return point;
                }
                catch (System.Runtime.InteropServices.COMException) { unreadable++; }
            }

            // Reached when no UV sample and no triangle centroid passed every check; the count of
            // samples that threw COMException is appended when there were any.
            throw new NotSupportedException("no interior point found on the selected face"
                + (unreadable > 0 ? " (" + unreadable + " sample(s) unreadable)" : ""));
        }

        // whether a point lies away from every one of the face's own edges
        static bool ClearOfEdges(List<SldWorks.IEdge> edges, double[] point)
        {
            // A point within 1e-5 m of any one of the face's edges counts as not clear. A
            // COMException from an edge query is not caught here and is handled by the caller's
            // per-sample catch.
            foreach (var edge in edges)
            {
                var closest = SwCom.Dbls(edge.GetClosestPointOn(point[0], point[1], point[2]));
                if (closest != null && closest.Length >= 3 && Gap(closest, point) < 1e-5)
                    return false;
            }
            return true;
        }

        // the component's solid-body faces whose bounding boxes overlap the
        // selected face's box; empty for a single-body component
        static List<SldWorks.IFace2> FacesNear(SldWorks.IComponent2 component, SldWorks.IFace2 face)
        {
            // Returns an empty list for a null component, on a COMException while reading the box
            // or bodies, or when the box has fewer than six values; OnSeveralFaces then has
            // nothing to count.
            var result = new List<SldWorks.IFace2>();
            if (component == null) return result;
            double[] box;
            List<SldWorks.IBody2> bodies;
            try
            {
                box = SwCom.Dbls(face.GetBox());
                if (box == null || box.Length < 6) return result;
                object body;
                bodies = SwCom.Objs(component.GetBodies3((int)SwConst.swBodyType_e.swSolidBody, out body))
                    .OfType<SldWorks.IBody2>().ToList();
            }
            catch (System.Runtime.InteropServices.COMException) { return result; }
            // With fewer than two solid bodies no neighbour faces are gathered at all.
            if (bodies.Count < 2) return result;
            foreach (var body in bodies)
            {
                object[] facesOf;
                try { facesOf = SwCom.Objs(body.GetFaces()); }
                catch (System.Runtime.InteropServices.COMException) { continue; }
                foreach (var f in facesOf.OfType<SldWorks.IFace2>())
                {
                    SwWatchdog.BeatCurrent("mate face neighbours");
                    double[] b;
                    try { b = SwCom.Dbls(f.GetBox()); }
                    catch (System.Runtime.InteropServices.COMException) { continue; }
                    if (b == null || b.Length < 6) continue;
                    // boxes that merely touch still count as overlapping
                    bool overlap = true;
                    // The boxes overlap only if their ranges overlap on all three axes; each test
                    // allows 1e-5 m, so an x range starting at 0.01000001 still overlaps one that
                    // ends at 0.01.
                    for (int i = 0; i < 3 && overlap; i++)
                        overlap = b[i] <= box[i + 3] + 1e-5 && box[i] <= b[i + 3] + 1e-5;
                    if (overlap) result.Add(f);
                }
            }
            return result;
        }

        // whether more than one of the nearby faces passes through the point
        static bool OnSeveralFaces(List<SldWorks.IFace2> nearby, double[] point)
        {
            // The selected face's own entry, when present in the list, is one owner, so a point is
            // rejected only once a second face also passes through it.
            int owners = 0;
            foreach (var f in nearby)
            {
                double[] c;
                try { c = SwCom.Dbls(f.GetClosestPointOn(point[0], point[1], point[2])); }
                catch (System.Runtime.InteropServices.COMException) { continue; }
                if (c == null || c.Length < 3) continue;
                // ++owners runs only for faces within 1e-5 m, and the method returns as soon as
                // the count passes one. Faces that cannot be queried are skipped.
                if (Gap(c, point) < 1e-5 && ++owners > 1) return true;
            }
            return false;
        }

        /// <summary>
        /// Euclidean distance over the first three coordinates only; for example (0,0,0) and
        /// (0.003,0.004,0) are 0.005 apart.
        /// </summary>
        static double Gap(double[] a, double[] b)
            => Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (a[i] - b[i]) * (a[i] - b[i])));

        /// <summary>
        /// CircleParams holds a centre, an axis and a radius, seven values in all. A point on the
        /// edge itself is found by evaluating the curve inside the edge's own parameter range.
        /// </summary>
        static J.Object MateCircleAttachment(SldWorks.IEdge edge, SldWorks.ICurve curve)
        {
            var p = SwCom.Dbls(curve.CircleParams);
            if (p == null || p.Length < 7
                || p.Take(7).Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                throw new NotSupportedException("the selected circular edge has incomplete geometry");
            // The edge's parameter range limits the samples to the part of the circle the edge
            // covers, so an arc edge does not yield a point outside it.
            var curveParams = edge.GetCurveParams3() as SldWorks.ICurveParamData;
            if (curveParams == null)
                throw new NotSupportedException("the selected circular edge has no parameter range");

            double[] pos = null;
            // The parameter fractions start near the middle of the range and move towards the
            // ends; for a range of 0 to pi, 0.37 gives about 1.1624.
            foreach (var t in new[] { 0.37, 0.63, 0.29, 0.71, 0.17, 0.83 })
            {
                var v = SwCom.Dbls(curve.Evaluate2(curveParams.UMinValue + (curveParams.UMaxValue - curveParams.UMinValue) * t, 0));
                if (v == null || v.Length < 3) continue;
                var closest = SwCom.Dbls(edge.GetClosestPointOn(v[0], v[1], v[2]));
                // The negated comparison also rejects a NaN gap, because any comparison with NaN
                // is false.
                if (closest == null || closest.Length < 3 || !(Gap(closest, v) <= 1e-8)) continue;
                pos = v.Take(3).ToArray();
                break;
            }
            if (pos == null)
                throw new NotSupportedException("no point found on the selected circular edge");
            var result = new J.Object();
            result.Add("kind", new J.String("selected_circular_edge"));
            result.Add("coordinate_space", new J.String("component"));
            result.Add("point_mm", MateNumbers(pos, 1000d));
            result.Add("center_mm", MateNumbers(p.Take(3), 1000d));
            result.Add("axis_direction", MateNumbers(p.Skip(3).Take(3)));
            // The radius is the seventh parameter, so 0.005 m is reported as 5 mm.
            result.Add("radius_mm", new J.Number(p[6] * 1000, isInteger: false, preservePrecision: true));
            return result;
        }

        static J.Object MateRevolvedAttachment(SldWorks.IFace2 face, SldWorks.ISurface surface, SldWorks.IComponent2 component)
        {
            // The caller sends only cylinder or cone faces, so a face that is not a cylinder reads
            // its axis and radius from ConeParams.
            var cyl = surface.IsCylinder();
            var p = SwCom.Dbls(cyl ? surface.CylinderParams : surface.ConeParams);
            if (p == null || p.Length < 7
                || p.Take(7).Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                throw new NotSupportedException("the selected revolved face has incomplete geometry");
            // If no interior point can be found this throws, and the caller records it as the
            // revolved_attachment extraction error.
            var inside = FaceInteriorPoint(face, surface, component);

            var result = new J.Object();
            result.Add("kind", new J.String("selected_revolved_face"));
            result.Add("surface", new J.String(cyl ? "cylinder" : "cone"));
            result.Add("coordinate_space", new J.String("component"));
            result.Add("point_mm", MateNumbers(inside.Take(3), 1000d));
            result.Add("axis_point_mm", MateNumbers(p.Take(3), 1000d));
            result.Add("axis_direction", MateNumbers(p.Skip(3).Take(3)));
            result.Add("radius_mm", new J.Number(p[6] * 1000, isInteger: false, preservePrecision: true));
            // whether the face's outward normal at its interior point points
            // away from the axis
            ReadInspectionField(result, "outward_from_axis", () =>
            {
                // The convexity test runs in millimetres because OutwardFaceNormalAt is given the
                // point in millimetres.
                var insideMm = new[] { inside[0] * 1000, inside[1] * 1000, inside[2] * 1000 };
                var axisPointMm = new[] { p[0] * 1000, p[1] * 1000, p[2] * 1000 };
                var rawAxis = new[] { p[3], p[4], p[5] };
                var axisLength = Math.Sqrt(rawAxis.Sum(v => v * v));
                if (axisLength <= 1e-12)
                    throw new NotSupportedException("the revolved face's convexity is unreadable");
                var axisDir = rawAxis.Select(v => v / axisLength).ToArray();
                var normal = SwAssemblyExporter.OutwardFaceNormalAt(face, surface, insideMm);
                if (normal == null)
                    throw new NotSupportedException("the revolved face's convexity is unreadable");
                // along is the interior point's offset measured along the unit axis. Subtracting
                // that component leaves the radial vector from the axis out to the point.
                var along = Enumerable.Range(0, 3).Sum(i => (insideMm[i] - axisPointMm[i]) * axisDir[i]);
                var radialOut = Enumerable.Range(0, 3)
                    .Select(i => insideMm[i] - axisPointMm[i] - along * axisDir[i]).ToArray();
                // For an axis through the origin along z and an interior point at (5,0,3) mm,
                // along is 3 and the radial vector is (5,0,0). An outward normal of (1,0,0) gives
                // a dot product of 5, so outward_from_axis is true.
                var dot = Enumerable.Range(0, 3).Sum(i => normal[i] * radialOut[i]);
                // A dot product this close to zero gives no sign to read, so the field is recorded
                // as an extraction error instead of true or false.
                if (Math.Abs(dot) < 1e-9)
                    throw new NotSupportedException("the revolved face's convexity is unreadable");
                return (JsonValue)new J.Bool(dot > 0);
            });

            // the feature that produced this face
            var ownerRef = face.GetFeature() as SldWorks.IFeature;
            // source_feature is left out when the face has no producing feature; the rest of the
            // result still stands.
            if (ownerRef != null)
                result.Add("source_feature", new J.String(ownerRef.Name));
            return result;
        }

        static J.Object MateLineAttachment(SldWorks.IEdge edge, SldWorks.ICurve curve)
        {
            var line = SwCom.Dbls(curve.LineParams);
            if (line == null || line.Length < 6
                || line.Take(6).Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                throw new NotSupportedException("the selected linear edge has incomplete geometry");
            // LineParams holds a root point followed by a direction. The direction is scaled to
            // unit length, so (0,0,3) becomes (0,0,1).
            var direction = line.Skip(3).Take(3).ToArray();
            var length = Math.Sqrt(direction.Sum(v => v * v));
            if (length < 1e-12)
                throw new NotSupportedException("the selected linear edge has no direction");
            direction = direction.Select(v => v / length).ToArray();
            var startVertex = edge.GetStartVertex() as SldWorks.IVertex;
            var start = startVertex != null ? VertexPoint(startVertex) : null;
            var endVertex = edge.GetEndVertex() as SldWorks.IVertex;
            var end = endVertex != null ? VertexPoint(endVertex) : null;
            // A closed or otherwise vertex-less edge has no start or end vertex and is rejected
            // here.
            if (start == null || end == null)
                throw new NotSupportedException("the selected linear edge has no end vertices");
            foreach (var point in new[] { start, end })
            {
                var offset = Enumerable.Range(0, 3).Select(i => point[i] - line[i]).ToArray();
                var along = Enumerable.Range(0, 3).Sum(i => offset[i] * direction[i]);
                // The perpendicular distance comes from Pythagoras on the offset and its
                // along-line part; Math.Max(0, ...) stops rounding from taking the square root of
                // a small negative number.
                var distance = Math.Sqrt(Math.Max(0,
                    offset.Sum(v => v * v) - along * along));
                if (distance > 1e-8)
                    throw new NotSupportedException("the selected linear edge's vertices are off its line");
            }
            // Ends closer together than 1e-7 m are treated as an edge with no length.
            if (Gap(start, end) < 1e-7)
                throw new NotSupportedException("the selected linear edge has no length");
            // an interior point of the edge rather than one of its ends
            var pos = Enumerable.Range(0, 3)
                .Select(i => start[i] + (end[i] - start[i]) * 0.37).ToArray();
            var result = new J.Object();
            result.Add("kind", new J.String("selected_linear_edge"));
            result.Add("coordinate_space", new J.String("component"));
            result.Add("point_mm", MateNumbers(pos, 1000d));
            result.Add("direction", MateNumbers(direction));
            return result;
        }

        static double[] VertexPoint(SldWorks.IVertex vertex)
        {
            var raw = vertex.GetPoint();
            // GetPoint can hand back either a math point or a plain array, and both are read as
            // doubles; null is returned for fewer than three values or any non-finite coordinate.
            var p = raw is SldWorks.IMathPoint mp ? SwCom.Dbls(mp.ArrayData) : SwCom.Dbls(raw);
            if (p == null || p.Length < 3 || p.Take(3).Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                return null;
            return p.Take(3).ToArray();
        }

        /// <summary>
        /// The vertex position is reported in component space and millimetres; unlike the other
        /// attachment objects, this one has no kind field.
        /// </summary>
        static J.Object MateVertexAttachment(SldWorks.IVertex vertex)
        {
            var p = VertexPoint(vertex);
            if (p == null) throw new NotSupportedException("the selected vertex has incomplete geometry");
            var result = new J.Object();
            result.Add("coordinate_space", new J.String("component"));
            result.Add("point_mm", MateNumbers(p, 1000d));
            return result;
        }

        // the angle mate's reference entity: its selection type, the
        // component it belongs to and its analytic geometry
        static J.Object ReferenceEntityJson(SldWorks.Feature mateFeature, SldWorks.IModelDoc2 doc)
        {
            // Missing angle-mate data and a missing reference entity both throw
            // NotSupportedException, which the caller records as the reference_entity extraction
            // error.
            var ad = mateFeature.GetDefinition() as SldWorks.IAngleMateFeatureData;
            if (ad == null) throw new NotSupportedException("angle mate definition is unavailable");
            var r = ad.ReferenceEntity;
            if (r == null) throw new NotSupportedException("the angle mate has no reference entity");
            var o = new J.Object();
            var feature = r as SldWorks.IFeature;
            var specific = feature != null ? feature.GetSpecificFeature2() : r;
            // The first matching interface decides the selection type, checked in the order shown.
            // Any object that matches none of these, reference planes included, gets the
            // datum-plane type.
            int sel = specific is SldWorks.IFace2 ? (int)SwConst.swSelectType_e.swSelFACES
                : specific is SldWorks.IEdge ? (int)SwConst.swSelectType_e.swSelEDGES
                : specific is SldWorks.IVertex ? (int)SwConst.swSelectType_e.swSelVERTICES
                : specific is SldWorks.IRefAxis ? (int)SwConst.swSelectType_e.swSelDATUMAXES
                : specific is SldWorks.ISketchPoint ? (int)SwConst.swSelectType_e.swSelSKETCHPOINTS
                : specific is SldWorks.SketchSegment ? (int)SwConst.swSelectType_e.swSelSKETCHSEGS
                : (int)SwConst.swSelectType_e.swSelDATUMPLANES;
            o.Add("selection_type", new J.Number(sel, isInteger: true));
            // The owning component is found by comparing persistent references with the mate's
            // entities. Null means no entity matched or the match was the root, and the geometry
            // is then labelled as assembly space.
            var component = OwningComponentOf(mateFeature, r, doc);
            o.Add(
                "component",
                component != null
                    ? (JsonValue)new J.String(component)
                    : new J.Null());
            // Geometry is read through ReadInspectionField, so a reference with no supported
            // geometry adds an extraction_errors entry to this object but keeps the selection type
            // and component.
            ReadInspectionField(o, "geometry", () =>
                ReferenceGeometryJson(specific, component == null ? "assembly" : "component"));
            return o;
        }

        // a reference entity's point (millimetres) and direction: planar
        // face, reference plane, reference axis, linear edge, 3D sketch line
        // or vertex
        static J.Object ReferenceGeometryJson(object specific, string coordinateSpace)
        {
            // kind stays null unless one branch reads enough finite-length data, and the method
            // then throws NotSupportedException.
            string kind = null;
            double[] point = null;
            double[] direction = null;
            if (specific is SldWorks.IFace2 face)
            {
                var surface = face.GetSurface() as SldWorks.ISurface;
                // The face branch uses the plane parameters directly: the first three become the
                // direction and the next three the point.
                var p = surface == null ? null : SwCom.Dbls(surface.PlaneParams); // normal, then root point
                if (p != null && p.Length >= 6)
                {
                    kind = "plane";
                    direction = p.Take(3).ToArray();
                    point = p.Skip(3).Take(3).ToArray();
                }
            }
            else if (specific is SldWorks.IRefPlane refPlane)
            {
                // The direction is taken from array elements 6 to 8 and the origin from elements 9
                // to 11.
                var x = SwCom.Dbls(((SldWorks.IMathTransform)refPlane.Transform).ArrayData); // 9 rotation + 3 origin
                if (x != null && x.Length >= 12)
                {
                    kind = "plane";
                    direction = new[] { x[6], x[7], x[8] };
                    point = new[] { x[9], x[10], x[11] };
                }
            }
            else if (specific is SldWorks.IRefAxis refAxis
                && refAxis.GetRefAxisParams() is object axisObj)
            {
                // A reference axis gives a start and an end point. The direction is their
                // unnormalized difference, so a start at the origin and an end at (0,0,0.05) give
                // the direction (0,0,0.05).
                var a = SwCom.Dbls(axisObj); // start point, end point
                if (a != null && a.Length >= 6)
                {
                    kind = "axis";
                    point = a.Take(3).ToArray();
                    direction = new[] { a[3] - a[0], a[4] - a[1], a[5] - a[2] };
                }
            }

            else if (specific is SldWorks.IEdge lineEdge
                && lineEdge.GetCurve() is SldWorks.ICurve lineCurve
                && lineCurve.IsLine()
                && SwCom.Dbls(lineCurve.LineParams) is double[] lp
                && lp.Length >= 6)
            {
                // A straight edge copies its direction from LineParams as given. Of all the
                // branches, only the sketch-line branch below divides the direction by its length.
                kind = "axis";
                point = lp.Take(3).ToArray();
                direction = lp.Skip(3).Take(3).ToArray();
            }

            // a 3D sketch line, from its start and end points
            else if (specific is SldWorks.SketchLine modelLine
                && modelLine is SldWorks.SketchSegment sketchSeg
                && sketchSeg.GetSketch() is SldWorks.ISketch sketch
                && sketch.Is3D()
                && modelLine.GetStartPoint2() is SldWorks.ISketchPoint start
                && modelLine.GetEndPoint2() is SldWorks.ISketchPoint end)
            {
                // Sketch point coordinates are read as X, Y and Z. The direction is the normalized
                // vector from start to end.
                kind = "axis";
                point = new[] { start.X, start.Y, start.Z };
                var length = Math.Sqrt(Math.Pow(end.X - start.X, 2) + Math.Pow(end.Y - start.Y, 2) + Math.Pow(end.Z - start.Z, 2));
                // A sketch line shorter than 1e-12 has no usable direction, so kind is reset and
                // the method throws below.
                if (length > 1e-12)
                    direction = new[] { (end.X - start.X) / length, (end.Y - start.Y) / length, (end.Z - start.Z) / length };
                else
                    kind = null;
            }

            else if (specific is SldWorks.IVertex vertex
                && vertex.GetPoint() is object vp)
            {
                // Like VertexPoint, this accepts either a math point or a raw array, but it keeps
                // any three values without a finiteness check.
                var raw = vp is SldWorks.IMathPoint mpt ? mpt.ArrayData : vp;
                var p = SwCom.Dbls(raw);
                if (p != null && p.Length >= 3)
                {
                    kind = "point";
                    point = p.Take(3).ToArray();
                }
            }

            if (kind == null)
                throw new NotSupportedException("the reference entity's geometry is not analytic");
            var result = new J.Object();
            result.Add("kind", new J.String(kind));
            result.Add("coordinate_space", new J.String(coordinateSpace));
            result.Add("point_mm", MateNumbers(point, 1000d));
            if (kind != "point")
                result.Add("direction", MateNumbers(direction));
            return result;
        }

        // the symmetric mate's plane: taken from its first mate entity when
        // the mate has three entities, otherwise from the definition's
        // SymmetryPlane reference
        static J.Object SymmetricDefinitionJson(SldWorks.Feature mateFeature, SldWorks.IModelDoc2 doc)
        {
            // Missing symmetric-mate data throws NotSupportedException, which the caller records
            // as the symmetric_definition extraction error.
            var data = mateFeature.GetDefinition() as SldWorks.ISymmetricMateFeatureData;
            if (data == null) throw new NotSupportedException("symmetric mate definition is unavailable");
            // A non-null result from the entity path is returned as it is, and the definition's
            // SymmetryPlane is read only when that path yields null.
            var plane = SymmetryPlaneEntityJson(mateFeature, data, doc);
            if (plane != null) return plane;

            object planeRef = data.SymmetryPlane;
            if (planeRef == null)
                throw new NotSupportedException("the symmetric mate has no symmetry plane");
            var result = new J.Object();
            var o = new J.Object();
            var planeFeature = planeRef as SldWorks.IFeature;
            var specific = planeFeature != null ? planeFeature.GetSpecificFeature2() : planeRef;
            if (planeFeature != null)
                o.Add("feature", new J.String(planeFeature.Name));
            var component = OwningComponentOf(mateFeature, planeRef, doc);
            o.Add("component", component != null ? (JsonValue)new J.String(component) : new J.Null());
            // the geometry is read once, on the first field that needs it
            J.Object geometry = null;
            // The first requested key triggers one ReferenceGeometryJson call and caches its
            // result. If that call throws, the cache stays null, so each of the three fields
            // retries and records its own error.
            Func<string, JsonValue> geometryField = key =>
            {
                if (geometry == null)
                    geometry = ReferenceGeometryJson(specific, component == null ? "assembly" : "component");
                JsonValue value;
                if (!geometry.TryGet(key, out value))
                    throw new NotSupportedException("the symmetry plane's geometry has no " + key);
                return value;
            };
            // The geometry's direction is published under the key normal. A field missing from the
            // cached geometry throws and is recorded under the requested field name.
            ReadInspectionField(o, "point_mm", () => geometryField("point_mm"));
            ReadInspectionField(o, "normal", () => geometryField("direction"));
            ReadInspectionField(o, "coordinate_space", () => geometryField("coordinate_space"));
            result.Add("symmetry_plane", o);
            return result;
        }

        // null unless the mate has exactly three entities and the first one
        // carries a point and normal
        static J.Object SymmetryPlaneEntityJson(SldWorks.Feature mateFeature,
            SldWorks.ISymmetricMateFeatureData data, SldWorks.IModelDoc2 doc)
        {
            // Only a typed mate with exactly three entities uses this path; any other count
            // returns null so the caller falls back to the definition's plane.
            var mate = mateFeature.GetSpecificFeature2() as SldWorks.IMate2;
            if (mate == null || mate.GetMateEntityCount() != 3) return null;
            var entity = mate.MateEntity(0);
            var raw = SwCom.Dbls(entity.EntityParams);
            if (raw == null || raw.Length < 6) return null;
            var o = new J.Object();
            var entityFeature = entity.Reference as SldWorks.IFeature;
            if (entityFeature != null)
                o.Add("feature", new J.String(entityFeature.Name));
            var component = entity.ReferenceComponent;
            // A root component or a missing component is written as JSON null; otherwise the
            // component's Name2 is used.
            o.Add("component", component != null && !component.IsRoot() ? (JsonValue)new J.String(component.Name2) : (JsonValue)new J.Null());
            o.Add("point_mm", MateNumbers(new[] { raw[0], raw[1], raw[2] }, 1000d));
            o.Add("normal", MateNumbers(new[] { raw[3], raw[4], raw[5] }));
            o.Add("coordinate_space", new J.String("assembly"));
            var result = new J.Object();
            result.Add("symmetry_plane", o);
            return result;
        }

        // the index of the mate entity whose persistent reference matches the
        // rack-pinion definition's first entity to mate, or null
        static JsonValue RackEntityIndexOf(SldWorks.Feature mateFeature,
            SldWorks.IRackPinionMateFeatureData data, SldWorks.IModelDoc2 doc)
        {
            // The definition's own first entity is read, and any failure doing so ends in a JSON
            // null index.
            object ownProperty = null;
            try { ownProperty = data.get_EntitiesToMate(0); }
            catch { }
            // Every early exit returns a JSON null rather than a C# null, so the result can be
            // added directly as the rack_entity_index field.
            if (ownProperty == null) return new J.Null();
            var mate = mateFeature.GetSpecificFeature2() as SldWorks.IMate2;
            if (mate == null) return new J.Null();
            // Persistent references are byte arrays, and SequenceEqual compares them element by
            // element; the first entity whose bytes match gives the index.
            var wanted = PersistRefOf(doc, ownProperty);
            if (wanted == null) return new J.Null();
            for (int mi = 0; mi < mate.GetMateEntityCount(); mi++)
            {
                var entity = mate.MateEntity(mi);
                var candidate = PersistRefOf(doc, entity.Reference);
                if (candidate != null && candidate.SequenceEqual(wanted))
                    return new J.Number(mi, isInteger: true);
            }
            return new J.Null();
        }

        // the name of the non-root component of the mate entity whose
        // persistent reference matches the given reference, or null
        static string OwningComponentOf(SldWorks.Feature mateFeature, object reference,
            SldWorks.IModelDoc2 doc)
        {
            // Returns null when the feature is not a typed mate, when the reference has no
            // persistent reference, or when no entity matches.
            var mate = mateFeature.GetSpecificFeature2() as SldWorks.IMate2;
            if (mate == null) return null;
            var wanted = PersistRefOf(doc, reference);
            if (wanted == null) return null;
            for (int mi = 0; mi < mate.GetMateEntityCount(); mi++)
            {
                var entity = mate.MateEntity(mi);
                var candidate = PersistRefOf(doc, entity.Reference);
                if (candidate != null && candidate.SequenceEqual(wanted))
                {
                    var comp = entity.ReferenceComponent;
                    // The first matching entity decides the result, and a match on the root
                    // component yields null as though nothing matched.
                    return comp != null && !comp.IsRoot() ? comp.Name2 : null;
                }
            }
            return null;
        }

        /// <summary>
        /// Any exception, or a result that is not a byte array, gives null, and callers treat null
        /// as a reference that matches nothing.
        /// </summary>
        static byte[] PersistRefOf(SldWorks.IModelDoc2 doc, object obj)
        {
            try { return doc.Extension.GetPersistReference3(obj) as byte[]; }
            catch { return null; }
        }

        static J.Object MateJson(SldWorks.Feature mateFeature, SldWorks.IModelDoc2 doc)
        {
            // Name, error code and suppression state are read first under their own guards, so
            // they are present even when the typed mate data below cannot be read.
            var name = mateFeature.Name;
            SwWatchdog.BeatCurrent("inspect mate " + name);
            var o = new J.Object();
            o.Add("name", new J.String(name));
            bool warn = false; int? code = null;
            try { code = mateFeature.GetErrorCode2(out warn); }
            catch (Exception e) { o.Add("error_code_read_error", new J.String(e.Message)); }
            o.Add("error_code", code != null ? (JsonValue)new J.Number(code.Value, isInteger: true) : new J.Null());
            o.Add("error_is_warning", code != null ? (JsonValue)new J.Bool(warn) : new J.Null());
            bool sup = false; try { sup = mateFeature.IsSuppressed(); } catch { }
            o.Add("suppressed", new J.Bool(sup));

            var entities = new J.Array();
            // One guard covers the type fields, the per-type definition and the entity loop. One
            // of the three caught exception types there sets extraction_error and keeps any entity
            // rows added before the failure.
            try
            {
                // Without a typed mate object none of the fields below can be read, so this check
                // comes before them.
                var mate = ElveVel.Executor.Core.InspectionEvidence.RequireAvailable(
                    mateFeature.GetSpecificFeature2() as SldWorks.IMate2,
                    "the feature has no typed mate definition");
                o.Add("mate_type", new J.Number(mate.Type, isInteger: true));
                o.Add("alignment", new J.Number(mate.Alignment, isInteger: true));
                // Exactly one definition branch runs, chosen by mate type. Distance values are
                // converted to millimetres, while angle values stay in radians.
                if (mate.Type == (int)SwConst.swMateType_e.swMateDISTANCE)
                ReadInspectionField(o, "distance_definition", () =>
                {
                    var data = mateFeature.GetDefinition() as SldWorks.IDistanceMateFeatureData;
                    if (data == null)
                        throw new NotSupportedException("distance mate definition is unavailable");
                    var definition = new J.Object();
                    definition.Add("distance_mm", new J.Number(data.Distance * 1000, isInteger: false, preservePrecision: true));
                    definition.Add("is_advanced", new J.Bool(data.IsAdvancedMate));
                    definition.Add("flip_dimension", new J.Bool(data.FlipDimension));
                    if (data.IsAdvancedMate)
                    {
                        definition.Add("minimum_mm", new J.Number(data.MinimumDistance * 1000, isInteger: false, preservePrecision: true));
                        definition.Add("maximum_mm", new J.Number(data.MaximumDistance * 1000, isInteger: false, preservePrecision: true));
                    }
                    return definition;
                });
                else if (mate.Type == (int)SwConst.swMateType_e.swMateANGLE)
                {
                    ReadInspectionField(o, "angle_definition", () =>
                    {
                        var data = mateFeature.GetDefinition()
                            as SldWorks.IAngleMateFeatureData;
                        if (data == null)
                            throw new NotSupportedException(
                                "angle mate definition is unavailable");
                        var definition = new J.Object();
                        definition.Add("angle_radians", new J.Number(
                            data.Angle, isInteger: false, preservePrecision: true));
                        definition.Add("is_advanced", new J.Bool(data.IsAdvancedMate));
                        definition.Add("flip_dimension", new J.Bool(data.FlipDimension));
                        definition.Add("has_reference_entity", new J.Bool(
                            data.ReferenceEntity != null));
                        if (data.IsAdvancedMate)
                        {
                            definition.Add("minimum_rad", new J.Number(
                                data.MinimumAngle, isInteger: false, preservePrecision: true));
                            definition.Add("maximum_rad", new J.Number(
                                data.MaximumAngle, isInteger: false, preservePrecision: true));
                        }
                        return definition;
                    });
                    // the reference entity is read only when the angle mate has
                    // one; an unreadable definition still attempts it
                    bool hasReferenceEntity = true;
                    // Only COMException is caught here; the default true means an unreadable
                    // definition still makes reference_entity try the read and record its own
                    // error.
                    try { hasReferenceEntity = (mateFeature.GetDefinition() as SldWorks.IAngleMateFeatureData)?.ReferenceEntity != null; }
                    catch (System.Runtime.InteropServices.COMException) { }
                    if (hasReferenceEntity)
                        ReadInspectionField(o, "reference_entity",
                            () => ReferenceEntityJson(mateFeature, doc));
                }
                else if (mate.Type == (int)SwConst.swMateType_e.swMateGEAR)
                    ReadInspectionField(o, "gear_definition", () =>
                    {
                        var data = mateFeature.GetDefinition() as SldWorks.IGearMateFeatureData;
                        if (data == null)
                            throw new NotSupportedException("gear mate definition is unavailable");
                        var gear = new J.Object();
                        gear.Add("ratio_numerator", new J.Number(data.GearRatioNumerator, isInteger: false, preservePrecision: true));
                        gear.Add("ratio_denominator", new J.Number(data.GearRatioDenominator, isInteger: false, preservePrecision: true));
                        gear.Add("reverse", new J.Bool(data.Reverse));
                        return gear;
                    });
                else if (mate.Type == (int)SwConst.swMateType_e.swMateRACKPINION)
                    ReadInspectionField(o, "rack_pinion_definition", () =>
                    {
                        var data = mateFeature.GetDefinition() as SldWorks.IRackPinionMateFeatureData;
                        if (data == null)
                            throw new NotSupportedException("rack-pinion mate definition is unavailable");
                        var rp = new J.Object();
                        rp.Add("diameter_type", new J.Number((int)data.DiameterType, isInteger: true));
                        rp.Add("diameter_value_mm", new J.Number(data.DiameterVal * 1000, isInteger: false, preservePrecision: true));
                        rp.Add("reverse", new J.Bool(data.Reverse));
                        rp.Add("rack_entity_index", RackEntityIndexOf(mateFeature, data, doc));
                        return rp;
                    });
                else if (mate.Type == (int)SwConst.swMateType_e.swMateSYMMETRIC)
                    ReadInspectionField(o, "symmetric_definition",
                        () => SymmetricDefinitionJson(mateFeature, doc));
                else if (mate.Type == (int)SwConst.swMateType_e.swMateWIDTH)
                    ReadInspectionField(o, "width_definition", () =>
                    {
                        var data = mateFeature.GetDefinition() as SldWorks.IWidthMateFeatureData;
                        if (data == null)
                            throw new NotSupportedException("width mate definition is unavailable");
                        var width = new J.Object();
                        width.Add("constraint_type", new J.Number(
                            data.ConstraintType, isInteger: true));
                        width.Add("flip_dimension", new J.Bool(data.FlipDimension));
                        width.Add("distance_from_end_mm", new J.Number(
                            data.DistanceFromEnd * 1000, isInteger: false, preservePrecision: true));
                        width.Add("percent_from_end", new J.Number(
                            data.PercentDistanceFromEnd, isInteger: false, preservePrecision: true));
                        return width;
                    });
                else if (mate.Type == (int)SwConst.swMateType_e.swMateCONCENTRIC)
                    ReadInspectionField(o, "lock_rotation", () =>
                    {
                        var data = mateFeature.GetDefinition() as SldWorks.IConcentricMateFeatureData;
                        if (data == null)
                            throw new NotSupportedException("concentric mate definition is unavailable");
                        return new J.Bool(data.LockRotation);
                    });
                // Each entity row is filled independently, so a failed field in one row adds an
                // extraction_errors entry there without affecting the other rows.
                for (int mi = 0; mi < mate.GetMateEntityCount(); mi++)
                {
                    SwWatchdog.BeatCurrent("inspect mate " + name + " entity " + mi);
                    var en = mate.MateEntity(mi);
                    var n = new J.Object();
                    var comp = en.ReferenceComponent;
                    // Unlike OwningComponentOf, this reports the root component's name too; only a
                    // missing component gives null.
                    n.Add("component", comp != null ? (JsonValue)new J.String(comp.Name2) : new J.Null());
                    ReadInspectionField(n, "reference_selection_type", () =>
                        new J.Number(en.ReferenceType2, isInteger: true));
                    // This geometry comes from the entity's own parameters in assembly space,
                    // while the attachment fields below describe the selected object in component
                    // space.
                    ReadInspectionField(n, "geometry", () => MateEntityGeometry(en));
                    ReadInspectionField(
                        n,
                        "reference_kind",
                        () => new J.String(ReferenceKind(en.Reference)));
                    ReadInspectionField(n, "entity_params", () => MateNumbers(SwCom.Dbls(en.EntityParams)));
                    if (en.Reference is SldWorks.IFeature entityFeature)
                        ReadInspectionField(
                            n,
                            "reference_feature",
                            () => new J.String(entityFeature.Name));
                    if (en.Reference is SldWorks.IFace2 frameFace)
                    {
                        var mateSurface = frameFace.GetSurface() as SldWorks.ISurface;
                        // Cylinders and cones get a revolved attachment. Every other face,
                        // including non-planar ones, goes to the plane attachment, which throws
                        // for a non-planar surface and records it as an extraction error.
                        if (mateSurface != null && (mateSurface.IsCylinder() || mateSurface.IsCone()))
                            ReadInspectionField(
                                n,
                                "revolved_attachment",
                                () => MateRevolvedAttachment(frameFace, mateSurface, comp));
                        else
                            ReadInspectionField(
                                n,
                                "plane_attachment",
                                () => MatePlaneAttachment(en, comp));
                        // Surfaces that are neither planes, cylinders nor cones also record the
                        // surface's identity number.
                        if (mateSurface != null && !mateSurface.IsPlane() && !mateSurface.IsCylinder() && !mateSurface.IsCone())
                            ReadInspectionField(
                                n,
                                "surface_identity",
                                () => new J.Number(mateSurface.Identity(), isInteger: true));
                    }
                    else if (en.Reference is SldWorks.IEdge frameEdge)
                    {
                        var mateCurve = frameEdge.GetCurve() as SldWorks.ICurve;
                        // Only circular and straight edges get an edge attachment; other curve
                        // types add no attachment field.
                        if (mateCurve != null && mateCurve.IsCircle())
                            ReadInspectionField(
                                n,
                                "edge_attachment",
                                () => MateCircleAttachment(frameEdge, mateCurve));
                        else if (mateCurve != null && mateCurve.IsLine())
                            ReadInspectionField(
                                n,
                                "edge_attachment",
                                () => MateLineAttachment(frameEdge, mateCurve));
                    }
                    else if (en.Reference is SldWorks.IVertex frameVertex)
                    {
                        ReadInspectionField(
                            n,
                            "vertex_attachment",
                            () => MateVertexAttachment(frameVertex));
                    }
                    // The persistent reference is passed to
                    // InspectionEvidence.PersistentReference, and any exception of the three
                    // caught types from that step is recorded under this field name.
                    ReadInspectionField(n, "persistent_reference", () =>
                        ElveVel.Executor.Core.InspectionEvidence.PersistentReference(
                            doc.Extension.GetPersistReference3(en.Reference)));
                    entities.Add(n);
                }
            }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException
                || e is InvalidCastException || e is NotSupportedException)
                { o.Add("extraction_error", new J.String(e.Message)); }
            // entities is added after the guarded block, so it is present even when the mate's
            // typed data could not be read, possibly empty.
            o.Add("entities", entities);
            return o;
        }

        // the component's own transform in canonical millimetres
        // (ElveVel.Executor.Core.SwTransform.FromSwTransformArray), or null
        // with the reason in extractionError
        static J.Array ComponentTransformJson(SldWorks.IComponent2 comp, out string extractionError)
        {
            // The error is cleared first, so a non-null transform always comes with a null
            // extractionError.
            extractionError = null;
            var sw = comp.Transform2;
            if (sw == null)
            {
                extractionError = "the source component transform is unavailable";
                return null;
            }
            // Index 12 of the transform array holds the scale; an array shorter than 13 values, or
            // a non-finite scale, fails the check below.
            var raw = (double[])sw.ArrayData;
            if (raw == null || raw.Length < 13 || double.IsNaN(raw[12]) || double.IsInfinity(raw[12]))
            {
                extractionError = "the source component transform has no finite scale";
                return null;
            }
            // a rigid placement has unit scale; a scaled transform is reported,
            // not folded into rotation and translation
            if (Math.Abs(raw[12] - 1.0) > 1e-9)
            {
                extractionError = "the source component transform has nonunit scale and cannot be represented as a rigid placement";
                return null;
            }
            // The 1e-9 tolerance on the scale above accepts 1.0000000005 and rejects 1.001. A null
            // from the conversion is reported as its own error message.
            var t = ElveVel.Executor.Core.SwTransform.FromSwTransformArray(raw);
            if (t == null)
            {
                extractionError = "the source component transform cannot be converted to canonical millimetres";
                return null;
            }
            var result = new J.Array();
            foreach (var d in t) result.Add(new J.Number(d, isInteger: false, preservePrecision: true));
            return result;
        }

    }
}
