/*
 * Captures a SolidWorks assembly or part into an empty output directory and returns the manifest
 * it also writes as native_capture.json. Run checks the source and output and hashes the source,
 * then hands off to RunAssembly or RunPart. The assembly path inspects the root and each
 * subassembly, writes root.json, runs CaptureParts over the part pairs, then CaptureLinkedSources;
 * both paths end in Finish. One SwSession is passed by ref through the loops, and after each
 * document AfterCapturedDocument may replace it. The shared restarts counter gives each new
 * session its own run directory. The source hash taken at the start must still match at the end.
 */
namespace ElveVel.Executor.SolidWorks;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using ElveVel.Executor.Core;

/// <summary>Runs the native .sldasm/.sldprt capture inside the SolidWorks executor. The output is root.json and root.step for an assembly, one part_*/ capture per
/// document and native_capture.json as the manifest. After every document the session is checked for liveness and recycled or restarted as needed.</summary>
public static class SwNativeCapture
{
    /// <summary>
    /// Any NativeCaptureFailure from the checks or the capture is turned into an SwExportFailure;
    /// every other exception propagates unchanged.
    /// </summary>
    public static JsonValue.Object Run(SwNativeCaptureOptions options)
    {
        try
        {
            string source = Path.GetFullPath(options.SourcePath);
            string output = Path.GetFullPath(options.OutputDir);
            // The extension test ignores case, so "A.SLDASM" counts as an assembly.
            bool isAssembly = source.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase);
            // Rejects a missing file, and also any file that is neither .sldasm nor .sldprt.
            if (!File.Exists(source) || !isAssembly && !source.EndsWith(".sldprt", StringComparison.OrdinalIgnoreCase))
                throw new SwExportFailure("source_invalid", "native capture requires an existing .sldasm or .sldprt");
            // Without an explicit run directory, sessions run under output\run, inside the output
            // directory.
            string runDir = options.RunDir == null ? Path.Combine(output, "run") : Path.GetFullPath(options.RunDir);
            NativeCapture.CheckRunDir(output, runDir);
            // An existing output directory must be empty; a missing one is created on the next
            // line.
            if (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
                throw new SwExportFailure("precondition", "native capture output directory must be empty");
            Directory.CreateDirectory(output);
            // Null callbacks become no-ops, so later code calls log and progress without null
            // checks.
            Action<string> log = options.Log ?? (_ => { });
            Action<NativeCaptureProgress> progress = options.Progress ?? (_ => { });
            // This hash is taken before any capture; Finish hashes again and fails if the two
            // differ.
            string sourceSha = NativeCapture.Sha256Hex(source);
            log($"capture.native source={source} output={output} runDir={runDir}{(isAssembly ? " (assembly)" : " (part)")}");
            return isAssembly
                ? RunAssembly(source, output, runDir, Path.GetFileName(source), sourceSha, options, log, progress)
                : RunPart(source, output, runDir, Path.GetFileName(source), sourceSha, options, log, progress);
        }
        catch (NativeCaptureFailure failure)
        {
            // Keeps the error kind and message but not the original exception object.
            throw new SwExportFailure(failure.ErrorKind, failure.Message);
        }
    }

