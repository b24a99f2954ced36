/*
 * Checks a build plan's steps against its lowering_version and loads several small JSON objects
 * used by part steps: sketch entities, profile refs, extrude ends and drafts, axis refs and target
 * refs. The version checks walk plan.Steps and throw PlanSchemaError, prefixed with the caller's
 * path and the step index, when a step uses a construct newer than the plan's version allows. Each
 * loader first rejects keys outside its allowed set. It then reads fields through the shared Load
 * helpers and enforces rules that span several fields, with errors prefixed by the given path.
 */
namespace ElveVel.Executor.Core {
    using System.Linq;

    public static partial class PlanLoader {
        /// <summary>The v11 part construct a pre-v11 plan carries, if the step does; null when it does not.</summary>
        static string V11PartConstruct(PlanStep step) {
            // An op listed in V11PartOps is reported by its own name. Otherwise the definition
            // type decides, and the first matching test wins: an extrude with both normal_cut and
            // a draft reports "extrude normal_cut".
            if (V11PartOps.Contains(step.Op)) return step.Op;
            switch (step.Definition) {
                case ExtrudeDefinition e:
                    if (e.NormalCut) return "extrude normal_cut";
                    if (!e.MergeResult) return "extrude merge_result";
                    // Null body arrays count as empty here.
                    if ((e.FeatureBodies?.Length ?? 0) > 0 || (e.MemberBodies?.Length ?? 0) > 0) return "extrude bodies";
                    if (e.Draft != null) return "extrude draft";
                    return null;
                // Setting any one of the three second-side fields makes a chamfer asymmetric;
                // other chamfers fall through to default and return null.
                case ChamferDefinition c when c.Distance2 != null || c.Angle != null || c.DistanceFacePoints != null:
                    return "asymmetric chamfer";
                case HoleDefinition h when h.End != null && h.End.Kind == "up_to_next":
                    return "hole up_to_next end";
                default:
                    return null;
            }
        }

        /// <summary>Rejects part-plan steps that use constructs newer than the plan's lowering_version.</summary>
        static void CheckPartWireVersion(BuildPlan plan, string where) {
            foreach (var step in plan.Steps) {
                // ce is null for steps that are not extrudes, which makes the extrude test in the
                // body-history check false.
                var ce = step.Definition as ExtrudeDefinition;
                // Every check in this loop runs at any version, so a version 10 plan with a
                // move_body step fails with the v19 message before the v11 scan is reached.
                if (plan.LoweringVersion < 20 && (step.Definition is RefPlaneDefinition rp && rp.OriginDrivers != null || step.Definition is SketchDefinition sk && sk.Host.DatumStep != null))
                    throw new PlanSchemaError(where + ".steps[" + step.Index + "]: datum skeleton fields need lowering_version >= 20");
                if (plan.LoweringVersion < 19 && (step.Op == "move_body" || step.Op == "copy_body"))
                    throw new PlanSchemaError(where + ".steps[" + step.Index + "]: body motion needs lowering_version >= 19");
                if (plan.LoweringVersion < 19 && (step.Op == "insert_part" || (ce != null && ce.Op == "add" && (ce.FeatureBodies.Length > 0 || ce.MemberBodies.Length > 0))))
                    throw new PlanSchemaError(where + ".steps[" + step.Index + "]: body histories need lowering_version >= 19");
                // RevolveBodyConstruct is given the full step list as well as the current step.
                if (plan.LoweringVersion < 21 && RevolveBodyConstruct(step, plan.Steps))
                    throw new PlanSchemaError(where + ".steps[" + step.Index + "]: revolve Merge result, revolve body scope and revolve scope producers need lowering_version >= 21");
            }

            // The v11 scan runs only for plans below version 11.
            if (plan.LoweringVersion >= 11) return;
            foreach (var step in plan.Steps) {
                var construct = V11PartConstruct(step);
                if (construct != null) throw new PlanSchemaError(where + ".steps[" + step.Index + "]: " + construct + " needs lowering_version >= 11");
            }
        }

