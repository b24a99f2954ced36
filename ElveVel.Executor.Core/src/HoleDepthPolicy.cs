namespace ElveVel.Executor.Core
{
    using System;

    // Hole bottom-shape depth geometry pinned independently of SolidWorks.
    public static class HoleDepthPolicy
    {
        // The drill-point angle used when the definition gives none.
        public const double DefaultDrillAngleDeg = 118.0;

        // The cut depth value that keeps a drill-point hole's declared depth
        // overall: the cone's axial recess, R / tan(half the drill angle), is
        // subtracted. Other bottom shapes, and angles outside (0, 180), keep
        // the overall depth.
        public static double ShoulderDepthMm(
            double overallMm,
            double diameterMm,
            string bottomShape,
            double? bottomAngleDeg)
        {
            if (bottomShape != "drill_point")
            {
                return overallMm;
            }
            // A null angle falls back to 118 degrees.
            double gamma = bottomAngleDeg.GetValueOrDefault(DefaultDrillAngleDeg);
            // The negated comparisons also reject a NaN angle.
            if (!(gamma > 0.0) || !(gamma < 180.0))
            {
                return overallMm;
            }
            // Example: diameter 10 at 118 degrees gives 5 / tan 59° ≈ 3.004, so an overall depth
            // of 20 becomes a cut depth of about 16.996.
            double recess = (diameterMm / 2.0) / Math.Tan(gamma * Math.PI / 360.0);
            return overallMm - recess;
        }
    }
}
