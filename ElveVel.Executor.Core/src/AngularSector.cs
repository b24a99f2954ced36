using System;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// A creation point inside the sector an angular dimension measures: the midpoint of the
    /// dimension arc its graphics draw about the corner of its two line anchors. Picking the
    /// dimension there selects the planned sector even when the text sits outside it.
    /// </summary>
    public static class AngularSector
    {
        /// <summary>How far, in paper millimetres, the arc's centre may lie from the corner.</summary>
        public const double CornerToleranceMm = 0.05;

        /// <summary>Null when the anchors are not two crossing lines or the graphics draw no arc
        /// about their corner.</summary>
        public static Point2? CreationPoint(DimensionRequest request, DrawingGraphics graphics)
        {
            if (request == null || graphics == null || request.Anchors == null || request.Anchors.Length != 2)
                return null;
            PaperCurve a = request.Anchors[0].Curve, b = request.Anchors[1].Curve;
            if (a == null || b == null || a.Kind != "line" || b.Kind != "line"
                || a.Points.Length != 4 || b.Points.Length != 4)
                return null;
            Point2? corner = Intersection(a.Points, b.Points);
            if (corner == null)
                return null;
            double[] best = null;
            double bestDistance = double.MaxValue;
            foreach (StrokeGroup group in graphics.Strokes)
            {
                if (group.Arcs == null) continue;
                foreach (double[] arc in group.Arcs)
                {
                    if (arc == null || arc.Length < 5) continue;
                    double distance = Math.Sqrt(Math.Pow(arc[0] - corner.Value.X, 2) + Math.Pow(arc[1] - corner.Value.Y, 2));
                    if (distance <= CornerToleranceMm && distance < bestDistance)
                    {
                        best = arc;
                        bestDistance = distance;
                    }
                }
            }
            if (best == null)
                return null;
            // Arcs run counter-clockwise from a0 to a1; the sweep is taken in (0, 2π].
            double sweep = best[4] - best[3];
            while (sweep <= 0) sweep += 2 * Math.PI;
            while (sweep > 2 * Math.PI) sweep -= 2 * Math.PI;
            double middle = best[3] + sweep / 2;
            return new Point2(corner.Value.X + best[2] * Math.Cos(middle), corner.Value.Y + best[2] * Math.Sin(middle));
        }

        // The crossing of the two infinite lines through the segments, or null when they are parallel.
        private static Point2? Intersection(double[] p, double[] q)
        {
            double dx1 = p[2] - p[0], dy1 = p[3] - p[1];
            double dx2 = q[2] - q[0], dy2 = q[3] - q[1];
            double cross = dx1 * dy2 - dy1 * dx2;
            double scale = Math.Sqrt(dx1 * dx1 + dy1 * dy1) * Math.Sqrt(dx2 * dx2 + dy2 * dy2);
            if (scale == 0 || Math.Abs(cross) <= 1e-9 * scale)
                return null;
            double t = ((q[0] - p[0]) * dy2 - (q[1] - p[1]) * dx2) / cross;
            return new Point2(p[0] + t * dx1, p[1] + t * dy1);
        }
    }
}