        /// <summary>True when the mate feature sets any key a pre-v10 document cannot spell.</summary>
        static bool MateFeatureCarriesV10Key(AssemblyMateFeature feature) {
            // A key counts as soon as it is non-null, whatever its value, so an explicit Flip of
            // false still needs version 10.
            return feature.C != null || feature.D != null || feature.WidthConstraint != null || feature.Flip != null || feature.Reference != null || feature.DistanceMinMm != null || feature.DistanceMaxMm != null || feature.AngleMinDeg != null || feature.AngleMaxDeg != null || feature.WidthDistanceMm != null || feature.WidthPercent != null || feature.TravelMm != null || feature.PlannedReverse != null;
        }

        /// <summary>
        /// A mate entity carries a v10 key when any of its five selector fields is non-null.
        /// </summary>
        static bool MateEntityCarriesV10Key(MateEntityRef ent) => ent.Face != null || ent.Edge != null || ent.Datum != null || ent.Vertex != null || ent.Sketch != null;

        /// <summary>
        /// Mate checks apply only below version 11. Nested occurrences need 11 and the other keys
        /// need 10. Nested occurrences are tested first, so a feature that has both reports the 11
        /// message. Errors name the step by its Name, not by the construct.
        /// </summary>
        static void CheckMateWireVersion(BuildPlan plan, string where) {
            if (plan.LoweringVersion >= 11) return;
            foreach (var step in plan.Steps) {
                if (step.Op != "mate") continue;
                // Steps whose op is "mate" are cast directly to MateDefinition.
                var definition = (MateDefinition)step.Definition;
                foreach (var feature in definition.Features) {
                    if (feature.Entities().Any(entity => entity.NestedOccurrences != null))
                        throw new PlanSchemaError(where + ".steps[" + step.Index + "]: " + step.Name + " needs lowering_version >= 11");
                    if (plan.LoweringVersion < 10 && (V10MateFeatureTypes.Contains(feature.Type) || MateFeatureCarriesV10Key(feature) || feature.Entities().Any(MateEntityCarriesV10Key)))
                        throw new PlanSchemaError(where + ".steps[" + step.Index + "]: " + step.Name + " needs lowering_version >= 10");
                }
            }
        }

        static SketchEntity LoadSketchEntity(JsonValue v, string where) {
            var o = Obj(v, where);
            // These local readers treat an absent key and an explicit JSON null alike and return
            // null.
            Driver MaybeDriver(string key) => o.TryGet(key, out var dv) && !dv.IsNull() ? LoadDriver(Get(o, key, where), where + "." + key) : null;
            string MaybeRef(string key) => o.TryGet(key, out var dv) && !dv.IsNull() ? LoadStr(o, key, where, 200) : null;
            bool? MaybeBool(string key) => o.TryGet(key, out var dv) && !dv.IsNull() ? LoadBool(o, key, where) : new bool?();
            CheckKeys(o, new System.Collections.Generic.HashSet<string> {
                "id", "type", "construction", "x", "y", "start_id", "end_id", "center_id", "through_ids", "radius", "start_angle_deg", "end_angle_deg", "clockwise", "closed", "degree",
            }, where);
            int? degree = null;
            // degree is read only when present and non-null, with bounds 1 and 5 passed to
            // LoadInt.
            if (o.TryGet("degree", out var dv0) && !dv0.IsNull()) degree = (int)LoadInt(o, "degree", where, 1, 5);
            var entity = new SketchEntity {
                Id = LoadStr(o, "id", where, 200),
                Type = LoadEnum(o, "type", EntityTypes, where),
                Construction = LoadBool(o, "construction", where),
                X = MaybeDriver("x"),
                Y = MaybeDriver("y"),
                StartId = MaybeRef("start_id"),
                EndId = MaybeRef("end_id"),
                CenterId = MaybeRef("center_id"),
                ThroughIds = o.TryGet("through_ids", out var dv1) && !dv1.IsNull() ? LoadStrList(o, "through_ids", where, 4096) : System.Array.Empty<string>(),
                Radius = MaybeDriver("radius"),
                StartAngleDeg = MaybeDriver("start_angle_deg"),
                EndAngleDeg = MaybeDriver("end_angle_deg"),
                Clockwise = MaybeBool("clockwise"),
                Closed = MaybeBool("closed"),
                Degree = degree,
            };
            // A bezier of degree 3 needs exactly 4 through_ids and closed set explicitly to false.
            // An omitted closed is null, which does not equal false, so it is rejected.
            if (entity.Type == "bezier" && !(entity.Degree != null && entity.ThroughIds.Length == entity.Degree + 1 && entity.Closed == false))
                throw new PlanSchemaError(where + ": bezier requires degree+1 control points and closed=false");
            return entity;
        }

