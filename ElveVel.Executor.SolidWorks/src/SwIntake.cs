/*
 * Turns a .sldprt into a STEP file plus measured geometry, using a hidden SolidWorks instance. Run
 * validates the source and hashes it, then opens the part read-only and silent, rejecting files
 * that were already open or are not parts. It rebuilds and measures the part, exports it with a
 * save-as-copy, closes it, and hashes the source again, failing if it changed. The result holds
 * paths, both hashes, the configuration, the body checkpoint and the session's revision and
 * license. The finally block closes the document if it is still open and always tears down a
 * session that was created.
 */
using System;
using System.IO;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed class SwIntakeOptions
    {
        public string SourcePath;
        public string StepPath;
        public string RunDir;
        public string SolidWorksExe;
        public Action<string> Log = _ => { };
    }

    public static class SwIntake
    {
        public const string ResultSchema = "solidworks_intake.v1";

        /// <summary>
        /// Opens <paramref name="options"/>.SourcePath read-only in a hidden
        /// instance, exports its solid to STEP at
        /// <paramref name="options"/>.StepPath, and returns the measured body
        /// as the `solidworks_intake.v1` payload. The source bytes must be
        /// unchanged after the part is closed.
        /// </summary>
        public static JsonValue.Object Run(SwIntakeOptions options)
        {
            // Log defaults to a no-op delegate, but a caller that sets it to null would get a null
            // delegate here.
            var log = options.Log;
            string source = System.IO.Path.GetFullPath(options.SourcePath);
            if (!File.Exists(source))
                throw new SwExportFailure("source_missing",
                    "the part to import does not exist: " + source);
            if (!string.Equals(System.IO.Path.GetExtension(source), ".sldprt",
                StringComparison.OrdinalIgnoreCase))
                throw new SwExportFailure("source_invalid",
                    "the part to import is not a .sldprt: " + source);

            string stepPath = System.IO.Path.GetFullPath(options.StepPath);
            // GetDirectoryName returns null for a root path; "." keeps CreateDirectory from
            // receiving null.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(stepPath) ?? ".");
            // Clears any STEP left from a previous run, so the existence and length checks after
            // SaveAs3 reflect this export; a delete failure is ignored.
            TryDelete(stepPath);

            // Hash before open; the source must still match it after close.
            string sourceHashBefore = Sha256OfFile(source);

            SwSession session = null;
            string openedTitle = null;
            try
            {
                // The session is assigned before Start, so even a failed start reaches Teardown in
                // the finally block.
                session = new SwSession(options.RunDir, options.SolidWorksExe, log);
                session.Start(300);

                int err = 0, warn = 0;
                object opened = SwCom.Call(() => session.Sw.OpenDoc6(
                    source, (int)swDocumentTypes_e.swDocPART,
                    (int)(swOpenDocOptions_e.swOpenDocOptions_ReadOnly |
                          swOpenDocOptions_e.swOpenDocOptions_Silent),
                    "", ref err, ref warn), "OpenDoc6(intake, read-only)", log);
                if (opened == null)
                    throw new SwExportFailure("document_open",
                        "could not open the part read-only (errors " + err + ")");
                // The warning value is a bit mask; the already-open bit alone triggers closing
                // that document and failing.
                if ((warn & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
                {
                    SwCom.Call(() => session.Sw.CloseDoc(((IModelDoc2)opened).GetTitle()),
                        "CloseDoc(already-open intake)", log);
                    throw new SwExportFailure("document_open",
                        "the part is already open in the hidden instance; refusing to read a stale view");
                }
                var doc = (IModelDoc2)opened;
                openedTitle = doc.GetTitle();
                int docType = -1;
                // If GetType throws, docType stays -1 and the message below reads "type -1".
                try { docType = doc.GetType(); } catch { }
                if (docType != (int)swDocumentTypes_e.swDocPART)
                {
                    // For example, an assembly reports "opened as a assembly"; an unrecognised
                    // code 7 reports "type 7".
                    string kind = docType == (int)swDocumentTypes_e.swDocASSEMBLY ? "assembly"
                        : docType == (int)swDocumentTypes_e.swDocDRAWING ? "drawing"
                        : "type " + docType;
                    throw new SwExportFailure("source_not_part",
                        "the file opened as a " + kind + ", not a part: " + source);
                }

                // Silence the feature-error dialog so nothing blocks the
                // hidden instance, then rebuild before measuring.
                try { doc.ShowFeatureErrorDialog = false; } catch { }
                SwCom.Call(() => doc.ForceRebuild3(false),
                    "ForceRebuild3(intake)", log);
                // Stays "(none)" when there is no active configuration or its name is null; an
                // exception while reading it fails the intake instead.
                string configName = "(none)";
                object configObject;
                try
                {
                    configObject = doc.ConfigurationManager.ActiveConfiguration;
                    if (configObject != null && ((Configuration)configObject).Name != null)
                        configName = ((Configuration)configObject).Name;
                }
                catch (Exception e)
                {
                    throw new SwExportFailure("document_open",
                        "the active configuration could not be read: " + e.Message);
                }
                var measure = new SwMeasure(session.Sw, log);
                MeasuredState measured = measure.Measure(doc);
                // Measuring leaves a selection behind; clear it before the
                // STEP export.
                doc.ClearSelection2(true);

                // SaveAs3 to the .stp path exports the body as STEP.
                int errs = 0, warns = 0;
                object exp = null;
                object adv = null;
                // The copy option writes the STEP without repointing the open document, and the
                // .stp extension selects the format; exp and adv are passed as null.
                bool saved = SwCom.Call(() => ((IModelDocExtension)doc.Extension).SaveAs3(
                    stepPath,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)(swSaveAsOptions_e.swSaveAsOptions_Silent |
                          swSaveAsOptions_e.swSaveAsOptions_Copy),
                    exp, adv, ref errs, ref warns), "SaveAs3(intake step)", log);
                log(string.Concat("intake SaveAs3 -> ok=", saved.ToString(),
                    " errs=", errs.ToString(), " warns=", warns.ToString(),
                    " exists=", File.Exists(stepPath).ToString()));
                // A true return alone is not trusted: the file must also exist and be non-empty.
                if (!saved || !File.Exists(stepPath) ||
                    new FileInfo(stepPath).Length == 0)
                    throw new SwExportFailure("step_export_failed",
                        "the part's solid could not be exported as STEP (errors "
                        + errs + ", warnings " + warns + ")");

                // Revision and license are read while the session is still running, before the
                // close.
                string revision = session.Revision;
                string license = session.LicenseType;
                // openedTitle is cleared only after a successful close, so a close that throws for
                // another reason leaves it set and the finally block retries CloseDoc.
                CloseAfterStepWritten(session, openedTitle, log);
                openedTitle = null;

                // A changed source here means something wrote the file
                // during the intake.
                if (!IntakeSourceIdentity.Matches(source, sourceHashBefore))
                {
                    // Removes the export so no STEP remains from a source that no longer matches
                    // its recorded hash.
                    TryDelete(stepPath);
                    throw new SwExportFailure("source_mismatch",
                        "the part changed during intake; import it again");
                }

                // Despite its name, this is the hash of the exported STEP file, stored as
                // step_sha256 in both objects.
                string sourceHashAfter = Sha256OfFile(stepPath);
                var result = new JsonValue.Object();
                result.Add("schema", new JsonValue.String(ResultSchema));
                result.Add("source_path", new JsonValue.String(source));
                result.Add("source_sha256", new JsonValue.String(sourceHashBefore));
                result.Add("source_filename",
                    new JsonValue.String(System.IO.Path.GetFileName(source)));
                result.Add("configuration", new JsonValue.String(configName));
                result.Add("step_path", new JsonValue.String(stepPath));
                result.Add("step_sha256", new JsonValue.String(sourceHashAfter));
                result.Add("step_bytes",
                    new JsonValue.Number(new FileInfo(stepPath).Length, true));
                // CheckpointJson is called again for the snapshot, so the two body objects are
                // separate instances with equal content.
                result.Add("body", CheckpointJson(measured));
                result.Add("solidworks_revision", new JsonValue.String(revision));
                result.Add("solidworks_license_type", new JsonValue.String(license));
                // The snapshot repeats the identity fields without paths, byte size, revision or
                // license.
                var intakeSnapshot = new JsonValue.Object();
                intakeSnapshot.Add("schema",
                    new JsonValue.String("solidworks_intake_snapshot.v1"));
                intakeSnapshot.Add("source_sha256",
                    new JsonValue.String(sourceHashBefore));
                intakeSnapshot.Add("source_filename",
                    new JsonValue.String(System.IO.Path.GetFileName(source)));
                intakeSnapshot.Add("configuration", new JsonValue.String(configName));
                intakeSnapshot.Add("step_sha256", new JsonValue.String(sourceHashAfter));
                intakeSnapshot.Add("body", CheckpointJson(measured));
                result.Add("snapshot", intakeSnapshot);
                return result;
            }
            catch (Exception e) when (SwWatchdog.Fired != null)
            {
                // The watchdog stopped SolidWorks; classify the failure as
                // the limit it is.
                throw SwWatchdog.FailureAfterKill(e);
            }
            finally
            {
                // Runs only when the document is still open; close errors are swallowed so
                // Teardown is still reached.
                if (openedTitle != null && session != null)
                {
                    try
                    {
                        SwCom.Call(() => session.Sw.CloseDoc(openedTitle),
                            "CloseDoc(intake finally)", log);
                    }
                    catch { }
                }
                if (session != null) session.Teardown();
            }
        }

        /// <summary>
        /// Only failures seen after the watchdog has fired are logged and absorbed; any other close
        /// error propagates out of Run.
        /// </summary>
        private static void CloseAfterStepWritten(SwSession session, string title,
            Action<string> log)
        {
            // The STEP is already written: a watchdog stop during this close
            // is logged instead of failing the intake.
            try
            {
                SwCom.Call(() => session.Sw.CloseDoc(title), "CloseDoc(intake)", log);
            }
            catch (Exception e) when (SwWatchdog.Fired != null)
            {
                log("intake: SolidWorks was stopped while closing the read-only part, after its STEP was written (" +
                    SwWatchdog.Fired.ErrorKind + ": " + SwWatchdog.Fired.Detail + "); the intake stands. Close error: " + e.Message);
            }
        }

        /// <summary>
        /// Volume, area and every coordinate pass through Json.R6; the two counts are written with
        /// the true flag that Run also uses for step_bytes.
        /// </summary>
        private static JsonValue.Object CheckpointJson(MeasuredState measured)
        {
            var body = new JsonValue.Object();
            body.Add("volume_mm3",
                new JsonValue.Number(Json.R6(measured.VolumeMm3)));
            AddVec(body, "bbox_min", measured.BboxMin);
            AddVec(body, "bbox_max", measured.BboxMax);
            AddVec(body, "centroid", measured.Centroid);
            body.Add("solid_count",
                new JsonValue.Number(measured.SolidCount, true));
            body.Add("surface_body_count",
                new JsonValue.Number(measured.SurfaceBodyCount, true));
            body.Add("surface_area_mm2",
                new JsonValue.Number(Json.R6(measured.SurfaceAreaMm2)));
            return body;
        }

        /// <summary>
        /// Writes the vector as a three-element [X, Y, Z] array under the given key.
        /// </summary>
        private static void AddVec(JsonValue.Object body, string key, Vec3 v)
        {
            var arr = new JsonValue.Array();
            arr.Add(new JsonValue.Number(Json.R6(v.X)));
            arr.Add(new JsonValue.Number(Json.R6(v.Y)));
            arr.Add(new JsonValue.Number(Json.R6(v.Z)));
            body.Add(key, arr);
        }

        /// <summary>
        /// Delegates to IntakeSourceIdentity, the same helper whose Matches check decides
        /// source_mismatch.
        /// </summary>
        internal static string Sha256OfFile(string path)
            => IntakeSourceIdentity.Sha256OfFile(path);

        private static void TryDelete(string path)
        {
            // Swallows every error, so a file that cannot be deleted is simply left in place.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
