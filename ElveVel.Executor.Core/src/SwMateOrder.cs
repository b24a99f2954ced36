using System.Collections.Generic;
using System.Linq;

namespace ElveVel.Executor.Core
{
    /// <summary>Dependency-aware mate creation order: mates carrying a dimension- or
    /// percent-constrained width feature are created after every other step, each
    /// group keeping its original order.</summary>
    public static class SwMateOrder
    {
        /// <summary>True when a mate carries a width feature constrained by dimension
        /// or percent, so it must be created after the other steps.</summary>
        public static bool CreatedLast(MateDefinition definition)
        {
            return definition != null && definition.Features != null
                && definition.Features.Any(feature => feature != null && feature.Type == "width"
                    && (feature.WidthConstraint == "dimension"
                        || feature.WidthConstraint == "percent"));
        }

        public static List<PlanStep> CreationOrder(IEnumerable<PlanStep> steps)
        {
            // ToList fixes one snapshot that both filters read, so each group keeps input order.
            List<PlanStep> ordered = steps.ToList();
            // Non-mate steps, and mates whose Definition is not a MateDefinition, stay in the
            // first group.
            IEnumerable<PlanStep> anchors = ordered.Where(step => step.Op != "mate"
                || !CreatedLast(step.Definition as MateDefinition));
            IEnumerable<PlanStep> widths = ordered.Where(step => step.Op == "mate"
                && CreatedLast(step.Definition as MateDefinition));
            // Example: [widthMate, part, mate] becomes [part, mate, widthMate].
            return anchors.Concat(widths).ToList();
        }
    }
}
