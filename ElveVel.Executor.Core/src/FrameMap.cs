namespace ElveVel.Executor.Core
{
    using System;
    using System.Globalization;

    // The similarity relating plan-frame coordinates to a sketch's
    // coordinates over the same plane: u' = A·u + B·v + Tx,
    // v' = C·u + D·v + Ty in (u, v) = (X, Y).
    //
    // A = x'·u, C = y'·u, B = x'·v, D = y'·v; the determinant a·d − b·c is
    // -1 for mirrored frames. Axis-aligned = every basis component is
    // numerically ±1 or 0, detected rather than assumed.
    public sealed class FrameMapError : Exception
    {
        public FrameMapError(string message) : base(message) { }
    }

    public sealed class FrameMap
    {
        public readonly double A, B, C, D, Tx, Ty;
        public readonly double RotationDeg;
        public readonly double Determinant;
        public readonly bool AxisAligned;

        private FrameMap(
            double a, double b, double c, double d,
            double tx, double ty,
            double rotationDeg, double det, bool axisAligned)
        {
            this.A = a;
            this.B = b;
            this.C = c;
            this.D = d;
            this.Tx = tx;
            this.Ty = ty;
            this.RotationDeg = rotationDeg;
            this.Determinant = det;
            this.AxisAligned = axisAligned;
        }

        // Derive the similarity carrying plan-frame coordinates onto the
        // realized sketch: requires parallel normals (|dot| at least
        // 1 - parallelTolerance) and coplanar hosts.
        public static FrameMap Between(Frame plan, Frame actual, double parallelTolerance = 1e-6)
        {
            // Only the magnitude is tested, so antiparallel normals (dot near -1) pass and produce
            // a mirrored map.
            double normalDot = plan.Z.Dot(actual.Z);
            if (Math.Abs(normalDot) < 1.0 - parallelTolerance)
            {
                throw new FrameMapError(
                    "sketch normal is not parallel to the plan frame normal (dot="
                    + normalDot.ToString("R", CultureInfo.InvariantCulture) + ")");
            }

            // Signed gap of the plan origin along the realized plane's
            // normal: nonzero means the hosts do not coincide.
            double gap = (plan.Origin - actual.Origin).Dot(actual.Z);
            // A fixed 1e-6 mm tolerance, independent of parallelTolerance.
            const double coplanarityToleranceMm = 1e-6;
            if (Math.Abs(gap) > coplanarityToleranceMm)
            {
                throw new FrameMapError(
                    "sketch plane is offset "
                    + gap.ToString("R", CultureInfo.InvariantCulture)
                    + " mm along the plan normal; hosts must coincide");
            }

            // Tx and Ty are the plan origin expressed in the realized sketch axes.
            Vec3 delta = plan.Origin - actual.Origin;
            double a = plan.X.Dot(actual.X);
            double b = plan.Y.Dot(actual.X);
            double c = plan.X.Dot(actual.Y);
            double d = plan.Y.Dot(actual.Y);
            double tx = delta.Dot(actual.X);
            double ty = delta.Dot(actual.Y);
            double det = a * d - b * c;
            // The rotation is read from the image of plan X. Example: if plan X equals actual Y,
            // then a = 0 and c = 1, giving 90 degrees.
            double rotation = Math.Atan2(c, a) * 180.0 / Math.PI;
            // Exact ±1 or 0 within 1e-9; any other orientation is treated as general.
            bool axisAligned = NearUnit(a) && NearUnit(b) && NearUnit(c) && NearUnit(d);
            return new FrameMap(a, b, c, d, tx, ty, rotation, det, axisAligned);
        }

        private static bool NearUnit(double v)
        {
            return Math.Abs(v) < 1e-9 || Math.Abs(Math.Abs(v) - 1.0) < 1e-9;
        }

        // Map a plan-frame 2D point expressed in (u, v) == (X, Y).
        public MappedPoint Map(double u, double v)
        {
            // Example: with A = 0, B = -1, C = 1, D = 0, Tx = 5, Ty = 0, Map(1, 0) gives (5, 1).
            return new MappedPoint(A * u + B * v + Tx, C * u + D * v + Ty);
        }

        // Map a plan-frame angle in degrees into a sketch-frame angle: the
        // rotation offset plus the angle for proper (det >= 0) frames, the
        // rotation offset minus the angle otherwise.
        public double MapAngle(double degrees)
        {
            // A mirrored frame reverses the sense of rotation, so the plan angle is subtracted.
            return Determinant >= 0.0
                ? RotationDeg + degrees
                : RotationDeg - degrees;
        }

        public bool Mirrors { get { return Determinant < 0.0; } }
    }

    public struct MappedPoint
    {
        public readonly double U;
        public readonly double V;
        public MappedPoint(double u, double v) { this.U = u; this.V = v; }
    }
}
