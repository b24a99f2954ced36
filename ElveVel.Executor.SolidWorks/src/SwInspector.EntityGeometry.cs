/*
 * Turns SolidWorks model entities into JSON evidence rows: hole wizard positions, geometry of
 * edges, faces, bodies and reference features, sweep sketch selections, the edges of selected
 * faces and loops, and chamfer side faces. The hole and sweep readers work inside a feature-data
 * selection-access window that is always released in a finally block. Hole position readers record
 * persistent references while access is open, release it, and then re-resolve those references to
 * read solved coordinates. EntityGeometry is the shared dispatcher that the axis,
 * direction-reference and edge readers feed into.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swcommands;
using JV = ElveVel.Executor.Core.JsonValue;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        /// <summary>
        /// Returns one row per locating sketch point of the hole. Identity evidence is gathered
        /// while selection access is open. Solved coordinates come afterwards from
        /// SolvedWizardPosition, so each row reflects state after the release. When a definition
        /// object is given, extra owned-shape and owned-3D blocks may be added to it.
        /// </summary>
        private JV.Array WizardHolePositions(IModelDoc2 doc, IFeature owner, IWizardHoleFeatureData2 hole, JV.Object definition = null)
        {
            // Each entry holds the partial row, the point's persistent reference, the sketch
            // feature's persistent reference and the PointId string. These are needed to find the
            // point again after release.
            var positions = new List<Tuple<JV.Object, byte[], byte[], string>>();
            // These reference arrays are filled by the "before" read through out parameters. They
            // are passed to the "solved" read after release.
            byte[] shapeOwnerReference = null;
            byte[] shapeReference = null;
            JV.Object ownedShape = null;
            JV.Object owned3D = null;
            Wizard3DProof owned3DProof = null;
            if (definition != null)
            {
                // Only some combinations of hole type, head clearance type and end condition get
                // an owned shape profile. One branch is blind, and needs head clearance 1 unless
                // the type is 56. The other is through-all with head clearance 1 and a far-side
                // countersink.
                if ((hole.Type == 24 && hole.HeadClearanceType == 1 || hole.Type == 56) && hole.EndCondition == (int)swEndConditions_e.swEndCondBlind
                    || hole.Type == 30 && hole.HeadClearanceType == 1 && hole.EndCondition == (int)swEndConditions_e.swEndCondThroughAll && hole.FarSideCounterSink)
                {
                    ownedShape = new JV.Object();
                    definition.Add("owned_shape_profile", ownedShape);
                }
            }
            // This check sits outside the try, so a failed AccessSelections throws without calling
            // ReleaseSelectionAccess.
            if (!hole.AccessSelections(doc, null))
            {
                throw new NotSupportedException("AccessSelections returned false");
            }
            try
            {
                if (ownedShape != null)
                {
                    // This is the "before" snapshot, taken while selections are accessible. Its
                    // out references are captured by the lambda for the later solved read.
                    ReadField(ownedShape, "before", () => AdvancedHoleOwnedShape(doc, owner, out shapeOwnerReference, out shapeReference));
                }
                // The points are materialized into an array so the whole set can be handed to
                // Wizard3DBefore as well as iterated.
                ISketchPoint[] nativePoints = SwCom.Objs(hole.GetSketchPoints()).Cast<ISketchPoint>().ToArray();
                foreach (ISketchPoint point in nativePoints)
                {
                    Sketch sketch = point.GetSketch();
                    if (sketch == null)
                    {
                        throw new NotSupportedException("hole position has no locating sketch");
                    }
                    // The owned-3D block is created at most once, on the first point whose sketch
                    // is 3D, and only when a definition was supplied.
                    if (sketch.Is3D() && definition != null && owned3D == null)
                    {
                        owned3D = new JV.Object();
                        owned3D.Add("schema", S("solidworks_wizard_owned_3d_positions.v1"));
                        definition.Add("owned_3d_positions", owned3D);
                        ReadField(owned3D, "before", () => Wizard3DBefore(doc, owner, hole, nativePoints, out owned3DProof));
                    }
                    IFeature sketchFeature = WizardLocationSketchFeature(owner, sketch);
                    byte[] pointReference = doc.Extension.GetPersistReference3(point) as byte[];
                    byte[] sketchReference = doc.Extension.GetPersistReference3(sketchFeature) as byte[];
                    // A missing or empty reference would make the point impossible to re-resolve
                    // after release, so the whole read fails instead of returning a partial row.
                    if (pointReference == null || pointReference.Length == 0 || sketchReference == null || sketchReference.Length == 0)
                    {
                        throw new NotSupportedException("hole position persistent identity unavailable");
                    }
                    var row = new JV.Object();
                    row.Add("sketch_feature_name", S(sketchFeature.Name));
                    row.Add("persistent_reference", InspectionEvidence.PersistentReference(pointReference));
                    ReadField(row, "sketch_host", () => SketchNativeHost(doc, sketch, owner));
                    ReadField(row, "native_slot", () => WizardPositionSlot(sketch, point));
                    ReadField(row, "location_sketch_slot_count", () => N(sketch.GetSketchSlotCount()));
                    // Solved fields are deferred; only identity and slot data are read while
                    // access is open.
                    positions.Add(Tuple.Create(row, pointReference, sketchReference, PointId(point)));
                }
            }
            finally
            {
                // Runs even when a point read throws, so the feature data never stays in
                // selection-access mode.
                hole.ReleaseSelectionAccess();
            }
            if (ownedShape != null)
            {
                // The solved shape and 3D reads run after release, which keeps them comparable
                // with the "before" snapshots.
                ReadField(ownedShape, "solved", () => AdvancedHoleSolvedShape(doc, shapeOwnerReference, shapeReference));
            }
            if (owned3D != null)
            {
                ReadField(owned3D, "solved", () => Wizard3DSolved(doc, owned3DProof));
            }
            var result = new JV.Array();
            foreach (var position in positions)
            {
                // The solved fields are merged into the same row object that already holds the
                // identity fields, so each output row carries both.
                foreach (KeyValuePair<string, JsonValue> item in SolvedWizardPosition(doc, position.Item2, position.Item3, position.Item4).Items)
                {
                    position.Item1.Add(item.Key, item.Value);
                }
                result.Add(position.Item1);
            }
            return result;
        }

        /// <summary>
        /// Re-resolves a point recorded before release and rejects it unless its identity is
        /// unchanged. Both references must resolve without error, and they must round-trip byte for
        /// byte. The point must still belong to the sketch, where IsSame must return 1, and its
        /// PointId must match.
        /// </summary>
        private JV.Object SolvedWizardPosition(IModelDoc2 doc, byte[] pointReference, byte[] sketchReference, string pointId)
        {
            int pointError;
            var point = doc.Extension.GetObjectByPersistReference3(pointReference, out pointError) as ISketchPoint;
            int sketchError;
            var sketchFeature = doc.Extension.GetObjectByPersistReference3(sketchReference, out sketchError) as IFeature;
            // This is null when the feature did not resolve or its specific feature is not a
            // sketch. The identity check below then throws.
            var sketch = (sketchFeature != null ? sketchFeature.GetSpecificFeature2() : null) as ISketch;
            if (pointError != 0 || sketchError != 0 || point == null || sketch == null
                || !pointReference.SequenceEqual(doc.Extension.GetPersistReference3(point) as byte[] ?? new byte[0])
                || !sketchReference.SequenceEqual(doc.Extension.GetPersistReference3(sketchFeature) as byte[] ?? new byte[0])
                || _sw.IsSame(point.GetSketch(), sketch) != 1
                || PointId(point) != pointId)
            {
                throw new NotSupportedException("solved hole position identity changed after selection release");
            }
            JV.Object row = PointInfo(sketch, point);
            // A scale of 1.0 keeps the transform in SI units, unlike the millimetre fields
            // elsewhere.
            row.Add("sketch_transform_si", Numbers(sketch.ModelToSketchTransform.ArrayData, 1.0));
            row.Add("is_3d", new JV.Bool(sketch.Is3D()));
            row.Add("position_state", S("after_selection_release"));
            return row;
        }

        /// <summary>
        /// Uses the specific feature directly when it is an edge, face, sketch segment or reference
        /// axis. Otherwise it selects the feature by name as an "AXIS" and describes the first
        /// selected object.
        /// </summary>
        private JV.Object RefAxisGeometry(IModelDoc2 doc, Feature f)
        {
            object specific = null;
            try
            {
                // Any failure here is swallowed and treated as having no specific object, which
                // sends control to the selection path.
                specific = f.GetSpecificFeature2();
            }
            catch
            {
            }
            if (specific is IEdge || specific is IFace2 || specific is ISketchSegment || specific is IRefAxis)
            {
                return EntityGeometry(doc, specific);
            }
            // Clearing first makes index 1 in the selection manager the axis just selected, not a
            // leftover selection.
            doc.ClearSelection2(true);
            if (!doc.Extension.SelectByID2(f.Name, "AXIS", 0.0, 0.0, 0.0, false, 0, null, 0))
            {
                return UnsupportedEntity("ref_axis_select_failed");
            }
            try
            {
                // The -1 mark reads the item regardless of selection mark.
                object selected = doc.ISelectionManager.GetSelectedObject6(1, -1);
                if (selected == null)
                {
                    return UnsupportedEntity("ref_axis_no_object");
                }
                return EntityGeometry(doc, selected);
            }
            finally
            {
                // Clearing again means this probe leaves no selection behind for later readers.
                doc.ClearSelection2(true);
            }
        }

        /// <summary>
        /// Every "could not describe" case shares this row shape: kind "unsupported" plus a
        /// machine-readable reason.
        /// </summary>
        private static JV.Object UnsupportedEntity(string reason)
        {
            var row = new JV.Object();
            row.Add("kind", S("unsupported"));
            row.Add("reason", S(reason));
            return row;
        }

        /// <summary>
        /// A null reference gives JSON null, not an unsupported row. A sketch line is described by
        /// its two endpoints in its own sketch. Any other reference goes to EntityGeometry.
        /// </summary>
        private JsonValue DirectionReferenceGeometry(IModelDoc2 doc, object reference)
        {
            if (reference == null)
            {
                return new JV.Null();
            }
            var line = reference as ISketchLine;
            if (line != null)
            {
                ISketch sketch = ((ISketchSegment)line).GetSketch();
                var row = new JV.Object();
                row.Add("kind", S("sketch_line"));
                row.Add("start", PointInfo(sketch, (ISketchPoint)line.GetStartPoint2()));
                row.Add("end", PointInfo(sketch, (ISketchPoint)line.GetEndPoint2()));
                return row;
            }
            return EntityGeometry(doc, reference);
        }

        /// <summary>
        /// Tries the interfaces in a fixed order and returns at the first match. Edge comes first,
        /// then sketch segment, face, body and feature. Anything else becomes
        /// "unknown_entity_dispatch".
        /// </summary>
        private JV.Object EntityGeometry(IModelDoc2 doc, object entity)
        {
            if (entity == null)
            {
                return UnsupportedEntity("absent");
            }
            var edge = entity as IEdge;
            if (edge != null)
            {
                var row = new JV.Object();
                row.Add("kind", S("edge"));
                ReadEdgeGeometry(row, doc, edge);
                return row;
            }
            var segment = entity as ISketchSegment;
            if (segment != null)
            {
                var row = new JV.Object();
                row.Add("kind", S("sketch_segment"));
                row.Add("id", S(SegmentId(segment)));
                row.Add("construction", new JV.Bool(segment.ConstructionGeometry));
                return row;
            }
            var face = entity as IFace2;
            if (face != null)
            {
                var row = new JV.Object();
                row.Add("kind", S("face"));
                // Only COM and cast failures are caught. They leave a face row with a "reason"
                // field and keep any fields added before the failure. Other exceptions propagate.
                try
                {
                    var surface = (ISurface)face.GetSurface();
                    row.Add("surface_kind", S(SurfaceKind(surface.Identity())));
                    // Planar faces record plane parameters and the face normal. Non-planar faces
                    // record a point on the face, and cylinders also record their parameters.
                    if (surface.IsPlane())
                    {
                        row.Add("plane_params_m", Numbers(surface.PlaneParams, 1.0));
                        row.Add("normal_model", Numbers(face.Normal, 1.0));
                    }
                    else
                    {
                        if (surface.IsCylinder())
                        {
                            row.Add("cylinder_params_m", Numbers(surface.CylinderParams, 1.0));
                        }
                        ReadField(row, "face_point_mm", () => FacePoint(face));
                    }
                }
                catch (Exception ex) when (ex is COMException || ex is InvalidCastException)
                {
                    row.Add("reason", S("face surface params unavailable: " + ex.Message));
                }
                return row;
            }
            var body = entity as IBody2;
            if (body != null)
            {
                var row = new JV.Object();
                row.Add("kind", S("body"));
                row.Add("name", S(body.Name));
                return row;
            }
            var feature = entity as IFeature;
            if (feature != null)
            {
                // As in RefAxisGeometry, a failing GetSpecificFeature2 is swallowed. The feature
                // then falls through to the generic name and type row.
                object specific = null;
                try
                {
                    specific = feature.GetSpecificFeature2();
                }
                catch
                {
                }
                var refAxis = specific as IRefAxis;
                if (refAxis != null)
                {
                    var row = new JV.Object();
                    row.Add("kind", S("ref_axis"));
                    row.Add("name", S(feature.Name));
                    ReadField(row, "ref_axis_params_m", () => Numbers(refAxis.GetRefAxisParams(), 1.0));
                    return row;
                }
                var refPlane = specific as IRefPlane;
                if (refPlane != null)
                {
                    var row = new JV.Object();
                    row.Add("kind", S("ref_plane"));
                    row.Add("name", S(feature.Name));
                    ReadField(row, "ref_plane_params", () => Numbers(refPlane.GetRefPlaneParams(), 1.0));
                    ReadField(row, "transform_si", () => Numbers(refPlane.Transform.ArrayData, 1.0));
                    // This adds a unit normal and origin taken from the plane's transform, next to
                    // the raw parameter and transform arrays.
                    ReadField(row, "plane_params_m", () => RefPlaneParams(refPlane));
                    return row;
                }
                var featureEdge = specific as IEdge;
                if (featureEdge != null)
                {
                    var row = new JV.Object();
                    row.Add("kind", S("feature_edge"));
                    ReadEdgeGeometry(row, doc, featureEdge);
                    return row;
                }
                var featureRow = new JV.Object();
                featureRow.Add("kind", S("feature"));
                featureRow.Add("name", S(feature.Name));
                featureRow.Add("type", S(feature.GetTypeName2()));
                return featureRow;
            }
            return UnsupportedEntity("unknown_entity_dispatch");
        }

        /// <summary>
        /// Maps a swSurfaceTypes_e identity to a lowercase label. Any value not listed gives
        /// "unknown".
        /// </summary>
        private static string SurfaceKind(int identity)
        {
            switch ((swSurfaceTypes_e)identity)
            {
                case swSurfaceTypes_e.PLANE_TYPE:
                    return "plane";
                case swSurfaceTypes_e.CYLINDER_TYPE:
                    return "cylinder";
                case swSurfaceTypes_e.CONE_TYPE:
                    return "cone";
                case swSurfaceTypes_e.SPHERE_TYPE:
                    return "sphere";
                case swSurfaceTypes_e.TORUS_TYPE:
                    return "torus";
                case swSurfaceTypes_e.BSURF_TYPE:
                    return "bspline";
                case swSurfaceTypes_e.BLEND_TYPE:
                    return "blend";
                case swSurfaceTypes_e.OFFSET_TYPE:
                    return "offset";
                case swSurfaceTypes_e.EXTRU_TYPE:
                    return "extrusion";
                case swSurfaceTypes_e.SREV_TYPE:
                    return "revolution";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Takes the centre of the face's bounding box and projects it onto the face with
        /// GetClosestPointOn. The box centre itself may lie off a curved face. For example, a box
        /// (0,0,0)-(0.02,0.01,0) gives the centre (0.01,0.005,0) before projection. The first three
        /// values are converted from metres by MToMm.
        /// </summary>
        private static JsonValue FacePoint(IFace2 face)
        {
            double[] box = SwCom.Dbls(face.GetBox());
            if (box.Length < 6)
            {
                throw new NotSupportedException("face box unavailable");
            }
            double[] closest = SwCom.Dbls(face.GetClosestPointOn((box[0] + box[3]) / 2.0, (box[1] + box[4]) / 2.0, (box[2] + box[5]) / 2.0));
            if (closest.Length < 3)
            {
                throw new NotSupportedException("face closest point unavailable");
            }
            return Numbers(closest.Take(3).ToArray(), MToMm);
        }

        private static double[] RefPlaneTransform(IRefPlane plane)
        {
            MathTransform transform = plane.Transform;
            if (transform == null)
            {
                throw new NotSupportedException("reference plane transform unavailable");
            }
            return SwCom.Dbls(transform.ArrayData);
        }

        /// <summary>
        /// Reads elements 6 to 8 of the transform array as the normal direction and scales them to
        /// unit length. Elements 9 to 11 are appended unchanged as the origin. For example, (0,0,2)
        /// has length 2 and becomes (0,0,1).
        /// </summary>
        private static JsonValue RefPlaneParams(IRefPlane plane)
        {
            double[] transform = RefPlaneTransform(plane);
            if (transform.Length < 12)
            {
                throw new NotSupportedException("reference plane transform unavailable");
            }
            double length = Math.Sqrt(transform[6] * transform[6] + transform[7] * transform[7] + transform[8] * transform[8]);
            // Written as a negated comparison, so a NaN length is rejected along with a zero one.
            if (!(length > 1e-12))
            {
                throw new NotSupportedException("reference plane transform has no normal");
            }
            return Numbers(new[] { transform[6] / length, transform[7] / length, transform[8] / length, transform[9], transform[10], transform[11] }, 1.0);
        }

        /// <summary>
        /// Adds an edge's endpoints, curve sense and type, circle parameters, interior dihedral
        /// angle, a sample point and its persistent reference to the given row. A missing curve or
        /// missing curve parameters throws. The dihedral and sample fields are simply omitted when
        /// unavailable.
        /// </summary>
        private void ReadEdgeGeometry(JV.Object row, IModelDoc2 doc, IEdge edge)
        {
            if (edge == null)
            {
                throw new NotSupportedException("selected edge unavailable");
            }
            object curve = edge.GetCurve();
            if (curve == null)
            {
                throw new NotSupportedException("edge curve unavailable");
            }
            CurveParamData curveParams = edge.GetCurveParams3();
            if (curveParams == null)
            {
                throw new NotSupportedException("edge curve parameters unavailable");
            }
            // The endpoints are converted to millimetres, while the circle parameters below stay
            // in metres.
            row.Add("start_model_mm", Numbers(curveParams.StartPoint, MToMm));
            row.Add("end_model_mm", Numbers(curveParams.EndPoint, MToMm));
            row.Add("curve_sense", new JV.Bool(curveParams.Sense));
            row.Add("curve_type", N(curveParams.CurveType));
            var analyticCurve = (ICurve)curve;
            if (analyticCurve.IsCircle())
            {
                ReadField(row, "circle_params_m", () => Numbers(analyticCurve.CircleParams, 1.0));
            }
            // NaN is the signal that no dihedral angle could be computed, so the field is left out
            // instead of written as NaN.
            double dihedral = SwEdgeGeometry.InteriorDihedralRad(edge, _log);
            if (!double.IsNaN(dihedral))
            {
                row.Add("interior_dihedral_radians", N(dihedral));
            }
            double[] sample = SwEdgeGeometry.SamplePointM(edge);
            if (sample != null)
            {
                row.Add("sample_model_mm", Numbers(sample, MToMm));
            }
            ReadField(row, "persistent_reference", () => InspectionEvidence.PersistentReference(doc.Extension.GetPersistReference3(edge)));
        }

        /// <summary>
        /// Calls the read callback only while the sweep's selection access is open, and classifies
        /// what it returns. A feature gives name and type, and an ISketch gives "sketch_object".
        /// Anything else gives "absent" for null or "unsupported".
        /// </summary>
        private JV.Object SweepSketch(IModelDoc2 doc, ISweepFeatureData sweep, Func<object> read)
        {
            if (!sweep.AccessSelections(doc, null))
            {
                throw new NotSupportedException("AccessSelections returned false");
            }
            try
            {
                object selected = read();
                var row = new JV.Object();
                var feature = selected as IFeature;
                if (feature != null)
                {
                    row.Add("name", S(feature.Name));
                    row.Add("type", S(feature.GetTypeName2()));
                }
                else if (selected is ISketch)
                {
                    row.Add("kind", S("sketch_object"));
                }
                else
                {
                    row.Add("kind", S(selected == null ? "absent" : "unsupported"));
                }
                return row;
            }
            finally
            {
                sweep.ReleaseSelectionAccess();
            }
        }

        /// <summary>
        /// Generic reader for features that select faces and loops. The access and release
        /// delegates bracket the whole read. Edges are collected from every selected IFace2 and
        /// ILoop2 through AddEdge, together with the face or loop they came from. Each edge row
        /// gets ReadEdgeGeometry fields, then the optional perEdge callback.
        /// </summary>
        private JV.Array SelectedFaceEdges(IModelDoc2 doc, Func<bool> access, Action release, Func<IEnumerable<object>> faces, Func<object> loops, Action<IEdge, object[], JV.Object> perEdge = null)
        {
            if (!access())
            {
                throw new NotSupportedException("AccessSelections returned false");
            }
            try
            {
                var edges = new List<Tuple<IEdge, List<object>>>();
                object[] selectedFaces = faces().ToArray();
                object[] selectedLoops = SwCom.Objs(loops());
                // Null entries are counted across both lists. One null among two faces and one
                // loop, for example, throws "1 of 3 selected faces and loops are unavailable".
                int missing = selectedFaces.Count(item => item == null) + selectedLoops.Count(item => item == null);
                if (missing > 0)
                {
                    throw new NotSupportedException(missing.ToString() + " of " + (selectedFaces.Length + selectedLoops.Length).ToString() + " selected faces and loops are unavailable");
                }
                foreach (object selectedFace in selectedFaces)
                {
                    // Non-null entries that are not IFace2 are skipped without error. The same
                    // holds for non-ILoop2 entries below.
                    var face = selectedFace as IFace2;
                    if (face != null)
                    {
                        foreach (object edge in SwCom.Objs(face.GetEdges()))
                        {
                            AddEdge(edge, selectedFace, edges);
                        }
                    }
                }
                foreach (object selectedLoop in selectedLoops)
                {
                    var loop = selectedLoop as ILoop2;
                    if (loop != null)
                    {
                        foreach (object edge in SwCom.Objs(loop.GetEdges()))
                        {
                            AddEdge(edge, selectedLoop, edges);
                        }
                    }
                }
                var result = new JV.Array();
                foreach (var edge in edges)
                {
                    var row = new JV.Object();
                    ReadEdgeGeometry(row, doc, edge.Item1);
                    if (perEdge != null)
                    {
                        perEdge(edge.Item1, edge.Item2.ToArray(), row);
                    }
                    result.Add(row);
                }
                return result;
            }
            finally
            {
                // Release runs even when the null check or an edge read throws.
                release();
            }
        }

        /// <summary>
        /// Requires every selected entity to report the same flip state. Flips of [true, true] give
        /// true, and [true, false] throws. An empty entity list throws "no readable chamfer
        /// selection".
        /// </summary>
        private static bool ChamferFlip(IChamferFeatureData2 chamfer, object[] entities)
        {
            bool[] flips = entities.Select(entity => chamfer.GetIsFlipped(entity)).Distinct().ToArray();
            if (flips.Length != 1)
            {
                throw new NotSupportedException(flips.Length == 0 ? "no readable chamfer selection" : "chamfer flip differs per selected entity");
            }
            return flips[0];
        }

        /// <summary>
        /// Finds the distance-side face, then asks for a point inside it, inset by half of distance
        /// 0 from the edge. The point is returned in millimetres, and the read fails if no such
        /// point can be found.
        /// </summary>
        private JsonValue ChamferDistanceFacePoint(IChamferFeatureData2 chamfer, IEdge edge, bool flipped)
        {
            Tuple<IFace2[], int> sides = ChamferSideFaces(edge, flipped);
            double distance = chamfer.GetEdgeChamferDistance(0);
            double[] point = SwEdgeGeometry.PointInsideFace(edge, sides.Item1[sides.Item2], distance / 2.0);
            if (point == null)
            {
                throw new NotSupportedException("no point inside the chamfer distance face could be proven");
            }
            return Numbers(point, MToMm);
        }

        private static Tuple<IFace2[], int> ChamferSideFaces(IEdge edge, bool flipped)
        {
            // The chamfered edge must have exactly two adjacent faces. The distance face is chosen
            // by comparing how each face traverses the edge together with the flip flag.
            IFace2[] faces = SwCom.Objs(edge.GetTwoAdjacentFaces2()).OfType<IFace2>().ToArray();
            if (faces.Length != 2)
            {
                throw new NotSupportedException("chamfered edge does not have two faces");
            }
            int? distanceFace = SwEdgeGeometry.ChamferDistanceFace(edge.EdgeInFaceSense(faces[0]), edge.EdgeInFaceSense(faces[1]), flipped);
            if (!distanceFace.HasValue)
            {
                // A null index means the two faces do not run along the edge in opposite senses,
                // so no side can be chosen.
                throw new NotSupportedException("chamfered edge's faces do not traverse it in opposite senses");
            }
            return Tuple.Create(faces, distanceFace.Value);
        }

        /// <summary>
        /// Both sides use the same half-distance inset. The opposite face is at 1 minus the
        /// distance index, so distance index 0 gives opposite index 1.
        /// </summary>
        private JV.Object ChamferSides(IChamferFeatureData2 chamfer, IEdge edge, bool flipped)
        {
            Tuple<IFace2[], int> sides = ChamferSideFaces(edge, flipped);
            double inset = chamfer.GetEdgeChamferDistance(0) / 2.0;
            var row = new JV.Object();
            row.Add("distance_face", SideFaceEvidence(edge, sides.Item1[sides.Item2], inset));
            row.Add("opposite_face", SideFaceEvidence(edge, sides.Item1[1 - sides.Item2], inset));
            return row;
        }
    }
}
