/*
 * Holds the loader's closed vocabularies and the small readers that check plan rows against them,
 * each throwing PlanSchemaError with a path such as "where.key" on the first bad value. The
 * property readers take a RowContext by ref that bundles the row, its contract object and the
 * error path. An absent key and an explicit JSON null count alike as no value. Nested helper
 * classes check native positions and normals against a frame, read hole-element arrays and read
 * optional Wizard values, each carrying its own path for messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// Decodes the canonical JSON into strongly typed models and enforces the
    /// subset rules of <c>contracts/generative-design.json</c>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// There is no reflection, no external validator and no guessing here. An
    /// unknown property, a wrong type, a missing required field, or any value
    /// outside its contract is a fatal <see cref="PlanSchemaError"/>.
    /// </para>
    /// </remarks>
    public static partial class PlanLoader
    {
        // Closed vocabularies (definition.$defs). These cross the process
        // boundary, so every value is checked against the contract bounds too.
        private static readonly HashSet<string> MateEntityKinds =
            new HashSet<string> { "axis", "plane", "point", "component" };
        private static readonly HashSet<string> AlignKinds =
            new HashSet<string> { "aligned", "anti_aligned" };
        private static readonly HashSet<string> ComponentKinds =
            new HashSet<string> { "part", "assembly" };
        private static readonly HashSet<string> WidthConstraintKinds =
            new HashSet<string> { "centered", "free", "dimension", "percent" };
        private static readonly HashSet<string> ValueMateTypes =
            new HashSet<string> { "distance", "angle", "gear", "rack_pinion" };
        /// <summary>
        /// "distance" and "angle" appear both here and in ValueMateTypes, so one mate type can fall
        /// under both sets.
        /// </summary>
        private static readonly HashSet<string> AlignMateTypes =
            new HashSet<string> { "coincident", "concentric", "parallel",
                "distance", "angle", "symmetric", "tangent" };
        private static readonly HashSet<string> ComponentPatternKinds =
            new HashSet<string> { "linear", "circular", "axial" };
        private static readonly HashSet<string> V11PartOps =
            new HashSet<string> { "sheet_base_flange", "sheet_fold", "sheet_tab",
                "sketch3d", "weldment", "structural_member", "member_trim",
                "hide_bodies" };
        private static readonly HashSet<string> V10MateFeatureTypes =
            new HashSet<string> { "width", "symmetric", "tangent" };

        private static readonly HashSet<string> EntityTypes =
            new HashSet<string> { "point", "line", "arc", "circle", "spline", "bezier" };
        private static readonly HashSet<string> RelationTypes =
            new HashSet<string> { "coincident", "horizontal", "vertical", "parallel",
                "perpendicular", "equal", "tangent", "symmetric" };
        private static readonly HashSet<string> DimensionTypes =
            new HashSet<string> { "distance", "angle", "radius" };

        private static readonly HashSet<string> EndKinds =
            new HashSet<string> { "blind", "mid_plane", "two_sided", "through_all" };
        private static readonly HashSet<string> Directions =
            new HashSet<string> { "forward", "backward", "both" };
        private static readonly HashSet<string> RevolveKinds =
            new HashSet<string> { "full", "blind", "mid_plane", "two_sided" };

        private static readonly HashSet<string> HoleVariants =
            new HashSet<string> { "clearance", "counterbore", "countersink", "tapped" };
        private static readonly HashSet<string> BottomShapes =
            new HashSet<string> { "flat", "drill_point" };
        private static readonly HashSet<string> Hands =
            new HashSet<string> { "Right", "Left" };
        private static readonly HashSet<string> CombineOps =
            new HashSet<string> { "fuse", "cut", "common" };

        /// <summary>
        /// Export coverage is exactly one of <c>numeric_only</c> or
        /// <c>bound</c>. Any other value is a schema failure, not a reason to
        /// fall back to geometry-comparison evidence.
        /// </summary>
        private static readonly HashSet<string> BindingStatuses =
            new HashSet<string> { "bound", "numeric_only" };

        private static readonly HashSet<string> CurveKinds =
            new HashSet<string> { "line", "circle", "ellipse", "bspline", "other" };
        private static readonly HashSet<string> SurfaceKinds =
            new HashSet<string> { "plane", "cylinder", "cone", "sphere", "torus",
                "bspline", "other" };
        private static readonly HashSet<string> HistoryStatuses =
            new HashSet<string> { "full", "hybrid", "flat" };

        // --- shared property casting --------------------------------------

        private static string[] ContractStrings(string key, ref RowContext a)
            => ((JsonValue.Array)a.contract.Get(key)).Items.Select(v => v.AsString()).ToArray();

        /// <summary>
        /// True only when the key is present and its value is not JSON null; the optional readers
        /// below return null in both other cases.
        /// </summary>
        private static bool HasValue(string key, ref RowContext a)
            => a.row.TryGet(key, out var p) && !(p is JsonValue.Null);

        /// <summary>
        /// Only a JSON string of at most 200 characters passes; a number or bool under the key is
        /// an error rather than being treated as absent.
        /// </summary>
        private static string OptionalNativeText(string key, ref RowContext a)
        {
            if (!HasValue(key, ref a)) return null;
            var s = Get(a.row, key, a.where) as JsonValue.String;
            if (s == null || s.Value.Length > 200)
                throw new PlanSchemaError($"{a.where}.{key}: bounded native text required");
            return s.Value;
        }

        private static bool RequiredBool(string key, ref RowContext a)
            => LoadBool(a.row, key, a.where);

        /// <summary>
        /// An absent or null key gives null; any other value is read through RequiredBool, so it
        /// gets the same check as a required flag.
        /// </summary>
        private static bool? OptionalBool(string key, ref RowContext a)
            => HasValue(key, ref a) ? (bool?)RequiredBool(key, ref a) : null;

        /// <summary>
        /// The driver is loaded with the path "where.key", so errors inside it name this property.
        /// </summary>
        private static Driver OptionalDriver(string key, ref RowContext a)
            => HasValue(key, ref a)
                ? LoadDriver(Get(a.row, key, a.where), $"{a.where}.{key}")
                : null;

        /// <summary>
        /// The flag and the operand must agree: enabled with a null operand, or disabled with an
        /// operand, both throw; for example enabled=true with operand null compares true != false
        /// and fails.
        /// </summary>
        private static void CheckOverride(bool enabled, object operand, string name, ref RowContext a)
        {
            if (enabled != (operand != null))
                throw new PlanSchemaError(
                    $"{a.where}: {name} override/value disagreement");
        }

        /// <summary>
        /// A null angle is skipped; otherwise the interval is open, so 90 passes while 0 and 180
        /// themselves are refused.
        /// </summary>
        private static void CheckNativeAngle(Driver angle, ref RowContext a)
        {
            if (angle != null && (angle.Value <= 0 || angle.Value >= 180))
                throw new PlanSchemaError($"{a.where}: native angle must be between 0 and 180 degrees");
        }

        // --- Wizard callback property casters ------------------------------

        /// <summary>
        /// Reference is either explicit JSON null ("no cross-reference
        /// evidence") or a bounded native name/guid string; never a client ID.
        /// </summary>
        private static string RelationReference(string key, ref OwnerContext a, ref RelationContext b)
        {
            // Absent or null gives null; any other value must be a string of at most 200
            // characters, with ".relation" added to the error path.
            if (!b.relation.TryGet(key, out var p) || p.IsNull()) return null;
            return LoadStr(b.relation, key, a.where + ".relation", 200);
        }

        private static string DimensionReference(string key, ref OwnerContext a, ref DimensionContext b)
        {
            if (!b.dimension.TryGet(key, out var p) || p.IsNull()) return null;
            return LoadStr(b.dimension, key, a.where + ".dimension", 200);
        }

        /// <summary>
        /// Bundles a frame, an error path, a target normal z and a plane height so that several
        /// positions and normals can be checked against the same plane.
        /// </summary>
        private sealed class FrameCheck { public Frame frame; public string where; public Vec3 z; public double height;
            /// <summary>
            /// A normal counts as aligned only when its dot product with frame.Z is within 1e-8 of
            /// 1; any non-finite component fails at once.
            /// </summary>
            internal bool IsOffNormal(Vec3 normal) => !IsFinite(normal) || Math.Abs(normal.Dot(frame.Z) - 1) > 1e-8;

            /// <summary>
            /// Dividing by the largest absolute component first keeps the length computation away
            /// from overflow and underflow; for example (0,3,4) becomes (0,0.75,1), whose length
            /// 1.25 gives (0,0.6,0.8). A zero or non-finite vector throws.
            /// </summary>
            internal Vec3 Normalize(Vec3 value)
            {
                var max = Components(value).Select(Math.Abs).Max();
                if (!IsFinite(value) || max <= 0) throw new PlanSchemaError(
                    $"{where}: native owned positions contain a degenerate direction");
                var unit0 = new Vec3(value.X/max, value.Y/max, value.Z/max);
                var len = unit0.Length;
                return new Vec3(unit0.X/len, unit0.Y/len, unit0.Z/len);
            }

            /// <summary>
            /// The point's signed distance along z must match height within 1e-4; non-finite points
            /// always count as off.
            /// </summary>
            internal bool IsOffPlane(Vec3 point) => !IsFinite(point) || Math.Abs(point.Dot(z) - height) > 1e-4;

            /// <summary>
            /// The normal is normalized first, so its scale doesn't matter, then compared with z
            /// per component within 2e-6; a zero vector throws from Normalize.
            /// </summary>
            internal bool DiffersFromZ(Vec3 normal) => !NearlyEqual(Normalize(normal), z, 2e-6);
} private sealed class AxisCheck { public int axis; public double distance; public FrameCheck frameCheck;

            /// <summary>
            /// True for every index except the checked axis.
            /// </summary>
            internal bool IsOtherAxis(double value, int index) => index != axis;

            /// <summary>
            /// Distance is measured along frameCheck.frame.Z, not along the FrameCheck's own z,
            /// with a tolerance of 1e-5.
            /// </summary>
            internal bool IsOffDistance(Vec3 point) =>
                !IsFinite(point) || Math.Abs(point.Dot(frameCheck.frame.Z) - distance) > 1e-5;
        }

        /// <summary>
        /// Components come out in fixed X, Y, Z order, which IsFinite and NearlyEqual rely on when
        /// zipping two vectors.
        /// </summary>
        internal static double[] Components(Vec3 v) => new[] { v.X, v.Y, v.Z };

        internal static bool IsFinite(Vec3 v)
            => Components(v).All(value => !double.IsNaN(value) && !double.IsInfinity(value));

        /// <summary>
        /// Tolerance is per component and inclusive, not a Euclidean distance: (1,0,0) and
        /// (1,0,3e-6) differ at tolerance 2e-6.
        /// </summary>
        internal static bool NearlyEqual(Vec3 a, Vec3 b, double tolerance)
            => Components(a).Zip(Components(b), (x, y) => Math.Abs(x - y) <= tolerance).All(value => value);

        // --- native Hole Wizard 5.2 nested value elements ------------------

        private sealed class HoleElementReader { public JsonValue.Object row; public string where;
            /// <summary>
            /// Both flags go to every element read from this row.
            /// </summary>
            public bool baseline; public bool callout;

            /// <summary>
            /// A missing key gives an empty array when optional and throws when required; a present
            /// value must be an array of at most 4096 items, non-empty when required, and each item
            /// is read with the path "where.key[]".
            /// </summary>
            internal SwAdvancedHoleElement[] ReadElements(string key, bool required)
            {
                if (!row.TryGet(key, out var p))
                    if (!required) return new SwAdvancedHoleElement[0];
                    else throw new PlanSchemaError($"{where}.{key} required");
                if (!(p is JsonValue.Array a) || a.Items.Count > 4096 || (required && a.Items.Count == 0))
                    throw new PlanSchemaError($"{where}.{key}: invalid ordered element array");
                return a.Items.Select(v => LoadSwAdvancedHoleElement(v, $"{where}.{key}[]", baseline, callout)).ToArray();
            }
        }

        #region Wizard callback property helpers

        /// <summary>
        /// Native Wizard driving values are optional payload values with
        /// OperandDriver units/expression/value agreement. A supplied but
        /// structurally invalid driver is a schema error, not an observe
        /// omission.
        /// </summary>
        private sealed class WizardReader
        {
            public JsonValue.Object row;
            public string where;
            public SwWizardHoleDefinition definition;
            /// <summary>
            /// Absent or null gives null; a driver whose value is zero or negative throws, so 0 is
            /// refused.
            /// </summary>
            internal Driver PositiveDriver(string key)
            {
                if (!row.TryGet(key, out var v) || v.IsNull()) return null;
                var driver = LoadDriver(v, $"{where}.{key}");
                if (driver.Value <= 0)
                    throw new PlanSchemaError($"{where}.{key} must be positive");
                return driver;
            }
            /// <summary>
            /// Text longer than 200 characters is refused by LoadStr's bound.
            /// </summary>
            internal string OptionalText(string key)
            {
                if (!row.TryGet(key, out var v) || v.IsNull()) return null;
                return LoadStr(row, key, where, 200);
            }
            /// <summary>
            /// Tri-state: null means the flag was not given, as distinct from an explicit false.
            /// </summary>
            internal bool? OptionalFlag(string key)
            {
                if (!row.TryGet(key, out var v) || v.IsNull()) return null;
                return LoadBool(row, key, where);
            }
            /// <summary>
            /// Asks NativeHoleContracts whether the named property applies to the definition's
            /// expected hole type, so definition must be set before this is called.
            /// </summary>
            internal bool NotApplicable(SwWizardControl property)
                => !NativeHoleContracts.PropertyApplies(
                    definition.ExpectedHoleType, property.Name);
        }

        #endregion

        /// <summary>
        /// The bundle is passed by ref into the readers above; contract holds the contract's own
        /// arrays, read by ContractStrings, while row holds the plan values.
        /// </summary>
        private struct RowContext { public JsonValue.Object contract; public JsonValue.Object row; public string where; }

        struct OwnerContext { public string where; }

        struct RelationContext { public JsonValue.Object relation; }

        struct DimensionContext { public JsonValue.Object dimension; }
    }
}
