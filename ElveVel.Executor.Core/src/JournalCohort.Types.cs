using System;
using System.Globalization;

namespace ElveVel.Executor.Core
{
    /// <summary>A process identity: the pid pinned by its creation filetime,
    /// so a recycled pid never matches an older record.</summary>
    public sealed class CohortIdentity
    {
        public int Pid;
        public long CreationFiletime;

        /// <summary>The identity as the refusal prose names it.</summary>
        public string Describe()
        {
            return "pid " + Pid.ToString(CultureInfo.InvariantCulture) + ", creation filetime " +
                CreationFiletime.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>What a probe of a (pid, creation filetime) identity found.</summary>
    public enum CohortLiveness
    {
        /// <summary>No process has the pid, its creation time differs, or it has exited.</summary>
        Absent,
        /// <summary>The very process of the identity is still running.</summary>
        Running,
        /// <summary>The probe could not decide, for example access was denied.</summary>
        Unavailable,

        // The names the callers use for the same outcomes.
        Alive = Running,
        AliveExitCode = Running,
        SameProcess = Running,
        Unknown = Unavailable
    }

    /// <summary>cohort.json: the journal setting's original value and registry
    /// kind, the owner that recorded them and the cohort key.</summary>
    public sealed class CohortBaseline
    {
        public int Version;
        public string OriginalValue;
        public string OriginalKind;
        public CohortIdentity Owner;
        public string CohortKey;
        public string CreatedUtc;
    }

    /// <summary>The runner's intent record: the cohort key digest, the runner
    /// identity and the job it runs.</summary>
    public sealed class CohortIntent
    {
        public int Version;
        public string CohortKeySha256;
        public CohortIdentity Runner;
        public string JobName;
        public string CreatedUtc;
    }

    /// <summary>The runner's launch intent binding one worker process to its
    /// cohort in the role "worker" or "finalize".</summary>
    public sealed class WorkerLaunchIntent
    {
        public int Version;
        public string CohortKeySha256;
        public CohortIdentity Runner;
        public CohortIdentity Worker;
        public string Role;
        public string PreFinalizerDrainedUtc;
        public string CreatedUtc;
    }

    /// <summary>One registry or drained line: a "member" with its private
    /// journal directory, or the "sw" instance a member started.</summary>
    public sealed class CohortMemberRow
    {
        public string Kind;
        public CohortIdentity Identity;
        public string JournalDir;
    }

    /// <summary>Thrown for a cohort record that is malformed or of an unknown
    /// version.</summary>
    public sealed class JournalCohortError : Exception
    {
        public JournalCohortError(string message) : base(message)
        {
        }
    }
}
