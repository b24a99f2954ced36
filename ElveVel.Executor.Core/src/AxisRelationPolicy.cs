using System;

namespace ElveVel.Executor.Core
{
    /// <summary>How an authored line's slope and its horizontal/vertical relation
    /// must agree for a mate reference to name it.</summary>
    public static class AxisRelationPolicy
    {
        /// <summary>A line counts as axis-aligned when its off-axis extent is within this
        /// fraction of its long extent.</summary>
        public const double ObliqueTolerance = 1e-6;

        /// <summary>The axis a plan-frame line actually runs along, or null when it
        /// runs along neither within the oblique tolerance.</summary>
        public static string ActualAxis(double du, double dv)
        {
            double longExtent = Math.Max(Math.Abs(du), Math.Abs(dv));
            // Written as !(x > 1e-12) so a NaN extent also returns null, along with zero-length
            // and infinite lines.
            if (!(longExtent > 1e-12) || double.IsInfinity(longExtent)) return null;
            // Example: du 10 with dv 5e-6 is within 1e-5 and reads horizontal, while dv 2e-5 is
            // oblique.
            if (Math.Min(Math.Abs(du), Math.Abs(dv)) > ObliqueTolerance * longExtent)
                return null;
            return Math.Abs(du) >= Math.Abs(dv) ? "horizontal" : "vertical";
        }

        /// <summary>Why a named mate target must not be bound here, or null when the
        /// relation is consistent: the target must be a line, and a line that runs
        /// along one axis in the plan frame must not carry the other axis's relation.</summary>
        public static string NamedTargetSkip(string entityType, double du, double dv,
            string relationType)
        {
            if (entityType != "line")
                return "the target is " + (entityType ?? "an unknown entity") + ", not a line";
            string actual = ActualAxis(du, dv);
            // An oblique line (no axis) is not blocked here. Only a stated relation naming the
            // other axis is.
            if (actual != null && (relationType == "horizontal" || relationType == "vertical")
                && actual != relationType)
                return "the line is " + actual + " in the plan frame, so the relation "
                    + "contradicts its coordinates";
            return null;
        }
    }
}
