/*
 * Turns mate entities described in millimetres into live SolidWorks objects and selects or assigns
 * them when assembly mates are built. CreateAssemblyPlane adds an offset datum plane and checks
 * where it landed. PartEdgeOf, PartVertexOf and PartSketchEntityOf each search one component's
 * geometry for the entity nearest a probe point, and accept it only within 0.01 mm. Sketch
 * coordinates are mapped to model metres through SketchToModelTransform and SketchPointToModelM,
 * and StampedSketchFeature finds the sketch through the part's provenance stamp. SelectEntity and
 * ApplyMateEntities then hand the results to SolidWorks, while failures come back as an out
 * string, a false result or SwExportFailure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using static ElveVel.Executor.SolidWorks.SwCom;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwAssemblyExporter
    {
        /// <summary>
        /// Selects basePlane alone, inserts a distance reference plane from it, then keeps the
        /// plane only if its origin lies on the datum's planned plane. Returns null with a failure
        /// text when the selection or the position check fails.
        /// </summary>
        private IFeature CreateAssemblyPlane(IModelDoc2 doc, MateEntityRef ent,
            IFeature basePlane, double offsetMm, out string failure)
        {
            failure = null;
            // The earlier selection is cleared so that basePlane is the only reference
            // InsertRefPlane can see.
            doc.ClearSelection2(true);
            if (!basePlane.Select2(false, 0))
            {
                failure = "assembly datum " + ent.Interface + ": selecting " + basePlane.Name + " failed";
                return null;
            }

            int constraint = (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Distance;
            // The sign of the offset becomes the flip flag, and only the magnitude is passed on.
            // Example: -5 mm is sent as 0.005 m with OptionFlip set.
            if (offsetMm < 0)
                constraint |= (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_OptionFlip;
            // InsertRefPlane takes metres, so the millimetre offset is divided by 1000.
            object returned = Call(() => doc.FeatureManager.InsertRefPlane(
                constraint, Math.Abs(offsetMm) / 1000.0, 0, 0.0, 0, 0.0), "InsertRefPlane(assembly datum " + ent.Interface + ")", _log, 6);
            doc.ClearSelection2(true);
            // When the call returns a non-null value that is not an IFeature, the last feature
            // added to the document is taken as the new plane.
            IFeature created = returned as IFeature
                ?? (returned != null ? doc.Extension.GetLastFeatureAdded() as IFeature : null);
            IRefPlane realized = created == null ? null : created.GetSpecificFeature2() as IRefPlane;
            double[] transform = realized == null ? null : Dbls(realized.Transform.ArrayData);
            // The datum frame is read as a row-major 4x4 in millimetres: elements 3, 7 and 11 hold
            // the origin, and 2, 6 and 10 hold the normal.
            double[] want = ent.Datum.Frame;
            // Only the distance along the normal is checked, so a plane that is shifted within
            // itself still passes. Example: want origin z = 25 mm with normal (0,0,1) and a plane
            // origin at 0.0249 m gives 0.1 mm, which is over 0.01 and fails.
            if (transform == null || transform.Length < 12 ||
                Math.Abs(Dot(new[] { want[3] - transform[9] * 1000.0,
                                     want[7] - transform[10] * 1000.0,
                                     want[11] - transform[11] * 1000.0 },
                             new[] { want[2], want[6], want[10] })) > 0.01)
            {
                failure = "assembly datum " + ent.Interface + ": the plane offset " + offsetMm.ToString("0.###")
                    + " mm from " + basePlane.Name + " was not created at the datum";
                return null;
            }
            // A refused rename is only logged, and the plane is still returned under the name
            // SolidWorks gave it.
            try { created.Name = ent.Interface; }
            catch (Exception e) { _log("assembly datum " + ent.Interface + ": rename refused (" + e.Message + ")"); }
            _log("assembly datum " + ent.Interface + " created " + offsetMm.ToString("0.###") + " mm from " + basePlane.Name);
            return created;
        }

        /// <summary>
        /// Normalises the first three components. A vector shorter than 1e-12 returns null, so no
        /// divide by zero reaches the caller.
        /// </summary>
        private static double[] Unit(double[] v)
        {
            double n = Math.Sqrt(Dot(v, v));
            return n < 1e-12 ? null : new[] { v[0] / n, v[1] / n, v[2] / n };
        }

        /// <summary>
        /// Scans every solid body's edges for the one closest to the probe point. Only circles of
        /// the probed radius are kept when the probe says "circle", and only lines otherwise.
        /// </summary>
        private IEdge PartEdgeOf(IComponent2 comp, MateEntityRef ent, out string failure)
        {
            failure = null;
            MateEdgeProbe probe = ent.Edge;
            IPartDoc part = comp.GetModelDoc2() as IPartDoc;
            if (part == null)
            {
                failure = "edge entity " + ent.Interface + "@" + ent.Occurrence + ": the component is not a loaded part";
                return null;
            }
            IEdge best = null;
            double bestGap = double.MaxValue;
            // Bodies and edges that don't cast to the expected interfaces are skipped rather than
            // failing the search.
            foreach (object boxed in Objs(part.GetBodies2((int)swBodyType_e.swSolidBody, true)))
            {
                if (!(boxed is IBody2 body)) continue;
                foreach (object edgeBoxed in Objs(body.GetEdges()))
                {
                    if (!(edgeBoxed is IEdge edge)) continue;
                    if (!(edge.GetCurve() is ICurve curve)) continue;
                    if (probe.Curve == "circle")
                    {
                        if (!curve.IsCircle()) continue;
                        // CircleParams holds the radius in metres at index 6, so it is scaled to
                        // millimetres and must match the probe radius within 0.01 mm.
                        double[] circle = Dbls(curve.CircleParams);
                        if (circle == null || circle.Length < 7) continue;
                        if (Math.Abs(circle[6] * 1000.0 - probe.RadiusMm.Value) > 0.01) continue;
                    }
                    else if (!curve.IsLine()) continue;
                    // GetClosestPointOn works in part-model metres, so the probe point is scaled
                    // down before the call and the gap is scaled back up to millimetres.
                    double[] near = Dbls(edge.GetClosestPointOn(
                        probe.PointMm[0] / 1000.0, probe.PointMm[1] / 1000.0, probe.PointMm[2] / 1000.0));
                    if (near == null || near.Length < 3) continue;
                    double gapMm = 1000.0 * Math.Sqrt(
                        Math.Pow(near[0] - probe.PointMm[0] / 1000.0, 2) +
                        Math.Pow(near[1] - probe.PointMm[1] / 1000.0, 2) +
                        Math.Pow(near[2] - probe.PointMm[2] / 1000.0, 2));
                    // Because the test is strict, the first edge found wins a tie.
                    if (gapMm < bestGap) { bestGap = gapMm; best = edge; }
                }
            }
            // The nearest edge must still pass within 0.01 mm, and the failure text reports the
            // nearest gap to help with diagnosis.
            if (best == null || bestGap > 0.01)
            {
                failure = "edge entity " + ent.Interface + "@" + ent.Occurrence + ": no " + probe.Curve
                    + " edge passes through the probe point (nearest " + (best == null ? "none"
                        : bestGap.ToString("0.######") + " mm") + ")";
                return null;
            }
            return best;
        }

        /// <summary>
        /// Finds the vertex at the probe point, and also counts every vertex within 0.01 mm so that
        /// an ambiguous match is refused rather than guessed.
        /// </summary>
        private IVertex PartVertexOf(IComponent2 comp, MateEntityRef ent, out string failure)
        {
            failure = null;
            MateVertexProbe probe = ent.Vertex;
            IPartDoc part = comp.GetModelDoc2() as IPartDoc;
            if (part == null)
            {
                failure = "vertex entity " + ent.Interface + "@" + ent.Occurrence + ": the component is not a loaded part";
                return null;
            }
            IVertex best = null;
            double bestGap = double.MaxValue;
            int coincident = 0;
            foreach (object boxed in Objs(part.GetBodies2((int)swBodyType_e.swSolidBody, true)))
            {
                if (!(boxed is IBody2 body)) continue;
                foreach (object vertexBoxed in Objs(body.GetVertices()))
                {
                    if (!(vertexBoxed is IVertex vertex)) continue;
                    double[] point = Dbls(vertex.GetPoint());
                    if (point == null || point.Length < 3) continue;
                    double gapMm = 1000.0 * Math.Sqrt(
                        Math.Pow(point[0] - probe.PointMm[0] / 1000.0, 2) +
                        Math.Pow(point[1] - probe.PointMm[1] / 1000.0, 2) +
                        Math.Pow(point[2] - probe.PointMm[2] / 1000.0, 2));
                    // Example: two bodies that share a corner at the probe point give coincident =
                    // 2. The search then ends in the ambiguity failure below, even though a best
                    // vertex was found.
                    if (gapMm <= 0.01) coincident++;
                    if (gapMm < bestGap) { bestGap = gapMm; best = vertex; }
                }
            }
            if (best == null || bestGap > 0.01)
            {
                failure = "vertex entity " + ent.Interface + "@" + ent.Occurrence + ": no vertex lies at the probe point (nearest "
                    + (best == null ? "none" : bestGap.ToString("0.######") + " mm") + ")";
                return null;
            }
            // This check runs after the distance check, so the ambiguity failure is reported only
            // when at least one vertex lies within tolerance.
            if (coincident > 1)
            {
                failure = "vertex entity " + ent.Interface + "@" + ent.Occurrence + ": " + coincident
                    + " vertices lie within 0.01 mm of the probe point; the vertex's own location must name one";
                return null;
            }
            return best;
        }

        /// <summary>
        /// Resolves a sketch point or sketch line in the sketch that the part's stamp binds to the
        /// probe's step. Candidates are compared in model metres against the probe in millimetres.
        /// </summary>
        private object PartSketchEntityOf(IComponent2 comp, MateEntityRef ent, out string failure)
        {
            failure = null;
            MateSketchProbe probe = ent.Sketch;
            IModelDoc2 doc = comp.GetModelDoc2() as IModelDoc2;
            if (doc == null)
            {
                failure = "sketch entity " + ent.Interface + "@" + ent.Occurrence + ": the component is not a loaded part";
                return null;
            }
            // Identity is the stamped source, not the name: the exporter stamped every
            // profile step's sketch, so SwExportStep's sketch-naming rename is a write
            // that cannot affect a resolved reference. The stamp is read here, at the one
            // site that uses it, rather than threaded through the mate walk.
            IFeature owner = StampedSketchFeature(doc, probe.StepNodeId, out failure);
            // When StampedSketchFeature already gave a failure, that text is kept in preference to
            // the generic one below.
            ISketch sketch = owner == null ? null : owner.GetSpecificFeature2() as ISketch;
            if (sketch == null)
            {
                failure = failure ?? "sketch entity " + ent.Interface + "@" + ent.Occurrence + ": the part stamps no sketch for step " + probe.StepNodeId;
                return null;
            }
            // Probe points are component model-meters; GetSketchPoints2 coordinates are
            // sketch-local, so they are mapped through the inverted sketch transform
            // before any comparison.
            double[] inverse = SketchToModelTransform(sketch);
            // The local function captures inverse but is called only after the null check that
            // follows it.
            double[] ToModel(ISketchPoint p) { return SketchPointToModelM(inverse, p); }
            if (inverse == null)
            {
                failure = "sketch entity " + ent.Interface + "@" + ent.Occurrence + ": the sketch transform is unreadable";
                return null;
            }
            // Any probe kind other than "point" is handled as a line match.
            if (probe.Kind == "point")
            {
                ISketchPoint best = null;
                double bestGap = double.MaxValue;
                foreach (object boxed in Objs(sketch.GetSketchPoints2()))
                {
                    if (!(boxed is ISketchPoint point)) continue;
                    double gap = GapMm(ToModel(point), probe.PointMm);
                    if (gap < bestGap) { bestGap = gap; best = point; }
                }
                // An empty sketch leaves bestGap at double.MaxValue, so it also ends here as a
                // failure.
                if (bestGap > 0.01)
                {
                    failure = "sketch entity " + ent.Interface + "@" + ent.Occurrence + ": no sketch point lies at the probe point (nearest " + bestGap.ToString("0.######") + " mm)";
                    return null;
                }
                return best;
            }
            object bestLine = null;
            double bestLineGap = double.MaxValue;
            foreach (object boxed in Objs(sketch.GetSketchSegments()))
            {
                // Only straight SketchLine segments are candidates; arcs and other segment types
                // are skipped.
                if (!(boxed is SketchLine segment)) continue;
                if (!(segment.GetStartPoint2() is ISketchPoint start)) continue;
                if (!(segment.GetEndPoint2() is ISketchPoint end)) continue;
                double[] s = ToModel(start);
                double[] e = ToModel(end);
                // Either orientation matches; the endpoints are an identity, not a
                // direction, and the directed arms derive direction from selection order.
                double gap = Math.Min(Math.Max(GapMm(s, probe.PointMm), GapMm(e, probe.EndMm)),
                                      Math.Max(GapMm(s, probe.EndMm), GapMm(e, probe.PointMm)));
                // The score is the worse of the two endpoint gaps under the better pairing.
                // Example: start 0.002 mm from PointMm and end 0.005 mm from EndMm scores 0.005
                // and is accepted.
                if (gap < bestLineGap) { bestLineGap = gap; bestLine = segment; }
            }
            if (bestLineGap > 0.01)
            {
                failure = "sketch entity " + ent.Interface + "@" + ent.Occurrence + ": no sketch line's ends match the probe points (nearest "
                    + bestLineGap.ToString("0.######") + " mm)";
                return null;
            }
            return bestLine;

            // Takes a point in model metres and a probe in millimetres, and returns their distance
            // in millimetres.
            double GapMm(double[] modelM, double[] probeMm)
            {
                return 1000.0 * Math.Sqrt(
                    Math.Pow(modelM[0] - probeMm[0] / 1000.0, 2) +
                    Math.Pow(modelM[1] - probeMm[1] / 1000.0, 2) +
                    Math.Pow(modelM[2] - probeMm[2] / 1000.0, 2));
            }
        }

        /// <summary>
        /// Inverts the sketch's ModelToSketchTransform to get sketch-to-model. The array must have
        /// at least 13 values because SketchPointToModelM reads the scale at index 12.
        /// </summary>
        private static double[] SketchToModelTransform(ISketch sketch)
        {
            double[] transform = Dbls(((IMathTransform)sketch.ModelToSketchTransform.Inverse()).ArrayData);
            return transform != null && transform.Length >= 13 ? transform : null;
        }

        /// <summary>
        /// Multiplies the local point as a row vector by the 3x3 rotation in elements 0 to 8,
        /// scales it by element 12, then adds the translation in elements 9 to 11. Example:
        /// identity rotation, scale 1, translation (0.1,0,0) and point (0.01,0,0) give (0.11,0,0).
        /// </summary>
        private static double[] SketchPointToModelM(double[] inverse, ISketchPoint p)
        {
            double[] local = { p.X, p.Y, p.Z };
            var model = new double[3];
            for (int i = 0; i < 3; i++)
            {
                double value = 0;
                for (int j = 0; j < 3; j++)
                    value += local[j] * inverse[j * 3 + i];
                model[i] = value * inverse[12] + inverse[9 + i];
            }
            return model;
        }

        // The sign that aligns a sketch-line entity's own direction with the plan's.
        // Direction is the segment's start-to-end in model space - the SelectByID2
        // VERTEX arm's model-space probe point corresponds to the line's start, so
        // start-to-end is the one direction the argument can name without inventing
        // a convention.
        private int SketchLineDirectionSign(IComponent2 comp, MateEntityRef ent, double[] planned)
        {
            // Resolution reuses PartSketchEntityOf. A point, a missing entity or an unreadable
            // sketch is raised as a bundle_invalid SwExportFailure instead of a return value.
            string failure;
            SketchLine line = PartSketchEntityOf(comp, ent, out failure) as SketchLine;
            if (line == null) throw new SwExportFailure("bundle_invalid", failure
                ?? "sketch entity " + ent.Interface + "@" + ent.Occurrence + " is not a line");
            ISketchLine lineIface = line;
            // A sketch in a fresh subassembly is not at the identity: GetSketchPoints2
            // coordinates are sketch-local, so the segment direction must come through
            // the inverted sketch transform before it is compared to a model-space plan.
            ISketch sketch = ((ISketchSegment)line).GetSketch();
            double[] inverse = sketch == null ? null : SketchToModelTransform(sketch);
            if (inverse == null || !(lineIface.GetStartPoint2() is ISketchPoint start)
                || !(lineIface.GetEndPoint2() is ISketchPoint end))
                throw new SwExportFailure("bundle_invalid",
                    "sketch line direction unavailable: " + ent.Interface + "@" + ent.Occurrence);
            // Both endpoints go through the same inverse transform, so b - a is the start-to-end
            // direction in model space. DirectionSign compares it with the planned direction.
            double[] a = SketchPointToModelM(inverse, start);
            double[] b = SketchPointToModelM(inverse, end);
            return DirectionSign(comp, ent, planned,
                new[] { b[0] - a[0], b[1] - a[1], b[2] - a[2] });
        }

        // The one feature whose identity is not its reported name: the feature whose
        // persist-ref the part's stamp binds to the step. Every sketch step is stamped
        // at export, so absence of such a binding is a named failure, never a fall back
        // to a name that SwExportStep's sketch-naming rename may have written over.
        private IFeature StampedSketchFeature(IModelDoc2 doc, string stepNodeId, out string failure)
        {
            failure = null;
            // A part with no stamp text falls straight through to the missing-stamp failure.
            string text = SwExporter.ReadStampOf(doc);
            ProvenanceStamp stamp = null;
            if (text != null)
            {
                // Only StampError is caught. Its message is kept, and it takes priority over the
                // generic v2 failure below.
                try { stamp = ProvenanceStamp.ParseText(text); }
                catch (ProvenanceStamp.StampError err) { failure = "the part stamp is unreadable: " + err.Message; }
            }
            if (stamp == null || !stamp.IsV2)
            {
                failure = failure ?? "the part carries no v2 provenance stamp, so its sketch steps cannot be resolved";
                return null;
            }
            // The first binding that has a persist-ref, lists this step and has the role "sketch"
            // decides the result. Later bindings are never tried, even when this one fails to
            // resolve.
            foreach (StampBinding binding in stamp.Bindings)
            {
                if (binding.PersistRef == null) continue;
                if (!binding.NodeIds.Contains(stepNodeId) || binding.Role != "sketch") continue;
                int state = 0;
                IFeature resolved = Call(() => doc.Extension.GetObjectByPersistReference3(
                    binding.PersistRef, out state), "GetObjectByPersistReference3(sketch " + stepNodeId + ")", _log, 6) as IFeature;
                // A feature is accepted only when the persist-ref state is Ok. Any other state, or
                // a non-feature object, is reported with the numeric state.
                if (resolved != null && state == (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok)
                    return resolved;
                failure = "the stamped sketch for step " + stepNodeId + " no longer resolves (persist-ref state " + state + ")";
                return null;
            }
            failure = "the part stamp binds no sketch feature to step " + stepNodeId;
            return null;
        }

        // Select each resolved entity, named by ID=Name@Component, and prove every
        // SelectByID2 (P-015) - or select the loaded part feature in its own session.
        private bool SelectEntity(IAssemblyDoc asm, string title,
            Dictionary<string, IComponent2> components, MateEntityRef ent, object resolved, int mark, double[] pickPoints, int pointOffset)
        {
            // Every branch appends to the current selection, and the mark passed in tells
            // SolidWorks which role the entity plays in the mate.
            ISelectionMgr sel = (ISelectionMgr)((IModelDoc2)asm).SelectionManager;
            SelectData data = sel.CreateSelectData();
            data.Mark = mark;
            // The assembly datum plane is referenced like any component face: select
            // through the typed IRefPlane, never a name guess, never SelectByID2
            // (whose REFERENCEPLANE components index is not in the proven set).
            if (ent.Datum != null)
            {
                if (_assemblyDatumLines.TryGetValue(ent.Interface, out SketchSegment datumLine))
                    return Call(() => datumLine.Select4(true, data),
                        "Select4(assembly datum line " + ent.Interface + ")", _log, 6);
                if (_assemblyDatumPoints.TryGetValue(ent.Interface, out ISketchPoint datumPoint))
                    return Call(() => datumPoint.Select4(true, data),
                        "Select4(assembly datum point " + ent.Interface + ")", _log, 6);
                if (!_assemblyDatums.TryGetValue(ent.Interface, out IFeature datum)) return false;
                return Call(() => datum.Select2(true, mark),
                    "Select2(assembly datum " + ent.Interface + ")", _log, 6);
            }
            // a component nested inside a sub-assembly occurrence: the component
            // and its reference feature are selected through the occurrence's own
            // components dictionary.
            if (ent.NestedOccurrences != null && ent.Face == null && ent.Edge == null && ent.Vertex == null && ent.Sketch == null)
            {
                if (!MateComponent(components, ent, out IComponent2 nested, out _)) return false;
                if (ent.Entity == "component") return nested.Select4(true, data, false);
                IFeature nestedFeature = nested.FeatureByName(ent.Feature);
                return nestedFeature != null && nestedFeature.Select2(true, mark);
            }
            // A reference with no geometric probe is a named component, axis, plane or point, and
            // is selected by qualified name.
            if (ent.Face == null && ent.Edge == null && ent.Vertex == null && ent.Sketch == null)
                return SelectQualified(asm, title, components, ent, mark, pickPoints, pointOffset);
            if (ent.Vertex != null)
            {
                // A resolved vertex is selected directly. Otherwise SelectByID2 picks a VERTEX
                // with an empty name at the pick coordinates.
                if (resolved is IEntity vertexEntity)
                    return Call(() => vertexEntity.Select4(true, data), "Select4(vertex " + ent.Interface + ")", _log, 6);
                double x = PickCoordinate(pickPoints, pointOffset);
                double y = PickCoordinate(pickPoints, pointOffset + 1);
                double z = PickCoordinate(pickPoints, pointOffset + 2);
                return Call(() => ((IModelDocExtension)((IModelDoc2)asm).Extension).SelectByID2("", "VERTEX", x, y, z, true, mark, null, 0),
                    "SelectByID2(vertex " + ent.Interface + ")", _log, 6);
            }
            if (ent.Sketch != null)
            {
                // A sketch probe must resolve to a sketch point or a sketch segment. Anything
                // else, including null, returns false without a call.
                if (resolved is SketchPoint sketchPoint)
                    return Call(() => ((ISketchPoint)sketchPoint).Select4(true, data), "Select4(sketch point " + ent.Interface + ")", _log, 6);
                return resolved is SketchSegment segment
                    && Call(() => ((ISketchSegment)segment).Select4(true, data), "Select4(sketch line " + ent.Interface + ")", _log, 6);
            }
            // Any remaining probe is selected as a resolved entity, and a null resolution returns
            // false.
            return resolved is IEntity entity && Call(() => entity.Select4(true, data),
                "Select4(face " + ent.Interface + ")", _log, 6);
        }

        /// <summary>
        /// A missing array or an index past its end reads as 0. Example: pointOffset 3 on the
        /// six-value array from PickPointsOf reads B's x.
        /// </summary>
        private static double PickCoordinate(double[] pickPoints, int index)
        {
            return pickPoints == null || index >= pickPoints.Length ? 0 : pickPoints[index];
        }

        // selection without a live resolved entity - the feature isn't part of the
        // current model; qualify by name and type at the entity's own location.
        private bool SelectQualified(IAssemblyDoc asm, string title,
            Dictionary<string, IComponent2> components, MateEntityRef ent, int mark, double[] pickPoints, int pointOffset)
        {
            // A component that can't be found in the dictionary returns false before any selection
            // is attempted.
            if (!MateComponent(components, ent, out IComponent2 comp, out _)) return false;
            if (ent.Entity == "component")
            {
                // Components are named Name2@title, where title is the assembly title that was
                // passed in.
                string compName = comp.Name2 + "@" + title;
                return Call(() => ((IModelDocExtension)((IModelDoc2)asm).Extension).SelectByID2(
                    compName, "COMPONENT", 0, 0, 0, true, mark, null, 0),
                    "SelectByID2(" + compName + ")", _log, 6);
            }
            // Any entity kind other than "axis" or "plane" is selected as DATUMPOINT.
            string type = ent.Entity == "axis" ? "AXIS"
                        : ent.Entity == "plane" ? "PLANE" : "DATUMPOINT";
            // Reference features are named Feature@Name2@title and are picked at the entity's own
            // pick coordinates.
            string name = ent.Feature + "@" + comp.Name2 + "@" + title;
            IModelDoc2 doc = (IModelDoc2)asm;
            double x = PickCoordinate(pickPoints, pointOffset);
            double y = PickCoordinate(pickPoints, pointOffset + 1);
            double z = PickCoordinate(pickPoints, pointOffset + 2);
            return Call(() => ((IModelDocExtension)doc.Extension).SelectByID2(name, type, x, y, z, true, mark, null, 0),
                "SelectByID2(" + name + ")", _log, 6);
        }

        /// <summary>
        /// Gives each entity position a selection mark. Width mates use 1 for entities 0 and 1 and
        /// 16 for entities 2 and 3. Rack-and-pinion uses 64 and 128, the symmetric plane at index 2
        /// gets 4, the angle's third entity gets 67108864, and everything else gets 1.
        /// </summary>
        private static int SelectionMarkOf(AssemblyMateFeature feature, int entityIndex)
        {
            if (feature.Type == "width")
            {
                if (entityIndex < 2) return 1;
                return 16;
            }
            if (feature.Type == "rack_pinion")
                return entityIndex == 0 ? 64 : 128;
            if (feature.Type == "symmetric" && entityIndex == 2)
                return 4;
            if (feature.Type == "angle" && entityIndex == 2)
                return 67108864;
            return 1;
        }

        /// <summary>
        /// Maps plan mate names to swMateType_e values. Matching is case-sensitive, and any other
        /// name raises a bundle_invalid SwExportFailure.
        /// </summary>
        private static int MateTypeOf(string type)
        {
            switch (type)
            {
                case "coincident": return (int)swMateType_e.swMateCOINCIDENT;
                case "concentric": return (int)swMateType_e.swMateCONCENTRIC;
                case "perpendicular": return (int)swMateType_e.swMatePERPENDICULAR;
                case "parallel": return (int)swMateType_e.swMatePARALLEL;
                case "distance": return (int)swMateType_e.swMateDISTANCE;
                case "angle": return (int)swMateType_e.swMateANGLE;
                case "gear": return (int)swMateType_e.swMateGEAR;
                case "rack_pinion": return (int)swMateType_e.swMateRACKPINION;
                case "lock": return (int)swMateType_e.swMateLOCK;
                case "width": return (int)swMateType_e.swMateWIDTH;
                case "symmetric": return (int)swMateType_e.swMateSYMMETRIC;
                case "tangent": return (int)swMateType_e.swMateTANGENT;
                default: throw new SwExportFailure("bundle_invalid", "unknown mate feature type " + type);
            }
        }

        // per-type object-route data set (spike-proven); not every type has one in the
        // .NET IMateFeatureData surface - the caller falls back to selection on failure.
        private bool ApplyMateEntities(object data, AssemblyMateFeature feature, object[] entities)
        {
            // Any failed cast or rejected setter lands in the catch below, so a false result
            // covers both unsupported types and rejected data.
            try
            {
                switch (feature.Type)
                {
                    case "coincident": ((ICoincidentMateFeatureData)data).EntitiesToMate = entities; return true;
                    case "concentric":
                    { ((IConcentricMateFeatureData)data).EntitiesToMate = entities;
                      // LockRotation is settable only on a Concentric mate; the
                      // default mate creation leaves it FALSE, so a true/false
                      // declaration is written here before the mate is created.
                      IConcentricMateFeatureData concentric = (IConcentricMateFeatureData)data;
                      // LockRotation is written only when the plan declares it, so an absent value
                      // leaves the data object's default in place.
                      if (feature.LockRotation.HasValue)
                          concentric.LockRotation = feature.LockRotation.Value;
                      return true; }
                    case "perpendicular": ((IPerpendicularMateFeatureData)data).EntitiesToMate = entities; return true;
                    case "parallel": ((IParallelMateFeatureData)data).EntitiesToMate = entities; return true;
                    case "distance": ((IDistanceMateFeatureData)data).EntitiesToMate = entities; return true;
                    case "angle":
                        // Referenced exactly like the SelectByID2 path - each
                        // entity carries its own part root, and a directed reference
                        // contributes its single-element array as the IDispatch pair.
                        ((IAngleMateFeatureData)data).EntitiesToMate = feature.Reference != null
                            ? TypedPair(entities[0], entities[1])
                            : (object)entities;
                        // When a reference is present, only the first two entities are passed, as
                        // a typed pair.
                        return true;
                    case "gear": ((IGearMateFeatureData)data).EntitiesToMate = entities; return true;
                    case "rack_pinion":
                    { var rd = (IRackPinionMateFeatureData)data;
                      // Entities are first set one object per index. If that throws, the same
                      // entities are retried as one-element arrays, and a failure of the retry
                      // reaches the outer catch and returns false.
                      try { rd.set_EntitiesToMate(0, entities[0]);
                            rd.set_EntitiesToMate(1, entities[1]); }
                      catch (Exception) { _log("rack-pinion single-object EntitiesToMate rejected; retrying with one-element arrays"); // P-007: logged
                            rd.set_EntitiesToMate(0, new object[] { entities[0] });
                            rd.set_EntitiesToMate(1, new object[] { entities[1] }); }
                      return true; }
                    case "lock": ((ILockMateFeatureData)data).EntitiesToMate = entities; return true;
                    case "symmetric":
                    { var sd = (ISymmetricMateFeatureData)data;
                      // The two mated entities go in as a pair, and the third entity becomes the
                      // symmetry plane.
                      sd.EntitiesToMate = TypedPair(entities[0], entities[1]);
                      sd.SymmetryPlane = entities[2]; return true; }
                    case "tangent": ((ITangentMateFeatureData)data).EntitiesToMate = entities; return true;
                    case "width":
                    { var wd = (IWidthMateFeatureData)data;
                      // A width mate needs four entities: 0 and 1 are the width faces and 2 and 3
                      // the tab faces, in the same order SelectionMarkOf marks them.
                      wd.ConstraintType = WidthConstraintTypeOf(feature);
                      wd.WidthSelection = WidthArray(entities[0], entities[1]);
                      wd.TabSelection = WidthArray(entities[2], entities[3]);
                      return true; }
                    default: return false;
                }
            }
            catch (Exception e)
            {
                _log("object-route EntitiesToMate rejected (" + e.Message + "); falling back to selection"); // P-007: logged
                return false;
            }
        }

        /// <summary>
        /// Builds the diagnostic text for how far an occurrence has moved from its planned
        /// transform. Elements 3, 7 and 11 give the translation difference as now minus planned.
        /// Example: planned x 10 and current x 10.25 print 0.25.
        /// </summary>
        private string DriftText(string occurrence, Dictionary<string, IComponent2> components,
            Dictionary<string, double[]> transforms)
        {
            // An occurrence missing from either dictionary gives "(unknown)", and an unreadable
            // current transform gives "(unreadable)".
            if (!components.TryGetValue(occurrence, out IComponent2 comp) || !transforms.TryGetValue(occurrence, out double[] planned))
                return "(unknown)";
            double[] now = ComponentTransform16(comp);
            if (now == null) return "(unreadable)";
            return "(" + (now[3] - planned[3]).ToString("0.####") + ", " + (now[7] - planned[7]).ToString("0.####")
                + ", " + (now[11] - planned[11]).ToString("0.####") + " mm, "
                + RotationErrorDeg(now, planned).ToString("0.###") + " deg)";
        }

        /// <summary>
        /// Builds a Face2 array when both entities are faces and a Feature array when both are
        /// features; a mixed pair falls back to an object array.
        /// </summary>
        private static object WidthArray(object first, object second)
        {
            if (first is Face2 firstFace && second is Face2 secondFace)
                return new[] { firstFace, secondFace };
            if (first is Feature firstFeature && second is Feature secondFeature)
                return new[] { firstFeature, secondFeature };
            return new[] { first, second };
        }

        // pick points of A followed by B; a width mate takes none.
        private double[] PickPointsOf(BuildPlan plan, Dictionary<string, IComponent2> components, AssemblyMateFeature feature)
        {
            // A width mate returns null, so every pick coordinate for it reads as 0 through
            // PickCoordinate.
            if (feature.Type == "width") return null;
            // If either side has no pick point, the whole result is null rather than half-filled.
            if (!PickPointOf(plan, components, feature.A, out double[] a)
                || !PickPointOf(plan, components, feature.B, out double[] b)) return null;
            // A's point fills offsets 0 to 2 and B's point fills offsets 3 to 5, which are the
            // pointOffset values that read them.
            return new[] { a[0], a[1], a[2], b[0], b[1], b[2] };
        }
    }
}
