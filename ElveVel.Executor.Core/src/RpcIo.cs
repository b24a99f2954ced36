using System.IO;
using System.Text;

namespace ElveVel.Executor.Core
{
    public static class RpcIo
    {
        /// <summary>
        /// Opens a UTF-8 reader. The byte-order mark is intentionally allowed; every
        /// next compiler JSON value still starts at the first non-whitespace character.
        /// </summary>
        public static TextReader OpenReader(Stream stream)
        {
            // BOM detection is on, so a leading byte-order mark is consumed instead of being read
            // as text.
            return new StreamReader(stream, Encoding.UTF8, true);
        }

        /// <summary>Opens a synchronized UTF-8 writer with no byte-order mark.</summary>
        public static TextWriter OpenWriter(Stream stream)
        {
            // Synchronized so concurrent writes cannot interleave. AutoFlush pushes each write to
            // the stream at once, so the peer sees it without waiting for a buffer.
            return TextWriter.Synchronized(new StreamWriter(
                stream, new UTF8Encoding(false)) { AutoFlush = true });
        }
    }
}
