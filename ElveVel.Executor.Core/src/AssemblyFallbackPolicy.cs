/*
 * Finds the asset that the last checkpointed build step leaves as the whole body set, or null when
 * that step replaces no bodies wholesale.
 */
namespace ElveVel.Executor.Core
{
    public static class AssemblyFallbackPolicy
    {
        public static string FinalCumulativeAsset(BuildPlan plan)
        {
            if (plan == null || plan.Steps == null) return null;
            for (var i = plan.Steps.Length - 1; i >= 0; i--)
            {
                PlanStep step = plan.Steps[i];
                if (step.Checkpoint == null) continue;
                // A fallback that replaces all bodies takes precedence over the step's own import
                // definition.
                if (step.Fallback != null && step.Fallback.ReplacesAllBodies)
                    return step.Fallback.Asset;
                if (step.Op == "import_body"
                    && step.Definition is ImportBodyDefinition imported
                    && imported.ReplacesAllBodies)
                    return imported.Asset;
                return null;
            }
            return null;
        }
    }
}
