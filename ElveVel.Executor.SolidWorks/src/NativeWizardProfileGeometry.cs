/*
 * Checks that a recorded countersink hole wizard definition describes exactly the expected
 * half-section outline, in either the blind form or the far-side through-all form, and extracts
 * the head clearance from it. Properties reduces the native values to a fixed key set per form,
 * and FixedAgree compares two such sets. Measure first checks the property modes and the before
 * and solved sketch snapshots. It then maps every profile endpoint to a radius and depth about the
 * hole axis. Finally it rebuilds the expected outline from the properties and compares it vertex
 * by vertex and edge by edge. Any shortfall throws NotSupportedException instead of returning a
 * partial result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks
{
    internal static class NativeWizardProfileGeometry
    {
        /// <summary>
        /// Numeric codes compared against the native properties. The far-side type selects a
        /// seven-vertex outline, and the countersink type a six-vertex one.
        /// </summary>
        private const double FarSideCountersinkType = 30, CountersinkType = 24;
        private const double BlindEndCondition = 0, ThroughAllEndCondition = 1, DistanceHeadClearance = 1;

        internal static readonly string[] FixedProperties = new[] { "Type", "EndCondition", "HeadClearanceType", "HeadClearance", "HoleDiameter", "HoleDepth", "CounterSinkDiameter", "CounterSinkAngle", "DrillAngle" };
        internal static JsonValue.Object Properties(JsonValue.Object definition)
        {
            // Type decides the key list: the far-side form records the through-hole diameter and
            // far countersink values in place of hole depth and drill angle. Every listed key must
            // be a finite number, or Number throws.
            var source = (JsonValue.Object)definition.Get("native_properties"); var result = new JsonValue.Object(); bool THRU = Number(source, "Type") == FarSideCountersinkType;
            foreach (var key in THRU ? new[] { "Type", "EndCondition", "HeadClearanceType", "HeadClearance", "ThruHoleDiameter", "CounterSinkDiameter", "CounterSinkAngle", "FarCounterSinkDiameter", "FarCounterSinkAngle" } : FixedProperties)
                result.Add(key, new JsonValue.Number(Number(source, key), false, true));
            if (THRU) foreach (var key in new[] { "FarSideCounterSink", "ReverseDirection" })
            {
                // The two far-side flags must be real Booleans; they are kept as Bool so
                // FixedAgree compares them exactly.
                var bit = source.Get(key) as JsonValue.Bool; if (bit == null) throw new NotSupportedException("native profile typed option unavailable");
                result.Add(key, new JsonValue.Bool(bit.Value));
            }
            return result;
        }
        internal static bool FixedAgree(JsonValue.Object source, JsonValue.Object other)
        {
            // Key sets must match exactly. Boolean entries need equal values, and every other
            // entry is read as a number on both sides and compared within 1e-9. A non-numeric
            // value there throws instead of returning false.
            return source.Keys.OrderBy(key => key).SequenceEqual(other.Keys.OrderBy(key => key)) && source.Keys.All(key => source.Get(key) is JsonValue.Bool b ? other.Get(key) is JsonValue.Bool o && b.Value == o.Value : Math.Abs(Number(source, key) - Number(other, key)) <= 1e-9);
        }
        /// <summary>
        /// A missing, non-numeric, NaN or infinite value throws, naming the key.
        /// </summary>
        private static double Number(JsonValue.Object row, string key) { var value = row.Get(key) as JsonValue.Number; if (value == null || !Finite(value.Value)) throw new NotSupportedException("native profile numeric evidence unavailable: " + key); return value.Value; }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// All values are in metres; ThroughDepthSi is set only for the far-side form.
        /// </summary>
        internal sealed class Measurement { public double HeadClearanceSi; public string ProfileReference; public double? ThroughDepthSi; }
        private static void Require(bool valid) { if (!valid) throw new NotSupportedException("native countersink profile dimension geometry is unqualified"); }
        private static double[] Vector(JsonValue value, int count)
        {
            var array = value as JsonValue.Array; Require(array != null && array.Items.Count == count);
            // Non-numeric items become NaN, so the finiteness check rejects them along with real
            // NaN and infinities.
            var result = array.Items.Select(v => v is JsonValue.Number number ? number.Value : double.NaN).ToArray(); Require(result.All(Finite));
            return result;
        }
        private static void NoErrors(JsonValue.Object row)
        {
            // A row passes when it has no extraction_errors entry or has an empty array there; any
            // other value fails.
            JsonValue errors; Require(!row.TryGet("extraction_errors", out errors) || errors is JsonValue.Array array && array.Items.Count == 0);
        }
        internal static Measurement Measure(JsonValue.Object definition)
        {
            Func<JsonValue.Object, string, string> Ref = (row, field) => ((JsonValue.Object)row.Get(field)).Get("persistent_reference").AsString();
            var props = Properties(definition); bool THRU = Number(props, "Type") == FarSideCountersinkType;
            // Far-side rows must be through all, with the far countersink on and the direction not
            // reversed. Other rows must be the countersink type with a blind end. Both need
            // distance head clearance with a positive value.
            Require((THRU ? Number(props, "EndCondition") == ThroughAllEndCondition && ((JsonValue.Bool)props.Get("FarSideCounterSink")).Value && !((JsonValue.Bool)props.Get("ReverseDirection")).Value :
                Number(props, "Type") == CountersinkType && Number(props, "EndCondition") == BlindEndCondition) &&
                Number(props, "HeadClearanceType") == DistanceHeadClearance && Number(props, "HeadClearance") > 0);
            var call = (JsonValue.Object)definition.Get("owned_shape_profile"); NoErrors(call);
            var pre = (JsonValue.Object)call.Get("before"); var solved = (JsonValue.Object)call.Get("solved"); NoErrors(pre); NoErrors(solved);
            // The profile is read in two snapshots, before the feature and after selections are
            // released. Both must have round-tripped their sketch references.
            Require(pre.Get("state").AsString() == "before_feature" && solved.Get("state").AsString() == "after_selection_release" &&
                ((JsonValue.Bool)pre.Get("sketch_reference_roundtrip")).Value && ((JsonValue.Bool)solved.Get("sketch_reference_roundtrip")).Value &&
                solved.Get("ownership_basis").AsString() == "native_point_sketch_identity");
            // The sketch must keep one non-empty reference and the same context feature across
            // both snapshots. It must also appear exactly once among the pre-feature owned
            // subfeatures.
            var profile = Ref(pre, "sketch_feature"); Require(!string.IsNullOrEmpty(profile) && profile == Ref(solved, "sketch_feature") && Ref(pre, "context_feature") == Ref(solved, "context_feature") &&
                ((JsonValue.Array)pre.Get("owned_subfeatures")).Items.Cast<JsonValue.Object>().Count(row => row.Get("persistent_reference").AsString() == profile) == 1);
            var positions = (JsonValue.Array)definition.Get("positions"); Require(positions.Items.Count == 1);
            // Exactly one 2D placement point, recorded after release, anchors the axis.
            var position = (JsonValue.Object)positions.Items[0]; Require(position.Get("position_state").AsString() == "after_selection_release" && !((JsonValue.Bool)position.Get("is_3d")).Value);
            var model = Vector(position.Get("model_mm"), 3); var m = Vector(position.Get("sketch_transform_si"), 16); var matrix = Vector(solved.Get("model_to_sketch_transform_si"), 16);
            // Element 12 must be 1 in both transforms. The arithmetic below reads only entries 0
            // to 11 (rotation, then translation) and never applies element 12.
            Require(Math.Abs(matrix[12] - 1) < 1e-10 && Math.Abs(m[12] - 1) < 1e-10);
            // The hole axis is the third column of the placement rotation and must be unit length
            // within 1e-9.
            var origin = new Vec3(model[0], model[1], model[2]); var normal = new Vec3(m[2], m[5], m[8]); Require(Math.Abs(normal.Length - 1) < 1e-9);
            Vec3? radialDirection = null;
            // Maps one sketch endpoint to a (radius, depth) pair about the axis through origin.
            // Before that it checks identity evidence: the endpoint must carry either the full
            // identity_basis proof or none of those proof fields.
            Func<JsonValue.Object, double[]> Coordinates = endpoint =>
            {
                Require(((JsonValue.Bool)endpoint.Get("persistent_reference_roundtrip")).Value && ((JsonValue.Bool)endpoint.Get("sketch_identity")).Value);
                JsonValue proof;
                if (endpoint.TryGet("identity_basis", out proof))
                    Require(proof.AsString() == "native_persistent_id_and_point_sketch_identity" && Number(endpoint, "persistent_id_equality") == 1 &&
                        (Number(endpoint, "native_object_equality") == 0 || Number(endpoint, "native_object_equality") == 1) &&
                        endpoint.Get("resolved_point_id").AsString() == endpoint.Get("id").AsString() && ((JsonValue.Bool)endpoint.Get("resolved_sketch_identity")).Value);
                else Require(!endpoint.TryGet("native_object_equality", out proof) && !endpoint.TryGet("persistent_id_equality", out proof) && !endpoint.TryGet("resolved_point_id", out proof) && !endpoint.TryGet("resolved_sketch_identity", out proof));
                // The translation, held in metres, is scaled to millimetres and subtracted before
                // the rotation rows are applied and the placement origin is removed.
                var p = Vector(endpoint.Get("sketch_mm"), 3); var local = new[] { p[0] - matrix[9] * 1000, p[1] - matrix[10] * 1000, p[2] - matrix[11] * 1000 };
                var raw = new Vec3(Enumerable.Sum(Enumerable.Range(0, 3), i => matrix[i] * local[i]), Enumerable.Sum(Enumerable.Range(0, 3), i => matrix[3 + i] * local[i]), Enumerable.Sum(Enumerable.Range(0, 3), i => matrix[6 + i] * local[i])) - origin;
                // Depth is measured against the normal, and the radial part is what remains once
                // the axial component is removed. With raw (3, 0, -2) and normal (0, 0, 1), along
                // is 2, the radial vector is (3, 0, 0) and the result is [3, 2].
                var along = -raw.Dot(normal); var radialVector = raw + along * normal; var r = radialVector.Length;
                if (r > 1e-7)
                {
                    var direction = (1 / r) * radialVector;
                    // Every off-axis point must share one radial direction within 1e-9, which
                    // keeps the outline in a single half-plane. Points on the axis never set that
                    // direction.
                    if (radialDirection.HasValue) Require(direction.DistanceTo(radialDirection.Value) < 1e-9); else radialDirection = direction;
                }
                return new[] { r, along };
            };
            var segments = (JsonValue.Array)solved.Get("segments"); var points = new Dictionary<string, Tuple<double, double, string>>(StringComparer.Ordinal); var counts = new Dictionary<string, int>(StringComparer.Ordinal); var edges = new List<Tuple<string, string>>();
            foreach (JsonValue.Object segment in segments.Items)
            {
                NoErrors(segment);
                // Construction segments are not part of the outline.
                if (((JsonValue.Bool)segment.Get("construction")).Value) continue;
                var geometry = (JsonValue.Object)segment.Get("geometry"); Require(geometry.Get("kind").AsString() == "line"); var ids = new List<string>();
                foreach (var side in new[] { "start", "end" })
                {
                    var endpoint = (JsonValue.Object)geometry.Get(side); var id = endpoint.Get("id").AsString(); var reference = endpoint.Get("persistent_reference").AsString(); Require(!string.IsNullOrEmpty(reference)); var value = Coordinates(endpoint);
                    // An endpoint id seen before must carry the same reference, and the same
                    // radius and depth within 1e-7.
                    Tuple<double, double, string> seen; if (points.TryGetValue(id, out seen)) Require(seen.Item3 == reference && Math.Abs(seen.Item1 - value[0]) < 1e-7 && Math.Abs(seen.Item2 - value[1]) < 1e-7); else points.Add(id, Tuple.Create(value[0], value[1], reference));
                    int count; counts[id] = counts.TryGetValue(id, out count) ? count + 1 : 1; ids.Add(id);
                }
                // A segment that joins a point to itself is rejected.
                Require(ids[0] != ids[1]); edges.Add(Tuple.Create(ids[0], ids[1]));
            }
            // The far-side form needs seven edges and seven points, the blind form six. Every
            // point must be used by exactly two segments, so the segments form closed loops.
            int expected = THRU ? 7 : 6; Require(edges.Count == expected && points.Count == expected && counts.Values.All(count => count == 2));
            var visited = new HashSet<string> { points.Keys.First() };
            // Repeated passes flood outward from one point, and expected passes are enough to
            // cross a single cycle of that length. A complete visited set therefore rules out two
            // disjoint loops.
            for (int pass = 0; pass < expected; pass++) foreach (var edge in edges) if (visited.Contains(edge.Item1) || visited.Contains(edge.Item2)) { visited.Add(edge.Item1); visited.Add(edge.Item2); }
            Require(visited.Count == expected);
            // Diameters in metres become radii in millimetres by multiplying by 500, so 0.01
            // becomes 5. Angles are full included angles in radians, below pi.
            Func<string, double> D = key => Number(props, key) * 500; double hole = D(THRU ? "ThruHoleDiameter" : "HoleDiameter"); double R = D("CounterSinkDiameter");
            var angle = Number(props, "CounterSinkAngle"); Require(hole > 0 && R > hole && angle > 0 && angle < Math.PI);
            // Two vertices sit at the countersink radius: the top at depth 0 and the bottom at the
            // head clearance. On the far-side type a third, deeper one may share it at the far end.
            var axis = points.Values.Where(p => Math.Abs(p.Item1 - R) < 1e-7).OrderBy(p => p.Item2).ToArray(); Require((axis.Length == 2 || THRU && axis.Length == 3) && Math.Abs(axis[0].Item2) < 1e-7);
            // The second-shallowest vertex at the countersink radius gives the head clearance
            // depth.
            double headDepth = axis[1].Item2; Require(headDepth > 0);
            // Matches requires exactly one vertex at a coordinate pair, while Same tests one pair
            // against one vertex; both use a tolerance of 1e-7.
            Func<Tuple<double, double>, bool> Matches = p => points.Values.Count(q => Math.Abs(p.Item1 - q.Item1) < 1e-7 && Math.Abs(p.Item2 - q.Item2) < 1e-7) == 1;
            Func<Tuple<double, double>, Tuple<double, double, string>, bool> Same = (p, q) => Math.Abs(p.Item1 - q.Item1) < 1e-7 && Math.Abs(p.Item2 - q.Item2) < 1e-7;
            Tuple<double, double>[] required; double? throughDepth = null;
            if (THRU)
            {
                double far = Number(props, "FarCounterSinkDiameter") * 500; var farAngle = Number(props, "FarCounterSinkAngle");
                Require(far > hole && farAngle > 0 && farAngle < Math.PI); var basis = points.Values.Where(p => p.Item1 < 1e-7).OrderBy(p => p.Item2).ToArray();
                // Exactly two on-axis vertices must exist, at depth 0 and at the far-end depth
                // tail. hs is where the countersink cone meets the hole radius: with R 5, hole 3
                // and a right angle, tan(angle / 2) is 1 and hs is headDepth + 2. ts is the
                // matching point of the far cone measured back from tail, and it must lie deeper
                // than hs.
                Require(basis.Length == 2 && Math.Abs(basis[0].Item2) < 1e-7); double tail = basis[1].Item2; double hs = headDepth + (R - hole) / Math.Tan(angle / 2), ts = tail - (far - hole) / Math.Tan(farAngle / 2); Require(tail > 0 && ts > hs);
                // Vertices are listed in outline order, starting on the axis at the top; tail is
                // converted to metres as the through depth.
                required = new[] { Tuple.Create(0.0, 0.0), Tuple.Create(R, 0.0), Tuple.Create(R, headDepth), Tuple.Create(hole, hs), Tuple.Create(hole, ts), Tuple.Create(far, tail), Tuple.Create(0.0, tail) }; throughDepth = tail * 1e-3;
            }
            else
            {
                // Depth is converted to millimetres, and the countersink cone must end above it.
                double depth = Number(props, "HoleDepth") * 1000; double drill = Number(props, "DrillAngle");
                Require(depth > 0 && drill > 0 && drill < Math.PI && headDepth + (R - hole) / Math.Tan(angle / 2) < depth);
                // The last vertex is the drill tip on the axis, hole / tan(drill / 2) beyond the
                // depth. A right-angle drill with hole radius 3 puts the tip 3 mm deeper.
                required = new[] { Tuple.Create(0.0, 0.0), Tuple.Create(R, 0.0), Tuple.Create(R, headDepth), Tuple.Create(hole, headDepth + (R - hole) / Math.Tan(angle / 2)), Tuple.Create(hole, depth), Tuple.Create(0.0, depth + hole / Math.Tan(drill / 2)) };
            }
            // Every expected vertex must occur exactly once among the measured points.
            Require(required.All(Matches));
            // Each consecutive pair of required vertices, wrapping from last to first, must be
            // joined by exactly one segment in either direction. Together with the counts checked
            // above, this fixes the whole outline.
            for (int i = 0; i < expected; i++) { var a = required[i]; var b = required[(i + 1) % expected]; Require(edges.Count(edge => Same(a, points[edge.Item1]) && Same(b, points[edge.Item2]) || Same(a, points[edge.Item2]) && Same(b, points[edge.Item1])) == 1); }
            // The head depth is returned in metres.
            return new Measurement { HeadClearanceSi = headDepth * .001, ProfileReference = profile, ThroughDepthSi = throughDepth };
        }
    }
}
