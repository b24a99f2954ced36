/*
 * Launches SolidWorks, binds to its COM object through the running object table by process id, and
 * sets it up for unattended work. Teardown later proves that the process and its direct helper
 * children have exited. Start picks one of two policies. Full export begins a journal scope and a
 * preference guard, and relaunches once if the process dies while starting. Capture-only joins a
 * journal cohort and refuses unacceptable STEP options. Dispose and every failed start both go
 * through Teardown, which releases the shared fields _handle, _prefs, _watchdog, _journal and
 * _cohort and nulls each one.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Holds at most one launched process at a time. Start returns the held handle, and Teardown
    /// clears it so Start can launch again.
    /// </summary>
    public sealed class SwSession : IDisposable
    {
        /// <summary>
        /// Used by the constructor whenever exePath is null or empty.
        /// </summary>
        public const string DefaultExe =
            @"C:\Program Files\SOLIDWORKS Corp\SOLIDWORKS\SLDWORKS.exe";

        readonly string _runDir;
        readonly string _exePath;
        readonly Action<string> _log;
        /// <summary>
        /// Set only by a capture-only start, from the application's STEP options; otherwise it
        /// stays null.
        /// </summary>
        StepExportOptionVector _captureOptions;
        readonly string _cohortKey;
        readonly CohortIdentity _cohortRunner;
        readonly string _cohortJobName;
        readonly string _cohortLaunchIntentPath;
        SwSessionHandle _handle;
        SwPrefGuard _prefs;
        SwWatchdog _watchdog;
        SwJournalScope _journal;
        SwJournalCohort _cohort;
        /// <summary>
        /// Set just before Process.Start. Teardown counts cleanup as proven without a wait only
        /// while this is false, and resets it at the end.
        /// </summary>
        bool _launchAttempted;
        /// <summary>
        /// When set, Teardown drops the handle and touches nothing else, because this session did
        /// not launch the process.
        /// </summary>
        bool _borrowedForFixture;
        /// <summary>
        /// Filled by RecordAddIns after startup and cleared by PrepareRelaunch, so a relaunch does
        /// not keep names from the dead process.
        /// </summary>
        System.Collections.Generic.List<string> _addInsLoaded = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Static pass-through to SwJournalCohort.Finalize; it needs no session instance.
        /// </summary>
        public static JsonValue.Object FinalizeJournalCohort(
            string exePath, string cohortKey, CohortIdentity runner, string jobName,
            string launchIntentPath, Action<string> log)
        {
            return SwJournalCohort.Finalize(exePath, cohortKey, runner, jobName,
                launchIntentPath, log);
        }

        /// <summary>
        /// Sw is null and Pid is 0 while no handle is held, including after Teardown.
        /// </summary>
        public ISldWorks Sw => _handle == null ? null : _handle.Sw;
        public int Pid => _handle == null ? 0 : _handle.Pid;
        public System.Collections.Generic.IReadOnlyList<string> AddInsLoaded => _addInsLoaded;
        /// <summary>
        /// Reset by each Start; set by Teardown only when the process exit is observed within its
        /// waits.
        /// </summary>
        public int? ObservedExitCode { get; private set; }
        public StepExportOptionVector CaptureOptions => _captureOptions;
        /// <summary>
        /// Null unless a capture-only start has begun cohort membership and Teardown has not yet
        /// released it.
        /// </summary>
        public string CohortJournalDir => _cohort == null ? null : _cohort.JournalDir;

        public SwSession(string runDir, string exePath, Action<string> log,
                         string cohortKey = null, CohortIdentity cohortRunner = null,
                         string cohortJobName = null, string cohortLaunchIntentPath = null)
        {
            _runDir = runDir;
            _exePath = string.IsNullOrEmpty(exePath) ? DefaultExe : exePath;
            _log = log;
            _cohortKey = cohortKey;
            _cohortRunner = cohortRunner;
            _cohortJobName = cohortJobName;
            _cohortLaunchIntentPath = cohortLaunchIntentPath;
        }

        /// <summary>
        /// The parameterless start uses the full-export policy.
        /// </summary>
        public SwSessionHandle Start(int watchdogStaleSeconds = 300)
        {
            return Start(SwSessionPolicy.FullExport, watchdogStaleSeconds);
        }

        /// <summary>
        /// Wraps an existing COM object with no process, job or pid (Pid reads 0); Teardown then
        /// returns at once.
        /// </summary>
        internal static SwSession BorrowForFixture(ISldWorks sw, string runDir, Action<string> log)
        {
            if (sw == null) throw new ArgumentNullException("sw");
            return new SwSession(runDir, null, log)
            {
                _borrowedForFixture = true,
                _handle = new SwSessionHandle { Sw = sw }
            };
        }

        public SwSessionHandle Start(SwSessionPolicy policy,
                                     int watchdogStaleSeconds = 300)
        {
            // A second call while a session is held returns the same handle and launches nothing.
            if (_handle != null) return _handle;
            bool captureOnly = policy == SwSessionPolicy.CaptureOnly;
            SwWatchdog.ClearFired();
            ObservedExitCode = null;
            // Checked before any journal or cohort state begins, so throwing here leaves nothing
            // to undo.
            if (!System.IO.File.Exists(_exePath))
                throw new SwExportFailure("solidworks_launch",
                    "SLDWORKS.exe not found at " + _exePath);
            // Capture-only verifies delegation and then joins the cohort; full export begins a
            // journal scope. Both happen outside the try, so Teardown only handles failures that
            // come after them.
            if (captureOnly)
            {
                SwCohortDelegation.Verify(
                    _exePath, _cohortKey, _cohortRunner, _cohortJobName,
                    _cohortLaunchIntentPath, _log);
                _cohort = SwJournalCohort.BeginMember(
                    _runDir, _exePath, _cohortKey, _cohortRunner, _cohortJobName, _log);
            }
            else _journal = SwJournalScope.Begin(_runDir, _exePath, _log);

            try
            {
                SwSessionHandle handle;
                // The counter drives the retry. The first filter lets a full-export start that
                // died relaunch, as LaunchEnvironment.RelaunchAfter decides. The second turns a
                // later attempt that exits again into a distinct launch failure. Any other
                // exception reaches the outer catch. The filters run in order, and each may wait
                // up to 2 s for the process.
                for (int launchAttempt = 1; ; launchAttempt++)
                {
                    try
                    {
                        handle = StartLaunchedSession(captureOnly, watchdogStaleSeconds);
                        break;
                    }
                    catch (Exception ex) when (!captureOnly
                        && DiedStarting(_handle == null ? null : _handle.Proc, launchAttempt))
                    {
                        // Cleans up the dead attempt and nulls _handle; the loop then runs
                        // StartLaunchedSession again with launchAttempt one higher.
                        PrepareRelaunch(ex);
                    }
                    catch (Exception ex) when (launchAttempt > 1
                        && _handle != null && _handle.Proc != null
                        && (_handle.Proc.HasExited || _handle.Proc.WaitForExit(2000)))
                    {
                        throw new SwExportFailure("solidworks_launch",
                            "SolidWorks exited during startup again after the one retry: " + ex.Message);
                    }
                }
                // The journal scope is disposed once startup succeeds. The field stays set so
                // Teardown can still call RestoreAfterExit after the process exits.
                if (_journal != null) _journal.Dispose();
                return handle;
            }
            catch (Exception launchFailure)
            {
                // Cleanup errors are attached to the launch exception's Data instead of replacing
                // it, and the bare throw keeps the original stack.
                try { Teardown(); }
                catch (Exception cleanupFailure)
                {
                    RecordStartupCleanup(launchFailure, cleanupFailure, _log);
                }
                throw;
            }
        }

        /// <summary>
        /// Waits up to 2 s for the process to exit. It passes the exit code only when the process
        /// exited, and 0 otherwise; RelaunchAfter makes the decision.
        /// </summary>
        static bool DiedStarting(Process proc, int attempt)
        {
            if (proc == null) return false;
            bool exited = proc.HasExited || proc.WaitForExit(2000);
            return LaunchEnvironment.RelaunchAfter(attempt, exited, exited ? proc.ExitCode : 0);
        }

        /// <summary>
        /// Expects _handle to hold a process that has exited, because reading ExitCode on a running
        /// process throws. The finally nulls _handle, closes the job and releases the process
        /// handle, so the next attempt starts with a fresh handle.
        /// </summary>
        void PrepareRelaunch(Exception e)
        {
            var handle = _handle;
            var p = handle.Proc;
            TeardownMarker(handle, "exit_code", "before", "startup_retry=true");
            int startCode = p.ExitCode;
            // The unchecked uint cast prints negative codes as their 32-bit pattern; for example,
            // -1 becomes 0xFFFFFFFF.
            TeardownMarker(handle, "exit_code", "after", "decimal=" + startCode +
                " hex=0x" + unchecked((uint)startCode).ToString("X8") + " abnormal_exit_observed=" + (startCode != 0) + " startup_retry=true");
            _log("SLDWORKS pid " + p.Id + " exited while starting with Crashpad's 0x"
                + p.ExitCode.ToString("X8")
                + " (" + e.Message + "); relaunching once in "
                + LaunchEnvironment.RelaunchDelay.TotalSeconds + " s");
            try
            {
                if (_prefs != null) { _prefs.Dispose(); _prefs = null; }
                if (_watchdog != null) { _watchdog.Dispose(); _watchdog = null; }
                _addInsLoaded.Clear();
                // The relaunch delay counts from here. Time spent draining helpers is subtracted,
                // so with a 10 s delay and a 3 s drain the thread sleeps 7 s more; a drain that
                // uses the whole delay leaves no sleep.
                var sinceExit = System.Diagnostics.Stopwatch.StartNew();
                WaitForHelpers(handle, (int)LaunchEnvironment.RelaunchDelay.TotalMilliseconds);
                var remaining = LaunchEnvironment.RelaunchDelay - sinceExit.Elapsed;
                if (remaining > TimeSpan.Zero) Thread.Sleep(remaining);
            }
            finally
            {
                _handle = null;
                CloseJob(handle);
                try { p.Dispose(); }
                catch (Exception ex) { TeardownMarker(handle, "process_handle_release", "exception", error: ex); }
            }
            // Falls through to the loop head for the retry.
        }

        /// <summary>
        /// Keeps the primary exception as the one thrown. The cleanup error goes into its Data, and
        /// so does a failure to log that cleanup error.
        /// </summary>
        internal static void RecordStartupCleanup(Exception primary, Exception cleanup,
                                                  Action<string> log)
        {
            primary.Data["solidworks_cleanup"] = cleanup.ToString();
            try { log("startup-failure teardown: " + cleanup); }
            catch (Exception logFailure) { primary.Data["solidworks_cleanup_logging"] = logFailure.ToString(); }
        }

        /// <summary>
        /// Runs one launch attempt. It starts the process, contains it in a job, binds through the
        /// ROT, waits for startup, checks the pid, and then installs the watchdog, preferences or
        /// STEP options for the policy. It sets _handle as soon as the process exists, so callers
        /// can inspect or tear it down after any later throw.
        /// </summary>
        SwSessionHandle StartLaunchedSession(bool captureOnly, int watchdogStaleSeconds)
        {
            Process proc = null;
            var launchWatch = Stopwatch.StartNew();
            int pid;
            DateTime deadline;
            double startupSeconds;
            int apiPid;
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = _exePath,
                    Arguments = "/r",
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Minimized,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // Logs each environment entry named by LaunchEnvironment.DropForeignCrashpad,
                // which the child starts without.
                foreach (var dropped in LaunchEnvironment.DropForeignCrashpad(
                    psi.EnvironmentVariables))
                {
                    _log("SLDWORKS starts without the inherited " + dropped);
                }
                // Set before the start, so Teardown demands proof of exit even if Process.Start
                // itself throws.
                _launchAttempted = true;
                proc = Process.Start(psi);
                if (proc == null) throw new InvalidOperationException("Process.Start returned no retained handle");
                string assignmentFailure;
                // A null job only loses the containment; the reason is logged and startup
                // continues.
                var job = KillOnCloseJob.Contain(proc, out assignmentFailure);
                _log(job != null
                    ? "SLDWORKS pid " + proc.Id + " runs in a kill-on-close job: it and its helpers end with this executor"
                    : "SLDWORKS pid " + proc.Id + " is in no job of this executor (" + assignmentFailure + "): a crashed executor would leave it running");
                _handle = new SwSessionHandle { Proc = proc, Pid = proc.Id, Job = job };
                // In capture-only mode a creation-time failure propagates, because the cohort row
                // below needs the value. Full export only records a marker.
                try { _handle.CreationFileTime = ProcessIdentity.CreationFiletime(proc); }
                catch (Exception ex) when (!captureOnly)
                {
                    TeardownMarker(_handle, "creation_time", "exception", error: ex);
                }

                // Both redirected pipes are read asynchronously and forwarded line by line; a null
                // Data marks the end of a stream and is skipped.
                proc.OutputDataReceived += (sender, e) => { if (e.Data != null) _log("sldworks stdout: " + e.Data); };
                proc.ErrorDataReceived  += (sender, e) => { if (e.Data != null) _log("sldworks stderr: " + e.Data); };
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
            }
            catch (Exception e)
            {
                // Every setup failure becomes a solidworks_launch failure; _handle may already be
                // set, so Start can still check whether the process died.
                throw new SwExportFailure("solidworks_launch",
                    "launch/identity/pipe setup failed: " + e.Message, e);
            }
            pid = proc.Id;
            _log("launched SLDWORKS pid " + pid + " with /r");
            if (captureOnly)
            {
                // In capture-only mode, a failure to record the cohort row aborts the start, and
                // Teardown then verifies termination.
                try { _cohort.AppendSessionRow(pid, _handle.CreationFileTime.Value); }
                catch (Exception ex)
                {
                    throw new SwExportFailure("cohort_journal",
                        "the cohort member row for SLDWORKS pid " + pid +
                        " could not be recorded (" + ex.Message +
                        "); owned teardown will verify termination", ex);
                }
            }

            ISldWorks sw = null;
            // Polls the ROT for this pid once a second for up to 300 s, and stops early with the
            // exit code if the process ends first.
            deadline = DateTime.UtcNow.AddSeconds(300);
            while (DateTime.UtcNow < deadline)
            {
                sw = SwRot.BindByPid(pid, 0, _log);
                if (sw != null) break;
                if (proc.HasExited) throw new SwExportFailure("solidworks_launch", "SLDWORKS exited during startup, code " + proc.ExitCode);
                Thread.Sleep(1000);
            }
            if (sw == null)
                throw new SwExportFailure("solidworks_bind",
                    "no SolidWorks_PID_" + pid + " ROT moniker within 300 s (plain launches block on a start-up dialog and never register; /r was used here)");
            _log("bound SolidWorks_PID_" + pid + " after " + launchWatch.Elapsed.TotalSeconds.ToString("0.0") + " s");

            startupSeconds = SwRot.WaitStartup(sw, proc, 240, _log);

            // Confirms that the bound COM object reports the launched pid; a mismatch or a failed
            // call aborts the start.
            try { apiPid = sw.GetProcessID(); }
            catch (Exception e) { throw new SwExportFailure("solidworks_bind", "GetProcessID failed after bind: " + e.Message, e); }
            if (apiPid != pid)
                throw new SwExportFailure("solidworks_bind",
                    "bound session reports pid " + apiPid + ", launched " + pid);

            _handle.Sw = sw;
            _handle.RotSeconds = launchWatch.Elapsed.TotalSeconds;
            _handle.StartupSeconds = startupSeconds;

            // Only full export passes callbacks. They read _prefs when they run, so they use
            // whichever guard is current and do nothing once it is null.
            _watchdog = new SwWatchdog(pid, watchdogStaleSeconds, _log,
                captureOnly ? (Action)null : delegate {
                    var guard = _prefs; if (guard != null) guard.RestoreValues();
                },
                captureOnly ? (Action)null : delegate {
                    var guard = _prefs; if (guard != null) guard.ResumeUnattended();
                });
            // The preference guard is created before ApplyUnattended changes anything; Teardown
            // disposes it through RestorePreferences.
            if (!captureOnly)
                _prefs = new SwPrefGuard(sw, SwPrefGuard.SnapshotPath,
                    new[] { 10, 96, 100, 77, 329, 249, 9, 95, 278, 290, 691, 220, 686 },
                    new[] { 306, 75, 577 }, _log);
            if (!captureOnly) _prefs.ApplyUnattended(_log);

            if (captureOnly)
            {
                // A non-null refusal from StepExportOptionPolicy ends the start before the cohort
                // is told that startup is complete.
                _captureOptions = SwStepOptions.ReadApplication(sw, _log);
                string refusal = StepExportOptionPolicy.AdmissionRefusal(
                    _captureOptions, SwStepOptions.SolidSurfaceGeometryPreference);
                if (refusal != null)
                    throw new SwExportFailure("step_options_refused", refusal);
                _cohort.StartupComplete();
            }
            RecordAddIns(proc, sw);

            // The session is hidden and taken out of user control only after everything else
            // succeeds.
            SwCom.Call(() => { sw.UserControl = false; sw.Visible = false; }, "hide session", _log);
            return _handle;
        }

        /// <summary>
        /// Both return an empty string while no session is bound.
        /// </summary>
        public string Revision      => Sw == null ? "" : Sw.RevisionNumber();
        public string LicenseType   => Sw == null ? "" : Convert.ToString(Sw.GetCurrentLicenseType());

        /// <summary>
        /// Matches each registered add-in's InprocServer32 DLL file name against the modules loaded
        /// in the process, ignoring case. For example, a registered C:\x\Foo.dll with a loaded
        /// module foo.dll adds Foo.dll. Any failure is logged and leaves the list partial.
        /// </summary>
        void RecordAddIns(Process proc, ISldWorks sw)
        {
            try
            {
                var loaded = new System.Collections.Generic.List<string>();
                foreach (ProcessModule m in proc.Modules)
                    loaded.Add(m.ModuleName.ToLowerInvariant());
                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\SolidWorks\Addins");
                // Without the Addins registry key the list stays empty.
                if (key == null) return;
                foreach (var clsid in key.GetSubKeyNames())
                {
                    using (var ck = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(
                        @"CLSID\" + clsid + @"\InprocServer32"))
                    {
                        var dll = ck == null ? null : ck.GetValue("") as string;
                        if (!string.IsNullOrEmpty(dll) &&
                            loaded.Contains(System.IO.Path.GetFileName(dll).ToLowerInvariant()))
                            _addInsLoaded.Add(System.IO.Path.GetFileName(dll));
                    }
                }
            }
            catch (Exception ex) { _log("add-in scan failed: " + ex.Message); }
        }

        public void Dispose()
        {
            Teardown();
        }

        /// <summary>
        /// Writes one key=value line for a teardown stage, with the owner pid and creation time or
        /// "unavailable". It swallows every exception, so a marker can never interrupt teardown.
        /// </summary>
        void TeardownMarker(SwSessionHandle handle, string stage, string state,
                            string detail = null, Exception error = null)
        {
            try
            {
                var creation = handle == null || handle.CreationFileTime == null
                    ? "unavailable"
                    : handle.CreationFileTime.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                _log("teardown stage=" + stage + " state=" + state +
                    " owner_pid=" + (handle == null ? "unavailable" : handle.Pid.ToString(System.Globalization.CultureInfo.InvariantCulture)) +
                    " owner_creation_filetime=" + creation +
                    (detail == null ? "" : " " + detail) +
                    (error == null ? "" : " exception_type=" + error.GetType().FullName +
                        " hresult=0x" + error.HResult.ToString("X8")));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Polls the direct children of the exited pid every 100 ms and returns true once none are
        /// listed. A null list means enumeration failed and counts as not drained. It returns false
        /// at the timeout, and the timeout in the log is in whole seconds, so 15000 ms prints 15.
        /// </summary>
        bool WaitForHelpers(SwSessionHandle handle, int timeoutMs)
        {
            var root = handle.Pid;
            TeardownMarker(handle, "helper_drain", "before", "timeout_ms=" + timeoutMs);
            var watch = Stopwatch.StartNew();
            System.Collections.Generic.List<string> remain = null;
            bool enumerationFailed = false;
            while (true)
            {
                remain = ProcessTree.Children(root);
                enumerationFailed = remain == null;
                if (!enumerationFailed && remain.Count == 0)
                {
                    // Logs the drain time only when it took at least 100 ms, so an immediate drain
                    // leaves just the marker.
                    if (watch.ElapsedMilliseconds >= 100)
                    {
                        _log("no direct SolidWorks helper children remain listed " +
                            watch.Elapsed.TotalSeconds.ToString("0.0") + " s after pid " + root + " exited");
                    }
                    TeardownMarker(handle, "helper_drain", "after", "timed_out=false no_children_reported=true");
                    return true;
                }
                if (watch.ElapsedMilliseconds >= timeoutMs)
                {
                    _log("TEARDOWN UNPROVEN: " + (enumerationFailed
                        ? "the helper enumeration failed for " + (timeoutMs / 1000) +
                          " s after pid " + root + " exited"
                        : "SolidWorks helper process(es) still listed " + (timeoutMs / 1000) +
                          " s after pid " + root + " exited: " + string.Join(", ", remain)));
                    TeardownMarker(handle, "helper_drain", "after", "timed_out=true " +
                        (enumerationFailed ? "enumeration_failed=true" : "remaining=" + string.Join(",", remain)));
                    return false;
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Clears handle.Job before disposing it, so a second call does nothing. As the launch log
        /// states, the job is kill-on-close, so disposing it ends anything still inside.
        /// </summary>
        void CloseJob(SwSessionHandle handle)
        {
            var job = handle == null ? null : handle.Job;
            if (job == null) return;
            handle.Job = null;
            try
            {
                int activeProcesses = job.ActiveProcesses;
                if (activeProcesses > 0)
                {
                    TeardownMarker(handle, "job_close", "before", "active_processes=" + activeProcesses);
                }
                job.Dispose();
            }
            catch (Exception ex) { TeardownMarker(handle, "job_close", "exception", error: ex); }
        }
    /// <summary>
    /// Runs a COM shutdown only for a session whose API pid matches the launched pid. Then, in
    /// finally blocks, it restores preferences, waits for or terminates the process, drains
    /// helpers, closes the job, and releases journal and cohort state. Errors are collected into
    /// failures and do not stop later steps.
    /// </summary>
    public void Teardown()
        {
            if (_borrowedForFixture) { _handle = null; return; }
            var handle = _handle;
            _handle = null;
            // Captured before _cohort is nulled below; it decides whether any failure is rethrown
            // at the end.
            bool cohortActive = _cohort != null;
            var failures = new System.Collections.Generic.List<Exception>();
            // A logging failure becomes a recorded failure instead of an exception that would skip
            // later cleanup.
            void Log(string message)
            {
                try { _log(message); }
                catch (Exception loggingError)
                {
                    failures.Add(new InvalidOperationException(
                        "cleanup logging failed", loggingError));
                }
            }
            void Failed(string action, Exception error)
            {
                failures.Add(new InvalidOperationException(action, error));
                Log(action + ": " + error.Message);
            }
            // Can run twice, once on the COM path and once in finally; nulling _prefs first makes
            // the second call do nothing.
            void RestorePreferences()
            {
                var guard = _prefs; _prefs = null;
                if (guard == null) return;
                try { guard.Dispose(); }
                catch (Exception error) { Failed("preference restoration failed", error); }
            }

            Exception restoreFailure = null;
            // True only when nothing was launched; otherwise proof needs an observed exit and
            // drained helpers.
            bool cleanupProven = !_launchAttempted;
            TeardownMarker(handle, "teardown", "before");
            try
            {
            var sw = handle == null ? null : handle.Sw;
            if (sw != null)
            {
                int ownedPid = -1;
                TeardownMarker(handle, "api_pid", "before");
                try { ownedPid = sw.GetProcessID(); TeardownMarker(handle, "api_pid", "after", "api_pid=" + ownedPid); }
                catch (Exception e) { TeardownMarker(handle, "api_pid", "exception", error: e); Failed("cleanup could not verify the COM process", e); }
                // A failed GetProcessID leaves ownedPid at -1, which sends teardown to the skip
                // branch without sending any COM command.
                if (ownedPid == handle.Pid)
                {
                    try { SwCom.Call(() => { sw.CommandInProgress = false; }, "CommandInProgress=false", _log); }
                    catch (Exception e) { Failed("cleanup CommandInProgress reset failed", e); }
                    RestorePreferences();
                    // node tracks the current step, so the exception marker names the step that
                    // failed.
                    string node = "document_count";
                    try
                    {
                        TeardownMarker(handle, node, "before");
                        int docs = sw.GetDocumentCount();
                        TeardownMarker(handle, node, "after", "count=" + docs);
                        if (docs > 0)
                        {
                            TeardownMarker(handle, node = "close_documents", "before", "include_unsaved=true");
                            // Closes all documents, including unsaved ones, then counts again and
                            // logs how many are still open.
                            bool closeResult = SwCom.Call(() => sw.CloseAllDocuments(true), "CloseAllDocuments(true)", _log);
                            TeardownMarker(handle, node, "after", "returned=" + closeResult);
                            TeardownMarker(handle, node = "document_count_after_close", "before");
                            int still = sw.GetDocumentCount();
                            TeardownMarker(handle, node, "after", "count=" + still);
                            Log("CloseAllDocuments(includeUnsaved)=" + closeResult + " -> " + still + " still open");
                        }
                        else TeardownMarker(handle, "close_documents", "skipped", "document_count=" + docs);
                    }
                    catch (Exception error) { TeardownMarker(handle, node, "exception", error: error); Failed("document census/close failed", error); }
                    TeardownMarker(handle, "ExitApp", "before");
                    // ExitApp only asks the application to exit; the finally below waits for the
                    // exit.
                    try { SwCom.Call(() => sw.ExitApp(), "ExitApp", _log); TeardownMarker(handle, "ExitApp", "after", "returned=true"); }
                    catch (Exception error) { TeardownMarker(handle, "ExitApp", "exception", error: error); Failed("ExitApp failed", error); }
                }
                else
                {
                    TeardownMarker(handle, "com_teardown", "skipped",
                        "api_pid=" + ownedPid + " reason=identity_mismatch_or_unavailable");
                    Failed("TEARDOWN SKIPPED on the COM session", new InvalidOperationException(
                        "API pid " + ownedPid + " != launched " + handle.Pid));
                }
            }
            else TeardownMarker(handle, "com_teardown", "skipped", "reason=session_unavailable");
            }
            finally
            {
                try
                {
                RestorePreferences();
                var watchdog = _watchdog; _watchdog = null;
                if (watchdog != null)
                {
                    try { watchdog.Dispose(); }
                    catch (Exception error) { Failed("watchdog disposal failed", error); }
                }

                if (handle != null && handle.Proc != null)
                {
                    string node = "wait_process";
                    try
                    {
                        // With no bound COM object, ExitApp was never sent, so a running process
                        // is terminated now instead of waiting 60 s.
                        if (handle.Sw == null && !handle.Proc.WaitForExit(0))
                        {
                            try { ProcessIdentity.TerminateRetained(handle.Proc); }
                            catch (Exception error) { Failed("startup termination request failed", error); }
                        }

                        TeardownMarker(handle, node, "before", "timeout_ms=60000");
                        // Waits 60 s for a normal exit, then terminates the retained process and
                        // waits 10 s more.
                        bool exited = handle.Proc.WaitForExit(60000);
                        TeardownMarker(handle, node, "after", "exited=" + exited);
                        if (!exited)
                        {
                            Log("process did not exit in 60 s; terminating retained pid " + handle.Pid);
                            node = "kill_process";
                            TeardownMarker(handle, node, "before");
                            try { ProcessIdentity.TerminateRetained(handle.Proc); TeardownMarker(handle, node, "after", "returned=true"); }
                            catch (Exception error) { TeardownMarker(handle, node, "exception", error: error); Failed("termination request failed", error); }
                            node = "wait_after_kill";
                            TeardownMarker(handle, node, "before", "timeout_ms=10000");
                            exited = handle.Proc.WaitForExit(10000);
                            TeardownMarker(handle, node, "after", "exited=" + exited);
                        }
                        if (exited)
                        {
                            TeardownMarker(handle, "exit_code", "before");
                            try { int exitCode = handle.Proc.ExitCode; ObservedExitCode = exitCode; TeardownMarker(handle, "exit_code", "after", "decimal=" + exitCode + " hex=0x" + unchecked((uint)exitCode).ToString("X8") + " abnormal_exit_observed=" + (exitCode != 0)); }
                            catch (Exception error) { TeardownMarker(handle, "exit_code", "exception", error: error); }
                        }
                        else TeardownMarker(handle, "exit_code", "skipped", "reason=process_exit_unproved");
                        node = "helper_drain";
                        // Helpers are drained only after an observed exit with a real pid. For
                        // example, an exit followed by one helper still listed after 15 s leaves
                        // cleanup unproven.
                        bool helpersEnded = exited && handle.Pid > 0 && WaitForHelpers(handle, 15000);
                        cleanupProven = exited && helpersEnded;
                    }
                    catch (Exception error)
                    {
                        TeardownMarker(handle, node, "exception", error: error);
                        cleanupProven = false;
                        Failed("owned process/helper wait failed", error);
                    }
                }
                else TeardownMarker(handle, "wait_process", "skipped", "reason=retained_process_unavailable");
                CloseJob(handle);
                // With an active cohort, unproven cleanup adds a failure, which makes the final
                // throw certain.
                if (cohortActive && !cleanupProven)
                    Failed("owned cleanup is unproven",
                        new InvalidOperationException(
                            "the cohort records are retained; later admission refuses"));

                // The journal is disposed and then restored after the exit. A restore failure is
                // kept apart and rethrown at the end even without a cohort.
                var journal = _journal; _journal = null;
                if (journal != null)
                {
                    try { journal.Dispose(); }
                    catch (Exception error) { Failed("journal startup restore failed", error); }
                    try { journal.RestoreAfterExit(); }
                    catch (Exception e) { restoreFailure = e; Log("journal restore after exit failed: " + e.Message); }
                }

                // Releases the startup mutex and restores cohort state only when cleanup is
                // proven; the cohort is disposed either way.
                var cohort = _cohort; _cohort = null;
                if (cohort != null)
                {
                    try
                    {
                        cohort.ReleaseStartupMutex();
                        if (cleanupProven)
                            cohort.RestoreAfterExit();
                        else Log("cohort after-exit restore skipped; cleanup unproven and records retained");
                    }
                    catch (Exception error) { Failed("cohort cleanup failed", error); }
                    finally
                    {
                        try { cohort.Dispose(); }
                        catch (Exception error) { Failed("cohort startup mutex release failed", error); }
                    }
                }
                }
                finally
                {
                    // The process handle is released last. Clearing _launchAttempted lets a later
                    // Teardown with no new launch count as proven.
                    try { if (handle != null && handle.Proc != null) handle.Proc.Dispose(); }
                    catch (Exception error) { Failed("process handle release failed", error); }
                    finally
                    {
                        _launchAttempted = false;
                        TeardownMarker(handle, "teardown", "after", "finally_completed=true");
                    }
                }
            }

            // With an active cohort, any collected failure is raised, logging failures included;
            // without a cohort they are only logged.
            if (cohortActive && failures.Count > 0)
            {
                throw new SwExportFailure("solidworks_cleanup",
                    "SolidWorks cleanup did not complete without errors; the cohort records remain for parent investigation",
                    new AggregateException(failures));
            }
            // Reached only if the cohort throw did not happen; rethrowing through
            // ExceptionDispatchInfo keeps the restore failure's original stack.
            if (restoreFailure != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo
                    .Capture(restoreFailure).Throw();
            }
        }
    }
}