        static ProfileRef LoadProfileRef(JsonValue v, string where) {
            var o = Obj(v, where);
            CheckKeys(o, new System.Collections.Generic.HashSet<string> { "sketch_node_id", "entity_ids" }, where);
            return new ProfileRef { SketchNodeId = LoadStr(o, "sketch_node_id", where, 200), EntityIds = LoadStrList(o, "entity_ids", where, 4096) };
        }

        /// <summary>
        /// Only hole callers pass hole=true, which also admits the up_to_next kind.
        /// </summary>
        static ExtrudeEnd LoadExtrudeEnd(JsonValue v, string where, bool hole = false) {
            var o = Obj(v, where);
            Driver MaybeDriver(string key) => o.TryGet(key, out var dv) && !dv.IsNull() ? LoadDriver(Get(o, key, where), where + "." + key) : null;
            CheckKeys(o, new System.Collections.Generic.HashSet<string> { "kind", "depth", "forward", "backward", "direction" }, where);
            string direction = null;
            if (o.TryGet("direction", out var dvDirection) && !dvDirection.IsNull()) direction = LoadEnum(o, "direction", Directions, where);
            // The allowed kinds are copied into a new set, so adding up_to_next leaves EndKinds
            // unchanged.
            var kinds = new System.Collections.Generic.HashSet<string>(EndKinds);
            if (hole) kinds.Add("up_to_next");
            var end = new ExtrudeEnd {
                Kind = LoadEnum(o, "kind", kinds, where),
                Depth = MaybeDriver("depth"),
                Forward = MaybeDriver("forward"),
                Backward = MaybeDriver("backward"),
                Direction = direction,
            };
            // Finite fields are tested for presence with TryGet, so even an explicit null depth
            // rejects up_to_next. direction must also be "forward", which means it cannot be
            // omitted.
            if (end.Kind == "up_to_next" && (end.Direction != "forward" || o.TryGet("depth", out _) || o.TryGet("forward", out _) || o.TryGet("backward", out _)))
                throw new PlanSchemaError(where + ": up_to_next requires forward direction and no finite depth fields");
            // Each kind requires only its own fields. Extra fields are not rejected, so a blind
            // end that also carries forward is accepted.
            if (end.Kind == "blind" && end.Depth == null) throw new PlanSchemaError(where + ": blind end requires depth");
            if (end.Kind == "mid_plane" && end.Depth == null) throw new PlanSchemaError(where + ": mid_plane end requires depth");
            if (end.Kind == "two_sided" && (end.Forward == null || end.Backward == null)) throw new PlanSchemaError(where + ": two_sided end requires forward and backward");
            if (end.Kind == "through_all" && end.Direction == null) throw new PlanSchemaError(where + ": through_all end requires direction");
            return end;
        }

