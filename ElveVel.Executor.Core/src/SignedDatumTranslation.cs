/*
 * Splits a signed datum translation into two non-negative leader lengths: each is the minimum span
 * plus the positive or the negative part of the translation. Split validates its inputs and
 * computes the numbers, and Length attaches a matching equation when the source is driven by one,
 * so both leaders follow the same expression. With a minimum of 1 mm, a translation of 5 gives 6
 * and 1, a translation of -3 gives 1 and 4, and zero gives 1 and 1.
 */
using System;

namespace ElveVel.Executor.Core
{
    /// <summary>Pure mate-datum policy.</summary>
    public static class SignedDatumTranslation
    {
        public const double DefaultMinimumSpanMm = 1.0;

        /// <summary>
        /// Only Split can build a Lengths, because the constructor is internal.
        /// </summary>
        public sealed class Lengths
        {
            public readonly Driver Positive;
            public readonly Driver Negative;
            internal Lengths(Driver positive, Driver negative) { Positive = positive; Negative = negative; }
        }

        /// <summary>Splits one signed translation into two complete non-negative leader lengths.
        /// Exact zero has two leaders at the minimum span, never a degenerate zero-length datum.</summary>
        public static Lengths Split(Driver translation, double minimumSpanMm = DefaultMinimumSpanMm)
        {
            if (translation == null) throw new ArgumentNullException("translation");
            if (!Finite(translation.Value)) throw new ArgumentOutOfRangeException("translation", "datum translation must be finite");
            // A zero or negative span would allow a zero-length leader, which the split rules out.
            if (!Finite(minimumSpanMm) || minimumSpanMm <= 0) throw new ArgumentOutOfRangeException("minimumSpanMm", "minimum datum span must be finite and positive");
            double positive = minimumSpanMm + Math.Max(translation.Value, 0);
            double negative = minimumSpanMm + Math.Max(-translation.Value, 0);
            // A value that is finite but huge can still overflow once the span is added, for
            // example near double.MaxValue, so the sums are checked again.
            if (!Finite(positive) || !Finite(negative)) throw new ArgumentOutOfRangeException("translation", "datum segment lengths exceed finite numeric representation");
            return new Lengths(Length(positive, translation.Equation, minimumSpanMm, "+"), Length(negative, translation.Equation, minimumSpanMm, "-"));
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        private static Driver Length(double value, Equation source, double minimumSpanMm, string sign)
        {
            Driver result = new Driver { Value = value };
            // When there is no source equation, the leader carries only its numeric value.
            if (source == null) return result;
            // (abs(x) + x) / 2 equals max(x, 0), and (abs(x) - x) / 2 equals max(-x, 0), so the
            // equation text matches the numeric values computed in Split.
            string inner = "(" + source.Text + ")";
            result.Equation = new Equation
            {
                Text = "(" +
                    EquationText.Millimetres(minimumSpanMm) +
                    " + ((abs(" + inner + ") " + sign + " " + inner + ") / 2.0))",
                Variables = source.Variables == null ? null : (string[])source.Variables.Clone(),
                Binding = source.Binding,
                Reason = source.Reason
            };
            return result;
        }
    }
}
