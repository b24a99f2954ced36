using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// Launch rules shared by the SolidWorks and NX launches. A host built on Chromium/Electron
    /// hands its children the variables that point at its own Crashpad handler; a CAD process
    /// that inherits them reports its crashes to (or fails connecting to) a handler that is not
    /// its own. Such a start is dropped from the child's environment, and a process that dies
    /// while starting with one of Crashpad's own exit codes is relaunched once after a pause.
    /// </summary>
    public static class LaunchEnvironment
    {
        /// <summary>The pause before the one relaunch after a Crashpad startup exit.</summary>
        public static readonly TimeSpan RelaunchDelay = TimeSpan.FromSeconds(5);

        /// <summary>Crashpad's termination codes: crash without dump, snapshot failed, not
        /// connected to its handler.</summary>
        private static readonly uint[] CrashpadExitCodes = { 0xFFFF7001u, 0xFFFF7002u, 0xFFFF7003u };

        /// <summary>Removes every inherited variable whose name mentions Crashpad and returns the
        /// removed names, in ordinal order.</summary>
        public static IReadOnlyList<string> DropForeignCrashpad(StringDictionary environment)
        {
            var dropped = environment.Keys.Cast<string>()
                .Where(name => name.IndexOf("CRASHPAD", StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();
            foreach (var name in dropped)
                environment.Remove(name);
            return dropped;
        }

        /// <summary>Whether a launch that failed may be tried again: only the first attempt, only
        /// when the process has exited, and only with a Crashpad exit code.</summary>
        public static bool RelaunchAfter(int attempt, bool exited, int exitCode)
        {
            return attempt == 1 && exited && CrashpadExitCodes.Contains(unchecked((uint)exitCode));
        }
    }
}
