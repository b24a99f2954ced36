using System.Text.RegularExpressions;

namespace ElveVel.Executor.Core
{
    /// <summary>Recognises a private per-worker journal folder path.</summary>
    public static class JournalIsolation
    {
        private static readonly Regex Private = new Regex(
            @"[\\/]journal-[0-9a-f]{32}[\\/]?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>True when the value ends in a journal-&lt;32 hex&gt; folder,
        /// optionally followed by one separator.</summary>
        public static bool IsPrivateJournalFolder(string value)
        {
            // Trimmed first, so surrounding whitespace is ignored. Hex digits match in either
            // case, and exactly 32 are needed, so a 31-digit folder name does not match.
            return value != null && Private.IsMatch(value.Trim());
        }
    }
}
