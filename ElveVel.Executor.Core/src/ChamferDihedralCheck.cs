using System;
using System.Collections.Generic;
using System.Globalization;

namespace ElveVel.Executor.Core
{
    // A chamfer sits across the edge's interior angle, so its projected run follows
    // the angle the model actually carries. When an edit happens to change that
    // angle, the feature follows silently and the drawing dimensions it was chosen
    // against no longer describe it.
    public static class ChamferDihedralCheck
    {
        public const string ChangedReason = "chamfer_angle_changed";

        // The gate fails only on proof that it moved. What cannot be measured is a
        // statement about the measurement, and a change this machinery cannot follow
        // is exactly what it exists to report, so both keep their evidence.
        public const string UnverifiedReason = "chamfer_angle_unverified";

        public sealed class Finding
        {
            public string Feature;
            public string Reason;
            public string Detail;
            /// <summary>
            /// NaN means no angle pair was reported; unverified findings leave both unset.
            /// </summary>
            public double BeforeDeg = double.NaN;
            public double AfterDeg = double.NaN;
        }

        public static Finding Baseline(string feature, IList<double> beforeRad)
        {
            // Null, empty, NaN or infinite input gives an unverified finding, never a pass.
            if (beforeRad == null || beforeRad.Count == 0 || HasNaN(beforeRad))
                return Unverified(feature, "has edge angles that could not be measured before the change");
            return null;
        }

        public static Finding Compare(
            string feature,
            IList<double> beforeRad,
            IList<double> afterRad,
            double toleranceDeg)
        {
            Finding baseline = Baseline(feature, beforeRad);
            if (baseline != null) return baseline;
            if (afterRad == null || afterRad.Count == 0 || HasNaN(afterRad))
                return Unverified(feature, "has edge angles that could not be measured after the change");
            // Edges are paired by index, so a changed edge count cannot be compared at all.
            if (afterRad.Count != beforeRad.Count)
                return Unverified(feature, "now has " + afterRad.Count + " input edge(s) where the export had " + beforeRad.Count);

            int worst = 0;
            // Starting below zero makes the first edge the worst even when its delta is zero.
            var worstDelta = -1.0;
            for (var i = 0; i < beforeRad.Count; i++)
            {
                // For example, 1.5708 rad before and 1.5882 rad after gives a delta of about 1.0
                // deg.
                double delta = Math.Abs(afterRad[i] - beforeRad[i]) * 180.0 / Math.PI;
                if (delta > worstDelta)
                {
                    worstDelta = delta;
                    worst = i;
                }
            }

            // The tolerance is inclusive: a delta equal to it passes. Only the single largest
            // change is reported.
            if (worstDelta <= toleranceDeg) return null;

            double beforeDeg = beforeRad[worst] * 180.0 / Math.PI;
            double afterDeg = afterRad[worst] * 180.0 / Math.PI;
            return new Finding
            {
                Feature = feature,
                Reason = ChangedReason,
                BeforeDeg = beforeDeg,
                AfterDeg = afterDeg,
                Detail = "was sized for a " + Deg(beforeDeg) + " deg edge angle, which the change makes " + Deg(afterDeg) + " deg",
            };
        }

        static Finding Unverified(string feature, string detail) =>
            new Finding { Feature = feature, Reason = UnverifiedReason, Detail = detail };

        static bool HasNaN(IList<double> values)
        {
            foreach (double value in values)
                if (double.IsNaN(value) || double.IsInfinity(value)) return true;
            return false;
        }

        /// <summary>
        /// Invariant culture keeps the '.' separator, so 90 becomes "90.000".
        /// </summary>
        public static string Deg(double degrees) =>
            degrees.ToString("0.000", CultureInfo.InvariantCulture);
    }
}
