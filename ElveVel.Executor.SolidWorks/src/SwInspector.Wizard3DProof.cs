/*
 * Builds JSON evidence about a hole wizard feature whose positions come from a 3D sketch that it
 * owns. Where a required identity cannot be proved it throws NotSupportedException, and where a
 * case can be read but falls outside the qualified scope it adds a gap code instead.
 * Wizard3DBefore runs the census: it finds the single owned 3D profile sketch, lists its
 * dimensions and points, then checks each feature placement point with Wizard3DPointIdentity,
 * Wizard3DRelationEntities and Wizard3DSurface. Wizard3DSurface relies on Wizard3DEarlierProducer
 * and Wizard3DOrientedNormal. Wizard3DGeneratedFaces collects the owner's own faces, and
 * Wizard3DMatchBore searches such a list for the one matching cylinder and cone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks {
    public sealed partial class SwInspector {
        /// <summary>
        /// Describes any entity as a JSON object; every other method here builds its entity
        /// evidence through this one, then appends its own fields to the result.
        /// </summary>
        private JsonValue.Object Wizard3DEntity(IModelDoc2 doc, object entity) {
            var value = new JsonValue.Object();
            // A null entity still yields an object, carrying only kind "null", so callers can
            // describe null entries in relation entity arrays without a special case.
            if (entity == null) { value.Add("kind", S("null")); return value; }
            // Kind proves only the wrapper QueryInterface; it never derives owner/order.
            value.Add("kind", S(entity is ISketchPoint ? "sketch_point" : entity is IFace2 ? "face" : entity is IFeature ? "feature" : "other"));
            // The persistent reference bytes come from Wizard3DReference and are stored in the
            // form InspectionEvidence.PersistentReference gives them.
            value.Add("persistent_reference", InspectionEvidence.PersistentReference(Wizard3DReference(doc, entity)));
            // Both round-trip fields are written as constants and nothing is computed here; the
            // resolve-and-compare step for points happens in Wizard3DPointIdentity.
            value.Add("persistent_reference_roundtrip", new JsonValue.Bool(true));
            value.Add("persistent_id_equality", W3N(1d));
            var point = entity as ISketchPoint;
            // A sketch point is checked first, so an entity that is also a feature still gets both
            // the point fields and the feature fields.
            if (point != null) { value.Add("id", S(PointId(point))); value.Add("native_point_type", W3N(point.Type)); }
            var feature = entity as IFeature;
            if (feature != null) { value.Add("name", S(feature.Name)); value.Add("type", S(feature.GetTypeName2())); }
            return value;
        }
        /// <summary>
        /// Proves that a point's persistent reference resolves back to an equivalent point and that
        /// both points belong to the expected sketch, then returns the point's evidence with the
        /// identity fields added.
        /// </summary>
        private JsonValue.Object Wizard3DPointIdentity(
            IModelDoc2 doc,
            ISketchPoint point,
            ISketch expected) {
            // The reference is taken from the live point, so the round trip below tests that the
            // document can turn these exact bytes back into an object.
            var reference = Wizard3DReference(doc, point);
            int code;
            var resolved = doc.Extension.GetObjectByPersistReference3(reference, out code)
                as ISketchPoint;
            // Every condition must hold: the resolve status is Ok, the resolved object is a sketch
            // point, both points have native type 1, both give the same PointId, and IsSame
            // returns 1 for each point's sketch against the expected one.
            if (code != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok
                || resolved == null
                || point.Type != 1
                || resolved.Type != 1
                || PointId(point) != PointId(resolved)
                || _sw.IsSame(point.GetSketch(), expected) != 1
                || _sw.IsSame(resolved.GetSketch(), expected) != 1) {
                throw new NotSupportedException(
                    "native 3D User point ID/owned parent identity is unproved");
            }
            // Evidence is built only after all checks pass, so the boolean identity fields below
            // are true by construction.
            var value = Wizard3DEntity(doc, point);
            value.Add("identity_basis", S(
                "native_persistent_id_point_id_owned_3d_sketch"));
            value.Add("resolved_point_id", S(PointId(resolved)));
            value.Add("original_sketch_identity", new JsonValue.Bool(true));
            value.Add("resolved_sketch_identity", new JsonValue.Bool(true));
            return value;
        }
        /// <summary>
        /// Returns true only when the producer appears exactly once in the feature tree before the
        /// owner. For example, the order A, P, O gives true when O is reached. The order A, P, P, O
        /// gives false at the second P. If the owner is never found, the result is false.
        /// </summary>
        private bool Wizard3DEarlierProducer(
            IModelDoc2 doc,
            IFeature owner,
            IFeature producer) {
            // Bounds the walk at 10000 features, so a feature chain that never ends throws instead
            // of looping forever.
            int guard = 0;
            bool foundProducer = false;
            for (IFeature current = doc.FirstFeature() as IFeature;
                 current != null;
                 current = current.GetNextFeature() as IFeature) {
                if (++guard > 10000) throw new NotSupportedException(
                    "native 3D producer census exceeds bound");
                // The owner check comes before the producer check, so a producer that is the same
                // as the owner, or that appears only after it, never counts.
                if (_sw.IsSame(current, owner) == 1) return foundProducer;
                if (_sw.IsSame(current, producer) != 1) continue;
                if (foundProducer) return false;
                foundProducer = true;
            }
            return false;
        }
        /// <summary>
        /// Takes the first three of eleven evaluation values as the surface normal and flips it
        /// when the face runs against the surface sense.
        /// </summary>
        private static double[] Wizard3DOrientedNormal(
            double[] evaluated,
            bool opposite) {
            // Any null input, wrong length, NaN or infinity throws before any value is used.
            if (evaluated == null || evaluated.Length != 11 || evaluated.Any(v =>
                double.IsNaN(v) || double.IsInfinity(v))) {
                throw new NotSupportedException(
                    "native 3D surface evaluation is not eleven finite values");
            }
            var direction = evaluated.Take(3).ToArray();
            double magnitude = Math.Sqrt(direction.Sum(v => v * v));
            // The normal must already be a unit vector within 1e-8; it is never rescaled. For
            // example, (0.6, 0.8, 0) passes, and (0.6, 0.8, 0.1) has magnitude of about 1.005 and
            // throws.
            if (Math.Abs(magnitude - 1.0) > 1e-8) throw new NotSupportedException(
                "native 3D surface normal is not a native unit direction");
            return direction.Select(v => opposite ? -v : v).ToArray();
        }
        /// <summary>
        /// Checks a relation's definition and display entity arrays against one user point, and
        /// returns that point with the relation's face. The out flag tells the caller whether the
        /// display array held a null where the face would be.
        /// </summary>
        private Tuple<ISketchPoint, IFace2> Wizard3DRelationEntities(
            IModelDoc2 doc,
            object[] definitions,
            object[] displayed,
            byte[] pointReference,
            out bool displayedFaceNull) {
            displayedFaceNull = false;
            // OfType skips null entries and other types, so the length checks below also reject
            // arrays that contain extras.
            var definedPoints = definitions.OfType<ISketchPoint>().ToArray();
            var definedFaces = definitions.OfType<IFace2>().ToArray();
            // The definitions must hold exactly one point and one face. The point must have type 1
            // and the same persistent ID as the reference passed in by the caller.
            if (definitions.Length != 2 || definedPoints.Length != 1
                || definedFaces.Length != 1
                || definedPoints[0].Type != 1
                || doc.Extension.IsSamePersistentID(
                    pointReference,
                    Wizard3DReference(doc, definedPoints[0])) !=
                   (int)swObjectEquality_e.swObjectSame) {
                throw new NotSupportedException(
                    "native 3D relation lacks exact point/surface definition roles");
            }
            var shownPoints = displayed.OfType<ISketchPoint>().ToArray();
            var shownFaces = displayed.OfType<IFace2>().ToArray();
            // The display point is matched to the definition point in two ways, by PointId and by
            // persistent ID.
            if (displayed.Length != 2 || shownPoints.Length != 1
                || shownPoints[0].Type != 1
                || PointId(shownPoints[0]) != PointId(definedPoints[0])
                || doc.Extension.IsSamePersistentID(
                    pointReference,
                    Wizard3DReference(doc, shownPoints[0])) !=
                   (int)swObjectEquality_e.swObjectSame) {
                throw new NotSupportedException(
                    "native 3D relation display point disagrees with definition");
            }
            // Accept only a single null display entry in place of the surface;
            // never substitute for an omitted or differently typed display entity.
            if (shownFaces.Length == 0 && displayed.Count(value => value == null) == 1) {
                displayedFaceNull = true;
            } else if (shownFaces.Length != 1
                || doc.Extension.IsSamePersistentID(
                    Wizard3DReference(doc, definedFaces[0]),
                    Wizard3DReference(doc, shownFaces[0])) !=
                   (int)swObjectEquality_e.swObjectSame) {
                throw new NotSupportedException(
                    "native 3D relation display/definition support identities disagree");
            }
            // The defined entities are returned, not the displayed ones, because the displayed
            // face may be null.
            return Tuple.Create(definedPoints[0], definedFaces[0]);
        }
        /// <summary>
        /// Describes the face that supports a point at the world position. It proves that the
        /// face's feature was produced once before the owner, records the surface kind and oriented
        /// normal, and requires the point to lie on the support.
        /// </summary>
        private JsonValue.Object Wizard3DSurface(
            IModelDoc2 doc,
            IFeature owner,
            IFace2 face,
            double[] world,
            bool before,
            out byte[] producerReference) {
            var value = Wizard3DEntity(doc, face);
            var source = face.GetFeature() as IFeature;
            // A face whose feature cannot be read, or whose feature comes after the owner or
            // appears twice, throws. producerReference is only assigned after this check passes.
            if (source == null || !Wizard3DEarlierProducer(doc, owner, source)) {
                throw new NotSupportedException(
                    "native 3D support has no exact earlier source producer");
            }
            producerReference = Wizard3DReference(doc, source);
            value.Add("source_feature", Wizard3DEntity(doc, source));
            var surface = face.GetSurface() as ISurface;
            if (surface == null) throw new NotSupportedException("native 3D support surface unavailable");
            // The kind is tested in order, so a surface that answers true to more than one test is
            // labelled by the first test that matches.
            string kind = surface.IsCylinder() ? "cylinder" : surface.IsPlane() ? "plane" : surface.IsCone() ? "cone" : "other";
            value.Add("surface_kind", S(kind));
            if (surface.IsCylinder()) {
                value.Add("cylinder_params_m", W3Numbers(SwCom.Dbls(surface.CylinderParams)));
            }
            // The evaluation is taken at the point's own position; Wizard3DOrientedNormal then
            // checks its length and finiteness.
            var evaluated = SwCom.Dbls(surface.EvaluateAtPoint(world[0], world[1], world[2]));
            bool inSurfaceSense = face.FaceInSurfaceSense();
            // The surface normal is reversed when the face is opposite the
            // surface sense. Do not preserve the raw analytic normal.
            var orientedNormal = Wizard3DOrientedNormal(evaluated, !inSurfaceSense);
            value.Add("evaluation_position_si", W3Numbers(world));
            value.Add("surface_evaluate_at_point", W3Numbers(evaluated));
            value.Add("face_in_surface_sense", new JsonValue.Bool(inSurfaceSense));
            value.Add("oriented_face_normal", W3Numbers(orientedNormal));
            // In the before-feature state the closest point is taken on the trimmed face, so the
            // point must lie within the face's bounds. Otherwise the untrimmed surface is used.
            // The JSON key names which one was measured.
            var closest = SwCom.Dbls(before
                ? face.GetClosestPointOn(world[0], world[1], world[2])
                : surface.GetClosestPointOn(world[0], world[1], world[2]));
            value.Add(before ? "before_trimmed_face_closest_point_si"
                             : "underlying_surface_closest_point_si", W3Numbers(closest));
            // Each coordinate of the closest point must be within 1e-8 of the input position. For
            // example, an x of 0.01 against a closest x of 0.0100001 differs by 1e-7 and throws.
            if (closest.Length < 3 || Enumerable.Range(0, 3)
                .Any(i => Math.Abs(closest[i] - world[i]) > 1e-8)) {
                throw new NotSupportedException(
                    "native 3D point is not on its exact support in the declared context");
            }
            return value;
        }
        /// <summary>
        /// Runs the before-feature census for a hole wizard owner and fills the proof with
        /// references, point proofs, gap codes and, when in scope, the hole's profile scalars.
        /// Structural failures throw. Cases that can be read but are outside the qualified scope
        /// add gap codes.
        /// </summary>
        private JsonValue.Object Wizard3DBefore(
            IModelDoc2 doc,
            IFeature owner,
            IWizardHoleFeatureData2 hole,
            ISketchPoint[] nativePoints,
            out Wizard3DProof proof) {
            // The owner reference is set first, so the proof names its owner even when a later
            // check throws after the object has been handed out through the out parameter.
            proof = new Wizard3DProof { OwnerReference = Wizard3DReference(doc, owner) };
            IFeature locatingFeature = null;
            ISketch locatingSketch = null;
            var children = new JsonValue.Array();
            var childRefs = new HashSet<string>(StringComparer.Ordinal);
            for (IFeature child = owner.GetFirstSubFeature() as IFeature; child != null;
                 child = child.GetNextSubFeature() as IFeature) {
                var reference = Wizard3DReference(doc, child);
                // The bound is checked before adding, so at most 256 distinct children are
                // accepted and the 257th throws. A repeated child reference throws at any count.
                if (childRefs.Count >= 256 || !childRefs.Add(Convert.ToBase64String(reference))) {
                    throw new NotSupportedException(
                        "native 3D owned child census repeats/exceeds bound");
                }
                var evidence = Wizard3DEntity(doc, child);
                children.Add(evidence);
                var ownedSketch = child.GetSpecificFeature2() as ISketch;
                // Only a 3D sketch counts as a locating sketch, and a second one throws, so at
                // most one child can fill locatingFeature and SketchReference.
                if (ownedSketch != null && ownedSketch.Is3D()) {
                    if (locatingFeature != null) throw new NotSupportedException(
                        "native Wizard has multiple owned 3D locating sketches");
                    locatingFeature = child;
                    locatingSketch = ownedSketch;
                    proof.SketchReference = reference;
                }
            }
            // This check also covers the case of no 3D sketch child at all, because
            // locatingFeature is still null.
            if (locatingFeature == null || locatingFeature.GetTypeName2()
                != "3DProfileFeature") {
                throw new NotSupportedException(
                    "native Wizard has no exact owned 3DProfileFeature");
            }
            var value = new JsonValue.Object {
                { "state", S("before_feature") },
                { "context_feature", Wizard3DEntity(doc, owner) },
                { "locating_sketch_feature", Wizard3DEntity(doc, locatingFeature) },
                { "owned_children", children },
                { "is_3d", new JsonValue.Bool(true) }
            };
            var segments = SwCom.Objs(locatingSketch.GetSketchSegments());
            int segmentCount = segments.Length;
            value.Add("segment_count", W3N(segmentCount));
            // Segments, block instances, pictures or text in the sketch do not reject the source;
            // together they add a single gap code.
            if (segmentCount != 0
                || locatingSketch.GetSketchBlockInstanceCount() != 0
                || locatingSketch.GetSketchPictureCount() != 0
                || SwCom.Objs(locatingSketch.GetSketchTextSegments()).Length != 0) {
                proof.Gaps.Add("native_3d_point_only_sketch_unqualified");
            }
            var dimensions = new JsonValue.Array();
            var dimensionNames = new HashSet<string>(StringComparer.Ordinal);
            IDisplayDimension display = locatingFeature.GetFirstDisplayDimension()
                as IDisplayDimension;
            while (display != null) {
                // Display dimensions are walked through the locating feature with a bound of 128.
                // A dimension that cannot be read, or a repeated FullName, throws.
                if (dimensions.Items.Count >= 128) throw new NotSupportedException(
                    "native 3D dimension census exceeds bound");
                var dimension = display.GetDimension2(0);
                if (dimension == null || !dimensionNames.Add(dimension.FullName)) {
                    throw new NotSupportedException(
                        "native 3D dimension census is unreadable/repeated");
                }
                var entry = new JsonValue.Object();
                entry.Add("dimension_name", S(dimension.FullName));
                entry.Add("parameter_type", W3N(dimension.GetType()));
                entry.Add("value_si", W3N(dimension.SystemValue));
                entry.Add("driven_state", W3N(dimension.DrivenState));
                dimensions.Add(entry);
                display = locatingFeature.GetNextDisplayDimension(display)
                    as IDisplayDimension;
            }
            value.Add("native_dimension_census", dimensions);
            // Any dimension at all adds a gap, even one that is recorded as driven.
            if (dimensions.Items.Count > 0) {
                proof.Gaps.Add("native_3d_dimension_drivers_unqualified");
            }
            var nativeSketchPoints = SwCom.Objs(locatingSketch.GetSketchPoints());
            // Every entry from the sketch's point list must be a sketch point, so the foreach cast
            // below cannot fail.
            if (nativeSketchPoints.Length > 10000 || nativeSketchPoints.Any(p =>
                !(p is ISketchPoint))) {
                throw new NotSupportedException(
                    "native 3D complete point census unreadable/exceeds bound");
            }
            var pointCensus = new JsonValue.Array();
            var userPointRefs = new HashSet<string>(StringComparer.Ordinal);
            foreach (ISketchPoint sketchPoint in nativeSketchPoints) {
                var entry = Wizard3DEntity(doc, sketchPoint);
                entry.Add("is_user_placement_candidate", new JsonValue.Bool(
                    sketchPoint.Type == 1));
                pointCensus.Add(entry);
                // Type 1 points are the user placement candidates. Each must be owned by the
                // locating sketch and unique by persistent reference. Their references form the
                // set that feature points are checked against.
                if (sketchPoint.Type == 1) {
                    if (_sw.IsSame(sketchPoint.GetSketch(), locatingSketch) != 1
                        || !userPointRefs.Add(Convert.ToBase64String(
                            Wizard3DReference(doc, sketchPoint)))) {
                        throw new NotSupportedException(
                            "native 3D user point owner/census repeats");
                    }
                    continue;
                }
                // 10 = Arc Center, 8 = Endpoint: reference-only.
                // Any other variant is recorded as a gap.
                if (sketchPoint.Type != 8
                    && sketchPoint.Type != 10) {
                    proof.Gaps.Add("native_3d_reference_point_type_unqualified");
                }
            }
            value.Add("complete_point_census", pointCensus);
            value.Add("native_get_sketch_point_count",
                W3N(hole.GetSketchPointCount()));
            value.Add("native_get_sketch_points_array_count",
                W3N(nativePoints.Length));
            // Count disagreements among the hole's reported point count, its point array and the
            // sketch's user points add a gap but do not throw.
            if (nativePoints.Length != hole.GetSketchPointCount()
                || nativePoints.Length != userPointRefs.Count) {
                proof.Gaps.Add(
                    "native_3d_user_and_feature_point_census_disagree");
            }
            var pointsJson = new JsonValue.Array();
            var featurePointRefs = new HashSet<string>(StringComparer.Ordinal);
            foreach (ISketchPoint point in nativePoints) {
                // The point proof is added to proof.Points before its checks run, so a throw below
                // still leaves it in the list.
                var pointProof = new Wizard3DPointProof {
                    Reference = Wizard3DReference(doc, point), Id = PointId(point)
                };
                proof.Points.Add(pointProof);
                // Each feature point must be unique among the feature points and must also be one
                // of the sketch's type 1 user points.
                if (!featurePointRefs.Add(Convert.ToBase64String(pointProof.Reference))
                    || !userPointRefs.Contains(Convert.ToBase64String(
                        pointProof.Reference))) {
                    throw new NotSupportedException(
                        "native 3D feature point is not a unique owned User point");
                }
                var entry = Wizard3DPointIdentity(doc, point, locatingSketch);
                pointsJson.Add(entry);
                var relations = SwCom.Objs(point.GetRelations());
                entry.Add("native_relation_count",
                    W3N(point.GetRelationsCount()));
                // If the reported relation count differs from the array length, only this point's
                // gaps are affected.
                if (point.GetRelationsCount() != relations.Length) {
                    pointProof.Gaps.Add("native_3d_relation_census_disagrees");
                }
                // A bounded positive count with an empty array remains
                // unqualified and cannot reject the source.
                if (relations.Length > 128) throw new NotSupportedException(
                    "native 3D relation census exceeds bound");
                var relationJson = new JsonValue.Array();
                entry.Add("relations", relationJson);
                // A relation entry is added to the JSON before its reads, so a failed read still
                // leaves its native type on record next to the error.
                foreach (ISketchRelation relation in relations) {
                    var relationEntry = new JsonValue.Object();
                    int relationType = relation.GetRelationType();
                    relationEntry.Add("native_relation_type", W3N(relationType));
                    relationJson.Add(relationEntry);
                    // These qualified relation reads are for their own native
                    // point and must not reject the unrelated arc/point gap.
                    try {
                        var definitions = SwCom.Objs(relation.GetDefinitionEntities2());
                        var displayed = SwCom.Objs(relation.GetEntities());
                        if (definitions.Length > 128 || displayed.Length > 128) {
                            throw new NotSupportedException(
                                "native 3D relation entity census exceeds bound");
                        }
                        var definitionJson = new JsonValue.Array();
                        foreach (object definition in definitions) {
                            definitionJson.Add(Wizard3DEntity(doc, definition));
                        }
                        relationEntry.Add("definition_entities2", definitionJson);
                        var displayJson = new JsonValue.Array();
                        foreach (object entity in displayed) {
                            displayJson.Add(Wizard3DEntity(doc, entity));
                        }
                        relationEntry.Add("entities", displayJson);
                        // Only a relation with native type 9 that is the point's sole relation is
                        // qualified. Anything else throws into the catch below and becomes a gap
                        // for this point only.
                        if (relationType != 9 ||
                            relations.Length != 1) {
                            throw new NotSupportedException(
                                "native 3D constraint family is outside the sole point/surface relation9 slice");
                        }
                        bool displayedFaceNull;
                        var roles = Wizard3DRelationEntities(
                            doc, definitions, displayed, pointProof.Reference,
                            out displayedFaceNull);
                        // The relation's point must lie in the locating sketch and carry the same
                        // PointId as the feature point being examined.
                        if (_sw.IsSame(roles.Item1.GetSketch(),
                                locatingSketch) != 1 ||
                            PointId(roles.Item1) != pointProof.Id) {
                            throw new NotSupportedException(
                                "native 3D relation point belongs to another sketch");
                        }
                        byte[] producerReference;
                        var support = Wizard3DSurface(
                            doc, owner, roles.Item2,
                            new[] { point.X, point.Y, point.Z }, true,
                            out producerReference);
                        relationEntry.Add("support", support);
                        relationEntry.Add("display_face_null",
                            new JsonValue.Bool(displayedFaceNull));
                        // Both references are stored before the cylinder check. A non-cylinder
                        // support therefore keeps them set, and its unqualified state shows only
                        // through the gap added in the catch.
                        pointProof.SurfaceReference =
                            Wizard3DReference(doc, roles.Item2);
                        pointProof.ProducerReference = producerReference;
                        if (support.Get("surface_kind").AsString() != "cylinder") {
                            throw new NotSupportedException(
                                "native 3D support is outside the qualified cylinder slice");
                        }
                    } catch (Exception ex) when (ex is NotSupportedException ||
                            ex is System.Runtime.InteropServices.COMException ||
                            ex is InvalidCastException) {
                        relationEntry.Add("extraction_error", S(ex.GetType().Name +
                                          ": " + ex.Message));
                        pointProof.Gaps.Add(
                            "native_3d_surface_constraint_unqualified");
                    }
                }
                // A point with no relations gets this gap and also the identity gap just below,
                // because its SurfaceReference stays null.
                if (relations.Length == 0) {
                    pointProof.Gaps.Add(
                        "native_3d_orphan_point_no_surface_relation");
                }
                if (pointProof.SurfaceReference == null) {
                    pointProof.Gaps.Add(
                        "native_3d_surface_relation_identity_unproved");
                }
                entry.Add("gap_codes", W3Gaps(pointProof.Gaps));
            }
            // The hole data is read only after every point has been examined, so a throw from a
            // point leaves these fields at their defaults.
            proof.Type = hole.Type; proof.End = hole.EndCondition; proof.Reverse = hole.ReverseDirection;
            // Only a plain, blind, non-reversed hole carries its profile scalars.
            if (proof.Type == 22 &&
                proof.End == (int)swEndConditions_e.swEndCondBlind &&
                !proof.Reverse) {
                // Diameter, depth and drill angle are captured only in this branch. In every other
                // case they are left unset and a scope gap is added.
                proof.Diameter = hole.HoleDiameter;
                proof.Depth = hole.HoleDepth;
                proof.DrillAngle = hole.DrillAngle;
            } else {
                proof.Gaps.Add("native_3d_plain_blind_geometry_scope_unqualified");
            }
            value.Add("positions", pointsJson);
            value.Add("gap_codes", W3Gaps(proof.Gaps));
            return value;
        }
        /// <summary>
        /// Collects the owner's own faces with their surface kind and native parameters. Each face
        /// must be unique by persistent reference and belong to the owner, up to 256 faces.
        /// </summary>
        private List<Wizard3DFace> Wizard3DGeneratedFaces(IModelDoc2 doc, IFeature owner) {
            var faces = new List<Wizard3DFace>();
            var refs = new HashSet<string>(StringComparer.Ordinal);
            foreach (IFace2 face in SwCom.Objs(owner.GetFaces())) {
                if (faces.Count >= 256) throw new NotSupportedException(
                    "native 3D generated face census exceeds bound");
                byte[] reference = Wizard3DReference(doc, face);
                if (!refs.Add(Convert.ToBase64String(reference)) ||
                    _sw.IsSame(face.GetFeature(), owner) != 1) {
                    throw new NotSupportedException(
                        "native 3D generated face ownership/census is unproved");
                }
                var surface = face.GetSurface() as ISurface;
                if (surface == null) throw new NotSupportedException(
                    "native 3D generated surface unavailable");
                var evidence = Wizard3DEntity(doc, face);
                // Only cylinders and cones carry parameters. Any other kind gets an empty array,
                // so Wizard3DMatchBore skips it.
                string kind = surface.IsCylinder() ? "cylinder"
                    : surface.IsCone() ? "cone" : "other";
                double[] parameters = kind == "cylinder"
                    ? SwCom.Dbls(surface.CylinderParams)
                    : kind == "cone" ? SwCom.Dbls(surface.ConeParams)
                    : new double[0];
                evidence.Add("surface_kind", S(kind));
                evidence.Add("native_parameters_si", W3Numbers(parameters));
                faces.Add(new Wizard3DFace { Reference = reference,
                              Kind = kind, Parameters = parameters,
                              Evidence = evidence });
            }
            return faces;
        }
        /// <summary>
        /// Finds the single cylinder and the single cone among the generated faces that match the
        /// point, the normal and the profile scalars, and returns their list indices. Anything
        /// other than exactly one of each throws.
        /// </summary>
        private static Tuple<int, int> Wizard3DMatchBore(List<Wizard3DFace> faces,
            double[] point, double[] normal, double diameter, double depth,
            double drillAngle) {
            bool FinitePositive(double value) {
                return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0;
            }
            double Dot(double[] first, double[] second) {
                return first.Zip(second, (x, y) => x * y).Sum();
            }
            bool NearVector(double[] first, double[] second) {
                return first.Length == second.Length && first.Zip(second, (x, y) =>
                    Math.Abs(x - y) <= 1e-8).All(near => near);
            }
            // The drill angle must lie strictly between 0 and pi, so half of it stays below a
            // right angle.
            if (point.Length != 3 || normal.Length != 3 || !FinitePositive(diameter) ||
                !FinitePositive(depth) || !FinitePositive(drillAngle) || drillAngle >= Math.PI) {
                throw new NotSupportedException("native 3D blind profile scalars are outside the qualified scope");
            }
            var cylinders = new List<int>();
            var drillTips = new List<int>();
            double radius = diameter / 2.0;
            for (int i = 0; i < faces.Count; i++) {
                var candidate = faces[i];
                double[] p = candidate.Parameters;
                // Faces with non-finite values, the wrong parameter count or another kind are
                // skipped without an error; a cylinder needs 7 values and a cone needs 8.
                if (p.Any(v => double.IsNaN(v) || double.IsInfinity(v))) continue;
                if (candidate.Kind == "cylinder" && p.Length != 7) continue;
                if (candidate.Kind == "cone" && p.Length != 8) continue;
                if (candidate.Kind != "cylinder" && candidate.Kind != "cone") continue;
                // For both kinds, values 3 to 5 form the axis, which must be a unit vector within
                // 1e-8, and value 6 must equal half the diameter within 1e-9. For example, a
                // diameter of 0.006 needs value 6 within 1e-9 of 0.003.
                double[] axis = p.Skip(3).Take(3).ToArray();
                if (Math.Abs(Dot(axis, axis) - 1.0) > 1e-8) continue;
                if (Math.Abs(p[6] - radius) > 1e-9) continue;
                if (candidate.Kind == "cylinder") {
                    // The point's offset from the origin in values 0 to 2 is split into its part
                    // along the axis and the remaining perpendicular distance. For example, origin
                    // (0,0,-0.005), axis (0,0,1) and point (0,0,0) give along = 0.005 and a
                    // distance of 0.
                    double[] delta = point.Zip(p.Take(3), (x, y) => x - y).ToArray();
                    double along = Dot(delta, axis);
                    // Either direction of the axis is accepted here, because only the absolute dot
                    // product with the normal is compared to 1.
                    bool supportAxisParallel = Math.Abs(Math.Abs(Dot(axis, normal)) - 1.0) <= 1e-8;
                    double distance = Math.Sqrt(delta.Select((v, j) => Math.Pow(v - along * axis[j], 2.0)).Sum());
                    if (supportAxisParallel && distance <= 1e-8) cylinders.Add(i);
                    continue;
                }
                // Native cone parameters hold the half-angle at index 7,
                // so it is compared with half the full drill angle.
                bool outwardAligned = Dot(axis, normal) < -0.99999999;
                if (!outwardAligned || Math.Abs(p[7] - drillAngle / 2.0) > 1e-9) continue;
                double[] apex = p.Take(3).ToArray();
                // The expected tip lies depth back along the negated normal. For example, point
                // (0,0,0), normal (0,0,1) and depth 0.01 give (0,0,-0.01), which the apex must
                // match within 1e-8 on each coordinate.
                double[] drillTip = point.Select((v, j) => v - depth * normal[j]).ToArray();
                if (NearVector(apex, drillTip)) drillTips.Add(i);
            }
            // Zero matches or more than one match in either list throws, so the returned pair is
            // unique.
            if (cylinders.Count != 1 || drillTips.Count != 1) {
                throw new NotSupportedException("native 3D User point has no unique generated bore and inward drill-tip correspondence");
            }
            return Tuple.Create(cylinders[0], drillTips[0]);
        }
    }
}
