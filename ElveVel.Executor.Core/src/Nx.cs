using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ElveVel.Executor.Core
{
    //! NX discovery + the install-proof translation functions.  All of this
    //  is PURE: the registry side effects (and Win32-VersionInfo lookup) are
    //  injected by the Windows Executor, so the rules are testable on Linux.

    /// <summary>NX installs ElveVel can find, latest-usable-first.</summary>
    public static class NxDiscovery
    {
        /// <summary>The registry keys NX records itself under.  UGII_BASE_DIR
        //  is the discovery key; INSTALLDIR is the fallback.</summary>
        public const string RegistryPath = @"SOFTWARE\Siemens";

        //! The "qualified" NX releases: the set ElveVel has been
        //  verified against.
        public static readonly IReadOnlyList<string> QualifiedReleases =
            new string[] { "2606" };

        /// <summary>Installs from registry entries + injected probes, best
        //  release first (ties: the lower key first - deterministic).</summary>
        public static IReadOnlyList<NxInstall> Discover(
            IEnumerable<NxRegistryKey> keys,
            Func<string, bool> fileExists,
            Func<string, string> fileVersion)
        {
            List<NxInstall> found = new List<NxInstall>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The keys are sorted before deduplication, so when two keys name the same directory,
            // the ordinally lower key is the one kept.
            foreach (NxRegistryKey key in (keys ?? Enumerable.Empty<NxRegistryKey>()).OrderBy(k => k.Name, StringComparer.Ordinal))
            {
                // INSTALLDIR is read only when UGII_BASE_DIR is absent (null), not when it is
                // blank. A blank value trims to empty and the key is skipped.
                string baseDir = key.Value("UGII_BASE_DIR") ?? key.Value("INSTALLDIR");
                if (baseDir == null)
                    continue;
                // Trailing separators are trimmed so "C:\NX\" and "C:\NX" count as one install;
                // the set compares paths case-insensitively.
                baseDir = baseDir.TrimEnd('\\', '/');
                if (baseDir.Length == 0 || !seen.Add(baseDir))
                    continue;
                string journal = baseDir + @"\NXBIN\run_journal.exe";
                if (!fileExists(journal))
                    continue;   // registered but not an NX install (yet)
                string release = fileVersion(baseDir + @"\NXBIN\ugraf.exe");
                // A blank version becomes a null release, so Major is null and the install is
                // never qualified.
                release = string.IsNullOrWhiteSpace(release) ? null : release.Trim();
                string major = NxDiscovery.Major(release);
                found.Add(new NxInstall
                {
                    Key = key.Name,
                    BaseDir = baseDir,
                    RunJournal = journal,
                    Release = release,
                    Major = major,
                    LicenseServer = key.Value("LICENSESERVER"),
                    Qualified = major != null && NxDiscovery.QualifiedReleases.Contains(major)
                });
            }
            return found.OrderByDescending(i => i, ReleaseComparer.Instance).ToList();
        }

        /// <summary>The install ElveVel should use: the newest qualified
        //  one (install/PROTOCOL.md §2.1), or null - the refusal case.</summary>
        public static NxInstall Default(IReadOnlyList<NxInstall> installs)
        {
            // Default can receive any list, not just Discover's sorted output, so it sorts again.
            return installs.Where(i => i.Qualified)
                .OrderByDescending(i => i, ReleaseComparer.Instance)
                .FirstOrDefault();
        }

        /// <summary>The refusal error for an install list (null when a
        //  default exists).</summary>
        public static NxFailure Refusal(IReadOnlyList<NxInstall> installs)
        {
            if (Default(installs) != null)
                return null;
            // Registry keys without NXBIN\run_journal.exe never reach the list, so a machine with
            // only such keys is reported as not installed.
            if (installs.Count == 0)
                return new NxFailure(NxErrorKinds.NotInstalled,
                    "NX is not installed on this computer: no NX install with NXBIN\\run_journal.exe" +
                    " was found under HKLM\\" + RegistryPath + ".");
            string found = string.Join(", ", installs.Select(i => (i.Release ?? "unknown release") + " (" + i.BaseDir + ")"));
            return new NxFailure(NxErrorKinds.VersionUnsupported,
                "This NX release is not supported: found " + found + "; ElveVel supports NX " +
                string.Join(", ", NxDiscovery.QualifiedReleases) + ".");
        }

        /// <summary>The shared install-discovery object (install/PROTOCOL.md §7.2).</summary>
        public static JsonValue.Object ToJson(IReadOnlyList<NxInstall> installs)
        {
            JsonValue.Object o = new JsonValue.Object();
            JsonValue.Array arr = new JsonValue.Array();
            foreach (NxInstall i in installs)
                arr.Add(i.ToJson());
            o.Add("installs", arr);
            NxInstall def = Default(installs);
            // The default is identified by its registry key name, not its directory. It is JSON
            // null in the refusal case.
            o.Add("default_install", def != null ? (JsonValue)new JsonValue.String(def.Key) : new JsonValue.Null());
            JsonValue.Array qual = new JsonValue.Array();
            foreach (string q in NxDiscovery.QualifiedReleases)
                qual.Add(new JsonValue.String(q));
            o.Add("qualified_releases", qual);
            return o;
        }

        /// <summary>from nx status: availability plus the install list and
        //  the structured error_kind/error_detail (protocol §8) when not.</summary>
        public static JsonValue.Object StatusJson(IReadOnlyList<NxInstall> installs)
        {
            JsonValue.Object o = new JsonValue.Object();
            NxFailure fail = Refusal(installs);
            // The error_kind and error_detail fields appear only when available is false.
            o.Add("available", new JsonValue.Bool(fail == null));
            if (fail != null)
            {
                o.Add("error_kind", new JsonValue.String(fail.ErrorKind));
                o.Add("error_detail", new JsonValue.String(fail.Message));
            }
            foreach (KeyValuePair<string, JsonValue> kv in NxDiscovery.ToJson(installs).Items)
                o.Add(kv.Key, kv.Value);
            return o;
        }

        /// <summary>The numeric release key: the leading NX-version group of
        //  the NXBIN ProductVersion - "2604.5.0.7002" -> "2604".  Null when
        //  it cannot be parsed as an NX release.</summary>
        public static string Major(string release)
        {
            if (string.IsNullOrEmpty(release))
                return null;
            int dot = release.IndexOf('.');
            string head = dot < 0 ? release : release.Substring(0, dot);
            // Only ASCII digits are accepted. "2604.5.0.7002" gives "2604", while ".5" and "v2604"
            // give null.
            if (head.Length == 0 || !head.All(c => c >= '0' && c <= '9'))
                return null;
            return head;
        }

        /// <summary>Orders installs by release, numerically per dotted
        //  group ("2604.5" < "2606" < "2606.5"); the key breaks exact
        //  release ties.</summary>
        private sealed class ReleaseComparer : IComparer<NxInstall>
        {
            public static readonly ReleaseComparer Instance = new ReleaseComparer();

            public int Compare(NxInstall a, NxInstall b)
            {
                long[] pa = Parts(a.Release);
                long[] pb = Parts(b.Release);
                int n = Math.Max(pa.Length, pb.Length);
                for (int i = 0; i < n; i++)
                {
                    // A missing group counts as -1, so "2606" sorts below "2606.0". An unparseable
                    // release has no groups and sorts below every parsed one.
                    long va = i < pa.Length ? pa[i] : -1;
                    long vb = i < pb.Length ? pb[i] : -1;
                    if (va != vb)
                        return va.CompareTo(vb);
                }
                // On an exact release tie the arguments are swapped, so the lower key compares as
                // greater and comes first under the descending sorts.
                return string.CompareOrdinal(b.Key, a.Key);
            }

            private static long[] Parts(string release)
            {
                if (NxDiscovery.Major(release) == null)
                    return new long[0];
                List<long> parts = new List<long>();
                foreach (string seg in release.Split('.'))
                {
                    long n;
                    // NumberStyles.None rejects signs and whitespace. Parsing stops at the first
                    // non-numeric or overflowing group, so "2606.5a.1" compares as 2606 alone.
                    if (!long.TryParse(seg, NumberStyles.None, CultureInfo.InvariantCulture, out n))
                        break;
                    parts.Add(n);
                }
                return parts.ToArray();
            }
        }
    }

    /// <summary>Error kinds ElveVel classifies (install/PROTOCOL.md §8).</summary>
    public static class NxErrorKinds
    {
        public const string NotInstalled = "nx_not_installed";
        public const string VersionUnsupported = "nx_version_unsupported";
        public const string Launch = "nx_launch";
        public const string License = "nx_license";
        public const string Hung = "nx_hung";
        public const string EngineCrashed = "nx_engine_crashed";
        public const string EngineError = "nx_engine_error";
        public const string ManagedModeUnsupported = "nx_managed_mode_unsupported";
        // The neutral NX-error classifications (protocol §8) - documented so
        //  ElveVel never maps them to generic engine_error.
        public const string NotAnNxPart = "nx_not_an_nx_part";
        public const string StudentEditionData = "nx_student_edition_data";
        public const string DrawingOnlyPart = "nx_drawing_only_part";
        /// <summary>The command's preconditions do not hold (already has the
        //  attribute defined, part is fully constrained, ...).</summary>
        public const string Precondition = "precondition";
        public const string StepFailed = "step_failed";
        public const string VerifyFailed = "verify_failed";
        public const string SaveFailed = "save_failed";
        //! enforce_version refused the file: written by a newer ElveVel
        //  (or any future Tools behavior change).  install/PROTOCOL.md §10.4.
        public const string StampVersionUnsupported = "stamp_version_unsupported";
        //! install/auto-update only, protocol §5.1/§10.5: the staged bytes'
        //  SHA-256 does not match the manifest's build.sha256 (or the staged
        //  file is missing) - the candidate is never reached, the previous
        //  install was never touched.
        public const string SourceMismatch = "source_mismatch";
        //! NX holds the target's part lock (Executor.Protocol.md sec. 12.4,
        //  error vocabulary): the part is open in NX, any session.  The user
        //  closes it and retries.
        //  copy-part / rename-part only.
        public const string TargetLocked = "target_locked";
        //! copy-part / rename-part source validation (Executor.Protocol.md
        //  sec. 12.4): the source path doesn't end in .prt.  Refused
        //  BEFORE any engine work - no session, no NX launch.
        public const string SourceNotPart = "source_not_part";
        //! copy-part / rename-part source validation: the source file
        //  doesn't exist.  Same refusal-before-work as source_not_part.
        public const string SourceMissing = "source_missing";
        //! copy-part / rename-part target validation: destination resolves
        //  to the same file as source.
        public const string DestinationIsSource = "destination_is_source";
        //! copy-part / rename-part refused: the source has NX history.
        public const string HistoryFree = "nx_history_free";

        /// <summary>The error kinds an engine run can report.</summary>
        public static readonly IReadOnlyCollection<string> Engine = new HashSet<string>(StringComparer.Ordinal)
        {
            NxErrorKinds.EngineError,
            NxErrorKinds.EngineCrashed,
            NxErrorKinds.License,
            NxErrorKinds.VersionUnsupported,
            NxErrorKinds.ManagedModeUnsupported,
            NxErrorKinds.NotAnNxPart,
            NxErrorKinds.StudentEditionData,
            NxErrorKinds.DrawingOnlyPart,
            NxErrorKinds.Precondition,
            NxErrorKinds.StepFailed,
            NxErrorKinds.VerifyFailed,
            NxErrorKinds.SaveFailed,
            NxErrorKinds.StampVersionUnsupported,
            NxErrorKinds.SourceMismatch,
            NxErrorKinds.TargetLocked,
            NxErrorKinds.SourceNotPart,
            NxErrorKinds.SourceMissing,
            NxErrorKinds.DestinationIsSource,
            NxErrorKinds.HistoryFree
        };
    }

    /// <summary>A structured NX error leg (Executor.Protocol.md sec. 8.1) -
    //  ErrorKind is one of the NxErrorKinds entries.</summary>
    public sealed class NxFailure : Exception
    {
        public readonly string ErrorKind;
        public NxFailure(string errorKind, string message) : base(message)
        {
            this.ErrorKind = errorKind;
        }
    }

    /// <summary>The outcome of one NX run: the result object on success,
    //  otherwise the structured error with its diagnostics.</summary>
    public sealed class NxOutcome
    {
        public bool Ok;
        public JsonValue.Object Result;
        public string ErrorKind;
        public string Message;
        public string Traceback;
        public string SyslogPath;
        public double Seconds;

        public NxFailure Failure()
        {
            // On success ErrorKind and Message are ignored and no failure is produced.
            return Ok ? null : new NxFailure(ErrorKind, Message);
        }
    }

    /// <summary>The watchdog's progress model (install/PROTOCOL.md §7.1):
    //  the journal's event stream.</summary>
    public sealed class NxProgress
    {
        public bool Started;
        public int? EnginePid;
        public bool Finished;
        public DateTime? LastEventUtc;
        public int TornLines;
        public readonly List<JsonValue.Object> Events = new List<JsonValue.Object>();

        /// <summary>The diagnostic's "last NX event" rendering: the kind plus
        //  the scalar fields (handler/step/class/command/verb/detail).</summary>
        public string LastEventSummary()
        {
            if (Events.Count == 0)
                return "none";
            JsonValue.Object e = Events[Events.Count - 1];
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, JsonValue> kv in e.Items)
            {
                // The t and seq fields are left out, and only string and number fields are
                // rendered. For example, {"event":"step","step":3,"t":…} becomes "event=step
                // step=3". An event with no renderable fields gives an empty string.
                if (kv.Key == "t" || kv.Key == "seq")
                    continue;
                if (kv.Value is JsonValue.String || kv.Value is JsonValue.Number)
                {
                    if (sb.Length > 0)
                        sb.Append(' ');
                    sb.Append(kv.Key).Append('=');
                    JsonValue.String s = kv.Value as JsonValue.String;
                    sb.Append(s != null ? s.Value : Json.WriteNumber(((JsonValue.Number)kv.Value).Value, false));
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>The staleness decision (install/PROTOCOL.md §7.1): hung =
    //  no journal event for the stale limit, where a long_call event's
    //  allow_seconds extends the expected silence (capped at
    //  MaxAllowSeconds).  Pure state + one time input, so the invariants
    //  are testable: any new progress event resets the clock.</summary>
    public sealed class NxWatchdog
    {
        public const int DefaultStaleSeconds = 300;
        public const int MaxAllowSeconds = 2400;
        private readonly int _staleSeconds;
        private DateTime _lastProgressUtc;
        private int _events;
        private int _limitSeconds;

        public NxWatchdog(DateTime launchUtc, int staleSeconds = DefaultStaleSeconds)
        {
            // A zero or negative limit would make every check report hung immediately, so it is
            // rejected here.
            if (staleSeconds <= 0)
                throw new ArgumentOutOfRangeException("staleSeconds", "the stale limit must be positive");
            _staleSeconds = staleSeconds;
            _limitSeconds = staleSeconds;
            // The clock starts at launch, so a run that never emits an event is judged hung after
            // the stale limit from launch.
            _lastProgressUtc = launchUtc;
        }

        /// <summary>Null while the run is alive; an nx_hung failure once the
        //  limit (stale, or the newest long_call's allowance) has passed.</summary>
        public NxFailure Check(DateTime nowUtc, NxProgress progress)
        {
            // Progress is detected by the event count growing, not by event content, and the clock
            // restarts at the Check time that first sees it, not at the event's own timestamp.
            if (progress != null && progress.Events.Count > _events)
            {
                _events = progress.Events.Count;
                _lastProgressUtc = nowUtc;
                // Only the newest event sets the limit, so several events arriving between checks
                // count as one, and any later event that is not a long_call drops back to the
                // stale limit.
                _limitSeconds = LimitAfter(progress.Events[progress.Events.Count - 1]);
            }
            double silentSeconds = (nowUtc - _lastProgressUtc).TotalSeconds;
            // The comparison is strict, so the run is declared hung exactly at the limit. The
            // failure keeps being returned on every later check until a new event arrives.
            if (silentSeconds < _limitSeconds)
                return null;
            return new NxFailure(NxErrorKinds.Hung,
                "NX stopped responding and was killed: no progress for " + _limitSeconds +
                " s (last engine event: " + (progress == null ? "none" : progress.LastEventSummary()) + ").");
        }

        private int LimitAfter(JsonValue.Object newest)
        {
            JsonValue kind;
            if (!newest.TryGet("event", out kind) || !(kind is JsonValue.String) || ((JsonValue.String)kind).Value != "long_call")
                return _staleSeconds;
            JsonValue allow;
            if (!newest.TryGet("allow_seconds", out allow) || !(allow is JsonValue.Number) ||
                double.IsNaN(((JsonValue.Number)allow).Value) || double.IsInfinity(((JsonValue.Number)allow).Value))
                return _staleSeconds;
            // The allowance is rounded up and clamped to the range from the stale limit to
            // MaxAllowSeconds, so a long_call can only lengthen the silence, never shorten it.
            // With the default 300, allow_seconds 600.2 gives 601, 100 gives 300, 5000 gives 2400,
            // and a negative value gives 300.
            double grace = Math.Ceiling(((JsonValue.Number)allow).Value);
            return (int)Math.Max(_staleSeconds, Math.Min(MaxAllowSeconds, grace));
        }
    }
}
