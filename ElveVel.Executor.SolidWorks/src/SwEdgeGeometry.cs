using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>Plain-geometry reads and arithmetic on native edges used by the chamfer reader: lengths, midpoints, arc
    /// mid-angle points, dihedral angles and points inside adjacent faces.</summary>
    public static class SwEdgeGeometry
    {
        /// <summary>The native edge's length in millimetres, read along its bounded parameter interval; if that read fails
        /// or degenerates, the straight distance between its two vertices. Null when neither read is possible.</summary>
        public static double? LengthMm(IEdge edge)
        {
            // The parameter-interval length is tried first. A failed call, or a length that is not
            // positive and finite, falls through to the straight distance between the vertices,
            // which is shorter than the true length on a curved edge.
            try
            {
                var range = EdgeRange(edge);
                if (range != null)
                {
                    double length = ((ICurve)edge.GetCurve()).GetLength3(range.Item1, range.Item2);
                    if (length > 0 && !double.IsNaN(length) && !double.IsInfinity(length)) return length * 1000.0;
                }
            }
            catch { }
            try
            {
                // An edge without both vertices cannot use the fallback and gives null.
                object start = edge.GetStartVertex(), end = edge.GetEndVertex();
                if (start == null || end == null) return null;
                var a = SwCom.Dbls(((IVertex)start).GetPoint()); var b = SwCom.Dbls(((IVertex)end).GetPoint());
                return Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]) + (b[2] - a[2]) * (b[2] - a[2])) * 1000.0;
            }
            catch { return null; }
        }

        /// <summary>A point on the native edge, read at the parameter midpoint of its bounded interval (metres). Null when the
        /// interval or the evaluation is unavailable.</summary>
        public static double[] MidpointM(IEdge edge)
        {
            try
            {
                var range = EdgeRange(edge);
                if (range == null) return null;
                // This is the middle of the parameter interval, which need not be the middle by
                // length.
                var point = SwCom.Dbls(edge.Evaluate2((range.Item1 + range.Item2) / 2.0, 0));
                if (point.Length >= 3) return new[] { point[0], point[1], point[2] };
            }
            catch { }
            return null;
        }

        /// <summary>The mid-angle point of a bounded circular arc edge, from the circle's parameter block (centre, axis,
        /// radius), the arc's two end points and its traversal sense. Valid for arcs both shorter and longer than a half-turn;
        /// coinciding end points are taken as a full circle. Null only for a malformed block.</summary>
        public static double[] ArcMidpoint(double[] circle, double[] start, double[] end, bool sense)
        {
            // The block is read as centre (0..2), axis (3..5) and radius (6).
            if (circle == null || circle.Length < 7 || start == null || start.Length < 3 || end == null || end.Length < 3)
                return null;
            var center = new[] { circle[0], circle[1], circle[2] };
            var axis = new[] { circle[3], circle[4], circle[5] };
            double norm = Math.Sqrt(Dot(axis, axis));
            if (!(norm > 1e-12) || !(circle[6] > 0)) return null;
            for (int i = 0; i < 3; i++) axis[i] /= norm;
            // Removing the axial component gives in-plane radius vectors even for points slightly
            // off the circle's plane.
            double[] radiusStart = Radial(start, center, axis), radiusEnd = Radial(end, center, axis);
            if (!(Math.Sqrt(Dot(radiusStart, radiusStart)) > 1e-9 * circle[6])) return null;
            // angle is the turn from start to end about the axis, mapped to [0, 2π). With sense
            // true the arc sweeps that angle, otherwise its complement. For a quarter arc, angle
            // is π/2 and sense false gives a sweep of 3π/2 and a half of −3π/4.
            double angle = Math.Atan2(Dot(axis, Cross(radiusStart, radiusEnd)), Dot(radiusStart, radiusEnd));
            if (angle < 0) angle += 2 * Math.PI;
            double sweep;
            if (Math.Sqrt(Dot(Sub(end, start), Sub(end, start))) <= 1e-9 * circle[6]) sweep = 2 * Math.PI;   // a full-circle edge (self-closing curve)
            else sweep = sense ? angle : 2 * Math.PI - angle;
            double half = (sense ? sweep : -sweep) / 2.0;
            double cos = Math.Cos(half), sin = Math.Sin(half);
            var cross = Cross(axis, radiusStart);
            var midpointM = new double[3];
            // start − radiusStart is the centre in start's plane. Rotating radiusStart by half
            // about the unit axis needs no axial term because radiusStart is perpendicular to it.
            // With centre 0, axis z, start (r,0,0) and half π/4, this gives (r·cos45°, r·sin45°,
            // 0).
            for (int i = 0; i < 3; i++) midpointM[i] = start[i] - radiusStart[i] + radiusStart[i] * cos + cross[i] * sin;
            return midpointM;
        }

        /// <summary>Which adjacent face a chamfer distance is measured on, from the two faces' surface senses and the flip
        /// state: null when both faces agree in sense, otherwise 1 when the first face's sense differs from the flip state
        /// and 0 when it matches.</summary>
        public static int? ChamferDistanceFace(bool firstInFaceSense, bool secondInFaceSense, bool flipped)
        {
            if (firstInFaceSense == secondInFaceSense) return null;
            // If first is in sense and not flipped, the result is 1, and flipped gives 0. If first
            // is not in sense, flipped gives 1 and not flipped gives 0.
            return (firstInFaceSense ? !flipped : flipped) ? 1 : 0;
        }

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        private static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        private static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        private static double[] Radial(double[] p, double[] center, double[] axis)
        {
            var d = Sub(p, center);
            double along = Dot(d, axis);
            return new[] { d[0] - along * axis[0], d[1] - along * axis[1], d[2] - along * axis[2] };
        }

        /// <summary>Interior dihedral angle (radians, 0..pi) between the outward normals of the edge's two adjacent faces,
        /// evaluated at a sample point on the edge. NaN when the edge does not have exactly two faces, no sample point or
        /// normal is available, or the read fails (the failure is logged).</summary>
        public static double InteriorDihedralRad(IEdge edge, Action<string> log)
        {
            try
            {
                var faces = SwCom.Objs(edge.GetTwoAdjacentFaces());
                if (faces.Length != 2) return double.NaN;
                var at = SamplePointM(edge);
                if (at == null) return double.NaN;
                var normals = new List<double[]>();
                foreach (var faceObj in faces)
                {
                    var face = faceObj as IFace2;
                    var normal = face == null ? null : OutwardNormal(face, at);
                    if (normal == null) return double.NaN;
                    normals.Add(normal);
                }
                // The dot product of the outward normals is negated, so coplanar faces give π and
                // perpendicular faces give π/2. The clamp keeps rounding past ±1 from making Acos
                // return NaN.
                double dot = -(normals[0][0] * normals[1][0] + normals[0][1] * normals[1][1] + normals[0][2] * normals[1][2]);
                if (dot > 1) dot = 1;
                if (dot < -1) dot = -1;
                return Math.Acos(dot);
            }
            catch (Exception e)
            {
                log("chamfer dihedral read failed: " + e.Message);
                return double.NaN;
            }
        }

        /// <summary>A point that lies on the native edge: the arc mid-angle point for a circular edge, then the parameter-range
        /// midpoint, then the midpoint of the two vertices — the first candidate within OnEdgeToleranceM of the edge. Null
        /// when none qualifies.</summary>
        public static double[] SamplePointM(IEdge edge)
        {
            // Every candidate is confirmed against the edge, because the arc and vertex midpoints
            // can fall off it. The vertex midpoint lies on the edge only when the edge is
            // straight.
            double[] circularMidpoint = null;
            try
            {
                var curve = edge.GetCurve() as ICurve;
                if (curve != null && curve.IsCircle())
                {
                    var cp = edge.GetCurveParams3();
                    if (cp != null)
                        circularMidpoint = ArcMidpoint(SwCom.Dbls(curve.CircleParams),
                            SwCom.Dbls(cp.StartPoint), SwCom.Dbls(cp.EndPoint), cp.Sense);
                }
            }
            catch { }
            if (OnEdge(edge, circularMidpoint)) return circularMidpoint;
            var evaluatedMidpoint = MidpointM(edge);
            if (OnEdge(edge, evaluatedMidpoint)) return evaluatedMidpoint;
            try
            {
                var start = edge.GetStartVertex();
                var end = edge.GetEndVertex();
                if (start != null && end != null)
                {
                    var a = SwCom.Dbls(((IVertex)start).GetPoint());
                    var b = SwCom.Dbls(((IVertex)end).GetPoint());
                    var midpoint = new[] { (a[0] + b[0]) / 2.0, (a[1] + b[1]) / 2.0, (a[2] + b[2]) / 2.0 };
                    if (OnEdge(edge, midpoint)) return midpoint;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Whether the point lies within OnEdgeToleranceM of the edge's closest point.</summary>
        static bool OnEdge(IEdge edge, double[] point) => point != null && Distance(edge, point) <= OnEdgeToleranceM;

        /// <summary>The largest distance (metres) from an edge at which a sample point still counts as lying on it.</summary>
        public const double OnEdgeToleranceM = 1e-8;
        /// <summary>
        /// A short result or a COM failure gives NaN. All callers compare it with &lt;=, &gt;= or
        /// &gt;, so NaN counts as a failed check.
        /// </summary>
        static double Distance(IEdge edge, double[] point)
        {
            try
            {
                var closest = SwCom.Dbls(edge.GetClosestPointOn(point[0], point[1], point[2]));
                if (closest.Length < 3) return double.NaN;
                return Math.Sqrt(Dot(Sub(closest, point), Sub(closest, point)));
            }
            catch (System.Runtime.InteropServices.COMException) { return double.NaN; }
        }

        static Tuple<double, double> EdgeRange(IEdge edge)
        {
            var parameters = edge.GetCurveParams3() as ICurveParamData;
            if (parameters == null) return null;
            double start = parameters.UMinValue, end = parameters.UMaxValue;
            // !(end > start) rejects an empty interval and a reversed one.
            return double.IsNaN(start) || double.IsNaN(end) || !(end > start) ? null : Tuple.Create(start, end);
        }

        /// <summary>The unit surface normal of a face at a point, from its surface's EvaluateAtPoint, negated when the face
        /// is not in surface sense. Null when the face has no surface, the evaluation is unusable, or the normal is degenerate.</summary>
        internal static double[] OutwardNormal(IFace2 face, double[] at)
        {
            var surface = face.GetSurface() as Surface;
            if (surface == null) return null;
            var sample = SwCom.Dbls(surface.EvaluateAtPoint(at[0], at[1], at[2]));
            if (sample == null || sample.Length < 3) return null;
            var normal = new[] { sample[0], sample[1], sample[2] };
            bool inSurfaceSense = true;
            // If the sense query throws, the normal keeps the surface's own direction.
            try { inSurfaceSense = face.FaceInSurfaceSense(); }
            catch { }
            if (!inSurfaceSense) for (int i = 0; i < 3; i++) normal[i] = -normal[i];
            double length = Math.Sqrt(Dot(normal, normal));
            // Normalising happens after the flip; a near-zero normal gives null.
            if (length < 1e-12) return null;
            for (int i = 0; i < 3; i++) normal[i] /= length;
            return normal;
        }

        /// <summary>A point on the face a step away from the edge, perpendicular to the edge tangent within the face, and
        /// clear of every boundary edge of the face. Both directions are tried; null when neither or both qualify, when the
        /// step is not positive, or when a SolidWorks call fails.</summary>
        public static double[] PointInsideFace(IEdge edge, IFace2 face, double stepM)
        {
            if (!(stepM > 0)) return null;
            try
            {
                var at = SamplePointM(edge);
                if (at == null) return null;
                // The fourth value of the closest-point result is used as the curve parameter for
                // the first-derivative evaluation, whose values 3..5 give the tangent.
                var onEdge = SwCom.Dbls(edge.GetClosestPointOn(at[0], at[1], at[2]));
                if (onEdge.Length < 4) return null;
                var derivative = SwCom.Dbls(edge.Evaluate2(onEdge[3], 1));
                var normal = OutwardNormal(face, at);
                if (derivative.Length < 6 || normal == null) return null;
                // The face normal crossed with the edge tangent lies in the face and is
                // perpendicular to the edge.
                var arcDirection = Cross(normal, new[] { derivative[3], derivative[4], derivative[5] });
                double magnitude = Math.Sqrt(Dot(arcDirection, arcDirection));
                if (!(magnitude > 1e-12)) return null;
                double[] best = null;
                foreach (var sign in new[] { 1.0, -1.0 })
                {
                    // Step along the face perpendicular, then project back onto the face.
                    var candidate = new double[3];
                    for (int i = 0; i < 3; i++) candidate[i] = at[i] + sign * stepM * arcDirection[i] / magnitude;
                    var onFace = SwCom.Dbls(face.GetClosestPointOn(candidate[0], candidate[1], candidate[2]));
                    if (onFace.Length < 3) continue;
                    candidate = new[] { onFace[0], onFace[1], onFace[2] };
                    // After projection onto the face, the candidate must still be at least half a
                    // step from the edge. Otherwise the projection pulled it back toward the edge.
                    if (!(Distance(edge, candidate) >= stepM / 2.0)) continue;
                    bool onAnyBoundary = false;
                    foreach (var boundary in SwCom.Objs(face.GetEdges()).OfType<IEdge>())
                        if (!(Distance(boundary, candidate) > 1e-7)) { onAnyBoundary = true; break; }
                    if (onAnyBoundary) continue;
                    if (best != null) return null;   // both directions qualify: ambiguous
                    best = candidate;
                }
                return best;
            }
            catch (System.Runtime.InteropServices.COMException) { return null; }
        }
    }
}
