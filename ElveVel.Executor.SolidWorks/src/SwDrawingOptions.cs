/*
 * Settings for producing a native .slddrw: bundle, save and run folders, progress and log
 * callbacks, linked model, drawing name and SolidWorks executable.
 */
using System;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>Options for producing a native SolidWorks .slddrw.</summary>
    public sealed class SwDrawingOptions
    {
        public string BundleDir;
        public string SaveDir;
        public string RunDir;
        public Action<ElveVel.Executor.Core.ExportProgress> Progress;
        public Action<string> Log = _ => { };
        public string LinkedModelPath;
        public string DrawingName;
        public string SolidWorksExe;
    }
}
