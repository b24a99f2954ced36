/*
 * Holds the outcome of one export run and turns it into a JSON tree. The add-in fills the public
 * fields and appends StepRecords as the build proceeds. ToJson then writes them out, recomputing
 * the run-history status through ResultingHistoryStatus, which in turn tallies the steps through
 * CountStepOutcomes. Because the status is derived at serialization time and not stored, adding a
 * step, part status or structure status, or setting ErrorKind, changes what a later ToJson
 * reports. CompactStepJson and OutcomeText are static helpers for a smaller per-step shape and for
 * the outcome strings both shapes share.
 */
namespace ElveVel.Executor.Core
{
    using System;
    using System.Collections.Generic;

    // The export report and its per-step records: schema, build identity,
    // end-to-end status, per-step outcomes with reasons, bindings, probes,
    // mismatch detail, reopen verification and the native witness path.
    // Pure data.
    public sealed class ExportReport
    {
        /// <summary>
        /// Written first in ToJson; unlike the other string fields it starts with a value rather
        /// than null.
        /// </summary>
        public string Schema = "solidworks_export_report.v1";

        // Build identity carried through from the plan.
        public string PlanId;

        /// <summary>
        /// These identity strings, like most string fields here, are written as an empty string
        /// when null, never as a JSON null.
        /// </summary>
        public string BuildId;
        public string RunId;
        public string StructureDigest;
        public int LoweringVersion;
        /// <summary>
        /// Reported verbatim; ResultingHistoryStatus does not compare against it.
        /// </summary>
        public string ExpectedHistoryStatus;

        // The SolidWorks installation that executed the build: full build
        // version string and the license type.
        public string SolidWorksRevision;
        public string SolidWorksLicenseType;

        // Identity of the add-in build (report-only).
        public string ExecutorVersion;
        public string DocumentName;
        public string SavedPath;
        /// <summary>
        /// Emitted as given; nothing here computes or checks the hash against SavedPath.
        /// </summary>
        public string SavedSha256;
        public long SavedBytes;
        /// <summary>
        /// Reopened, RebuildClean, a zero ReopenedFeatureErrorCount and a null ErrorKind must all
        /// hold for reopened_clean to be true; any one failing makes it false.
        /// </summary>
        public bool Reopened;
        public bool RebuildClean;
        /// <summary>
        /// Reported as its own count only; unlike ReopenedFeatureErrorCount it does not enter
        /// reopened_clean.
        /// </summary>
        public int WhatsWrongCount;
        public int ReopenedFeatureErrorCount;
        /// <summary>
        /// Null serializes as JSON null; RetainNativeWitnessOnVerifyFailure is the setter shown
        /// here.
        /// </summary>
        public string NativeWitnessPath;
        public double TotalMs;
        /// <summary>
        /// Any non-null value forces the resulting history status to "failed" and reopened_clean to
        /// false, whatever the steps say.
        /// </summary>
        public string ErrorKind;
        public string ErrorDetail;
        /// <summary>
        /// Reported only; the history status is computed from step outcomes, not from this flag.
        /// </summary>
        public bool AnyRuntimeBake;
        public bool AppendBase;
        public string AppendSourceFilename;
        /// <summary>
        /// Emitted under "assembly" only when non-null; otherwise the key is absent rather than
        /// null.
        /// </summary>
        public JsonValue.Object AssemblySection;
        /// <summary>
        /// Serialized in list order; for parts, their outcomes alone decide the history status.
        /// </summary>
        public List<StepRecord> Steps = new List<StepRecord>();
        /// <summary>
        /// Always emitted, as an empty array when nothing was recorded.
        /// </summary>
        public List<string> AddInsLoaded = new List<string>();

        // Assemblies only: one status per part, "native" or "flat". The
        // run-history status is derived from this list together with the
        // structure statuses below.
        public List<string> AssemblyPartStatuses = new List<string>();

        // One per source binding, in input order.
        public List<JsonValue.Object> SourceDocuments = new List<JsonValue.Object>();

