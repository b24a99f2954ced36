using System;

namespace ElveVel.Executor.Core
{
    /// <summary>Translates a plan frame onto the actual host plane along the host's normal
    /// when the offset between them is small but not negligible (above 1e-6 and at most
    /// <see cref="MaxMm"/>); otherwise the plan frame is returned unchanged. Shape,
    /// direction and in-plane position stay exactly the plan's.</summary>
    public static class FaceHostOffset
    {
        public const double MaxMm = 0.001;

        public static Frame OntoHost(Frame plan, Frame actual, out double offsetMm)
        {
            // Signed distance of the plan origin from the host plane, measured along the host
            // normal.
            double offset = (plan.Origin - actual.Origin).Dot(actual.Z);
            offsetMm = 0.0;
            if (Math.Abs(offset) <= 1e-6 || Math.Abs(offset) > MaxMm) return plan;
            offsetMm = offset;
            Frame frame = plan;
            // Subtracting offset times the normal puts the origin on the host plane. For example,
            // an offset of 0.0005 moves it 0.0005 against actual.Z.
            frame.Origin = plan.Origin - (offset * actual.Z);
            return frame;
        }
    }
}
