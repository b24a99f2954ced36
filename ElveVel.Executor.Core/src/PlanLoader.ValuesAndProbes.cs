/*
 * Checks parsed JSON plan fragments and turns them into typed plan values: numbers, enums,
 * digests, vectors, frames, 4x4 transforms, string and index lists, drivers with equations, edge,
 * face and body probes, checkpoints, native Simple Hole definitions and 3D sketch entities. Each
 * loader takes the JSON object or value plus a dotted `where` path, and throws PlanSchemaError
 * naming that path at the first rule that fails, so a loader returns either a fully checked value
 * or nothing. Composite loaders call CheckKeys with their allowed key set before reading, then
 * build on the scalar loaders. Vector components are rounded with Json.R6 unless the caller asks
 * to keep full precision. LoadSwSimpleHoleDefinition loads the support probe, frame, drivers and
 * end rows, then runs ValidateNativeIntrinsicFaceFrame last, because that check needs the loaded
 * frame and support.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveVel.Executor.Core
{
    public static partial class PlanLoader
    {
        /// <summary>
        /// Reads a required key and accepts only a JSON number that is neither NaN nor infinite. It
        /// returns the value unrounded, unlike the vector loaders.
        /// </summary>
        private static double LoadFloat(JsonValue.Object o, string key, string where)
        {
            var v = Get(o, key, where) as JsonValue.Number ?? throw new PlanSchemaError(where + "." + key + " must be a number");
            if (double.IsNaN(v.Value) || double.IsInfinity(v.Value)) throw new PlanSchemaError(where + "." + key + " must be finite");
            return v.Value;
        }

        /// <summary>
        /// An absent key and an explicit JSON null both yield null. Any other value must pass
        /// LoadFloat and be strictly greater than zero. The `!(d &gt; 0)` test rejects 0 and every
        /// negative number, so 0 fails with "got 0".
        /// </summary>
        private static double? LoadOptPositive(JsonValue.Object o, string key, string where)
        {
            if (!o.TryGet(key, out var v) || v.IsNull()) return null;
            var d = LoadFloat(o, key, where);
            if (!(d > 0)) throw new PlanSchemaError(where + "." + key + " must be positive; got " + d);
            return d;
        }

        /// <summary>
        /// Each stage reports the same "must be an integer" message: a non-number, a number that is
        /// not integral, and a number that AsInt cannot convert (JsonError). The range is inclusive
        /// on both ends, and a null `max` means there is no upper bound. For example, with min 0
        /// and max 4095, both 4095 and 0 pass and 4096 fails.
        /// </summary>
        private static long LoadInt(JsonValue.Object o, string key, string where, long min, long? max)
        {
            var v = Get(o, key, where) as JsonValue.Number ?? throw new PlanSchemaError(where + "." + key + " must be an integer");
            if (!v.IsInteger) throw new PlanSchemaError(where + "." + key + " must be an integer");
            long n;
            try { n = v.AsInt; } catch (JsonError) { throw new PlanSchemaError(where + "." + key + " must be an integer"); }
            if (n < min || (max is { } mx && n > mx)) throw new PlanSchemaError(where + "." + key + " is out of range; got " + n);
            return n;
        }

        /// <summary>
        /// Only a real JSON boolean passes. Numbers or strings such as 0 or "true" are rejected.
        /// </summary>
        private static bool LoadBool(JsonValue.Object o, string key, string where) =>
            (Get(o, key, where) as JsonValue.Bool ?? throw new PlanSchemaError(where + "." + key + " must be a boolean")).Value;

        /// <summary>
        /// Reads the string through LoadStr with limit 64, then requires an exact, case-sensitive
        /// member of `allowed`. The error message lists every allowed value joined with '|'.
        /// </summary>
        private static string LoadEnum(JsonValue.Object o, string key, HashSet<string> allowed, string where)
        {
            var v = LoadStr(o, key, where, 64);
            if (!allowed.Contains(v)) throw new PlanSchemaError(where + "." + key + " must be one of " + string.Join("|", allowed) + "; got '" + v + "'");
            return v;
        }

        /// <summary>
        /// Reads the string with limit 80, then requires a match with PlanVocabulary.DigestRe. The
        /// error text states the expected form.
        /// </summary>
        private static string LoadDigest(JsonValue.Object o, string key, string where)
        {
            var v = LoadStr(o, key, where, 80);
            if (!PlanVocabulary.DigestRe.IsMatch(v)) throw new PlanSchemaError(where + "." + key + " must be 'sha256:<64 hex>'");
            return v;
        }

        /// <summary>
        /// Handles a bare array element, such as a probe point, rather than a keyed field. It
        /// always rounds each of the three components with Json.R6, because it has no option to
        /// keep precision.
        /// </summary>
        private static Vec3 LoadVec3Value(JsonValue v, string where)
        {
            if (!(v is JsonValue.Array arr) || arr.Items.Count != 3) throw new PlanSchemaError(where + " must have exactly 3 finite numbers");
            var vals = new double[3];
            for (int i = 0; i < 3; i++)
            {
                if (!(arr.Items[i] is JsonValue.Number n) || double.IsNaN(n.Value) || double.IsInfinity(n.Value)) throw new PlanSchemaError(where + " must contain finite numbers");
                vals[i] = Json.R6(n.Value);
            }
            return new Vec3(vals[0], vals[1], vals[2]);
        }

        /// <summary>
        /// With preservePrecision the raw values are kept, except that `n.Value == 0d` is also true
        /// for -0.0, so negative zero is stored as +0.0. Without it each component goes through
        /// Json.R6.
        /// </summary>
        private static Vec3 LoadVec3(JsonValue.Object o, string key, string where, bool preservePrecision = false)
        {
            var v = Get(o, key, where);
            if (!(v is JsonValue.Array arr) || arr.Items.Count != 3) throw new PlanSchemaError(where + "." + key + " must have exactly 3 finite numbers");
            var vals = new double[3];
            for (int i = 0; i < 3; i++)
            {
                if (!(arr.Items[i] is JsonValue.Number n) || double.IsNaN(n.Value) || double.IsInfinity(n.Value)) throw new PlanSchemaError(where + "." + key + " must contain finite numbers");
                vals[i] = preservePrecision ? (n.Value == 0d ? 0d : n.Value) : Json.R6(n.Value);
            }
            return new Vec3(vals[0], vals[1], vals[2]);
        }

        /// <summary>
        /// Loads at full precision so the norm check sees the given values rather than rounded
        /// ones. A norm of at most 1e-12 counts as zero. Any other norm must lie within 0.001 of 1.
        /// For example, (0.6, 0.8, 0) has norm 1 and passes, while (1, 1, 0) has norm about 1.414
        /// and fails. The vector is returned as given and is not normalized.
        /// </summary>
        private static Vec3 LoadUnitVec3(JsonValue.Object o, string key, string where)
        {
            var value = LoadVec3(o, key, where, preservePrecision: true);
            var length = Math.Sqrt(value.X * value.X + value.Y * value.Y + value.Z * value.Z);
            if (length <= 1e-12) throw new PlanSchemaError(where + "." + key + " must be non-zero");
            if (Math.Abs(length - 1d) > 0.001) throw new PlanSchemaError(where + "." + key + " must be a unit vector; got norm " + length);
            return value;
        }

        /// <summary>
        /// Treats the 16 entries as a row-major 4x4 affine matrix. Indices 0–2, 4–6 and 8–10 form
        /// the rotation block and keep full precision, apart from negative zero becoming +0.0.
        /// Translation entries 3, 7 and 11 and the bottom row 12–15 are rounded with Json.R6.
        /// </summary>
        private static double[] LoadTransform16(JsonValue.Object o, string key, string where)
        {
            var v = Get(o, key, where);
            if (!(v is JsonValue.Array arr) || arr.Items.Count != 16) throw new PlanSchemaError(where + "." + key + " must have exactly 16 entries");
            var vals = new double[16];
            for (int i = 0; i < 16; i++)
            {
                if (!(arr.Items[i] is JsonValue.Number n) || double.IsNaN(n.Value) || double.IsInfinity(n.Value)) throw new PlanSchemaError(where + "." + key + " must contain finite numbers");
                vals[i] = (i < 12 && i % 4 != 3) ? (n.Value == 0d ? 0d : n.Value) : Json.R6(n.Value);
            }
            // The bottom row is compared exactly, after rounding, against 0, 0, 0, 1, so a
            // projective or scaled last row is rejected.
            if (vals[12] != 0d || vals[13] != 0d || vals[14] != 0d || vals[15] != 1d) throw new PlanSchemaError(where + "." + key + " must end with the affine row [0,0,0,1]");
            // For every pair of rotation rows, the dot product must be within 0.001 of 1 when the
            // rows are the same and of 0 otherwise. This means unit-length, mutually perpendicular
            // rows, so any scale or shear fails here.
            for (int row = 0; row < 3; row++) for (int column = 0; column < 3; column++)
                    if (Math.Abs(vals[row * 4] * vals[column * 4] + vals[row * 4 + 1] * vals[column * 4 + 1] + vals[row * 4 + 2] * vals[column * 4 + 2] - (row == column ? 1 : 0)) > 0.001) throw new PlanSchemaError(where + "." + key + " rotation block is not orthonormal");
            // This is the 3x3 determinant expanded along the first row. Rows (1,0,0), (0,1,0) and
            // (0,0,-1) pass the orthonormal test but give -1, so the mirror is rejected.
            var determinant = vals[0] * (vals[5] * vals[10] - vals[6] * vals[9]) - vals[1] * (vals[4] * vals[10] - vals[6] * vals[8]) + vals[2] * (vals[4] * vals[9] - vals[5] * vals[8]);
            if (determinant < 0d) throw new PlanSchemaError(where + "." + key + " rotation block must be right-handed");
            return vals;
        }

        /// <summary>
        /// The segment must match ComponentNameRe and must not end with '.'. The text before the
        /// first '.', lowercased, must also not be a Windows reserved device name. For example,
        /// "Nul.txt" has stem "nul" and is refused, "COM3" is refused, and "com10" passes because
        /// the loop covers only 1 to 9.
        /// </summary>
        private static bool IsSafePathSegment(string value)
        {
            if (!PlanVocabulary.ComponentNameRe.IsMatch(value) || value.EndsWith(".")) return false;
            var stem = value.Split('.')[0].ToLowerInvariant();
            if (stem == "con" || stem == "prn" || stem == "aux" || stem == "nul") return false;
            for (int i = 1; i <= 9; i++) if (stem == "com" + i || stem == "lpt" + i) return false;
            return true;
        }

        /// <summary>
        /// This is the bare-value form of LoadFloat, used for array items. It applies the same
        /// finite check and does not round.
        /// </summary>
        private static double LoadFloatValue(JsonValue v, string where)
        {
            if (!(v is JsonValue.Number n)) throw new PlanSchemaError(where + " must be a number");
            if (double.IsNaN(n.Value) || double.IsInfinity(n.Value)) throw new PlanSchemaError(where + " must be finite");
            return n.Value;
        }

        /// <summary>
        /// The entry count is checked against `limit` before any item is read. Each entry must be a
        /// non-empty string. Order is kept, duplicates are allowed, and an empty array gives an
        /// empty result.
        /// </summary>
        private static string[] LoadStrList(JsonValue.Object o, string key, string where, int limit)
        {
            var v = Get(o, key, where);
            if (!(v is JsonValue.Array arr)) throw new PlanSchemaError(where + "." + key + " must be an array of strings");
            if (arr.Items.Count > limit) throw new PlanSchemaError(where + "." + key + " exceeds " + limit + " entries");
            var keep = new List<string>();
            foreach (var item in arr.Items)
            {
                if (!(item is JsonValue.String s) || s.Value.Length == 0) throw new PlanSchemaError(where + "." + key + " entries must be non-empty strings");
                keep.Add(s.Value);
            }
            return keep.ToArray();
        }

        /// <summary>
        /// Entries must be integral, non-negative, below `below` when it is given, and unique. For
        /// example, with below = 4, [0, 3] passes, [4] fails as outside the pattern's 4 instances,
        /// and [1, 1] fails as a duplicate. The order of the input is kept.
        /// </summary>
        private static int[] LoadIndexList(JsonValue.Object o, string key, string where, int limit, int? below)
        {
            var v = Get(o, key, where);
            if (!(v is JsonValue.Array arr)) throw new PlanSchemaError(where + "." + key + " must be an array of integers");
            if (arr.Items.Count > limit) throw new PlanSchemaError(where + "." + key + " exceeds " + limit + " entries");
            var seen = new HashSet<int>(); var keep = new List<int>();
            foreach (var item in arr.Items)
            {
                if (!(item is JsonValue.Number n) || !n.IsInteger) throw new PlanSchemaError(where + "." + key + " entries must be integers");
                var value = (int)n.AsInt;
                if (value < 0) throw new PlanSchemaError(where + "." + key + " entries must be non-negative; got " + value);
                if (below is { } bound && value >= bound) throw new PlanSchemaError(where + "." + key + " entry " + value + " is outside the pattern's " + bound + " instances");
                if (!seen.Add(value)) throw new PlanSchemaError(where + "." + key + " has duplicate entries");
                keep.Add(value);
            }
            return keep.ToArray();
        }

        /// <summary>
        /// `Optional` returns null for an absent or JSON-null driver key, so depth and draft_angle
        /// may be left out. The other four flags are required booleans.
        /// </summary>
        private static SwSimpleHoleEndDefinition LoadSwSimpleHoleEnd(JsonValue value, string where)
        {
            var row = Obj(value, where);
            Driver Optional(string key) => row.TryGet(key, out var item) && !item.IsNull() ? LoadDriver(item, where + "." + key) : null;
            CheckKeys(row, new HashSet<string> { "end_condition", "depth", "draft_while_extruding", "draft_outward", "draft_angle", "reverse_offset", "translate_surface" }, where);
            var result = new SwSimpleHoleEndDefinition { EndConditionName = LoadStr(row, "end_condition", where, 200), Depth = Optional("depth"), DraftAngle = Optional("draft_angle"), DraftWhileExtruding = LoadBool(row, "draft_while_extruding", where), DraftOutward = LoadBool(row, "draft_outward", where), ReverseOffset = LoadBool(row, "reverse_offset", where), TranslateSurface = LoadBool(row, "translate_surface", where) };
            // Maps the end-condition name to its numeric code through NativeHoleContracts, keeping
            // both the name and the code on the result.
            result.EndCondition = NativeHoleContracts.EndConditionCode(result.EndConditionName);
            // Blind and mid-plane ends are the two conditions that need a distance.
            var distanceEnd = result.EndConditionName == "swEndCondBlind" || result.EndConditionName == "swEndCondMidPlane";
            // Three rules apply. A distance end needs a depth greater than zero. Any other end may
            // carry a depth only if it is not negative. Drafting while extruding requires a draft
            // angle. For example, swEndCondBlind with depth 0 fails, and any end with depth -1
            // fails.
            if ((distanceEnd && result.Depth == null) || (result.Depth != null && (result.Depth.Value < 0 || (distanceEnd && result.Depth.Value <= 0)) || (result.DraftWhileExtruding && result.DraftAngle == null))) throw new PlanSchemaError(where + ": invalid native Simple Hole depth/draft");
            return result;
        }

        /// <summary>
        /// Two modes share this check. The default mode is the strict native Simple Hole rule, and
        /// generalPlanar allows any plane normal with looser tolerances. In both modes the support
        /// must be planar and all frame vectors finite. The frame must equal the canonical frame
        /// derived from Z alone, with the origin at the foot of the perpendicular from the world
        /// origin.
        /// </summary>
        private static void ValidateNativeIntrinsicFaceFrame(Frame frame, FaceProbe support, string where, bool generalPlanar = false)
        {
            if (!generalPlanar)
            {
                // `axis` is the index of the component whose magnitude is within 1e-8 of 1, or -1
                // when no component qualifies. The next check also requires the other two
                // components to be below 1e-8, so Z must be a signed coordinate axis.
                var values = new[] { frame.Z.X, frame.Z.Y, frame.Z.Z }; var axis = Array.FindIndex(values, value => Math.Abs(Math.Abs(value) - 1d) < 1e-8);
                if (support.SurfaceKind != "plane" || axis < 0 || values.Where((_, index) => index != axis).Any(value => Math.Abs(value) >= 1e-8) || !NativeFinite(frame.Origin) || !NativeFinite(frame.X) || !NativeFinite(frame.Y) || !NativeFinite(frame.Z)) throw new PlanSchemaError(where + ": native Simple Hole intrinsic frame requires finite axis-aligned placement");
                // The canonical X is native Y when Z lies along native X, and native X otherwise.
                // Y is then derived as Z × X.
                var xAxis = axis == 0 ? new Vec3(0, 1, 0) : new Vec3(1, 0, 0);
                var yAxis = PlaneFrames.Cross(frame.Z, xAxis);
                // Z is a signed axis here, so `distance` is the plane's offset and `expected` is
                // the point of the plane nearest the world origin. For example, Z = (0,0,-1) with
                // origin (5,3,10) gives distance -10 and expected (0,0,10), so that origin fails.
                var distance = frame.Origin.Dot(frame.Z); var expected = new Vec3(frame.Z.X * distance, frame.Z.Y * distance, frame.Z.Z * distance);
                // Support points must lie on the plane within PlanVocabulary.Epsilon. Each normal
                // may point along +Z or -Z, which is why the smaller of the two differences is
                // taken.
                if (!NativeSame(frame.Origin, expected, 1e-6) || !NativeSame(frame.X, xAxis, 1e-8) || !NativeSame(frame.Y, yAxis, 1e-8) || support.Points.Any(point => Math.Abs(point.Dot(frame.Z) - distance) >= PlanVocabulary.Epsilon) || support.Normals.Any(normal => Math.Min((normal - frame.Z).Length, (normal + frame.Z).Length) >= PlanVocabulary.Epsilon)) throw new PlanSchemaError(where + ": native Simple Hole frame differs from projected origin/native axes/support");
                return;
            }
            if (support.SurfaceKind != "plane" || !NativeFinite(frame.Origin) || !NativeFinite(frame.X) || !NativeFinite(frame.Y) || !NativeFinite(frame.Z)) throw new PlanSchemaError(where + ": native intrinsic face frame requires finite planar support");
            var axis2 = NativeUnit(frame.Z);
            // This is native X minus its component along Z, i.e. X − (Z·X)Z written out per
            // coordinate. For Z = (0,0,1) it gives (1,0,0).
            var xProjection = new Vec3(1 - axis2.X * axis2.X, -axis2.X * axis2.Y, -axis2.X * axis2.Z);
            // A normal along native X has no unique projected X direction;
            // fall back to the projection of native Y.
            if (xProjection.Length <= 1e-9) xProjection = new Vec3(-axis2.Y * axis2.X, 1 - axis2.Y * axis2.Y, -axis2.Y * axis2.Z);
            xProjection = NativeUnit(xProjection);
            // Y is Z × projected X, so the derived frame is fixed entirely by the normal.
            var yProjection = PlaneFrames.Cross(axis2, xProjection);
            var height = frame.Origin.Dot(axis2); var expectedOrigin = new Vec3(axis2.X * height, axis2.Y * height, axis2.Z * height);
            // Frame axes must have unit length within 2e-6 and match the derived axes within 2e-6
            // after normalization. The origin, the support point heights and the ±Z normal
            // alignment are each checked within 1e-4.
            if (new[] { frame.X, frame.Y, frame.Z }.Any(vector => Math.Abs(vector.Length - 1) > 2e-6) || !NativeSame(NativeUnit(frame.X), xProjection, 2e-6) || !NativeSame(NativeUnit(frame.Y), yProjection, 2e-6) || !NativeSame(frame.Origin, expectedOrigin, 1e-4) || support.Points.Any(point => Math.Abs(point.Dot(axis2) - height) >= 1e-4) || support.Normals.Any(normal => Math.Min((normal - axis2).Length, (normal + axis2).Length) >= 1e-4)) throw new PlanSchemaError(where + ": native owned positions differ from projected origin/canonical axes/support");
        }

        /// <summary>
        /// `center` must be a JSON array of exactly two drivers. `reverse_end` is optional, and
        /// absent or null gives null. All seven behaviour flags are required booleans.
        /// </summary>
        private static SwSimpleHoleDefinition LoadSwSimpleHoleDefinition(JsonValue value, string where)
        {
            var row = Obj(value, where);
            CheckKeys(row, new HashSet<string> { "support", "frame", "center", "diameter", "end", "reverse_end", "flip_side_to_cut", "reverse_direction", "feature_scope", "auto_select", "assembly_feature_scope", "auto_select_components", "propagate_feature_to_parts" }, where);
            var center = Get(row, "center", where) as JsonValue.Array; if (center == null || center.Items.Count != 2) throw new PlanSchemaError(where + ": center requires two drivers");
            var result = new SwSimpleHoleDefinition { Support = LoadFaceProbe(Get(row, "support", where), where + ".support"), Frame = LoadFrame(row, "frame", where), Center = new[] { LoadDriver(center.Items[0], where + ".center[0]"), LoadDriver(center.Items[1], where + ".center[1]") }, Diameter = LoadDriver(Get(row, "diameter", where), where + ".diameter"), End = LoadSwSimpleHoleEnd(Get(row, "end", where), where + ".end"), ReverseEnd = row.TryGet("reverse_end", out var reverseJson) && !reverseJson.IsNull() ? LoadSwSimpleHoleEnd(reverseJson, where + ".reverse_end") : null, FlipSideToCut = LoadBool(row, "flip_side_to_cut", where), ReverseDirection = LoadBool(row, "reverse_direction", where), FeatureScope = LoadBool(row, "feature_scope", where), AutoSelect = LoadBool(row, "auto_select", where), AssemblyFeatureScope = LoadBool(row, "assembly_feature_scope", where), AutoSelectComponents = LoadBool(row, "auto_select_components", where), PropagateFeatureToParts = LoadBool(row, "propagate_feature_to_parts", where) };
            // The diameter driver's value must be greater than zero and the support face a plane
            // before the frame check runs.
            if (result.Diameter.Value <= 0 || result.Support.SurfaceKind != "plane") throw new PlanSchemaError(where + ": native Simple Hole needs positive diameter and planar support");
            // Called without generalPlanar, so the strict axis-aligned mode applies.
            ValidateNativeIntrinsicFaceFrame(result.Frame, result.Support, where);
            return result;
        }

        /// <summary>
        /// All four vectors are loaded at full precision. No orthogonality or unit-length check is
        /// made here; callers such as the Simple Hole loader validate the frame afterwards.
        /// </summary>
        private static Frame LoadFrame(JsonValue.Object o, string key, string where)
        {
            var f = Obj(Get(o, key, where), where + "." + key);
            CheckKeys(f, new HashSet<string> { "origin", "x", "y", "z" }, where + "." + key);
            return new Frame { Origin = LoadVec3(f, "origin", where + "." + key, true), X = LoadVec3(f, "x", where + "." + key, true), Y = LoadVec3(f, "y", where + "." + key, true), Z = LoadVec3(f, "z", where + "." + key, true) };
        }

        /// <summary>
        /// Up to 512 variable names are allowed, text up to LoadStr's limit of 2000, binding from
        /// BindingStatuses, and an optional reason.
        /// </summary>
        private static Equation LoadEquation(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "text", "variables", "binding", "reason" }, where);
            var vars = LoadStrList(o, "variables", where, 512);
            return new Equation { Text = LoadStr(o, "text", where, 2000), Variables = vars, Binding = LoadEnum(o, "binding", BindingStatuses, where), Reason = LoadOptStr(o, "reason", where, 200) };
        }

        /// <summary>
        /// `value` is a required finite number. `equation` is optional, and absent or JSON null
        /// leaves Equation null. Only the two keys are accepted.
        /// </summary>
        private static Driver LoadDriver(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "value", "equation" }, where);
            Equation eq = null;
            if (o.TryGet("equation", out var ej) && !ej.IsNull()) eq = LoadEquation(ej, where + ".equation");
            return new Driver { Value = LoadFloat(o, "value", where), Equation = eq };
        }

        /// <summary>
        /// An edge must carry between 3 and 8 sample points, each rounded through LoadVec3Value.
        /// The length is only required to be finite and is not checked for sign.
        /// </summary>
        private static EdgeProbe LoadEdgeProbe(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "points", "curve_kind", "length_mm", "seam", "likely_merge_split", "source_node_id" }, where);
            var pts = Get(o, "points", where);
            if (!(pts is JsonValue.Array arr)) throw new PlanSchemaError(where + ".points must be an array of 3D points");
            if (arr.Items.Count < 3 || arr.Items.Count > 8) throw new PlanSchemaError(where + ".points must hold 3.." + 8 + " samples");
            var points = new List<Vec3>();
            foreach (var p in arr.Items) points.Add(LoadVec3Value(p, where + ".point"));
            return new EdgeProbe { Points = points.ToArray(), CurveKind = LoadEnum(o, "curve_kind", CurveKinds, where), LengthMm = LoadFloat(o, "length_mm", where), Seam = LoadBool(o, "seam", where), LikelyMergeSplit = LoadBool(o, "likely_merge_split", where), SourceNodeId = LoadStr(o, "source_node_id", where, 200) };
        }

        /// <summary>
        /// Probes are loaded before expected_count is read, so a malformed probe is reported ahead
        /// of any count mismatch. The count must then equal the number of probes exactly. For
        /// example, expected_count 2 with 3 probes fails with "is 2 but 3 probes are present".
        /// </summary>
        private static EdgeProbeGroup LoadEdgeProbeGroup(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "expected_count", "tolerance_mm", "probes" }, where);
            var probes = Get(o, "probes", where) as JsonValue.Array;
            if (probes == null) throw new PlanSchemaError(where + ".probes must be an array");
            if (probes.Items.Count > 4096) throw new PlanSchemaError(where + ".probes exceeds " + 4096 + " entries");
            var items = new List<EdgeProbe>();
            for (int i = 0; i < probes.Items.Count; i++) items.Add(LoadEdgeProbe(probes.Items[i], where + ".probes[" + i + "]"));
            var count = (int)LoadInt(o, "expected_count", where, 0, 4096);
            if (count != items.Count) throw new PlanSchemaError(where + ".expected_count is " + count + " but " + items.Count + " probes are present");
            return new EdgeProbeGroup { ExpectedCount = count, ToleranceMm = LoadFloat(o, "tolerance_mm", where), Probes = items.ToArray() };
        }

        /// <summary>
        /// The face must carry 1 to 8 points, paired one-to-one with normals by index. Normals are
        /// rounded but not checked for unit length. boundary_samples may hold 0 to 24 points.
        /// </summary>
        private static FaceProbe LoadFaceProbe(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "points", "normals", "surface_kind", "area_mm2", "boundary_samples", "source_node_id" }, where);
            var pointsJson = Get(o, "points", where);
            var normalsJson = Get(o, "normals", where);
            if (!(pointsJson is JsonValue.Array points)) throw new PlanSchemaError(where + ".points must be an array");
            if (!(normalsJson is JsonValue.Array normals)) throw new PlanSchemaError(where + ".normals must be an array");
            if (points.Items.Count < 1 || points.Items.Count > 8) throw new PlanSchemaError(where + ".points must hold 1.." + 8 + " samples");
            if (points.Items.Count != normals.Items.Count) throw new PlanSchemaError(where + ".points and normals must be paired");
            var p = new List<Vec3>(); var n = new List<Vec3>();
            for (int i = 0; i < points.Items.Count; i++)
            {
                p.Add(LoadVec3Value(points.Items[i], where + ".point"));
                n.Add(LoadVec3Value(normals.Items[i], where + ".normal"));
            }
            var b = Get(o, "boundary_samples", where) as JsonValue.Array;
            if (b == null) throw new PlanSchemaError(where + ".boundary_samples must be an array");
            if (b.Items.Count > 24) throw new PlanSchemaError(where + ".boundary_samples exceeds " + 24);
            var boundary = new List<Vec3>(); foreach (var item in b.Items) boundary.Add(LoadVec3Value(item, where + ".boundary"));
            return new FaceProbe { Points = p.ToArray(), Normals = n.ToArray(), SurfaceKind = LoadEnum(o, "surface_kind", SurfaceKinds, where), AreaMm2 = LoadFloat(o, "area_mm2", where), BoundarySamples = boundary.ToArray(), SourceNodeId = LoadStr(o, "source_node_id", where, 200) };
        }

        private static BodyProbe LoadBodyProbe(JsonValue v, string where)
        {
            var o = Obj(v, where);
            // These local helpers treat an absent key and JSON null alike as missing. MaybeVec
            // rounds through LoadVec3's default path.
            Vec3? MaybeVec(string key) { if (!o.TryGet(key, out var j) || j.IsNull()) return null; return LoadVec3(o, key, where); }
            double? MaybeFloat(string key) { if (!o.TryGet(key, out var j) || j.IsNull()) return null; return LoadFloat(o, key, where); }
            CheckKeys(o, new HashSet<string> { "kind", "interior_point", "bbox_min", "bbox_max", "volume_mm3", "area_mm2", "samples" }, where);
            var kind = LoadEnum(o, "kind", new HashSet<string> { "solid", "surface" }, where);
            var samples = Get(o, "samples", where) as JsonValue.Array;
            if (samples == null) throw new PlanSchemaError(where + ".samples must be an array");
            if (samples.Items.Count > 8) throw new PlanSchemaError(where + ".samples exceeds " + 8);
            var sampleList = new List<Vec3>(); foreach (var item in samples.Items) sampleList.Add(LoadVec3Value(item, where + ".sample"));
            var probe = new BodyProbe { Kind = kind, InteriorPoint = MaybeVec("interior_point"), BboxMin = MaybeVec("bbox_min"), BboxMax = MaybeVec("bbox_max"), VolumeMm3 = MaybeFloat("volume_mm3"), AreaMm2 = MaybeFloat("area_mm2"), Samples = sampleList.ToArray() };
            // A solid needs volume and both bbox corners. The ordering of bbox_min and bbox_max is
            // not compared.
            if (probe.Kind == "solid" && (probe.VolumeMm3 == null || probe.BboxMin == null || probe.BboxMax == null)) throw new PlanSchemaError(where + ": solid body probes require bounds and volume_mm3");
            // A surface needs an area and at least one sample, although the samples array itself
            // may be empty for solids.
            if (probe.Kind == "surface" && (probe.AreaMm2 == null || sampleList.Count == 0)) throw new PlanSchemaError(where + ": surface body probes require samples and area_mm2");
            return probe;
        }

        /// <summary>
        /// Every field is required. The counts must be zero or more, with no upper bound, and are
        /// cast to int.
        /// </summary>
        private static Checkpoint LoadCheckpoint(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "volume_mm3", "bbox_min", "bbox_max", "centroid", "solid_count", "surface_body_count", "surface_area_mm2" }, where);
            return new Checkpoint { VolumeMm3 = LoadFloat(o, "volume_mm3", where), BboxMin = LoadVec3(o, "bbox_min", where), BboxMax = LoadVec3(o, "bbox_max", where), Centroid = LoadVec3(o, "centroid", where), SolidCount = (int)LoadInt(o, "solid_count", where, 0, null), SurfaceBodyCount = (int)LoadInt(o, "surface_body_count", where, 0, null), SurfaceAreaMm2 = LoadFloat(o, "surface_area_mm2", where) };
        }

        // -- the welded sketch entries ----------------------------------------

        private static JsonValue[] WeldArray(JsonValue.Object o, string key, string where, int maximum)
        {
            // The array must hold between 1 and `maximum` items. An empty array is rejected, and
            // the items are returned as a new array.
            var v = Get(o, key, where);
            if (!(v is JsonValue.Array arr)) throw new PlanSchemaError(where + "." + key + " must be an array");
            if (arr.Items.Count < 1 || arr.Items.Count > maximum) throw new PlanSchemaError(where + "." + key + " must hold 1.." + maximum + " entries");
            return arr.Items.ToArray();
        }

        /// <summary>
        /// False both for an absent key and for an explicit JSON null.
        /// </summary>
        private static bool HasValue(JsonValue.Object o, string key) => o.TryGet(key, out var j) && !j.IsNull();

        /// <summary>
        /// Only `entities` is accepted. Each entity gets its index in the error path, for example
        /// "where.entities[3]".
        /// </summary>
        private static Sketch3DDefinition LoadSketch3D(JsonValue.Object o, string where)
        {
            CheckKeys(o, new HashSet<string> { "entities" }, where);
            return new Sketch3DDefinition
            {
                Entities = WeldArray(o, "entities", where, 4096)
                    .Select((v, i) => LoadSketch3DEntity(v, where + ".entities[" + i + "]")).ToArray(),
            };
        }

        /// <summary>
        /// Both lines and arcs need start and end, which are rounded. An arc also needs center,
        /// which is rounded, and normal, which is kept at full precision and must have a norm
        /// within 0.001 of 1.
        /// </summary>
        private static Sketch3DEntity LoadSketch3DEntity(JsonValue value, string where)
        {
            var o = Obj(value, where);
            CheckKeys(o, new HashSet<string> { "id", "type", "construction", "start", "end", "center", "normal" }, where);
            var type = LoadEnum(o, "type", new HashSet<string> { "line", "arc" }, where);
            var e = new Sketch3DEntity
            {
                Id = LoadStr(o, "id", where, 200), Type = type, Construction = LoadBool(o, "construction", where),
                Start = LoadVec3(o, "start", where), End = LoadVec3(o, "end", where),
            };
            if (type == "arc")
            {
                if (!HasValue(o, "center") || !HasValue(o, "normal")) throw new PlanSchemaError(where + ": an arc carries center and normal");
                e.Center = LoadVec3(o, "center", where);
                e.Normal = LoadVec3(o, "normal", where, preservePrecision: true);
                if (Math.Abs(e.Normal.Value.Length - 1d) > 0.001) throw new PlanSchemaError(where + ".normal must be a unit vector");
            }
            else if (HasValue(o, "center") || HasValue(o, "normal")) throw new PlanSchemaError(where + ": a line carries no center or normal");
            return e;
        }

        /// <summary>
        /// A sketch node id and an entity id, each up to LoadStr's limit of 200.
        /// </summary>
        private static MemberSegmentRef LoadMemberSegment(JsonValue value, string where)
        {
            var o = Obj(value, where);
            CheckKeys(o, new HashSet<string> { "sketch_node_id", "entity_id" }, where);
            return new MemberSegmentRef { SketchNodeId = LoadStr(o, "sketch_node_id", where, 200), EntityId = LoadStr(o, "entity_id", where, 200) };
        }

        /// <summary>
        /// member_step is optional and, when present, must be an integer from 0 to 4095. segment
        /// and probe are both required.
        /// </summary>
        private static MemberBodyRef LoadMemberBody(JsonValue value, string where)
        {
            var o = Obj(value, where);
            CheckKeys(o, new HashSet<string> { "member_step", "segment", "probe" }, where);
            return new MemberBodyRef
            {
                MemberStep = HasValue(o, "member_step") ? (int?)LoadInt(o, "member_step", where, 0, 4095) : null,
                Segment = LoadMemberSegment(Get(o, "segment", where), where + ".segment"),
                Probe = LoadBodyProbe(Get(o, "probe", where), where + ".probe"),
            };
        }
    }
}
