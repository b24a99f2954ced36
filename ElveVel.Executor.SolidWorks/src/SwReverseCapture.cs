/*
 * Captures a SolidWorks part in reverse and writes the results to an output directory. It opens a
 * source .sldprt read-only and writes inspect.json and final.step. It can add dimension probes,
 * catalog and thread baselines, and prefix STEP files taken with the tree rolled back after chosen
 * features, then writes a capture.json manifest holding SHA-256 hashes. Run captures one part in
 * its own session, RunBatch works through a tab-separated list and restarts lost sessions, and
 * RunPilot runs a cohort member that shares one session across several pairs and keeps a receipt
 * file. Every path goes through Prepare and then Capture. The process-wide SwWatchdog.Fired value
 * is read in many places to tell a watchdog kill apart from an ordinary failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public static class SwReverseCapture
    {
        /// <summary>
        /// Upper bound on the source/output pairs one RunPilot call accepts; RunPilot checks it
        /// before any session starts.
        /// </summary>
        public const int MaxPilotPairs = 8;

        /// <summary>
        /// Captures on a session the caller already owns, with no checkpoints, the default
        /// configuration and no time budget; the checkpoint time is discarded and capture.json is
        /// written directly.
        /// </summary>
        internal static JsonValue.Object CaptureHolesInBorrowedFixture(
            SwSession session, string source, string output, Action<string> log,
            bool probeNativeDimensions = true)
        {
            double ignored;
            return Capture(session, source, Prepare(source, output, new string[0]), new string[0],
                log, null, false, 0, 0, out ignored, probeNativeDimensions);
        }

        /// <summary>
        /// Captures one part in a session that this method starts and disposes, returning the
        /// capture manifest.
        /// </summary>
        public static JsonValue.Object Run(string sourcePath, string outputDir, string[] checkpointFeatures,
            Action<string> log, string requestedConfiguration = null, bool probeFeatureDimensions = false,
            bool autoCheckpoints = false)
        {
            // Named checkpoints and automatic selection are mutually exclusive, so asking for both
            // fails before any file or process is touched.
            if (autoCheckpoints && checkpointFeatures.Length != 0)
            {
                throw new SwExportFailure("precondition", "capture takes named checkpoint features or --auto-checkpoints, not both");
            }
            // Validation and creation of the output directory happen before SolidWorks is
            // launched, so bad input costs no session start; the session's scratch "run" folder
            // then goes inside this now-existing output.
            var output = Prepare(sourcePath, outputDir, checkpointFeatures);
            using (var session = new SwSession(Path.Combine(output, "run"),
                "C:\\Program Files\\SOLIDWORKS Corp\\SOLIDWORKS\\SLDWORKS.exe", log))
            {
                session.Start();
                double ignored;
                // With auto checkpoints, at most 16 are chosen and they share a 1200 s budget; the
                // final flags turn on native probing and require a live session before
                // capture.json is made final.
                return Capture(session, sourcePath, output, checkpointFeatures, log, requestedConfiguration,
                    probeFeatureDimensions, autoCheckpoints ? 16 : 0, 1200, out ignored,
                    true, true);
            }
        }

        /// <summary>
        /// Captures every part named in a list file, one line per part, and returns the number of
        /// items that failed; a receipt file is written beside the list in every case.
        /// </summary>
        public static int RunBatch(string listPath, Action<string> log, bool autoCheckpoints = false)
        {
            // Blank lines are dropped, and each remaining line is split on tabs into source,
            // output and an optional configuration.
            var items = File.ReadAllLines(listPath)
                .Where(line => line.Trim().Length > 0).Select(line => line.Split('\t')).ToList();
            // One bad line rejects the whole list before any session is started.
            if (items.Any(parts => parts.Length != 2 && parts.Length != 3))
            {
                throw new SwExportFailure("precondition", "capture-batch lines must be source<TAB>outputDir[<TAB>configuration]");
            }
            // Session scratch folders sit next to the list file, not inside any item's output
            // directory.
            var runDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(listPath)) ?? ".", "run");
            var starts = 0;
            var failed = 0;
            var stops = new JsonValue.Array();
            try
            {
                // Assigning failed inside the return lets the finally block put the count into the
                // receipt.
                return failed = RunBatchItems(items, log, autoCheckpoints, () =>
                {
                    // The first session uses runDir and each restart gets a suffix: when starts is
                    // 0 the folder is runDir, and on the next call starts++ yields 1, so the
                    // folder is runDir-1, then runDir-2.
                    var session = new SwSession(starts++ == 0 ? runDir : runDir + "-" + (starts - 1),
                        "C:\\Program Files\\SOLIDWORKS Corp\\SOLIDWORKS\\SLDWORKS.exe", log);
                    // A session whose Start throws is disposed before the exception leaves, so no
                    // half-started process is kept.
                    try { session.Start(); return session; }
                    catch { session.Dispose(); throw; }
                }, CaptureDeveloperInto, stops.Add);
            }
            finally
            {
                // The receipt is built in finally, so it is written even when RunBatchItems
                // throws.
                var receipt = new JsonValue.Object();
                receipt.Add("schema", S("solidworks_capture_batch.v1"));
                receipt.Add("failed", new JsonValue.Number(failed, true, false));
                receipt.Add("session_stops", stops);
                WriteJson(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(listPath)), "capture_batch.json"), receipt);
            }
        }

        // Each item is judged against the session it ran on: when that session
        // is stopped, the stop is recorded for the item and a fresh session is
        // started for the remaining items.
        internal static int RunBatchItems(List<string[]> items, Action<string> log, bool autoCheckpoints,
            Func<SwSession> start, SwNativeCapture.PartCapture capture, Action<JsonValue> recordStop)
        {
            var failed = 0;
            SwSession session = null;
            string[] current = null;
            var itemStopped = false;
            try
            {
                foreach (var parts in items)
                {
                    // Sessions start lazily: once for the first item and again after a stop has
                    // set session to null.
                    if (session == null) { session = start(); itemStopped = false; }
                    current = parts;
                    // Prepare refuses a non-empty output directory, so a capture.json found after
                    // a failure can only have been written by this item.
                    var hadManifest = File.Exists(Path.Combine(parts[1], "capture.json"));
                    // A missing or whitespace-only third field means the part's default
                    // configuration.
                    var configuration = parts.Length == 3 && parts[2].Trim().Length > 0 ? parts[2] : null;
                    try
                    {
                        double ignored;
                        capture(session, parts[0], parts[1], configuration,
                            autoCheckpoints ? 16 : 0, 1200, log, out ignored);
                        log("capture-batch ok: " + parts[0] + (configuration == null ? "" : " [" + configuration + "]"));
                    }
                    catch (Exception ex) when (!(ex is OutOfMemoryException))
                    {
                        // A throw that comes after this item wrote its manifest, with the session
                        // then stopped, counts as success. This covers, for example, a CloseDoc
                        // failure after the manifest was written during teardown.
                        if (!hadManifest && File.Exists(Path.Combine(parts[1], "capture.json")) && CaptureStopped(session))
                        {
                            log("capture-batch ok after close stop: " + parts[0]);
                        }
                        else
                        {
                            failed++;
                            log("capture-batch failed: " + parts[0] + ": " + ex.Message);
                            try
                            {
                                // The error text goes into the item's own output directory and
                                // carries the SwExportFailure kind when there is one; an
                                // IOException here is ignored so the loop goes on.
                                Directory.CreateDirectory(Path.GetFullPath(parts[1]));
                                File.WriteAllText(Path.Combine(Path.GetFullPath(parts[1]), "capture_error.txt"),
                                    (ex is SwExportFailure failure ? failure.ErrorKind + ": " : "") + ex.Message,
                                    new UTF8Encoding(false));
                            }
                            catch (IOException)
                            {
                                // Best effort diagnostics; the next item still runs.
                            }
                        }
                    }
                    // Checked after every item, successful or not, so a lost session is never
                    // reused for the next line.
                    if (CaptureStopped(session))
                    {
                        RecordStop(session, parts, recordStop);
                        itemStopped = true;
                        // Disposing and clearing session makes the next iteration start a fresh
                        // one.
                        session.Dispose();
                        session = null;
                        log("capture-batch: SolidWorks session lost; restarting for the remaining items");
                    }
                }
                return failed;
            }
            finally
            {
                // The pid is read before Dispose and passed to RecordStop, so a stop recorded here
                // carries the pid the session had while it ran.
                var sessionPid = session?.Pid ?? 0;
                session?.Dispose();
                // After the loop, a stop is recorded only if the watchdog fired or the process
                // exited with a nonzero code; a missing exit code counts as 0, so a clean exit
                // records nothing.
                if (session != null && !itemStopped
                    && !(SwWatchdog.Fired == null && session.ObservedExitCode.GetValueOrDefault() == 0))
                {
                    // A session lost after the last item is recorded against that item.
                    RecordStop(session, current, recordStop, sessionPid);
                }
            }
        }

        // A capture is stopped when the watchdog fired or the session no longer answers.
        private static bool CaptureStopped(SwSession session)
        {
            // Either signal is enough: a set watchdog marks the capture as stopped even if
            // SolidWorks still answers.
            return SwWatchdog.Fired != null || !SessionAlive(session);
        }

        /// <summary>
        /// Builds one session_stops entry for an item; an explicit pid replaces the session's
        /// current one.
        /// </summary>
        private static void RecordStop(SwSession session, string[] parts, Action<JsonValue> recordStop,
            int? pid = null)
        {
            var fired = SwWatchdog.Fired;
            var stop = new JsonValue.Object();
            stop.Add("item", S(parts[0]));
            // Two-field lines record an empty configuration.
            stop.Add("configuration", S(parts.Length == 3 ? parts[2] : ""));
            // The watchdog's kind and detail take precedence; without them the text depends on
            // whether an exit code was observed.
            stop.Add("kind", S(fired?.ErrorKind ?? "solidworks_session_lost"));
            stop.Add("detail", S(fired?.Detail ?? (session.ObservedExitCode is int exit
                ? "SolidWorks exited during reverse capture teardown with code " + exit
                : "SolidWorks session was lost during reverse capture")));
            stop.Add("pid", new JsonValue.Number(pid ?? session.Pid, true, false));
            recordStop(stop);
        }

        /// <summary>
        /// Probes the session with a RevisionNumber call; a null application, an empty answer or
        /// either COM exception means the session is gone.
        /// </summary>
        internal static bool SessionAlive(SwSession session)
        {
            try
            {
                return session.Sw != null && !string.IsNullOrEmpty(session.Sw.RevisionNumber());
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException)
            {
                return false;
            }
        }

        // A cohort pilot member: one SolidWorks session shared by up to
        // MaxPilotPairs source/output pairs, with a durable receipt. States are
        // starting -> ready -> working -> done|failed.
        public static JsonValue.Object RunPilot(
            IReadOnlyList<string> sources, IReadOnlyList<string> outputs, string receiptPath,
            string gatePath, int gateTimeoutSeconds, bool autoCheckpoints,
            string cohortKey, CohortIdentity cohortRunner, string cohortJobName,
            string cohortLaunchIntentPath, Action<string> log)
        {
            // Equal, non-empty lists of at most MaxPilotPairs entries are required; for example, 9
            // sources and 9 outputs are refused.
            if (sources.Count != outputs.Count || sources.Count == 0 || sources.Count > MaxPilotPairs)
            {
                throw new SwExportFailure("precondition",
                    "capture-parallel takes 1.." + MaxPilotPairs + " source/output pairs, got " + sources.Count
                    + " sources for " + outputs.Count + " outputs");
            }
            // The session scratch folder sits beside the receipt, not inside any part's output.
            var scratch = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(receiptPath)) ?? ".", "run");
            var member = new JsonValue.Object();
            member.Add("schema", S("solidworks_capture_parallel_member.v1"));
            member.Add("state", S("starting"));
            member.Add("started_utc", S(DateTime.UtcNow.ToString("o")));
            member.Add("gate_path", S(gatePath ?? ""));
            // The "starting" receipt is on disk before the session launch begins, so a slow or
            // failed start still leaves a trace.
            WriteReceipt(receiptPath, member);
            var parts = new JsonValue.Array();
            StepExportOptionVector options = null;
            try
            {
                using (var session = new SwSession(scratch, "C:\\Program Files\\SOLIDWORKS Corp\\SOLIDWORKS\\SLDWORKS.exe",
                    log, cohortKey, cohortRunner, cohortJobName, cohortLaunchIntentPath))
                {
                    // The handle from the cohort-policy start supplies the SolidWorks pid, process
                    // and timing figures recorded in the "solidworks" stub.
                    var handle = session.Start(SwSessionPolicy.CohortPilot);
                    // These application STEP options are the baseline that every later read of the
                    // options is compared against.
                    var baseline = session.CaptureOptions;
                    member.Set("state", S("ready"));
                    member.Set("ready_utc", S(DateTime.UtcNow.ToString("o")));
                    member.Set("executor_pid", new JsonValue.Number(Process.GetCurrentProcess().Id, true, false));
                    member.Set("executor_creation_filetime",
                        S(ProcessIdentity.CurrentCreationFiletime().ToString(CultureInfo.InvariantCulture)));
                    var stub = new JsonValue.Object();
                    stub.Add("pid", new JsonValue.Number(handle.Pid, true, false));
                    stub.Add("creation_filetime",
                        S(ProcessIdentity.CreationFiletime(handle.Proc).ToString(CultureInfo.InvariantCulture)));
                    stub.Add("revision", S(session.Revision));
                    stub.Add("rot_seconds", new JsonValue.Number(handle.RotSeconds, false, false));
                    stub.Add("startup_seconds", new JsonValue.Number(handle.StartupSeconds, false, false));
                    member.Set("solidworks", stub);
                    member.Set("journal_dir", S(session.CohortJournalDir ?? ""));
                    member.Set("options_before", baseline.ToJson());
                    // The "ready" receipt is written before the gate wait, so whatever coordinates
                    // the cohort can see this member is up before it opens the gate.
                    WriteReceipt(receiptPath, member);
                    WaitForGate(gatePath, gateTimeoutSeconds, log);
                    member.Set("state", S("working"));
                    member.Set("work_started_utc", S(DateTime.UtcNow.ToString("o")));
                    WriteReceipt(receiptPath, member);
                    for (var index = 0; index < sources.Count; index++)
                    {
                        // Each pair gets its own Prepare, so a non-empty output directory fails
                        // the member at that pair and keeps the parts already captured.
                        var output = Prepare(sources[index], outputs[index], new string[0]);
                        var workStart = DateTime.UtcNow.ToString("o");
                        double ignored;
                        var manifest = Capture(session, sources[index], output, new string[0], log,
                            null, false, autoCheckpoints ? 16 : 0, 1200, out ignored, true);
                        // Options are re-read after every part and kept in the outer variable, so
                        // the failure receipt can report the last values seen.
                        options = SwStepOptions.ReadApplication(session.Sw, log);
                        var changed = StepExportOptionPolicy.ChangedOptions(baseline, options);
                        if (changed != null)
                        {
                            throw new SwExportFailure("step_options_changed", changed);
                        }
                        var part = new JsonValue.Object();
                        part.Add("index", new JsonValue.Number(index, true, false));
                        part.Add("source", S(Path.GetFullPath(sources[index])));
                        part.Add("output", S(output));
                        // These fields are copied from the manifest Capture returned, so the
                        // receipt and capture.json agree.
                        part.Add("source_sha256", manifest.Get("source_sha256"));
                        part.Add("configuration", manifest.Get("configuration"));
                        part.Add("final_step_sha256", manifest.Get("final_step_sha256"));
                        part.Add("inspect_sha256", manifest.Get("inspect_sha256"));
                        part.Add("checkpoints", manifest.Get("checkpoints"));
                        part.Add("work_start_utc", S(workStart));
                        part.Add("work_end_utc", S(DateTime.UtcNow.ToString("o")));
                        parts.Add(part);
                        member.Set("parts", parts);
                        // Rewriting the receipt after each part keeps finished parts on record if
                        // a later pair fails.
                        WriteReceipt(receiptPath, member);
                        log("capture-parallel part " + (index + 1) + "/" + sources.Count + " captured: " + sources[index]);
                    }
                    // A final comparison after the loop means the "done" state is only written
                    // with options equal to the baseline.
                    options = SwStepOptions.ReadApplication(session.Sw, log);
                    var optionsChanged = StepExportOptionPolicy.ChangedOptions(baseline, options);
                    if (optionsChanged != null)
                    {
                        throw new SwExportFailure("step_options_changed", optionsChanged);
                    }
                    member.Set("options_after", options.ToJson());
                    member.Set("state", S("done"));
                    member.Set("finished_utc", S(DateTime.UtcNow.ToString("o")));
                    member.Set("parts", parts);
                    WriteReceipt(receiptPath, member);
                    return member;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one in the session start or the gate wait, is recorded as
                // state "failed" with the parts finished so far. Exceptions that are not
                // SwExportFailure are labelled "executor_start".
                try
                {
                    if (options != null)
                    {
                        member.Set("options_after", options.ToJson());
                    }
                    member.Set("state", S("failed"));
                    member.Set("finished_utc", S(DateTime.UtcNow.ToString("o")));
                    member.Set("parts", parts);
                    member.Set("error_kind", S(ex is SwExportFailure failure ? failure.ErrorKind : "executor_start"));
                    member.Set("error_detail", S(ex.Message));
                    WriteReceipt(receiptPath, member);
                }
                catch
                {
                    // The original failure is the one worth reporting.
                }
                // The original exception is rethrown after the receipt, so callers see the real
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Blocks until the gate file exists; a null or empty gate path means no wait at all.
        /// </summary>
        private static void WaitForGate(string gatePath, int timeoutSeconds, Action<string> log)
        {
            if (string.IsNullOrEmpty(gatePath))
            {
                return;
            }
            var stopwatch = Stopwatch.StartNew();
            while (!File.Exists(gatePath))
            {
                // The elapsed time is checked before each sleep; with a 30 s timeout the file is
                // looked for about 120 times, 250 ms apart, before the precondition failure.
                if (stopwatch.Elapsed.TotalSeconds >= timeoutSeconds)
                {
                    throw new SwExportFailure("precondition",
                        "the cohort go gate " + gatePath + " was not observed within " + timeoutSeconds
                        + " s; this member captured nothing and its output stands as evidence");
                }
                Thread.Sleep(250);
            }
            log("go gate observed: " + gatePath);
        }

        /// <summary>
        /// Writes a receipt through a temporary file, so a reader never sees a half-written
        /// receipt, only the old or the new file.
        /// </summary>
        internal static void WriteReceipt(string path, JsonValue.Object receipt)
        {
            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full) ?? ".");
            var temporary = full + ".tmp";
            File.WriteAllText(temporary, Json.Write(receipt), new UTF8Encoding(false));
            // File.Move does not overwrite, so the old receipt is deleted first; between the
            // delete and the move no receipt exists at the path.
            if (File.Exists(full))
            {
                File.Delete(full);
            }
            File.Move(temporary, full);
        }

        /// <summary>
        /// Captures on a caller's session with a configuration and a checkpoint limit and budget,
        /// writing capture.json directly without the liveness gate.
        /// </summary>
        internal static JsonValue.Object CaptureInto(SwSession session, string sourcePath, string outputDir,
                string requestedConfiguration, int checkpointLimit, double checkpointSeconds, Action<string> log,
                out double checkpointSecondsUsed)
        {
            return Capture(session, sourcePath, Prepare(sourcePath, outputDir, new string[0]), new string[0], log,
                requestedConfiguration, false, checkpointLimit, checkpointSeconds, out checkpointSecondsUsed);
        }

        /// <summary>
        /// Same as CaptureInto, but the manifest is only made final through
        /// WriteDeveloperManifest's pending-file and liveness checks; RunBatch uses this one.
        /// </summary>
        private static JsonValue.Object CaptureDeveloperInto(SwSession session, string sourcePath, string outputDir,
                string configuration, int checkpointLimit, double checkpointSeconds, Action<string> log,
                out double checkpointSecondsUsed)
        {
            return Capture(session, sourcePath, Prepare(sourcePath, outputDir, new string[0]), new string[0], log,
                configuration, false, checkpointLimit, checkpointSeconds, out checkpointSecondsUsed, true, true);
        }

        /// <summary>
        /// Resolves both paths to full form, checks them and returns the full output directory,
        /// which is created if absent.
        /// </summary>
        private static string Prepare(string sourcePath, string outputDir, string[] checkpointFeatures)
        {
            var source = Path.GetFullPath(sourcePath);
            var output = Path.GetFullPath(outputDir);
            // The extension test ignores case, so "Part.SLDPRT" is accepted.
            if (!File.Exists(source) || !source.EndsWith(".sldprt", StringComparison.OrdinalIgnoreCase))
            {
                throw new SwExportFailure("source_invalid", "capture requires an existing .sldprt");
            }
            // Names are compared ordinally, so "Boss" and "boss" count as two different names.
            if (checkpointFeatures.Length > 16
                || checkpointFeatures.Distinct(StringComparer.Ordinal).Count() != checkpointFeatures.Length)
            {
                throw new SwExportFailure("precondition", "capture accepts at most 16 unique checkpoint feature names");
            }
            // An existing directory with any file or subfolder is refused, so capture files from
            // two runs never mix.
            if (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
            {
                throw new SwExportFailure("precondition", "capture output directory must be empty");
            }
            Directory.CreateDirectory(output);
            return output;
        }

        private static JsonValue.Object Capture(SwSession session, string sourcePath, string output,
                string[] checkpointFeatures, Action<string> log, string requestedConfiguration,
                bool probeFeatureDimensions, int autoCheckpointLimit, double autoCheckpointSeconds,
                out double checkpointSecondsUsed, bool probeNativeDimensions = true,
                bool requireLiveBeforeManifest = false)
        {
            // The source is hashed before it is opened and hashed again after the checkpoints,
            // which catches any change made to it during capture.
            var source = Path.GetFullPath(sourcePath);
            var sourceHash = SwIntake.Sha256OfFile(source);
            int errors = 0, warnings = 0;
            // Opened silently and read-only; an empty configuration string asks for the part's
            // default.
            var model = SwCom.Call(() => session.Sw.OpenDoc6(source, (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent | (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly,
                requestedConfiguration ?? "", ref errors, ref warnings),
                "OpenDoc6(reverse capture, read-only)", log, 6);
            // A document that was already open is refused, because the capture would then share a
            // model with another user of the session.
            if (model == null || (warnings & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
            {
                throw new SwExportFailure("document_open", "could not open an independent read-only source for capture");
            }
            var doc = (IModelDoc2)model;
            try
            {
                // SolidWorks may open a different configuration without failing, so the active
                // name is compared with the request.
                if (!string.IsNullOrEmpty(requestedConfiguration)
                    && ((IConfiguration)((IConfigurationManager)doc.ConfigurationManager).ActiveConfiguration).Name
                        != requestedConfiguration)
                {
                    throw new SwExportFailure("precondition", "the requested reverse capture configuration could not be opened: " + requestedConfiguration);
                }
                var inspector = new SwInspector(session.Sw, log);
                // inspect.json is written as soon as the inspection exists, then rewritten after
                // each probing step adds to the manifest.
                var manifest = inspector.InspectOpen(doc);
                manifest.Add("source_sha256", S(sourceHash));
                var features = (JsonValue.Array)manifest.Get("features");
                var configuration = manifest.Get("configuration").AsString();
                WriteJson(Path.Combine(output, "inspect.json"), manifest);
                // Maps each feature name to its tree position; a duplicate name makes
                // Dictionary.Add throw and fails the capture.
                var names = new Dictionary<string, int>(StringComparer.Ordinal);
                for (var index = 0; index < features.Items.Count; index++)
                {
                    var item = (JsonValue.Object)features.Items[index];
                    names.Add(item.Get("name").AsString(), index);
                }
                // Every named checkpoint is checked before any STEP is written, so a typo costs no
                // export time.
                foreach (var feature in checkpointFeatures)
                {
                    if (!names.ContainsKey(feature))
                    {
                        throw new SwExportFailure("precondition", "checkpoint feature is absent: " + feature);
                    }
                }
                // Automatic selection replaces the named list and is capped at 16 features,
                // whatever limit is passed in.
                if (autoCheckpointLimit > 0)
                {
                    checkpointFeatures = NativeCapture.SelectCheckpoints(features, Math.Min(autoCheckpointLimit, 16))
                        .ToArray();
                }
                // The final STEP is exported before any rollback, so it reflects the model as
                // opened.
                SaveStep(doc, Path.Combine(output, "final.step"), log);
                // With native probing off, dimension-probes.json still gets an empty array, so the
                // file is always present.
                var dimensionProbes = probeNativeDimensions ? inspector.CaptureDimensionBindings(doc, manifest, output, true,
                    !probeFeatureDimensions, true, false) : new JsonValue.Array();
                WriteJson(Path.Combine(output, "inspect.json"), manifest);
                WriteJson(Path.Combine(output, "dimension-probes.json"), dimensionProbes);
                inspector.CaptureNativeCatalogBaselines(doc, manifest, output);
                inspector.CaptureNativeThreadProfiles(doc, manifest, output);
                WriteJson(Path.Combine(output, "inspect.json"), manifest);
                // The time budget applies only to automatically selected checkpoints; named ones
                // all run.
                var checkpoints = ExportCheckpoints(doc, output, checkpointFeatures, names,
                    autoCheckpointLimit > 0, autoCheckpointSeconds, log, out checkpointSecondsUsed);
                if (sourceHash != SwIntake.Sha256OfFile(source))
                {
                    throw new SwExportFailure("source_mismatch", "source changed during reverse capture");
                }
                var result = new JsonValue.Object();
                result.Add("schema", S("solidworks_reverse_capture.v1"));
                result.Add("source_sha256", S(sourceHash));
                result.Add("configuration", S(configuration));
                result.Add("inspect_path", S("inspect.json"));
                // Hashes are taken from the files on disk, so inspect_sha256 covers the last
                // rewrite of inspect.json.
                result.Add("inspect_sha256", S(SwIntake.Sha256OfFile(Path.Combine(output, "inspect.json"))));
                result.Add("final_step_path", S("final.step"));
                result.Add("final_step_sha256", S(SwIntake.Sha256OfFile(Path.Combine(output, "final.step"))));
                result.Add("checkpoints", checkpoints);
                result.Add("dimension_probes", dimensionProbes);
                // Developer captures make capture.json final only after a watchdog and liveness
                // check; otherwise it is written at once.
                if (requireLiveBeforeManifest)
                {
                    WriteDeveloperManifest(session, output, result);
                }
                else
                {
                    WriteJson(Path.Combine(output, "capture.json"), result);
                }
                return result;
            }
            finally
            {
                // The document is closed on success and failure alike; close errors are logged,
                // not thrown, in the cases CloseCapturedDocument handles.
                CloseCapturedDocument(session, doc, log, requireLiveBeforeManifest);
            }
        }

        /// <summary>
        /// Exports one prefix STEP per checkpoint feature and returns an entry for each file that
        /// was actually written, together with the time spent.
        /// </summary>
        internal static JsonValue.Array ExportCheckpoints(IModelDoc2 doc, string output,
                IEnumerable<string> features, IDictionary<string, int> names, bool selected,
                double seconds, Action<string> log, out double elapsed)
        {
            var stopwatch = Stopwatch.StartNew();
            var array = new JsonValue.Array();
            // Exports run in tree order whatever order the names came in; a name missing from
            // names throws KeyNotFoundException.
            foreach (var name in features.OrderBy(n => names[n]))
            {
                // The budget is checked only before each feature, so an export that starts at 1199
                // s of a 1200 s budget still runs to the end.
                if (selected && stopwatch.Elapsed.TotalSeconds >= seconds)
                {
                    log("checkpoints stopped before " + name + ": this part's checkpoint time ("
                        + seconds.ToString("0") + " s) is spent; " + array.Items.Count + " exported");
                    break;
                }
                // The file name uses the feature's tree index padded to five digits: index 42
                // gives prefix-00042.step.
                var fileName = "prefix-" + names[name].ToString("D5") + ".step";
                try
                {
                    // Rolling to the end and then back after the feature means each checkpoint
                    // starts from the full tree, not from the previous rollback.
                    if (!SwCom.Call(() => ((IFeatureManager)doc.FeatureManager).EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToEnd, ""), "rollback to end(capture)", log, 6))
                    {
                        throw new SwExportFailure("precondition", "could not restore tree end before checkpoint");
                    }
                    if (!SwCom.Call(() => ((IFeatureManager)doc.FeatureManager).EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToAfterFeature, name), "rollback after " + name, log, 6))
                    {
                        throw new SwExportFailure("precondition", "could not roll after checkpoint feature: " + name);
                    }
                    // The rebuild's return value is not checked; an empty result is caught by the
                    // solid-body test or by SaveStep.
                    SwCom.Call(() => doc.ForceRebuild3(false), "rebuild checkpoint " + name, log, 6);
                    // A rolled-back state without a solid body has nothing to export.
                    if (selected && SwCom.Objs(SwCom.Call(
                            () => ((IPartDoc)doc).GetBodies2((int)swBodyType_e.swSolidBody, true),
                            "GetBodies2(checkpoint)", log, 6)).Length == 0)
                    {
                        log("checkpoint after " + name + " skipped: its rolled-back state holds no solid body");
                        continue;
                    }
                    // SaveStep throws on a missing or empty file, so reaching the entry below
                    // means the prefix file exists.
                    SaveStep(doc, Path.Combine(output, fileName), log);
                }
                catch (Exception ex) when (selected && (ex is SwExportFailure
                    || ex is System.Runtime.InteropServices.COMException
                    || ex is System.Runtime.InteropServices.InvalidComObjectException
                    || (SwWatchdog.Fired != null && !(ex is OutOfMemoryException))))
                {
                    // A prefix that cannot be exported does not cost the rest of the
                    // part; leftover partial bytes at the prefix path are removed.
                    try { File.Delete(Path.Combine(output, fileName)); }
                    catch (IOException)
                    {
                        // Best effort.
                    }
                    // After a watchdog kill the export is an interruption, not a
                    // checkpoint refusal.
                    if (ex is SwExportFailure refused && SwWatchdog.Fired == null)
                    {
                        log("checkpoint after " + name + " skipped: " + refused.ErrorKind + ": " + refused.Message);
                        continue;
                    }
                    log("checkpoints stopped at " + name + " (" + ex.GetType().Name + ": " + ex.Message
                        + "); " + array.Items.Count + " exported");
                    break;
                }
                var item = new JsonValue.Object();
                item.Add("feature_name", S(name));
                item.Add("feature_index", new JsonValue.Number(names[name], true, false));
                item.Add("step_path", S(fileName));
                item.Add("step_sha256", S(SwIntake.Sha256OfFile(Path.Combine(output, fileName))));
                array.Add(item);
            }
            // The elapsed time is reported even when the loop broke early.
            elapsed = stopwatch.Elapsed.TotalSeconds;
            return array;
        }

        /// <summary>
        /// Exports the model to path as a silent copy and throws step_export_failed unless
        /// SolidWorks reports success, no errors and a non-empty file.
        /// </summary>
        internal static void SaveStep(IModelDoc2 doc, string path, Action<string> log)
        {
            // The selection is cleared first so an earlier selection does not carry into SaveAs3.
            doc.ClearSelection2(true);
            int errors = 0, warnings = 0;
            var saved = SwCom.Call(() => ((IModelDocExtension)doc.Extension).SaveAs3(path, 0,
                (int)swSaveAsOptions_e.swSaveAsOptions_Silent | (int)swSaveAsOptions_e.swSaveAsOptions_Copy,
                null, null, ref errors, ref warnings), "SaveAs3(reverse STEP)", log, 6);
            if (!saved || errors != 0 || !File.Exists(path) || new FileInfo(path).Length == 0)
            {
                // The message tells a call that failed apart from one that claimed success but
                // left no file or an empty one.
                var reason = saved && errors == 0
                    ? "SolidWorks reported success but wrote " + (File.Exists(path) ? "an empty file" : "no file")
                    : "SaveAs3 returned " + (saved ? "true" : "false") + " with errors " + errors;
                throw new SwExportFailure("step_export_failed",
                    "reverse STEP export of " + Path.GetFileName(path) + " failed: " + reason
                    + " (warnings " + warnings + ")");
            }
        }

        /// <summary>
        /// Wraps a string as a JSON string value.
        /// </summary>
        private static JsonValue.String S(string value) { return new JsonValue.String(value); }

        // Closing the capture document can fail on a lost session; the failure
        // is logged rather than thrown.
        internal static void CloseCapturedDocument(SwSession session, IModelDoc2 doc, Action<string> log,
            bool developerCapture)
        {
            // The document is looked up by title to close it, which needs a working COM connection
            // to doc.
            try
            {
                SwCom.Call(() => session.Sw.CloseDoc(doc.GetTitle()), "CloseDoc(reverse capture)", log, 6);
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                || (developerCapture && SwWatchdog.Fired != null))
            {
                log("CloseDoc(reverse capture) failed; the session is likely lost: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the manifest to a .pending file and renames it to capture.json only if the
        /// watchdog reports no failure and the session still answers. A capture.json therefore
        /// means the session was alive when it was made final.
        /// </summary>
        internal static void WriteDeveloperManifest(SwSession session, string output, JsonValue.Object manifest)
        {
            var finalPath = Path.Combine(output, "capture.json");
            var pending = finalPath + ".pending";
            WriteJson(pending, manifest);
            var budget = SwWatchdog.FailureAfterKill(null);
            if (budget != null)
            {
                // On a watchdog failure the manifest stays at the .pending path, and the item is
                // not counted as ok by RunBatchItems.
                throw budget;
            }
            if (!SessionAlive(session))
            {
                throw new SwExportFailure("solidworks_session_lost",
                    "SolidWorks session was lost before the capture manifest");
            }
            File.Move(pending, finalPath);
        }

        private static void WriteJson(string path, JsonValue value)
        {
            // Writes UTF-8 without a byte-order mark, replacing any file already at path.
            File.WriteAllText(path, Json.Write(value), new UTF8Encoding(false));
        }
    }
}
