/*
 * Compares a measured state with an expected checkpoint field by field, taking the field maps and
 * per-field tolerances from CheckpointDiagnostic and collecting every field that falls outside its
 * tolerance.
 */
using System;
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    public static class CheckpointCompare
    {
        /// <summary>The fields outside their tolerance, in report order; empty when all agree. A
        /// non-finite measurement never agrees.</summary>
        public static List<CheckpointMismatch> Compare(MeasuredState measured, Checkpoint expected, PlanTolerances tolerances)
        {
            var mismatches = new List<CheckpointMismatch>();
            // No checkpoint means nothing to check, so the result is empty.
            if (expected == null) return mismatches;
            Dictionary<string, double> expectedFields = CheckpointDiagnostic.Fields(expected);
            Dictionary<string, double> measuredFields = CheckpointDiagnostic.Fields(measured);
            foreach (KeyValuePair<string, double> field in expectedFields)
            {
                // Relies on the measured map holding every expected key; a missing key makes the
                // dictionary indexer throw KeyNotFoundException.
                double actual = measuredFields[field.Key];
                // Without tolerances every field must match exactly.
                double tolerance = tolerances != null ? CheckpointDiagnostic.Tolerance(field.Key, expected, tolerances) : 0.0;
                // The negated test fails a NaN measurement, because any comparison with NaN is
                // false; an infinite one exceeds every finite tolerance.
                if (!(Math.Abs(actual - field.Value) <= tolerance))
                    mismatches.Add(new CheckpointMismatch { Field = field.Key, Expected = field.Value, Measured = actual });
            }
            return mismatches;
        }
    }
}
