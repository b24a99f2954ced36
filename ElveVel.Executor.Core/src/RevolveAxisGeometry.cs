/*
 * Tests for revolve axes. One checks that both endpoints of a sketch line, mapped into model
 * space, lie on an axis. The other picks which of several datum axes matches a wanted line,
 * preferring the same direction over the opposite one.
 */
using System;
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    public static class RevolveAxisGeometry
    {
        private const double DatumTolerance = 1e-12;
        private const double AxisTolerance = 1e-3;

        /// <summary>Whether both native sketch endpoints lie on the actual revolve datum.</summary>
        public static bool SketchLineOnAxis(Frame actualFrame, Vec3 startMetres, Vec3 endMetres,
                                            AxisRef axis)
        {
            // A missing or zero-length axis counts as no match rather than throwing.
            if (axis == null || axis.Origin == null || axis.Direction == null) return false;
            Vec3 direction = axis.Direction.Value;
            double directionLength = direction.Length;
            if (directionLength < DatumTolerance) return false;
            // PointOnAxis assumes a unit direction; an unnormalized one would scale the projection
            // and misjudge the perpendicular distance.
            direction = (1.0 / directionLength) * direction;
            // The compiler rounds 10 nanometres to Parasolid's millimetre unit; use the
            // sketch's exact accepted coordinates on the actual SOLIDWORKS plane.
            Vec3 start = actualFrame.ToModel(1000.0 * startMetres);
            Vec3 end = actualFrame.ToModel(1000.0 * endMetres);
            return PointOnAxis(start, axis.Origin.Value, direction) &&
                   PointOnAxis(end, axis.Origin.Value, direction);
        }

        /// <summary>Index of an exact coincident datum, or the opposite one for a canonical mirror.</summary>
        public static int ChooseDatumAxis(IList<Vec3> origins, IList<Vec3> directions,
                                          Vec3 wantedOrigin, Vec3 wantedDirection)
        {
            double directionLength = wantedDirection.Length;
            if (directionLength < DatumTolerance) return -1;
            Vec3 wanted = (1.0 / directionLength) * wantedDirection;
            int opposite = -1;
            for (int index = 0; index < origins.Count && index < directions.Count; index++)
            {
                double candidateLength = directions[index].Length;
                if (candidateLength < DatumTolerance) continue;
                Vec3 direction = (1.0 / candidateLength) * directions[index];
                Vec3 delta = wantedOrigin - origins[index];
                double along = delta.Dot(direction);
                // The candidate line must pass within 1e-6 of wantedOrigin. For example, a wanted
                // line at (0,0,0) along (0,0,2) and a candidate at (0,0,5) along (0,0,-3) give
                // zero offset and a dot product of -1, so the candidate becomes the opposite
                // match.
                if ((delta - along * direction).Length >= 1e-6) continue;
                double parallel = direction.Dot(wanted);
                // The first same-direction match is returned at once. The first opposite match is
                // returned only if no same-direction match is found, and -1 means neither was
                // found.
                if (parallel > 1.0 - 1e-9) return index;
                if (parallel < -1.0 + 1e-9 && opposite < 0) opposite = index;
            }
            return opposite;
        }

        private static bool PointOnAxis(Vec3 point, Vec3 origin, Vec3 direction)
        {
            Vec3 fromOrigin = point - origin;
            double along = fromOrigin.Dot(direction);
            Vec3 perpendicular = fromOrigin - along * direction;
            // Perpendicular distance from the point to the infinite axis line, in the model
            // coordinates that ToModel produces.
            return perpendicular.Length < AxisTolerance;
        }
    }
}
