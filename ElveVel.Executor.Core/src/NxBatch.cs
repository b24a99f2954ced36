/*
 * Turns a JSON batch request into validated items, runs them through one or more engine sessions,
 * and folds each item's outcome into one result envelope. It also validates native capture and
 * read-only intake launches, and holds small records for registry keys and NX installations.
 * ParseRequest comes first: it refuses malformed input with a "precondition" NxFailure and
 * resolves every path to a full path. Run then asks the caller's check about each item, sends the
 * rest to launch one session at a time, and reads results from the session's own result or from
 * per-item evidence files. ExitCode reduces the envelope to 0 or 2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// One NX part per item: a list of exports, updates, parameter perturbations and
    /// capture jobs carried out by as few NX sessions as it takes.
    /// nx_batch_request.v1: `{ "schema": "nx_batch_request.v1", "items": [ {
    /// "id", "kind": "export", "bundleDir", "savePath", "runDir" }, { ...,
    /// "kind": "update", "bundleDir", "targetPath", "runDir" }, { ...,
    /// "kind": "perturb", "path", "expression", "value", "runDir" }, { ...,
    /// "kind": "capture", "path", "runDir" } ] }`.
    /// </summary>
    public static class NxBatch
    {
        /// <summary>The contract the queue operator writes (shared).</summary>
        public const string RequestSchema = "nx_batch_request.v1";

        /// <summary>The result envelope the CLI writes.</summary>
        public const string ResultSchema = "nx_batch_result.v1";

        /// <summary>The Engine method batch calls.</summary>
        public const string EngineMethod = "batch";

        /// <summary>The most items one request may hold.</summary>
        public const int MaxItems = 200;

        /// <summary>Items per NX session before the engine recycles it.</summary>
        public const int RecycleAfter = 25;

        /// <summary>The batch method, CLI, item kinds and limits this engine
        /// supports, for the handshake.</summary>
        public static JsonValue.Object HelloJson()
        {
            // A new object is built on every call, so a caller may add to the returned handshake
            // without changing later ones.
            var hello = new JsonValue.Object();
            var methods = new JsonValue.Array();
            methods.Add(new JsonValue.String("nx.batch"));
            hello.Add("methods", methods);
            hello.Add("cli", new JsonValue.String("nx-batch"));
            var kinds = new JsonValue.Array();
            // Kinds is declared below this method, but it is a static field initializer, so it is
            // already filled before any static member of the class can read it.
            foreach (var kind in Kinds)
                kinds.Add(new JsonValue.String(kind));
            hello.Add("kinds", kinds);
            hello.Add("max_items", new JsonValue.Number(MaxItems, integer: true));
            hello.Add("recycle_after", new JsonValue.Number(RecycleAfter, integer: true));
            return hello;
        }

        /// <summary>Every item kind the queue may carry (shared).</summary>
        public static readonly IReadOnlyList<string> Kinds = new[]
        {
            "export", "update", "perturb", "capture",
        };

        /// <summary>Parses and validates a batch request.</summary>
        public static List<NxBatchItem> ParseRequest(string json)
        {
            JsonValue.Object root;
            try
            {
                // If the text parses to an array or a scalar, the `as` cast gives null, and the
                // null check below refuses it.
                root = Json.Parse(json) as JsonValue.Object;
            }
            catch (JsonError error)
            {
                throw new NxFailure("precondition", "batch.json is not JSON: " + error.Message);
            }
            if (root == null) throw new NxFailure("precondition", "batch.json is not a JSON object.");
            // Only schema and items may appear at the top level. Any other key fails the whole
            // request, even before the schema value is checked.
            foreach (var member in root.Items)
                if (member.Key != "schema" && member.Key != "items")
                    throw new NxFailure("precondition",
                        "batch.json has an unknown field '" + member.Key + "'.");
            // The schema must be exactly this string. A number, or the same text with different
            // casing, fails.
            if (!(root.TryGet("schema", out var schema) && schema is JsonValue.String schemaText
                  && schemaText.Value == RequestSchema))
                throw new NxFailure("precondition", "batch.json's schema must be " + RequestSchema + ".");
            // A missing key, a non-array value and an empty array all get the same message. The
            // pattern variable items stays usable after this statement because the throw leaves
            // only the matched case.
            if (!(root.TryGet("items", out var itemsValue) && itemsValue is JsonValue.Array items
                  && items.Items.Count > 0))
                throw new NxFailure("precondition", "batch.json needs a non-empty items array.");
            // The limit is inclusive: 200 items pass and 201 fail.
            if (items.Items.Count > MaxItems)
                throw new NxFailure("precondition",
                    "batch.json holds " + items.Items.Count + " items; the most is " + MaxItems + ".");
            var parsed = new List<NxBatchItem>();
            // Ordinal comparison, so the ids "A" and "a" count as different and are both accepted.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Every failure throws, so index always equals the position of the item being checked,
            // and error messages can name it.
            var index = 0;
            foreach (var value in items.Items)
            {
                // The first bad item fails the whole request. No partial list is ever returned.
                if (!(value is JsonValue.Object item))
                    throw new NxFailure("precondition",
                        "batch item " + index + " is not an object.");
                // Str gives null for a missing or non-string kind. Null matches no branch, so
                // known becomes null, and the message shows an empty kind because concatenating
                // null adds nothing.
                var kind = Str(item, "kind");
                // Each kind's field list serves twice: it limits which keys are allowed, and below
                // it decides which keys are required.
                var known = kind == "export" ? new[] { "id", "kind", "bundleDir", "savePath", "runDir" }
                    : kind == "update" ? new[] { "id", "kind", "bundleDir", "targetPath", "runDir" }
                    : kind == "perturb" ? new[] { "id", "kind", "path", "expression", "value", "runDir" }
                    : kind == "capture" ? new[] { "id", "kind", "path", "runDir" }
                    : null;
                if (known == null)
                    throw new NxFailure("precondition",
                        "batch item " + index + " has kind '" + kind
                        + "'; kinds are export, update, perturb and capture.");
                // The match is exact and case-sensitive, so "BundleDir" or "run_dir" counts as an
                // unknown field and is refused.
                foreach (var member in item.Items)
                    if (!known.Contains(member.Key))
                        throw new NxFailure("precondition",
                            "batch item " + index + " has an unknown field '" + member.Key + "'.");
                // Every listed field except value must be a non-empty string. A numeric id such as
                // 5 fails here because Str returns null for non-strings. value is a number, so it
                // is checked separately below.
                foreach (var field in known)
                    if (field != "value"
                        && string.IsNullOrEmpty(Str(item, field)))
                        throw new NxFailure("precondition",
                            "batch item " + index + " needs " + field + ".");
                // For every kind other than perturb this stays 0.0, and the item's Value is never
                // sent to the engine.
                var perturbValue = 0.0;
                if (kind == "perturb")
                {
                    // Only a JSON number is accepted. The string "1.5" fails with the "needs a
                    // number value" message.
                    if (!(item.TryGet("value", out var value2)
                          && value2 is JsonValue.Number number))
                        throw new NxFailure("precondition",
                            "batch item " + index + " needs a number value.");
                    perturbValue = number.Value;
                }
                // Path.GetFullPath resolves relative paths against the process's current
                // directory, so relative paths in a request depend on where the CLI runs. Fields
                // that do not belong to the item's kind are left null.
                var entry = new NxBatchItem
                {
                    Id = Str(item, "id"),
                    Kind = kind,
                    BundleDir = kind == "perturb" || kind == "capture"
                        ? null
                        : Path.GetFullPath(Str(item, "bundleDir")),
                    SavePath = kind == "export"
                        ? Path.GetFullPath(Str(item, "savePath"))
                        : null,
                    TargetPath = kind == "update"
                        ? Path.GetFullPath(Str(item, "targetPath"))
                        : null,
                    PartPath = kind == "perturb" || kind == "capture"
                        ? Path.GetFullPath(Str(item, "path"))
                        : null,
                    Expression = kind == "perturb"
                        ? Str(item, "expression")
                        : null,
                    Value = perturbValue,
                    RunDir = Path.GetFullPath(Str(item, "runDir")),
                };
                // Duplicates are checked only after the item is fully validated, so the second
                // item carrying an id is the one reported. Run keys its results by id, so ids must
                // be unique.
                if (!ids.Add(entry.Id))
                    throw new NxFailure("precondition",
                        "batch item id '" + entry.Id + "' is repeated.");
                parsed.Add(entry);
                index++;
            }
            return parsed;
        }

        /// <summary>BatchRunner's native item line for one entry.</summary>
        public static JsonValue.Object EngineItem(NxBatchItem item)
        {
            // Wire keys are snake_case (bundle_dir, run_dir), while the request uses camelCase. Id
            // and kind are always sent.
            var wire = new JsonValue.Object();
            wire.Add("id", new JsonValue.String(item.Id));
            wire.Add("kind", new JsonValue.String(item.Kind));
            // Each kind sends only its own fields, matching the per-kind field sets ParseRequest
            // accepted.
            if (item.Kind == "capture")
            {
                wire.Add("path", new JsonValue.String(item.PartPath));
                wire.Add("run_dir", new JsonValue.String(item.RunDir));
            }
            else if (item.Kind == "perturb")
            {
                wire.Add("path", new JsonValue.String(item.PartPath));
                wire.Add("expression", new JsonValue.String(item.Expression));
                wire.Add("value", new JsonValue.Number(item.Value));
                wire.Add("run_dir", new JsonValue.String(item.RunDir));
            }
            else
            {
                // When Bundle is set, its BundleDir takes priority over the request's bundleDir.
                // ParseRequest does not set Bundle.
                wire.Add("bundle_dir",
                    new JsonValue.String(item.Bundle != null
                        ? item.Bundle.BundleDir
                        : item.BundleDir));
                // Any kind that reaches this branch and is not export is sent with target_path, as
                // an update.
                if (item.Kind == "export")
                    wire.Add("save_path", new JsonValue.String(item.SavePath));
                else
                    wire.Add("target_path",
                        new JsonValue.String(item.TargetPath));
                wire.Add("run_dir", new JsonValue.String(item.RunDir));
            }
            return wire;
        }

        /// <summary>Launches sessions until every item has a result.</summary>
        public static JsonValue.Object Run(
            IList<NxBatchItem> items,
            Func<NxBatchItem, NxFailure> check,
            Func<JsonValue.Object, int, NxBatchSessionRun> launch,
            int recycleAfter = RecycleAfter)
        {
            // Results are keyed by id. This depends on the uniqueness ParseRequest enforces; a
            // repeated id would overwrite an earlier result.
            var results = new Dictionary<string, JsonValue.Object>(StringComparer.Ordinal);
            var remaining = new List<NxBatchItem>();
            foreach (var item in items)
            {
                NxFailure refusal;
                // check may either return a refusal or throw an NxFailure, and both are recorded
                // the same way. Any other exception type escapes and ends Run.
                try { refusal = check(item); }
                catch (NxFailure failure) { refusal = failure; }
                // A refused item gets a failed entry with zero seconds and is never sent to an
                // engine.
                if (refusal != null)
                    results[item.Id] = ItemResult(item, false, null,
                        refusal.ErrorKind, refusal.Message, 0);
                else remaining.Add(item);
            }
            var sessions = new JsonValue.Array();
            JsonValue.Object license = null;
            JsonValue.Object sessionFailure = null;
            // Session numbers start at 1. The number is passed to launch and recorded in
            // session_failure.
            var session = 0;
            while (remaining.Count > 0)
            {
                session++;
                var request = new JsonValue.Object();
                var engineItems = new JsonValue.Array();
                // Every session is sent all still-unfinished items, not a slice of them, together
                // with the recycle_after count.
                foreach (var item in remaining)
                    engineItems.Add(EngineItem(item));
                request.Add("items", engineItems);
                request.Add("recycle_after",
                    new JsonValue.Number(recycleAfter, integer: true));
                var run = launch(request, session);
                // A license notice in the session's syslog takes priority. Otherwise the engine
                // result's own license_session is used, and only when the session succeeded.
                var sessionLicense = NxExport.LicenseSessionNotice(run.SyslogText)
                                     ?? EngineLicenseNotice(run);
                // Only the first notice is kept for the envelope. Each item still carries its own
                // session's notice.
                if (sessionLicense != null && license == null)
                    license = sessionLicense;
                var ran = new List<string>();
                var byId = EngineItemResults(run);
                foreach (var item in remaining)
                {
                    // An item the session gave no entry for is left unfinished. It is retried in
                    // the next session, unless the loop stops first.
                    if (!byId.TryGetValue(item.Id, out var entry))
                        continue;
                    var report = ReadReport(entry);
                    // Success needs both a Bool true "ok" and a readable report. An engine "ok"
                    // with a missing or unparsable report_path is recorded as a failure with a
                    // null report.
                    var ok = entry.TryGet("ok", out var okValue) && okValue is JsonValue.Bool okBool
                             && okBool.Value && report != null;
                    // error_kind and error_detail are copied only when they are strings. seconds
                    // falls back to 0 when it is missing or not a number.
                    results[item.Id] = ItemResult(item, ok, report,
                        Str(entry, "error_kind"),
                        Str(entry, "error_detail"),
                        entry.TryGet("seconds", out var secondsValue)
                            && secondsValue is JsonValue.Number secondsNumber
                            ? secondsNumber.Value
                            : 0,
                        sessionLicense);
                    ran.Add(item.Id);
                }
                if (!run.Outcome.Ok)
                {
                    // A crashed session still names its in-flight item, which
                    // fails with the session's own error.
                    var inFlight = InFlight(run.Events, ran);
                    // If no item is in flight, or the in-flight id is not among the remaining
                    // items, no item is blamed for the crash.
                    var crashed = remaining.FirstOrDefault(item => item.Id == inFlight);
                    if (crashed != null)
                    {
                        results[crashed.Id] = ItemResult(crashed, false, null,
                            run.Outcome.ErrorKind, run.Outcome.Message, 0, sessionLicense);
                        ran.Add(crashed.Id);
                    }
                    // The loop breaks right after a failed session, so the envelope holds at most
                    // one session_failure. A null error kind falls back to "nx_engine_crashed".
                    sessionFailure = new JsonValue.Object();
                    sessionFailure.Add("error_kind",
                        new JsonValue.String(run.Outcome.ErrorKind ?? "nx_engine_crashed"));
                    sessionFailure.Add("error_detail",
                        new JsonValue.String(run.Outcome.Message ?? ""));
                    sessionFailure.Add("session",
                        new JsonValue.Number(session, integer: true));
                }
                sessions.Add(SessionJson(run, ran, sessionLicense));
                // After a failed session or any license notice, items still unfinished get no
                // entry at all. For example, with 10 items, a crash on item 4 after items 1–3
                // finish gives entries for 1–4 only, and ExitCode returns 2.
                if (!run.Outcome.Ok || sessionLicense != null)
                    break;
                // Items finished this session drop out, and the rest carry into the next launch.
                remaining = remaining.Where(item => !ran.Contains(item.Id)).ToList();
                // A session that finished nothing ends the loop. Without this, the same set would
                // be relaunched forever, and those items stay without entries.
                if (ran.Count == 0)
                    break;
            }
            var root = new JsonValue.Object();
            root.Add("schema", new JsonValue.String(ResultSchema));
            var resultItems = new JsonValue.Array();
            // Entries follow the order of the request, not the order items finished. Items with no
            // result are left out.
            foreach (var item in items)
                if (results.TryGetValue(item.Id, out var entry))
                    resultItems.Add(entry);
            root.Add("items", resultItems);
            root.Add("sessions", sessions);
            // license_session is always present, as JSON null when no session reported one.
            root.Add("license_session", license ?? (JsonValue)new JsonValue.Null());
            if (sessionFailure != null)
                root.Add("session_failure", sessionFailure);
            return root;
        }

        /// <summary>A license refusal from the session's own result, for the
        /// batch envelope's license_session.</summary>
        private static JsonValue.Object EngineLicenseNotice(NxBatchSessionRun run)
        {
            // Only a successful outcome's result is read here. A failed session can report a
            // license notice only through its syslog.
            if (run.Outcome == null || !run.Outcome.Ok || run.Outcome.Result == null)
                return null;
            // A license_session that is not an object gives null through the `as` cast.
            return run.Outcome.Result.TryGet("license_session", out var notice)
                ? notice as JsonValue.Object
                : null;
        }

        /// <summary>0 when every item succeeded, 2 otherwise.</summary>
        public static int ExitCode(IList<NxBatchItem> items, JsonValue.Object result)
        {
            // The casts assume the envelope shape that Run builds.
            var itemsArray = (JsonValue.Array)result.Get("items");
            // Fewer entries than items means some item never got a result, for example after an
            // early stop, and that counts as failure.
            if (itemsArray.Items.Count != items.Count) return 2;
            // An entry fails if its ok is missing, is not a Bool, or is false.
            foreach (var item in itemsArray.Items)
                if (!(((JsonValue.Object)item).Get("ok") is JsonValue.Bool okValue)
                    || !okValue.Value)
                    return 2;
            return 0;
        }

        /// <summary>Each item's entry keyed by id - the session's own
        /// result, else every per-item evidence file it left.</summary>
        private static Dictionary<string, JsonValue.Object> EngineItemResults(NxBatchSessionRun run)
        {
            var byId = new Dictionary<string, JsonValue.Object>(StringComparer.Ordinal);
            // The session's own items array is used whenever the session succeeded with a result.
            // Evidence files are read only when there is no such result.
            if (run.Outcome.Ok && run.Outcome.Result != null
                && run.Outcome.Result.TryGet("items", out var value)
                && value is JsonValue.Array items)
            {
                foreach (var entry in items.Items)
                    if (entry is JsonValue.Object o && Str(o, "id") != null)
                        byId[Str(o, "id")] = o;
                return byId;
            }
            // With no run directory, or no items folder under it, the map stays empty and every
            // remaining item counts as unfinished.
            var dir = run.RunDir == null ? null : Path.Combine(run.RunDir, "items");
            if (dir == null || !Directory.Exists(dir))
                return byId;
            // Directory.GetFiles returns files in no guaranteed order, so when two evidence files
            // share an id, which one wins is not fixed.
            foreach (var file in Directory.GetFiles(dir, "*.json"))
            {
                try
                {
                    // The decoder is strict (throwOnInvalidBytes), so invalid UTF-8 raises
                    // DecoderFallbackException, and the file is skipped instead of being read with
                    // replacement characters.
                    if (NxEngine.ParseEvidence(File.ReadAllText(file, new UTF8Encoding(false, true)))
                        is JsonValue.Object o && Str(o, "id") != null)
                        byId[Str(o, "id")] = o;
                }
                catch (Exception error) when (error is JsonError || error is IOException
                                              || error is DecoderFallbackException) { }
            }
            return byId;
        }

        /// <summary>The item report the engine wrote for its verdict.</summary>
        private static JsonValue.Object ReadReport(JsonValue.Object entry)
        {
            // report_path is used as the engine wrote it. A relative path resolves against the
            // current directory.
            var path = Str(entry, "report_path");
            if (path == null || !File.Exists(path))
                return null;
            try
            {
                // The same strict decoding as for evidence files. A report that parses to a
                // non-object becomes null, which makes the item fail in Run.
                return NxEngine.ParseEvidence(File.ReadAllText(path, new UTF8Encoding(false, true)))
                       as JsonValue.Object;
            }
            catch (Exception error) when (error is JsonError || error is IOException
                                          || error is DecoderFallbackException)
            {
                return null;
            }
        }

        /// <summary>The item in flight when the session died: started by an
        /// item_start event, not closed by its item_done event and not among
        /// the finished items. Null when there is none.</summary>
        public static string InFlight(
            IEnumerable<JsonValue.Object> events, ICollection<string> finished)
        {
            // Only the most recent start is tracked, which assumes the engine handles one item at
            // a time.
            string started = null;
            foreach (var evt in events)
            {
                var kind = Str(evt, "event");
                var id = Str(evt, "item_id");
                // Example: start A, done A, start B leaves B. Start A, start B, done A also leaves
                // B, because done A does not match the tracked id.
                if (kind == "item_start")
                    started = id;
                else if (kind == "item_done" && id == started)
                    started = null;
            }
            // An item already recorded as finished in this session is never blamed, even if its
            // done event is missing.
            return started == null || finished.Contains(started) ? null : started;
        }

        /// <summary>The translator envelope's item entry.</summary>
        private static JsonValue.Object ItemResult(
            NxBatchItem item, bool ok, JsonValue.Object report, string errorKind, string errorDetail,
            double seconds, JsonValue.Object license = null)
        {
            // Every entry has the same keys in the same order. Absent values are written as JSON
            // null rather than left out; only license_session is added conditionally.
            var entry = new JsonValue.Object();
            entry.Add("id", new JsonValue.String(item.Id));
            entry.Add("kind", new JsonValue.String(item.Kind));
            entry.Add("ok", new JsonValue.Bool(ok));
            entry.Add("report", report ?? (JsonValue)new JsonValue.Null());
            entry.Add("error_kind",
                errorKind != null ? new JsonValue.String(errorKind) : (JsonValue)new JsonValue.Null());
            entry.Add("error_detail",
                errorDetail != null ? new JsonValue.String(errorDetail) : (JsonValue)new JsonValue.Null());
            entry.Add("run_dir", new JsonValue.String(item.RunDir));
            // seconds is rounded to three decimals, so 1.23456 becomes 1.235.
            entry.Add("seconds", new JsonValue.Number(Math.Round(seconds, 3)));
            if (license != null)
                entry.Add("license_session", license);
            return entry;
        }

        /// <summary>One session's evidence for the batch envelope.</summary>
        private static JsonValue.Object SessionJson(
            NxBatchSessionRun run, IEnumerable<string> ids, JsonValue.Object license)
        {
            var entry = new JsonValue.Object();
            // pid is null when the launch has no process id to report.
            entry.Add("pid",
                run.Pid.HasValue ? new JsonValue.Number(run.Pid.Value, integer: true) : (JsonValue)new JsonValue.Null());
            var wireIds = new JsonValue.Array();
            foreach (var id in ids)
                wireIds.Add(new JsonValue.String(id));
            entry.Add("item_ids", wireIds);
            entry.Add("startup_seconds", new JsonValue.Number(Math.Round(run.StartupSeconds, 3)));
            entry.Add("seconds", new JsonValue.Number(Math.Round(run.Seconds, 3)));
            entry.Add("syslog",
                run.Outcome.SyslogPath != null ? new JsonValue.String(run.Outcome.SyslogPath) : (JsonValue)new JsonValue.Null());
            entry.Add("run_dir",
                run.RunDir != null ? new JsonValue.String(run.RunDir) : (JsonValue)new JsonValue.Null());
            // stopped is copied unchanged, whatever its JSON type, and only from a successful
            // result.
            if (run.Outcome.Ok && run.Outcome.Result != null
                && run.Outcome.Result.TryGet("stopped", out var stopped))
                entry.Add("stopped", stopped);
            if (license != null)
                entry.Add("license_session", license);
            return entry;
        }

        /// <summary>
        /// Returns null for a null object, a missing key or a non-string value, so a numeric field
        /// read through this helper counts as absent.
        /// </summary>
        private static string Str(JsonValue.Object o, string key) =>
            o != null && o.TryGet(key, out var v) && v is JsonValue.String s ? s.Value : null;
    }

    /// <summary>A native capture command's validated launch parameters.</summary>
    public sealed class NxCaptureLaunch
    {
        public IReadOnlyList<NxInstall> Installs;
        public string SourcePath;
        public string OutputDir;
        public string RunDir;
        /// <summary>
        /// Check always places this at capture_state.json inside RunDir.
        /// </summary>
        public string StatePath;
    }

    /// <summary>An intake read command's validated launch parameters.</summary>
    public sealed class NxIntakeLaunch
    {
        public IReadOnlyList<NxInstall> Installs;
        public string SourcePath;
        public string StepPath;
        public string RunDir;
        /// <summary>
        /// CheckIntake fills this with source_path and step_path only.
        /// </summary>
        public JsonValue.Object EngineParams;
    }

    /// <summary>
    /// Project-scoped native CAD capture and read-only intake. Capture refuses
    /// when the output directory is a file or is not empty.
    /// </summary>
    public static class NxCapture
    {
        /// <summary>The Engine method native capture calls.</summary>
        public const string EngineMethod = "capture.native";

        /// <summary>The Engine intake method (read-only STEP intake).</summary>
        public const string IntakeEngineMethod = "intake.read";

        /// <summary>The manifest inside the output directory.</summary>
        public const string ManifestFile = "native_capture.json";

        /// <summary>The manifest's schema, shared with the store side.</summary>
        public const string ManifestSchema = "nx_native_capture.v1";

        /// <summary>The per-session progress listing.</summary>
        public const string StateFile = "capture_state.json";

        /// <summary>The engine event name it reads.</summary>
        public const string ProgressEvent = "capture";

        /// <summary>Per-launch NX session cap.</summary>
        public const int MaxSessions = 600;

        /// <summary>Validates the request before any session launches.</summary>
        public static NxCaptureLaunch Check(string path, string outputDir, string runDir, NxHostProbe probe)
        {
            // Whitespace-only values are refused, just like missing ones.
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(outputDir))
                throw new NxFailure("precondition", "nx.capture.native needs path and outputDir");
            // The source is checked before installs are discovered, so a bad path fails without
            // probing the host.
            var source = RequireSource(path, "captured", probe);
            var installs = probe.Discover();
            var refusal = NxDiscovery.Refusal(installs);
            if (refusal != null) throw refusal;
            var outputFull = Path.GetFullPath(outputDir);
            // A missing directory passes. A file at that path, or a directory with any entry, is
            // refused.
            if (File.Exists(outputFull))
                throw new NxFailure("precondition", "native capture output directory is a file: " + outputFull);
            if (Directory.Exists(outputFull) && Directory.EnumerateFileSystemEntries(outputFull).Any())
                throw new NxFailure("precondition", "native capture output directory must be empty: " + outputFull);
            // Without an explicit run directory, the run goes to a "run" folder inside the output
            // directory.
            var run = runDir != null ? Path.GetFullPath(runDir) : Path.Combine(outputFull, "run");
            // The capture failure type is rewrapped as a precondition NxFailure, so callers see a
            // single error family.
            try { NativeCapture.CheckRunDir(outputFull, run); }
            catch (NativeCaptureFailure error) { throw new NxFailure("precondition", error.Message); }
            NxEngine.CheckRunDirectory(run);
            return new NxCaptureLaunch
            {
                Installs = installs,
                SourcePath = source,
                OutputDir = outputFull,
                RunDir = run,
                StatePath = Path.Combine(run, StateFile),
            };
        }

        /// <summary>The source checks shared with export: a real NX part, never
        /// Teamcenter-managed data.</summary>
        public static string RequireSource(string path, string action, NxHostProbe probe)
        {
            // Backslashes are normalised and the comparison ignores case, so "@db\part" is refused
            // too. The check runs before GetFullPath, which would otherwise turn the path into a
            // local one.
            if (path.Replace('\\', '/').StartsWith("@DB/", StringComparison.OrdinalIgnoreCase))
                throw new NxFailure(
                    "nx_managed_mode_unsupported",
                    "Teamcenter-managed NX data is not supported: " + path);
            var source = Path.GetFullPath(path);
            if (!File.Exists(source))
                throw new NxFailure("precondition", "The NX file does not exist: " + source);
            // action ("captured" or "imported") is passed through to RequireNxPart.
            NxExport.RequireNxPart(source, probe.ReadHeader, action);
            return source;
        }

        /// <summary>One session's run directory: the launch's own for session 1,
        /// a numbered sibling after (runDir-N).</summary>
        public static string SessionRunDir(string runDir, int session) =>
            session <= 1
                ? runDir
                : runDir + "-" + session.ToString(CultureInfo.InvariantCulture);

        /// <summary>The capture engine method's native wire params.</summary>
        public static JsonValue.Object EngineParams(NxCaptureLaunch launch, string executorVersion, string engineDigest)
        {
            // executor_version and engine_digest are always present, written as JSON null when not
            // given.
            var parameters = new JsonValue.Object();
            parameters.Add("path", new JsonValue.String(launch.SourcePath));
            parameters.Add("output_dir", new JsonValue.String(launch.OutputDir));
            parameters.Add("state_path", new JsonValue.String(launch.StatePath));
            parameters.Add("executor_version",
                executorVersion != null ? new JsonValue.String(executorVersion) : (JsonValue)new JsonValue.Null());
            parameters.Add("engine_digest",
                engineDigest != null ? new JsonValue.String(engineDigest) : (JsonValue)new JsonValue.Null());
            return parameters;
        }

        /// <summary>One engine event as capture progress, or null for events this
        /// command does not relay.</summary>
        public static NativeCaptureProgress Progress(JsonValue.Object engineEvent)
        {
            // Events with another name, or a non-string name, are not relayed.
            if (engineEvent == null
                || !(engineEvent.TryGet("event", out var name) && name is JsonValue.String es
                     && es.Value == ProgressEvent))
                return null;
            // A capture event without a string phase is dropped as well.
            var phase = engineEvent.TryGet("phase", out var value) && value is JsonValue.String s
                ? s.Value
                : null;
            if (phase == null)
                return null;
            // A missing or non-numeric index or total becomes 0 through IntOf.
            return new NativeCaptureProgress
            {
                Phase = phase,
                Index = IntOf(engineEvent, "index"),
                Total = IntOf(engineEvent, "total"),
                Name = engineEvent.TryGet("name", out var itemNameValue)
                       && itemNameValue is JsonValue.String itemName
                    ? itemName.Value
                    : null,
            };
        }

        /// <summary>The stop reason from the engine result, or null when
        /// none.</summary>
        public static bool Stopped(JsonValue.Object engineResult, out string reason)
        {
            // A stopped value that is not a string counts as not stopped.
            reason = engineResult != null && engineResult.TryGet("stopped", out var value)
                     && value is JsonValue.String s
                ? s.Value
                : null;
            return reason != null;
        }

        /// <summary>The command result envelope, folding the engine's native
        /// manifest in whole and adding the run's own paths and clocks.</summary>
        public static JsonValue.Object Result(
            NxCaptureLaunch launch, int sessions, double seconds, JsonValue.Object licenseNotice)
        {
            var manifestPath = Path.Combine(launch.OutputDir, ManifestFile);
            JsonValue.Object manifest;
            try
            {
                // A manifest that parses but is not an object becomes null and fails the schema
                // check below.
                manifest = Json.Parse(File.ReadAllText(manifestPath)) as JsonValue.Object;
            }
            catch (Exception error) when (error is IOException || error is JsonError
                                          || error is UnauthorizedAccessException)
            {
                throw new NxFailure("nx_engine_error",
                    "The NX capture finished without a readable manifest: " + manifestPath + ": " + error.Message);
            }
            if (!(manifest != null && manifest.TryGet("schema", out var schemaValue)
                  && schemaValue is JsonValue.String schemaText
                  && schemaText.Value == ManifestSchema))
                throw new NxFailure("nx_engine_error",
                    "The NX capture's manifest is not " + ManifestSchema + ": " + manifestPath);
            // The manifest's members come first, in their own order, followed by the run's paths
            // and clocks.
            var result = new JsonValue.Object();
            foreach (var member in manifest.Items)
                result.Add(member.Key, member.Value);
            result.Add("output_dir", new JsonValue.String(launch.OutputDir));
            result.Add("run_dir", new JsonValue.String(launch.RunDir));
            // The log path is derived from RunDir and is not checked for existence.
            result.Add("log_path", new JsonValue.String(Path.Combine(launch.RunDir, "executor.log")));
            result.Add("engine_seconds", new JsonValue.Number(Math.Round(seconds, 3)));
            result.Add("sessions", new JsonValue.Number(sessions, integer: true));
            if (licenseNotice != null)
                result.Add("license_session", licenseNotice);
            return result;
        }

        /// <summary>Validates an intake request: a real source part and a STEP
        /// output path that is not the source.</summary>
        public static NxIntakeLaunch CheckIntake(
            string sourcePath, string stepPath, string runDir, NxHostProbe probe)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
                throw new NxFailure("precondition", "nx.intake.read needs sourcePath");
            var source = RequireSource(sourcePath, "imported", probe);
            // A null runDir is a caller error, so it throws ArgumentNullException rather than
            // NxFailure.
            if (runDir == null)
                throw new ArgumentNullException(nameof(runDir),
                    "the caller allocates the run directory");
            var run = Path.GetFullPath(runDir);
            // The default is the source's file name with .step inside the run directory. Source
            // C:\p\bracket.prt with run C:\r gives C:\r\bracket.step.
            var step = Path.GetFullPath(
                stepPath ?? Path.Combine(run, Path.GetFileNameWithoutExtension(source) + ".step"));
            var extension = Path.GetExtension(step);
            // The extension check ignores case, so .STEP passes, and .stp is accepted as well.
            if (!extension.Equals(".step", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".stp", StringComparison.OrdinalIgnoreCase))
                throw new NxFailure("precondition", "The intake STEP must be a .step file: " + step);
            // The comparison is case-insensitive string equality of full paths, so two different
            // spellings of the same file are not detected.
            if (step.Equals(source, StringComparison.OrdinalIgnoreCase))
                throw new NxFailure("precondition", "The intake STEP cannot replace the source part: " + step);
            // Here installs are discovered only after the path checks, whereas Check discovers
            // them before its output-directory checks.
            var installs = probe.Discover();
            var refusal = NxDiscovery.Refusal(installs);
            if (refusal != null) throw refusal;
            NxEngine.CheckRunDirectory(run);
            var parameters = new JsonValue.Object();
            parameters.Add("source_path", new JsonValue.String(source));
            parameters.Add("step_path", new JsonValue.String(step));
            return new NxIntakeLaunch
            {
                Installs = installs,
                SourcePath = source,
                StepPath = step,
                RunDir = run,
                EngineParams = parameters,
            };
        }

        /// <summary>
        /// The cast truncates toward zero, so 3.9 becomes 3. A missing or non-numeric value gives
        /// 0.
        /// </summary>
        private static int IntOf(JsonValue.Object o, string key) =>
            o.TryGet(key, out var v) && v is JsonValue.Number n ? (int)n.Value : 0;
    }

    /// <summary>
    /// A registry subkey with its values.
    /// </summary>
    public sealed class NxRegistryKey
    {
        /// <summary>The subkey's name.</summary>
        public readonly string Name;

        /// <summary>Its values by value name; names compare case-insensitively.</summary>
        public readonly IReadOnlyDictionary<string, string> Values;

        /// <summary>A subkey with its values.</summary>
        public NxRegistryKey(string name, IDictionary<string, string> values)
        {
            Name = name;
            // The values are copied into a new case-insensitive dictionary, so later changes to
            // the caller's dictionary do not show, and null gives an empty set. Input keys that
            // differ only by case make this copy throw ArgumentException.
            Values = new Dictionary<string, string>(
                values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The trimmed value, or null when absent or blank.</summary>
        public string Value(string name) =>
            Values.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v)
                ? v.Trim()
                : null;
    }

    /// <summary>
    /// One NX installation the server may launch: its key, base directory, run
    /// journal, release, major version, license server and whether it is
    /// qualified.
    /// </summary>
    public sealed class NxInstall
    {
        public string Key;
        public string BaseDir;
        public string RunJournal;
        public string Release;
        public string Major;
        public string LicenseServer;
        public bool Qualified;

        /// <summary>The server's audit evidence for result.json.</summary>
        public JsonValue.Object ToJson()
        {
            // Key, BaseDir and RunJournal are always written as strings. Release, Major and
            // LicenseServer become JSON null when unset.
            var o = new JsonValue.Object();
            o.Add("key", new JsonValue.String(Key));
            o.Add("base_dir", new JsonValue.String(BaseDir));
            o.Add("run_journal", new JsonValue.String(RunJournal));
            o.Add("release", Release != null ? new JsonValue.String(Release) : (JsonValue)new JsonValue.Null());
            o.Add("major", Major != null ? new JsonValue.String(Major) : (JsonValue)new JsonValue.Null());
            o.Add("license_server", LicenseServer != null ? new JsonValue.String(LicenseServer) : (JsonValue)new JsonValue.Null());
            o.Add("qualified", new JsonValue.Bool(Qualified));
            return o;
        }
    }
}
