using System;
using System.Collections.Generic;
using System.Globalization;

namespace ElveVel.Executor.Core
{
    /// <summary>How one step ended up in the document.</summary>
    public enum StepOutcomeKind
    {
        /// <summary>The step left nothing in the document (also the state of a record that never
        /// ran).</summary>
        Skipped,
        /// <summary>A record not yet decided. It is the same state as Skipped: a record starts
        /// there, and a step that runs through without setting another outcome becomes
        /// Native.</summary>
        Pending = Skipped,
        Native,
        Alternate,
        Baked,
        Degraded,
        Failed
    }

    /// <summary>The body state measured from the document, in millimetres.</summary>
    public struct MeasuredState
    {
        public double VolumeMm3, SurfaceAreaMm2;
        public Vec3 BboxMin, BboxMax, Centroid;
        public int SolidCount, SurfaceBodyCount;
    }

    /// <summary>One checkpoint field whose measured value is outside its tolerance.</summary>
    public sealed class CheckpointMismatch
    {
        public string Field;
        public double Expected;
        public double Measured;
    }

    /// <summary>What a checkpoint mismatch looked like: each disagreeing field with its
    /// difference and tolerance, and, against the nearest earlier step that was measured and
    /// had a checkpoint, whether that step already carried the same difference.</summary>
    public sealed class CheckpointDiagnostic
    {
        public string Phase;
        /// <summary>Index of the earlier step compared against; null when there is none.</summary>
        public int? BaselineStepIndex;
        public List<string> NonFinite = new List<string>();
        public List<Row> Rows = new List<Row>();

        public sealed class Row
        {
            public string Field;
            public double Expected;
            public double Measured;
            /// <summary>Null for a field the checkpoint does not know.</summary>
            public double? Tolerance;
            /// <summary>Measured minus expected at the baseline step; null without a baseline.</summary>
            public double? BaselineDifference;
            /// <summary>How much the plan expected this step to change the field, and how much it
            /// changed, both relative to the baseline step.</summary>
            public double? ExpectedChange;
            public double? MeasuredChange;
            /// <summary>"introduced" when the baseline still agreed, "inherited" when the baseline
            /// was already outside tolerance in this field, "unattributed" without a
            /// baseline.</summary>
            public string Origin;

            public double Difference { get { return Measured - Expected; } }
        }

        public static CheckpointDiagnostic Build(string phase, MeasuredState measured, Checkpoint expected,
            List<CheckpointMismatch> mismatches, PlanTolerances tolerances,
            int? previousIndex, MeasuredState? previousMeasured, Checkpoint previousExpected)
        {
            var diagnostic = new CheckpointDiagnostic { Phase = phase };
            diagnostic.NonFinite = NonFiniteFields(measured);
            bool baseline = previousIndex.HasValue && previousMeasured.HasValue && previousExpected != null;
            if (baseline) diagnostic.BaselineStepIndex = previousIndex;
            Dictionary<string, double> expectedNow = expected != null ? Fields(expected) : null;
            Dictionary<string, double> measuredNow = Fields(measured);
            Dictionary<string, double> expectedBefore = baseline ? Fields(previousExpected) : null;
            Dictionary<string, double> measuredBefore = baseline ? Fields(previousMeasured.Value) : null;
            foreach (CheckpointMismatch mismatch in mismatches ?? new List<CheckpointMismatch>())
            {
                var row = new Row
                {
                    Field = mismatch.Field,
                    Expected = mismatch.Expected,
                    Measured = mismatch.Measured,
                    Origin = "unattributed"
                };
                if (expected != null && tolerances != null && expectedNow.ContainsKey(mismatch.Field ?? ""))
                    row.Tolerance = Tolerance(mismatch.Field, expected, tolerances);
                if (baseline && mismatch.Field != null && expectedBefore.ContainsKey(mismatch.Field))
                {
                    double before = measuredBefore[mismatch.Field] - expectedBefore[mismatch.Field];
                    row.BaselineDifference = before;
                    if (expectedNow != null)
                        row.ExpectedChange = expectedNow[mismatch.Field] - expectedBefore[mismatch.Field];
                    row.MeasuredChange = measuredNow[mismatch.Field] - measuredBefore[mismatch.Field];
                    double? baselineTolerance = tolerances != null
                        ? Tolerance(mismatch.Field, previousExpected, tolerances) : (double?)null;
                    // Without tolerances any baseline difference at all counts as carried over.
                    bool baselineOff = baselineTolerance.HasValue
                        ? Math.Abs(before) > baselineTolerance.Value
                        : before != 0;
                    row.Origin = baselineOff ? "inherited" : "introduced";
                }
                diagnostic.Rows.Add(row);
            }
            return diagnostic;
        }

        /// <summary>The names of the measured fields that are NaN or infinite.</summary>
        public static List<string> NonFiniteFields(MeasuredState measured)
        {
            var names = new List<string>();
            foreach (KeyValuePair<string, double> field in Fields(measured))
                if (double.IsNaN(field.Value) || double.IsInfinity(field.Value)) names.Add(field.Key);
            return names;
        }

