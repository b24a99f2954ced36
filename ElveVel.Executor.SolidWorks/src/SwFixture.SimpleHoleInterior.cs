/*
 * Runs one hole-creation experiment in the SolidWorks instance chosen by process id. It copies a
 * source part under a GUID name into a fresh output folder and opens that copy. It checks the
 * stock against one of two exact fixtures, then selects the support: an internal datum plane found
 * by persistent reference, or a planar face exposed by a gap between two bodies. Optionally it
 * authors and selects a circle sketch, then calls SimpleHole2 with inputs loaded from the controls
 * file. The new feature is rebuilt, inspected, saved, reopened read-only and resolved again, with
 * JSON and STEP snapshots at each stage; once the copy exists, the shared result object is written
 * to result.json in the finally block.
 */
using System;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ElveVel.Executor.Core;
namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        // Authored out-of-process native-creator ABI experiment; no DOM/body/export fallback.
        private static JsonValue.Object ProbeSimpleHoleInteriorRoute(
            int pid, string source, string planeReference, string controls, string output, bool circleSketchRoute, bool gapFaceRoute = false)
        {
            // Paths are made absolute so the existence checks, the open-document lookup and the
            // later case-insensitive path comparisons all work on the same full form.
            source = Path.GetFullPath(source); output = Path.GetFullPath(output);
            // The output must not exist as a file or as a folder, so every run writes into a
            // directory it created itself, and results from separate runs never mix.
            if (!File.Exists(source) || Directory.Exists(output) || File.Exists(output))
                throw new SwExportFailure("precondition",
                    "interior Simple fixture requires existing source and fresh output");
            // The gap-face route takes its reference later from the face it finds, so nothing is
            // decoded here. The plane route decodes the supplied base64 and refuses an empty
            // result.
            byte[] reference = gapFaceRoute ? new byte[0] : Convert.FromBase64String(planeReference);
            if (!gapFaceRoute && reference.Length == 0)
                throw new SwExportFailure("precondition", "exact datum persistent reference required");
            var input = SimpleHoleInputs.Load(controls);
            // The hash and last-write ticks are taken before anything is opened. The finally block
            // compares against them to show the original file was not touched.
            string sourceHash = SwIntake.Sha256OfFile(source);
            long sourceTicks = File.GetLastWriteTimeUtc(source).Ticks;
            Directory.CreateDirectory(output);
            // Each call appends one line to executor.log. This only works because the output
            // directory is created on the line above.
            Action<string> log = text => File.AppendAllText(Path.Combine(output, "executor.log"), text + Environment.NewLine);
            var result = new JsonValue.Object();
            result.Add("schema", new JsonValue.String("solidworks_simple_interior_fixture.v1"));
            result.Add("source_sha256", new JsonValue.String(sourceHash));
            result.Add("creator_inputs", input.Raw);
            // Records which route runs. If both flags are set, gapFaceRoute takes precedence over
            // circleSketchRoute.
            result.Add("selection_route", new JsonValue.String(gapFaceRoute ? "two_body_gap_exposed_planar_face" : circleSketchRoute ? "experimental_existing_circle_sketch" : "plane_only"));
            ISldWorks sw = SwRot.BindByPid(pid, 5000, log);
            // The process-id check makes sure the instance that was bound is the requested one and
            // not some other running session.
            if (sw == null || sw.GetProcessID() != pid)
                throw new SwExportFailure("solidworks_bind", "explicit instance unavailable");
            // The run refuses to start while the original part is open in that instance. All work
            // happens on the copy.
            if ((object)sw.GetOpenDocumentByName(source) != null)
                throw new SwExportFailure("precondition", "original source must not be open");
            // The previously active document is kept so the finally block can make it active
            // again.
            IModelDoc2 originalDoc = sw.ActiveDoc as IModelDoc2; IModelDoc2 doc = null;
            int errors = 0, warnings = 0;
            // The "N" format gives 32 hex digits with no hyphens. Because File.Copy is called with
            // overwrite false, a name collision throws instead of replacing a file.
            string target = Path.Combine(output,
                "interior_" + Guid.NewGuid().ToString("N") + ".sldprt");
            File.Copy(source, target, false);
            try {
                doc = sw.OpenDoc6(target, (int)swDocumentTypes_e.swDocPART,
                    (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
                // Rejects a failed open, an "already open" warning, or a returned document whose
                // path is not the copy. Any of these would mean the session is not working on this
                // run's own file.
                if (doc == null || (warnings & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0 ||
                    !string.Equals(doc.GetPathName(), target, StringComparison.OrdinalIgnoreCase)) {
                    // Clearing doc means the finally block will not close a document this run did
                    // not open.
                    if (doc != null) doc = null;
                    throw new SwExportFailure("document_open", "independent GUID copy unavailable");
                }
                // The copy is activated without a rebuild, so the measurement that follows reads
                // the geometry as stored.
                sw.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
                var measure = new SwMeasure(sw, log);
                MeasuredState before = measure.Measure(doc);
                int found = 0; object support
                    ; Feature authored; byte[] feature;
                string saved;
                if (gapFaceRoute) {
                    // Gap fixture: two solids and no surface bodies inside an 80x60x15 mm box. The
                    // volume works out as 72000 mm³ for the full block minus 80*60*0.5 = 2400 mm³
                    // for the gap, which gives 69600 mm³.
                    if (before.SolidCount != 2 || before.SurfaceBodyCount != 0 ||
                        Math.Abs(before.VolumeMm3 - 69600.0) > .001 ||
                        (before.BboxMin - new Vec3(0,0,0)).Length > 1e-6 ||
                        (before.BboxMax - new Vec3(80,60,15)).Length > 1e-6)
                        throw new SwExportFailure("precondition",
                            "exact two-solid 80x60 plate with Z 7.5..8 gap required");
                    // Body boxes are sorted by minimum Z (index 2), so the lower body comes first.
                    // A box that does not have six values sorts with a NaN key and then fails the
                    // length check below.
                    double[][] bodyBounds = measure.SolidBodies(doc).Select(body =>
                        SwCom.Dbls(((IBody2)body).GetBodyBox()))
                        .OrderBy(box => box.Length == 6 ? box[2] : double.NaN).ToArray();
                    // Expected boxes in metres: the lower body spans Z 0 to 7.5 mm and the upper
                    // body spans Z 8 to 15 mm, both over the full 80x60 footprint.
                    double[][] expectedBoxes = new[] {
                        new[] { 0, 0, 0, .08, .06, .0075 }, new[] { 0, 0, .008, .08, .06, .015 } };
                    if (bodyBounds.Length != 2 || bodyBounds.Where((box, i) => box.Length != 6 ||
                        box.Where((value, j) => Math.Abs(value - expectedBoxes[i][j]) > 1e-8).Any()).Any())
                        throw new SwExportFailure("precondition",
                            "native lower/upper body bounds differ from exact gap stock");
                    // Scans the planar faces of both bodies for one whose normal points +Z
                    // (component at least .999999999) and whose closest point to (.04,.03,.0075)
                    // is that point within 1e-9. That is the top of the lower body at the plate
                    // centre. A second match throws as ambiguous.
                    IFace2 lower = null;
                    foreach (object candidate in measure.SolidBodies(doc)) {
                        foreach (object faceObject in SwCom.Objs(((IBody2)candidate).GetFaces())) {
                            IFace2 face = faceObject as IFace2;
                            if (face == null || !((ISurface)face.GetSurface()).IsPlane()) continue;
                            double[] normal = SwCom.Dbls(face.Normal);
                            double[] point = SwCom.Dbls(face.GetClosestPointOn(.04, .03, .0075));
                            if (normal.Length != 3 || normal[2] < .999999999 || point.Length < 3 ||
                                Math.Abs(point[0] - .04) > 1e-9 || Math.Abs(point[1] - .03) > 1e-9 ||
                                Math.Abs(point[2] - .0075) > 1e-9) continue;
                            if (lower != null) throw new SwExportFailure("native_selection",
                                "lower exposed planar face is ambiguous"); lower = face;
                        }
                    }
                    if (lower == null) throw new SwExportFailure("native_selection",
                        "exact lower exposed face unavailable");
                    // The face's persistent reference replaces the empty one. From here on, the
                    // shared selection check and the state snapshots compare against this face.
                    reference = ((IModelDocExtension)doc.Extension).GetPersistReference3(lower) as byte[];
                    result.Add("support_face_reference", InspectionEvidence.PersistentReference(reference));
                    result.Add("source_bodies", SimpleInteriorBodies(doc, measure));
                    doc.ClearSelection2(true);
                    // A ray starts at Z .00775, the middle of the 0.5 mm gap, and points down -Z
                    // with a 1e-6 radius. It must select a face, and IsSame must confirm that face
                    // is the one found above.
                    if (!((IModelDocExtension)doc.Extension).SelectByRay(.04, .03, .00775, 0, 0, -1,
                        .000001, (int)swSelectType_e.swSelFACES, false, 0, 0) ||
                        sw.IsSame(lower, ((ISelectionMgr)doc.SelectionManager).GetSelectedObject6(1, 0)) != 1)
                        throw new SwExportFailure("native_selection",
                            "gap ray did not select exact lower exposed face");
                } else {
                // Plane fixture: an uncut single solid of 80*60*15 = 72000 mm³ in the box from the
                // origin to (80,60,15) mm.
                if (before.SolidCount != 1 || before.SurfaceBodyCount != 0 || Math.Abs(before.VolumeMm3-72000)>.001
                    || (before.BboxMin-new Vec3(0,0,0)).Length>1e-6 || (before.BboxMax-new Vec3(80,60,15)).Length>1e-6)
                    throw new SwExportFailure("precondition","uncut 80x60x15 one-solid source required");
                // The code treats found == 0 as a successful lookup. The resolved object must also
                // be a RefPlane feature whose own persistent reference matches the supplied bytes.
                support=((IModelDocExtension)doc.Extension).GetObjectByPersistReference3(
                    reference,out found) as Feature;
                if(found!=0||support==null||((IFeature)support).GetTypeName2()!="RefPlane"||((IModelDocExtension)doc.Extension)
                    .IsSamePersistentID(reference,((IModelDocExtension)doc.Extension)
                    .GetPersistReference3((IFeature)support))!=1)throw new SwExportFailure("precondition",
                    "exact source datum did not resolve");
                MathTransform datum = (((IFeature)support).GetSpecificFeature2() as IRefPlane)?.Transform;
                double[] datumData = datum == null ? new double[0] : SwCom.Dbls(datum.ArrayData);
                // The datum transform needs 16 finite values. Element 11, the Z translation, must
                // be .0075 m (mid-height of the 15 mm plate). Elements 6 and 7 must be near zero
                // and element 8 near ±1, so the plane is accepted only when parallel to XY at Z
                // 7.5 mm.
                if (datumData.Length != 16 || datumData.Any(v => double.IsNaN(v) || double.IsInfinity(v)) ||
                    Math.Abs(datumData[11] - .0075) > 1e-9 || Math.Abs(datumData[6]) > 1e-9 ||
                    Math.Abs(datumData[7]) > 1e-9 || Math.Abs(Math.Abs(datumData[8]) - 1) > 1e-9)
                    throw new SwExportFailure("precondition",
                        "datum is not the exact parallel internal Z 7.5 plane");
                result.Add("datum_reference", InspectionEvidence.PersistentReference(reference));
                result.Add("datum_transform_si", SimpleInteriorNumbers(datumData));
                // The pick point is the plate centre at datum height, in metres. It is the same
                // point used by the gap route and by the circle sketch.
                result.Add("requested_pick_si", SimpleInteriorNumbers(new[] { .04, .03, .0075 }));
                doc.ClearSelection2(true);
                // Selecting by feature name with the pick point replaces any earlier selection,
                // because append is false.
                if(!((IModelDocExtension)doc.Extension).SelectByID2(((IFeature)support).Name,"PLANE",
                    .04,.03,.0075,false,0,null,(int)swSelectOption_e.swSelectOptionDefault))
                    throw new SwExportFailure("native_selection",
                    "exact interior datum selection refused");
                }
                // This check is shared by both routes. The first selected object must carry the
                // same persistent ID as the reference, which is either the datum or the lower
                // face.
                support=((ISelectionMgr)doc.SelectionManager).GetSelectedObject6(1, 0); if(support==null||((IModelDocExtension)doc.Extension)
                    .IsSamePersistentID(reference,((IModelDocExtension)doc.Extension)
                    .GetPersistReference3(support))!=1)throw new SwExportFailure("native_selection",
                    "selected entity differs from exact datum");
                result.Add("actual_selection_point_si",SimpleInteriorNumbers(SwCom.Dbls(((ISelectionMgr)doc.SelectionManager).GetSelectionPoint2(1,0))));
                // Circle route: a sketch is built on the still-selected support and then becomes
                // the selection that SimpleHole2 receives.
                if (circleSketchRoute) {
                    object constructorSketchReference;
                    Feature established = SimpleInteriorCircle(sw, doc, reference, input.Dia, result);
                    doc.ClearSelection2(true);
                    if (!established.Select2(false, (int)swSelectOption_e.swSelectOptionDefault))
                        throw new SwExportFailure("native_selection", "explicit existing circle sketch selection refused");
                    object constructorSelection = ((ISelectionMgr)doc.SelectionManager).GetSelectedObject6(1, 0);
                    object constructorSelectionReference = ((IModelDocExtension)doc.Extension).GetPersistReference3(established);
                    // The selection may come back as the sketch or as its feature. The comparison
                    // therefore uses the matching form before checking IsSame and persistent-ID
                    // equality.
                    object comparable = constructorSelection is ISketch ?
                        established.GetSpecificFeature2() : (object)established;
                    constructorSketchReference = constructorSelectionReference;
                    if (constructorSelection == null || sw.IsSame(comparable, constructorSelection) != 1 ||
                        ((IModelDocExtension)doc.Extension).IsSamePersistentID(
                            ((IModelDocExtension)doc.Extension).GetPersistReference3(comparable),
                            ((IModelDocExtension)doc.Extension).GetPersistReference3(constructorSelection)) != 1)
                        throw new SwExportFailure("native_selection", "selected existing circle sketch identity differs");
                    result.Add("constructor_selected_sketch_reference",
                        InspectionEvidence.PersistentReference(constructorSketchReference));
                    // A JSON and STEP snapshot is written before the creator call, so the state it
                    // received can be compared with the result.
                    SimpleProbeWrite(output, "before-circle-constructor.json", result);
                    SwReverseCapture.SaveStep(doc, Path.Combine(output, "before-circle-constructor.step"), log);
                }
                // SimpleHole2 acts on whatever is currently selected and is called exactly once. A
                // null return is recorded as false and then thrown; no alternate attempt is made.
                authored = ((IFeatureManager)doc.FeatureManager).SimpleHole2(input.Dia, input.Sd,
                    input.Flip, input.Dir, input.T1, input.T2, input.D1, input.D2,
                    input.Dchk1, input.Dchk2, input.Ddir1, input.Ddir2,
                    input.Dang1, input.Dang2,
                    input.OffsetReverse1, input.OffsetReverse2,
                    input.TranslateSurface1, input.TranslateSurface2,
                    input.UseFeatScope, input.UseAutoSelect,
                    input.AssemblyFeatureScope, input.AutoSelectComponents,
                    input.PropagateFeatureToParts);
                result.Add("creator_returned_feature", new JsonValue.Bool(authored != null));
                if (authored == null) throw new SwExportFailure("native_creator_refused",
                    "SimpleHole2 refused the explicit requested support route; no alternate selection or feature attempted");
                // The feature is renamed, and its persistent reference is taken before the type
                // check. The same bytes are used after reopening to find the feature again.
                authored.Name = "native_simple_interior_probe";
                feature = ((IModelDocExtension)doc.Extension).GetPersistReference3(
                    (IFeature)authored) as byte[];
                if (((IFeature)authored).GetTypeName2() != "SketchHole")
                    throw new SwExportFailure("native_identity", "creator did not return SketchHole");
                result.Add("feature_reference", InspectionEvidence.PersistentReference(feature));
                // Two forced rebuilds are recorded separately, with false passed for the top-only
                // argument. This shows whether a second rebuild reports differently from the
                // first.
                result.Add("rebuild1", new JsonValue.Bool(doc.ForceRebuild3(false)));
                result.Add("rebuild2", new JsonValue.Bool(doc.ForceRebuild3(false)));
                // STEP and native state snapshots before and after the inspector call make any
                // change caused by inspection itself visible.
                SwReverseCapture.SaveStep(doc, Path.Combine(output, "before-inspection.step"), log);
                SimpleProbeWrite(output, "native-before-inspection.json", SimpleInteriorState(sw, doc, authored, reference));
                SimpleProbeWrite(output, "inspection.json", new SwInspector(sw, log).InspectOpen(doc));
                SwReverseCapture.SaveStep(doc, Path.Combine(output, "after-inspection.step"), log);
                SimpleProbeWrite(output, "native-after-inspection.json", SimpleInteriorState(sw, doc, authored, reference));
                saved = Path.Combine(output, "native-simple-interior.sldprt");
                // Clearing doc after CloseDoc keeps the finally block from closing the saved part
                // a second time.
                SaveAs(sw, doc, saved); sw.CloseDoc(doc.GetTitle()); doc = null;
                result.Add("saved_path", new JsonValue.String(saved));
                result.Add("saved_sha256", new JsonValue.String(SwIntake.Sha256OfFile(saved)));
                // The saved part is reopened silently and read-only. The path check makes sure it
                // is that file and not another open document.
                doc = sw.OpenDoc6(saved, (int)swDocumentTypes_e.swDocPART,
                    (int)swOpenDocOptions_e.swOpenDocOptions_Silent | (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly,
                    "", ref errors, ref warnings);
                if (doc == null || !string.Equals(doc.GetPathName(), saved, StringComparison.OrdinalIgnoreCase))
                    throw new SwExportFailure("document_open", "saved owned part did not reopen");
                // The feature reference captured before the save must resolve and round-trip to
                // the same persistent ID after reopening.
                authored = ((IModelDocExtension)doc.Extension).GetObjectByPersistReference3(
                    feature, out found) as Feature;
                if (found != 0 || authored == null || ((IModelDocExtension)doc.Extension)
                    .IsSamePersistentID(feature, ((IModelDocExtension)doc.Extension)
                        .GetPersistReference3(authored)) != 1)
                    throw new SwExportFailure("native_identity",
                        "saved feature persistent identity unavailable");
                // The state is captured just before and just after the post-reopen rebuild, so any
                // change caused by rebuilding can be told apart.
                SimpleProbeWrite(output, "native-reopened-before-rebuild.json", SimpleInteriorState(sw, doc, authored, reference));
                result.Add("reopened_rebuild", new JsonValue.Bool(doc.ForceRebuild3(false)));
                SimpleProbeWrite(output, "native-reopened.json", SimpleInteriorState(sw, doc, authored, reference));
                SwReverseCapture.SaveStep(doc, Path.Combine(output, "reopened.step"), log);
                SimpleProbeWrite(output, "reopened-inspection.json", new SwInspector(sw, log).InspectOpen(doc));
                result.Add("completed", new JsonValue.Bool(true));
                return result;
            } catch (Exception exception) {
                // The failure type and message go into the result before rethrowing, so
                // result.json written in the finally block explains the error.
                result.Add("failure", new JsonValue.String(exception.GetType().Name + ": " + exception.Message));
                throw;
            } finally {
                // A document is still open here only when the run stopped before the save, or
                // after the saved part was reopened.
                if (doc != null) sw.CloseDoc(doc.GetTitle());
                if (originalDoc != null) sw.ActivateDoc3(originalDoc.GetTitle(),
                    false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
                // The source counts as unchanged only if it still exists with the same hash and
                // the same last-write ticks.
                bool unchanged = File.Exists(source) && SwIntake.Sha256OfFile(source) == sourceHash &&
                    File.GetLastWriteTimeUtc(source).Ticks == sourceTicks;
                result.Add("source_unchanged", new JsonValue.Bool(unchanged));
                // Records whether the GUID working copy still has the source's bytes after being
                // opened in the session.
                result.Add("working_copy_bytes_unchanged",
                    new JsonValue.Bool(File.Exists(target) && SwIntake.Sha256OfFile(target) == sourceHash));
                SimpleProbeWrite(output, "result.json", result);
                // This throws even after an otherwise successful run, and it replaces any
                // exception already propagating from the try block.
                if (!unchanged) throw new SwExportFailure("source_mismatch", "original interior-datum source changed");
            }
        }
        /// <summary>
        /// Expects the support to be selected on entry. It opens a sketch on that support, checks
        /// that the sketch's reference entity has the given persistent ID, then draws one circle of
        /// radius diameter/2 at the pick point. Before returning the unique feature that owns the
        /// sketch, it maps the circle's centre back to model space and checks it against the pick.
        /// </summary>
        private static Feature SimpleInteriorCircle(
            ISldWorks sw, IModelDoc2 doc, byte[] planeReference, double diameter, JsonValue.Object result)
        {
            // Both entries are fixed provenance text in the result and have no effect on the
            // geometry.
            result.Add("example_source", new JsonValue.String("https://help.solidworks.com/2025/english/api/sldworksapi/Insert_Sketch_Text_and_Hole_Example_CSharp.htm"));
            result.Add("example_scope", new JsonValue.String("Official example creates sketch text then reselects FACE, not circle sketch; this selection route is an explicit experiment."));
            // With the support selected, this call opens a sketch on it. The second call in the
            // finally block closes that sketch again.
            doc.SketchManager.InsertSketch(true);
            ISketch sketch = doc.GetActiveSketch2() as ISketch;
            if (sketch == null) throw new SwExportFailure("native_step", "internal datum did not open a native sketch");
            try {
                int referenceState = 0;
                object referenced = sketch.GetReferenceEntity(ref referenceState);
                if (referenced == null || ((IModelDocExtension)doc.Extension).IsSamePersistentID(
                        planeReference, ((IModelDocExtension)doc.Extension).GetPersistReference3(referenced)) != 1)
                    throw new SwExportFailure("native_identity", "new circle sketch support differs from supplied datum");
                MathTransform modelToSketch = sketch.ModelToSketchTransform;
                if (modelToSketch == null) throw new NotSupportedException("new sketch transform unavailable");
                MathPoint worldPick = (MathPoint)((IMathUtility)sw.GetMathUtility()).CreatePoint(new double[] { .04, .03, .0075 });
                // The world pick is converted into sketch coordinates. A local Z of zero within
                // 1e-9 shows the pick lies on the sketch's own plane.
                double[] localPick = SwCom.Dbls(worldPick.MultiplyTransform(modelToSketch).ArrayData);
                if (localPick.Length != 3 || localPick.Any(v => double.IsNaN(v) || double.IsInfinity(v)) ||
                    Math.Abs(localPick[2]) > 1e-9)
                    throw new SwExportFailure("native_identity", "world pick is not in the actual native datum sketch");
                // The radius is half the diameter, so an input of .01 gives a circle of radius
                // .005. Exactly one segment must exist afterwards.
                ISketchArc arc = doc.SketchManager.CreateCircleByRadius(
                    localPick[0], localPick[1], localPick[2], diameter / 2) as ISketchArc;
                if (arc == null || arc.IsCircle() != 1 || SwCom.Objs(sketch.GetSketchSegments()).Length != 1)
                    throw new SwExportFailure("native_identity", "exactly one native circle was not created");
                ISketchPoint centerPoint = (ISketchPoint)arc.GetCenterPoint2();
                MathPoint returnedWorld = (MathPoint)((IMathUtility)sw.GetMathUtility()).CreatePoint(new[] {
                    centerPoint.X, centerPoint.Y, centerPoint.Z });
                // The centre returned by the sketch is mapped back through the inverse transform.
                // It must land on (.04,.03,.0075) within 1e-9, and the radius must also match.
                double[] center = SwCom.Dbls(returnedWorld.MultiplyTransform((MathTransform)modelToSketch.Inverse()).ArrayData);
                if (center.Length != 3 || Math.Abs(center[0] - .04) > 1e-9 || Math.Abs(center[1] - .03) > 1e-9 ||
                    Math.Abs(center[2] - .0075) > 1e-9 || Math.Abs(arc.GetRadius() - diameter / 2) > 1e-9)
                    throw new SwExportFailure("native_identity", "actual circle center/radius differs from explicit datum experiment");
                result.Add("authored_circle_center_model_si", SimpleInteriorNumbers(center));
                result.Add("authored_circle_radius_si", new JsonValue.Number(arc.GetRadius()));
                result.Add("authored_model_to_sketch_transform_si",
                    SimpleInteriorNumbers(SwCom.Dbls(modelToSketch.ArrayData)));
                result.Add("authored_sketch_support_reference",
                    InspectionEvidence.PersistentReference(((IModelDocExtension)doc.Extension).GetPersistReference3(referenced)));
            } finally {
                // Closing the sketch and clearing the selection runs even after a failed check, so
                // the document never stays in sketch edit mode.
                doc.SketchManager.InsertSketch(true); doc.ClearSelection2(true);
            }
            Feature sketchFeature = null; int count = 0;
            // The feature list is walked up to 5000 entries to find the feature whose specific
            // object is this sketch. Finding two such features throws as ambiguous.
            for (Feature feature = doc.FirstFeature() as Feature; feature != null;
                feature = ((IFeature)feature).GetNextFeature() as Feature) {
                if (++count > 5000) throw new NotSupportedException("feature census exceeds 5000");
                object specific = ((IFeature)feature).GetSpecificFeature2();
                if (specific is ISketch && sw.IsSame(specific, sketch) == 1) {
                    if (sketchFeature != null) throw new SwExportFailure("native_identity", "authored circle sketch feature is ambiguous");
                    sketchFeature = feature;
                }
            }
            if (sketchFeature == null) throw new SwExportFailure("native_identity", "authored circle sketch feature identity unavailable");
            result.Add("authored_sketch_reference",
                InspectionEvidence.PersistentReference(((IModelDocExtension)doc.Extension).GetPersistReference3(sketchFeature)));
            return sketchFeature;
        }
        /// <summary>
        /// Builds one JSON entry per solid body, holding its persistent reference and its bounding
        /// box in metres.
        /// </summary>
        private static JsonValue.Array SimpleInteriorBodies(IModelDoc2 doc, SwMeasure measure)
        {
            var array = new JsonValue.Array();
            foreach (IBody2 body in measure.SolidBodies(doc)) {
                var item = new JsonValue.Object();
                item.Add("reference", InspectionEvidence.PersistentReference(
                    ((IModelDocExtension)doc.Extension).GetPersistReference3(body)));
                item.Add("bounds_si", SimpleInteriorNumbers(SwCom.Dbls(body.GetBodyBox())));
                array.Add(item);
            }
            return array;
        }
        /// <summary>
        /// Converts an array to JSON numbers and throws on any NaN or infinity, so non-finite
        /// geometry never reaches the output files. An empty input gives an empty array.
        /// </summary>
        private static JsonValue.Array SimpleInteriorNumbers(double[] values)
        {
            var array = new JsonValue.Array();
            foreach (double value in values) {
                if (double.IsNaN(value) || double.IsInfinity(value)) throw new NotSupportedException("nonfinite native geometry");
                array.Add(new JsonValue.Number(value));
            }
            return array;
        }
    }
}
