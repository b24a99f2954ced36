using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    /// <summary>The fallback chosen for one refused mate, with why, the occurrences to fix and
    /// the standing mates to release.</summary>
    public sealed class MateFallbackDecision
    {
        public MateFallbackKind Kind;
        public string Detail;
        public List<string> Fix = new List<string>();
        public List<string> ReleaseStanding = new List<string>();
    }
}
