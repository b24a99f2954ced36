namespace ElveVel.Executor.Core
{
    /// <summary>How a refused mate is held without it.</summary>
    public enum MateFallbackKind
    {
        /// <summary>The group's other mates already imply the refused one: it is redundant, and
        /// the group holds its occurrences on the solved pose.</summary>
        DegenerateGroupPin,
        /// <summary>The occurrences stay pinned on their solved pose beside the standing mates;
        /// Fix names the occurrences to restore and fix, ReleaseStanding the standing mates that
        /// fixing leaves between fixed occurrences only.</summary>
        StandingPin,
        /// <summary>The refusal cannot be held per mate: the whole group falls back to fixed
        /// placement.</summary>
        StructuralFallback,
    }
}
