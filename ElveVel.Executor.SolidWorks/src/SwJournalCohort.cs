using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using ElveVel.Executor.Core;
using Microsoft.Win32;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// One capture job's shared SolidWorks journal identity, used by the
    /// worker processes of that job.
    ///
    /// Each member points the shared Software\SolidWorks\SOLIDWORKS
    /// &lt;year&gt;\ExtReferences journal setting at its own dedicated
    /// directory. The cohort records the original value in a baseline file,
    /// records every member in an append-only members file, and restores
    /// the original under one named mutex. Applying the setting requires
    /// the runner's own intent record and cohort key.
    /// </summary>
    internal sealed class SwJournalCohort : IDisposable
    {
        private const string ValueName = "SolidWorks Journal Folders";
        /// <summary>
        /// The "Local\" prefix places this named mutex in the current session's namespace. Every
        /// process there that opens this name shares one lock for the journal setting.
        /// </summary>
        private const string MutexName = "Local\\CadAgentSolidWorksJournalLaunch";

        /// <summary>The cohort's baseline record path for the launch's
        /// SolidWorks year, beside the serial recovery record.</summary>
        internal static string BaselinePath(int year)
        {
            // The year is part of the file name, so each SolidWorks year keeps separate records.
            // For example, year 2023 gives "solidworks-journal-cohort-2023.json" in the serial
            // recovery record's directory.
            return Path.Combine(
                Path.GetDirectoryName(SwJournalScope.RecoveryPath(year)),
                "solidworks-journal-cohort-" + year + ".json");
        }

        /// <summary>The append-only member record path that accompanies the
        /// year's baseline (one JSON row per appended member).</summary>
        internal static string MembersPath(int year)
        {
            // Example: "solidworks-journal-cohort-2023.json.members.jsonl"; the name only exists
            // alongside a baseline name, which is how orphans are detected.
            return BaselinePath(year) + ".members.jsonl";
        }

        /// <summary>The runner intent path: written when a fresh cohort is
        /// created, naming the runner identity, job, and cohort key digest.
        /// Finalize deletes it only after the records are gone.</summary>
        internal static string IntentPath(int year)
        {
            // Example: "solidworks-journal-cohort-2023.json.intent.json".
            return BaselinePath(year) + ".intent.json";
        }

        /// <summary>Read the cohort's runner-owned intent record, or null when
        /// it does not exist; an unreadable record fails closed as a typed
        /// refusal naming the path.</summary>
        internal static CohortIntent ReadIntent(string path)
        {
            // Absence is not an error here; each caller decides whether a missing intent refuses.
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                // Parse errors and I/O errors both become a typed refusal, so no caller continues
                // past an unreadable intent.
                return JournalCohort.ParseIntent(File.ReadAllText(path));
            }
            catch (JournalCohortError error)
            {
                throw new SwExportFailure(
                    "cohort_journal",
                    "the cohort intent record at " + path + " is unreadable (" + error.Message +
                    "); refusing to touch the journal setting");
            }
            catch (Exception error)
            {
                throw new SwExportFailure(
                    "cohort_journal",
                    "the cohort intent record at " + path + " could not be read: " + error.Message);
            }
        }

        private readonly string _registryPath;
        private readonly string _baselinePath;
        private readonly string _membersPath;
        private readonly string _journalDir;
        private readonly string _original;
        private readonly RegistryValueKind _originalKind;
        private readonly Action<string> _log;

        /// <summary>The journal launch mutex, held by this member from its
        /// registry write until the instance has started and the original
        /// value has been restored.</summary>
        private Mutex _startupMutex;

        /// <summary>The thread that acquired <see cref="_startupMutex"/> —
        /// `Mutex` is thread-affine, so release must happen here.</summary>
        private readonly int _startupThread;

        /// <summary>True once startup completion ran; further calls are no-ops.</summary>
        private bool _startupComplete;

        private SwJournalCohort(
            string registryPath,
            string baselinePath,
            string membersPath,
            string journalDir,
            string original,
            RegistryValueKind originalKind,
            Action<string> log)
        {
            _registryPath = registryPath;
            _baselinePath = baselinePath;
            _membersPath = membersPath;
            _journalDir = journalDir;
            _original = original;
            _originalKind = originalKind;
            _log = log;
            // The constructor runs inside BeginMember on the thread that acquired the mutex, so
            // this id is the only thread allowed to release it.
            _startupThread = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>The member's dedicated journal directory.</summary>
        internal string JournalDir { get { return _journalDir; } }

        /// <summary>Begin one cohort member under the journal launch mutex:
        /// refuse an outstanding preference snapshot, outstanding serial
        /// recovery, or orphan cohort records; join an active cohort whose
        /// baseline, key and runner intent match, or create a fresh baseline
        /// and runner intent; append this member's row to the members record
        /// before the registry write, then point the journal value at a new
        /// dedicated directory. The returned member keeps holding the mutex
        /// until <see cref="StartupComplete"/> or <see cref="ReleaseStartupMutex"/>.
        /// Refuses with a typed exception when the value is unreadable, the
        /// cohort key or intent does not match, or a record is unreadable —
        /// before any write.</summary>
        internal static SwJournalCohort BeginMember(
            string runDir,
            string exePath,
            string cohortKey,
            ElveVel.Executor.Core.CohortIdentity runner,
            string jobName,
            Action<string> log)
        {
            int year = SwJournalScope.YearOf(exePath);
            string registryPath = @"Software\SolidWorks\SOLIDWORKS " + year + @"\ExtReferences";
            string baselinePath = BaselinePath(year);
            string membersPath = MembersPath(year);
            string intentPath = IntentPath(year);
            string soleRecoveryPath = SwJournalScope.RecoveryPath(year);
            // Not initially owned: ownership comes only from Wait, so the finally block can rely
            // on the locked flag.
            Mutex mutex = new Mutex(false, MutexName);
            bool locked = false;
            SwJournalCohort journalCohort = null;
            try
            {
                // Wait either returns true or throws, so every line below runs with the mutex
                // held.
                locked = Wait(mutex);
                // OpenSubKey returns null when the key is absent; RequireJournalKey turns that
                // into a typed refusal.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath, true))
                {
                    // An outstanding preference snapshot refuses before any cohort record or
                    // registry value is read.
                    if (File.Exists(SwPrefGuard.SnapshotPath))
                    {
                        throw new SwExportFailure(
                            "preference_snapshot_outstanding",
                            JournalCohort.CaptureOnlySnapshotRefusal(SwPrefGuard.SnapshotPath));
                    }

                    RequireJournalKey(key, registryPath);
                    // An outstanding serial recovery record means the journal
                    // value may still name a serial leaf; never join or replace
                    // while that recovery state remains.
                    SwJournalScope.RefuseOutstandingRecovery(soleRecoveryPath);
                    // Member or intent records with no baseline are an
                    // unexplained orphan: refuse rather than proceed or delete.
                    RefuseOrphanRecords(baselinePath, membersPath, intentPath);

                    string original;
                    RegistryValueKind originalKind;
                    // A member may already be active in this cohort. Joining refuses a
                    // cohort key mismatch or unreadable baseline and appends its own row
                    // without replacing the original value. A member without the
                    // runner-owned intent/cohort key also refuses.
                    bool joined = false;
                    CohortBaseline baseline = null;
                    if (File.Exists(baselinePath))
                    {
                        baseline = ReadBaseline(baselinePath);
                        List<CohortMemberRow> rows = ReadMembers(membersPath);
                        string blocker = JournalCohort.ActiveCohortBlocker(
                            baseline, rows, Probe);
                        // A null blocker means no recorded process is alive. Such records are left
                        // for finalization, never reused by a new member.
                        if (blocker == null)
                        {
                            throw new SwExportFailure(
                                "cohort_journal",
                                "cohort records exist whose members are dead (" + blocker +
                                "); only the runner's authorized finalization may consume them — the records are retained");
                        }

                        // A key mismatch refuses before the intent is consulted, so a foreign
                        // member never learns or alters the intent.
                        if (!JournalCohort.MayJoin(baseline, cohortKey))
                        {
                            throw new SwExportFailure(
                                "cohort_journal",
                                "an active capture cohort exists (" + blocker +
                                ") but this member was not given its key; a cohort's baseline is joinable only by the runner's own members");
                        }

                        CohortIntent activeIntent = ReadIntent(intentPath);
                        if (activeIntent != null &&
                            !JournalCohort.IntentMatches(activeIntent, JournalCohort.CohortKeyDigest(cohortKey), runner, jobName))
                        {
                            throw new SwExportFailure(
                                "cohort_journal",
                                "the cohort intent at " + intentPath + " names a different runner, job or cohort key; this member refuses to join it");
                        }
                        // Together with the match check above, joining requires an intent that
                        // exists and matches.
                        if (ReadIntent(intentPath) == null)
                        {
                            // An active baseline without its intent is half-finalized
                            // or hand-damaged state; refusal preserves it.
                            throw new SwExportFailure(
                                "cohort_journal",
                                "an active cohort baseline exists without its runner intent (" + baselinePath +
                                "); that state is unexplained and this member refuses to touch the journal setting");
                        }

                        // This check runs after the key and intent checks, so a coexisting
                        // recovery record is reported only for a cohort this member could
                        // otherwise join.
                        if (File.Exists(soleRecoveryPath))
                        {
                            // Cohort and serial recovery records are mutually
                            // exclusive; touch neither when both exist.
                            throw new SwExportFailure(
                                "cohort_journal",
                                "an unexpected serial journal recovery record coexists with an active cohort baseline (" + blocker +
                                "); refusing to touch either record");
                        }

                        joined = true;
                        log("joining the active capture cohort's journal baseline (" + blocker + ")");
                    }

                    if (joined)
                    {
                        // A joining member must take the original from the baseline. The live
                        // value most likely names an earlier member's journal directory.
                        original = baseline.OriginalValue;
                        originalKind = ParseKind(baseline.OriginalKind, baselinePath);
                    }
                    else
                    {
                        SwJournalScope.RefuseOutstandingRecovery(soleRecoveryPath);
                        // Only a fresh cohort reads the live value as the original; the
                        // outstanding-recovery check above ensures it is not a serial leaf.
                        original = CurrentValue(key);
                        originalKind = key.GetValueKind(ValueName);
                        // The first member of a new cohort records the baseline
                        // before any member can have run.
                        CohortBaseline created = new CohortBaseline
                        {
                            Version = 1,
                            OriginalValue = original,
                            OriginalKind = originalKind.ToString(),
                            CohortKey = cohortKey,
                            Owner = new CohortIdentity
                            {
                                Pid = Process.GetCurrentProcess().Id,
                                CreationFiletime = ProcessIdentity.CurrentCreationFiletime()
                            },
                            CreatedUtc = DateTime.UtcNow.ToString("o"),
                        };
                        // The baseline is written before the intent. A crash between the two
                        // leaves a baseline without intent, which later joins and finalization
                        // refuse rather than repair. WriteAllText uses CreateNew, so an existing
                        // baseline is never overwritten.
                        WriteAllText(baselinePath, JournalCohort.WriteBaseline(created));
                        WriteAllText(intentPath, JournalCohort.WriteIntent(new CohortIntent
                        {
                            Version = 1,
                            CohortKeySha256 = JournalCohort.CohortKeyDigest(cohortKey),
                            Runner = runner,
                            JobName = jobName,
                            CreatedUtc = DateTime.UtcNow.ToString("o"),
                        }));
                        log("created the capture cohort's journal baseline and runner intent at " + baselinePath);
                    }

                    // A 32-hex-digit GUID leaf makes each member's directory distinct. Leaf names,
                    // not full paths, are what the restore decisions compare.
                    string dir = Path.GetFullPath(Path.Combine(
                        runDir, "journal-" + Guid.NewGuid().ToString("N")));
                    Directory.CreateDirectory(dir);
                    // Record this member before the registry write.
                    CohortMemberRow member = new CohortMemberRow
                    {
                        Kind = "member",
                        Identity = new CohortIdentity
                        {
                            Pid = Process.GetCurrentProcess().Id,
                            CreationFiletime = ProcessIdentity.CurrentCreationFiletime()
                        },
                        JournalDir = dir,
                    };
                    // The row is appended before SetValue. If this process dies after the write,
                    // the value still names a recorded leaf that the restore and finalize
                    // decisions can recognise.
                    AppendRowTo(membersPath, member, log);
                    // Always written as a plain string whatever the original kind; the original
                    // kind is reapplied on restore.
                    key.SetValue(ValueName, dir, RegistryValueKind.String);
                    log("capture cohort member isolated SolidWorks journal in " + dir +
                        "; the journal launch mutex stays held until the instance has started and the original value is back");
                    // Once journalCohort is non-null, the finally block no longer releases the
                    // mutex; ownership passes to the returned member.
                    journalCohort = new SwJournalCohort(registryPath, baselinePath, membersPath, dir, original, originalKind, log)
                    {
                        _startupMutex = mutex
                    };
                    return journalCohort;
                }
            }
            finally
            {
                // On every throw above, the mutex is released here, so a refusal never leaves the
                // launch lock held.
                if (journalCohort == null)
                {
                    if (locked)
                    {
                        mutex.ReleaseMutex();
                    }
                    mutex.Dispose();
                }
            }
        }

        /// <summary>Record the attached SolidWorks process's identity in the
        /// cohort members record.</summary>
        internal void AppendSessionRow(int swPid, long swCreationFiletime)
        {
            AppendRow(new CohortMemberRow
            {
                Kind = "sw",
                Identity = new CohortIdentity
                {
                    Pid = swPid,
                    CreationFiletime = swCreationFiletime
                }
            });
        }

        /// <summary>The member's instance has started: apply the restore
        /// decision while still holding the launch mutex, then release it.
        /// Runs once; later calls are no-ops.</summary>
        internal void StartupComplete()
        {
            if (_startupComplete)
            {
                return;
            }

            // The flag is set before the restore runs, so a restore that throws is not retried.
            // The finally block still releases the mutex.
            _startupComplete = true;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_registryPath, true))
                {
                    RequireJournalKey(key, _registryPath);
                    // The restore runs while the launch mutex is still held, so no other member
                    // can write the value between the read and the decision.
                    ApplyRestoreLocked(key, CurrentValue(key), "after member startup");
                }
            }
            finally
            {
                ReleaseStartupMutex();
            }
        }

        /// <summary>Release the held launch mutex once, on its acquiring
        /// thread; a no-op when it is no longer held.</summary>
        internal void ReleaseStartupMutex()
        {
            Mutex mutex = _startupMutex;
            if (mutex == null)
            {
                return;
            }

            // Mutex ownership is per thread. A release from another thread gets a typed failure
            // instead, and the mutex stays recorded for a release on the right thread.
            if (Thread.CurrentThread.ManagedThreadId != _startupThread)
            {
                throw new SwExportFailure(
                    "cohort_journal",
                    "the cohort startup mutex must be released on its acquiring thread");
            }

            // The field is cleared before ReleaseMutex, so a second call is a no-op even if the
            // release throws.
            _startupMutex = null;
            try
            {
                mutex.ReleaseMutex();
            }
            finally
            {
                mutex.Dispose();
            }
        }

        /// <summary>After the member's process has exited: take the mutex,
        /// re-read the value and apply the restore decision.</summary>
        internal void RestoreAfterExit()
        {
            // This takes a fresh handle on the same named mutex; the restore decision is made
            // against the value as it is now, not as it was at startup.
            UnderMutex(delegate
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_registryPath, true))
                {
                    RequireJournalKey(key, _registryPath);
                    ApplyRestoreLocked(key, CurrentValue(key), "after exit");
                }
            });
        }

        public void Dispose()
        {
            // Dispose only gives up the launch mutex; it never writes the registry value.
            ReleaseStartupMutex();
        }

        /// <summary>Apply the restore decision to a registry value already
        /// read under the mutex: the original is written back and read back,
        /// a no-op when it is already there, left alone when it names another
        /// member's journal, and a typed refusal with the exact values
        /// otherwise.</summary>
        private void ApplyRestoreLocked(
            RegistryKey key,
            string current,
            string when)
        {
            // Example: a journal dir of "...\journal-3f2a..." gives the leaf "journal-3f2a...",
            // matched against every member leaf.
            string leaf = Path.GetFileName(_journalDir);
            JournalCohort.RestoreAction action = JournalCohort.RestoreDecision(current, _original, leaf, MemberLeafs());
            if (action == JournalCohort.RestoreAction.Restore)
            {
                // The original kind is reused, so for example an expandable-string original comes
                // back as an expandable string, not as the plain string this member wrote.
                key.SetValue(ValueName, _original, _originalKind);
                string readback = CurrentValue(key);
                // Both text (ordinal) and kind must match the original; either mismatch is a
                // refusal naming both values.
                if (!string.Equals(readback, _original, StringComparison.Ordinal) || key.GetValueKind(ValueName) != _originalKind)
                {
                    throw new SwExportFailure(
                        "cohort_journal",
                        "the journal setting readback \"" + readback + "\" (kind " + key.GetValueKind(ValueName) +
                        ") does not equal the cohort original \"" + _original + "\" (kind " + _originalKind +
                        ") after restoring " + when);
                }
                _log("restored the cohort's original SolidWorks journal setting " + when);
            }
            else if (action == JournalCohort.RestoreAction.NoChange)
            {
                // Matching text alone is not enough: a kind difference still refuses.
                if (key.GetValueKind(ValueName) != _originalKind)
                {
                    throw new SwExportFailure(
                        "cohort_journal",
                        "the journal text equals the cohort original but its registry kind differs; refusing startup restoration");
                }
                _log("the SolidWorks journal setting already holds the cohort original " + when);
            }
            else if (action == JournalCohort.RestoreAction.LeaveBehind)
            {
                _log(
                    "leaving the SolidWorks journal setting alone " + when +
                    ": it names another cohort member's journal");
            }
            else
            {
                // Any other decision refuses with the exact observed and original values, and
                // nothing is written.
                throw new SwExportFailure(
                    "cohort_journal",
                    JournalCohort.FinalizeRefusal(
                        current,
                        key.GetValueKind(ValueName).ToString(),
                        _original,
                        _originalKind.ToString(),
                        null) + " (observed " + when + ")");
            }
        }

        /// <summary>The member leaf names recorded so far.</summary>
        private List<string> MemberLeafs()
        {
            List<string> leafs = new List<string>();
            // The file is re-read on each call, so leafs of members that joined after this one are
            // included.
            foreach (CohortMemberRow row in ReadMembers(_membersPath))
            {
                if (row.Kind == "member" && !string.IsNullOrEmpty(row.JournalDir))
                {
                    leafs.Add(Path.GetFileName(row.JournalDir));
                }
            }
            return leafs;
        }

        /// <summary>Append one row to this cohort's members record.</summary>
        private void AppendRow(CohortMemberRow row)
        {
            AppendRowTo(_membersPath, row, _log);
        }

        /// <summary>Append one U+000A-terminated UTF-8 row to a members
        /// record, starting the record when it is absent.</summary>
        private static void AppendRowTo(
            string membersPath,
            CohortMemberRow row,
            Action<string> log)
        {
            if (!File.Exists(membersPath))
            {
                log("the cohort members record was absent; a new one starts with this row");
            }
            // UTF-8 without a byte-order mark, one row per "\n"-terminated line, keeps each line
            // parseable on its own. AppendAllText creates the file when absent.
            File.AppendAllText(
                membersPath,
                JournalCohort.WriteMemberRow(row) + "\n",
                new UTF8Encoding(false));
        }

        /// <summary>
        /// Finalize the capture cohort: the runner intent must exist and
        /// match the given key, runner and job; the runner must be alive;
        /// and the finalize launch intent must bind this process to the
        /// runner's completed pre-finalizer drain. Then, under the journal
        /// mutex, the baseline and member records are re-read and the locked
        /// section decides. The records are deleted only on `finalized`; a
        /// refusal touches nothing and retains every record. The result is a
        /// JSON receipt (finalized / refused with reason / absent).
        /// </summary>
        internal static JsonValue.Object Finalize(
            string exePath,
            string cohortKey,
            ElveVel.Executor.Core.CohortIdentity runner,
            string jobName,
            string launchIntentPath,
            Action<string> log)
        {
            int year = SwJournalScope.YearOf(exePath);
            string baselinePath = BaselinePath(year);
            string intentPath = IntentPath(year);
            JsonValue.Object receipt = new JsonValue.Object();
            // With no baseline, leftover intent or member records refuse. Only when all three
            // records are absent is the result "absent".
            if (!File.Exists(baselinePath))
            {
                if (File.Exists(intentPath) || File.Exists(MembersPath(year)))
                {
                    // Records without a baseline cannot prove restoration; keep them.
                    receipt.Add("status", new JsonValue.String("refused"));
                    receipt.Add("reason", new JsonValue.String("cohort intent/member records exist without a baseline; restoration is unproven and records are retained"));
                    return receipt;
                }
                receipt.Add("status", new JsonValue.String("absent"));
                receipt.Add("baseline_path", new JsonValue.String(baselinePath));
                return receipt;
            }

            CohortIntent intent = ReadIntent(intentPath);
            if (intent == null)
            {
                receipt.Add("status", new JsonValue.String("refused"));
                receipt.Add("reason", new JsonValue.String("cohort records exist without their runner intent (" + baselinePath + "); unknown state — the records are retained for parent investigation"));
                return receipt;
            }
            // An empty key, null runner or empty job never matches, even if the stored intent is
            // itself incomplete.
            if (string.IsNullOrEmpty(cohortKey) || runner == null || string.IsNullOrEmpty(jobName) ||
                !JournalCohort.IntentMatches(intent, JournalCohort.CohortKeyDigest(cohortKey), runner, jobName))
            {
                receipt.Add("status", new JsonValue.String("refused"));
                receipt.Add("reason", new JsonValue.String("finalization requires the runner's own key, exact identity and job name to match the cohort intent; the records are retained"));
                return receipt;
            }
            // Finalization needs the runner proven alive; any other probe result refuses and keeps
            // the records.
            if (ProcessIdentity.Probe(runner.Pid, runner.CreationFiletime) != CohortLiveness.Alive)
            {
                receipt.Add("status", new JsonValue.String("refused"));
                receipt.Add("reason", new JsonValue.String("the coordinating runner (" + runner.Describe() + ") is not proven running; runner-death recovery is deliberately fail-closed and the records are retained"));
                return receipt;
            }
            ElveVel.Executor.Core.WorkerLaunchIntent launch = SwCohortDelegation.ReadLaunchIntent(launchIntentPath);
            CohortIdentity self = new CohortIdentity { Pid = Process.GetCurrentProcess().Id, CreationFiletime = ProcessIdentity.CurrentCreationFiletime() };
            // The launch intent must name this exact process (pid and creation time) for action
            // "finalize" and carry a drained timestamp.
            if (!JournalCohort.LaunchIntentMatches(launch, JournalCohort.CohortKeyDigest(cohortKey), runner, self, "finalize") || string.IsNullOrEmpty(launch.PreFinalizerDrainedUtc))
            {
                receipt.Add("status", new JsonValue.String("refused"));
                receipt.Add("reason", new JsonValue.String("the finalize launch intent at " + launchIntentPath + " does not bind this exact process to the runner's completed pre-finalizer drain; the records are retained"));
                return receipt;
            }

            string membersPath = MembersPath(year);
            Mutex mutex = new Mutex(false, MutexName);
            bool mutexLocked = false;
            try
            {
                // A timed-out acquire throws a typed refusal; the records
                // are retained untouched.
                mutexLocked = Wait(mutex);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\SolidWorks\SOLIDWORKS " + year + @"\ExtReferences", true))
                {
                    RequireJournalKey(key, @"Software\SolidWorks\SOLIDWORKS " + year + @"\ExtReferences");
                    // The baseline and members are re-read under the mutex, so the decision sees
                    // no member that joined after the checks above.
                    CohortBaseline baseline = ReadBaseline(baselinePath);
                    List<CohortMemberRow> rows = ReadMembers(membersPath);
                    JsonValue.Object result = FinalizeUnderMutex(
                        key, baseline, rows, baselinePath, membersPath, log);
                    result.Set("baseline_path", new JsonValue.String(baselinePath));
                    // The intent is deleted only after the baseline is gone. A crash in between
                    // leaves an intent without a baseline, which RefuseOrphanRecords and Finalize
                    // then refuse.
                    if (IsFinalized(result))
                    {
                        File.Delete(intentPath);
                    }
                    return result;
                }
            }
            finally
            {
                if (mutexLocked)
                {
                    mutex.ReleaseMutex();
                }
                mutex.Dispose();
            }
        }

        /// <summary>The locked section of finalization, called only with the
        /// journal mutex held: every recorded process is probed and its
        /// helper children enumerated; any active member, helper process or
        /// unreadable value refuses. Otherwise only the baseline's original
        /// is restored, read back exactly, and the records are deleted only
        /// on success.</summary>
        internal static JsonValue.Object FinalizeUnderMutex(
            RegistryKey key,
            CohortBaseline baseline,
            IReadOnlyList<CohortMemberRow> rows,
            string baselinePath,
            string membersPath,
            Action<string> log)
        {
            JsonValue.Object result = new JsonValue.Object();
            JsonValue.Array checks = new JsonValue.Array();
            string refusal = null;
            // Every row is probed and reported in checks; only the first helper problem is kept as
            // the refusal reason.
            foreach (CohortMemberRow row in rows)
            {
                JsonValue.Object check = new JsonValue.Object();
                check.Add("kind", new JsonValue.String(row.Kind));
                check.Add("pid", new JsonValue.Number(row.Identity.Pid, true, false));
                check.Add("liveness", new JsonValue.String(Probe(row.Identity).ToString()));
                // A failed helper enumeration is recorded as unproved.
                List<string> helpers = ProcessTree.Children(row.Identity.Pid);
                // -1 in the receipt marks a helper enumeration that returned null.
                check.Add("helper_children", new JsonValue.Number(helpers == null ? -1 : helpers.Count, true, false));
                checks.Add(check);
                if (helpers == null && refusal == null)
                {
                    refusal = "the helper enumeration for the " + row.Kind + " pid " + row.Identity.Pid +
                        " failed; helper state is unproved";
                }
                else if (helpers != null && helpers.Count > 0 && refusal == null)
                {
                    refusal = "the " + row.Kind + " pid " + row.Identity.Pid +
                        " still has helper process(es): " + string.Join(", ", helpers);
                }
            }

            // An active member or other cohort blocker takes precedence over a helper refusal.
            refusal = JournalCohort.ActiveCohortBlocker(baseline, rows, Probe) ?? refusal;

            // CurrentValue gives null when the value is missing or not a string; the receipt then
            // shows "".
            string current = CurrentValue(key);
            string currentKind;
            try
            {
                currentKind = key.GetValueKind(ValueName).ToString();
            }
            catch (Exception error)
            {
                // A null kind forces the Refuse action below regardless of the other inputs.
                currentKind = null;
                refusal = refusal ?? "the journal value's registry kind could not be read: " + error.Message;
            }

            List<string> leafs = new List<string>();
            foreach (CohortMemberRow row in rows)
            {
                if (row.Kind == "member" && !string.IsNullOrEmpty(row.JournalDir))
                {
                    leafs.Add(Path.GetFileName(row.JournalDir));
                }
            }

            // An unreadable kind refuses; only exact text AND kind may finalize.
            JournalCohort.FinalizeAction action = currentKind == null
                ? JournalCohort.FinalizeAction.Refuse
                : JournalCohort.FinalizeDecision(current, currentKind, baseline.OriginalValue, baseline.OriginalKind, leafs, refusal);
            result.Add("checks", checks);
            result.Add("value_before", new JsonValue.String(current ?? ""));
            result.Add("value_before_kind", new JsonValue.String(currentKind ?? ""));
            result.Add("original", new JsonValue.String(baseline.OriginalValue ?? ""));
            result.Add("original_kind", new JsonValue.String(baseline.OriginalKind ?? ""));
            if (action == JournalCohort.FinalizeAction.Refuse)
            {
                result.Add("status", new JsonValue.String("refused"));
                result.Add("reason", new JsonValue.String(JournalCohort.FinalizeRefusal(
                    current, currentKind, baseline.OriginalValue, baseline.OriginalKind, refusal)));
                log("cohort finalization refused: " + ((JsonValue.String)result.Get("reason")).Value);
                return result;
            }

            bool restored = false;
            // Only Restore writes. Any other non-refusing action still goes through the same
            // read-back check, with restored_original false.
            if (action == JournalCohort.FinalizeAction.Restore)
            {
                key.SetValue(ValueName, baseline.OriginalValue, ParseKind(baseline.OriginalKind, baselinePath));
                restored = true;
            }

            string readback = CurrentValue(key);
            RegistryValueKind readbackKind;
            try
            {
                readbackKind = key.GetValueKind(ValueName);
            }
            catch (Exception error)
            {
                result.Add("status", new JsonValue.String("refused"));
                result.Add("reason", new JsonValue.String("the journal value's registry kind could not be read back: " +
                    error.Message + "; the records are retained"));
                return result;
            }
            // The kind is compared as its enum name against the text stored in the baseline, e.g.
            // "String" or "ExpandString".
            if (!string.Equals(readback, baseline.OriginalValue, StringComparison.Ordinal) || readbackKind.ToString() != baseline.OriginalKind)
            {
                result.Add("status", new JsonValue.String("refused"));
                result.Add(
                    "reason",
                    new JsonValue.String("the journal setting read back as \"" + readback + "\" (kind " + readbackKind +
                    ") instead of the original \"" + baseline.OriginalValue + "\" (kind " +
                    baseline.OriginalKind + "); the records are retained"));
                return result;
            }

            // Consume the evidence last: every proof and the restoration
            // read-back is done, so a crash before this point replays the
            // finalization.
            if (File.Exists(membersPath))
            {
                // Members are deleted before the baseline. A crash between the two leaves a
                // baseline with zero members, which a later finalization replays.
                File.Delete(membersPath);
            }
            File.Delete(baselinePath);
            result.Add("status", new JsonValue.String("finalized"));
            result.Add("restored_original", new JsonValue.Bool(restored));
            log(
                "cohort finalization " +
                (restored ? "restored" : "verified") +
                " the original journal value and kind and deleted the records (all recorded processes dead)");
            return result;
        }

        /// <summary>The serial launch gate's cohort check: while any cohort
        /// record exists, a serial export refuses with the typed
        /// `solidworks_launch` failure and the records are retained. The
        /// baseline is re-read and re-probed first so the refusal names the
        /// blocker; an unreadable baseline refuses with its own reason.</summary>
        internal static void RefuseCohortRecords(
            RegistryKey key,
            int year,
            Action<string> log)
        {
            string baselinePath = BaselinePath(year);
            string membersPath = MembersPath(year);
            string intentPath = IntentPath(year);
            RefuseOrphanRecords(baselinePath, membersPath, intentPath);
            if (!File.Exists(baselinePath))
            {
                return;
            }
            CohortBaseline baseline = ReadBaseline(baselinePath);
            List<CohortMemberRow> rows = ReadMembers(membersPath);
            // The baseline and member rows are read before a refusal, so an unreadable record
            // fails with its own reason instead of the generic one.
            string blocker = JournalCohort.ActiveCohortBlocker(baseline, rows, Probe);
            if (blocker == null)
            {
                // Even a fully dead cohort blocks a serial export; only finalization consumes the
                // records.
                blocker = "every recorded identity is dead, but complete owned-tree death is unproven";
            }
            // Every path that reaches here throws; a serial launch proceeds only when no cohort
            // record exists.
            throw new SwExportFailure("solidworks_launch", JournalCohort.CohortRecordsRefusal(blocker));
        }

        /// <summary>Cohort member or intent records without a baseline are an
        /// unexplained orphan: refuse rather than proceed or delete.</summary>
        private static void RefuseOrphanRecords(
            string baselinePath,
            string membersPath,
            string intentPath)
        {
            // An orphan is any member or intent file whose baseline is absent; a baseline alone is
            // not an orphan.
            if (!File.Exists(baselinePath) &&
                (File.Exists(membersPath) || File.Exists(intentPath)))
            {
                throw new SwExportFailure(
                    "cohort_journal",
                    "orphan cohort intent/member records exist without their baseline; the unknown state is retained");
            }
        }

        /// <summary>Whether a finalization receipt reports status finalized.</summary>
        private static bool IsFinalized(JsonValue.Object receipt)
        {
            JsonValue.String status = receipt.Get("status") as JsonValue.String;
            return status != null && status.Value == "finalized";
        }

        private static CohortLiveness Probe(CohortIdentity identity)
        {
            return ProcessIdentity.Probe(identity.Pid, identity.CreationFiletime);
        }

        /// <summary>Read and parse the cohort baseline, converting any
        /// read/parse failure into the typed fail-closed refusal.</summary>
        internal static CohortBaseline ReadBaseline(string path)
        {
            try
            {
                return JournalCohort.ParseBaseline(File.ReadAllText(path));
            }
            catch (JournalCohortError error)
            {
                throw new SwExportFailure(
                    "cohort_journal",
                    "the cohort baseline record at " + path + " is unreadable (" + error.Message +
                    "); refusing to touch the journal setting");
            }
            catch (Exception error)
            {
                throw new SwExportFailure(
                    "cohort_journal",
                    "the cohort baseline record at " + path + " could not be read: " + error.Message);
            }
        }

        /// <summary>Read the member records; a missing file is zero
        /// members and blank lines are skipped.</summary>
        internal static List<CohortMemberRow> ReadMembers(string path)
        {
            List<CohortMemberRow> rows = new List<CohortMemberRow>();
            if (!File.Exists(path))
            {
                return rows;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                // Whitespace-only lines are skipped. Any other line must parse, or the whole
                // record is refused.
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                try
                {
                    rows.Add(JournalCohort.ParseMemberRow(line));
                }
                catch (JournalCohortError error)
                {
                    // Only parse failures become the typed refusal; other exceptions pass through
                    // as they are.
                    throw new SwExportFailure(
                        "cohort_journal",
                        "a cohort member record at " + path + " is unreadable (" + error.Message +
                        "); refusing to touch the journal setting");
                }
            }
            return rows;
        }

        private static RegistryValueKind ParseKind(string kind, string baselinePath)
        {
            RegistryValueKind parsed;
            // Enum.TryParse also accepts numeric text and a comma list of names, not only the
            // single names written by ToString.
            if (Enum.TryParse(kind, out parsed))
            {
                return parsed;
            }
            throw new SwExportFailure(
                "cohort_journal",
                "the cohort baseline record at " + baselinePath +
                " holds an unknown registry kind \"" + kind + "\"");
        }

        private static void RequireJournalKey(RegistryKey key, string registryPath)
        {
            // A missing key and a missing value both refuse as a launch failure before anything is
            // written.
            if (key == null || Array.IndexOf(key.GetValueNames(), ValueName) < 0)
            {
                throw new SwExportFailure(
                    "solidworks_launch",
                    "SolidWorks journal setting unavailable at HKCU\\" + registryPath);
            }

            // DoNotExpandEnvironmentNames returns expandable text unexpanded, so the text compared
            // and restored is the stored form.
            if (!(key.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string))
            {
                throw new SwExportFailure(
                    "solidworks_launch",
                    "SolidWorks journal setting is not a readable string at HKCU\\" + registryPath);
            }
        }

        private static string CurrentValue(RegistryKey key)
        {
            // The "as string" cast yields null for non-string kinds instead of throwing.
            return key.GetValue(
                ValueName,
                null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        }

        private static bool Wait(Mutex mutex)
        {
            bool entered;
            try
            {
                // A holder that keeps the mutex for over five minutes makes the waiter refuse
                // instead of blocking indefinitely.
                entered = mutex.WaitOne(TimeSpan.FromMinutes(5));
            }
            catch (AbandonedMutexException)
            {
                // The prior owner process died while holding it. The OS grants
                // ownership to this waiter; continue under its normal release.
                entered = true;
            }

            if (!entered)
            {
                throw new SwExportFailure(
                    "solidworks_launch",
                    "timed out waiting to isolate the SolidWorks journal");
            }
            // The method never returns false: a timeout throws, so a caller's locked flag is true
            // whenever it is set.
            return true;
        }

        private void UnderMutex(Action action)
        {
            Mutex mutex = new Mutex(false, MutexName);
            bool locked = false;
            try
            {
                locked = Wait(mutex);
                action();
            }
            finally
            {
                if (locked)
                {
                    mutex.ReleaseMutex();
                }
                mutex.Dispose();
            }
        }

        private static void WriteAllText(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            // CreateNew throws if the file already exists, so a record is written once and never
            // overwritten. Flush(true) pushes the bytes to disk before the method returns.
            using (FileStream stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }
    }
}
