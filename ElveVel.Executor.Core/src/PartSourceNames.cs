using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ElveVel.Executor.Core
{
    // The save filenames of imported part documents, allocated so two distinct digests can
    // never share one save filename in one export directory. A name is the sanitized document
    // stem; a Windows reserved device name such as NUL or COM1 gets a leading underscore, and
    // case-insensitive equality with a name already in use suffixes it with -2, -3, ...
    // One digest always returns the spelling it was first allocated.
    public sealed class PartSourceNames
    {
        readonly HashSet<string> _used;
        readonly Dictionary<string, string> _byDigest = new Dictionary<string, string>(System.StringComparer.Ordinal);

        public PartSourceNames(System.Collections.Generic.IEnumerable<string> reservedNames)
        {
            // Names passed in count as taken, compared case-insensitively as Windows paths are, so
            // "Base.SLDPRT" blocks "base.sldprt".
            _used = new HashSet<string>(reservedNames, System.StringComparer.OrdinalIgnoreCase);
        }

        public static string Stem(string name)
        {
            // Null becomes empty; path-invalid and control characters become underscores before
            // any trimming.
            var stem = Regex.Replace(name ?? "", "[<>:\"/\\\\|?*\\x00-\\x1f]", "_").Trim().TrimEnd('.', ' ');
            if (stem.EndsWith(".sldprt", System.StringComparison.OrdinalIgnoreCase))
            {
                stem = stem.Substring(0, stem.Length - ".sldprt".Length);
            }
            stem = stem.TrimEnd('.', ' ');
            if (stem.Length == 0)
            {
                stem = "part";
            }
            if (Regex.IsMatch(stem, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase))
            {
                stem = "_" + stem;
            }
            // The 100-character cut can end on a dot or space, so trim again; a -N suffix is added
            // after this cut.
            return stem.Substring(0, System.Math.Min(stem.Length, 100)).TrimEnd('.', ' ');
        }

        public string Allocate(string digest, string documentName)
        {
            // A repeated digest reuses its first name and takes no further name from the used set.
            if (_byDigest.TryGetValue(digest, out var existing))
            {
                return existing;
            }

            var stem = Stem(documentName);
            var candidate = stem + ".sldprt";
            var suffix = 2;
            // Add fails on a taken name: with "base.sldprt" taken this yields "base-2.sldprt",
            // then "base-3.sldprt".
            while (!_used.Add(candidate))
            {
                candidate = stem + "-" + suffix.ToString() + ".sldprt";
                suffix += 1;
            }
            _byDigest.Add(digest, candidate);
            return candidate;
        }
    }
}
