using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ElveVel.Executor.Core
{
    /// <summary>The identity of a source file an intake or append starts from: its SHA-256 as
    /// "sha256:" plus 64 lowercase hex digits, the form plans record.</summary>
    public static class IntakeSourceIdentity
    {
        public static string Sha256OfFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return "sha256:" + string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>Whether the file is still there with the recorded identity (ordinal compare).</summary>
        public static bool Matches(string path, string expectedSha256)
        {
            return expectedSha256 != null && File.Exists(path)
                && string.Equals(Sha256OfFile(path), expectedSha256, StringComparison.Ordinal);
        }
    }
}
