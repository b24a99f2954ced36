/*
 * Holds the outcome of one update run and turns it into a JSON object under the schema name
 * "solidworks_update_report.v1". UpdateChangedVariable and UpdateCheck are row types that callers
 * append to the report's lists, and ToJson writes the scalar fields first and then each list in
 * insertion order. Identity strings that are null become "", while block_reason, error_kind and
 * error_detail become explicit JSON null, so readers can tell an absent value from an empty one.
 * The changed-variable values are formatted through PlanScalarPrecision.StampNumber using
 * LoweringVersion, so LoweringVersion must be set before ToJson runs.
 */
using System;
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    /// <summary>One changed Plan variable: the recorded prior value, the new value, and why it
    /// could not be written (a named blocker), if any.</summary>
    public sealed class UpdateChangedVariable
    {
        public string NodeId;
        public string Name;
        public string Unit;
        public double FromValue;
        public double ToValue;
        /// <summary>
        /// Null means nothing blocked the write; ToJson then emits JSON null, not an empty string.
        /// </summary>
        public string BlockReason;
    }

    /// <summary>One verifier check with its verdict - the Update report's check list.</summary>
    public sealed class UpdateCheck
    {
        public string Check;
        public bool Passed;
        public string Detail;
    }

    /// <summary>The update run's committed report: process identity first, then the claims
    /// with their evidence - plan+build+run ids, the saved document's sha and size, whether
    /// the build applied, verified and reopened clean.</summary>
    public sealed class UpdateReport
    {
        /// <summary>
        /// Written as the "schema" key, the first key of every report.
        /// </summary>
        public const string SchemaName = "solidworks_update_report.v1";
        public string PlanId;
        public string BuildId;
        public string RunId;
        public string StructureDigest;
        /// <summary>
        /// Emitted as-is, and also passed to StampNumber so each from/to value is formatted
        /// according to this version.
        /// </summary>
        public int LoweringVersion;
        public string TargetPath;
        public string SavedSha256;
        public long SavedBytes;
        public string ExecutorVersion;
        public string SolidWorksRevision;
        public string SolidWorksLicenseType;
        public string PriorPlanId;
        /// <summary>
        /// The reference is readonly, but callers fill the list; its order is the order written to
        /// "changed_variables".
        /// </summary>
        public readonly List<UpdateChangedVariable> ChangedVariables = new List<UpdateChangedVariable>();
        public bool Applied;
        public bool Verified;
        public bool ReopenedClean;
        public bool NoChanges;
        public int WhatsWrongCount;
        /// <summary>
        /// Same pattern as ChangedVariables: filled by callers and written in insertion order under
        /// "checks".
        /// </summary>
        public readonly List<UpdateCheck> Checks = new List<UpdateCheck>();
        public double TotalMs;
        public string ErrorKind;
        public string ErrorDetail;
        public string PriorStampSchema;
        public readonly List<string> AddInsLoaded = new List<string>();

        public JsonValue.Object ToJson()
        {
            // The keys are added in a fixed order, so the output layout does not depend on which
            // fields were set.
            JsonValue.Object report = new JsonValue.Object();
            report.Add("schema", new JsonValue.String(SchemaName));
            report.Add("plan_id", new JsonValue.String(PlanId ?? ""));
            report.Add("prior_plan_id", new JsonValue.String(PriorPlanId ?? ""));
            report.Add("build_id", new JsonValue.String(BuildId ?? ""));
            report.Add("run_id", new JsonValue.String(RunId ?? ""));
            report.Add("structure_digest", new JsonValue.String(StructureDigest ?? ""));
            report.Add("lowering_version", new JsonValue.Number(LoweringVersion, true));
            report.Add("target_path", new JsonValue.String(TargetPath ?? ""));
            report.Add("saved_sha256", new JsonValue.String(SavedSha256 ?? ""));
            report.Add("saved_bytes", new JsonValue.Number(SavedBytes, true));
            report.Add("solidworks_revision", new JsonValue.String(SolidWorksRevision ?? ""));
            report.Add("solidworks_license_type", new JsonValue.String(SolidWorksLicenseType ?? ""));
            report.Add("executor_version", new JsonValue.String(ExecutorVersion ?? ""));
            report.Add("prior_stamp_schema", new JsonValue.String(PriorStampSchema ?? ""));
            JsonValue.Array changed = new JsonValue.Array();
            foreach (UpdateChangedVariable variable in ChangedVariables)
            {
                JsonValue.Object o = new JsonValue.Object();
                o.Add("node_id", new JsonValue.String(variable.NodeId ?? ""));
                o.Add("name", new JsonValue.String(variable.Name ?? ""));
                o.Add("unit", new JsonValue.String(variable.Unit ?? ""));
                // From and to values go through the version-aware stamp formatter instead of a
                // plain Number, unlike the integer counters in this method.
                o.Add("from_value", PlanScalarPrecision.StampNumber(variable.FromValue, LoweringVersion));
                o.Add("to_value", PlanScalarPrecision.StampNumber(variable.ToValue, LoweringVersion));
                // The cast to JsonValue lets both branches of the conditional share one type.
                o.Add("block_reason", variable.BlockReason == null
                    ? (JsonValue)new JsonValue.Null() : new JsonValue.String(variable.BlockReason));
                changed.Add(o);
            }
            report.Add("changed_variables", changed);
            report.Add("applied", new JsonValue.Bool(Applied));
            report.Add("verified", new JsonValue.Bool(Verified));
            report.Add("reopened_clean", new JsonValue.Bool(ReopenedClean));
            report.Add("no_changes", new JsonValue.Bool(NoChanges));
            report.Add("whats_wrong_count", new JsonValue.Number(WhatsWrongCount, true));
            JsonValue.Array checks = new JsonValue.Array();
            foreach (UpdateCheck check in Checks)
            {
                JsonValue.Object o = new JsonValue.Object();
                o.Add("check", new JsonValue.String(check.Check));
                o.Add("passed", new JsonValue.Bool(check.Passed));
                o.Add("detail", new JsonValue.String(check.Detail ?? ""));
                checks.Add(o);
            }
            report.Add("checks", checks);
            // TotalMs is the only double at the top level, and it passes through Json.R6 before it
            // is emitted.
            report.Add("total_ms", new JsonValue.Number(Json.R6(TotalMs)));
            // ErrorKind and ErrorDetail stay null on a run with no error, and each is written as
            // JSON null in that case.
            report.Add("error_kind", ErrorKind == null
                ? (JsonValue)new JsonValue.Null() : new JsonValue.String(ErrorKind));
            report.Add("error_detail", ErrorDetail == null
                ? (JsonValue)new JsonValue.Null() : new JsonValue.String(ErrorDetail));
            JsonValue.Array addIns = new JsonValue.Array();
            // Add-in names are written in the order they were recorded.
            foreach (string name in AddInsLoaded) addIns.Add(new JsonValue.String(name));
            report.Add("addins_loaded", addIns);
            return report;
        }
    }
}