    /// <summary>Assembly capture: root.step + root.json from the assembly document, each subassembly document inspected in its listed configuration, then one
    /// part_NNNN per part pair.</summary>
    private static JsonValue.Object RunAssembly(string source, string output, string runDir, string sourceFilename, string sourceSha, SwNativeCaptureOptions options, Action<string> log, Action<NativeCaptureProgress> progress)
    {
        // Null between a lost session and its replacement, and null for good when no replacement
        // starts; the finally disposes whatever session is current at exit.
        SwSession session = null;
        // Number 0 is the first session; later numbers come from the restarts counter, and
        // StartSession turns them into run directory suffixes.
        Func<int, SwSession> start = number => StartSession(runDir, number, options, log);
        try
        {
            session = start(0);
            // Read from the first session only; this value goes into the manifest even when later
            // sessions replace it.
            string revision = session.Revision;
            progress(new NativeCaptureProgress { Phase = "inspect", Name = sourceFilename });
            log($"capture.native: inspecting assembly {source}");
            JsonValue.Object root;
            try
            {
                // The root is inspected with no configuration, and only this inspection writes a
                // STEP file (root.step).
                root = new SwAssemblyInspector(session.Sw, log).Inspect(source, null, Path.Combine(output, "root.step"));
                // The watchdog is asked even after a normal return, so a kill it reports still
                // fails the capture.
                var rootFailure = SwWatchdog.FailureAfterKill(null);
                if (rootFailure != null) throw rootFailure;
            }
            catch (Exception streamFailure)
            {
                // A watchdog kill failure replaces the caught exception; otherwise throw rethrows
                // the original with its stack.
                var killFailure = SwWatchdog.FailureAfterKill(streamFailure);
                if (killFailure != null) throw killFailure;
                throw;
            }
            // Failures here are only logged, so subassembly inspection goes ahead regardless.
            CloseOpenDocuments(session, log);
            var partPairs = NativeCapture.CollectPartPairs(root);
            var childPairs = NativeCapture.CollectSubassemblyPairs(root);
            log($"capture.native: {childPairs.Count} subassembly document(s) to inspect");
            log($"capture.native: {partPairs.Count} part pair(s) to capture");
            int restarts = 0;
            int capturedInSession = 0;
            JsonValue.Array subassemblies = new JsonValue.Array();
            for (int c = 0; c < childPairs.Count; c++)
            {
                var pair = childPairs[c];
                // Pairs from index 256 on get a precondition record without being opened or
                // counted against the session; with 300 pairs, 44 such records are added.
                if (c >= 256)
                {
                    subassemblies.Add(NativeCapture.SubassemblyRecord(
                        pair, null, "precondition",
                        "the capture inspects at most 256 subassembly documents/configurations"));
                    continue;
                }
                progress(new NativeCaptureProgress { Phase = "inspect", Index = c, Total = childPairs.Count,
                    Name = Path.GetFileName(pair.DocumentPath) });
                // Counted before the attempt, so failed inspections also count toward recycling
                // the session.
                capturedInSession++;
                try
                {
                    // A new inspector per child, with a null STEP path so nothing is exported for
                    // subassemblies.
                    var childInspector = new SwAssemblyInspector(session.Sw, log);
                    var child = childInspector.Inspect(pair.DocumentPath, pair.Configuration, null);
                    var streamFailure = SwWatchdog.FailureAfterKill(null);
                    if (streamFailure != null) throw streamFailure;
                    child.Add("source_sha256", new JsonValue.String(SwIntake.Sha256OfFile(pair.DocumentPath)));
                    subassemblies.Add(NativeCapture.SubassemblyRecord(pair, child, null, null));
                }
                catch (Exception childFailure) when (childFailure is not OutOfMemoryException)
                {
                    // Any failure except OutOfMemoryException becomes a failed record, and the
                    // loop moves on to the next child.
                    log($"capture.native subassembly failed: {pair.DocumentPath}: {childFailure}");
                    SwWatchdog.Classify(childFailure, out var childKind, out var childDetail);
                    subassemblies.Add(NativeCapture.SubassemblyRecord(pair, null, childKind, childDetail));
                }
                // Remaining work is the children after this one plus every part pair; with c = 2
                // of 5 children and 10 parts that is 12. If no session can be started, the start
                // failure is rethrown with its original stack and the whole assembly capture ends,
                // unlike the part loop, which writes failed rows.
                if (!AfterCapturedDocument(ref session, start, LaunchEnvironment.RelaunchDelay, log, ref restarts, ref capturedInSession,
                    childPairs.Count - c - 1 + partPairs.Count, "documents", out var childStartFailure))
                    ExceptionDispatchInfo.Capture(childStartFailure).Throw();
            }
            // Subassembly records and the source hash are added to the root object before it is
            // serialized.
            root.Add("subassembly_documents", subassemblies);
            root.Add("source_sha256", new JsonValue.String(SwIntake.Sha256OfFile(source)));
            WriteJson(Path.Combine(output, "root.json"), root);
            // The hash of root.json as written is what the manifest records for it.
            string rootInspectSha = NativeCapture.Sha256Hex(Path.Combine(output, "root.json"));

            // The session and both counters are passed by ref, so the part loop keeps the
            // subassembly loop's session count and restart numbering.
            var partResults = CaptureParts(ref session, partPairs, output, SwReverseCapture.CaptureInto, start,
                LaunchEnvironment.RelaunchDelay, log, progress, ref restarts, ref capturedInSession);
            // Sources linked from captured Parts get their own part_NNNN directories after every parent capture.
            // A session lost on the last part is left unreplaced by the part loop, so it is started again here.
            if (session == null && partResults.Any(r => r.Ok))
                session = StartReplacement(start, LaunchEnvironment.RelaunchDelay, log, ref restarts, out _);
            CaptureLinkedSources(session, partResults, output, log);
            return Finish(source, output, "assembly", sourceFilename, sourceSha, "root.json", rootInspectSha,
                revision, options.ExecutorVersion, partResults, log);
        }
        finally
        {
            // Disposes whichever session is current, which may be a replacement started inside the
            // loops.
            session?.Dispose();
        }
    }

