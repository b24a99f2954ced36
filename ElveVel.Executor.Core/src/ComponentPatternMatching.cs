using System;
using System.IO;

namespace ElveVel.Executor.Core
{
    /// <summary>Rules for pairing the components a native component pattern produced with the
    /// plan's pattern instances.</summary>
    public static class ComponentPatternMatching
    {
        /// <summary>
        /// Whether a component shows the same model as the pattern seed: the same document (full
        /// paths compared ignoring letter case) in the same configuration. An unreadable path
        /// never matches.
        /// </summary>
        public static bool SameModel(string seedPath, string seedConfiguration, string path, string configuration)
        {
            if (string.IsNullOrEmpty(seedPath) || string.IsNullOrEmpty(path)) return false;
            if (!string.Equals(Normalised(seedPath), Normalised(path), StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals(seedConfiguration ?? "", configuration ?? "", StringComparison.Ordinal);
        }

        private static string Normalised(string path)
        {
            // A path that cannot be normalised is compared as given.
            try { return Path.GetFullPath(path); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { return path; }
        }
    }
}
