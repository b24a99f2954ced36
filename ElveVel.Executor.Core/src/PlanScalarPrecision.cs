using System;

namespace ElveVel.Executor.Core
{
    /// <summary>Version-segmented geometric scalar precision for committed plans/host keys.</summary>
    public static class PlanScalarPrecision
    {
        /// <summary>First DSL lowering version that stores planar scalars in nanometres.</summary>
        public const int SinceVersion = 21;

        /// <summary>Exact finite plan value for the requested lowering version.</summary>
        public static double Value(double value, int loweringVersion)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException(nameof(value),
                    "plan scalar must be finite");
            // Before version 21 the value is rounded through Json.R6. From 21 on, the finite value
            // is kept exactly.
            if (loweringVersion < SinceVersion)
                return Json.R6(value);
            // Folds -0.0 into 0.0, so both zeros commit the same value and sign.
            return value == 0.0 ? 0.0 : value;
        }

        public static string EquationNumber(double value, int loweringVersion)
            => EquationText.Number(Value(value, loweringVersion));

        public static JsonValue.Number StampNumber(double value, int loweringVersion)
            => new(Value(value, loweringVersion), false, loweringVersion >= SinceVersion);

        /// <summary>Whether two inputs produce the same committed plan value.</summary>
        public static bool SameInput(double first, double second, int loweringVersion)
            => Value(first, loweringVersion) == Value(second, loweringVersion);

        /// <summary>
        /// Whether native readback matches the plan within its unit's conversion representation.
        /// Legacy equality is byte-for-byte unchanged; version 21 core ULP is the only widening.
        /// </summary>
        public static bool NativeValueMatches(double actual, double expected, int loweringVersion)
        {
            if (double.IsNaN(actual) || double.IsInfinity(actual) ||
                double.IsNaN(expected) || double.IsInfinity(expected)) return false;
            // The legacy comparison is plain equality after applying R6 to both sides.
            if (loweringVersion < SinceVersion)
                return Json.R6(actual) == Json.R6(expected);
            if (actual == expected) return true;
            // SolidWorks works in metres; the audited native ULP boundary is 8/-8 ULP
            // after the metre->millimetre conversion. Compare in IEEE ordered space so
            // positive, negative, and subnormal values use the same sign-magnitude order.
            long zeroDelta = OrderedValue(actual) - OrderedValue(expected);
            // Accepts readback within 8 representable doubles of the plan value, in either
            // direction.
            return zeroDelta >= -8L && zeroDelta <= 8L;
        }

        private static long OrderedValue(double value)
        {
            long raw = BitConverter.DoubleToInt64Bits(value);
            // Negatives map to long.MinValue - raw, so long order follows double order. -0.0 (raw
            // long.MinValue) maps to 0, the same as +0.0, and the smallest negative subnormal maps
            // to -1.
            return raw >= 0 ? raw : long.MinValue - raw;
        }
    }
}
