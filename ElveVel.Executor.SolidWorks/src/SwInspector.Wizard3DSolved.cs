/*
 * Produces JSON evidence about SolidWorks documents along two paths: verifying Hole Wizard holes
 * located by a 3D sketch, and dumping an open document's general state. For holes,
 * CaptureNativeOwnedHole3DState holds the wizard definition's selections only while Wizard3DBefore
 * records the before state. It then releases them and calls Wizard3DSolved, which re-resolves
 * owner, sketch, points and support faces by persistent reference and matches each User point to
 * one generated bore cylinder and drill cone. Broken identity checks throw NotSupportedException,
 * while per-point qualification failures become gap codes. Inspect opens a file read-only,
 * delegates to InspectState and closes it; InspectState rebuilds and collects features, equations,
 * body metrics, sorted custom properties and the provenance stamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace ElveVel.Executor.SolidWorks {
    public sealed partial class SwInspector {
        /// <summary>
        /// Rebuilds the post-release evidence from the proof captured before release. Each stored
        /// persistent reference is resolved again and re-encoded, and the stored bytes must equal
        /// the re-encoded ones. Document-level gap codes go into gaps and per-point ones into each
        /// point's own list; a point is qualified only when both are empty and a generated bore was
        /// matched.
        /// </summary>
        JsonValue.Object Wizard3DSolved(IModelDoc2 doc, Wizard3DProof state) {
            // Without a before-state proof there is nothing to compare against, so the whole
            // solved pass is refused.
            if (state == null) {
                throw new NotSupportedException("native 3D positions lack before-feature ownership evidence");
            }
            int err;
            object ownerObj = doc.Extension.GetObjectByPersistReference3(state.OwnerReference, out err);
            IFeature owner = ownerObj as IFeature;
            int sketchErr;
            object sketchObj = doc.Extension.GetObjectByPersistReference3(state.SketchReference, out sketchErr);
            IFeature sketchFeature = sketchObj as IFeature;
            ISketch sketch;
            // Any single failure aborts the pass: a resolve error, a non-feature result, a
            // reference that no longer round-trips, a sketch that is not 3D, or a sketch that is
            // no longer the owner's location sketch. jac is definitely assigned only when the
            // whole condition is false, which is why sketch is set in the else branch.
            if (err != 0 || sketchErr != 0 || owner == null || sketchFeature == null ||
                !state.OwnerReference.SequenceEqual(Wizard3DReference(doc, owner)) ||
                !state.SketchReference.SequenceEqual(Wizard3DReference(doc, sketchFeature)) ||
                !(sketchFeature.GetSpecificFeature2() is ISketch jac) || !jac.Is3D() ||
                _sw.IsSame(WizardLocationSketchFeature(owner, jac), sketchFeature) != 1) {
                throw new NotSupportedException("native 3D solved owner/sketch identity changed");
            } else {
                sketch = jac;
            }
            JsonValue.Object root = new JsonValue.Object();
            root.Add("state", S("after_selection_release"));
            root.Add("context_feature", Wizard3DEntity(doc, owner));
            root.Add("locating_sketch_feature", Wizard3DEntity(doc, sketchFeature));
            // The transform is always reported as read; coordinates are additionally reported as
            // world coordinates only when it is the identity.
            double[] transform = SwCom.Dbls(sketch.ModelToSketchTransform.ArrayData);
            root.Add(
                "model_to_sketch_transform_si",
                W3Numbers(transform));
            // Each of the 16 entries must lie within 1e-12 of the identity pattern; a transform of
            // any other length counts as non-identity and adds a document gap.
            double[] identityTransform = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
            bool identity = transform.Length == 16 && transform.Zip(identityTransform, (a, b) => Math.Abs(a - b) < 1e-12).All(value => value);
            // A new list, so codes added here do not alter the proof's own gap list.
            List<string> gaps = new List<string>(state.Gaps);
            if (!identity) {
                gaps.Add("native_3d_nonidentity_coordinate_frame_unqualified");
            }
            // The 10000 bound and the type check reject a census that cannot be read completely
            // before any point is compared.
            object[] pointObjects = SwCom.Objs(sketch.GetSketchPoints());
            if (pointObjects.Length > 10000 || pointObjects.Any(o => !(o is ISketchPoint))) {
                throw new NotSupportedException("native solved 3D point census unreadable");
            }
            // Only points whose Type is 1 are compared with the proof; other sketch points are
            // ignored. Their persistent references are Base64 encoded so they compare as strings.
            ISketchPoint[] userPoints = pointObjects.Cast<ISketchPoint>().Where(p => p.Type == 1).ToArray();
            string[] currentIds = userPoints.Select(
                p => Convert.ToBase64String(Wizard3DReference(doc, p))).ToArray();
            // Duplicates are rejected separately because a HashSet would hide them; with those
            // excluded, set equality means the current User points and the proof's points are the
            // same references, none added or removed.
            if (
                currentIds.Distinct().Count() != currentIds.Length ||
                !new HashSet<string>(currentIds).SetEquals(state.Points.Select(
                    p => Convert.ToBase64String(p.Reference)))) {
                throw new NotSupportedException("native 3D solved complete User point identities changed");
            }
            root.Add("complete_user_point_count", W3N(userPoints.Length));
            // faces stays null unless Wizard3DGeneratedFaces returns; a null list later blocks
            // every bore match and skips the face census.
            List<Wizard3DFace> faces = null;
            ReadField(root, "generated_faces", () => {
                faces = Wizard3DGeneratedFaces(doc, owner);
                JsonValue.Array outputFaces = new JsonValue.Array();
                foreach (Wizard3DFace face in faces) {
                    outputFaces.Add(face.Evidence);
                }
                return outputFaces;
            });
            // cylinders and cones collect the face indices already claimed, so two points cannot
            // share one bore.
            JsonValue.Array positions = new JsonValue.Array();
            HashSet<int> cylinders = new HashSet<int>();
            HashSet<int> cones = new HashSet<int>();
            int qualified = 0;
            foreach (Wizard3DPointProof p in state.Points) {
                int pointErr;
                object pointObj = doc.Extension.GetObjectByPersistReference3(p.Reference, out pointErr);
                ISketchPoint point = pointObj as ISketchPoint;
                // A point whose reference no longer resolves or whose ID differs is not recorded
                // as a gap; it aborts the whole pass.
                if (pointErr != 0 || point == null || PointId(point) != p.Id) {
                    throw new NotSupportedException("native 3D finalized point ID changed after selection release");
                }
                // The item joins positions before it is filled, so fields added later, including a
                // qualification_error, still reach the output.
                JsonValue.Object item = Wizard3DPointIdentity(doc, point, sketch);
                positions.Add(item);
                List<string> pointGaps = new List<string>(p.Gaps);
                double[] coordinates = { point.X, point.Y, point.Z };
                item.Add("coordinates_si", W3Numbers(coordinates));
                if (identity) {
                    item.Add("world_coordinates_si", W3Numbers(coordinates));
                }
                // Points with a support surface reference go through full bore qualification; a
                // NotSupportedException, COMException or InvalidCastException inside is caught for
                // that point alone.
                if (p.SurfaceReference != null) {
                    try {
                        object[] relations = SwCom.Objs(point.GetRelations());
                        JsonValue.Array relationEvidence = new JsonValue.Array();
                        // Added before the relations are read, so the evidence gathered up to a
                        // failing check stays in the item.
                        item.Add("relations_after_release", relationEvidence);
                        foreach (ISketchRelation relation in relations) {
                            JsonValue.Object relationObject = new JsonValue.Object();
                            relationObject.Add(
                                "native_relation_type",
                                W3N(relation.GetRelationType()));
                            object[] definitions = SwCom.Objs(relation.GetDefinitionEntities2());
                            object[] entities = SwCom.Objs(relation.GetEntities());
                            // Each of the relation, definition and entity lists is capped at 128
                            // entries.
                            if (definitions.Length > 128 || entities.Length > 128 || relations.Length > 128) {
                                throw new NotSupportedException("native 3D solved relation census exceeds bound");
                            }
                            JsonValue.Array definitionEvidence = new JsonValue.Array();
                            foreach (object definition in definitions) {
                                definitionEvidence.Add(Wizard3DEntity(doc, definition));
                            }
                            relationObject.Add("definition_entities2", definitionEvidence);
                            JsonValue.Array entityEvidence = new JsonValue.Array();
                            foreach (object entity in entities) {
                                entityEvidence.Add(Wizard3DEntity(doc, entity));
                            }
                            relationObject.Add("entities", entityEvidence);
                            relationEvidence.Add(relationObject);
                            // Checked after the relation's evidence is recorded, so a rejected
                            // relation is still visible. Exactly one relation, of native type 9,
                            // is accepted.
                            if (relations.Length != 1 || relation.GetRelationType() != 9) {
                                throw new NotSupportedException("native 3D solved relation family changed");
                            }
                            (ISketchPoint relationPoint, IFace2 supportFace) = Wizard3DRelationEntities(
                                doc,
                                definitions,
                                entities,
                                p.Reference,
                                out bool displayFaceNull);
                            relationObject.Add("display_face_null", new JsonValue.Bool(displayFaceNull));
                            // The relation must tie this same point, in this same sketch, to the
                            // face the proof recorded as its support.
                            if (
                                PointId(relationPoint) != p.Id ||
                                _sw.IsSame(relationPoint.GetSketch(), sketch) != 1 ||
                                doc.Extension.IsSamePersistentID(
                                    p.SurfaceReference,
                                    Wizard3DReference(doc, supportFace)) != 1
                            ) {
                                throw new NotSupportedException(
                                    "native 3D solved relation point/support identity changed");
                            }
                        }
                        // Repeats the single-relation rule outside the loop, which also catches a
                        // point with no relations, where the loop body never runs;
                        // GetRelationsCount must agree with the array.
                        if (relations.Length != 1 || point.GetRelationsCount() != 1) {
                            throw new NotSupportedException("native 3D solved relation census changed");
                        }
                        // The support face is resolved independently of the relation and must
                        // round-trip to the stored bytes.
                        int supportErr;
                        object supportObj = doc.Extension.GetObjectByPersistReference3(
                            p.SurfaceReference, out supportErr);
                        IFace2 support = supportObj as IFace2;
                        if (
                            supportErr != 0 || support == null ||
                            !p.SurfaceReference.SequenceEqual(
                                Wizard3DReference(doc, support))
                        ) {
                            throw new NotSupportedException(
                                "native 3D exact source support did not resolve after release");
                        }
                        // Besides the surface evidence, Wizard3DSurface returns a producer
                        // reference through producer, which must match the proof's producer.
                        JsonValue.Object surface = Wizard3DSurface(
                            doc, owner, support, coordinates, false, out byte[] producer);
                        item.Add("support", surface);
                        if (doc.Extension.IsSamePersistentID(p.ProducerReference, producer) != 1) {
                            throw new NotSupportedException(
                                "native 3D support source producer identity changed");
                        }
                        // Checked after the point's evidence is recorded, so any document gap,
                        // point gap or missing face list becomes a qualification_error instead of
                        // a bore match. Document gaps here are the proof's gaps plus the transform
                        // gap, because the census gap is added only after the loop.
                        if (gaps.Count > 0 || pointGaps.Count > 0 || faces == null) {
                            throw new NotSupportedException(
                                "native 3D position or geometry context is unqualified");
                        }
                        // The normal is read back from the surface evidence; any other JSON type
                        // there raises InvalidCastException, which the catch records.
                        double[] normal = ((JsonValue.Array)surface.Get("oriented_face_normal")).Items.Cast<JsonValue.Number>()
                            .Select(n => n.Value).ToArray();
                        (int cylinder, int cone) = Wizard3DMatchBore(
                            faces,
                            coordinates,
                            normal,
                            state.Diameter,
                            state.Depth,
                            state.DrillAngle);
                        // HashSet.Add returns false for an index already taken; for example, if
                        // two points both match cylinder 2, the second point fails here.
                        if (!cylinders.Add(cylinder) || !cones.Add(cone)) {
                            throw new NotSupportedException(
                                "native 3D generated bore correspondence is shared by multiple User points");
                        }
                        JsonValue.Object bore = new JsonValue.Object();
                        bore.Add(
                            "bore_cylinder_reference",
                            InspectionEvidence.PersistentReference(faces[cylinder].Reference));
                        bore.Add(
                            "drill_cone_reference",
                            InspectionEvidence.PersistentReference(faces[cone].Reference));
                        bore.Add(
                            "basis",
                            S("native_owned_generated_faces_plain_blind_profile_and_surface_normal"));
                        item.Add("generated_bore", bore);
                        // Counts points whose bore was matched and recorded.
                        qualified++;
                    } catch (Exception error) when (
                        error is NotSupportedException ||
                        error is System.Runtime.InteropServices.COMException ||
                        error is InvalidCastException) {
                        // The error type and message are recorded and the point gains a gap code,
                        // so its qualified flag is false.
                        item.Add("qualification_error", S(error.GetType().Name + ": " + error.Message));
                        pointGaps.Add("native_3d_generated_bore_correspondence_unproved");
                    }
                }
                // Points without a support reference only get a list of relation types; they never
                // get a generated_bore and so are never qualified.
                if (p.SurfaceReference == null) {
                    ReadField(item, "relations_after_release", () => {
                        JsonValue.Array relations = new JsonValue.Array();
                        foreach (ISketchRelation relation in SwCom.Objs(point.GetRelations())) {
                            // The bound is checked before adding, so at most 128 relations are
                            // listed.
                            if (relations.Items.Count >= 128) {
                                throw new NotSupportedException("native orphan relation census exceeds bound");
                            }
                            JsonValue.Object relationObject = new JsonValue.Object();
                            relationObject.Add(
                                "native_relation_type",
                                W3N(relation.GetRelationType()));
                            relations.Add(relationObject);
                        }
                        return relations;
                    });
                }
                item.Add("gap_codes", W3Gaps(pointGaps));
                // A point is qualified only with no point gaps, no document gaps and a recorded
                // generated_bore.
                item.Add("qualified", new JsonValue.Bool(pointGaps.Count == 0 && gaps.Count == 0 &&
                    item.TryGet("generated_bore", out _)));
            }
            // Every generated cylinder and cone must be claimed by some point; for example, three
            // cylinder faces with only two claimed indices add the census gap. It is added after
            // the items are written, so it affects only the document-level flags.
            if (faces != null &&
                (faces.Count(f => f.Kind == "cylinder") != cylinders.Count ||
                 faces.Count(f => f.Kind == "cone") != cones.Count)) {
                gaps.Add("native_3d_generated_face_census_not_fully_corresponded");
            }
            root.Add("positions", positions);
            root.Add("qualified_generated_bore_correspondence_count", W3N(qualified));
            // True only when every proof point was matched and no document gap exists, including
            // the census gap just added.
            root.Add("all_user_points_qualified", new JsonValue.Bool(
                qualified == state.Points.Count && gaps.Count == 0));
            root.Add("gap_codes", W3Gaps(gaps));
            return root;
        }
        /// <summary>
        /// Captures before evidence while the wizard's selections are held, then the solved
        /// evidence and native properties after release. The optional authenticateBefore callback
        /// sees the before evidence while selections are still accessed; if it throws, the finally
        /// still releases them and nothing after it runs.
        /// </summary>
        internal JsonValue.Object CaptureNativeOwnedHole3DState(
            IModelDoc2 doc,
            IFeature owner,
            Action<JsonValue.Object> authenticateBefore = null) {
            IWizardHoleFeatureData2 before = owner.GetDefinition() as IWizardHoleFeatureData2;
            if (before == null) {
                throw new NotSupportedException("native3D Wizard definition unavailable");
            }
            // Tracks whether AccessSelections succeeded, so ReleaseSelectionAccess is called only
            // for an access that was granted.
            bool selectionsAccessed = false;
            Wizard3DProof state = null;
            JsonValue.Object beforeEvidence;
            try {
                selectionsAccessed = before.AccessSelections(doc, null);
                if (!selectionsAccessed) {
                    throw new NotSupportedException("native3D verification selections unavailable");
                }
                beforeEvidence = Wizard3DBefore(
                    doc,
                    owner,
                    before,
                    Array.ConvertAll(SwCom.Objs(before.GetSketchPoints()), item => (ISketchPoint)item),
                    out state);
                authenticateBefore?.Invoke(beforeEvidence);
            } finally {
                if (selectionsAccessed) {
                    before.ReleaseSelectionAccess();
                }
                // The before definition is released in every case, before the solved pass reads
                // the document again.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(before);
            }
            JsonValue.Object result = new JsonValue.Object();
            result.Add("schema", S("solidworks_wizard_owned_3d_positions.v1"));
            result.Add("before", beforeEvidence);
            // Runs only after selection access is released, which is the state Wizard3DSolved
            // records.
            result.Add("solved", Wizard3DSolved(doc, state));
            // A fresh definition is read for the final properties and is released even if reading
            // them throws.
            IWizardHoleFeatureData2 after = owner.GetDefinition() as IWizardHoleFeatureData2;
            try {
                if (after == null) {
                    throw new NotSupportedException("native3D final SDK flags unavailable");
                }
                result.Add(
                    "native_properties",
                    WizardHoleNativeProperties(after));
            } finally {
                if (after != null) {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(after);
                }
            }
            return result;
        }
        public SwInspector(ISldWorks sw, Action<string> log) { _sw = sw; _log = log; }
        /// <summary>Open a file read-only and dump its configuration/feature/equation/mass/
        /// property state, then close it again.</summary>
        public JsonValue.Object Inspect(string path, string configuration = null) {
            int err = 0, warn = 0;
            object docObj = SwCom.Call(() => _sw.OpenDoc6(path, 1, 3, configuration ?? "", ref err, ref warn), "OpenDoc6(inspect, read-only)", _log);
            var doc = docObj as ModelDoc2;
            if (doc == null) throw new SwExportFailure("precondition", "could not open " + path + " for inspection (errors " + err + ")");
            // Both precondition checks run before the try, so a document that was already open is
            // not closed by the finally. Warning bit 128 is the case the message describes, where
            // the dump would come from memory instead of the file.
            if ((warn & 128) != 0) throw new SwExportFailure("precondition", "inspect.target is already open; the dump would read memory, not the file");
            try {
                // A requested configuration that did not become active refuses the inspection
                // rather than dumping another configuration; the finally still closes the
                // document.
                if (!string.IsNullOrEmpty(configuration) &&
                    ((Configuration)((ConfigurationManager)doc.ConfigurationManager).ActiveConfiguration).Name != configuration) {
                    throw new SwExportFailure("precondition", "the requested inspection configuration could not be opened: " + configuration);
                }
                return InspectOpen(doc);
            }
            finally {
                // If GetTitle throws, the title stays null and no close is attempted.
                string t = null;
                try { t = doc.GetTitle(); } catch {}
                if (t != null) SwCom.Call(() => { _sw.CloseDoc(t); }, "CloseDoc(inspect)", _log);
            }
        }
        /// <summary>Dump an already-open document. Forces a rebuild first (never trust a
        /// stale model), then reads body metrics, the named-feature census, equations,
        /// custom properties and the provenance stamp.</summary>
        public JsonValue.Object InspectOpen(IModelDoc2 doc) {
            return InspectState(doc, null);
        }
        /// <summary>
        /// Like InspectOpen, but reports only the given feature and skips ForceRebuild3 when the
        /// caller has already verified the rebuild.
        /// </summary>
        JsonValue.Object InspectNativeProbeState(IModelDoc2 doc, Feature nativeFeature, bool rebuildAlreadyVerified = false) {
            return InspectState(doc, nativeFeature, rebuildAlreadyVerified);
        }
        /// <summary>
        /// Builds the dump in a fixed order: identity, rebuild result, features, equations, body
        /// metrics, solid bodies, custom properties, stamp. Equation rows and property names are
        /// sorted ordinally, so their order does not depend on the order the document returns them.
        /// </summary>
        JsonValue.Object InspectState(IModelDoc2 doc, Feature nativeFeature, bool rebuildAlreadyVerified = false) {
            var root = new JsonValue.Object();
            root.Add("schema", new JsonValue.String("solidworks_document_inspect.v1"));
            root.Add("title", new JsonValue.String(doc.GetTitle()));
            root.Add("configuration", new JsonValue.String(
                ((Configuration)((ConfigurationManager)doc.ConfigurationManager).ActiveConfiguration).Name));
            // When rebuildAlreadyVerified is true, ForceRebuild3 is not called and force_rebuild
            // is reported as true.
            bool rebuilt = rebuildAlreadyVerified || SwCom.Call(() => doc.ForceRebuild3(false), "ForceRebuild3(inspect)", _log);
            root.Add("force_rebuild", new JsonValue.Bool(rebuilt));
            root.Add("whats_wrong_count", new JsonValue.Number(((ModelDocExtension)doc.Extension).GetWhatsWrongCount(), true, false));
            // A null nativeFeature dumps the full feature census; otherwise one row is built for
            // that feature, with its name written as both name and native_name.
            if (nativeFeature == null) {
                root.Add("features", InspectFeatures(doc));
            } else {
                JsonValue.Array nativeFeatures = new JsonValue.Array();
                JsonValue.Object row = new JsonValue.Object();
                row.Add("name", S(nativeFeature.Name));
                row.Add("native_name", S(nativeFeature.Name));
                row.Add("type", S(nativeFeature.GetTypeName2()));
                row.Add(
                    "persistent_reference",
                    InspectionEvidence.PersistentReference(
                        ((ModelDocExtension)doc.Extension).GetPersistReference3(nativeFeature)));
                ReadField(row, "error_code", () => {
                    bool hasWarning; return N(nativeFeature.GetErrorCode2(out hasWarning));
                });
                ReadField(row, "suppressed", () => new JsonValue.Bool(nativeFeature.IsSuppressed()));
                ReadField(row, "definition", () => FeatureDefinition(doc, nativeFeature));
                nativeFeatures.Add(row);
                root.Add("features", nativeFeatures);
            }
            var eq = doc.GetEquationMgr();
            ReadField(root, "disabled_equation_count", () => N(eq.GetDisabledEquationCount()));
            ReadField(root, "angular_equation_units", () => N(eq.AngularEquationUnits));
            var eqs = new JsonValue.Array();
            // Each equation is packed as tab-separated text, value, kind and disabled flag so rows
            // can be sorted as strings and split back. The value is rounded by Json.R6 and written
            // in the invariant culture so it parses back the same way.
            var rows = new List<string>();
            bool[] disabled = SwEquationStates.ReadDisabled(eq);
            for (int i = 0; i < eq.GetCount(); i++) {
                rows.Add(eq.get_Equation(i) + "\t" + Json.R6(eq.get_Value(i)).ToString(CultureInfo.InvariantCulture) + "\t" +
                         (eq.get_GlobalVariable(i) ? "global" : "dim") + "\t" + disabled[i]);
            }
            // Ordinal sorting orders rows by equation text first, since that field leads each row.
            rows.Sort(StringComparer.Ordinal);
            foreach (var row in rows) {
                string[] f = row.Split('\t');
                var o = new JsonValue.Object();
                o.Add("text", new JsonValue.String(f[0]));
                o.Add("value", new JsonValue.Number(double.Parse(f[1], CultureInfo.InvariantCulture)));
                o.Add("kind", new JsonValue.String(f[2]));
                o.Add("disabled", new JsonValue.Bool(bool.Parse(f[3])));
                eqs.Add(o);
            }
            root.Add("equations", eqs);
            var measured = new SwMeasure(_sw, _log).Measure(doc);
            var bodies = new JsonValue.Object();
            bodies.Add("solid_count", new JsonValue.Number(measured.SolidCount, true, false));
            bodies.Add("surface_body_count", new JsonValue.Number(measured.SurfaceBodyCount, true, false));
            bodies.Add("volume_mm3", new JsonValue.Number(Json.R6(measured.VolumeMm3)));
            bodies.Add("surface_area_mm2", new JsonValue.Number(Json.R6(measured.SurfaceAreaMm2)));
            bodies.Add("bbox_min", Vec3Json(measured.BboxMin));
            bodies.Add("bbox_max", Vec3Json(measured.BboxMax));
            bodies.Add("centroid", Vec3Json(measured.Centroid));
            root.Add("bodies", bodies);
            ReadField(root, "solid_bodies", () => SolidBodyRows(doc, root));
            var cpm = ((ModelDocExtension)doc.Extension).get_CustomPropertyManager("");
            var props = new JsonValue.Array();
            // A null name list becomes empty; names are sorted ordinally for a stable order.
            var names = new List<string>((string[])cpm.GetNames() ?? new string[0]);
            names.Sort(StringComparer.Ordinal);
            foreach (var n in names) {
                // The provenance property is left out of the list; the stamp is reported
                // separately at the end.
                if (n == "elvevel_provenance") continue;
                string value = null, resolved = null;
                bool wasResolved = false, linked = false;
                // Only the raw value is reported, not the resolved one; a null value becomes an
                // empty string.
                cpm.Get6(n, false, out value, out resolved, out wasResolved, out linked);
                var o = new JsonValue.Object();
                o.Add("name", new JsonValue.String(n));
                o.Add("value", new JsonValue.String(value ?? ""));
                props.Add(o);
            }
            root.Add("custom_properties", props);
            string stamp = SwExporter.ReadStampOf(doc);
            // A missing stamp becomes JSON null; otherwise the text is parsed by ParseJsonSafe.
            root.Add("stamp", stamp == null ? (JsonValue)new JsonValue.Null() : ParseJsonSafe(stamp));
            return root;
        }
    }
}
