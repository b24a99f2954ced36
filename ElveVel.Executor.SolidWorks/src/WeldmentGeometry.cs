using System;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks
{
    internal static class WeldmentGeometry
    {
        /// <summary>Origin tolerance in millimetres and axis tolerance per component, as for other
        /// native frames read back from a sketch.</summary>
        private const double OriginToleranceMm = 1e-5, AxisTolerance = 1e-8;

        /// <summary>
        /// The point halfway along a 3D arc from its start to its end, turning about its normal by
        /// the right-hand rule. Start equal to end is a full circle. Throws ArgumentException for an
        /// arc without centre and normal.
        /// </summary>
        internal static Vec3 ArcMidpoint(Sketch3DEntity arc)
        {
            if (arc == null || arc.Center == null || arc.Normal == null)
                throw new ArgumentException("3D arc " + arc?.Id + " needs a center and a normal");
            Vec3 center = arc.Center.Value;
            Vec3 n = arc.Normal.Value;
            double nl = n.Length;
            if (!(nl > 0)) throw new ArgumentException("3D arc " + arc.Id + " has a zero normal");
            n = (1.0 / nl) * n;
            Vec3 a = arc.Start - center, b = arc.End - center;
            double sweep = Math.Atan2(n.Dot(Cross(a, b)), a.Dot(b));
            if (sweep <= 0) sweep += 2 * Math.PI;
            double half = sweep / 2;
            // Rodrigues' rotation of the start radius by half the sweep about the normal.
            Vec3 rotated = Math.Cos(half) * a + Math.Sin(half) * Cross(n, a) + (n.Dot(a) * (1 - Math.Cos(half))) * n;
            return center + rotated;
        }

        /// <summary>
        /// The member's profile sketch must have the plan frame's axes, and the located profile
        /// point (the sketch origin when nothing is located) must sit at the plan frame's origin.
        /// </summary>
        internal static bool ProfileFrameMatches(Frame actual, Frame planned, double[] locate)
        {
            double u = locate != null && locate.Length > 0 ? locate[0] : 0;
            double v = locate != null && locate.Length > 1 ? locate[1] : 0;
            Vec3 located = actual.ToModel(new Vec3(u, v, 0));
            return located.DistanceTo(planned.Origin) <= OriginToleranceMm
                && actual.X.DistanceTo(planned.X) <= AxisTolerance
                && actual.Y.DistanceTo(planned.Y) <= AxisTolerance
                && actual.Z.DistanceTo(planned.Z) <= AxisTolerance;
        }

        private static Vec3 Cross(Vec3 a, Vec3 b)
        {
            return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
    }
}
