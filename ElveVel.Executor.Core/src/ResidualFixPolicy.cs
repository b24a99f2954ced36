using System;
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    /// <summary>Pure decision rules of the native-spline pilot's residual-fix stage
    /// and the creator's point pins.</summary>
    public static class ResidualFixPolicy
    {
        /// <summary>A point counts as moved when it travels farther than this.</summary>
        public const double MaxPinMoveM = 1.0e-7;

        /// <summary>True when a generated point's "=x" / "=y" dimension still holds the
        /// point: not once its creation threw.</summary>
        public static bool MissingDimensionHoldsPoint(bool creationThrew)
        {
            return !creationThrew;
        }

        /// <summary>True when an already-held point may have its "=x"/"=y"
        /// dimension replaced: exactly one axis is held AND this point has its
        /// own generated dimension.</summary>
        public static bool ShouldReplacePartialPin(bool xHeld, bool yHeld,
            bool hasGeneratedDimension)
        {
            // Example: x held and y free with a generated dimension gives true. Both held, or
            // neither, gives false.
            return xHeld != yHeld && hasGeneratedDimension;
        }

        /// <summary>True when the spline fixer may use <paramref name="segmentId"/>:
        /// none of its start, end or centre points is held on either axis or
        /// authored. An unknown definition or segment does not block.</summary>
        public static bool MayFixSegment(SketchDefinition def, string segmentId,
            HashSet<string> heldXPoints, HashSet<string> heldYPoints,
            HashSet<string> authoredPoints)
        {
            // Missing inputs allow the fix rather than block it. The held and authored sets must
            // be non-null once the segment is found.
            if (def == null || segmentId == null) return true;
            SketchEntity segment = null;
            // The first entity with a matching id is the one checked.
            foreach (SketchEntity e in def.Entities)
                if (e.Id == segmentId) { segment = e; break; }
            if (segment == null) return true;
            foreach (string point in new[] { segment.StartId, segment.EndId, segment.CenterId })
                if (point != null && (heldXPoints.Contains(point) || heldYPoints.Contains(point)
                    || authoredPoints.Contains(point)))
                    return false;
            return true;
        }

        /// <summary>True when the pin's removal deleted it or released it to driven.</summary>
        public static bool MayDropPinBinding(PinRemoval outcome)
        {
            return outcome == PinRemoval.Removed || outcome == PinRemoval.Driven;
        }

        /// <summary>True when the constrained status after a release is 2 or 3.</summary>
        public static bool ReleaseClears(int constrainedStatus)
        {
            // Every other status value, including negatives, counts as not cleared.
            return constrainedStatus == 2 || constrainedStatus == 3;
        }

        /// <summary>The relation that aligns two points: vertical when they share x,
        /// horizontal otherwise.</summary>
        public static string PointAlignmentConstraint(bool sameX)
        {
            // Points sharing x lie on a vertical line, so the vertical relation aligns them.
            return sameX ? "sgVERTICALPOINTS2D" : "sgHORIZONTALPOINTS2D";
        }

        /// <summary>True when any new relation signature names the point.</summary>
        public static bool AlignmentHoldsAxis(IEnumerable<string> newRelationSignatures,
            string pointRef)
        {
            if (newRelationSignatures == null || pointRef == null) return false;
            foreach (string signature in newRelationSignatures)
                if (signature != null && signature.Contains(pointRef)) return true;
            return false;
        }

        /// <summary>The points present in both snapshots that moved farther than
        /// <see cref="MaxPinMoveM"/>.</summary>
        public static List<string> MovedPoints(IDictionary<string, double[]> before,
            IDictionary<string, double[]> after)
        {
            List<string> moved = new List<string>();
            foreach (KeyValuePair<string, double[]> point in before)
            {
                double[] now;
                // Points missing from after are skipped, not reported. Points only in after are
                // never looked at.
                if (!after.TryGetValue(point.Key, out now)) continue;
                // Each array needs at least two entries, and only x and y are compared.
                double dx = now[0] - point.Value[0];
                double dy = now[1] - point.Value[1];
                // Strictly greater: a move of (6e-8, 8e-8) is exactly 1e-7 and is not counted.
                if (Math.Sqrt(dx * dx + dy * dy) > MaxPinMoveM) moved.Add(point.Key);
            }
            return moved;
        }

        /// <summary>True when a point is neither authored by a dimension nor held on
        /// either axis.</summary>
        public static bool MayFixPoint(string pointId,
            HashSet<string> authoredDimensionPoints, HashSet<string> heldXPoints,
            HashSet<string> heldYPoints)
        {
            // A null id is never fixable. Otherwise the three sets must be non-null.
            return pointId != null && !authoredDimensionPoints.Contains(pointId)
                && !heldXPoints.Contains(pointId) && !heldYPoints.Contains(pointId);
        }
    }
}
