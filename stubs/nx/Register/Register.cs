// Stand-in for NX (not NX): writes HKLM\SOFTWARE\Siemens\<key> with UGII_BASE_DIR = the stand-in's
// NX folder, the way an NX install registers itself. Run under Mono, the key lands in Mono's
// emulated registry (/etc/mono/registry, or $MONO_REGISTRY_PATH when set), in Mono's own format.
// Usage: register-nx-standin.exe <key> <nxFolder>
using System;
using Microsoft.Win32;

namespace NxStandIn
{
    internal static class Register
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: register-nx-standin.exe <key> <nxFolder>");
                return 64;
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Siemens\" + args[0]))
            {
                key.SetValue("UGII_BASE_DIR", args[1]);
            }
            using (RegistryKey check = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Siemens\" + args[0]))
            {
                Console.WriteLine(@"HKLM\SOFTWARE\Siemens\" + args[0] + " UGII_BASE_DIR=" + check.GetValue("UGII_BASE_DIR"));
            }
            return 0;
        }
    }
}
