/*
 * Reads each STEP export preference from the running application into a StepExportOptionVector and
 * logs them all on one line. Overloaded Read helpers, chosen by the getter's return type (int,
 * bool or string), route each read through SwCom.Call. They turn any exception into a
 * step_options_refused failure that names the option, so one unreadable option aborts the whole
 * read and no partial record is returned.
 */
using System;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swcommands;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Reads the installed STEP export options.  An option that cannot be read is refused,
    /// never replaced by an assumed default.
    /// </summary>
    public static class SwStepOptions
    {
        public static readonly int? SolidSurfaceGeometryPreference = 0;

        public static StepExportOptionVector ReadApplication(ISldWorks sw, Action<string> log)
        {
            // Initializers run in the written order, so reading stops at the first option that
            // fails. The coordinate-system read uses ?? to turn a null string into "", so the
            // record never holds null there.
            var record = new StepExportOptionVector
            {
                StepAp = Read("swUserPreferenceIntegerValue_e.swStepAP (75)",
                    () => sw.GetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swStepAP), log),
                GeometryPreference = Read("swUserPreferenceIntegerValue_e.swStepExportPreference (142)",
                    () => sw.GetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swStepExportPreference), log),
                SplitPeriodicFaces = Read("swUserPreferenceToggle_e.swStepExportSplitPeriodic (396)",
                    () => sw.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swStepExportSplitPeriodic), log),
                FaceEdgeProperties = Read("swUserPreferenceToggle_e.swStepExportFaceEdgeProps (397)",
                    () => sw.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swStepExportFaceEdgeProps), log),
                ConfigurationData = Read("swUserPreferenceToggle_e.swStepExportConfigurationData (403)",
                    () => sw.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swStepExportConfigurationData), log),
                CurveFeatures = Read("swUserPreferenceToggle_e.swStepExport3DCurveFeatures (497)",
                    () => sw.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swStepExport3DCurveFeatures), log),
                AtomicSave = Read("swUserPreferenceToggle_e.swStepExportAtomicSave (786)",
                    () => sw.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swStepExportAtomicSave), log),
                Appearances = Read("swUserPreferenceToggle_e.swStepExportAppearances (787)",
                    () => sw.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swStepExportAppearances), log),
                OutputCoordinateSystem = Read("swUserPreferenceStringValue_e.swExportOutputCoordinateSystem (134)",
                    () => sw.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swExportOutputCoordinateSystem), log) ?? "",
            };
            // The coordinate system is logged inside quotes so that an empty value still shows up
            // in the log line.
            log("STEP options: swStepAP=" + record.StepAp + " swStepExportPreference=" + record.GeometryPreference
                + " coordinateSystem=\"" + record.OutputCoordinateSystem + "\" splitPeriodic=" + record.SplitPeriodicFaces
                + " faceEdgeProps=" + record.FaceEdgeProperties + " configurationData=" + record.ConfigurationData
                + " curveFeatures=" + record.CurveFeatures + " atomicSave=" + record.AtomicSave
                + " appearances=" + record.Appearances);
            return record;
        }

        /// <summary>
        /// Catches whatever SwCom.Call or the getter throws and rethrows it as step_options_refused
        /// with the option name and the original message. The original exception object is not
        /// attached.
        /// </summary>
        private static int Read(string what, Func<int> get, Action<string> log)
        {
            try { return SwCom.Call(get, "read " + what, log); }
            catch (Exception error)
            {
                throw new SwExportFailure("step_options_refused",
                    "could not read the installed STEP export option " + what + ": " + error.Message
                    + "; the capture-only pilot records exact options or refuses, it never assumes a default");
            }
        }
        /// <summary>
        /// A false toggle is a successful read and is returned as it is. Only an exception leads to
        /// refusal.
        /// </summary>
        private static bool Read(string what, Func<bool> get, Action<string> log)
        {
            try { return SwCom.Call(get, "read " + what, log); }
            catch (Exception error)
            {
                throw new SwExportFailure("step_options_refused",
                    "could not read the installed STEP export option " + what + ": " + error.Message
                    + "; the capture-only pilot records exact options or refuses, it never assumes a default");
            }
        }
        /// <summary>
        /// A null return is not an exception, so it passes through here unchanged, and
        /// ReadApplication then replaces it with "".
        /// </summary>
        private static string Read(string what, Func<string> get, Action<string> log)
        {
            try { return SwCom.Call(get, "read " + what, log); }
            catch (Exception error)
            {
                throw new SwExportFailure("step_options_refused",
                    "could not read the installed STEP export option " + what + ": " + error.Message
                    + "; the capture-only pilot records exact options or refuses, it never assumes a default");
            }
        }
    }
}
