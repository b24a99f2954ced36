/*
 * Runs the file checks that must pass before an in-place part update or an append into an imported
 * part. Each check returns null when the operation may go ahead, or a SwFileRefusal with a stable
 * error kind and a message that names the action to take. The checks run in order and the first
 * failure wins. Both paths end in Unwritable, which opens the file for reading and writing to find
 * out whether it is locked or read-only.
 */
using System;
using System.IO;

namespace ElveVel.Executor.Core
{
    /// <summary>A file-safety precondition failure with its stable error kind and a
    /// detail that names the compensating action.</summary>
    public sealed class SwFileRefusal
    {
        /// <summary>
        /// Stable kinds such as "target_locked" or "source_mismatch" that callers can branch on.
        /// Detail is the text meant for people.
        /// </summary>
        public readonly string ErrorKind;
        public readonly string Detail;
        public SwFileRefusal(string errorKind, string detail) { ErrorKind = errorKind; Detail = detail; }
    }

    /// <summary>The file-safety preconditions of the update/append path: an in-place
    /// target and a part's own file must be writable.</summary>
    public static class SwFileChecks
    {
        /// <summary>Whether a plan may update in place: plans in evaluated parameter mode may not.</summary>
        public static SwFileRefusal UpdateTarget(BuildPlan plan, string targetPath)
        {
            // Evaluated mode is refused before the document kind or the path is looked at.
            if (plan.ParameterMode == "evaluated")
                return new SwFileRefusal("evaluated_parameter_mode", "this native export contains "
                    + "evaluated dimensions without DSL parameter connections; export a fresh copy "
                    + "to apply DSL parameter changes");
            return UpdateTarget(plan.Document.Kind, targetPath);
        }

        public static SwFileRefusal UpdateTarget(string documentKind, string targetPath)
        {
            // Any other kind, null included, is a generic precondition failure.
            if (documentKind != "assembly" && documentKind != "part")
                return new SwFileRefusal("precondition", "unknown document kind " + documentKind);
            if (documentKind == "assembly")
                return new SwFileRefusal("assembly_update_unsupported", "in-place updates of assembly exports"
                    + " are not part of M6; export a fresh folder instead");
            string full = Path.GetFullPath(targetPath);
            if (!File.Exists(full))
                return new SwFileRefusal("document_open", "target file does not exist: " + full);
            // The extension check ignores case, so ".SLDPRT" passes.
            if (!string.Equals(Path.GetExtension(full), ".sldprt", StringComparison.OrdinalIgnoreCase))
                return new SwFileRefusal("document_open", "target is not a .sldprt: " + full);
            return Unwritable(full, "the file cannot be written");
        }

        /// <summary>Whether an imported part may be stepped into: present, still the geometry
        /// the plan recorded, and writable when appended in place.</summary>
        public static SwFileRefusal AppendSource(string sourcePath, string savePath, bool inPlace,
            string expectedSha256)
        {
            string full = Path.GetFullPath(sourcePath);
            if (!File.Exists(full))
                return new SwFileRefusal("source_missing", "the imported part is gone: " + full);
            if (!string.Equals(Path.GetExtension(full), ".sldprt", StringComparison.OrdinalIgnoreCase))
                return new SwFileRefusal("source_invalid", "the append source is not a .sldprt: " + full);
            // Only a copying append needs a destination different from the source. The full paths
            // are compared without regard to case.
            if (!inPlace && string.Equals(full, Path.GetFullPath(savePath), StringComparison.OrdinalIgnoreCase))
                return new SwFileRefusal("destination_is_source", "an appended copy cannot replace the imported"
                    + " part; choose another destination or use in-place append");
            // The whole file is hashed and compared ordinally with the recorded digest before
            // writability is checked.
            string digest = IntakeSourceIdentity.Sha256OfFile(full);
            if (!string.Equals(digest, expectedSha256, StringComparison.Ordinal))
                return new SwFileRefusal("source_mismatch", "the part changed since it was imported (plan "
                    + "recorded " + expectedSha256 + ", the file is " + digest
                    + "); re-import it and run again");
            // A copying append only reads the source, so it needs no write access to it.
            if (!inPlace) return null;
            return Unwritable(full, "the part cannot be written");
        }

        public static SwFileRefusal Unwritable(string path, string what)
        {
            try
            {
                // FileMode.Open never creates a file. The sharing flags let the probe succeed when
                // other handles hold the file open with sharing, and the empty block closes it at
                // once without writing.
                using (FileStream probe = new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.ReadWrite | FileShare.Delete))
                { }
                return null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return new SwFileRefusal("target_locked", what + " (" + e.Message + ") - close it in"
                    + " SolidWorks, or clear its read-only flag, and try again: " + path);
            }
        }
    }
}
