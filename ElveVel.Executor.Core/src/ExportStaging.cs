namespace ElveVel.Executor.Core
{
    using System.IO;

    // Staging allocation for export evidence: directory creation is the
    // reservation, so stage directories carry monotone sN names.
    public static class ExportStaging
    {
        // Reserve the next stage directory under runDir, monotone by name:
        // s1, s2, ... in creation order. Creation doubles as the reservation.
        public static string NewStageDirectory(string runDir)
        {
            // Numbering restarts at s1 on every call, so each call probes all existing stages
            // before finding a free one.
            int number = 1;
            while (true)
            {
                string candidate = Path.Combine(runDir, "s" + number.ToString());
                // A plain file named sN also blocks that number.
                if (!Directory.Exists(candidate) && !File.Exists(candidate))
                {
                    Directory.CreateDirectory(candidate);
                    return candidate;
                }

                number += 1;
            }
        }
    }
}
