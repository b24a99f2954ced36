using System;
using System.IO;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// What the <c>saveDrawing</c> step saves, as checkable decisions: pure string transforms over the
    /// plan's save path and names.
    /// </summary>
    public static class DrawingSaveTarget
    {
        /// <summary>The one drawing file format.  A plan's <c>drawing.savePath</c> must name one, and is
        /// matched case-insensitively.</summary>
        public const string Extension = ".slddrw";

        /// <summary>
        /// Splits a plan's drawing <c>savePath</c> into the directory and the drawing name the save creates.
        ///
        /// - the file must be a <em>drawing</em>: extension matched case-insensitively, and a savePath with
        ///   no usable file name is refused;
        /// - a path with no directory of its own has no place to save and is refused.
        /// </summary>
        public static bool TrySplit(string savePath, out string saveDir, out string drawingName, out string reason)
        {
            saveDir = null;
            drawingName = null;
            if (string.IsNullOrWhiteSpace(savePath))
            {
                reason = "savePath must name the .slddrw to create";
                return false;
            }
            // Relative paths are resolved against the current directory, so saveDir and every
            // refusal reason show an absolute path.
            var full = Path.GetFullPath(savePath);
            // ".SLDDRW" and ".slddrw" are both accepted.
            if (!string.Equals(Path.GetExtension(full), Extension, StringComparison.OrdinalIgnoreCase))
            {
                reason = "savePath must end in " + Extension + ": " + full;
                return false;
            }
            var name = Path.GetFileNameWithoutExtension(full);
            var dir = Path.GetDirectoryName(full);
            // "C:\out\.slddrw" has the right extension but an empty name, and is refused here.
            if (!IsDrawingName(name) || string.IsNullOrEmpty(dir))
            {
                reason = "savePath names no drawing file: " + full;
                return false;
            }
            saveDir = dir;
            drawingName = name;
            reason = null;
            return true;
        }

        /// <summary>Whether a name is non-blank and free of characters a file name cannot hold.</summary>
        public static bool IsDrawingName(string name)
        {
            return !string.IsNullOrWhiteSpace(name)
                && name.IndexOfAny(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*', '\0' }) < 0;
        }

        /// <summary>
        /// The name a drawing saves under: the plan's drawingName, else the linked model's own file name,
        /// else the plan name, with the drawing extension.
        /// </summary>
        public static string FileName(string drawingName, string linkedModelPath, string planName)
        {
            // Only null falls through: an empty drawingName is kept as is. (null,
            // "C:\m\bracket.sldprt", "p") gives "bracket.slddrw".
            return (drawingName
                ?? (linkedModelPath != null ? Path.GetFileNameWithoutExtension(linkedModelPath) : planName))
                + Extension;
        }
    }
}
