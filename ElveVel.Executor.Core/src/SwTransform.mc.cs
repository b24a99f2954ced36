using System;
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// Converts between this program's 16-number transform (the 3x3 rotation transposed,
    /// translation at positions 3, 7, 11) and SolidWorks's MathTransform.ArrayData order,
    /// whose translation is the program's divided by 1000.
    /// </summary>
    public static class SwTransform
    {
        public static double[] ToSwTransformArray(IReadOnlyList<double> transform16)
        {
            if (transform16 == null || transform16.Count != 16)
                throw new ArgumentException("transform16 must hold exactly 16 numbers");
            // Translation is scaled by 1000 between the two forms: 25 in the plan becomes 0.025 in
            // the array.
            double c = 1000.0;
            // Array slots 0-8 take the plan's rotation column by column. The last four slots are
            // always 1, 0, 0, 0.
            return new[]
            {
                transform16[0],  transform16[4],  transform16[8],  transform16[1],
                transform16[5],  transform16[9],  transform16[2],  transform16[6],
                transform16[10], transform16[3] / c, transform16[7] / c, transform16[11] / c,
                1.0, 0.0, 0.0, 0.0,
            };
        }

        /// <returns>The program's 16-number transform, or null when the array holds
        /// fewer than 12 numbers.</returns>
        public static double[] FromSwTransformArray(double[] arrayData)
        {
            // Only the first 12 numbers are read. The bottom row is rebuilt as 0, 0, 0, 1 whatever
            // the array holds beyond slot 11.
            if (arrayData == null || arrayData.Length < 12) return null;
            var t = new double[16];
            t[0] = arrayData[0];
            t[4] = arrayData[1];
            t[8] = arrayData[2];
            t[1] = arrayData[3];
            t[5] = arrayData[4];
            t[9] = arrayData[5];
            t[2] = arrayData[6];
            t[6] = arrayData[7];
            t[10] = arrayData[8];
            t[3] = arrayData[9] * 1000;
            t[7] = arrayData[10] * 1000;
            t[11] = arrayData[11] * 1000;
            t[12] = 0; t[13] = 0; t[14] = 0; t[15] = 1;
            return t;
        }

        /// <summary>
        /// The Euler angles of a frame, each wrapped into [0, 2*pi); in the gimbal-lock
        /// case the whole rotation goes into the first angle.
        /// </summary>
        public static double[] ToCoordinateSystemEuler(Frame frame)
        {
            // Clamped so that rounding just past plus or minus 1 cannot make Asin return NaN.
            double s = Math.Max(-1d, Math.Min(1d, frame.Z.X));
            double b = Math.Asin(s);
            double a, c;
            // When cos(b) is near zero, the first and third angles cannot be told apart. Their
            // combined rotation then goes into a, and c is 0.
            if (Math.Abs(Math.Cos(b)) > 1e-9)
            {
                a = Math.Atan2(-frame.Z.Y, frame.Z.Z);
                c = Math.Atan2(-frame.Y.X, frame.X.X);
            }
            else
            {
                double aggregate = Math.Atan2(frame.X.Y, frame.Y.Y);
                a = s >= 0 ? aggregate : -aggregate;
                c = 0;
            }
            return new[] { PositiveAngle(a), PositiveAngle(b), PositiveAngle(c) };
        }

        /// <summary>
        /// Applies a MathTransform.ArrayData (rotation rows 0-8, translation in metres at 9-11,
        /// scale at 12) to a model point in millimetres; a direction (rel true) skips the
        /// translation. The result is in millimetres.
        /// </summary>
        public static Vec3 Map(double[] arrayData, Vec3 point, bool rel)
        {
            if (arrayData == null || arrayData.Length < 13)
                throw new ArgumentException("a transform array holds at least 13 numbers");
            double[] p = { point.X, point.Y, point.Z };
            var o = new double[3];
            for (int j = 0; j < 3; j++)
            {
                double s = 0;
                for (int i = 0; i < 3; i++) s += p[i] * arrayData[i * 3 + j];
                o[j] = s * arrayData[12] + (rel ? 0 : arrayData[9 + j] * 1000.0);
            }
            return new Vec3(o[0], o[1], o[2]);
        }

        private static double PositiveAngle(double radians)
        {
            double tau = Math.PI * 2;
            // C# % keeps the sign of the dividend, so -pi/2 stays -pi/2 here and is then shifted
            // up to 3*pi/2.
            double wrapped = radians % tau;
            return wrapped < 0 ? wrapped + tau : wrapped;
        }
    }
}