        // Assemblies: one structure replay result per structure step in plan
        // order — "native", "flat", "hybrid" or "failed". Folds into the run
        // history alongside the part statuses.
        public List<string> AssemblyStructureStatuses = new List<string>();
        /// <summary>
        /// Only the value "evaluated" is written to JSON; "preserve" or any other value leaves the
        /// key out.
        /// </summary>
        public string ParameterMode = "preserve";
        public int DanglingEquationsPruned;
        /// <summary>
        /// Three-state: null is written as JSON null, distinct from false.
        /// </summary>
        public bool? UpdateBaselineStable;
        public string UpdateBaselineDetail;
        /// <summary>
        /// May hold the same old name more than once; ToJson keeps only the first pair's new name
        /// for each old name.
        /// </summary>
        public List<KeyValuePair<string, string>> VariableRenames = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// The key is omitted entirely when this list is empty.
        /// </summary>
        public List<CheckpointDiagnostic> FinalCheckpointDiagnostics = new List<CheckpointDiagnostic>();

        // On verify_failed the staged native witness is retained
        // (NativeWitnessPath set) when the staged file exists. No-op for any
        // other error kind.
        public void RetainNativeWitnessOnVerifyFailure(string stagedPath)
        {
            // Both conditions must hold; otherwise NativeWitnessPath keeps whatever value it
            // already had, which may be an earlier path.
            if (this.ErrorKind == "verify_failed" && System.IO.File.Exists(stagedPath))
            {
                this.NativeWitnessPath = stagedPath;
            }
        }

        // Step outcome bookkeeping: alternates count with baked (approximated
        // content is approximated content).
        public void CountStepOutcomes(out int nativeCount, out int bakedCount, out int degradedCount, out int failedCount)
        {
            // All four counts start at zero so an empty step list yields 0/0/0/0.
            nativeCount = 0;
            bakedCount = 0;
            failedCount = 0;
            degradedCount = 0;
            // An outcome outside the five kinds tested below falls into none of the totals.
            foreach (StepRecord step in this.Steps)
            {
                if (step.Outcome == StepOutcomeKind.Native)
                {
                    nativeCount += 1;
                }
                else if (step.Outcome == StepOutcomeKind.Baked ||
                    step.Outcome == StepOutcomeKind.Alternate)
                {
                    bakedCount += 1;
                }
                else if (step.Outcome == StepOutcomeKind.Failed)
                {
                    failedCount += 1;
                }
                else if (step.Outcome == StepOutcomeKind.Degraded)
                {
                    degradedCount += 1;
                }
            }
        }

        // The run-history status this build will record, derived per case —
        // a part: the step outcomes; an assembly (statuses present): fully
        // native iff no status is flat or hybrid; a failed status poisons
        // the whole case.
        public string ResultingHistoryStatus(out int nativeCount, out int bakedCount, out int failedCount)
        {
            // Degraded steps matter only to the part branch below; callers receive just the
            // native, baked and failed counts.
            int degradedCount;
            // Counts are taken before any early return, so the out parameters are filled even when
            // the result is "failed".
            this.CountStepOutcomes(
                out nativeCount,
                out bakedCount,
                out degradedCount,
                out failedCount);
            // An error kind overrides every other signal, including an all-native step list.
            if (this.ErrorKind != null)
            {
                return "failed";
            }

            // Either list being non-empty marks an assembly; step outcomes then no longer affect
            // the status, though their counts are still returned.
            if (this.AssemblyPartStatuses.Count > 0 ||
                this.AssemblyStructureStatuses.Count > 0)
            {
                bool anyFlat = false;
                bool anyHybrid = false;
                bool anyNative = false;
                // Part statuses are scanned before structure statuses, and the first "failed" in
                // either list returns at once.
                List<string>[] statusSets = new List<string>[] {
                    this.AssemblyPartStatuses, this.AssemblyStructureStatuses
                };
                foreach (List<string> statuses in statusSets)
                {
                    foreach (string status in statuses)
                    {
                        if (status == "failed")
                        {
                            return "failed";
                        }
                        if (status == "flat")
                        {
                            anyFlat = true;
                        }
                        else if (status == "hybrid")
                        {
                            anyHybrid = true;
                        }
                        else
                        {
                            // Any string other than "failed", "flat" or "hybrid" is treated as
                            // native, including empty or unexpected values.
                            anyNative = true;
                        }
                    }
                }

                // Worked cases: ["native","flat"] gives hybrid, ["flat","flat"] gives flat,
                // ["native","native"] gives full, and any "hybrid" gives hybrid.
                if (anyHybrid || (anyFlat && anyNative))
                {
                    return "hybrid";
                }
                if (anyFlat)
                {
                    return "flat";
                }
                return "full";
            }

            // Part path. With no baked or alternate steps, a failed step outranks native ones: 3
            // native and 1 failed yields "failed".
            if (bakedCount == 0)
            {
                if (failedCount > 0)
                {
                    return "failed";
                }
                // A part with a degraded construct cannot record full native
                // credit.
                if (degradedCount > 0)
                {
                    // For example 3 native and 1 degraded gives "hybrid"; 0 native and 2 degraded
                    // gives "flat".
                    return nativeCount > 0 ? "hybrid" : "flat";
                }
                return "full";
            }
            // Once something is baked, failed and degraded counts no longer matter: 0 native, 2
            // baked, 1 failed gives "flat".
            if (nativeCount == 0)
            {
                return "flat";
            }
            // Both native and baked steps present: 4 native and 1 alternate gives "hybrid".
            return "hybrid";
        }

