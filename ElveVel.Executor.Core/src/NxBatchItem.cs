using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    /// <summary>One parsed nx_batch_request.v1 item (NxBatch.ParseRequest). Paths are absolute;
    /// only the fields of the item's kind are set. Bundle is filled by the per-item check once
    /// the bundle has been verified.</summary>
    public sealed class NxBatchItem
    {
        public string Id;
        /// <summary>export, update, perturb or capture.</summary>
        public string Kind;
        /// <summary>export and update.</summary>
        public string BundleDir;
        /// <summary>export.</summary>
        public string SavePath;
        /// <summary>update.</summary>
        public string TargetPath;
        /// <summary>perturb and capture: the request's path.</summary>
        public string PartPath;
        /// <summary>perturb.</summary>
        public string Expression;
        /// <summary>perturb; 0 for other kinds.</summary>
        public double Value;
        public string RunDir;
        public NxBundle Bundle;
    }

    /// <summary>What one NX session of a batch left behind: its run directory, outcome, every
    /// engine event it streamed, the engine's pid, its clocks and its syslog text.</summary>
    public sealed class NxBatchSessionRun
    {
        public string RunDir;
        public NxOutcome Outcome;
        public readonly List<JsonValue.Object> Events = new List<JsonValue.Object>();
        /// <summary>From the first started event; null when none arrived.</summary>
        public int? Pid;
        public double Seconds;
        /// <summary>Seconds until the started event (the whole session when none arrived).</summary>
        public double StartupSeconds;
        /// <summary>Every syslog of the session's run directory; null when none was read.</summary>
        public string SyslogText;
    }
}
