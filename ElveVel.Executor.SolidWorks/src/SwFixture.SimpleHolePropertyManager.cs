/*
 * Opens a private copy of a part in a running SolidWorks instance, enters and cancels the
 * edit-definition editor of its hole feature, and checks that the CAD state and the source file
 * are unchanged. ProbeSimpleHolePropertyManager copies the source under a GUID name, snapshots the
 * feature state, measurements and a STEP export, selects the feature, and arms a window observer.
 * It then calls FeatEditDef, cancels any command or PropertyManager page still open, and takes the
 * same snapshots again. SimplePmpSame compares the two sets of snapshots with a numeric tolerance,
 * and every outcome is written to result.json. SimpleInteriorState separately gathers a hole
 * feature's sketch profiles, cylindrical faces, bodies and feature-scope bodies into one JSON
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Array = ElveVel.Executor.Core.JsonValue.Array;
using Bool = ElveVel.Executor.Core.JsonValue.Bool;
using Null = ElveVel.Executor.Core.JsonValue.Null;
using Number = ElveVel.Executor.Core.JsonValue.Number;
using Object = ElveVel.Executor.Core.JsonValue.Object;
using String = ElveVel.Executor.Core.JsonValue.String;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        /// <summary>
        /// Builds the snapshot from native readback, interface state, a measurement, one row per
        /// sketch subfeature, one row per cylindrical face, the solid bodies, and the scope bodies
        /// held by the feature definition. planeReference is a persistent ID that each sketch's
        /// support entity is tested against. More than 64 subfeatures or a profile without a
        /// model-to-sketch transform throws; COM errors while reading the scope are stored in the
        /// result instead.
        /// </summary>
        private static Object SimpleInteriorState(
            ISldWorks sw, IModelDoc2 doc, Feature feature, byte[] planeReference)
        {
            Object state = new Object();
            state.Add("native_readback", ReadSimpleHoleFixture(doc, feature));
            state.Add("native_interface_state",
                SimpleInterfaceState(doc, feature, false, null, false, false));
            // The SwMeasure here gets a log callback that discards its text, so this measurement
            // writes nothing to any log.
            state.Add("measure", SimplePmpMeasureJson(
                new SwMeasure(sw, delegate(string ignored) { }).Measure(doc)));
            Array profiles = new Array();
            // Every subfeature counts toward the limit, sketch or not, so the 65th one throws and
            // the walk cannot run unbounded.
            int children = 0;
            for (Feature sub = feature.GetFirstSubFeature() as Feature;
                sub != null; sub = sub.GetNextSubFeature() as Feature)
            {
                if (++children > 64)
                {
                    throw new NotSupportedException(
                        "owned subfeature census exceeds64");
                }
                // Only subfeatures whose specific feature is a sketch produce a profile row; the
                // rest are skipped after being counted.
                ISketch sketch = sub.GetSpecificFeature2() as ISketch;
                if (sketch == null) { continue; }
                Object profile = new Object();
                profile.Add("reference", InspectionEvidence.PersistentReference(
                    doc.Extension.GetPersistReference3(sub)));
                int supportType = 0;
                // supportType is filled through the ref argument and recorded as returned;
                // support_reference is JSON null when no support entity comes back.
                object support = sketch.GetReferenceEntity(ref supportType);
                profile.Add("support_type", new Number(supportType, true));
                profile.Add("support_reference", support == null
                    ? (JsonValue)new Null()
                    : InspectionEvidence.PersistentReference(
                          doc.Extension.GetPersistReference3(support)));
                // exact is true only when the support's persistent ID matches planeReference,
                // which IsSamePersistentID reports as 1; a null support short-circuits to false
                // without the call.
                bool exact = support != null &&
                             doc.Extension.IsSamePersistentID(
                                 planeReference,
                                 doc.Extension.GetPersistReference3(support)) == 1;
                profile.Add("support_is_exact_datum", new Bool(exact));
                object[] segments = SwCom.Objs(sketch.GetSketchSegments());
                profile.Add("segment_count",
                    new Number(segments.Length, true));
                // Only arcs reporting IsCircle() == 1 are counted as circles, so partial arcs add
                // to segment_count but not circle_count.
                ISketchArc[] circles = segments
                    .OfType<ISketchArc>()
                    .Where(delegate(ISketchArc a) { return a.IsCircle() == 1; })
                    .ToArray();
                profile.Add("circle_count",
                    new Number(circles.Length, true));
                // A missing transform aborts the whole snapshot rather than emitting a profile
                // without one.
                MathTransform transform = sketch.ModelToSketchTransform;
                if (transform == null)
                {
                    throw new NotSupportedException(
                        "owned profile transform unavailable");
                }
                profile.Add("model_to_sketch_transform_si",
                    SimpleInteriorNumbers(SwCom.Dbls(transform.ArrayData)));
                // Center and radius are recorded only for exactly one circle; with zero or several
                // the row keeps its counts but no geometry. The center point is in sketch space,
                // so multiplying it by the inverse of the model-to-sketch transform expresses it
                // in model coordinates.
                if (circles.Length == 1)
                {
                    ISketchPoint c = (ISketchPoint)circles[0].GetCenterPoint2();
                    MathPoint p = (MathPoint)((IMathUtility)sw.GetMathUtility()).CreatePoint(
                        new double[] { c.X, c.Y, c.Z });
                    p = (MathPoint)p.MultiplyTransform(transform.Inverse());
                    profile.Add("circle_center_model_si",
                        SimpleInteriorNumbers(SwCom.Dbls(p.ArrayData)));
                    profile.Add("radius_si",
                        new Number(circles[0].GetRadius(), false));
                }
                profiles.Add(profile);
            }
            state.Add("owned_profiles", profiles);
            Array cylinders = new Array();
            // Each face of the feature whose surface is a cylinder yields its persistent
            // reference, the raw CylinderParams array and its GetBox bounds; entries that are not
            // faces or not cylinders are skipped.
            foreach (object faceObject in SwCom.Objs(feature.GetFaces()))
            {
                IFace2 face = faceObject as IFace2;
                if (face == null) { continue; }
                ISurface surface = face.GetSurface() as ISurface;
                if (surface == null || !surface.IsCylinder()) { continue; }
                Object row = new Object();
                row.Add("reference", InspectionEvidence.PersistentReference(
                    doc.Extension.GetPersistReference3(face)));
                row.Add("parameters_si",
                    SimpleInteriorNumbers(SwCom.Dbls(surface.CylinderParams)));
                row.Add("bounds_si",
                    SimpleInteriorNumbers(SwCom.Dbls(face.GetBox())));
                cylinders.Add(row);
            }
            state.Add("generated_cylinders", cylinders);
            // A second discarding-log SwMeasure is passed in for the per-body data.
            state.Add("solid_bodies", SimpleInteriorBodies(
                doc, new SwMeasure(sw, delegate(string ignored) { })));
            // The definition is fetched once and released in the outer finally when it is a COM
            // object, whether or not scope reading succeeded.
            object definition = feature.GetDefinition();
            try
            {
                ISimpleHoleFeatureData2 data =
                    definition as ISimpleHoleFeatureData2;
                // A definition that is not ISimpleHoleFeatureData2 throws NotSupportedException,
                // which the COMException handler below does not catch, so it propagates after the
                // release.
                if (data == null)
                {
                    throw new NotSupportedException(
                        "Simple2 scope carrier unavailable");
                }
                // Scope properties are read only after AccessSelections returns true, and
                // ReleaseSelectionAccess in the inner finally runs only in that case; when access
                // is refused, only scope_access_selections = false is recorded.
                bool accessible = data.AccessSelections(doc, null);
                state.Add("scope_access_selections", new Bool(accessible));
                if (accessible)
                {
                    try
                    {
                        state.Add("held_scope_feature_scope",
                            new Bool(data.FeatureScope));
                        state.Add("held_scope_auto_select",
                            new Bool(data.AutoSelect));
                        state.Add("held_scope_body_count",
                            new Number(data.GetFeatureScopeBodiesCount(), true));
                        Array bodies = new Array();
                        foreach (object body in
                            SwCom.Objs(data.FeatureScopeBodies))
                        {
                            Object row = new Object();
                            row.Add("reference",
                                InspectionEvidence.PersistentReference(
                                    doc.Extension.GetPersistReference3(body)));
                            // Body bounds are added only for entries that cast to IBody2; other
                            // entries keep just their reference.
                            IBody2 body2 = body as IBody2;
                            if (body2 != null)
                            {
                                row.Add("bounds_si",
                                    SimpleInteriorNumbers(
                                        SwCom.Dbls(body2.GetBodyBox())));
                            }
                            bodies.Add(row);
                        }
                        state.Add("held_scope_bodies", bodies);
                    }
                    finally { data.ReleaseSelectionAccess(); }
                }
            }
            catch (COMException error)
            {
                // Any COMException in the scope block becomes a "TypeName: message" string, so the
                // caller still receives every key added before the failure.
                state.Add("scope_extraction_error", new String(
                    error.GetType().Name + ": " + error.Message));
            }
            finally
            {
                if (definition != null &&
                    Marshal.IsComObject(definition))
                {
                    Marshal.ReleaseComObject(definition);
                }
            }
            return state;
        }
        /// <summary>
        /// Runs the full enter-and-cancel probe against the SolidWorks process with the given pid.
        /// source must be an existing file and output must exist neither as a file nor as a
        /// directory. Returns the result object on success; every failure throws SwExportFailure
        /// with a stage code, and result.json is written on any path that reaches the final
        /// cleanup.
        /// </summary>
        public static Object ProbeSimpleHolePropertyManager(
            int pid, string source, string output)
        {
            source = System.IO.Path.GetFullPath(source);
            output = System.IO.Path.GetFullPath(output);
            if (!System.IO.File.Exists(source) ||
                System.IO.Directory.Exists(output) ||
                System.IO.File.Exists(output))
            {
                throw new SwExportFailure(
                    "precondition",
                    "Simple editor fixture requires existing owned source and fresh output");
            }
            // Hash and last-write ticks are taken before anything else so the cleanup can prove
            // the source was neither written nor touched.
            string expectedHash = SwIntake.Sha256OfFile(source);
            long expectedTicks = System.IO.File.GetLastWriteTimeUtc(
                source).Ticks;
            // The output directory is created before the log delegate is first used, because every
            // log line is appended to executor.log inside it.
            System.IO.Directory.CreateDirectory(output);
            Action<string> log = delegate(string text)
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(output, "executor.log"), text +
                    Environment.NewLine);
            };
            Object result = new Object();
            result.Add("schema", new String(
                "solidworks_simple_propertymanager_probe.v1"));
            result.Add("source_sha256", new String(expectedHash));
            // The bound instance must report the same process ID, so a different SolidWorks
            // process is never used even if binding returns one.
            ISldWorks sw = SwRot.BindByPid(pid, 5000, log);
            if (sw == null || sw.GetProcessID() != pid)
            {
                throw new SwExportFailure("solidworks_bind",
                    "explicit borrowed instance unavailable");
            }
            // The probe edits only a copy; an already open source would mean the instance holds
            // the file this method promises not to change.
            if (sw.GetOpenDocumentByName(source) != null)
            {
                throw new SwExportFailure("precondition",
                    "Simple editor source must not be open");
            }
            // The document active before the probe is remembered so the cleanup can reactivate it.
            IModelDoc2 originalActive = sw.ActiveDoc as IModelDoc2;
            IModelDoc2 editor = null;
            SimplePmpWindowProbe windowProbe = null;
            int errors = 0;
            int warnings = 0;
            // The "N" format gives 32 hex digits without hyphens; the same name labels the copy
            // and is handed to the window probe.
            string editorName =
                Guid.NewGuid().ToString("N");
            string editorPath = System.IO.Path.Combine(
                output, "simple_editor_" + editorName + ".sldprt");
            // Overwrite is false, so an existing file of that name makes Copy throw. The copy
            // happens before the session is borrowed, so it stays in output even if later steps
            // fail.
            System.IO.File.Copy(source, editorPath, false);
            using (SwSession.BorrowForFixture(sw, output, log))
            {
                try
                {
                    // A command UI or PropertyManager page already open means someone else is
                    // working; the probe refuses, so the later cancel cannot close the operator's
                    // command.
                    Object before = SimplePmpCommandState(sw, originalActive);
                    result.Add("preflight_command", before);
                    if (((Bool)before.Get("ui_active")).Value ||
                        !string.IsNullOrEmpty(before.Get("page_name").AsString()))
                    {
                        throw new SwExportFailure("precondition",
                            "operator command/PropertyManager already active");
                    }
                    // The open is accepted only when the warnings bitmask lacks the 128 flag and
                    // the returned document has the copy's path, compared case-insensitively.
                    // editor is nulled before throwing so the cleanup never closes a document that
                    // was not confirmed to be the copy.
                    editor = sw.OpenDoc6(editorPath, 1, 1, "", ref errors,
                        ref warnings);
                    if (editor == null || (warnings & 128) != 0 ||
                        !string.Equals(editor.GetPathName(), editorPath,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        editor = null;
                        throw new SwExportFailure("document_open",
                            "owned editor copy did not open independently");
                    }
                    // ActiveDoc is read back after activation, because the later FeatEditDef and
                    // cancel act on whichever document is active.
                    sw.ActivateDoc3(editor.GetTitle(), false, 1, ref errors);
                    IModelDoc2 active = sw.ActiveDoc as IModelDoc2;
                    if (active == null || !string.Equals(active.GetPathName(),
                        editorPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SwExportFailure("precondition",
                            "owned editor document is not active");
                    }
                    // Passing null locates the owner feature without a prior reference; its
                    // persistent reference is saved to check the selection and to find the feature
                    // again after the rebuild.
                    IFeature owner = SimpleInterfaceOwner(
                        editor, null);
                    byte[] reference = editor.Extension.GetPersistReference3(
                        owner) as byte[];
                    result.Add("owned_working_path", new String(editorPath));
                    result.Add("owner_reference",
                        InspectionEvidence.PersistentReference(reference));
                    result.Add("save_flag_before",
                        new Bool(editor.GetSaveFlag()));
                    // The before-state goes to before.json, measure-before.json and before.step;
                    // the after-state later uses the matching after file names.
                    Object stateBefore = SimpleInterfaceState(
                        editor, owner, false, null, false, false);
                    SimpleProbeWrite(output, "before.json", stateBefore);
                    var cadOracle = new SwMeasure(sw, log);
                    MeasuredState measureBefore = cadOracle.Measure(editor);
                    SimpleProbeWrite(output, "measure-before.json",
                        SimplePmpMeasureJson(measureBefore));
                    SwReverseCapture.SaveStep(editor,
                        System.IO.Path.Combine(output, "before.step"), log);
                    // Clearing first and selecting with append false makes the owner the only
                    // selection, which the next check confirms by comparing selection item 1 with
                    // the saved reference.
                    editor.ClearSelection2(true);
                    if (!owner.Select2(false, 0))
                    {
                        throw new SwExportFailure("native_step",
                            "exact Simple Feature selection failed");
                    }
                    object selectedObject =
                        ((ISelectionMgr)editor.SelectionManager).GetSelectedObject6(1, 0);
                    if (selectedObject == null ||
                        editor.Extension.IsSamePersistentID(
                            reference,
                            editor.Extension.GetPersistReference3(
                                selectedObject)) != 1)
                    {
                        throw new SwExportFailure("native_step",
                            "selected Simple Feature identity differs");
                    }
                    // The observer watches the main frame window. Prepare and Start run before
                    // FeatEditDef so it is already running when the editor window appears.
                    object frameObject = sw.IFrameObject();
                    IFrame frame = (IFrame)frameObject;
                    windowProbe = new SimplePmpWindowProbe(
                        new IntPtr(frame.GetHWndx64()), pid,
                        editorName, output, true, null);
                    windowProbe.Prepare();
                    result.Add("command_before_entry",
                        SimplePmpCommandState(sw, editor));
                    log("invoking FeatEditDef on exact owned SketchHole; observer/watchdog already armed");
                    windowProbe.Start();
                    // FeatEditDef can return while the editor is still open, so the command state
                    // is read after it returns, its page name is given to the observer, and the
                    // wait is bounded at 8000.
                    editor.FeatEditDef();
                    result.Add("edit_call_returned", new Bool(true));
                    Object afterEntry = SimplePmpCommandState(sw, editor);
                    result.Add("command_after_entry_return", afterEntry);
                    windowProbe.SetPageName(
                        afterEntry.Get("page_name").AsString());
                    windowProbe.WaitForObservation(8000);
                    // A cancel is issued only when a command or page is still active, and only
                    // after the copy is confirmed as the active document so the command reaches no
                    // other document. The command number and RunCommand's return value are both
                    // recorded.
                    if (((Bool)afterEntry.Get("ui_active")).Value ||
                        !string.IsNullOrEmpty(
                            afterEntry.Get("page_name").AsString()))
                    {
                        IModelDoc2 currentActive = sw.ActiveDoc as IModelDoc2;
                        if (currentActive == null || !string.Equals(
                            currentActive.GetPathName(), editorPath,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            throw new SwExportFailure("precondition",
                                "owned editor lost active document; refusing a cancel on another document");
                        }
                        result.Add("native_cancel_command", new Number(
                            3043, true));
                        result.Add("native_cancel_return", new Bool(
                            sw.RunCommand(3043, "")));
                    }
                    Object afterCancel = SimplePmpCommandState(sw, editor);
                    result.Add("command_after_cancel", afterCancel);
                    // Cancellation counts as confirmed only when no command UI is active and no
                    // page name remains; the observer is stopped here and again in the cleanup.
                    bool cancelled = !((Bool)afterCancel.Get("ui_active")).Value &&
                                     string.IsNullOrEmpty(
                                         afterCancel.Get("page_name").AsString());
                    result.Add("cancel_confirmed", new Bool(cancelled));
                    windowProbe.Stop();
                    if (!cancelled)
                    {
                        throw new SwExportFailure("native_step",
                            "native editor cancellation is not confirmed; no model will be saved");
                    }
                    // After cancelling, the selection is cleared and must read zero with no sketch
                    // still in edit, otherwise the model is treated as left in an edit state.
                    editor.ClearSelection2(true);
                    int selectedCount = ((ISelectionMgr)editor.SelectionManager)
                        .GetSelectedObjectCount2(-1);
                    result.Add("selection_count_after_cancel",
                        new Number(selectedCount, true));
                    if (selectedCount != 0 ||
                        editor.GetActiveSketch2() != null)
                    {
                        throw new SwExportFailure("native_step",
                            "native selection/sketch edit state did not cleanly exit");
                    }
                    // The rebuild's return value is recorded but does not decide success.
                    result.Add("force_rebuild_after_cancel",
                        new Bool(editor.ForceRebuild3(false)));
                    // The owner is looked up again by the saved persistent reference, so the
                    // after-state describes the same feature by identity.
                    owner = SimpleInterfaceOwner(
                        editor, reference);
                    Object stateAfter = SimpleInterfaceState(
                        editor, owner, false, null, false, false);
                    SimpleProbeWrite(output, "after.json", stateAfter);
                    MeasuredState measureAfter =
                        cadOracle.Measure(editor);
                    SimpleProbeWrite(output, "measure-after.json",
                        SimplePmpMeasureJson(measureAfter));
                    SwReverseCapture.SaveStep(editor,
                        System.IO.Path.Combine(output, "after.step"), log);
                    // Seven fixed snapshot keys are compared with SimplePmpSame, plus the hole
                    // definition's own values and the body measurements; each mismatch adds one
                    // label.
                    List<string> differences = new List<string>();
                    foreach (string key in new string[] {
                        "dimensions", "equations", "owner_reference",
                        "configuration", "feature_type", "solid_count",
                        "whats_wrong_count"
                    })
                    {
                        if (!SimplePmpSame(stateBefore.Get(key), stateAfter.Get(key)))
                        {
                            differences.Add(key);
                        }
                    }
                    if (!SimplePmpSame(
                        SimplePmpSimpleValues(stateBefore),
                        SimplePmpSimpleValues(stateAfter)))
                    {
                        differences.Add("native_simple_flags_and_scalars");
                    }
                    if (!SimplePmpSame(
                        SimplePmpMeasureJson(measureBefore),
                        SimplePmpMeasureJson(measureAfter)))
                    {
                        differences.Add("native_body_measurements");
                    }
                    // These results are added before any check throws, so result.json holds them
                    // even when the probe fails.
                    result.Add("cad_state_unchanged",
                        new Bool(differences.Count == 0));
                    Array mismatch = new Array();
                    foreach (string difference in differences)
                    {
                        mismatch.Add(new String(difference));
                    }
                    result.Add("state_mismatches", mismatch);
                    result.Add("save_flag_after",
                        new Bool(editor.GetSaveFlag()));
                    result.Add("ui_observation_complete",
                        new Bool(windowProbe.ObservationComplete));
                    // The observation check runs before the state check, so when both fail the
                    // failure code is native_ui_observation_unavailable.
                    if (!windowProbe.ObservationComplete)
                    {
                        throw new SwExportFailure(
                            "native_ui_observation_unavailable",
                            windowProbe.ObservationError ??
                            "native UI observation did not finish within bound");
                    }
                    if (differences.Count != 0)
                    {
                        throw new SwExportFailure("source_restore_failed",
                            "Simple editor cancel changed native CAD state: " +
                            string.Join(",", differences.ToArray()));
                    }
                    result.Add("completed", new Bool(true));
                    return result;
                }
                finally
                {
                    // The observer is stopped and the copy closed first; the nested finally still
                    // checks the source and writes result.json if CloseDoc throws.
                    if (windowProbe != null) { windowProbe.Stop(); }
                    try { if (editor != null) { sw.CloseDoc(editor.GetTitle()); } }
                    finally
                    {
                        // restored needs the source to exist with the same SHA-256 and the same
                        // last-write ticks as at the start. owned_copy_bytes_unchanged compares
                        // the copy with the source's starting hash, so true means the copy was
                        // never saved.
                        bool restored =
                            System.IO.File.Exists(source) &&
                            SwIntake.Sha256OfFile(source) == expectedHash &&
                            System.IO.File.GetLastWriteTimeUtc(source).Ticks ==
                                expectedTicks;
                        result.Add("source_unchanged", new Bool(restored));
                        result.Add("owned_copy_bytes_unchanged",
                            new Bool(System.IO.File.Exists(editorPath) &&
                                     SwIntake.Sha256OfFile(editorPath) ==
                                         expectedHash));
                        // result.json is written before reactivation and before the
                        // source_mismatch throw. Any exception thrown in this finally replaces one
                        // already propagating from the try.
                        SimpleProbeWrite(output, "result.json", result);
                        // The previous document is reactivated only when no command is running; a
                        // COM failure here is logged with its error code and not rethrown.
                        if (originalActive != null)
                        {
                            try
                            {
                                int commandId;
                                string commandTitle;
                                bool active;
                                sw.GetRunningCommandInfo(out commandId,
                                    out commandTitle, out active);
                                if (!active)
                                {
                                    sw.ActivateDoc3(originalActive.GetTitle(),
                                        false, 1, ref errors);
                                }
                                else
                                {
                                    log("prior active document not restored while a native command remains active");
                                }
                            }
                            catch (COMException restoreError)
                            {
                                log("prior active document restore unavailable: " +
                                    restoreError.ErrorCode.ToString());
                            }
                        }
                        if (!restored)
                        {
                            throw new SwExportFailure("source_mismatch",
                                "Simple editor probe changed original source bytes/mtime");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports the running command's id, title and active flag, plus the document's active
        /// PropertyManager page name. A null title, null page or null doc each become "", so
        /// callers can treat ui_active or a non-empty page_name as an open editor.
        /// </summary>
        private static Object SimplePmpCommandState(
            ISldWorks sw, IModelDoc2 doc)
        {
            int commandId;
            string title;
            bool active;
            sw.GetRunningCommandInfo(out commandId, out title, out active);
            Object result = new Object();
            result.Add("command_id", new Number(commandId, true));
            result.Add("title", new String(title ?? ""));
            result.Add("ui_active", new Bool(active));
            result.Add("page_name", new String(
                doc == null ? ""
                    : doc.Extension.GetActivePropertyManagerPage() ?? ""));
            return result;
        }

        /// <summary>
        /// Finds the carriers row whose carrier is "GetDefinition", then its query row whose
        /// interface is "ISimpleHoleFeatureData2", and returns its values. Single throws on zero or
        /// several matches, so a malformed snapshot ends the probe instead of comparing the wrong
        /// values.
        /// </summary>
        private static JsonValue SimplePmpSimpleValues(Object snapshot)
        {
            return ((Array)((Array)snapshot.Get("carriers")).Items
                .Cast<Object>().Single(delegate(Object row)
                {
                    return row.Get("carrier").AsString() == "GetDefinition";
                }).Get("queries")).Items.Cast<Object>()
                    .Single(delegate(Object row)
                    {
                        return row.Get("interface").AsString() ==
                               "ISimpleHoleFeatureData2";
                    })
                    .Get("values");
        }

        /// <summary>
        /// Converts a measurement into JSON. V turns a Vec3 into a three-element array through
        /// SimpleInterfaceNumber, and the counts are stored as integer Numbers, so two measurements
        /// can be compared with SimplePmpSame.
        /// </summary>
        private static Object SimplePmpMeasureJson(MeasuredState measured)
        {
            Func<Vec3, Array> V = delegate(Vec3 p)
            {
                Array a = new Array();
                a.Add(SimpleInterfaceNumber(p.X));
                a.Add(SimpleInterfaceNumber(p.Y));
                a.Add(SimpleInterfaceNumber(p.Z));
                return a;
            };
            Object result = new Object();
            result.Add("volume_mm3",
                SimpleInterfaceNumber(measured.VolumeMm3));
            result.Add("area_mm2",
                SimpleInterfaceNumber(measured.SurfaceAreaMm2));
            result.Add("solid_count",
                new Number(measured.SolidCount, true));
            result.Add("surface_count",
                new Number(measured.SurfaceBodyCount, true));
            result.Add("centroid_mm", V(measured.Centroid));
            result.Add("bbox_min", V(measured.BboxMin));
            result.Add("bbox_max", V(measured.BboxMax));
            return result;
        }

        /// <summary>
        /// Recursive equality for snapshots. Numbers use tolerance max(1e-8, 1e-10 × larger
        /// magnitude); for example, 2e6 and 2e6 + 1e-4 give tolerance 2e-4 and difference 1e-4, so
        /// they count as equal. Below a magnitude of 100 the absolute floor of 1e-8 applies.
        /// </summary>
        private static bool SimplePmpSame(JsonValue first, JsonValue second)
        {
            Number firstNumber = first as Number;
            Number secondNumber = second as Number;
            if (firstNumber != null && secondNumber != null)
            {
                double tolerance = Math.Max(
                    1e-8,
                    Math.Max(Math.Abs(firstNumber.Value),
                        Math.Abs(secondNumber.Value)) * 1e-10);
                return Math.Abs(firstNumber.Value - secondNumber.Value) <=
                       tolerance;
            }
            Object firstObject = first as Object;
            Object secondObject = second as Object;
            // Objects match when their item counts are equal and every key of the first is found
            // in the second with a matching value; key order does not matter.
            if (firstObject != null && secondObject != null)
            {
                return firstObject.Items.Count ==
                           secondObject.Items.Count &&
                       firstObject.Items.All(delegate(
                           KeyValuePair<string, JsonValue> pair)
                       {
                           JsonValue sibling;
                           return secondObject.TryGet(pair.Key, out sibling) &&
                                  SimplePmpSame(pair.Value, sibling);
                       });
            }
            Array firstArray = first as Array;
            Array secondArray = second as Array;
            // Arrays match only when they have the same length and the elements match pairwise in
            // order.
            if (firstArray != null && secondArray != null)
            {
                return firstArray.Items.Count == secondArray.Items.Count &&
                       firstArray.Items.Zip(
                           secondArray.Items, SimplePmpSame)
                           .All(delegate(bool value) { return value; });
            }
            // Everything else, including strings, bools, nulls and pairs of different kinds, is
            // compared by its serialized JSON text.
            return Json.Write(first) == Json.Write(second);
        }
    }
}