        /// <summary>One line for the log.</summary>
        public string Summary()
        {
            var parts = new List<string>();
            foreach (Row row in Rows)
            {
                string text = row.Field + " expected " + Text(row.Expected) + " measured " + Text(row.Measured)
                    + " (difference " + Text(row.Difference)
                    + (row.Tolerance.HasValue ? ", tolerance " + Text(row.Tolerance.Value) : "") + ", " + row.Origin;
                if (row.BaselineDifference.HasValue)
                    text += " vs step " + BaselineStepIndex.Value.ToString(CultureInfo.InvariantCulture)
                        + " difference " + Text(row.BaselineDifference.Value);
                parts.Add(text + ")");
            }
            string summary = Phase + ": " + Rows.Count.ToString(CultureInfo.InvariantCulture) + " mismatch(es)";
            if (parts.Count > 0) summary += ": " + string.Join("; ", parts.ToArray());
            if (NonFinite.Count > 0) summary += "; non-finite " + string.Join(", ", NonFinite.ToArray());
            return summary;
        }

        public JsonValue.Object ToJson()
        {
            var o = new JsonValue.Object();
            o.Add("phase", new JsonValue.String(Phase ?? ""));
            o.Add("baseline_step_index", BaselineStepIndex.HasValue
                ? (JsonValue)new JsonValue.Number(BaselineStepIndex.Value, true, false)
                : new JsonValue.Null());
            var rows = new JsonValue.Array();
            foreach (Row row in Rows)
            {
                var r = new JsonValue.Object();
                r.Add("field", new JsonValue.String(row.Field ?? ""));
                r.Add("expected", Num(row.Expected));
                r.Add("measured", Num(row.Measured));
                r.Add("difference", Num(row.Difference));
                r.Add("tolerance", Num(row.Tolerance));
                r.Add("baseline_difference", Num(row.BaselineDifference));
                r.Add("expected_change", Num(row.ExpectedChange));
                r.Add("measured_change", Num(row.MeasuredChange));
                r.Add("origin", new JsonValue.String(row.Origin));
                rows.Add(r);
            }
            o.Add("mismatches", rows);
            if (NonFinite.Count > 0)
            {
                var names = new JsonValue.Array();
                foreach (string name in NonFinite) names.Add(new JsonValue.String(name));
                o.Add("non_finite_fields", names);
            }
            return o;
        }

        // The checkpoint fields by name, in report order; the names are the report's JSON keys,
        // with _x/_y/_z for the vector components.
        internal static Dictionary<string, double> Fields(MeasuredState m)
        {
            return Fields(m.VolumeMm3, m.BboxMin, m.BboxMax, m.Centroid, m.SolidCount, m.SurfaceBodyCount,
                m.SurfaceAreaMm2);
        }

        internal static Dictionary<string, double> Fields(Checkpoint c)
        {
            return Fields(c.VolumeMm3, c.BboxMin, c.BboxMax, c.Centroid, c.SolidCount, c.SurfaceBodyCount,
                c.SurfaceAreaMm2);
        }

        private static Dictionary<string, double> Fields(double volume, Vec3 bboxMin, Vec3 bboxMax, Vec3 centroid,
            int solids, int surfaces, double area)
        {
            var fields = new Dictionary<string, double>(StringComparer.Ordinal);
            fields.Add("volume_mm3", volume);
            AddVec(fields, "bbox_min", bboxMin);
            AddVec(fields, "bbox_max", bboxMax);
            AddVec(fields, "centroid", centroid);
            fields.Add("solid_count", solids);
            fields.Add("surface_body_count", surfaces);
            fields.Add("surface_area_mm2", area);
            return fields;
        }

        private static void AddVec(Dictionary<string, double> fields, string name, Vec3 v)
        {
            fields.Add(name + "_x", v.X);
            fields.Add(name + "_y", v.Y);
            fields.Add(name + "_z", v.Z);
        }

        // Volume and area are relative to the expected value (never below a 1 mm3 / 1 mm2
        // floor); lengths take the larger of the absolute tolerance and the relative one over the
        // expected box diagonal; the counts must match exactly.
        internal static double Tolerance(string field, Checkpoint expected, PlanTolerances tolerances)
        {
            if (field == "volume_mm3")
                return tolerances.VolumeRelative * Math.Max(1.0, Math.Abs(expected.VolumeMm3));
            if (field == "surface_area_mm2")
                return tolerances.VolumeRelative * Math.Max(1.0, Math.Abs(expected.SurfaceAreaMm2));
            if (field == "solid_count" || field == "surface_body_count")
                return 0.0;
            return Math.Max(tolerances.LinearAbsoluteMm,
                tolerances.LinearRelative * expected.BboxMax.DistanceTo(expected.BboxMin));
        }

        private static JsonValue Num(double? v)
        {
            return v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value)
                ? (JsonValue)new JsonValue.Number(Json.R6(v.Value), false, false)
                : new JsonValue.Null();
        }

        private static string Text(double v)
        {
            return double.IsNaN(v) || double.IsInfinity(v)
                ? v.ToString(CultureInfo.InvariantCulture)
                : Json.R6(v).ToString("R", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>How the removal of a generated sketch dimension ended.</summary>
    public enum PinRemoval
    {
        /// <summary>The dimension is gone from the sketch.</summary>
        Removed,
        /// <summary>The dimension stays, released to a driven (reference) dimension.</summary>
        Driven,
        /// <summary>The dimension stays and still drives.</summary>
        Lingers
    }
}
