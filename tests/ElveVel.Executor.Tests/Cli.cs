/*
 * Launches cad-executor.exe from the test output directory under mono with MONO_IOMAP=all, writes
 * the given text to its standard input and collects the exit code, stdout and stderr into a
 * Result. Call builds one JSON-RPC request line, sends it through Run and expects exactly one
 * reply line back. TempDir hands each caller a fresh directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.Tests
{
    /// <summary>Runs the built cad-executor.exe as its users do: under mono, with MONO_IOMAP=all.</summary>
    internal static class Cli
    {
        /// <summary>
        /// Holds what one process run left behind; Out is the whole of stdout, read after the
        /// process exits, and a stdout line that is not a JSON object makes Replies throw.
        /// </summary>
        public sealed class Result
        {
            public int ExitCode;
            public string Out;
            public string Err;

            /// <summary>The reply lines of the JSON-RPC loop, parsed.</summary>
            public List<JsonValue.Object> Replies =>
                Out.Split('\n').Where(l => l.Trim().Length > 0).Select(l => (JsonValue.Object)Json.Parse(l)).ToList();
        }

        public static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cad-executor.exe");

        public static Result Run(string stdin, IDictionary<string, string> env, params string[] args)
        {
            // Each argument is wrapped in double quotes so a path with spaces reaches the program
            // as one argument.
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // Set before the caller's variables, so an env entry with the same key replaces it.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (env != null)
            {
                foreach (var pair in env)
                {
                    start.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }

            using (var process = Process.Start(start))
            {
                // Both streams start draining asynchronously before stdin is written and the
                // process is awaited, so a full output pipe cannot stall the child while the test
                // waits on it.
                var err = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(stdin ?? "");
                // Closing stdin gives the JSON-RPC loop end of input so it can finish; a null
                // stdin sends nothing at all.
                process.StandardInput.Close();
                // 300000 ms is five minutes; a hung process is killed before the timeout is
                // thrown.
                if (!process.WaitForExit(300000))
                {
                    process.Kill();
                    throw new TimeoutException("cad-executor did not finish: " + string.Join(" ", args));
                }

                return new Result { ExitCode = process.ExitCode, Out = output.Result, Err = err.Result };
            }
        }

        /// <summary>One JSON-RPC request through the stdio loop; returns its reply.</summary>
        public static JsonValue.Object Call(string method, string paramsJson = null, IDictionary<string, string> env = null)
        {
            string line = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"" + method + "\"" +
                (paramsJson == null ? "" : ",\"params\":" + paramsJson) + "}\n";
            var result = Run(line, env);
            // Single throws when the loop printed no reply or more than one line.
            return result.Replies.Single();
        }

        public static string TempDir()
        {
            // A new GUID per call keeps tests apart; the directory is left in place afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "cad-executor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
