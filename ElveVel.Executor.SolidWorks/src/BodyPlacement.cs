using System;

namespace ElveVel.Executor.SolidWorks
{
    internal static class BodyPlacement
    {
        /// <summary>
        /// Angles about X, then Y, then Z (fixed axes), in radians, so that R = Rz·Ry·Rx. When the
        /// Y turn is a quarter turn the X and Z turns share one axis; the whole of it goes to X.
        /// </summary>
        internal static double[] EulerXYZ(double[] matrix)
        {
            double r00 = matrix[0], r01 = matrix[1], r02 = matrix[2];
            double r10 = matrix[4], r11 = matrix[5], r12 = matrix[6];
            double r20 = matrix[8], r21 = matrix[9], r22 = matrix[10];
            double sinY = Math.Max(-1.0, Math.Min(1.0, -r20));
            double y = Math.Asin(sinY);
            double x, z;
            if (Math.Abs(Math.Cos(y)) > 1e-9)
            {
                x = Math.Atan2(r21, r22);
                z = Math.Atan2(r10, r00);
            }
            else
            {
                // Gimbal lock: only x ± z is determined.
                z = 0;
                x = sinY > 0 ? Math.Atan2(r01, r02) : Math.Atan2(-r01, -r02);
            }
            return new[] { x, y, z };
        }
    }
}
