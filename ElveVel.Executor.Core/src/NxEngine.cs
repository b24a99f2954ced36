/*
 * Runs an NX engine job through files in a run directory. It checks the directory and writes the
 * request document, chooses a launch path the current code page can carry, quotes the command-line
 * arguments and prepares the environment. While the engine runs, ReadProgress and ParseProgress
 * turn its append-only progress lines into an NxProgress. Once it stops, ReadOutcome combines that
 * progress with result.json and an optional watchdog failure to pick one NxOutcome, and every
 * outcome carries the newest syslog path. Digest fingerprints the engine's Python sources, and the
 * closing classes only carry bundle, discovery and launch data.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ElveVel.Executor.Core
{
    public static class NxEngine
    {
        public const int Version = 1;

        public const string RequestSchema = "nx_engine_request.v1";
        public const string ResultSchema = "nx_engine_result.v1";
        public const string RequestFile = "request.json";
        public const string ProgressFile = "progress.jsonl";
        public const string ResultFile = "result.json";
        public const string DirectoryName = "nx_engine";
        public const string MainScript = "main.py";
        public const string AliveMethod = "nx.alive";

        /// <summary>
        /// Win32 flag that stops WideCharToMultiByte from substituting look-alike characters, so a
        /// lossy mapping counts as unrepresentable instead of silently changing the path.
        /// </summary>
        const uint WC_NO_BEST_FIT_CHARS = 0x400;

        /// <summary>
        /// On success this returns the length written without the terminator. If the buffer is too
        /// small it returns the size needed, and on failure it returns 0.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern uint GetShortPathNameW(string longPath, StringBuilder shortPath, uint capacity);

        [DllImport("kernel32.dll")]
        static extern uint GetACP();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int WideCharToMultiByte(uint codePage, uint flags, [MarshalAs(UnmanagedType.LPWStr)] string wide, int wideLength, byte[] multi, int multiLength, IntPtr defaultChar, out int usedDefaultChar);

        // =========================================================================================
        // Request
        // =========================================================================================

        /// <summary>Builds the document for one engine request.</summary>
        public static string RequestJson(string method, JsonValue.Object parameters)
        {
            // A method name is required because the engine dispatches on it. Parameters, by
            // contrast, may be null.
            if (string.IsNullOrEmpty(method)) throw new ArgumentException("an engine method is required", "method");

            var request = new JsonValue.Object();
            request.Add("schema", new JsonValue.String(RequestSchema));
            request.Add("method", new JsonValue.String(method));
            // A null parameter object becomes an empty object, so "params" is always present in
            // the request.
            request.Add("params", parameters != null ? (JsonValue)parameters : new JsonValue.Object());
            // The version is written as an integer, which matches the IsInteger check
            // InvalidResult applies to the echoed engine_version.
            request.Add("engine_version", new JsonValue.Number((double)Version, true, false));
            return Json.Write(request);
        }

        public static string WriteRequest(string runDir, string method, JsonValue.Object parameters)
        {
            // The check runs before CreateDirectory, so a directory left over from an earlier run
            // is refused before anything is written into it.
            CheckRunDirectory(runDir);
            Directory.CreateDirectory(runDir);

            var requestPath = Path.Combine(runDir, RequestFile);
            // UTF-8 without a byte order mark, so the request starts directly with the JSON text.
            var encoding = new UTF8Encoding(false);
            File.WriteAllText(requestPath, RequestJson(method, parameters), encoding);
            return requestPath;
        }

        public static void CheckRunDirectory(string runDir)
        {
            // All later checks and messages use the path returned by NxAssembly.FullPath.
            runDir = NxAssembly.FullPath(runDir);
            if (File.Exists(runDir)) throw new NxFailure("precondition", "The NX run directory is a file: " + runDir);

            foreach (var name in new[] { RequestFile, ProgressFile, ResultFile })
            {
                // A file or a directory with any of the three run-file names makes the directory
                // unusable, because the new run would collide with it.
                if (File.Exists(Path.Combine(runDir, name)) || Directory.Exists(Path.Combine(runDir, name)))
                {
                    throw new NxFailure("precondition",
                        "the run directory already holds an NX engine run (" + name + "): " + runDir + ". Use a new directory.");
                }
            }
        }

        /// <summary>Chooses the path NX is launched with: the path itself when the current code page can carry
        /// every character of it, otherwise its short (8.3) name, otherwise a refusal saying exactly why.</summary>
        public static string LaunchPath(string path,
            Func<string, bool> representable = null, Func<string, string> shortName = null)
        {
            // Callers may pass their own checks. Otherwise the Windows code-page check and the 8.3
            // lookup below are used.
            representable = representable ?? AnsiRepresentable;
            shortName = shortName ?? ShortName;

            if (representable(path)) return path;

            var candidate = shortName(path);
            // The short name must pass the same check. A drive with 8.3 names disabled can hand
            // back the long path unchanged, which fails again and falls through to the refusal.
            if (!string.IsNullOrEmpty(candidate) && representable(candidate)) return candidate;

            throw new NxFailure("nx_launch",
                "NX cannot be started from this folder: its path has characters outside this Windows code page, " +
                "and its drive gives it no short (8.3) name NX could use instead: " + path +
                ". Use a Windows account (or install folder) whose name has only characters of this " +
                "computer's language, or ask an administrator to enable 8.3 names on that drive.");
        }

        /// <summary>Whether the path survives conversion to the current ANSI code page unchanged.</summary>
        public static bool AnsiRepresentable(string path)
        {
            // ASCII survives every ANSI code page, and an empty or null path has nothing to lose,
            // so both pass without asking Windows.
            if (string.IsNullOrEmpty(path) || path.All(c => c < 128)) return true;
            // Without a backslash separator this is not Windows, and code pages do not apply.
            if (Path.DirectorySeparatorChar != '\\') return true;

            // CP_UTF8 can carry every character.
            var acp = GetACP();
            if (acp == 65001) return true;

            int usedDefaultChar;
            // Passing a null buffer of size 0 asks only for the needed length. With no-best-fit
            // set, usedDefaultChar becomes nonzero when any character had no mapping.
            var length = WideCharToMultiByte(acp, WC_NO_BEST_FIT_CHARS, path, path.Length, null, 0, IntPtr.Zero, out usedDefaultChar);
            // A length of 0 means the conversion itself failed, which is treated like a lost
            // character.
            return length > 0 && usedDefaultChar == 0;
        }

        /// <summary>The path's 8.3 name, or null when the system gives none.</summary>
        public static string ShortName(string path)
        {
            if (Path.DirectorySeparatorChar != '\\') return null;

            // 32768 characters covers the longest extended-length Windows path.
            var builder = new StringBuilder(32768);
            var length = GetShortPathNameW(path, builder, (uint)builder.Capacity);
            // A return at or above the capacity is the size the call needed rather than a written
            // name, and 0 is failure. Both cases yield null.
            return length > 0 && length < builder.Capacity ? builder.ToString() : null;
        }

        /// <summary>Everything after the interpreter path on the command line: the quoted script,
        /// `-args`, and the quoted request path.</summary>
        public static string Arguments(string mainScript, string requestPath)
        {
            // Example: main.py and C:\run dir\request.json give "main.py" -args "C:\run
            // dir\request.json". Backslashes are left alone because no quote follows them.
            return QuoteArgument(mainScript) + " -args " + QuoteArgument(requestPath);
        }

        public static string QuoteArgument(string argument)
        {
            // Follows the usual Windows argv parsing rule. Backslashes are held back until the
            // next character shows whether they precede a quote, and a null argument is written as
            // "".
            var quoted = new StringBuilder("\"");
            var backslashes = 0;
            foreach (char c in argument ?? "")
            {
                if (c == '\\') { backslashes++; continue; }
                // Before a quote, each held backslash is doubled and one more escapes the quote.
                // For example a\"b becomes "a\\\"b". Elsewhere the backslashes are copied
                // literally.
                if (c == '"') quoted.Append('\\', backslashes * 2 + 1); else quoted.Append('\\', backslashes);
                backslashes = 0;
                quoted.Append(c);
            }
            // Trailing backslashes are doubled because the closing quote follows them. For example
            // C:\dir\ becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            return quoted.Append('"').ToString();
        }

        // =========================================================================================
        // Process environment
        // =========================================================================================

        /// <summary>Points the engine's temporary files and its message log into the run directory, keeps
        /// Python from writing __pycache__, and drops foreign crash handler markers.
        /// Returns the discarded variables.</summary>
        public static IReadOnlyList<string> PrepareEnvironment(StringDictionary environment, string runDir)
        {
            // Crash-handler variables are dropped first, then the three engine variables are set.
            // The settings below therefore replace any values already in the caller's environment.
            var discarded = LaunchEnvironment.DropForeignCrashpad(environment);

            // Temporary files go into the run directory.
            environment["UGII_TMP_DIR"] = runDir;
            // Keep the NX system log.
            environment["UGII_KEEP_SYSTEM_LOG"] = "yes";
            // Never write __pycache__.
            environment["PYTHONDONTWRITEBYTECODE"] = "1";
            // Only the dropped names are returned. The dictionary itself is changed in place.
            return discarded;
        }

        // =========================================================================================
        // Progress and result
        // =========================================================================================

        /// <summary>Reads the progress lines written so far. Readable while the engine is still running;
        /// the reader shares the file with the writer.</summary>
        public static NxProgress ReadProgress(string runDir)
        {
            var path = Path.Combine(runDir, ProgressFile);
            // No progress file yet means an empty progress, not an error.
            if (!File.Exists(path)) return new NxProgress();

            byte[] bytes;
            try
            {
                // Sharing Write and Delete lets the engine keep appending, and lets the file be
                // removed, while this snapshot is copied.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    bytes = memory.ToArray();
                }
            }
            catch (FileNotFoundException)
            {
                // The file can vanish between the existence check and the open. That case is
                // treated the same as never having existed.
                return new NxProgress();
            }

            // Decoding does not throw, so a multibyte character cut off mid-write becomes
            // replacement text. Its line then most likely counts as torn instead of failing the
            // whole read.
            var encoding = new UTF8Encoding(false, false);
            return ParseProgress(encoding.GetString(bytes));
        }

        /// <summary>One engine event as an `nx.alive` notification. Only the event name is carried.</summary>
        public static JsonValue.Object AliveNotification(JsonValue.Object engineEvent)
        {
            var p = new JsonValue.Object();
            JsonValue v;
            // The event name is copied only when it is a JSON string. Otherwise params is an empty
            // object, and all other event fields are always dropped.
            if (engineEvent != null && engineEvent.TryGet("event", out v) && v is JsonValue.String) p.Add("event", new JsonValue.String(((JsonValue.String)v).Value));

            var n = new JsonValue.Object();
            // Written with no "id" member, which makes it a JSON-RPC 2.0 notification that expects
            // no reply.
            n.Add("jsonrpc", new JsonValue.String("2.0"));
            n.Add("method", new JsonValue.String(AliveMethod));
            n.Add("params", p);
            return n;
        }

        public static NxProgress ParseProgress(string text)
        {
            var progress = new NxProgress();
            // Splitting on '\n' and trimming each piece also strips the '\r' of CRLF line endings.
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;

                JsonValue.Object value;
                try { value = Json.Parse(line) as JsonValue.Object; }
                catch (JsonError) { value = null; }

                // Unparseable lines and lines that are not objects, such as a half-written final
                // line, are counted as torn and skipped.
                if (value == null) { progress.TornLines++; continue; }

                progress.Events.Add(value);
                JsonValue eventValue;
                var name = value.TryGet("event", out eventValue) && eventValue is JsonValue.String ? ((JsonValue.String)eventValue).Value : null;
                if (name == "started")
                {
                    progress.Started = true;
                    JsonValue pidValue;
                    // The pid is taken only when it is an integer number. A "started" event
                    // without one leaves EnginePid unchanged.
                    if (value.TryGet("pid", out pidValue) && pidValue is JsonValue.Number && ((JsonValue.Number)pidValue).IsInteger) progress.EnginePid = (int)((JsonValue.Number)pidValue).Value;
                }
                else if (name == "finished") progress.Finished = true;

                JsonValue timeValue;
                DateTime time;
                // Every object line overwrites LastEventUtc. If the last line has no parseable
                // string "t", the value ends up null even when earlier lines had one.
                progress.LastEventUtc = value.TryGet("t", out timeValue) && timeValue is JsonValue.String &&
                    DateTime.TryParse(((JsonValue.String)timeValue).Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time)
                    ? time : (DateTime?)null;
            }
            return progress;
        }

        /// <summary>Turns a finished run directory into an outcome. Every path that does not end in an
        /// engine result still names the NX log.</summary>
        public static NxOutcome ReadOutcome(string runDir, string method, NxProgress progress, NxFailure watchdogKill = null)
        {
            // A null progress counts as an engine that never started.
            progress = progress ?? new NxProgress();
            var syslog = NewestSyslog(runDir);
            var path = Path.Combine(runDir, ResultFile);

            string rejected;
            JsonValue.Object result = null;
            if (!File.Exists(path)) { rejected = "no result.json"; }
            else try
            {
                // This decoder throws on invalid UTF-8, and the resulting DecoderFallbackException
                // is caught below as an unreadable result.
                result = PreserveEvidenceNumbers(Json.Parse(File.ReadAllText(path, new UTF8Encoding(false, true)))) as JsonValue.Object;
                rejected = result == null ? "result.json is not a JSON object" : InvalidResult(result, method);
            }
            catch (Exception ex) when (ex is JsonError || ex is IOException || ex is DecoderFallbackException || ex is UnauthorizedAccessException)
            {
                rejected = "result.json is unreadable: " + ex.Message;
            }

            // A valid result wins even if a watchdog kill was reported or progress never showed
            // "started".
            if (rejected == null) return FromResult(result, runDir, syslog);

            // The watchdog failure comes second, keeping its own kind and message.
            if (watchdogKill != null) return Failed(watchdogKill.ErrorKind, watchdogKill.Message + LogLines(runDir, syslog), null, syslog);

            // No "started" event means the launcher exited before the engine ran, so the failure
            // is reported as a launch problem.
            if (!progress.Started)
            {
                return Failed("nx_launch",
                    "NX did not start the engine: run_journal.exe exited before the engine began (" + rejected + ")." + LogLines(runDir, syslog), null, syslog);
            }

            return Failed("nx_engine_crashed",
                "The NX engine stopped without a valid result (" + rejected + "; last engine event: " + progress.LastEventSummary() + ")." + LogLines(runDir, syslog), null, syslog);
        }

        internal static JsonValue ParseEvidence(string text)
        {
            return PreserveEvidenceNumbers(Json.Parse(text));
        }

        private static JsonValue PreserveEvidenceNumbers(JsonValue value)
        {
            // Every number is rebuilt with its value and integer flag kept and the third flag set.
            // Arrays and objects are copied recursively, and other values are returned unchanged.
            if (value is JsonValue.Number number) return new JsonValue.Number(number.Value, number.IsInteger, true);
            if (value is JsonValue.Array array)
            {
                var copy = new JsonValue.Array();
                foreach (var item in array.Items) copy.Add(PreserveEvidenceNumbers(item));
                return copy;
            }
            if (value is JsonValue.Object obj)
            {
                var copy = new JsonValue.Object();
                foreach (System.Collections.Generic.KeyValuePair<string, JsonValue> entry in obj.Items)
                    copy.Add(entry.Key, PreserveEvidenceNumbers(entry.Value));
                return copy;
            }
            return value;
        }

        /// <summary>
        /// Returns null when the result is acceptable, or else a short reason that ReadOutcome puts
        /// into its failure message. The checks run in order and stop at the first failure.
        /// </summary>
        static string InvalidResult(JsonValue.Object result, string method)
        {
            JsonValue v;
            if (!result.TryGet("schema", out v) || !(v is JsonValue.String && ((JsonValue.String)v).Value == ResultSchema)) return "schema is not " + ResultSchema;
            if (!result.TryGet("engine_version", out v) || !(v is JsonValue.Number && ((JsonValue.Number)v).IsInteger && ((JsonValue.Number)v).Value == Version)) return "engine_version is not " + Version;

            if (!result.TryGet("ok", out v) || !(v is JsonValue.Bool)) return "ok is not a boolean";
            if (((JsonValue.Bool)v).Value)
            {
                JsonValue detail;
                if (!result.TryGet("result", out detail) || !(detail is JsonValue.Object)) return "an ok result has no result object";
                // A null method skips the echo check. A failed result needs only a string
                // error_kind, while message and traceback stay optional.
                if (method != null)
                {
                    JsonValue echoed;
                    if (!result.TryGet("method", out echoed) || !(echoed is JsonValue.String && ((JsonValue.String)echoed).Value == method)) return "the result is not for method " + method;
                }
                return null;
            }

            JsonValue kind;
            if (!result.TryGet("error_kind", out kind) || !(kind is JsonValue.String)) return "a failed result has no error_kind";
            return null;
        }

        static NxOutcome FromResult(JsonValue.Object result, string runDir, string syslog)
        {
            // These casts cannot fail, because InvalidResult already required a boolean "ok" and,
            // for success, a "result" object.
            if (((JsonValue.Bool)result.Get("ok")).Value)
            {
                return new NxOutcome { Ok = true, Result = (JsonValue.Object)result.Get("result"), SyslogPath = syslog };
            }

            var kind = result.Get("error_kind").AsString();
            JsonValue messageValue, tracebackValue;
            var message = result.TryGet("message", out messageValue) && messageValue is JsonValue.String ? ((JsonValue.String)messageValue).Value : "";
            var traceback = result.TryGet("traceback", out tracebackValue) && tracebackValue is JsonValue.String ? ((JsonValue.String)tracebackValue).Value : null;

            // Kinds outside NxErrorKinds.Engine are reported as nx_engine_error, with the reported
            // kind quoted in the message.
            if (!NxErrorKinds.Engine.Contains(kind))
                return Failed("nx_engine_error", "The NX engine reported an unknown error kind '" + kind + "': " + message + LogLines(runDir, syslog), traceback, syslog);

            // Only a reported crash gets the log lines appended to its message. Other known kinds
            // keep the engine's message as is, though SyslogPath is still set.
            if (kind == "nx_engine_crashed") return Failed(kind, message + LogLines(runDir, syslog), traceback, syslog);

            return Failed(kind, message, traceback, syslog);
        }

        static NxOutcome Failed(string kind, string message, string traceback, string syslog)
        {
            return new NxOutcome { Ok = false, ErrorKind = kind, Message = message, Traceback = traceback, SyslogPath = syslog };
        }

        static string LogLines(string runDir, string syslog)
        {
            return "\nNX log: " + (syslog ?? "none written") + "\nrun directory: " + runDir;
        }

        /// <summary>The newest NX message log in the run directory, if any.</summary>
        public static string NewestSyslog(string runDir)
        {
            if (!Directory.Exists(runDir)) return null;
            // The extension is re-checked after the wildcard match. The newest write time wins,
            // and equal times are settled by ordinal file name.
            return new DirectoryInfo(runDir).GetFiles("*.syslog").Where(f => f.Name.EndsWith(".syslog", StringComparison.OrdinalIgnoreCase)).OrderByDescending(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal).Select(f => f.FullName).FirstOrDefault();
        }

        /// <summary>Every syslog text in the run directory, ordered by file name. Null when none could be read.</summary>
        public static string SyslogsText(string runDir)
        {
            if (string.IsNullOrEmpty(runDir) || !Directory.Exists(runDir)) return null;

            var texts = new List<string>();
            // Files that cannot be opened or read are skipped.
            foreach (var file in new DirectoryInfo(runDir).GetFiles("*.syslog").Where(f => f.Name.EndsWith(".syslog", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f.Name, StringComparer.Ordinal))
            {
                try
                {
                    using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
                    using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8)) texts.Add(reader.ReadToEnd());
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // Null covers both no syslog files and files that all failed to read.
            return texts.Count == 0 ? null : string.Join("\n", texts);
        }

        /// <summary>A SHA-256 digest of every .py under the engine directory (outside __pycache__), covering
        /// each file's relative path, length and content.</summary>
        public static string Digest(string engineDir)
        {
            // Trailing separators are trimmed, so Substring(root.Length + 1) below removes exactly
            // the root and one separator.
            var root = Path.GetFullPath(engineDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var files = Directory.GetFiles(root, "*.py", SearchOption.AllDirectories)
                .Select(full => new { Full = full, Relative = full.Substring(root.Length + 1).Replace('\\', '/') })
                .Where(f => f.Relative.EndsWith(".py", StringComparison.OrdinalIgnoreCase) && !f.Relative.Split('/').Any(segment => segment.Equals("__pycache__", StringComparison.OrdinalIgnoreCase)))
                .OrderBy(f => f.Relative, StringComparer.Ordinal).ToList();

            using (var sha = SHA256.Create())
            {
                foreach (var file in files)
                {
                    var data = File.ReadAllBytes(file.Full);
                    // Each file contributes its relative path, a NUL, its length in decimal and
                    // another NUL, followed by its bytes. For example, a.py holding x=1
                    // contributes "a.py\03\0x=1", so bytes cannot shift from one file to the next
                    // without changing the digest.
                    var header = System.Text.Encoding.UTF8.GetBytes(file.Relative + "\0" + data.Length.ToString(CultureInfo.InvariantCulture) + "\0");
                    sha.TransformBlock(header, 0, header.Length, null, 0);
                    sha.TransformBlock(data, 0, data.Length, null, 0);
                }
                // The digest is finalized with an empty block. A directory with no .py files
                // yields the digest of empty input.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // Lowercase hex, 64 characters.
                return string.Concat(sha.Hash.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }
    }

    /// <summary>A document recorded in a build bundle; `DocumentKind` selects part or assembly export and
    /// `AppendBase` marks an append export.</summary>
    public sealed class NxBundle
    {
        public string BundleDir;
        public string PlanId;
        public int LoweringVersion;
        public string DocumentName;
        public string Units;
        public string StructureDigest;
        public string BuildId;
        public string RunId;
        public string ExpectedHistoryStatus;
        public JsonValue.Number ExpectedDof;
        public string DocumentKind;
        public NxAppendBase AppendBase;
        public bool ManifestChecked;

        /// <summary>
        /// Asset keys compare ordinally, so names that differ only in case are separate entries.
        /// </summary>
        public readonly Dictionary<string, string> Assets = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Only the exact string "assembly" selects assembly export. Any other value, including
        /// null, is treated as a part.
        /// </summary>
        public bool IsAssembly { get { return DocumentKind == "assembly"; } }
        public bool IsAppend { get { return AppendBase != null; } }
        /// <summary>
        /// The engine method name used for the export request.
        /// </summary>
        public string ExportMethod { get { return IsAssembly ? "export.assembly" : "export.part"; } }
    }

    public sealed class NxAppendBase
    {
        public string SourceSha256;
        public string SourceFilename;
        public string Units;
    }

    /// <summary>What the host exposes for discovery.</summary>
    public sealed class NxHostProbe
    {
        /// <summary>
        /// Each discovery step is a delegate, so the host supplies its own install listing, header
        /// reader and session process names.
        /// </summary>
        public Func<IReadOnlyList<NxInstall>> Discover;
        public Func<string, byte[]> ReadHeader;
        public Func<System.Collections.Generic.IEnumerable<string>> SessionProcessNames;
    }

    /// <summary>A forward request ready to run.</summary>
    public sealed class NxLaunch
    {
        public IReadOnlyList<NxInstall> Installs;
        public NxBundle Bundle;
        public JsonValue.Object EngineParams;
        public string PartPath;
    }
}
