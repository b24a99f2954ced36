using System;
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// Progress the adapter can name while it is still running.
    /// </summary>
    public sealed class ExportProgress
    {
        public string Phase;
        public int StepIndex;
        public int StepCount;
        public int CompletedDocuments;
        public int TotalDocuments;
        public string StepName;
        public string Outcome;
        public string Detail;

        public static ExportProgress Of(string phase, string detail)
        {
            // Only phase and detail are set; every count and index stays 0.
            return new ExportProgress { Phase = phase, Detail = detail };
        }
    }

    /// <summary>One executed (or attempted) step.</summary>
    public sealed class StepRecord
    {
        public int Index;
        public string NodeId;
        public string Op;
        public string Name;
        /// <summary>
        /// A record that never runs reports Skipped.
        /// </summary>
        public StepOutcomeKind Outcome = StepOutcomeKind.Skipped;
        public string Reason;
        public double DurationMs;
        /// <summary>
        /// Lists start empty rather than null, so callers can add to them without checks.
        /// </summary>
        public List<CheckpointMismatch> Mismatches = new List<CheckpointMismatch>();
        /// <summary>Ids of every node whose output landmark this step measured.</summary>
        public string[] CoveredNodeIds = new string[0];
        public MeasuredState? Measured;
        public Checkpoint Expected;
        /// <summary>What the step observed but could not make a checkpoint of.</summary>
        public CheckpointDiagnostic CheckpointDiagnostic;
        public List<ProbeRecord> Probes = new List<ProbeRecord>();
        public List<BindingRecord> Bindings = new List<BindingRecord>();
        public List<string> RelationNotes = new List<string>();
        public List<string> Notes = new List<string>();
    }

    /// <summary>One probe of a finished feature.</summary>
    public sealed class ProbeRecord
    {
        public string Kind;
        public string Result;
        public double WorstDistanceMm;
        public string Detail;
    }

    /// <summary>One dimension's binding disposition as observed after the step.</summary>
    public sealed class BindingRecord
    {
        public string NodeId;
        public string Role;
        public string Status;
        public string Target;
        public string EquationText;
    }
}