    /// <summary>Single-part capture: part_0000 is the document; the configuration it was captured in is read back from the inspection so an already listed
    /// linked source is recognized.</summary>
    private static JsonValue.Object RunPart(string source, string output, string runDir, string sourceFilename, string sourceSha,
        SwNativeCaptureOptions options, Action<string> log, Action<NativeCaptureProgress> progress)
    {
        // A single session with no restart or recycle policy; using disposes it on return or
        // throw.
        using var session = StartSession(runDir, 0, options, log);
        string revision = session.Revision;
        progress(new NativeCaptureProgress { Phase = "part", Index = 0, Total = 1, Name = sourceFilename });
        JsonValue.Object inspect;
        try
        {
            // Captures straight into part_0000 with a limit of 16 and 1200 seconds, the same
            // values CaptureLinkedSources passes.
            inspect = SwReverseCapture.CaptureInto(session, source, Path.Combine(output, NativeCapture.PartDir(0)), null,
                16, 1200d, log, out _);
        }
        catch (Exception captureFailure)
        {
            var killFailure = SwWatchdog.FailureAfterKill(captureFailure);
            if (killFailure != null) throw killFailure;
            throw;
        }
        // Null when the inspection has no "configuration" entry or its value is not a string.
        var configuration = inspect.TryGet("configuration", out var c) && c is JsonValue.String s ? s.Value : null;
        string partDir = NativeCapture.PartDir(0);
        // The row is marked Ok so that CaptureLinkedSources reads its inspect.json.
        var singleResults = new List<NativeCapturePartResult> { new() { Dir = partDir, DocumentPath = source, Configuration = configuration, Ok = true } };
        CaptureLinkedSources(session, singleResults, output, log);
        return Finish(source, output, "part", sourceFilename, sourceSha, null, null, revision, options.ExecutorVersion,
            singleResults, log);
    }

