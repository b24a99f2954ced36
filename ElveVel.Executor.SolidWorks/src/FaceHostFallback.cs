using System;
using System.Collections.Generic;
using System.Globalization;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks
{
    public static class FaceHostFallback
    {
        /// <summary>The index of the chosen candidate, or -1 when no face lies in the plane;
        /// <paramref name="reason"/> says what was chosen or why none was.</summary>
        public static int Choose(List<FaceCandidate> candidates, Frame frame, Vec3 point, out string reason)
        {
            int chosen = -1;
            double chosenDistance = double.PositiveInfinity, chosenArea = 0d;
            int coplanar = 0;
            Vec3 normal = frame.Z;
            for (int i = 0; i < (candidates?.Count ?? 0); i++)
            {
                FaceCandidate candidate = candidates[i];
                Vec3 on = candidate.ClosestPoint(point);
                // The face hosts the plane at its point nearest the point of interest.
                if (!PlaneFrames.FaceHostsPlane(candidate.NormalAt(on), normal, (on - frame.Origin).Dot(normal) / normal.Length)) continue;
                coplanar++;
                double distance = point.DistanceTo(on);
                // Nearest face first; between equally near faces the larger wins.
                if (distance < chosenDistance - PlaneFrames.HoleHostFaceToleranceMm
                    || (Math.Abs(distance - chosenDistance) <= PlaneFrames.HoleHostFaceToleranceMm && candidate.AreaMm2 > chosenArea))
                {
                    chosen = i;
                    chosenDistance = distance;
                    chosenArea = candidate.AreaMm2;
                }
            }
            reason = chosen < 0
                ? "no planar face lies in the datum plane"
                : candidates[chosen].Name + " of " + coplanar + " coplanar face(s), "
                    + chosenDistance.ToString("0.######", CultureInfo.InvariantCulture) + " mm from the point";
            return chosen;
        }
    }
}
