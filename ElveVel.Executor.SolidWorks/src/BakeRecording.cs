using System.Collections.Generic;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks
{
    internal static class BakeRecording
    {
        internal static void Record(ExportReport report, StepRecord record, bool planned, string reason,
            List<StepRecord> replacedBodySteps)
        {
            record.Outcome = StepOutcomeKind.Baked;
            record.Reason = reason;
            // A planned bake is the server's decision; only a runtime fallback marks the run.
            if (!planned) report.AnyRuntimeBake = true;
            foreach (StepRecord earlier in replacedBodySteps ?? new List<StepRecord>())
            {
                if (earlier.Outcome != StepOutcomeKind.Native && earlier.Outcome != StepOutcomeKind.Alternate
                    && earlier.Outcome != StepOutcomeKind.Degraded)
                    continue;
                earlier.Outcome = StepOutcomeKind.Baked;
                earlier.Notes.Add("body replaced by the " + (planned ? "planned" : "runtime") + " bake at step " + record.Index);
            }
        }
    }
}
