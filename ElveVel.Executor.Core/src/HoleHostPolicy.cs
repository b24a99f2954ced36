namespace ElveVel.Executor.Core
{
    // Hole host check: a circle (parameters in meters) must be centred
    // within a tolerance in mm of the bound position. Pure so the check is
    // testable apart from the add-in.
    public static class HoleHostPolicy
    {
        // True when the circle's centre (elements 0..2) lies within
        // toleranceMm of positionMm and its radius (element 6) is positive.
        public static bool CircleCentredAt(
            double[] circleParams,
            Vec3 positionMm,
            double toleranceMm)
        {
            // Null or short arrays are rejected rather than indexed.
            if (circleParams == null || circleParams.Length < 7)
            {
                return false;
            }
            // The parameters are in meters and the position in mm. Example: 0.0125 m becomes 12.5
            // mm before subtracting.
            double cx = circleParams[0] * 1000.0 - positionMm.X;
            double cy = circleParams[1] * 1000.0 - positionMm.Y;
            double cz = circleParams[2] * 1000.0 - positionMm.Z;
            double d = System.Math.Sqrt(cx * cx + cy * cy + cz * cz);
            // Centre at most the tolerance away, radius positive.
            return d <= toleranceMm && circleParams[6] > 0.0;
        }
    }
}
