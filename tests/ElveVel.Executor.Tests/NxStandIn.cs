/*
 * Builds NxStandIn once by running stubs/nx/setup.sh from the repository into a temp folder. It
 * keeps an environment whose MONO_REGISTRY_PATH points Cli runs at a private registry. Registry
 * makes further fresh registries holding one key or none. Every child program goes through Run,
 * which throws on a non-zero exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace ElveVel.Executor.Tests
{
    /// <summary>The NX stand-in (stubs/nx), built once into a temp folder and registered in a
    /// private Mono registry; Env carries that registry to each Cli run.</summary>
    public sealed class NxStandIn
    {
        public readonly string Root;
        public readonly Dictionary<string, string> Env;

        public NxStandIn()
        {
            // setup.sh gets Root as its argument and runs with Env, so what it registers lands in
            // this temp folder's registry.
            string temp = Cli.TempDir();
            Root = Path.Combine(temp, "nx");
            Env = new Dictionary<string, string> { { "MONO_REGISTRY_PATH", Path.Combine(temp, "registry") } };
            Run("bash", Env, Path.Combine(RepoRoot(), "stubs", "nx", "setup.sh"), Root);
        }

        /// <summary>A fresh private registry holding key -> nxRoot (empty when key is null).</summary>
        public Dictionary<string, string> Registry(string key, string nxRoot)
        {
            // Each call takes a new temp folder, so registries made for different tests never
            // share keys.
            var env = new Dictionary<string, string> { { "MONO_REGISTRY_PATH", Path.Combine(Cli.TempDir(), "registry") } };
            // With a null key nothing is registered, and the returned environment names an empty
            // registry.
            if (key != null)
            {
                Run("mono", env, Path.Combine(Root, "setup", "register-nx-standin.exe"), key, nxRoot);
            }
            return env;
        }

        /// <summary>
        /// Searches upward for the folder holding cad-executor.sln, first from the test binaries
        /// and then from this source file's compile-time folder, which CallerFilePath supplies.
        /// </summary>
        private static string RepoRoot([CallerFilePath] string source = "")
        {
            foreach (string start in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(source) })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    if (File.Exists(Path.Combine(dir.FullName, "cad-executor.sln")))
                    {
                        return dir.FullName;
                    }
                }
            }
            // Reached only when neither starting point has cad-executor.sln in any parent folder.
            throw new DirectoryNotFoundException("no folder holding cad-executor.sln above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        private static void Run(string program, Dictionary<string, string> env, params string[] args)
        {
            // Each argument is wrapped in double quotes so that a path containing spaces stays one
            // argument.
            var start = new ProcessStartInfo(program, "\"" + string.Join("\" \"", args) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var pair in env)
            {
                // These variables are added on top of the inherited environment; they do not
                // replace it.
                start.EnvironmentVariables[pair.Key] = pair.Value;
            }
            using (var process = Process.Start(start))
            {
                // Stderr is drained asynchronously while stdout is read to the end. This way a
                // child that fills one pipe cannot stall while the other is being read.
                var err = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    // The exception carries both outputs, so the child's own error text shows up
                    // in the test log.
                    throw new InvalidOperationException(program + " " + start.Arguments + " failed:\n" + output + err.Result);
                }
            }
        }
    }
}
