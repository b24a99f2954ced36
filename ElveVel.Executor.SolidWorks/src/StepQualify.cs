/*
 * Holds two static entry points that open a file in SOLIDWORKS and return JSON evidence, plus a
 * plain options holder. InspectStep starts its own session, loads the STEP file, refuses anything
 * that did not open as an assembly, and returns the assembly inspection with the load error count
 * added. Capture uses the caller's ISldWorks. It copies a native .sldlfp into a fresh output
 * folder and opens that copy silently and read-only. It requires exactly one sketch under its
 * library features, records that sketch's persistent reference and a full inspection, and writes
 * the JSON to disk. SHA-256 checks of the source and the copy surround every step, and the
 * previously active document is reactivated at the end.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Facts SOLIDWORKS itself reports about the exact bytes of a STEP file it loads.
    /// This worker only observes through the documented STEP import behavior; it never
    /// assigns file identity, editability, modeled status, or consumer acceptance.
    /// </summary>
    public static class SwStepQualify
    {
        public static JsonValue.Object InspectStep(string stepPath, Action<string> log, string runDir)
        {
            // A full path gives the existence check and LoadFile4 the same absolute file whatever
            // the working directory is.
            var step = Path.GetFullPath(stepPath);
            if (!File.Exists(step)) throw new SwExportFailure("source_invalid", "inspect-step needs an existing STEP file");
            Directory.CreateDirectory(runDir);
            // The using block disposes the session on both return and throw, after the inner
            // finally has already tried to close the document.
            using (var session = new SwSession(runDir, "C:\\Program Files\\SOLIDWORKS Corp\\SOLIDWORKS\\SLDWORKS.exe", log, null, null, null, null))
            {
                session.Start(300);
                int errors = 0;
                // LoadFile4 fills errors by ref, and that count appears in the failure message
                // when nothing loads and in the result when something does.
                var raw = SwCom.Call(() => session.Sw.LoadFile4(step, "r", null, ref errors), "LoadFile4(inspect-step)", log);
                if (raw == null) throw new SwExportFailure("step_failed", "LoadFile4 returned null (errors " + errors + ")");
                var loaded = (IModelDoc2)raw;
                try
                {
                    var documentType = loaded.GetType();
                    // Because loaded is typed as IModelDoc2, GetType here calls the SOLIDWORKS
                    // document-type method, which returns an int, not the .NET runtime type.
                    if (documentType != (int)swDocumentTypes_e.swDocASSEMBLY)
                        throw new SwExportFailure("step_failed", "the STEP opened as document type " + documentType + ", not an assembly");
                    var inspected = new SwAssemblyInspector(session.Sw, log).InspectOpen(loaded);
                    inspected.Add("load_errors", new JsonValue.Number(errors));
                    // A non-null failure from SwWatchdog.FailureAfterKill is thrown in place of
                    // returning the inspection.
                    var kill = SwWatchdog.FailureAfterKill();
                    if (kill != null) throw kill;
                    return inspected;
                }
                finally
                {
                    // A close error is logged and swallowed, so it replaces neither the returned
                    // inspection nor an exception already propagating.
                    try { SwCom.Call(() => session.Sw.CloseDoc(loaded.GetTitle()), "CloseDoc(inspect-step)", log); }
                    catch (Exception error) { log("CloseDoc(inspect-step) failed: " + error.Message); }
                }
            }
        }
    }

    public static class SwThreadProfileCapture
    {
        public static JsonValue.Object Capture(ISldWorks sw, string source, string output, string configuration, Action<string> log)
        {
            // Full paths are needed because the copy path is later compared with the opened
            // document's GetPathName.
            source = Path.GetFullPath(source); output = Path.GetFullPath(output);
            // The output may exist neither as a folder nor as a file, so a capture never writes
            // into earlier results.
            if (!File.Exists(source) || !source.EndsWith(".sldlfp", StringComparison.OrdinalIgnoreCase) || Directory.Exists(output) || File.Exists(output))
                throw new SwExportFailure("precondition", "thread profile capture needs a native profile and fresh output");
            // The source hash is taken before copying and serves as the reference for every later
            // byte check.
            var sha = SwIntake.Sha256OfFile(source); Directory.CreateDirectory(output);
            var copy = Path.Combine(output, "profile.sldlfp"); File.Copy(source, copy);
            if (SwIntake.Sha256OfFile(copy) != sha) throw new SwExportFailure("source_mismatch", "thread profile changed while copied");
            // An open document at the copy path would mean the capture is not reading its own
            // independent copy.
            if (sw.GetOpenDocumentByName(copy) != null) throw new SwExportFailure("precondition", "capture copy already open");
            // The active document is remembered so the finally block can reactivate it after the
            // copy is closed.
            var previous = sw.ActiveDoc as IModelDoc2; IModelDoc2 opened = null;
            try
            {
                int err = 0, warn = 0;
                // A null configuration is passed as "" and later skips the active-configuration
                // name check.
                opened = sw.OpenDoc6(copy, (int)swDocumentTypes_e.swDocPART,
                    (int)swOpenDocOptions_e.swOpenDocOptions_Silent | (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly,
                    configuration ?? "", ref err, ref warn);
                // Setting opened to null before throwing stops the finally block from closing a
                // document that this call did not open.
                if ((warn & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
                { opened = null; throw new SwExportFailure("precondition", "capture profile copy must be independent"); }
                // Refuses a failed open, a document whose path is not the copy (compared
                // case-insensitively), or a requested configuration that is not the active one.
                if (opened == null || !string.Equals(opened.GetPathName(), copy, StringComparison.OrdinalIgnoreCase) ||
                    (configuration != null && opened.ConfigurationManager.ActiveConfiguration.Name != configuration))
                    throw new SwExportFailure("document_open", "thread profile/configuration unavailable");
                var result = new JsonValue.Object { { "schema", new JsonValue.String("solidworks_thread_profile_capture.v1") }, { "source_sha256", new JsonValue.String(sha) },
                    { "solidworks_revision", new JsonValue.String(sw.RevisionNumber()) } };
                var names = new JsonValue.Array(); foreach (string item in SwCom.Objs(opened.GetConfigurationNames())) names.Add(new JsonValue.String(item));
                result.Add("configurations", names); result.Add("configuration", new JsonValue.String(opened.ConfigurationManager.ActiveConfiguration.Name));
                IFeature profileSketch = null;
                // Scans every top-level feature and, for each one of type LibraryFeature, its
                // sub-features. A second sketch found anywhere in the scan throws, so success
                // means exactly one.
                for (var f = opened.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
                    if (f.GetTypeName2() == "LibraryFeature")
                        for (var sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
                            if (sub.GetSpecificFeature2() is ISketch) { if (profileSketch != null) throw new SwExportFailure("profile_identity", "library profile has multiple native defining sketches"); profileSketch = sub; }
                if (profileSketch == null) throw new SwExportFailure("profile_identity", "library profile has no native defining sketch");
                result.Add("profile_sketch_reference", InspectionEvidence.PersistentReference(((IModelDocExtension)opened.Extension).GetPersistReference3(profileSketch)));
                result.Add("inspection", new SwInspector(sw, log).InspectOpen(opened));
                // Both the source and the copy are hashed again after inspection, so a change made
                // while SOLIDWORKS had the file open fails the capture before any JSON is written.
                if (SwIntake.Sha256OfFile(source) != sha || SwIntake.Sha256OfFile(copy) != sha) throw new SwExportFailure("source_mismatch", "thread profile capture changed source bytes");
                // UTF8Encoding(false) writes the JSON without a byte-order mark.
                File.WriteAllText(Path.Combine(output, "profile-capture.json"), Json.Write(result), new UTF8Encoding(false));
                return result;
            }
            finally { if (opened != null) sw.CloseDoc(opened.GetTitle()); if (previous != null) { int err = 0; sw.ActivateDoc3(previous.GetTitle(), false, 1, ref err); }
                // This last source check runs on every exit path. An exception thrown here
                // replaces any exception already propagating out of the try block.
                if (SwIntake.Sha256OfFile(source) != sha) throw new SwExportFailure("source_mismatch", "thread profile capture changed source bytes"); }
        }
    }

    /// <summary>
    /// Log defaults to a no-op so callers may leave it unset. Progress has no default and stays
    /// null unless assigned.
    /// </summary>
    public sealed class SwUpdateOptions
    {
        public string BundleDir;
        public string TargetPath;
        public string RunDir;
        public string SolidWorksExe;
        public Action<string> Log = _ => { };
        public Action<ExportProgress> Progress;
    }
}
