using System;
using System.Globalization;
using System.Linq;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// A small arithmetic over <see cref="Driver"/>s.  Every operation produces a value and, where any
    /// input carries an equation, the SolidWorks equation that computes it.
    /// </summary>
    public static class DriverArithmetic
    {
        public static Driver Literal(double value)
        {
            return new Driver { Value = value };
        }

        public static Driver Add(Driver a, Driver b)
        {
            return Binary(a, b, "+", a.Value + b.Value);
        }

        public static Driver Subtract(Driver a, Driver b)
        {
            return Binary(a, b, "-", a.Value - b.Value);
        }

        public static Driver Multiply(Driver a, Driver b)
        {
            return Binary(a, b, "*", a.Value * b.Value);
        }

        /// <summary>
        /// The square root, keeping the input's equation.  SolidWorks spells the square root "sqr".
        /// </summary>
        public static Driver Sqrt(Driver a)
        {
            // The value comes straight from Math.Sqrt; only the equation text is wrapped in
            // "sqr(...)".
            var d = Literal(Math.Sqrt(a.Value));
            if (a.Equation != null)
                d.Equation = new Equation
                {
                    Text = "sqr(" + a.Equation.Text + ")",
                    Variables = a.Equation.Variables,
                    Binding = a.Equation.Binding,
                    Reason = a.Equation.Reason,
                };
            return d;
        }

        /// <summary>
        /// A quantity scaled by a unitless factor.  A factor of 0 gives a plain zero, a factor of 1 the
        /// quantity itself.
        /// </summary>
        public static Driver Scale(Driver a, double factor)
        {
            // A zero factor drops the equation entirely, so the result follows no model variable.
            if (factor == 0) return Literal(0);
            // Factor 1 returns the same instance, not a copy.
            if (factor == 1) return a;
            return Binary(a, Literal(factor), "*", a.Value * factor);
        }

        private static Driver Binary(Driver a, Driver b, string op, double value)
        {
            var d = Literal(value);
            // Two plain numbers give a plain number with no equation.
            if (a.Equation == null && b.Equation == null) return d;
            // One non-live equation on either side makes the whole result numeric_only. The reason
            // is taken from a first, then from b.
            var numericOnly = (a.Equation != null && !a.IsLive) || (b.Equation != null && !b.IsLive);
            d.Equation = new Equation
            {
                Text = "(" + Operand(a) + " " + op + " " + Operand(b) + ")",
                Binding = numericOnly ? "numeric_only" : "bound",
                Reason = numericOnly ? (a.Equation?.Reason ?? b.Equation?.Reason) : null,
                Variables = (a.Equation?.Variables ?? new string[0]).Concat(b.Equation?.Variables ?? new string[0]).Distinct().OrderBy(x => x).ToArray(),
            };
            return d;
        }

        internal static string Operand(Driver d)
        {
            // A live operand contributes its equation text and any other its value with up to 13
            // decimals, e.g. 2.5 gives "2.5".
            return d.IsLive ? d.Equation.Text : d.Value.ToString("0.#############", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Numbers and linear terms as SolidWorks reads them inside an equation.
    /// </summary>
    public static class EquationText
    {
        /// <summary>
        /// Exact equation numbers.  The plain round-trip digits are used when they have at most eight
        /// fractional digits and fit in 180 characters; otherwise the value is written as the exact binary
        /// fraction <c>(sig / den)</c>, times one unit when a unit is given.
        /// </summary>
        public static string Number(double value) => NumberWithUnit(value, null);
        public static string Millimetres(double value) => NumberWithUnit(value, "mm");
        public static string Degrees(double value) => NumberWithUnit(value, "deg");

        private static string NumberWithUnit(double value, string unit)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException(nameof(value), "native equation numbers must be finite");
            // Zero, including negative zero, is written "0.0" plus the unit, e.g. "0.0mm".
            if (value == 0) return "0.0" + unit;
            string plain = PlainRoundTrip(value);
            int dot = plain.IndexOf('.');
            // Up to eight fractional digits, the plain form is kept.
            if (dot < 0 || plain.Length - dot - 1 <= 8)
                if (plain.Length + (dot < 0 ? 2 : 0) + (unit?.Length ?? 0) <= 180) return plain + (dot < 0 ? ".0" : "") + unit;
            // Decodes the IEEE double into an exact fraction. 2^-20 gives "(1 / 1048576)", or "((1
            // / 1048576) * 1mm)" with a unit.
            ulong bits = (ulong)BitConverter.DoubleToInt64Bits(value);
            int exponent = (int)((bits >> 52) & 0x7ff);
            ulong mantissa = bits & 0x000f_ffff_ffff_ffff;
            // A subnormal (exponent field 0) has no implicit leading bit and a fixed scale of
            // 2^-1074.
            var significand = exponent == 0 ? new System.Numerics.BigInteger(mantissa) : new System.Numerics.BigInteger(mantissa | 0x0010_0000_0000_0000UL);
            int two = exponent == 0 ? -1074 : exponent - 1023 - 52;
            // Trailing zero bits are stripped so the fraction is in lowest terms.
            while (two < 0 && significand.IsEven) { significand >>= 1; two++; }
            var denominator = System.Numerics.BigInteger.One;
            if (two >= 0) significand <<= two; else denominator <<= -two;
            if ((bits >> 63) != 0) significand = -significand;
            var sign = significand.ToString(CultureInfo.InvariantCulture);
            var denText = denominator.ToString(CultureInfo.InvariantCulture);
            // Very large values fail here: 1e300 is too long in plain form, and its integer has
            // about 301 digits.
            if (sign.Length > 180 || denText.Length > 180) throw new NotSupportedException("native equation number is non-preservable in the qualified exact range");
            string term = unit == null ? "(" + sign + " / " + denText + ")"
                : "((" + sign + " / " + denText + ") * 1" + unit + ")";
            // This limit covers the whole term, parentheses and unit included.
            if (term.Length > 180) throw new NotSupportedException("native equation number is non-preservable beyond180 characters");
            return term;
        }

        private static string PlainRoundTrip(double value)
        {
            string text = value.ToString("R", CultureInfo.InvariantCulture);
            // "R" formatting may use exponent notation, which is expanded into plain digits below.
            int e = text.IndexOfAny(new[] { 'E', 'e' });
            if (e < 0) return text;
            int exp = int.Parse(text.Substring(e + 1), CultureInfo.InvariantCulture);
            string mantissa = text.Substring(0, e);
            var sign = mantissa[0] == '-' ? "-" : "";
            if (sign.Length != 0) mantissa = mantissa.Substring(1);
            int dot = mantissa.IndexOf('.');
            int point = (dot < 0 ? mantissa.Length : dot) + exp;
            string digits = mantissa.Replace(".", "");
            // "1.5E-05": point = 1 - 5 = -4, giving "0." + "0000" + "15" = "0.000015".
            if (point <= 0) return sign + "0." + new string('0', -point) + digits;
            // "1.2E+20": point = 21, giving "12" followed by 19 zeros.
            if (point >= digits.Length) return sign + digits + new string('0', point - digits.Length);
            return sign + digits.Insert(point, ".");
        }

        /// <summary>
        /// One mapped axis as an equation: k1*u + k2*v + offset, with non-live inputs folded into the
        /// offset.  Null when neither input is live.
        /// </summary>
        public static string Combine(FrameMap map, bool xAxis, Driver u, Driver v)
        {
            var k1 = xAxis ? map.A : map.C;
            var k2 = xAxis ? map.B : map.D;
            var off = xAxis ? map.Tx : map.Ty;
            var e1 = Term(u);
            var e2 = Term(v);
            // A non-live input is folded into the offset with its coefficient, e.g. k1 = 2 and u =
            // 3 add 6.
            if (e1 == null && u != null) off += k1 * u.Value;
            if (e2 == null && v != null) off += k2 * v.Value;
            return Linear(k1, e1, k2, e2, off, "mm");
        }

        /// <summary>A relative distance: the same as <see cref="Combine"/> with the frame's translation
        /// dropped.</summary>
        public static string Relative(FrameMap map, bool xAxis, Driver u, Driver v)
        {
            var k1 = xAxis ? map.A : map.C;
            var k2 = xAxis ? map.B : map.D;
            var e1 = Term(u);
            var e2 = Term(v);
            // Starts from 0 instead of the translation, so only the linear part of the map
            // applies.
            double off = 0;
            if (e1 == null && u != null) off += k1 * u.Value;
            if (e2 == null && v != null) off += k2 * v.Value;
            return Linear(k1, e1, k2, e2, off, "mm");
        }

        /// <summary>
        /// An absolute angle: the live term, passed through for an unrotated direct frame, otherwise offset
        /// by the frame's rotation (subtracted for a mirroring frame).  Null for a literal angle.
        /// </summary>
        public static string Angle(FrameMap map, Driver angle)
        {
            var e = Term(angle);
            if (e == null) return null;
            // Passes through unchanged only for a positive determinant and a rotation within 1e-9
            // degrees of zero.
            if (map.Determinant > 0 && Math.Abs(map.RotationDeg) < 1e-9) return e;
            // A determinant of exactly 0 is treated as direct and takes "+".
            var sign = map.Determinant >= 0 ? "+" : "-";
            return "((" + e + ") " + sign + " (" + Degrees(map.RotationDeg) + "))";
        }

        private static string Term(Driver d)
        {
            // This tests the equation's own IsLive, while Operand tests the driver's IsLive.
            return d != null && d.Equation != null && d.Equation.IsLive ? "(" + d.Equation.Text + ")" : null;
        }

        private static string Num(double v) { return Number(v); }

        /// <summary>k1*e1 + k2*e2 + offset, skipping null terms; null when none remain.</summary>
        public static string Linear(double k1, string e1, double k2, string e2, double offset, string unit)
        {
            var parts = new System.Collections.Generic.List<string>();
            AppendTerm(parts, k1, e1, unit);
            AppendTerm(parts, k2, e2, unit);
            if (parts.Count == 0) return null;
            // The offset is always appended, even when zero, e.g. "(0.0mm)".
            parts.Add("(" + NumberWithUnit(offset, unit) + ")");
            return string.Join(" + ", parts.ToArray());
        }

        private static void AppendTerm(System.Collections.Generic.List<string> parts, double k, string e, string unit)
        {
            // Coefficients within 1e-12 of 0 drop the term, and ±1 writes it without a multiplier.
            if (e == null || Math.Abs(k) < 1e-12) return;
            if (Math.Abs(k - 1) < 1e-12) { parts.Add(e); return; }
            if (Math.Abs(k + 1) < 1e-12) { parts.Add("(0.0" + unit + " - " + e + ")"); return; }
            // The coefficient is unitless, so it is written without a unit.
            parts.Add("((" + Num(k) + ") * " + e + ")");
        }

        /// <summary>
        /// A dimension's full name cut before its second '@'; the name unchanged when it has fewer.
        /// </summary>
        public static string DimensionTarget(string dimensionFullName)
        {
            if (dimensionFullName == null) return null;
            var first = dimensionFullName.IndexOf('@');
            if (first < 0) return dimensionFullName;
            var second = dimensionFullName.IndexOf('@', first + 1);
            if (second < 0) return dimensionFullName;
            return dimensionFullName.Substring(0, second);
        }
    }
}
