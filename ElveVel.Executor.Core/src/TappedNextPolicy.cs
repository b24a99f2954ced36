/*
 * Decides whether a tapped hole that ends at the next face can be built, returning a reason code
 * or null for acceptance. Refusal runs a fixed sequence of checks and returns the first failing
 * one. It parses the unified thread designation into a major diameter in inches and a
 * threads-per-inch count, then cross-checks them against the declared millimetre values.
 * SizeNumber and Positive are its numeric helpers.
 */
namespace ElveVel.Executor.Core
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;

    // Acceptance policy for tapped holes ending at the next face: Refusal
    // names the reason a definition is not supported, or returns null.
    public static class TappedNextPolicy
    {
        public const short CreatorEnd = 2;
        public const int NativeType = 49;
        public const int ThreadEnd = 2;
        public const double InitializationDepthM = 0.012;

        /// <summary>
        /// Checks run in this order, so a definition with several problems reports only the
        /// earliest.
        /// </summary>
        public static string Refusal(HoleDefinition def)
        {
            // The end must be up_to_next going forward, with no depth or forward or backward
            // offsets set.
            if (def == null || def.Variant != "tapped" || def.End == null
                || def.End.Kind != "up_to_next" || def.End.Direction != "forward"
                || def.End.Depth != null || def.End.Forward != null
                || def.End.Backward != null)
            {
                return "tapped_next_end_unsupported";
            }
            // The null-conditional makes a missing Positions object refuse here instead of
            // throwing.
            if (def.Positions?.EntityIds == null || def.Positions.EntityIds.Length != 1)
            {
                return "tapped_next_single_position_required";
            }
            // Requires a near-side countersink and forbids any counterbore field.
            if (def.CounterboreDiameter != null || def.CounterboreDepth != null
                || def.CountersinkDiameter == null || def.CountersinkAngle == null)
            {
                return "tapped_next_near_countersink_required";
            }
            if (def.BottomShape != "flat" || def.BottomAngle != null)
            {
                return "tapped_next_bottom_unsupported";
            }
            ThreadSpec thread = def.Thread;
            if (thread == null || (thread.Profile != "UNC" && thread.Profile != "UNF"
                && thread.Profile != "UNEF"))
            {
                return "tapped_next_unified_thread_required";
            }
            // ThreadClass may be null or exactly "2B"; hand and fit must match exactly.
            if (thread.Hand != "Right" || thread.Fit != "Medium"
                || (thread.ThreadClass != null && thread.ThreadClass != "2B"))
            {
                return "tapped_next_thread_fit_class_or_hand_unsupported";
            }
            if (thread.Depth != null)
            {
                return "tapped_next_inherited_thread_depth_required";
            }
            // Accepted forms include "10-24", "0.25-20", "1/4-20" and "1-1/2-6": a size, then a
            // dash, then a threads-per-inch integer.
            if (thread.Designation == null || thread.Designation.Length > 64
                || !Regex.IsMatch(thread.Designation,
                    "\\A(?:[0-9]+(?:\\.[0-9]+)?|[0-9]+/[0-9]+|[0-9]+-[0-9]+/[0-9]+)-[0-9]+\\z"))
            {
                return "tapped_next_canonical_inch_size_required";
            }
            if (!Positive(thread.MajorDiameterMm) || !Positive(thread.PitchMm) || !Positive(thread.Tpi))
            {
                return "tapped_next_thread_size_required";
            }

            // Splitting at the last dash keeps a mixed number's inner dash in the size, so
            // "1-1/2-6" gives size "1-1/2" and 6 threads per inch.
            int dash = thread.Designation.LastIndexOf('-');
            string size = thread.Designation.Substring(0, dash);
            double tpi = SizeNumber(thread.Designation.Substring(dash + 1));
            double majorInches;
            if (size.Contains("/"))
            {
                int wholeDash = size.IndexOf('-');
                // "1-1/2" gives 0.5 plus the whole part 1, so 1.5 inches.
                string[] fraction = (wholeDash < 0 ? size : size.Substring(wholeDash + 1)).Split('/');
                double denominator = SizeNumber(fraction[1]);
                majorInches = denominator > 0.0 ? SizeNumber(fraction[0]) / denominator : 0.0;
                if (wholeDash >= 0)
                {
                    majorInches += SizeNumber(size.Substring(0, wholeDash));
                }
                // A zero denominator, as in "1/0-20", is refused only after the sum is formed.
                if (!(denominator > 0.0))
                {
                    return "tapped_next_thread_size_inconsistent";
                }
            }
            else
            {
                majorInches = SizeNumber(size);
                // Numbered machine-screw sizes: #N is 0.060 + 0.013·N inches.
                if (!size.Contains(".") && majorInches <= 12.0)
                {
                    if (majorInches == 0.0 || tpi >= 24.0)
                    {
                        majorInches = 0.06 + 0.013 * majorInches;
                    }
                }
            }
            // Declared values must agree within 1e-6; "1/4-20" requires a major diameter of 6.35
            // mm and a count of 20. NaN from parsing fails the positive checks.
            if (!(majorInches > 0.0) || !(majorInches <= 6.0) || !(tpi > 0.0)
                || Math.Abs(thread.MajorDiameterMm.Value - majorInches * 25.4) > 1e-6
                || Math.Abs(thread.Tpi.Value - tpi) > 1e-6)
            {
                return "tapped_next_thread_size_inconsistent";
            }
            // Pitch must equal 25.4 / count: 20 per inch needs 1.27 mm.
            if (Math.Abs(thread.PitchMm.Value - 25.4 / thread.Tpi.Value) > 1e-6)
            {
                return "tapped_next_thread_pitch_inconsistent";
            }
            // Requires bore < major diameter < countersink diameter, with a countersink angle
            // strictly between 0 and 180 degrees.
            if (def.Diameter == null || !(def.Diameter.Value > 0.0)
                || !(def.Diameter.Value < thread.MajorDiameterMm.Value)
                || !(thread.MajorDiameterMm.Value < def.CountersinkDiameter.Value)
                || !(def.CountersinkAngle.Value > 0.0)
                || !(def.CountersinkAngle.Value < 180.0))
            {
                return "tapped_next_head_or_bore_unsupported";
            }
            return null;
        }

        private static bool Positive(double? v)
        {
            // Rejects null, NaN, infinities, zero and negatives.
            return v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value) && v.Value > 0.0;
        }

        private static double SizeNumber(string text)
        {
            double value;
            // Only a decimal point is allowed, so signs, spaces or thousands separators fail, and
            // any failure returns NaN.
            if (!double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
                || double.IsNaN(value) || double.IsInfinity(value))
            {
                return double.NaN;
            }
            return value;
        }
    }
}
