/*
 * Declares the data of a simple hole: its support face, frame, center drivers and diameter, plus
 * an End and a ReverseEnd, each with its own end condition name and code, depth and draft
 * settings.
 */
namespace ElveVel.Executor.Core
{
    /// <summary>One end of a simple hole.</summary>
    public sealed class SwSimpleHoleEndDefinition
    {
        public string EndConditionName;
        public int EndCondition;
        public Driver Depth;
        public Driver DraftAngle;
        /// <summary>
        /// Draft settings are kept per end, so the two ends of one hole can differ.
        /// </summary>
        public bool DraftWhileExtruding;
        public bool DraftOutward;
        public bool ReverseOffset;
        public bool TranslateSurface;
    }

    public sealed class SwSimpleHoleDefinition
    {
        public FaceProbe Support;
        public Frame Frame;
        public Driver[] Center;
        public Driver Diameter;
        public SwSimpleHoleEndDefinition End;
        public SwSimpleHoleEndDefinition ReverseEnd;
        public bool FlipSideToCut;
        public bool ReverseDirection;
        public bool FeatureScope;
        public bool AutoSelect;
        public bool AssemblyFeatureScope;
        public bool AutoSelectComponents;
        public bool PropagateFeatureToParts;
    }
}
