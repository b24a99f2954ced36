using System.IO;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// The native-stage witness a part export retained when it failed verification, copied into
    /// the assembly package beside the baked part that replaced it, so the package carries the
    /// evidence after the part's run folder is gone.
    /// </summary>
    internal static class AssemblyWitness
    {
        /// <summary>Copies the witness to &lt;exportRoot&gt;/witnesses/&lt;safeName&gt;&lt;extension&gt;,
        /// replacing an earlier copy. Null when there is no witness file to copy.</summary>
        public static string CopyToPackage(string witnessPath, string exportRoot, string safeName)
        {
            if (string.IsNullOrEmpty(witnessPath) || !File.Exists(witnessPath)) return null;
            string directory = Path.Combine(exportRoot, "witnesses");
            Directory.CreateDirectory(directory);
            string destination = Path.Combine(directory, safeName + Path.GetExtension(witnessPath));
            File.Copy(witnessPath, destination, true);
            return destination;
        }
    }
}
