namespace ElveVel.Executor.Core
{
    /// <summary>One sheet curve: its kind, end points, arc centre and radius, midpoint
    /// and sampled coordinates.</summary>
    public sealed class SheetCurve
    {
        public string Kind;
        public double X0;
        public double Y0;
        public double X1;
        public double Y1;
        public double CX;
        public double CY;
        public double Radius;
        public bool Full;
        public double MidX;
        public double MidY;
        /// <summary>
        /// Empty rather than null, so readers can loop over the samples without a null check.
        /// </summary>
        public double[] Xs = new double[0];
        public double[] Ys = new double[0];
    }
}