        /// <summary>
        /// Builds the full report. Optional sections are either omitted when empty
        /// (source_documents, final_checkpoint_diagnostics, assembly, parameter_mode) or written as
        /// JSON null (native_witness_path, error fields, update baseline fields).
        /// </summary>
        public JsonValue.Object ToJson()
        {
            JsonValue.Object root = new JsonValue.Object();
            root.Add("schema", new JsonValue.String(this.Schema));
            root.Add("plan_id", new JsonValue.String(this.PlanId ?? ""));
            root.Add("build_id", new JsonValue.String(this.BuildId ?? ""));
            root.Add("run_id", new JsonValue.String(this.RunId ?? ""));
            root.Add("structure_digest", new JsonValue.String(this.StructureDigest ?? ""));
            root.Add("lowering_version", new JsonValue.Number(this.LoweringVersion, true, false));
            root.Add("expected_history_status", new JsonValue.String(this.ExpectedHistoryStatus ?? ""));
            int nativeCount;
            int bakedCount;
            int failedCount;
            // Recomputed on every call, so the status always reflects the current fields and step
            // list.
            string resultingStatus = this.ResultingHistoryStatus(
                out nativeCount,
                out bakedCount,
                out failedCount);
            root.Add("resulting_history_status", new JsonValue.String(resultingStatus));
            root.Add("solidworks_revision", new JsonValue.String(this.SolidWorksRevision ?? ""));
            root.Add("solidworks_license_type", new JsonValue.String(this.SolidWorksLicenseType ?? ""));
            root.Add("executor_version", new JsonValue.String(this.ExecutorVersion ?? ""));
            root.Add("document_name", new JsonValue.String(this.DocumentName ?? ""));
            // Key omitted when there are no source bindings; the objects are added as-is in input
            // order.
            if (this.SourceDocuments.Count > 0)
            {
                JsonValue.Array docs0 = new JsonValue.Array();
                foreach (JsonValue.Object doc0 in this.SourceDocuments)
                {
                    docs0.Add(doc0);
                }
                root.Add("source_documents", docs0);
            }
            root.Add("saved_path", new JsonValue.String(this.SavedPath ?? ""));
            root.Add("saved_sha256", new JsonValue.String(this.SavedSha256 ?? ""));
            root.Add("saved_bytes", new JsonValue.Number(this.SavedBytes, true, false));
            // Conjunction of reopen success, clean rebuild, zero feature errors and no error kind.
            root.Add("reopened_clean", new JsonValue.Bool(this.Reopened && this.RebuildClean
                && this.ReopenedFeatureErrorCount == 0 && this.ErrorKind == null));
            root.Add("whats_wrong_count", new JsonValue.Number(this.WhatsWrongCount, true, false));
            root.Add("reopened_feature_error_count",
                new JsonValue.Number(this.ReopenedFeatureErrorCount, true, false));
            root.Add("native_witness_path", this.NativeWitnessPath != null
                ? (JsonValue)new JsonValue.String(this.NativeWitnessPath)
                : new JsonValue.Null());
            root.Add("any_runtime_bake", new JsonValue.Bool(this.AnyRuntimeBake));
            root.Add("append_base", new JsonValue.Bool(this.AppendBase));
            root.Add("append_source_filename", new JsonValue.String(this.AppendSourceFilename ?? ""));
            root.Add("dangling_equations_pruned",
                new JsonValue.Number(this.DanglingEquationsPruned, true, false));
            // Written only for evaluated mode, so a default-mode report carries no parameter_mode
            // key.
            if (this.ParameterMode == "evaluated")
            {
                root.Add("parameter_mode", new JsonValue.String(this.ParameterMode));
            }
            root.Add("update_baseline_stable", this.UpdateBaselineStable.HasValue
                ? (JsonValue)new JsonValue.Bool(this.UpdateBaselineStable.Value)
                : new JsonValue.Null());
            root.Add("update_baseline_detail", this.UpdateBaselineDetail != null
                ? (JsonValue)new JsonValue.String(this.UpdateBaselineDetail)
                : new JsonValue.Null());
            // Doubles pass through Json.R6 before serialization, as do all measured values below.
            root.Add("total_ms", new JsonValue.Number(Json.R6(this.TotalMs), false, false));

            JsonValue.Object assemblySection = this.AssemblySection;
            if (assemblySection != null)
            {
                root.Add("assembly", assemblySection);
            }

            root.Add("error_kind", this.ErrorKind != null
                ? (JsonValue)new JsonValue.String(this.ErrorKind)
                : new JsonValue.Null());
            root.Add("error_detail", this.ErrorDetail != null
                ? (JsonValue)new JsonValue.String(this.ErrorDetail)
                : new JsonValue.Null());
            if (this.FinalCheckpointDiagnostics.Count > 0)
            {
                JsonValue.Array diagnostics = new JsonValue.Array();
                foreach (CheckpointDiagnostic diagnostic in this.FinalCheckpointDiagnostics)
                {
                    diagnostics.Add(diagnostic.ToJson());
                }
                root.Add("final_checkpoint_diagnostics", diagnostics);
            }

            // Always present, even as an empty array.
            JsonValue.Array addinList = new JsonValue.Array();
            foreach (string path in this.AddInsLoaded)
            {
                addinList.Add(new JsonValue.String(path));
            }
            root.Add("addins_loaded", addinList);

            // Emits renames as an object keyed by old name, in ordinal key order and independent
            // of input order. Example: pairs (b→x), (a→y), (b→z) produce {"a":"y","b":"x"}.
            JsonValue.Object renames = new JsonValue.Object();
            List<string> renameOldNames = new List<string>();
            foreach (KeyValuePair<string, string> pair in this.VariableRenames)
            {
                // Collects each distinct old name once so duplicates do not produce repeated keys.
                if (!renameOldNames.Contains(pair.Key))
                {
                    renameOldNames.Add(pair.Key);
                }
            }
            // Ordinal byte order, not culture collation.
            renameOldNames.Sort(System.StringComparer.Ordinal);
            foreach (string oldName in renameOldNames)
            {
                // Linear rescan for each old name; the break below makes the first pair in input
                // order the one that is written.
                foreach (KeyValuePair<string, string> pair in this.VariableRenames)
                {
                    if (pair.Key == oldName)
                    {
                        renames.Add(oldName, new JsonValue.String(pair.Value));
                        break;
                    }
                }
            }
            root.Add("variable_renames", renames);

            // One entry per step in recorded order, with fixed keys first and optional blocks
            // added only when they have content.
            JsonValue.Array steps = new JsonValue.Array();
            foreach (StepRecord step in this.Steps)
            {
                JsonValue.Object entry = new JsonValue.Object();
                entry.Add("index", new JsonValue.Number(step.Index, true, false));
                entry.Add("node_id", new JsonValue.String(step.NodeId ?? ""));
                entry.Add("op", new JsonValue.String(step.Op ?? ""));
                entry.Add("name", new JsonValue.String(step.Name ?? ""));
                entry.Add("outcome", new JsonValue.String(OutcomeText(step.Outcome)));
                // A null reason leaves the key out rather than writing null.
                if (step.Reason != null)
                {
                    entry.Add("reason", new JsonValue.String(step.Reason));
                }
                entry.Add("duration_ms", new JsonValue.Number(Json.R6(step.DurationMs), false, false));
                // Measured is nullable; steps without a measurement carry no "measured" block.
                if (step.Measured != null)
                {
                    MeasuredState result = step.Measured.Value;
                    JsonValue.Object measured = new JsonValue.Object();
                    measured.Add("volume_mm3", new JsonValue.Number(Json.R6(result.VolumeMm3), false, false));
                    measured.Add("bbox_min", Vec3Json(result.BboxMin));
                    measured.Add("bbox_max", Vec3Json(result.BboxMax));
                    measured.Add("centroid", Vec3Json(result.Centroid));
                    measured.Add("solid_count", new JsonValue.Number(result.SolidCount, true, false));
                    measured.Add("surface_body_count", new JsonValue.Number(result.SurfaceBodyCount, true, false));
                    measured.Add("surface_area_mm2", new JsonValue.Number(Json.R6(result.SurfaceAreaMm2), false, false));
                    entry.Add("measured", measured);
                }
                // Each mismatch row pairs the expected and measured values for one named field.
                if (step.Mismatches.Count > 0)
                {
                    JsonValue.Array mismatches = new JsonValue.Array();
                    foreach (CheckpointMismatch diff in step.Mismatches)
                    {
                        JsonValue.Object row = new JsonValue.Object();
                        row.Add("field", new JsonValue.String(diff.Field));
                        row.Add("expected", new JsonValue.Number(Json.R6(diff.Expected), false, false));
                        row.Add("measured", new JsonValue.Number(Json.R6(diff.Measured), false, false));
                        mismatches.Add(row);
                    }
                    entry.Add("checkpoint_mismatches", mismatches);
                }
                if (step.CheckpointDiagnostic != null)
                {
                    entry.Add("checkpoint_diagnostic", step.CheckpointDiagnostic.ToJson());
                }
                if (step.Probes.Count > 0)
                {
                    JsonValue.Array probes = new JsonValue.Array();
                    foreach (ProbeRecord probe in step.Probes)
                    {
                        JsonValue.Object row = new JsonValue.Object();
                        row.Add("kind", new JsonValue.String(probe.Kind));
                        row.Add("result", new JsonValue.String(probe.Result));
                        row.Add("worst_distance_mm", new JsonValue.Number(Json.R6(probe.WorstDistanceMm), false, false));
                        // Detail falls back to an empty string; kind and result have no such
                        // fallback.
                        row.Add("detail", new JsonValue.String(probe.Detail ?? ""));
                        probes.Add(row);
                    }
                    entry.Add("probes", probes);
                }
                if (step.Bindings.Count > 0)
                {
                    JsonValue.Array bindings = new JsonValue.Array();
                    foreach (BindingRecord binding in step.Bindings)
                    {
                        JsonValue.Object row = new JsonValue.Object();
                        // In this full shape, node id, role and status get no empty-string
                        // fallback, unlike target here and unlike the compact shape.
                        row.Add("node_id", new JsonValue.String(binding.NodeId));
                        row.Add("role", new JsonValue.String(binding.Role));
                        row.Add("status", new JsonValue.String(binding.Status));
                        row.Add("target", new JsonValue.String(binding.Target ?? ""));
                        // A missing equation is written as JSON null, not as an empty string.
                        row.Add("equation", binding.EquationText != null
                            ? (JsonValue)new JsonValue.String(binding.EquationText)
                            : new JsonValue.Null());
                        bindings.Add(row);
                    }
                    entry.Add("bindings", bindings);
                }
                // Relation notes and general notes are separate arrays, each omitted when empty.
                if (step.RelationNotes.Count > 0)
                {
                    JsonValue.Array notes = new JsonValue.Array();
                    foreach (string note in step.RelationNotes)
                    {
                        notes.Add(new JsonValue.String(note));
                    }
                    entry.Add("relation_notes", notes);
                }
                if (step.Notes.Count > 0)
                {
                    JsonValue.Array notes = new JsonValue.Array();
                    foreach (string note in step.Notes)
                    {
                        notes.Add(new JsonValue.String(note));
                    }
                    entry.Add("notes", notes);
                }
                steps.Add(entry);
            }
            root.Add("steps", steps);
            return root;
        }

