// Stand-in for NX (not NX): NX's run_journal, playing NX running the ElveVel NX engine.
// Invoked as the executor launches NX: run_journal.exe "<engine>\main.py" -args "<run>\request.json".
// The journal script is not run (there is no Python here); the stand-in reads the request
// (nx_engine_request.v1), appends progress.jsonl events next to it (started with its pid, the
// method's progress/capture/item events, finished), does the method's file work from the
// request's own inputs and writes result.json (nx_engine_result.v1). It keeps a small NX-style
// message log (*.syslog) in UGII_TMP_DIR (the run directory when unset).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace NxStandIn
{
    internal static class RunJournal
    {
        private static int Main(string[] args)
        {
            string journal = null, requestPath = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-args")
                {
                    // Only the one argument after -args is taken, and the loop stops there. NX's
                    // run_journal hands every argument after -args to the journal, so this stub
                    // drops any further ones.
                    requestPath = i + 1 < args.Length ? args[i + 1] : null;
                    break;
                }
                if (journal == null) journal = args[i];
            }
            if (journal == null || requestPath == null)
            {
                Console.Error.WriteLine("usage: run_journal <journal> -args <request.json>");
                return 1;
            }
            requestPath = Path.GetFullPath(requestPath);
            return new Engine(Path.GetDirectoryName(requestPath)).Run(journal, requestPath);
        }
    }

    /// <summary>One engine run: its event stream, message log, result and method dispatch.</summary>
    internal sealed class Engine
    {
        public const string RequestSchema = "nx_engine_request.v1";
        public const string ResultSchema = "nx_engine_result.v1";
        public const int Version = 1;

        public readonly string RunDir;
        public readonly string Release;
        public readonly int Pid = Process.GetCurrentProcess().Id;
        private readonly string _syslog;
        private int _seq;

        public Engine(string runDir)
        {
            RunDir = runDir;
            Release = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            string tmp = Environment.GetEnvironmentVariable("UGII_TMP_DIR");
            string logDir = string.IsNullOrEmpty(tmp) ? runDir : tmp;
            Directory.CreateDirectory(logDir);
            _syslog = Path.Combine(logDir, "run_journal_" + Pid.ToString(CultureInfo.InvariantCulture) + ".syslog");
        }

        public int Run(string journal, string requestPath)
        {
            Log("NX stand-in run_journal (not NX), release " + Release + ", pid " + Pid);
            Log("journal " + journal + (File.Exists(journal) ? "" : " (absent; the stand-in runs no journal script)"));
            Log("request " + requestPath);
            Emit("started", new J { ["pid"] = Pid, ["release"] = Release });
            string method = null;
            J result = new J { ["schema"] = ResultSchema, ["engine_version"] = Version };
            try
            {
                J request = Json.ReadFile(requestPath);
                method = Json.Str(request, "method");
                if (Json.Str(request, "schema") != RequestSchema)
                    throw new EngineError("nx_engine_error", "The request is not " + RequestSchema + ".");
                if (Json.Num(request, "engine_version") != Version)
                    throw new EngineError("nx_engine_error", "This engine speaks engine_version " + Version + ".");
                J parameters = Json.Obj(request, "params") ?? new J();
                Log("method " + method);
                J detail = Dispatch(method, parameters);
                result["method"] = method;
                result["ok"] = true;
                result["result"] = detail;
            }
            catch (Exception error)
            {
                EngineError known = error as EngineError;
                Log("failed: " + error);
                if (method != null) result["method"] = method;
                result["ok"] = false;
                result["error_kind"] = known != null ? known.Kind : "nx_engine_error";
                result["message"] = error.Message;
                if (known == null) result["traceback"] = error.ToString();
            }
            string staged = Path.Combine(RunDir, "result.json.partial");
            Json.WriteFile(staged, result);
            File.Move(staged, Path.Combine(RunDir, "result.json"));
            Emit("finished", new J { ["ok"] = result["ok"] });
            Log("finished ok=" + result["ok"]);
            return 0;
        }

        private J Dispatch(string method, J p)
        {
            switch (method)
            {
                case "session.check": return SessionCheck();
                case "export.part": return Parts.ExportPart(this, p);
                case "export.assembly": return Parts.ExportAssembly(this, p);
                case "document.updateParameters": return Parts.Update(this, p);
                case "document.perturb": return Parts.Perturb(this, p);
                case "inspect.step": return Step.InspectMethod(this, p);
                case "intake.read": return Step.Intake(this, p);
                case "capture.native": return Capture.Run(this, p);
                case "batch": return Batch(p);
                default: throw new EngineError("nx_engine_error", "Unknown engine method '" + method + "'.");
            }
        }

        /// <summary>Appends one event line to progress.jsonl, with its time and sequence number.</summary>
        public void Emit(string name, J fields = null)
        {
            J e = new J { ["event"] = name };
            if (fields != null) foreach (KeyValuePair<string, object> kv in fields) e[kv.Key] = kv.Value;
            e["t"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            e["seq"] = ++_seq;
            File.AppendAllText(Path.Combine(RunDir, "progress.jsonl"), Json.Write(e) + "\n", new UTF8Encoding(false));
        }

        public void Log(string line)
        {
            File.AppendAllText(_syslog, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + line + "\n");
        }

        public static string Required(J p, string key)
        {
            string value = Json.Str(p, key);
            if (string.IsNullOrEmpty(value)) throw new EngineError("precondition", "The request params need " + key + ".");
            return value;
        }

        private J SessionCheck()
        {
            string nxbin = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return new J
            {
                ["nx_release"] = Release,
                ["pid"] = Pid,
                ["base_dir"] = Path.GetDirectoryName(nxbin),
                ["tmp_dir"] = Environment.GetEnvironmentVariable("UGII_TMP_DIR"),
                ["syslog"] = _syslog,
            };
        }

        /// <summary>batch: the items in order, each in its own run_dir with its report, until
        /// recycle_after items have run in this session; the rest are left to a fresh session.</summary>
        private J Batch(J p)
        {
            List<object> items = Json.Arr(p, "items");
            int recycleAfter = (int)(Json.Num(p, "recycle_after") ?? items.Count);
            string evidenceDir = Path.Combine(RunDir, "items");
            Directory.CreateDirectory(evidenceDir);
            List<object> done = new List<object>();
            foreach (object raw in items)
            {
                if (done.Count >= recycleAfter) break;
                J item = Json.Obj(raw);
                string id = Json.Str(item, "id"), kind = Json.Str(item, "kind");
                string itemRun = Required(item, "run_dir");
                Emit("item_start", new J { ["item_id"] = id, ["kind"] = kind });
                Stopwatch clock = Stopwatch.StartNew();
                J entry = new J { ["id"] = id, ["kind"] = kind };
                try
                {
                    Directory.CreateDirectory(itemRun);
                    J report;
                    switch (kind)
                    {
                        case "export": report = Parts.ExportPart(this, item); break;
                        case "update": report = Parts.Update(this, item); break;
                        case "perturb": report = Parts.Perturb(this, item); break;
                        case "capture":
                            J capture = new J { ["path"] = item["path"], ["output_dir"] = Path.Combine(itemRun, "capture") };
                            report = Capture.Run(this, capture);
                            break;
                        default: throw new EngineError("precondition", "Unknown batch item kind '" + kind + "'.");
                    }
                    string reportPath = Path.Combine(itemRun, "report.json");
                    Json.WriteFile(reportPath, report);
                    entry["ok"] = true;
                    entry["report_path"] = reportPath;
                }
                catch (Exception error)
                {
                    Log("item " + id + " failed: " + error);
                    entry["ok"] = false;
                    entry["report_path"] = null;
                    entry["error_kind"] = error is EngineError known ? known.Kind : "nx_engine_error";
                    entry["error_detail"] = error.Message;
                }
                entry["seconds"] = Math.Round(clock.Elapsed.TotalSeconds, 3);
                Json.WriteFile(Path.Combine(evidenceDir, done.Count.ToString("D3", CultureInfo.InvariantCulture) + ".json"), entry);
                done.Add(entry);
                Emit("item_done", new J { ["item_id"] = id, ["ok"] = entry["ok"] });
            }
            J result = new J { ["items"] = done };
            if (done.Count < items.Count) result["stopped"] = "recycle_after";
            return result;
        }
    }
}
