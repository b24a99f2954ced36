/*
 * Holds one build plan as plain public fields: its identity and schema, the source and document it
 * came from, its variables, steps, final checkpoints, assets, report hints and tolerances.
 */
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    /// <summary>One body of a component and its transform.</summary>
    public sealed class BodyMotionDefinition
    {
        public PlanBodyRef Body;
        public double[] Transform;
    }

    public sealed class BuildPlan
    {
        public string Schema;
        public string PlanId;
        public int LoweringVersion;
        public PlanSource Source;
        public string StructureDigest;
        public PlanDocument Document;
        public PlanVariable[] Variables;
        public PlanStep[] Steps;
        public Checkpoint FinalCheckpoint;
        public PlacementCheckpoint FinalPlacementCheckpoint;
        public PlanAsset[] Assets;
        public PlanReportHints ReportHints;
        public PlanTolerances Tolerances;
        /// <summary>
        /// Stays "preserve" unless code assigns another mode.
        /// </summary>
        public string ParameterMode = "preserve";
        /// <summary>
        /// Components and Notes start as empty arrays, so they can be enumerated with no null check
        /// until code assigns null.
        /// </summary>
        public IReadOnlyList<AssemblyComponent> Components = new AssemblyComponent[0];
        public IReadOnlyList<string> Notes = new string[0];
    }
}