        // One step record in the compact report shape: the pairing fields
        // (index, op, name), outcome and reason — plus, for hole steps only,
        // notes and the bound driver status.
        public static JsonValue.Object CompactStepJson(StepRecord s)
        {
            // Compared with the full entry this leaves out node_id, duration, measurements,
            // mismatches, probes and relation notes; the checkpoint diagnostic is kept for every
            // op, not only holes.
            JsonValue.Object o = new JsonValue.Object();
            o.Add("index", new JsonValue.Number(s.Index, true, false));
            o.Add("op", new JsonValue.String(s.Op ?? ""));
            o.Add("name", new JsonValue.String(s.Name ?? ""));
            o.Add("outcome", new JsonValue.String(OutcomeText(s.Outcome)));
            if (s.Reason != null)
            {
                o.Add("reason", new JsonValue.String(s.Reason));
            }
            if (s.CheckpointDiagnostic != null)
            {
                o.Add("checkpoint_diagnostic", s.CheckpointDiagnostic.ToJson());
            }
            // An exact ordinal match on "hole"; any other op gets only the common fields.
            if (s.Op == "hole")
            {
                if (s.Notes.Count > 0)
                {
                    JsonValue.Array notes = new JsonValue.Array();
                    foreach (string note in s.Notes)
                    {
                        // Null notes become empty strings so the array never holds a null element.
                        notes.Add(new JsonValue.String(note ?? ""));
                    }
                    o.Add("notes", notes);
                }
                if (s.Bindings.Count > 0)
                {
                    JsonValue.Array binds = new JsonValue.Array();
                    foreach (BindingRecord b in s.Bindings)
                    {
                        JsonValue.Object bo = new JsonValue.Object();
                        // Bindings here carry role, status and target only; node id and equation
                        // are dropped.
                        bo.Add("role", new JsonValue.String(b.Role ?? ""));
                        bo.Add("status", new JsonValue.String(b.Status ?? ""));
                        bo.Add("target", new JsonValue.String(b.Target ?? ""));
                        binds.Add(bo);
                    }
                    o.Add("bindings", binds);
                }
            }
            return o;
        }

        /// <summary>
        /// Maps each outcome to its report string; the default branch makes any unlisted kind read
        /// "skipped".
        /// </summary>
        public static string OutcomeText(StepOutcomeKind kind)
        {
            switch (kind)
            {
                case StepOutcomeKind.Native:
                    return "native";
                case StepOutcomeKind.Alternate:
                    return "alternate";
                case StepOutcomeKind.Baked:
                    return "baked";
                case StepOutcomeKind.Degraded:
                    return "degraded";
                case StepOutcomeKind.Failed:
                    return "failed";
                default:
                    return "skipped";
            }
        }

        /// <summary>
        /// Writes a vector as a three-element [X, Y, Z] array, each component passed through
        /// Json.R6.
        /// </summary>
        private static JsonValue Vec3Json(Vec3 v)
        {
            JsonValue.Array arr = new JsonValue.Array();
            arr.Add(new JsonValue.Number(Json.R6(v.X), false, false));
            arr.Add(new JsonValue.Number(Json.R6(v.Y), false, false));
            arr.Add(new JsonValue.Number(Json.R6(v.Z), false, false));
            return arr;
        }
    }
}