    /// <summary>Captures the sources that captured Parts link to through unsuppressed Stock features as part_NNNN directories and records them as results, including
    /// sources linked from those captures in turn. A document already captured in the same configuration is not captured again; a source that cannot be captured gets a
    /// failed row. Every captured source must still hash to what its capture recorded.</summary>
    private static void CaptureLinkedSources(SwSession session, List<NativeCapturePartResult> results, string output, Action<string> log)
    {
        // Returns the string value, or null when the key is missing or holds another JSON type.
        static string Text(JsonValue.Object row, string key) => row.TryGet(key, out var value) && value is JsonValue.String text ? text.Value : null;
        // Only successful rows are seeded, so a linked source that matches a failed part row is
        // still captured.
        var captured = new HashSet<string>(results.Where(r => r.Ok).Select(r => PartDocumentKey(r.DocumentPath, r.Configuration)));
        // results.Count is re-read on every pass, so rows appended below are scanned too and
        // sources linked from linked sources are followed; a foreach would fail once the list
        // grows.
        for (int i = 0; i < results.Count; i++)
        {
            var row = results[i];
            if (!row.Ok) continue;
            // Each Ok row must have an inspect.json in its directory; rows without a features
            // array are skipped.
            var summary = Json.Parse(File.ReadAllText(Path.Combine(output, row.Dir, "inspect.json")));
            if (!((JsonValue.Object)summary).TryGet("features", out var f) || f is not JsonValue.Array features) continue;
            foreach (var feature in features.Items.OfType<JsonValue.Object>())
            {
                // A feature is skipped only when "suppressed" is present and true; a missing flag
                // counts as unsuppressed.
                if (feature.TryGet("suppressed", out var sup) && sup is JsonValue.Bool suppressed && suppressed.Value) continue;
                if (Text(feature, "type") != "Stock" || !feature.TryGet("definition", out var d) || d is not JsonValue.Object definition) continue;
                var linked = Text(definition, "source_document");
                string linkedConfiguration = Text(definition, "source_configuration");
                // Empty and relative paths are skipped. HashSet.Add both tests and records the
                // key, so a source is tried once even if its capture then fails.
                if (string.IsNullOrEmpty(linked) || !Path.IsPathRooted(linked) || !captured.Add(PartDocumentKey(linked, linkedConfiguration))) continue;
                // The limit counts every row, failed ones and the original part rows included, and
                // exceeding it ends the whole capture.
                if (results.Count >= 512) throw new SwExportFailure("precondition", "linked Part closure exceeds the native capture document limit");
                // The directory index follows the existing rows: with rows 0 to 2 present, the new
                // source gets index 3.
                string dir = NativeCapture.PartDir(results.Count);
                try
                {
                    // Documents from the previous capture are closed first; a failure to close is
                    // only logged.
                    CloseOpenDocuments(session, log);
                    SwReverseCapture.CaptureInto(session, linked, Path.Combine(output, dir), linkedConfiguration,
                        16, 1200d, log, out _);
                    results.Add(new NativeCapturePartResult { Dir = dir, DocumentPath = linked, Configuration = linkedConfiguration, Ok = true });
                }
                catch (Exception linkedFailure) when (linkedFailure is not OutOfMemoryException)
                {
                    // A watchdog kill ends the capture; any other failure gets a failed row, and
                    // no capture_error.txt is written for it here.
                    var linkedKill = SwWatchdog.FailureAfterKill(linkedFailure);
                    if (linkedKill != null) throw linkedKill;
                    SwWatchdog.Classify(linkedFailure, out var linkedKind, out var linkedDetail);
                    results.Add(new NativeCapturePartResult { Dir = dir, DocumentPath = linked, Configuration = linkedConfiguration, Ok = false,
                        ErrorKind = linkedKind, ErrorDetail = linkedDetail });
                }
            }
        }
        // Every Ok row, including the parts from the assembly loop, is rehashed against the
        // "sha256:"-prefixed value in its capture.json, and any mismatch ends the capture.
        foreach (var result in results.Where(r => r.Ok))
        {
            var captureJson = Json.Parse(File.ReadAllText(Path.Combine(output, result.Dir, "capture.json")));
            if (Text((JsonValue.Object)captureJson, "source_sha256") != "sha256:" + NativeCapture.Sha256Hex(result.DocumentPath))
                throw new SwExportFailure("source_mismatch", "linked source changed during native capture");
        }
    }

