using System;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// The motion laws of the gear and rack-pinion couplings, as MateConstraintSystem models them,
    /// and the measurements a motion probe compares against them. Transforms are row-major 4x4 with
    /// the translation (millimetres) in slots 3, 7 and 11; angles are in degrees.
    /// </summary>
    public static class CouplingMotionLaw
    {
        /// <summary>
        /// The signed rotation, in degrees, that carried the before pose to the after pose about
        /// the given axis (right-handed). Only the twist about the axis counts: a reference
        /// vector square to the axis is turned by the relative rotation and its angle in the
        /// plane square to the axis is measured.
        /// </summary>
        public static double TwistAboutAxisDeg(double[] before, double[] after, double[] axis)
        {
            double[] u = Unit(axis);
            // relative = after * before^T: the world rotation from the before pose to the after pose.
            var relative = new double[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    double value = 0;
                    for (int k = 0; k < 3; k++)
                        value += after[i * 4 + k] * before[j * 4 + k];
                    relative[i * 3 + j] = value;
                }
            // A reference square to the axis: the world axis least aligned with it, with its
            // along-axis part removed.
            double[] seed = Math.Abs(u[0]) <= Math.Abs(u[1]) && Math.Abs(u[0]) <= Math.Abs(u[2])
                ? new[] { 1.0, 0, 0 }
                : Math.Abs(u[1]) <= Math.Abs(u[2]) ? new[] { 0, 1.0, 0 } : new[] { 0, 0, 1.0 };
            double[] p = Unit(Reject(seed, u));
            double[] turned = new[]
            {
                relative[0] * p[0] + relative[1] * p[1] + relative[2] * p[2],
                relative[3] * p[0] + relative[4] * p[1] + relative[5] * p[2],
                relative[6] * p[0] + relative[7] * p[1] + relative[8] * p[2],
            };
            double[] q = Reject(turned, u);
            double sin = Dot(u, Cross(p, q));
            double cos = Dot(p, q);
            return Math.Atan2(sin, cos) * 180.0 / Math.PI;
        }

        /// <summary>The signed travel of the origin from the before pose to the after pose along
        /// the given axis, in the transforms' length unit (millimetres).</summary>
        public static double TravelAlong(double[] before, double[] after, double[] axis)
        {
            double[] u = Unit(axis);
            return (after[3] - before[3]) * u[0] + (after[7] - before[7]) * u[1] + (after[11] - before[11]) * u[2];
        }

        /// <summary>
        /// The driven gear's twist for the driver's twist. B turns by the signed ratio N/D times
        /// A's turn, the sign being +1 with the planned reverse and -1 without it. When A drives,
        /// the driven B turns ratio times the driver; when B drives, A turns the driver over the
        /// ratio. The alternate expectation uses the inverted ratio D/N.
        /// </summary>
        public static double GearDrivenTwist(double ratioN, double ratioD, bool plannedReverse, bool aDrives,
            double driverTwistDeg, bool alternate)
        {
            double sign = plannedReverse ? 1.0 : -1.0;
            double ratio = alternate ? ratioD / ratioN : ratioN / ratioD;
            return aDrives ? sign * ratio * driverTwistDeg : sign * driverTwistDeg / ratio;
        }

        /// <summary>
        /// The driven motion of a rack (A) and pinion (B): the rack travels the travel per turn
        /// for every full turn of the pinion, in the same sense without the planned reverse and
        /// in the opposite one with it. With drivenIsRack the driver is the pinion's twist in
        /// degrees and the result the rack's travel in millimetres; otherwise the driver is the
        /// rack's travel and the result the pinion's twist in degrees.
        /// </summary>
        public static double RackDrivenMotion(double travelPerTurnMm, bool plannedReverse, bool drivenIsRack,
            double driverMotion)
        {
            double sign = plannedReverse ? -1.0 : 1.0;
            return drivenIsRack
                ? sign * travelPerTurnMm * driverMotion / 360.0
                : sign * driverMotion * 360.0 / travelPerTurnMm;
        }

        /// <summary>
        /// Classifies the measured driven motion against the expected one, within an absolute
        /// tolerance in the motion's own unit: the planned law first, then the reversed law, then
        /// the alternate (inverted ratio) law when one is given.
        /// </summary>
        public static CouplingLawOutcome Classify(double actual, double expected, double? expectedAlternate,
            double tolerance)
        {
            if (Math.Abs(actual - expected) <= tolerance)
                return CouplingLawOutcome.Keep;
            if (Math.Abs(actual + expected) <= tolerance)
                return CouplingLawOutcome.TogglePlannedReverse;
            if (expectedAlternate.HasValue && Math.Abs(actual - expectedAlternate.Value) <= tolerance)
                return CouplingLawOutcome.SwapRatio;
            return CouplingLawOutcome.Mismatch;
        }

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        private static double[] Cross(double[] a, double[] b) => new[]
        {
            a[1] * b[2] - a[2] * b[1],
            a[2] * b[0] - a[0] * b[2],
            a[0] * b[1] - a[1] * b[0],
        };

        private static double[] Reject(double[] v, double[] u)
        {
            double along = Dot(v, u);
            return new[] { v[0] - along * u[0], v[1] - along * u[1], v[2] - along * u[2] };
        }

        private static double[] Unit(double[] v)
        {
            double length = Math.Sqrt(Dot(v, v));
            return length < 1e-12 ? new[] { 0.0, 0, 0 } : new[] { v[0] / length, v[1] / length, v[2] / length };
        }
    }
}
