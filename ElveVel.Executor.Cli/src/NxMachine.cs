using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.Cli.NX
{
    /// <summary>
    /// The machine side of NX that Core leaves to the Windows Executor: the registry read and
    /// file-version lookup behind discovery, the engine folder beside this program, run
    /// directories, part headers and the running process names.
    /// </summary>
    internal static class NxMachine
    {
        /// <summary>The engine folder (nx_engine) beside this program.</summary>
        public static string EngineDir
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(typeof(NxMachine).Assembly.Location),
                    NxEngine.DirectoryName);
            }
        }

        /// <summary>Every NX install recorded under HKLM\SOFTWARE\Siemens, best release first.</summary>
        public static IReadOnlyList<NxInstall> Discover()
        {
            List<NxRegistryKey> keys = new List<NxRegistryKey>();
            // NX is a 64-bit program, so its keys are read from the 64-bit view even when this
            // process runs as 32-bit.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey siemens = machine.OpenSubKey(NxDiscovery.RegistryPath))
            {
                if (siemens != null)
                {
                    foreach (string name in siemens.GetSubKeyNames())
                    {
                        using (RegistryKey sub = siemens.OpenSubKey(name))
                        {
                            if (sub == null)
                            {
                                continue;
                            }
                            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (string valueName in sub.GetValueNames())
                            {
                                // Only string values can name a directory or a server.
                                string text = sub.GetValue(valueName) as string;
                                if (text != null)
                                {
                                    values[valueName] = text;
                                }
                            }
                            keys.Add(new NxRegistryKey(name, values));
                        }
                    }
                }
            }
            return NxDiscovery.Discover(keys, File.Exists, FileVersion);
        }

        /// <summary>The ProductVersion of a file's version resource; null when the file is absent.</summary>
        private static string FileVersion(string path)
        {
            return File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).ProductVersion : null;
        }

        /// <summary>The engine this executor ships: its folder, engine version and the digest of
        /// its Python (null when main.py is absent).</summary>
        public static JsonValue.Object EngineJson()
        {
            string dir = EngineDir;
            JsonValue.Object engine = new JsonValue.Object();
            engine.Add("dir", new JsonValue.String(dir));
            engine.Add("engine_version", new JsonValue.Number(NxEngine.Version, true, false));
            engine.Add("digest", File.Exists(Path.Combine(dir, NxEngine.MainScript))
                ? (JsonValue)new JsonValue.String("sha256:" + NxEngine.Digest(dir))
                : new JsonValue.Null());
            return engine;
        }

        /// <summary>A new, empty run directory for one engine method under the temp folder, e.g.
        /// %TEMP%\cad-executor-nx\export-20260101-120000-1a2b3c4d.</summary>
        public static string NewRunDir(string method)
        {
            string name = method + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string dir = Path.Combine(Path.GetTempPath(), "cad-executor-nx", name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The host side of Core's launch checks.</summary>
        public static NxHostProbe Probe()
        {
            return new NxHostProbe
            {
                Discover = Discover,
                ReadHeader = path => ReadHeader(path, 16),
                SessionProcessNames = SessionProcessNames
            };
        }

        /// <summary>Up to count bytes from the start of the file (fewer when it is shorter). NX
        /// may hold the part open, so the file is shared for reading and writing.</summary>
        public static byte[] ReadHeader(string path, int count)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                byte[] buffer = new byte[count];
                int total = 0;
                int read;
                while (total < count && (read = stream.Read(buffer, total, count - total)) > 0)
                {
                    total += read;
                }
                if (total < count)
                {
                    Array.Resize(ref buffer, total);
                }
                return buffer;
            }
        }

        /// <summary>The image names of the processes running now (ugraf for an interactive NX).</summary>
        public static IReadOnlyList<string> SessionProcessNames()
        {
            List<string> names = new List<string>();
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        names.Add(process.ProcessName);
                    }
                    catch (InvalidOperationException)
                    {
                        // The process ended while the list was read.
                    }
                }
            }
            return names;
        }
    }
}