    /// <summary>
    /// Rehashes the source, builds the manifest from the results, lets FitToUploadLimits work on
    /// the output using the manifest's UTF-8 size before the file exists, then writes and returns
    /// the manifest.
    /// </summary>
    private static JsonValue.Object Finish(string source, string output, string kind, string sourceFilename, string sourceSha,
        string rootInspectPath, string rootInspectSha, string revision, string executorVersion, List<NativeCapturePartResult> results, Action<string> log)
    {
        string shaNow = NativeCapture.Sha256Hex(source);
        if (shaNow != sourceSha) throw new SwExportFailure("source_mismatch", "source changed during native capture");
        var manifest = NativeCapture.BuildManifest(kind, sourceFilename, sourceSha, rootInspectPath, rootInspectSha, revision, executorVersion, results);
        NativeCapture.FitToUploadLimits(output, "native_capture.json", Encoding.UTF8.GetByteCount(Json.Write(manifest)), log);
        WriteJson(Path.Combine(output, "native_capture.json"), manifest);
        log($"capture.native done: {results.Count(r => r.Ok)} part(s) ok, {results.Count(r => !r.Ok)} failed");
        return manifest;
    }

    /// <summary>
    /// Session 0 uses runDir itself and later sessions use runDir-N, so restarts = 2 gives
    /// "...\run-2". An empty SolidWorksExe option falls back to the default install path.
    /// </summary>
    private static SwSession StartSession(string runDir, int restarts, SwNativeCaptureOptions options, Action<string> log)
    {
        var session = new SwSession(restarts == 0 ? runDir : runDir + "-" + restarts,
            string.IsNullOrEmpty(options.SolidWorksExe) ? "C:\\Program Files\\SOLIDWORKS Corp\\SOLIDWORKS\\SLDWORKS.exe" : options.SolidWorksExe, log);
        try { session.Start(300); }
        catch
        {
            // The launch exception carries the diagnosis; a failed cleanup is only logged.
            try { session.Dispose(); }
            catch (Exception cleanupFailure) when (cleanupFailure is not OutOfMemoryException) { log($"dispose after failed start: {cleanupFailure.Message}"); }
            // The launch exception is rethrown as it was, after the session has been disposed.
            throw;
        }
        return session;
    }

    /// <summary>
    /// Shared by all loops. Any failure except OutOfMemoryException is logged and swallowed, so
    /// callers always carry on.
    /// </summary>
    private static void CloseOpenDocuments(SwSession session, Action<string> log)
    {
        try
        {
            SwCom.Call(() => session.Sw.CloseAllDocuments(true), "CloseAllDocuments(native capture)", log);
        }
        catch (Exception closeFailure) when (closeFailure is not OutOfMemoryException)
        {
            log($"CloseAllDocuments(native capture) failed: {closeFailure.Message}");
        }
    }

    /// <summary>Captures one document into outputDir in the caller's session and reports the checkpoint seconds it used.</summary>
    internal delegate JsonValue.Object PartCapture(SwSession session, string documentPath, string outputDir, string configuration,
        int checkpointLimit, double checkpointSeconds, Action<string> log, out double checkpointSecondsUsed);

    /// <summary>The key a capture result is filed under: the full, upper-cased source path plus the configuration it was inspected in, so differently spelled paths of
    /// one file share a key.</summary>
    internal static string PartDocumentKey(string documentPath, string configuration)
    {
        // "c:\a\B.sldprt" in "Default" gives "C:\A\B.SLDPRT\nDefault". A null configuration and an
        // empty one produce the same key.
        return Path.GetFullPath(documentPath).ToUpperInvariant() + "\n" + configuration;
    }

