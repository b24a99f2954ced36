// Stand-in for NX (not NX): NX's interactive image `ugraf`. Only its file version matters here:
// NX discovery reads the release (2606) from NXBIN\ugraf.exe. Run, it names itself and its release.
using System;
using System.Diagnostics;
using System.Reflection;

namespace NxStandIn
{
    internal static class Ugraf
    {
        private static int Main(string[] args)
        {
            string release = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            Console.WriteLine("ugraf: stand-in for NX (not NX), release " + release + "; no interactive session here.");
            return 0;
        }
    }
}
