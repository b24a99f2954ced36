using System;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Inputs for one SolidWorks assembly perturbation job.
    /// </summary>
    public sealed class SwAssemblyPerturbOptions
    {
        /// <summary>Path to the source .SLDASM whose subcomponents will be perturbed.</summary>
        public string SourcePath;

        /// <summary>Path to the perturbation request on disk.</summary>
        public string RequestPath;

        /// <summary>Directory where the job output is created.</summary>
        public string OutputDir;

        /// <summary>SolidWorks.exe path. Defaults to the standard Program Files install.</summary>
        public string SolidWorksExe = @"C:\Program Files\SOLIDWORKS Corp\SOLIDWORKS\SLDWORKS.exe";

        /// <summary>Caller's version tag for the run.</summary>
        public string ExecutorVersion;

        /// <summary>Log sink.</summary>
        public Action<string> Log;
    }
}