    /// <summary>The shared part loop of an assembly capture. A capture that fails gets a failed row and the capture continues; when no session can be started again,
    /// every remaining pair gets a failed row. Returns one row per pair, in order.</summary>
    internal static List<NativeCapturePartResult> CaptureParts(ref SwSession session, List<NativeCapturePart> pairs,
        string output, PartCapture capture, Func<int, SwSession> start, TimeSpan restartPause,
        Action<string> log, Action<NativeCaptureProgress> progress, ref int restarts, ref int capturedInSession)
    {
        // Both budgets shrink as parts are captured, and each part's allowance is worked out from
        // what is left and the number of parts left, this one included; at p = 0 of 4 pairs that
        // number is 4.
        var partResults = new List<NativeCapturePartResult>();
        int creditBudget = 2045;
        double text3dBudget = 1200d;
        for (int p = 0; p < pairs.Count; p++)
        {
            var pair = pairs[p];
            string partDir = NativeCapture.PartDir(p);
            progress(new NativeCaptureProgress { Phase = "part", Index = p, Total = pairs.Count,
                Name = Path.GetFileName(pair.DocumentPath) });
            capturedInSession++;
            var watch = Stopwatch.StartNew();
            try
            {
                // Checkpoint seconds not consumed by earlier parts are shared among the remaining ones.
                int parts = pairs.Count;
                capture(session, pair.DocumentPath, Path.Combine(output, partDir), pair.Configuration,
                    NativeCapture.PartCheckpointLimit(creditBudget, parts - p), NativeCapture.PartCheckpointSeconds(text3dBudget, parts - p),
                    log, out var text3dSpent);
                // Only successful captures deduct their spent seconds, because the out value is
                // not available after a throw.
                text3dBudget -= text3dSpent;
                partResults.Add(new NativeCapturePartResult { Dir = partDir, DocumentPath = pair.DocumentPath,
                    Configuration = pair.Configuration, Ok = true });
            }
            catch (Exception captureFailure) when (captureFailure is not OutOfMemoryException)
            {
                log($"capture.native part failed: {pair.DocumentPath}: {captureFailure}");
                // The failure is recorded both as a row and as capture_error.txt in the part
                // directory, and the loop carries on.
                var failed = FailedPart(partDir, pair, captureFailure);
                WriteCaptureError(Path.Combine(output, partDir), failed);
                partResults.Add(failed);
            }
            // Files left in the directory count against the budget whether the capture succeeded
            // or failed.
            creditBudget -= NativeCapture.PrefixFileCount(Path.Combine(output, partDir));
            log($"capture.native part done: {Path.GetFileName(pair.DocumentPath)} {watch.ElapsedMilliseconds} ms");
            // If no session can be started for the pairs after this one, those pairs get failed
            // rows with error files and the loop stops. With 10 pairs and the failure after p = 6,
            // pairs 7 to 9 are marked and left is 3.
            if (!AfterCapturedDocument(ref session, start, restartPause, log, ref restarts, ref capturedInSession,
                pairs.Count - p - 1, "parts", out var startFailure))
            {
                SwWatchdog.Classify(startFailure, out var endKind, out var endDetail);
                int left = pairs.Count - p - 1;
                string reason = $"not captured: SolidWorks could not be started again for the last {left} of {pairs.Count} part(s): {endDetail}";
                log($"capture.native: ending the capture with {p + 1} part(s) attempted; {endKind}: {reason}");
                for (int rest = p + 1; rest < pairs.Count; rest++)
                {
                    var skipped = new NativeCapturePartResult { Dir = NativeCapture.PartDir(rest), DocumentPath = pairs[rest].DocumentPath,
                        Configuration = pairs[rest].Configuration, Ok = false, ErrorKind = endKind, ErrorDetail = reason };
                    WriteCaptureError(Path.Combine(output, skipped.Dir), skipped);
                    partResults.Add(skipped);
                }
                break;
            }
        }
        return partResults;
    }

