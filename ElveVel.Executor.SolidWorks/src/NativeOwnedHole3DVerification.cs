/*
 * Checks that a hole-wizard feature's 3D placement points, as captured by the inspector into a
 * JSON evidence tree, agree with the build plan and with persistent references in the open
 * document. CaptureTargets runs when the feature is first built. From the inspector's before-state
 * it derives one StampNative3DTarget per planned point, verifies flags and evidence against those
 * targets, and returns them for stamping. Verify runs later on the saved document: it reads the
 * stamp, resolves the owning HoleWzd feature, recaptures its state and repeats VerifyFlags and
 * VerifyEvidence against the stamped targets. Every check ends in Fail, which throws, so the first
 * disagreement aborts the whole verification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Object = ElveVel.Executor.Core.JsonValue.Object;
using Array = ElveVel.Executor.Core.JsonValue.Array;

namespace ElveVel.Executor.SolidWorks
{
    // Owned-3D hole-wizard verification: every authored 3D location must sit on
    // its planned support face (a single point-on-surface relation), its native
    // identities must match the stamped references, and each point must own
    // exactly one generated bore (cylinder and drill cone).
    static class NativeOwnedHole3DVerification
    {
        /// <summary>
        /// Always throws, so no caller continues past a failed check. Every message carries the
        /// verify_failed code and the same prefix, and reason names the first check that failed.
        /// </summary>
        static void Fail(string reason)
        {
            throw new SwExportFailure("verify_failed", "native3D owned locations: " + reason);
        }

        /// <summary>
        /// Returns the child object under key. A missing key or a non-object value fails. The cast
        /// below is reached only when the type test passed, because Fail throws.
        /// </summary>
        static Object Object(Object row, string key)
        {
            JsonValue value;
            if (!row.TryGet(key, out value) || !(value is Object)) Fail("missing object " + key);
            return (Object)value;
        }

        /// <summary>
        /// Reads an array of objects. A missing key, a non-array, more than 10000 items or any
        /// non-object item fails the whole read rather than skipping the bad item. An empty array
        /// is accepted and yields zero rows, so callers must check counts themselves.
        /// </summary>
        static Object[] Rows(Object row, string key)
        {
            JsonValue value;
            var array = row.TryGet(key, out value) ? (value as Array) : null;
            if (array == null || array.Items.Count > 10000
                || array.Items.Any(item => !(item is Object)))
                Fail("unreadable rows " + key);
            return array.Items.Cast<Object>().ToArray();
        }

        /// <summary>
        /// Requires a string with at least one character. A number or null at the key fails rather
        /// than being converted.
        /// </summary>
        static string Text(Object row, string key)
        {
            JsonValue value;
            var text = row.TryGet(key, out value) ? (value as JsonValue.String) : null;
            if (text == null || string.IsNullOrEmpty(text.Value)) Fail("unreadable identity " + key);
            return text.Value;
        }

        /// <summary>
        /// Accepts only a finite number; NaN or infinity fail. Callers compare the result with
        /// exact equality, so counts and type codes must be stored as whole values: 3 matches, but
        /// 3.0000001 does not.
        /// </summary>
        static double Number(Object row, string key)
        {
            JsonValue value;
            var number = row.TryGet(key, out value) ? (value as JsonValue.Number) : null;
            if (number == null || double.IsNaN(number.Value)
                || double.IsInfinity(number.Value)) Fail("unreadable scalar " + key);
            return number.Value;
        }

        /// <summary>
        /// Unlike the other readers this never fails. A missing key, a non-bool value and false all
        /// return false, and the caller decides the consequence.
        /// </summary>
        static bool True(Object row, string key)
        {
            JsonValue value;
            return row.TryGet(key, out value) && value is JsonValue.Bool && ((JsonValue.Bool)value).Value;
        }

        /// <summary>
        /// Passes only when extraction_errors and gap_codes are each absent or an empty array, and
        /// neither qualification_error nor extraction_error is present. A non-array at either list
        /// key fails. The two single error keys fail on presence alone, whatever their value.
        /// </summary>
        static void NoGaps(Object row)
        {
            JsonValue value;
            JsonValue.Array gaps;
            if ((!row.TryGet("extraction_errors", out value) || ((gaps = value as JsonValue.Array) != null
                && gaps.Items.Count == 0))
                && (!row.TryGet("gap_codes", out value) || ((gaps = value as JsonValue.Array) != null
                && gaps.Items.Count == 0))
                && !row.TryGet("qualification_error", out value)
                && !row.TryGet("extraction_error", out value))
                return;
            Fail("unqualified native evidence");
        }

        /// <summary>
        /// Decodes a base64 persistent reference of 1 to 4096 bytes. Only FormatException is caught
        /// here; a missing or empty string already fails inside Text with its own reason. The
        /// return after Fail only satisfies the compiler.
        /// </summary>
        static byte[] Reference(Object row, string key = "persistent_reference")
        {
            try
            {
                var reference = Convert.FromBase64String(Text(row, key));
                if (reference.Length == 0 || reference.Length > 4096) Fail("reference length");
                return reference;
            }
            catch (FormatException) { Fail("reference encoding"); return null; }
        }

        // World metres in the evidence -> model Vec3 (scaled by 1000).
        static Vec3 World(Object row, string key)
        {
            JsonValue value;
            var array = row.TryGet(key, out value) ? (value as Array) : null;
            // Each of the three items must be a finite number. For example, [0.0125, 0, -0.004]
            // becomes (12.5, 0, -4), and the 1e-5 tolerances used with these points apply in those
            // scaled units.
            if (array == null || array.Items.Count != 3
                || array.Items.Any(item => {
                    var n = item as JsonValue.Number;
                    return n == null || double.IsNaN(n.Value) || double.IsInfinity(n.Value);
                })) Fail("nonfinite model point");
            var w = array.Items.Cast<JsonValue.Number>().Select(n => n.Value * 1000d).ToArray();
            return new Vec3(w[0], w[1], w[2]);
        }

        /// <summary>
        /// Both NoGaps calls are needed because the position and its relation can each carry their
        /// own error keys. The returned support object is what callers compare against the plan.
        /// </summary>
        static Object BeforeSupport(Object point)
        {
            NoGaps(point);
            var relations = Rows(point, "relations");
            // Every owned point is on its support: exactly one point/surface
            // relation of native type 9.
            if (relations.Length != 1 || Number(relations[0], "native_relation_type") != 9)
                Fail("before point lacks its sole actual point/surface relation9");
            NoGaps(relations[0]);
            return Object(relations[0], "support");
        }

        /// <summary>
        /// Builds the planned coordinate from the point's X, Y and Z so it can be compared by
        /// distance with World output.
        /// </summary>
        static Vec3 Expected(SwOwnedHolePoint3D point)
        {
            return new Vec3(point.X.Value, point.Y.Value, point.Z.Value);
        }

        // The current reference must resolve in the open document, round-trip
        // to the same persistent identity, and equal the stored reference.
        internal static bool SemanticReferenceMatches(IModelDoc2 doc, byte[] stored,
            byte[] current)
        {
            // Null or empty inputs return false before any SDK call is made.
            if (stored == null || current == null || stored.Length == 0 || current.Length == 0)
                return false;
            int error;
            // Only current is resolved in the open document; stored is checked solely through
            // IsSamePersistentID against current.
            var resolved = doc.Extension.GetObjectByPersistReference3(current, out error);
            if (error != 0 || resolved == null) return false;
            // Re-deriving a reference from the resolved object and comparing it with current
            // confirms that current names that exact live object.
            var roundTrip = doc.Extension.GetPersistReference3(resolved) as byte[];
            return roundTrip != null && doc.Extension.IsSamePersistentID(current, roundTrip) == 1
                && doc.Extension.IsSamePersistentID(stored, current) == 1;
        }

        // The planned drop coordinate must match EXACTLY ONE actual evidence
        // row's world coordinates.
        static Object UniquePoint(Object[] positions, Vec3 expected, string worldKey)
        {
            // World runs on every row, so one row with a malformed coordinate fails the check even
            // when another row matches. Zero matches fail, and so do two rows within 1e-5 of the
            // planned point.
            var matches = positions.Where(row => World(row, worldKey).DistanceTo(expected)
                <= 1e-5).ToArray();
            if (matches.Length != 1) Fail("planned point has no unique actual model-coordinate match");
            return matches[0];
        }

        internal static StampNative3DTarget[] CaptureTargets(ISldWorks sw, IModelDoc2 doc,
            BuildPlan plan, PlanStep step, IFeature owner,
            Func<string, System.Collections.Generic.IEnumerable<IFeature>> producerResolver)
        {
            // A step whose definition is not a wizard hole, or has no owned 3D positions, returns
            // null, meaning nothing to stamp. The version gate applies only after that.
            var definition = step.Definition as SwWizardHoleDefinition;
            var owned = definition == null ? null : definition.OwnedPositions3D;
            if (owned == null) return null;
            if (plan.LoweringVersion < 16) Fail("3D requires lowering16");
            // Filled by the inspector callback below. VerifyEvidence then demands one target per
            // planned point, so if the callback added fewer, the capture fails there.
            var identities = new List<StampNative3DTarget>();
            var evidence = new SwInspector(sw, _ => { }).CaptureNativeOwnedHole3DState(doc, owner,
                before =>
            {
                // The callback must accept the before-state whole. The row count must equal the
                // planned point count before any per-point matching, so extra unplanned rows
                // cannot hide.
                NoGaps(before);
                var positions = Rows(before, "positions");
                if (positions.Length != owned.Points.Length)
                    Fail("before User count differs from plan");
                foreach (var point in owned.Points)
                {
                    // Each planned point needs exactly one coincident relation in the plan. Its
                    // Face and ProducerNodeId drive the checks below.
                    var relation = owned.Relations.Where(item => item.PointId == point.Id
                        && item.Kind == "coincident").ToArray();
                    if (relation.Length != 1) Fail("planned point relation is not unique");
                    // BeforeSupport runs on every row while filtering, so every before-position
                    // needs exactly one type-9 relation, not only the matching one. The support's
                    // evaluation position is what gets compared with the planned point.
                    var matched = positions.Where(row => World(BeforeSupport(row),
                        "evaluation_position_si").DistanceTo(Expected(point))
                        <= 1e-5).ToArray();
                    if (matched.Length != 1)
                        Fail("before point/face relation does not uniquely match authored point");
                    var position = matched[0];
                    NoGaps(position);
                    var before2 = BeforeSupport(position);
                    // Bearer identity: match the planned support face to the
                    // exact saved live object (semantic reference round-trip),
                    // then take the producer from the saved support's source
                    // feature reference.
                    var expectedFace = NativeWizard3DSupport.Match(sw, doc, relation[0].Face,
                        Expected(point));
                    // The stored support reference must resolve to a face without error. The face
                    // that Match derives from the plan must also share the stored persistent
                    // identity; otherwise the relation is treated as pointing elsewhere.
                    int resolveError;
                    var storedFace = doc.Extension.GetObjectByPersistReference3(
                        Reference(before2, "persistent_reference"), out resolveError) as IFace2;
                    if (resolveError != 0 || storedFace == null || !SemanticReferenceMatches(doc,
                        Reference(before2, "persistent_reference"),
                        doc.Extension.GetPersistReference3(expectedFace) as byte[]))
                        Fail("relation target differs from exact planned support face");
                    // The producer is checked twice. First, the stored face's own feature must
                    // carry the source_feature reference. Then exactly one feature the resolver
                    // returns for the planned node must carry it too.
                    var owningFeature = storedFace.GetFeature() as IFeature;
                    var producerReference = Reference(Object(before2, "source_feature"));
                    if (owningFeature == null || !SemanticReferenceMatches(doc,
                        producerReference,
                        doc.Extension.GetPersistReference3(owningFeature) as byte[]))
                        Fail("relation source producer is inconsistent");
                    // The resolver may return several features for a node. Nulls are skipped and
                    // exactly one must match, so a producer reachable through two features fails.
                    var unique = producerResolver(relation[0].ProducerNodeId).Where(feature =>
                        feature != null && SemanticReferenceMatches(doc, producerReference,
                        doc.Extension.GetPersistReference3(feature) as byte[])).ToArray();
                    if (unique.Length != 1) Fail("relation target producer does not belong uniquely to planned source node");
                    // The target records every identity VerifyEvidence re-checks later: the plan
                    // ids, the native point id, and the locator, point, face and producer
                    // references as decoded bytes.
                    identities.Add(new StampNative3DTarget
                    {
                        PointId = point.Id,
                        RelationId = relation[0].Id,
                        ProducerNodeId = relation[0].ProducerNodeId,
                        NativePointId = Text(position, "id"),
                        LocatorReference = Reference(Object(before, "locating_sketch_feature")),
                        PointReference = Reference(position),
                        FaceReference = Reference(before2),
                        ProducerReference = producerReference
                    });
                }
            });
            // Verification runs on the same capture whose callback filled identities, so a feature
            // that fails any check is never returned for stamping.
            VerifyFlags(evidence, definition);
            VerifyEvidence(doc, evidence, owned, identities.ToArray(), producerResolver);
            return identities.ToArray();
        }

        // ---- owning-feature VERIFY (full native proof) --------------------

        internal static void Verify(ISldWorks sw, IModelDoc2 doc, BuildPlan plan)
        {
            // Plans without owned 3D positions need no stamp or inspector state.
            var owned = plan.Steps.Where(step => {
                var d = step.Definition as SwWizardHoleDefinition;
                return d != null && d.OwnedPositions3D != null;
            }).ToArray();
            if (owned.Length == 0) return;
            var stamp = ProvenanceStamp.ParseText(SwExporter.ReadStampOf(doc));
            foreach (var step in owned)
            {
                // Exactly one binding must have the step's op as its role, list the step's node
                // and carry a persist reference. Zero or several such bindings fail, and so does a
                // binding without 3D targets.
                var bindings = stamp.Bindings.Where(binding => binding.Role == step.Op
                    && binding.NodeIds.Contains(step.NodeId) && binding.PersistRef != null).ToArray();
                if (bindings.Length != 1 || bindings[0].Native3DTargets == null)
                    Fail("unique owning feature/3D stamp targets missing");
                var binding = bindings[0];
                int resolveError;
                var owner = doc.Extension.GetObjectByPersistReference3(binding.PersistRef, out resolveError) as IFeature;
                // The owner must resolve without error, be of type HoleWzd and round-trip to its
                // stamped reference before its state is captured.
                if (resolveError != 0 || owner == null || owner.GetTypeName2() != "HoleWzd"
                    || !SemanticReferenceMatches(doc, binding.PersistRef,
                    doc.Extension.GetPersistReference3(owner) as byte[])) Fail("owning Wizard feature does not resolve");
                var definition = (SwWizardHoleDefinition)step.Definition;
                // A null callback captures state without building new targets; the targets stamped
                // at capture time are the expected values.
                var final = new SwInspector(sw, _ => { }).CaptureNativeOwnedHole3DState(doc, owner, null);
                VerifyFlags(final, definition);
                // The resolver maps a node id to every stamped binding that lists it and has a
                // persist reference. Resolve errors are ignored and unresolved entries dropped, so
                // the exactly-one counts see only live features.
                VerifyEvidence(doc, final, definition.OwnedPositions3D, binding.Native3DTargets,
                    node => stamp.Bindings.Where(item => item.NodeIds.Contains(node) && item.PersistRef != null)
                        .Select(item => {
                            int error;
                            return doc.Extension.GetObjectByPersistReference3(item.PersistRef, out error) as IFeature;
                        })
                        .Where(feature => feature != null));
            }
        }

        // The saved native scope, direction and entry options must equal what
        // was authored for every key the definition declares.
        internal static void VerifyFlags(Object evidence,
            SwWizardHoleDefinition definition)
        {
            // Nested object under the contract envelope (the inspector emits
            // native_properties as an object map).
            var properties = Object(evidence, "native_properties");
            // All six bool keys must be present and equal whatever the definition holds. For
            // example, ReverseDirection false on the definition still fails when the property is
            // missing.
            var expected = new Dictionary<string, bool>
            {
                { "FeatureScope", definition.FeatureScope },
                { "AutoSelect", definition.AutoSelect },
                { "AssemblyFeatureScope", definition.AssemblyFeatureScope },
                { "AutoSelectComponents", definition.AutoSelectComponents },
                { "PropagateFeatureToParts", definition.PropagateFeatureToParts },
                { "ReverseDirection", definition.ReverseDirection }
            };
            foreach (var pair in expected)
            {
                JsonValue actual;
                if (!properties.TryGet(pair.Key, out actual) || !(actual is JsonValue.Bool)
                    || ((JsonValue.Bool)actual).Value != pair.Value)
                    Fail("saved/current SDK scope or direction differs from authored " + pair.Key);
            }
            var entries = new[] {
                Tuple.Create("NearSideCounterSink", definition.NearSideCountersink),
                Tuple.Create("FarSideCounterSink", definition.FarSideCountersink),
                Tuple.Create("UnderHeadCounterSink", definition.UnderHeadCountersink) };
            foreach (var entry in entries)
            {
                // Entry options left unset in the definition are not checked, so the saved value
                // may be anything for them.
                if (!entry.Item2.HasValue) continue;
                JsonValue actual;
                if (!properties.TryGet(entry.Item1, out actual) || !(actual is JsonValue.Bool)
                    || ((JsonValue.Bool)actual).Value != entry.Item2.Value)
                    Fail("saved/current SDK entry option differs from authored " + entry.Item1);
            }
            // Hole type and end condition must equal the authored values.
            if (!definition.ExpectedHoleTypeValue.HasValue
                || Number(properties, "Type") != definition.ExpectedHoleTypeValue.Value
                || Number(properties, "EndCondition") != definition.EndCondition) Fail("saved/current SDK classification or end condition differs");
        }

        // Full structural proof: the point and face censuses match the plan,
        // every authored point resolves to its stamped identities, keeps its
        // single point-on-surface relation, and owns exactly one generated
        // cylinder and drill cone not shared with any other point.
        internal static void VerifyEvidence(IModelDoc2 doc, Object evidence,
            SwOwnedHolePositions3D owned, StampNative3DTarget[] targets,
            Func<string, System.Collections.Generic.IEnumerable<IFeature>> producerResolver)
        {
            // The schema string is checked first, so an unknown capture layout fails with its own
            // reason before later reads fail on missing keys.
            if (Text(evidence, "schema") != "solidworks_wizard_owned_3d_positions.v1") Fail("unknown capture schema");
            NoGaps(evidence);
            var before = Object(evidence, "before");
            var solved = Object(evidence, "solved");
            NoGaps(before);
            NoGaps(solved);
            // With 3 planned points, the solved state must report exactly 3 complete user points
            // and 3 qualified bore correspondences. True treats a missing flag as false, so a
            // missing flag fails too.
            if (!True(before, "is_3d") || !True(solved, "all_user_points_qualified")
                || Number(solved, "complete_user_point_count") != owned.Points.Length
                || Number(solved, "qualified_generated_bore_correspondence_count") != owned.Points.Length)
                Fail("complete User/bore census is not qualified");
            var positions = Rows(before, "positions");
            var users = Rows(before, "complete_point_census");
            // The census may also contain rows of native types 8 and 10, but exactly N rows must
            // be type 1 and any other type fails. Both native getter counts must also equal N.
            if (positions.Length != owned.Points.Length
                || Number(before, "native_get_sketch_point_count") != owned.Points.Length
                || Number(before, "native_get_sketch_points_array_count") != owned.Points.Length
                || users.Count(row => Number(row, "native_point_type") == 1) != owned.Points.Length
                || users.Any(row => Number(row, "native_point_type") != 1
                    && Number(row, "native_point_type") != 8
                    && Number(row, "native_point_type") != 10))
                Fail("complete native User/reference census disagrees");
            var faces = Rows(solved, "generated_faces");
            // Only cylinder and cone faces are counted, so other generated surface kinds are
            // allowed. With 3 points there must still be exactly 3 of each.
            if (faces.Count(row => Text(row, "surface_kind") == "cylinder") != owned.Points.Length
                || faces.Count(row => Text(row, "surface_kind") == "cone") != owned.Points.Length)
                Fail("actual bore-face census differs from authored points");
            var solvedPositions = Rows(solved, "positions");
            // Distinct point and relation ids, with as many targets as points, make the per-point
            // target lookups below one-to-one.
            if (solvedPositions.Length != owned.Points.Length || targets == null
                || targets.Length != owned.Points.Length
                || targets.Select(t => t.PointId).Distinct().Count() != targets.Length
                || targets.Select(t => t.RelationId).Distinct().Count() != targets.Length)
                Fail("stamped/actual/planned point cardinality differs");
            // References claimed by earlier points. Each new point's sketch point, cylinder and
            // cone must match none of them.
            var seenPoints = new List<byte[]>();
            var seenCylinders = new List<byte[]>();
            var seenCones = new List<byte[]>();
            foreach (var point in owned.Points)
            {
                var matchedTargets = targets.Where(n => n.PointId == point.Id).ToArray();
                if (matchedTargets.Length != 1) Fail("authored point lacks exact target stamp");
                var target = matchedTargets[0];
                // The plan must still hold exactly one coincident relation with the stamped
                // relation id and producer node, so changing the plan after stamping fails here.
                if (owned.Relations.Where(relation => relation.PointId == point.Id
                    && relation.Id == target.RelationId && relation.ProducerNodeId == target.ProducerNodeId
                    && relation.Kind == "coincident").ToArray().Length != 1) Fail("planned point-to-face relation changed");
                // Solved positions are matched by world_coordinates_si, whereas capture matched
                // the support's evaluation position.
                var actual = UniquePoint(solvedPositions, Expected(point), "world_coordinates_si");
                NoGaps(actual);
                // The native id and the resolved id must both equal the id stamped at capture, and
                // both sketch-identity flags must be true.
                if (!True(actual, "qualified") || Text(actual, "id") != target.NativePointId
                    || !True(actual, "original_sketch_identity") || !True(actual, "resolved_sketch_identity")
                    || Text(actual, "resolved_point_id") != target.NativePointId
                    || Number(actual, "native_point_type") != 1)
                    Fail("owned native point identity is unqualified");
                var pointReference = Reference(actual);
                // Every before-position and every type-1 census row must carry a decodable
                // reference, because Reference fails on any bad row. Exactly one position and
                // exactly one type-1 census row must denote the solved point.
                if (positions.Count(row => SemanticReferenceMatches(doc, Reference(row), pointReference)) != 1
                    || users.Count(row => Number(row, "native_point_type") == 1
                    && SemanticReferenceMatches(doc, Reference(row), pointReference)) != 1)
                    Fail("before/solved/native User census identities differ");
                if (!SemanticReferenceMatches(doc, target.PointReference, pointReference)
                    || !SemanticReferenceMatches(doc, target.LocatorReference,
                    Reference(Object(solved, "locating_sketch_feature"))))
                    Fail("native point/locator identity differs from stamp");
                // The support face and its source producer are compared with the references
                // stamped at capture, not with the plan's face description.
                var support = Object(actual, "support");
                var supportProducer = Reference(Object(support, "source_feature"));
                if (!SemanticReferenceMatches(doc, target.FaceReference, Reference(support))
                    || !SemanticReferenceMatches(doc, target.ProducerReference, supportProducer))
                    Fail("relation support/producer differs from stamp");
                // Same exactly-one rule as at capture, applied through whichever resolver the
                // caller supplied.
                if (producerResolver(target.ProducerNodeId).Count(feature =>
                    SemanticReferenceMatches(doc, target.ProducerReference, doc.Extension.GetPersistReference3(feature) as byte[])) != 1)
                    Fail("actual source producer no longer maps to expected node");
                // After release the point must still have exactly one relation of type 9, whose
                // definition entities are one sketch point and one face.
                var relation = Rows(actual, "relations_after_release");
                if (relation.Length != 1 || Number(relation[0], "native_relation_type") != 9) Fail("actual point-on-surface relation changed");
                var entities = Rows(relation[0], "definition_entities2");
                // Text fails on any entity without a kind. Requiring two entities with one of each
                // kind rules out a third entity.
                var pointEntities = entities.Where(entity => Text(entity, "kind") == "sketch_point").ToArray();
                var faceEntities = entities.Where(entity => Text(entity, "kind") == "face").ToArray();
                if (entities.Length != 2 || pointEntities.Length != 1 || faceEntities.Length != 1
                    || !SemanticReferenceMatches(doc, target.PointReference, Reference(pointEntities[0]))
                    || !SemanticReferenceMatches(doc, target.FaceReference, Reference(faceEntities[0])))
                    Fail("actual relation definition entity identities changed");
                var bore = Object(actual, "generated_bore");
                var cylinder = Reference(bore, "bore_cylinder_reference");
                var cone = Reference(bore, "drill_cone_reference");
                // Comparing each reference with itself checks only that it resolves and
                // round-trips in the document. The census counts then tie it to exactly one face
                // of the matching kind.
                if (!SemanticReferenceMatches(doc, cylinder, cylinder) || !SemanticReferenceMatches(doc, cone, cone)
                    || faces.Count(row => Text(row, "surface_kind") == "cylinder"
                    && SemanticReferenceMatches(doc, Reference(row), cylinder)) != 1
                    || faces.Count(row => Text(row, "surface_kind") == "cone"
                    && SemanticReferenceMatches(doc, Reference(row), cone)) != 1)
                    Fail("generated bore identities do not belong to exact native face census");
                // A point, cylinder or cone already claimed by an earlier point fails, so each
                // point owns its bore alone. If 2 points share one cylinder, the second point
                // fails here.
                if (Text(bore, "basis") != "native_owned_generated_faces_plain_blind_profile_and_surface_normal"
                    || seenPoints.Any(reference => SemanticReferenceMatches(doc, reference, pointReference))
                    || seenCylinders.Any(reference => SemanticReferenceMatches(doc, reference, cylinder))
                    || seenCones.Any(reference => SemanticReferenceMatches(doc, reference, cone)))
                    Fail("actual generated bore correspondence is absent/shared");
                // Recorded only after every check for this point has passed, so a point is never
                // compared with itself.
                seenPoints.Add(pointReference);
                seenCylinders.Add(cylinder);
                seenCones.Add(cone);
            }
        }
    }
}