        /// <summary>
        /// Unlike the other loaders, a key that is present with a null value is an error here, not
        /// the same as an absent key.
        /// </summary>
        static ExtrudeDraft LoadExtrudeDraft(JsonValue v, string where, string endKind) {
            var o = Obj(v, where);
            Driver MaybeDriver(string key) {
                if (!o.TryGet(key, out var dv)) return null;
                if (dv.IsNull()) throw new PlanSchemaError(where + "." + key + " must be an angle driver when present");
                var driver = LoadDriver(dv, where + "." + key);
                // Angles run from 0 inclusive to 90 exclusive: 0 passes and 90 fails.
                if (driver.Value < 0 || driver.Value >= 90) throw new PlanSchemaError(where + "." + key + " must be at least 0 and below 90 degrees");
                return driver;
            }
            bool SideOutward(string key, bool hasAngle) {
                if (!o.TryGet(key, out var dv)) return false;
                // An outward flag must be a JSON boolean; an absent flag defaults to false.
                if (!(dv is JsonValue.Bool ob)) throw new PlanSchemaError(where + "." + key + " must be true or false when present");
                if (ob.Value && !hasAngle) throw new PlanSchemaError(where + "." + key + "=true needs its own side's angle driver");
                return ob.Value;
            }
            CheckKeys(o, new System.Collections.Generic.HashSet<string> { "forward_angle", "forward_outward", "backward_angle", "backward_outward" }, where);
            var draft = new ExtrudeDraft { ForwardAngle = MaybeDriver("forward_angle"), BackwardAngle = MaybeDriver("backward_angle") };
            // The angles are loaded before the outward flags, so each flag can check that its own
            // side has an angle.
            draft.ForwardOutward = SideOutward("forward_outward", draft.ForwardAngle != null);
            draft.BackwardOutward = SideOutward("backward_outward", draft.BackwardAngle != null);
            if (draft.ForwardAngle == null && draft.BackwardAngle == null) throw new PlanSchemaError(where + ": a draft requires at least one angle driver");
            // A blind end accepts only a forward angle, while a two_sided end accepts either angle
            // or both. Every other end kind rejects a draft.
            if (endKind != "blind" && endKind != "two_sided") throw new PlanSchemaError(where + ": draft applies to blind or two_sided ends only");
            if (draft.BackwardAngle != null && endKind != "two_sided") throw new PlanSchemaError(where + ": a backward draft angle applies to a two_sided end only");
            return draft;
        }

        static AxisRef LoadAxisRef(JsonValue v, string where) {
            var o = Obj(v, where);
            // Only the direction key passes true as the last LoadVec3 argument.
            Vec3? MaybeVec(string key) => o.TryGet(key, out var dv) && !dv.IsNull() ? LoadVec3(o, key, where, key == "direction") : new Vec3?();
            CheckKeys(o, new System.Collections.Generic.HashSet<string> { "origin", "direction", "edge_probes" }, where);
            EdgeProbeGroup edgeProbes = null;
            if (o.TryGet("edge_probes", out var dvEdgeProbes) && !dvEdgeProbes.IsNull()) edgeProbes = LoadEdgeProbeGroup(dvEdgeProbes, where + ".edge_probes");
            var axis = new AxisRef { Origin = MaybeVec("origin"), Direction = MaybeVec("direction"), EdgeProbes = edgeProbes };
            // A frame counts as complete only when both origin and direction are set. Edge probes
            // combined with a partial frame, such as origin alone, are accepted, while origin
            // alone without probes is rejected.
            var frameComplete = axis.Origin != null && axis.Direction != null;
            if (!frameComplete && edgeProbes == null) throw new PlanSchemaError(where + ": axis requires origin+direction or edge_probes");
            if (frameComplete && edgeProbes != null) throw new PlanSchemaError(where + ": axis cannot carry both numeric frame and edge probes");
            return axis;
        }

        static TargetRef LoadTargetRef(JsonValue v, string where) {
            var o = Obj(v, where);
            CheckKeys(o, new System.Collections.Generic.HashSet<string> { "node_id", "step_index" }, where);
            // step_index is read as an integer with bounds 0 and 4096.
            return new TargetRef { NodeId = LoadStr(o, "node_id", where, 200), StepIndex = (int)LoadInt(o, "step_index", where, 0, 4096) };
        }
    }
}