    /// <summary>Applies the document session policy after one captured document: a lost session is replaced while work remains, a worn one is recycled. Reports false
    /// when the remaining work cannot be captured.</summary>
    internal static bool AfterCapturedDocument(ref SwSession session, Func<int, SwSession> start, TimeSpan restartPause, Action<string> log,
        ref int restarts, ref int capturedInSession, int remaining, string what, out Exception startFailure)
    {
        // Documents are closed first, even on a session that may be dead; a failure to close is
        // only logged.
        startFailure = null;
        CloseOpenDocuments(session, log);
        // A lost session is replaced only while work remains. With nothing left the method reports
        // true and leaves session null, so callers must handle a null session afterwards.
        if (!SwReverseCapture.SessionAlive(session))
        {
            log($"capture.native: SolidWorks session lost; restarting for the remaining {what}");
            try { session.Dispose(); } catch (Exception lostFailure) when (lostFailure is not OutOfMemoryException) { log($"dispose after loss: {lostFailure.Message}"); }
            session = null;
            // The per-session count restarts at zero on both the loss path and the recycle path.
            capturedInSession = 0;
            if (remaining > 0) session = StartReplacement(start, restartPause, log, ref restarts, out startFailure);
            return remaining == 0 || session != null;
        }
        // NativeCapture.ShouldRecycleSession decides, given the documents done in this session and
        // the work remaining; a recycle always starts a new session.
        if (NativeCapture.ShouldRecycleSession(capturedInSession, remaining))
        {
            log($"capture.native: recycling the SolidWorks session after {capturedInSession} {what}");
            try { session.Dispose(); } catch (Exception recycleFailure) when (recycleFailure is not OutOfMemoryException) { log($"dispose after recycle: {recycleFailure.Message}"); }
            session = null;
            capturedInSession = 0;
            session = StartReplacement(start, restartPause, log, ref restarts, out startFailure);
            return session != null;
        }
        return true;
    }

    /// <summary>Starts a replacement session, retrying once after a pause, and hands back the last failure so the capture can be ended with its diagnosis rather than
    /// looking finished.</summary>
    private static SwSession StartReplacement(Func<int, SwSession> start, TimeSpan restartPause, Action<string> log,
        ref int restarts, out Exception startFailure)
    {
        // Two attempts at most. Each attempt bumps restarts so it gets its own run directory: with
        // restarts at 1, the attempts use 2 and 3.
        startFailure = null;
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            restarts++;
            try { return start(restarts); }
            catch (Exception replacementFailure) when (replacementFailure is not OutOfMemoryException)
            {
                startFailure = replacementFailure;
                log($"capture.native: SolidWorks session {restarts} did not start (attempt {attempt} of 2): {replacementFailure.Message}");
                // The pause comes only between the first and second attempt, and only when it is
                // positive.
                if (attempt == 1 && restartPause > TimeSpan.Zero) System.Threading.Thread.Sleep(restartPause);
            }
        }
        // Reached only when both attempts fail; startFailure then holds the second failure.
        return null;
    }

    /// <summary>
    /// SwWatchdog.Classify turns the exception into the error kind and detail stored on the failed
    /// row.
    /// </summary>
    internal static NativeCapturePartResult FailedPart(string dir, NativeCapturePart pair, Exception failure)
    {
        SwWatchdog.Classify(failure, out var kind, out var detail);
        return new NativeCapturePartResult { Dir = dir, DocumentPath = pair.DocumentPath, Configuration = pair.Configuration,
            Ok = false, ErrorKind = kind, ErrorDetail = detail };
    }

    /// <summary>
    /// Creates the directory in case the capture never did, and writes "kind: detail" as UTF-8
    /// without a BOM. Only IOException is swallowed; other errors, such as access denial,
    /// propagate.
    /// </summary>
    private static void WriteCaptureError(string outputDir, NativeCapturePartResult failed)
    {
        try
        {
            Directory.CreateDirectory(outputDir);
            File.WriteAllText(Path.Combine(outputDir, "capture_error.txt"),
                $"{failed.ErrorKind}: {failed.ErrorDetail}", new UTF8Encoding(false));
        }
        catch (IOException) { /* best effort */ }
    }

    /// <summary>
    /// The JSON is written as UTF-8 without a byte order mark.
    /// </summary>
    private static void WriteJson(string path, JsonValue value)
    {
        File.WriteAllText(path, Json.Write(value), new UTF8Encoding(false));
    }
}
