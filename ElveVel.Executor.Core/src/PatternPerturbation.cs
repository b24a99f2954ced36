using System.IO;
using System.Runtime.Versioning;

namespace ElveVel.Executor.Core
{
    // Whether a save path is the document's own path: the full paths are compared
    // case-insensitively.
    public static class PatternPerturbation
    {
        public static bool IsInPlace(string path, string savePath)
        {
            // GetFullPath resolves relative and ".." segments first, so two spellings of one file
            // compare equal.
            return string.Equals(
                Path.GetFullPath(path),
                Path.GetFullPath(savePath),
                System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
