/*
 * Collects the per-part, mate, component-pattern and placement results of an assembly export into
 * report objects that serialize to one JSON object, and supplies the SolidWorks plumbing those
 * exports run on. SwCohortDelegation checks, before a worker opens any document, that a published
 * launch intent binds it to a live runner and cohort, and throws SwExportFailure otherwise. SwCom
 * wraps COM calls in a retry loop that also beats the current SwWatchdog, and turns COM variants
 * into arrays. SwWatchdog polls on a timer. When beats stop for too long, or a blocking dialog
 * stays up, it records a WatchdogKill in the static Fired and kills the SLDWORKS process, and its
 * static helpers then rename failures after that kill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swcommands;
using SolidWorks.Interop.swconst;
using JO = ElveVel.Executor.Core.JsonValue.Object;
using JV = ElveVel.Executor.Core.JsonValue;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Mutable row for one part. TakeFrom copies a part's ExportReport into it, and AddTo appends
    /// the step-level keys to the JSON row that AssemblyReport.ToJson has already started with the
    /// name, kind, path and status keys.
    /// </summary>
    public sealed class AssemblyPartReport
    {
        /// <summary>
        /// ToJson writes Name, Kind and Outcome as an empty string when they are null, but writes
        /// SavedPath, ErrorKind and HistoryStatus as JSON null.
        /// </summary>
        public string Name, Kind, SavedPath, Outcome, ErrorKind, HistoryStatus;
        public bool AnyRuntimeBake;
        public int StepNativeCount, StepBakedCount, StepDegradedCount, StepFailedCount;
        public List<JO> StepRows = new List<JO>();
        public List<JO> FinalCheckpointDiagnostics = new List<JO>();
        /// <summary>
        /// AddTo writes this key only when the value is non-null; a null leaves the key out rather
        /// than writing JSON null.
        /// </summary>
        public string NativeWitnessPath;

        /// <summary>
        /// The lists are appended to and never cleared here, while the four counts are overwritten
        /// by each call. The report therefore keeps only JSON rows and numbers, not the
        /// ExportReport itself.
        /// </summary>
        public void TakeFrom(ExportReport partReport)
        {
            AnyRuntimeBake = partReport.AnyRuntimeBake;
            // The counts are written straight into this report's fields through the out
            // parameters.
            partReport.CountStepOutcomes(
                out StepNativeCount, out StepBakedCount, out StepDegradedCount, out StepFailedCount);
            // Steps are compacted and diagnostics converted to JSON at copy time, so later changes
            // to the source report do not reach these rows.
            foreach (var s in partReport.Steps) StepRows.Add(ExportReport.CompactStepJson(s));
            foreach (var diagnostic in partReport.FinalCheckpointDiagnostics)
                FinalCheckpointDiagnostics.Add(diagnostic.ToJson());
        }

        /// <summary>
        /// Keys are added in a fixed order: any_runtime_bake, the optional witness path, a
        /// step_outcomes object with four integer counts, a steps array that is present even when
        /// empty, and diagnostics last.
        /// </summary>
        public void AddTo(JO row)
        {
            row.Add("any_runtime_bake", new JV.Bool(AnyRuntimeBake));
            if (NativeWitnessPath != null)
                row.Add("native_witness_path", new JV.String(NativeWitnessPath));
            var outcomes = new JO();
            outcomes.Add("native", new JV.Number(StepNativeCount, true, false));
            outcomes.Add("baked", new JV.Number(StepBakedCount, true, false));
            outcomes.Add("degraded", new JV.Number(StepDegradedCount, true, false));
            outcomes.Add("failed", new JV.Number(StepFailedCount, true, false));
            row.Add("step_outcomes", outcomes);
            var steps = new JV.Array();
            foreach (var s in StepRows) steps.Add(s);
            row.Add("steps", steps);
            // The diagnostics key is written only when at least one diagnostic exists, so a reader
            // must treat its absence as an empty list.
            if (FinalCheckpointDiagnostics.Count > 0)
            {
                var diagnostics = new JV.Array();
                foreach (var diagnostic in FinalCheckpointDiagnostics) diagnostics.Add(diagnostic);
                row.Add("final_checkpoint_diagnostics", diagnostics);
            }
        }
    }

    /// <summary>
    /// One mate result. ToJson always writes FeatureTypes and Lost as arrays, even when they are
    /// empty, but writes Notes only when it has entries.
    /// </summary>
    public sealed class AssemblyMateReport
    {
        public string Document, Name, Kind, Outcome, Reason;
        public int Group, DofLeft;
        public List<string> FeatureTypes = new List<string>();
        public List<string> Lost = new List<string>();
        public List<string> Notes = new List<string>();
    }

    /// <summary>
    /// One component-pattern result. ToJson leaves out the reason key entirely when Reason is null,
    /// while a null Document is written as JSON null. NodeId and FeatureName are not serialized by
    /// ToJson.
    /// </summary>
    public sealed class AssemblyComponentPatternReport
    {
        public string Document, Name, NodeId, Kind, Reason, FeatureName;
        public bool Native;
        public int InstanceCount, InstancesVerified;
    }

    /// <summary>
    /// One component placement check. ToJson passes both error values through Json.R6 and writes Ok
    /// and Suppressed as booleans.
    /// </summary>
    public sealed class AssemblyPlacementReport
    {
        public string Document, Occurrence, ComponentName;
        public bool Ok, Suppressed;
        public double TranslationErrorMm, RotationErrorDeg;
    }

    /// <summary>
    /// The whole assembly result: four lists of rows plus facts about the saved file and the reopen
    /// check, serialized together by ToJson.
    /// </summary>
    public sealed class AssemblyReport
    {
        public List<AssemblyPartReport> Parts = new List<AssemblyPartReport>();
        public List<AssemblyMateReport> Mates = new List<AssemblyMateReport>();
        public List<AssemblyComponentPatternReport> ComponentPatterns =
            new List<AssemblyComponentPatternReport>();
        public List<AssemblyPlacementReport> Placements = new List<AssemblyPlacementReport>();
        public string SavedPath, ReopenNote, SavedSha256;
        public long SavedBytes;
        public bool ReopenedClean;
        public int ReopenedComponentCount, ReopenedNativeMateFeatureCount;

        /// <summary>
        /// Builds the four arrays in list order and then adds the top-level keys. Throughout, a
        /// null optional string becomes JSON null, a null name-like string becomes "", and a few
        /// keys are omitted when they are empty or null, as noted on each type.
        /// </summary>
        public JO ToJson()
        {
            var parts = new JV.Array();
            foreach (var p in Parts)
            {
                var o = new JO();
                o.Add("name", new JV.String(p.Name ?? ""));
                o.Add("kind", new JV.String(p.Kind ?? ""));
                o.Add("saved_path",
                    p.SavedPath == null ? (JV)new JV.Null() : new JV.String(p.SavedPath));
                o.Add("outcome", new JV.String(p.Outcome ?? ""));
                o.Add("error_kind",
                    p.ErrorKind == null ? (JV)new JV.Null() : new JV.String(p.ErrorKind));
                o.Add("history_status", p.HistoryStatus == null ? (JV)new JV.Null() :
                    new JV.String(p.HistoryStatus));
                // AddTo runs after the base keys, so the step data follows them in each part row.
                p.AddTo(o);
                parts.Add(o);
            }
            var mates = new JV.Array();
            foreach (var m in Mates)
            {
                var o = new JO();
                o.Add("document", m.Document == null ? (JV)new JV.Null() : new JV.String(m.Document));
                o.Add("name", new JV.String(m.Name ?? ""));
                o.Add("kind", new JV.String(m.Kind ?? ""));
                o.Add("group", new JV.Number(m.Group, true, false));
                o.Add("outcome", new JV.String(m.Outcome ?? ""));
                o.Add("reason", m.Reason == null ? (JV)new JV.Null() : new JV.String(m.Reason));
                var types = new JV.Array();
                foreach (var t in m.FeatureTypes) types.Add(new JV.String(t));
                o.Add("feature_types", types);
                var lost = new JV.Array();
                foreach (var l in m.Lost) lost.Add(new JV.String(l));
                o.Add("lost", lost);
                o.Add("dof_left", new JV.Number(m.DofLeft, true, false));
                if (m.Notes.Count > 0)
                {
                    var notes = new JV.Array();
                    foreach (var n in m.Notes) notes.Add(new JV.String(n));
                    o.Add("notes", notes);
                }
                mates.Add(o);
            }
            var componentPatterns = new JV.Array();
            foreach (var p in ComponentPatterns)
            {
                var o = new JO();
                o.Add("document", p.Document == null ? (JV)new JV.Null() : new JV.String(p.Document));
                o.Add("name", new JV.String(p.Name ?? ""));
                o.Add("kind", new JV.String(p.Kind ?? ""));
                o.Add("native", new JV.Bool(p.Native));
                if (p.Reason != null) o.Add("reason", new JV.String(p.Reason));
                o.Add("instance_count", new JV.Number(p.InstanceCount, true, false));
                o.Add("instances_verified", new JV.Number(p.InstancesVerified, true, false));
                componentPatterns.Add(o);
            }
            var placements = new JV.Array();
            foreach (var p in Placements)
            {
                var o = new JO();
                o.Add("document", p.Document == null ? (JV)new JV.Null() : new JV.String(p.Document));
                o.Add("occurrence", new JV.String(p.Occurrence ?? ""));
                o.Add("component_name",
                    p.ComponentName == null ? (JV)new JV.Null() : new JV.String(p.ComponentName));
                o.Add("ok", new JV.Bool(p.Ok));
                o.Add("translation_error_mm", new JV.Number(Json.R6(p.TranslationErrorMm), false, false));
                o.Add("rotation_error_deg", new JV.Number(Json.R6(p.RotationErrorDeg), false, false));
                o.Add("suppressed", new JV.Bool(p.Suppressed));
                placements.Add(o);
            }
            var r = new JO();
            r.Add("parts", parts);
            r.Add("mates", mates);
            r.Add("component_patterns", componentPatterns);
            r.Add("placements", placements);
            r.Add("saved_path",
                SavedPath == null ? (JV)new JV.Null() : new JV.String(SavedPath));
            // SavedBytes is a long; it goes through the same integer Number form that the int
            // counts use.
            r.Add("saved_bytes", new JV.Number(SavedBytes, true, false));
            r.Add("saved_sha256",
                SavedSha256 == null ? (JV)new JV.Null() : new JV.String(SavedSha256));
            r.Add("reopened_clean", new JV.Bool(ReopenedClean));
            r.Add("reopened_component_count", new JV.Number(ReopenedComponentCount, true, false));
            r.Add("reopened_native_mate_feature_count",
                new JV.Number(ReopenedNativeMateFeatureCount, true, false));
            r.Add("reopen_note",
                ReopenNote == null ? (JV)new JV.Null() : new JV.String(ReopenNote));
            return r;
        }
    }

    // The delegation gate (--worker). A capture-parallel runner that never inherited the preferences lease spawns this
    // member as a grandchild and binds it to the runner's cohort through a term-sealed launch intent the runner publishes
    // BEFORE the member's first resume. This member ONLY verifies the intent against its exact identity, the runner's
    // exact identity, the job and the cohort; it never claims the cohort, never opens a baseline or reservation, never
    // writes an intent or a worker record, and never starts a cohort watchdog. It does not kill the process: if the
    // intent does not match, the work is refused before the document is opened and the runner still holds its lease.
    internal static class SwCohortDelegation
    {
        /// <summary>
        /// When the function returns false, the check below refuses just as it does when the
        /// process is outside any job.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool result);

        /// <summary>
        /// The checks run in a fixed order: required arguments, reading the launch intent, matching
        /// that intent to this process and the runner, the runner's liveness, the cohort intent
        /// beside the journal, and any-job membership. Every refusal throws SwExportFailure with
        /// kind cohort_delegation, and success only logs.
        /// </summary>
        internal static void Verify(string exePath, string cohortKey, CohortIdentity runner, string jobName,
            string launchIntentPath, Action<string> log)
        {
            // All three inputs are required. A missing runner identity, job name or intent path
            // refuses before any file is read.
            if (runner == null || string.IsNullOrEmpty(jobName) || string.IsNullOrEmpty(launchIntentPath))
                throw new SwExportFailure("cohort_delegation",
                    "capture-parallel requires the runner's exact identity, job name and launch intent path "
                    + "(--runner-pid, --runner-creation, --job-name, --launch-intent); the runner holds the preferences "
                    + "lease and attests this worker before its first resume");
            // ReadLaunchIntent throws its own cohort_delegation failures for a missing file or one
            // that cannot be parsed, so intent is never null on return unless the parser itself
            // returns null.
            var intent = ReadLaunchIntent(launchIntentPath);
            // The intent and the cohort record are both compared against this digest, not against
            // the raw cohort key.
            string keyDigest = JournalCohort.CohortKeyDigest(cohortKey);
            // The pid is paired with the process creation time, so a later process that reuses
            // this pid would carry a different identity and fail the match.
            var self = new CohortIdentity { Pid = System.Diagnostics.Process.GetCurrentProcess().Id,
                CreationFiletime = ProcessIdentity.CurrentCreationFiletime() };
            // The role passed is "worker", so an intent written for another role does not match
            // even when the pids agree.
            if (!JournalCohort.LaunchIntentMatches(intent, keyDigest, runner, self, "worker"))
                throw new SwExportFailure("cohort_delegation",
                    "the launch intent at " + launchIntentPath + " does not bind this exact process to the runner's "
                    + "cohort (missing, torn or mismatched); the trusted pre-resume attestation is the expected-job "
                    + "proof and it does not hold");
            // Only SameProcess passes. A runner that has exited, or a different process now
            // holding the runner's pid, refuses the work.
            if (ProcessIdentity.Probe(runner.Pid, runner.CreationFiletime) != CohortLiveness.SameProcess)
                throw new SwExportFailure("cohort_delegation",
                    "the coordinating runner (" + runner.Describe() + ") is not proven running; its preferences lease "
                    + "is not held, so the controlled window is over");
            // The cohort intent is published before any member spawns, so a match here also proves the runner up.
            var intentRecord = SwJournalCohort.ReadIntent(SwJournalCohort.IntentPath(SwJournalScope.YearOf(exePath)));
            // A missing cohort record (null) does not refuse; only a record that exists and names
            // a different runner, job or key does.
            if (intentRecord != null && !JournalCohort.IntentMatches(intentRecord, keyDigest, runner, jobName))
                throw new SwExportFailure("cohort_delegation",
                    "the cohort intent beside the journal baseline names a different runner, job or cohort key; "
                    + "this member refuses to join it");
            // Sanity only: PROC_THREAD_ATTRIBUTE_JOB_LIST may break a nested job association, so this reports whether
            // the member is inside ANY job (parent-probe behaviour). The expected-job proof is the runner's pre-resume
            // attestation combined with the inherited list handle, which no out-of-band process can forge.
            if (!IsProcessInJob(System.Diagnostics.Process.GetCurrentProcess().Handle, IntPtr.Zero, out var inAnyJob) || !inAnyJob)
                throw new SwExportFailure("cohort_delegation",
                    "this member process is not in any job; the runner's pre-resume attestation cannot hold");
            // Reached only when every check above holds; the work then goes ahead.
            log("cohort delegation verified: launch intent binds this exact process to runner " + runner.Describe() +
                " (any-job sanity holds; the expected-job proof is the runner's pre-resume attestation)");
        }

        /// <summary>
        /// A missing file, a parse error and any other read error each become a cohort_delegation
        /// failure. JournalCohortError is caught first so its message says the intent is
        /// unreadable. The inner exception is not attached; only its message is kept.
        /// </summary>
        internal static WorkerLaunchIntent ReadLaunchIntent(string path)
        {
            if (!File.Exists(path))
                throw new SwExportFailure("cohort_delegation",
                    "the launch intent at " + path + " does not exist; the runner publishes it before the first resume "
                    + "and a member refuses to run without it");
            try { return JournalCohort.ParseLaunchIntent(File.ReadAllText(path)); }
            catch (JournalCohortError error)
            { throw new SwExportFailure("cohort_delegation",
                "the launch intent at " + path + " is unreadable (" + error.Message + "); refusing"); }
            catch (Exception error)
            { throw new SwExportFailure("cohort_delegation",
                "the launch intent at " + path + " could not be read: " + error.Message); }
        }
    }

    /// <summary>
    /// The ErrorKind string is the failure's identity. SwWatchdog.Classify and FailureAfterKill
    /// compare and report on it, separately from the message.
    /// </summary>
    public sealed class SwExportFailure : Exception
    {
        public string ErrorKind;
        public SwExportFailure(string errorKind, string message) : base(message) { this.ErrorKind = errorKind; }
        public SwExportFailure(string errorKind, string message, Exception inner)
            : base(message, inner) { this.ErrorKind = errorKind; }
    }

    public static class SwCom
    {
        // The fixture probes' short forms: a retried call whose busy retries go to stderr, a string
        // read, a variant as text, and a late-bound Parameter lookup.
        public static T Call<T>(Func<T> f, string what) => Call(f, what, Console.Error.WriteLine);
        public static void Call(Action f, string what) => Call(f, what, Console.Error.WriteLine);
        public static string Str(string what, Func<string> f) => Call(f, what, Console.Error.WriteLine);
        /// <summary>
        /// Null stays null and strings pass through unchanged. Any other value is formatted with
        /// the invariant culture, so the text of a number does not depend on the machine's locale.
        /// </summary>
        public static string String(object variant) =>
            variant == null ? null : variant as string ?? Convert.ToString(variant, System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Calls a method named Parameter through reflection late binding, so it works on any owner
        /// that exposes one without needing a typed interface. A null owner throws before the call
        /// is made.
        /// </summary>
        public static object Param(object owner, string name) =>
            owner.GetType().InvokeMember("Parameter", System.Reflection.BindingFlags.InvokeMethod, null, owner, new object[] { name });

        // SolidWorks rejects calls (RPC_E_CALL_REJECTED / RPC_E_SERVERCALL_RETRYLATER) while a modal
        // or focus window stalls it; those are transient, so retry with backoff.
        public static T Call<T>(Func<T> f, string what, Action<string> log, int tries = 6)
        {
            // Attempt i starts at 0. For i < tries - 1, only the two HRESULTs named above are
            // retried. With the default of 6 tries, failures on attempts 0 through 4 sleep 250,
            // 500, 750, 1000 and 1250 ms, 3750 ms in all, and a sixth failure propagates. Any
            // other exception propagates at once.
            for (int i = 0; ; i++)
            {
                // The beat comes before every attempt. It records what as the last call, so a hung
                // kill names the call in flight, and each retry counts as progress. A call that
                // then blocks leaves the heartbeat at the moment it started.
                SwWatchdog.BeatCurrent(what);
                try { return f(); }
                catch (System.Runtime.InteropServices.COMException ex)
                    when (i < tries - 1 && (ex.HResult == -2147418111 || ex.HResult == -2147417846))
                {
                    int ms = 250 * (i + 1);
                    log(what + ": busy (" + ex.HResult.ToString("X") + "), retry " + (i + 1) +
                        " in " + ms + " ms");
                    Thread.Sleep(ms);
                }
            }
        }

        public static void Call(Action f, string what, Action<string> log, int tries = 6)
        {
            // The action is wrapped as a function returning null, so both overloads share one
            // retry loop.
            Call<object>(() => { f(); return null; }, what, log, tries);
        }

        /// <summary>
        /// Null gives an empty array, and a double[] is returned as the same instance. An object[]
        /// or any other one-dimensional Array is converted element by element, and a scalar becomes
        /// a one-element array. An element that cannot be converted throws.
        /// </summary>
        public static double[] Dbls(object variant)
        {
            if (variant == null) return new double[0];
            if (variant is double[] d) return d;
            if (variant is object[] o)
            {
                var r = new double[o.Length];
                for (int i = 0; i < o.Length; i++) r[i] = Convert.ToDouble(o[i]);
                return r;
            }
            if (variant is Array a)
            {
                var r = new double[a.Length];
                for (int i = 0; i < a.Length; i++) r[i] = Convert.ToDouble(a.GetValue(i));
                return r;
            }
            return new[] { Convert.ToDouble(variant) };
        }

        /// <summary>
        /// Follows the same rules as Dbls, without conversion: null gives an empty array, an
        /// object[] is returned as is, other arrays are copied, and a scalar is wrapped.
        /// </summary>
        public static object[] Objs(object variant)
        {
            if (variant == null) return new object[0];
            if (variant is object[] o) return o;
            if (variant is Array a)
            {
                var r = new object[a.Length];
                for (int i = 0; i < a.Length; i++) r[i] = a.GetValue(i);
                return r;
            }
            return new[] { variant };
        }
    }

    /// <summary>
    /// Only one watchdog is current at a time. The constructor installs itself as _current, and
    /// Dispose removes it only if it is still current.
    /// </summary>
    public sealed class SwWatchdog : IDisposable
    {
        /// <summary>
        /// The timer first fires 2 s after construction and then every 2 s. PreKillRestoreMs bounds
        /// how long a check waits for the pre-kill restore.
        /// </summary>
        const int CheckMs = 2000;
        const int PreKillRestoreMs = 10000;
        /// <summary>
        /// Both fields are static and are written from the executor's thread, while the timer
        /// thread reads them without a lock.
        /// </summary>
        static SwWatchdog _current;
        static string _lastCall;
        /// <summary>
        /// The call name is recorded even when no watchdog is current. A null name keeps the
        /// previous one.
        /// </summary>
        public static void BeatCurrent(string what = null)
        {
            if (what != null) _lastCall = what;
            if (_current != null) _current.Beat();
        }

        // The kill the watchdog performed, once it has performed one. It is recorded here independently
        // of whichever failure the unwinding executor happens to surface.
        public static WatchdogKill Fired { get; private set; }
        /// <summary>
        /// The constructor also resets Fired, so a new watchdog starts with no recorded kill.
        /// </summary>
        internal static void ClearFired() { Fired = null; }

        // A kill with no failure of the caller's own to account for (a success path that must not stand).
        public static SwExportFailure FailureAfterKill() { return FailureAfterKill(null); }

        // Once a kill has landed, the failure is named for the watchdog: a failure that already carries
        // the kill's kind passes through unchanged, any other is wrapped with the kill's report detail
        // and keeps its own account inside that detail. Without a kill, no claim is made.
        public static SwExportFailure FailureAfterKill(Exception cause)
        {
            // For a kill of kind K: an SwExportFailure of kind K is returned as is; one of kind Y
            // with message M becomes a kind-K failure whose detail comes from ReportDetail("Y:
            // M"); a plain exception contributes only its Message; a null cause passes null.
            var kill = Fired;
            if (kill == null) return null;               // nothing of ours happened; no claim is made
            if (cause is SwExportFailure own && own.ErrorKind == kill.ErrorKind) return own;
            string causeDetail = cause is SwExportFailure named ? named.ErrorKind + ": " + named.Message
                : cause == null ? null : cause.Message;
            return new SwExportFailure(kill.ErrorKind, kill.ReportDetail(causeDetail));
        }

        // One classification for every desktop entry's crash site: a failure attributed to a watchdog
        // kill first, then an SwExportFailure's own identity, and otherwise the unexpected-failure kind
        // with the full ToString so a real defect is not renamed as the kill.
        public static void Classify(Exception failure, out string errorKind, out string errorDetail)
        {
            var attributed = FailureAfterKill(failure);
            if (attributed != null) { errorKind = attributed.ErrorKind; errorDetail = attributed.Message; return; }
            if (failure is SwExportFailure swFailure)
                { errorKind = swFailure.ErrorKind; errorDetail = swFailure.Message; return; }
            // The unexpected kind keeps ToString, so the stack trace stays in the detail.
            errorKind = UnexpectedFailure.ErrorKind(null); errorDetail = failure.ToString();
        }

        // A failure this run already recorded for the document is renamed for the kill once the kill has
        // fired; what was recorded before stays in the detail.
        public static void AttributeRecordedFailure(ref string errorKind, ref string errorDetail)
        {
            var kill = Fired;
            // A null errorKind, or one already equal to the kill's kind, is left unchanged even
            // after a kill.
            if (kill != null && errorKind != null && errorKind != kill.ErrorKind)
            {
                errorDetail = kill.ReportDetail(errorKind + ": " + errorDetail);
                errorKind = kill.ErrorKind;
            }
        }

        /// <summary>
        /// _firstSeen is kept across checks and handed to SwDialogs.Visible on each one. _previous
        /// holds the last sighting that was logged but not yet acted on. _progressVersion counts
        /// beats so Fire can tell whether one arrived after a check took its snapshot. _checking is
        /// the re-entry flag used by Check.
        /// </summary>
        readonly int _pid;
        readonly int _staleSeconds;
        readonly Action<string> _log;
        readonly Action _beforeDialogKill;
        readonly Action _afterDialogRecovery;
        readonly System.Threading.Timer _timer;
        readonly object _stateLock = new object();
        readonly Dictionary<long, DateTime> _firstSeen = new Dictionary<long, DateTime>();
        DialogSighting _previous;
        DateTime _heartbeat = DateTime.UtcNow;
        long _progressVersion;
        DateTime _firedAt;
        int _checking;
        bool _done;
        bool _fired;

        /// <summary>
        /// The timer starts at once, and installing this instance as current and clearing Fired
        /// mean that a second watchdog replaces the first for every BeatCurrent call.
        /// </summary>
        public SwWatchdog(int pid, int staleSeconds, Action<string> log = null,
            Action beforeDialogKill = null, Action afterDialogRecovery = null)
        {
            _pid = pid;
            _staleSeconds = staleSeconds;
            _log = log ?? (_ => { });
            _beforeDialogKill = beforeDialogKill;
            _afterDialogRecovery = afterDialogRecovery;
            _current = this;
            Fired = null;
            _timer = new System.Threading.Timer(_ => Check(), null, CheckMs, CheckMs);
        }

        void Check()
        {
            // A check can take longer than the 2 s period, for example while it waits up to 10 s
            // for the restore, so overlapping ticks return at once. Exceptions are logged rather
            // than rethrown, because an unhandled exception in a timer callback would end the
            // process.
            if (Interlocked.Exchange(ref _checking, 1) == 1) return;
            try { CheckOnce(); }
            catch (Exception exception) { Log("watchdog check failed: " + exception.Message); }
            finally { Interlocked.Exchange(ref _checking, 0); }
        }

        void CheckOnce()
        {
            DateTime heartbeat;
            long progressVersion;
            // Both values are read together under the lock, so the kill decision and Fire's
            // version check use the same snapshot.
            lock (_stateLock)
            {
                if (_done) return;
                heartbeat = _heartbeat;
                progressVersion = _progressVersion;
            }
            if (_fired)
            {
                // The executor was already signalled but the process is still alive after 60 s
                // (SLDWORKS wedged in-proc and ignored Kill, or undiscovered finalizers blocked
                // exit). Force the exit ourselves, with a distinct code, rather than waiting for an
                // external timeout that reports a generic "witness hung".
                if ((DateTime.UtcNow - _firedAt).TotalSeconds > 60)
                {
                    Console.Error.WriteLine("WATCHDOG: the executor did not unwind within 60 s of the kill; exiting");
                    Environment.Exit(3);
                }
                return;
            }
            var now = DateTime.UtcNow;
            double staleSeconds = (now - heartbeat).TotalSeconds;
            // A hung kill comes before any dialog handling. For example, with a 300 s limit and a
            // last beat 301 s ago, the check fires Hung and returns.
            if (staleSeconds > _staleSeconds)
            {
                Fire(WatchdogKill.Hung(_staleSeconds, _lastCall), progressVersion);
                return;
            }

            // Windows are enumerated on every tick. A candidate is chosen only after at least 20 s
            // without a beat, and among the sightings that CanBlock allows, the most recently
            // first-seen one wins.
            var visible = SwDialogs.Visible(_pid, _firstSeen, now);
            DialogSighting candidate = null;
            if (staleSeconds >= 20)
                foreach (var sighting in visible)
                    if (BlockingDialogPolicy.CanBlock(sighting, heartbeat))
                        if (candidate == null || sighting.FirstSeenUtc > candidate.FirstSeenUtc)
                            candidate = sighting;
            if (candidate == null)
            {
                _previous = null; // a cleared window requires a fresh observation if it returns
                return;
            }
            // The window text is read only for the chosen candidate, for both the log line and the
            // kill decision.
            SwDialogs.ReadText(candidate);
            // ShouldKill weighs the stale time against the previous sighting. A window that has
            // not yet earned a kill is logged only when its handle is new, so a dialog that stays
            // up is logged once.
            if (!BlockingDialogPolicy.ShouldKill(staleSeconds, now, _previous, candidate))
            {
                if (_previous == null || _previous.Handle != candidate.Handle)
                    Log("watchdog: " + candidate.ClassName + " window 0x" + candidate.Handle.ToString("X") +
                        " \"" + BlockingDialogPolicy.Quote(candidate.Title, candidate.Text) +
                        "\" is showing while \"" + (_lastCall ?? "none") + "\" has made no progress for " +
                        staleSeconds.ToString("0") + " s");
                _previous = candidate;
                return;
            }
            var kill = WatchdogKill.Dialog(candidate, staleSeconds, _lastCall, _pid);
            RestoreAndFireDialog(kill, progressVersion);
        }

        /// <summary>
        /// The restore runs before Fire. If Fire refuses because a beat arrived during the restore,
        /// or the watchdog has already fired, and it is not disposed, the recovery callback runs on
        /// its own background thread so the check does not wait for it.
        /// </summary>
        void RestoreAndFireDialog(WatchdogKill kill, long progressVersion)
        {
            RestoreBeforeKill();
            if (Fire(kill, progressVersion)) return;
            lock (_stateLock) { if (_done) return; }
            if (_afterDialogRecovery != null)
                new Thread(() =>
                {
                    try { _afterDialogRecovery(); }
                    catch (Exception exception) { Log("resumed-session preference apply failed: " + exception.Message); }
                }) { IsBackground = true }.Start();
        }

        // Bounded: a restore that never finishes cannot pin the watchdog thread or postpone the kill forever.
        void RestoreBeforeKill()
        {
            // Being a background thread, the restore cannot keep the process alive. If it overruns
            // the 10 s join, it keeps running alongside the kill.
            if (_beforeDialogKill == null) return;
            var restore = new Thread(() =>
            {
                try { _beforeDialogKill(); }
                catch (Exception exception) { Log("pre-kill preference restore failed: " + exception.Message); }
            }) { IsBackground = true };
            restore.Start();
            if (!restore.Join(PreKillRestoreMs))
                Log("pre-kill preference restore did not finish in " + (PreKillRestoreMs / 1000) +
                    " s; the snapshot keeps the rest");
        }

        /// <summary>
        /// Returns false when the watchdog is disposed, has already fired, or has seen a beat since
        /// the snapshot, so a stall that has just ended is never killed. Because the lock is held
        /// through the kill, a Beat that arrives meanwhile waits.
        /// </summary>
        bool Fire(WatchdogKill kill, long progressVersion)
        {
            lock (_stateLock)
            {
                if (_done || _fired || _progressVersion != progressVersion) return false;
                _firedAt = DateTime.UtcNow;
                _fired = true;
                Fired = kill; // race-free: the executor unwinds only after Kill() below
                string message = "WATCHDOG: " + kill.ErrorKind + ": " + kill.Detail +
                    (kill.Diagnostic == null ? "" : " (" + kill.Diagnostic + ")") +
                    "; killing SLDWORKS pid " + _pid;
                Console.Error.WriteLine(message);
                Log(message);
                // Fired is set before this kill, so any failure the executor raises as the process
                // dies already finds the kill recorded.
                KillOurProcess(_pid);
                return true;
            }
        }

        /// <summary>
        /// Exceptions from the log delegate are swallowed so a failing sink cannot stop a check or
        /// a kill.
        /// </summary>
        void Log(string message)
        {
            try { _log(message); }
            catch { }
        }

        /// <summary>
        /// The kill happens only when the pid still names a process called SLDWORKS, so a pid
        /// reused by another program is left alone. Any exception is ignored.
        /// </summary>
        public static void KillOurProcess(int pid)
        {
            try
            {
                using (var p = System.Diagnostics.Process.GetProcessById(pid))
                    if (p.ProcessName.Equals("SLDWORKS", StringComparison.OrdinalIgnoreCase)) p.Kill();
            }
            catch { } // already exited counts as recovered
        }

        /// <summary>
        /// Each beat moves the heartbeat forward and bumps the version, which makes any Fire based
        /// on an older snapshot refuse.
        /// </summary>
        public void Beat() { lock (_stateLock) { _heartbeat = DateTime.UtcNow; _progressVersion++; } }

        /// <summary>
        /// _done is set under the lock first, so a tick already running refuses to fire. Fired is
        /// not cleared, so the kill record still reaches Classify after disposal.
        /// </summary>
        public void Dispose()
        {
            lock (_stateLock) _done = true;
            if (_current == this) _current = null;
            _timer.Dispose();
        }
    }
}
