/*
 * Runs the CAD executor either as a one-shot command-line tool or as a JSON-RPC sidecar that reads
 * one request per line on stdin, driving SolidWorks sessions in-process and NX through an external
 * engine run. With arguments, Main matches the first argument to a command, parses its options and
 * calls a handler that maps the outcome to an exit code: 0 for success, 2 for a domain failure or
 * refused precondition, 3 for a crash and 64 for a usage error. Without arguments, Main sets
 * Sidecar and answers each line through Dispatch and DispatchMethod. Most nx-* commands build the
 * same JSON parameter object the RPC methods take and call those methods, so both entry points
 * share one set of checks. The NX methods share RunNxEngine, which forwards engine progress as
 * stdout notifications, adds run evidence, and quarantines partial output and writes report.json
 * when the report shows a failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ElveVel.Executor.SolidWorks;

namespace ElveVel.Executor.Cli
{
    /// <summary>
    /// All members are static; Sidecar is the only piece of process-wide state that changes.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Install path used whenever a request or command names no SolidWorks executable. The same
        /// path is also written out as a literal in RunInspectDirect and RunFixtureDirect, so
        /// changing this constant does not change those two.
        /// </summary>
        private const string DefaultSolidWorksExe = @"C:\Program Files\SOLIDWORKS Corp\SOLIDWORKS\SLDWORKS.exe";

        /// <summary>
        /// Set to true only when Main enters the stdio loop, and never reset. Progress callbacks
        /// read it to decide whether engine liveness events become notifications, so one-shot
        /// commands print no liveness traffic while the sidecar does.
        /// </summary>
        private static bool Sidecar;
        /// <summary>
        /// Returns the process exit code. Argument mode returns whatever its command handler
        /// returns, or 64 for usage. The stdio loop returns 0 once stdin closes.
        /// </summary>
        static int Main(string[] args)
        {
            // All three standard streams are replaced through Core.RpcIo before any argument is
            // examined, so both modes read and write through the same wrappers. Every later
            // Console write, including notifications raised from engine callbacks, goes through
            // the writer set here.
            Console.SetIn(Core.RpcIo.OpenReader(Console.OpenStandardInput()));
            Console.SetOut(Core.RpcIo.OpenWriter(Console.OpenStandardOutput()));
            Console.SetError(Core.RpcIo.OpenWriter(Console.OpenStandardError()));
            // One-shot CLI: kept from the early spikes for poking at SolidWorks by hand.
            if (args.Length > 0)
            {
                // Commands are matched in order, by name and by a minimum or exact argument count.
                // A known name with too few arguments falls through to the usage text and exit 64
                // rather than reaching its handler.
                if (args[0] == "export" && args.Length >= 3)
                {
                    // The optional fourth argument is the run directory; RunExportDirect derives
                    // one from the save path when it is null.
                    return RunExportDirect(args[1], args[2], args.Length > 3 ? args[3] : null);
                }
                if (args[0] == "drawing" && args.Length >= 3)
                {
                    // `drawing <bundleDir> <saveDir> [runDir] [--model <sldprt|sldasm>]`
                    string runDir = null;
                    string linkedModel = null;
                    // Arguments after saveDir work as follows. `--model` consumes the next
                    // argument, and the first other argument not starting with `--` becomes
                    // runDir. Anything else ends the command with 64. Example: `drawing b s
                    // --model m.sldprt r` gives linkedModel m.sldprt and runDir r. A trailing
                    // `--model` with no value lands in the error branch, because it starts with
                    // `--`.
                    for (int i = 3; i < args.Length; i++)
                    {
                        if (args[i] == "--model" && i + 1 < args.Length)
                        {
                            // The pre-increment steps past the value, so the next loop pass does
                            // not read it again as runDir.
                            linkedModel = args[++i];
                        }
                        else if (runDir == null && !args[i].StartsWith("--"))
                        {
                            runDir = args[i];
                        }
                        else
                        {
                            Console.Error.WriteLine("drawing: unexpected argument " + args[i]);
                            return 64;
                        }
                    }
                    return RunDrawingDirect(args[1], args[2], runDir, linkedModel);
                }
                if (args[0] == "inspect" && args.Length >= 3)
                {
                    return RunInspectDirect(args[1], args[2]);
                }
                if (args[0] == "capture-batch" && args.Length >= 2)
                {
                    // List captures under ONE SolidWorks instance.
                    try
                    {
                        // A third argument must be exactly `--auto-checkpoints`, so the flag
                        // passed to RunBatch can simply be whether a third argument exists.
                        if (args.Length > 3 || (args.Length == 3 && args[2] != "--auto-checkpoints"))
                        {
                            throw new SwExportFailure("precondition",
                                "capture-batch takes <list.tsv> [--auto-checkpoints]");
                        }
                        // RunBatch logs through the stderr writer and returns the number of list
                        // entries that failed. That count is printed here; exits 2 and 3 are kept
                        // for a precondition failure and a crash.
                        int failed = SwReverseCapture.RunBatch(args[1], Console.Error.WriteLine,
                            args.Length == 3);
                        Console.Error.WriteLine("capture-batch done: " + failed + " failed");
                        return 0;
                    }
                    catch (SwExportFailure f)
                    {
                        Console.Error.WriteLine(f.ErrorKind + ": " + f.Message);
                        return 2;
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("capture-batch crashed: " + ex);
                        return 3;
                    }
                }
                if (args[0] == "capture" && args.Length >= 3)
                {
                    try
                    {
                        // Options are read from the fourth argument on, stopping at the first
                        // argument that does not start with `--`. Each option is accepted once,
                        // and all remaining arguments become checkpoint feature names. Example:
                        // `capture p.sldprt out --configuration C1 F1 F2` gives configuration C1
                        // and checkpoints F1 and F2.
                        int checkpointsStart = 3;
                        string configuration = null;
                        bool probeFeatureDimensions = false;
                        bool autoCheckpoints = false;
                        while (checkpointsStart < args.Length
                            && args[checkpointsStart].StartsWith("--", StringComparison.Ordinal))
                        {
                            if (args[checkpointsStart] == "--auto-checkpoints" && !autoCheckpoints)
                            {
                                autoCheckpoints = true;
                                checkpointsStart++;
                            }
                            else if (args[checkpointsStart] == "--configuration" && configuration == null)
                            {
                                // A missing or blank configuration name is refused before the
                                // index moves by two, so the index never passes the end of args.
                                if (checkpointsStart + 1 >= args.Length
                                    || string.IsNullOrWhiteSpace(args[checkpointsStart + 1]))
                                {
                                    throw new SwExportFailure("precondition",
                                        "capture --configuration requires a name");
                                }
                                configuration = args[checkpointsStart + 1];
                                checkpointsStart += 2;
                            }
                            else if (args[checkpointsStart] == "--probe-feature-dimensions"
                                && !probeFeatureDimensions)
                            {
                                probeFeatureDimensions = true;
                                checkpointsStart++;
                            }
                            else
                            {
                                // A repeated option reaches this branch, because each accepting
                                // branch first checks that its option is still unset.
                                throw new SwExportFailure("precondition",
                                    "unknown or duplicate capture option: " + args[checkpointsStart]);
                            }
                        }
                        // When no names follow the options, checkpointsStart equals args.Length
                        // and the result is an empty array rather than an error.
                        string[] checkpointNames = new string[args.Length - checkpointsStart];
                        Array.Copy(args, checkpointsStart, checkpointNames, 0, checkpointNames.Length);
                        SwReverseCapture.Run(args[1], args[2], checkpointNames, Console.Error.WriteLine,
                            configuration, probeFeatureDimensions, autoCheckpoints);
                        return 0;
                    }
                    catch (SwExportFailure f)
                    {
                        Console.Error.WriteLine(f.ErrorKind + ": " + f.Message);
                        return 2;
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("capture crashed: " + e);
                        return 3;
                    }
                }
                if (args[0] == "capture-native" && args.Length >= 3)
                {
                    return RunCaptureNativeDirect(args[1], args[2]);
                }
                if (args[0] == "capture-parallel" && args.Length >= 4)
                {
                    return RunCaptureParallelDirect(args);
                }
                // Only the finalize subcommand is routed; any other second argument falls through
                // to the usage text.
                if (args[0] == "journal-cohort" && args.Length >= 3 && args[1] == "finalize")
                {
                    return RunJournalCohortFinalizeDirect(args);
                }
                // Exactly four arguments are required; one more or one fewer shows the usage text.
                if (args[0] == "perturb-assembly" && args.Length == 4)
                {
                    try
                    {
                        // The log goes to `<outputDir>/run/executor.log` and is echoed to stderr.
                        // Only this log path is made absolute; SwAssemblyPerturb receives the
                        // output path exactly as given.
                        string runDir = Path.Combine(Path.GetFullPath(args[3]), "run");
                        SwAssemblyPerturb.Run(new SwAssemblyPerturbOptions
                        {
                            SourcePath = args[1],
                            RequestPath = args[2],
                            OutputDir = args[3],
                            ExecutorVersion = typeof(Program).Assembly.GetName().Version.ToString(),
                            Log = CaptureNativeLog(runDir, true)
                        });
                        return 0;
                    }
                    catch (SwExportFailure f)
                    {
                        Console.Error.WriteLine(f.ErrorKind + ": " + f.Message);
                        return 2;
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("perturb-assembly crashed: " + e);
                        return 3;
                    }
                }
                if (args[0] == "inspect-step" && args.Length >= 3)
                {
                    try
                    {
                        // The run directory is a fixed folder under the temp path, so successive
                        // inspect-step runs share it.
                        string runDir = Path.Combine(Path.GetTempPath(), "cad-executor-inspect-step");
                        Core.JsonValue.Object result = SwStepQualify.InspectStep(args[1], Console.Error.WriteLine, runDir);
                        // The inspection JSON is written as UTF-8 without a byte-order mark, as is
                        // every JSON file this class writes.
                        File.WriteAllText(args[2], Core.Json.Write(result), new UTF8Encoding(false));
                        return 0;
                    }
                    catch (SwExportFailure f)
                    {
                        Console.Error.WriteLine(f.ErrorKind + ": " + f.Message);
                        return 2;
                    }
                }
                if (args[0] == "update" && args.Length >= 3)
                {
                    return RunUpdateDirect(args[1], args[2], args.Length > 3 ? args[3] : null);
                }
                if (args[0] == "select")
                {
                    // Matched on the name alone, so any extra arguments are ignored.
                    return RunSelectDirect();
                }
                if (args[0] == "intake" && args.Length >= 3)
                {
                    return RunIntakeDirect(args[1], args[2], args.Length > 3 ? args[3] : null);
                }
                if (args[0] == "fixture" && args.Length >= 2)
                {
                    // One-shot SolidWorks probes for the post-review fixes.
                    return RunFixtureDirect(args);
                }
                // The nx-* commands require exact argument counts, so an extra argument shows the
                // usage text instead of being ignored.
                if (args[0] == "nx-status" && args.Length == 2)
                {
                    return RunNxStatusDirect(args[1]);
                }
                if (args[0] == "nx-check" && args.Length == 2)
                {
                    return RunNxCheckDirect(args[1]);
                }
                if (args[0] == "nx-export" && (args.Length == 3 || args.Length == 4))
                {
                    return RunNxExportDirect(args[1], args[2], args.Length == 4 ? args[3] : null);
                }
                if (args[0] == "nx-inspect-step" && args.Length == 3)
                {
                    return RunNxInspectStepDirect(args[1], args[2]);
                }
                if (args[0] == "nx-update" && args.Length == 3)
                {
                    return RunNxUpdateDirect(args[1], args[2]);
                }
                if (args[0] == "nx-perturb" && (args.Length == 4 || args.Length == 5))
                {
                    return RunNxPerturbDirect(args[1], args[2], args[3], args.Length == 5 ? args[4] : null);
                }
                if (args[0] == "nx-batch" && args.Length == 2)
                {
                    return RunNxBatchDirect(args[1]);
                }
                if (args[0] == "nx-capture" && args.Length == 3)
                {
                    return RunNxCaptureDirect(args[1], args[2]);
                }
                if (args[0] == "nx-intake" && (args.Length == 3 || args.Length == 4))
                {
                    return RunNxIntakeDirect(args[1], args[2], args.Length == 4 ? args[3] : null);
                }
                // Reached for an unknown command or a wrong argument count. The text goes to
                // stderr and the exit code is 64, the same code the drawing option parser returns.
                Console.Error.WriteLine("usage: cad-executor                       (JSON-RPC over stdio)");
                Console.Error.WriteLine("       cad-executor export <bundleDir> <savePath> [runDir]");
                Console.Error.WriteLine("       cad-executor drawing <bundleDir> <saveDir> [runDir] [--model <linked .sldprt|.sldasm>]");
                Console.Error.WriteLine("       cad-executor inspect <sldprtPath> <outJsonPath>");
                Console.Error.WriteLine("       cad-executor capture <sldprtPath> <emptyOutDir> [--configuration name] [--probe-feature-dimensions] [--auto-checkpoints | checkpointFeatureNames...]");
                Console.Error.WriteLine("       cad-executor capture-batch <list.tsv> [--auto-checkpoints]");
                Console.Error.WriteLine("       cad-executor capture-native <sldasmPath|sldprtPath> <emptyOutDir>");
                Console.Error.WriteLine("       cad-executor capture-parallel --receipt <session.json> --cohort <key> --runner-pid <pid> --runner-creation <filetime> --job-name <job> --launch-intent <intent.json> [--gate <go.json>] [--gate-timeout-seconds N] [--auto-checkpoints] <src.sldprt> <outDir> [...]");
                Console.Error.WriteLine("       cad-executor journal-cohort finalize [--exe <path>] --receipt <out.json> --cohort <key> --runner-pid <pid> --runner-creation <filetime> --job-name <job> --launch-intent <intent.json>");
                Console.Error.WriteLine("       cad-executor perturb-assembly <sldasmPath> <request.json> <emptyOutDir>");
                Console.Error.WriteLine("       cad-executor inspect-step <assemblyStepPath> <outJsonPath>");
                Console.Error.WriteLine("       cad-executor update <bundleDir> <targetPath> [runDir]");
                Console.Error.WriteLine("       cad-executor select");
                Console.Error.WriteLine("       cad-executor intake <sldprtPath> <outStepPath> [runDir]");
                Console.Error.WriteLine("       cad-executor fixture refs|refs-check|edit|set-global|equations|select-prepared <paths...>");
                Console.Error.WriteLine("       cad-executor nx-status <outJsonPath>");
                Console.Error.WriteLine("       cad-executor nx-check <runDir>");
                Console.Error.WriteLine("       cad-executor nx-export <bundleDir> <savePath.prt|saveDir> [sourcePath.prt]");
                Console.Error.WriteLine("       cad-executor nx-inspect-step <stepPath> <outputPath.json>");
                Console.Error.WriteLine("       cad-executor nx-update <bundleDir> <targetPrtPath>");
                Console.Error.WriteLine("       cad-executor nx-perturb <targetPrtPath> <expression> <value> [runDir]");
                Console.Error.WriteLine("       cad-executor nx-batch <batch.json>");
                Console.Error.WriteLine("       cad-executor nx-capture <source.prt> <emptyOutDir>");
                Console.Error.WriteLine("       cad-executor nx-intake <source.prt> <out.step> [runDir]");
                return 64;
            }

            // From here on the process acts as the sidecar. NX progress callbacks read this flag
            // to decide whether to forward liveness events.
            Sidecar = true;

            // JSON-RPC-ish over stdio: one request per line, one response per line.
            TextReader stdin = Console.In;
            string line;
            // ReadLine returns null once stdin closes, which ends the loop with exit 0. Requests
            // are handled one at a time, so no new request is read while one is running.
            while ((line = stdin.ReadLine()) != null)
            {
                // Whitespace-only lines get no response at all, so a client cannot expect one
                // response line per line it sent.
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                // Dispatch returns exactly one line per request, whether success or error.
                // Notifications written while the request runs appear on stdout before it. The
                // flush keeps the response from sitting in the writer's buffer while the client
                // waits.
                Console.WriteLine(Dispatch(line));
                Console.Out.Flush();
            }
            return 0;
        }

        /// <summary>
        /// Turns one request line into one response line and answers bad requests in-band.
        /// Unparsable JSON gets -32700, and a non-object or a request with no method gets -32600,
        /// following JSON-RPC 2.0 error codes. The id is echoed back as whatever JSON value the
        /// client sent, and left out when absent. A params member that is missing or not an object
        /// becomes an empty object, so handlers see missing keys rather than a null parameter
        /// object.
        /// </summary>
        private static string Dispatch(string line)
        {
            Core.JsonValue root;
            try
            {
                root = Core.Json.Parse(line);
            }
            catch (Core.JsonError e)
            {
                return Error(null, -32700, "parse error: " + e.Message);
            }
            Core.JsonValue.Object req = root as Core.JsonValue.Object;
            if (req == null)
            {
                return Error(null, -32600, "request must be an object");
            }
            Core.JsonValue id = req.TryGet("id", out Core.JsonValue idVal) ? idVal : null;
            // A method member that is present but not a string is treated as missing.
            string method = (req.TryGet("method", out Core.JsonValue m) && m is Core.JsonValue.String s) ? s.Value : null;
            if (method == null)
            {
                return Error(id, -32600, "missing method");
            }
            Core.JsonValue.Object parameters =
                (req.TryGet("params", out Core.JsonValue pv) && pv is Core.JsonValue.Object po) ? po : new Core.JsonValue.Object();

            // Exceptions are mapped as follows. SwExportFailure and NxFailure become -32000 with
            // their error_kind under error.data. Anything else, including CliError for missing
            // parameters, becomes -32603 with only its message.
            try
            {
                return DispatchMethod(id, method, parameters);
            }
            catch (SwExportFailure f)
            {
                // Domain failures answer in-band with a stable kind.
                return Error(id, -32000, f.Message, f.ErrorKind);
            }
            catch (Core.NxFailure f)
            {
                return Error(id, -32000, f.Message, f.ErrorKind);
            }
            catch (Exception e)
            {
                return Error(id, -32603, e.Message);
            }
        }

        /// <summary>
        /// Methods that Preflight can check without running them. Hello advertises this list and
        /// Preflight's refusal message quotes it, so its entries must match the cases in
        /// Preflight's switch.
        /// </summary>
        private static readonly string[] PreflightMethods = new[]
        {
            "export.start", "document.updateParameters",
            "nx.export.start", "nx.document.updateParameters", "nx.capture.native", "nx.intake.read",
        };

        /// <summary>
        /// Maps each method name to its handler and wraps the returned object in a result envelope.
        /// The nx.* methods other than nx.status pass preserveEvidence, so their results are
        /// serialized through JsonCompactExtensions instead of the local CompactTo. Every nx
        /// handler here gets a null echo, so nothing in this class echoes their log lines in
        /// sidecar mode.
        /// </summary>
        private static string DispatchMethod(Core.JsonValue id, string method, Core.JsonValue.Object parameters)
        {
            switch (method)
            {
                case "hello":
                    return Result(id, Hello());
                case "solidworks.status":
                    return Result(id, SolidWorksStatus(parameters));
                case "export.start":
                    return Result(id, ExportStart(parameters));
                case "drawing.start":
                    return Result(id, DrawingStart(parameters));
                case "export.cancel":
                    // Answered as method-not-found with the reason, so a client learns why
                    // cancellation is unavailable instead of getting a bare unknown-method error.
                    return Error(id, -32601, "export.cancel is not implemented: the stdio loop is synchronous, " +
                        "so no request is read while an export runs");
                case "inspect.document":
                    return Result(id, InspectDocument(parameters));
                case "capture.native":
                    return Result(id, CaptureNative(parameters));
                case "document.perturb":
                    return Result(id, DocumentPerturb(parameters));
                case "assembly.perturbPattern":
                    return Result(id, AssemblyPerturbPattern(parameters));
                case "document.render":
                    return Result(id, DocumentRender(parameters));
                case "document.updateParameters":
                    return Result(id, DocumentUpdateParameters(parameters));
                case "selection.read":
                    return Result(id, SelectionRead(parameters));
                case "intake.read":
                    return Result(id, IntakeRead(parameters));
                case "nx.status":
                    return Result(id, NxStatus());
                case "nx.session.check":
                    return Result(id, NxSessionCheck(parameters, null), preserveEvidence: true);
                case "nx.export.start":
                    return Result(id, NxExportStart(parameters, null), preserveEvidence: true);
                case "nx.document.updateParameters":
                    return Result(id, NxUpdateParameters(parameters, null), preserveEvidence: true);
                case "nx.document.perturb":
                    return Result(id, NxPerturb(parameters, null), preserveEvidence: true);
                case "nx.batch":
                    return Result(id, NxBatchMethod(parameters, null), preserveEvidence: true);
                case "nx.inspect.step":
                    return Result(id, NxInspectStep(parameters, null), preserveEvidence: true);
                case "nx.capture.native":
                    return Result(id, NxCaptureNative(parameters, null), preserveEvidence: true);
                case "nx.intake.read":
                    return Result(id, NxIntakeRead(parameters, null), preserveEvidence: true);
                case "preflight":
                    return Result(id, Preflight(parameters));
                default:
                    return Error(id, -32601, "unknown method " + method);
            }
        }

        /// <summary>
        /// Answers client capability negotiation with the following: the executor assembly version,
        /// plan schema names, supported lowering versions, the op vocabulary, NX discovery and the
        /// preflight method list. Version 22 is advertised as current and versions 1 through 22 as
        /// accepted, so raising the version means changing both the single number and the loop
        /// bound.
        /// </summary>
        private static Core.JsonValue.Object Hello()
        {
            Core.JsonValue.Object result = new Core.JsonValue.Object();
            result.Add("executor_version",
                new Core.JsonValue.String(typeof(Program).Assembly.GetName().Version.ToString()));
            result.Add("plan_schema", new Core.JsonValue.String("solidworks_build_plan.v0"));
            result.Add("lowering_version", new Core.JsonValue.Number(22, true, false));
            Core.JsonValue.Array versions = new Core.JsonValue.Array();
            // Produces the 22 numbers 1, 2, …, 22 in ascending order.
            for (int v = 1; v <= 22; v++)
            {
                versions.Add(new Core.JsonValue.Number(v, true, false));
            }
            result.Add("lowering_versions", versions);
            result.Add("drawing_plan_schema", new Core.JsonValue.String("solidworks_drawing_plan.v0"));
            Core.JsonValue.Array drawingVersions = new Core.JsonValue.Array();
            // Drawing plans are accepted at lowering versions 6 and 7 only.
            for (int v = 6; v <= 7; v++)
            {
                drawingVersions.Add(new Core.JsonValue.Number(v, true, false));
            }
            result.Add("drawing_lowering_versions", drawingVersions);
            result.Add("drawing_link_schema", new Core.JsonValue.String("solidworks_drawing_link.v1"));
            // The apply engine holds only the executable ops: schema-only ops are
            // left out of the advertised vocabulary.
            Core.JsonValue.Array ops = new Core.JsonValue.Array();
            // Building a new List copies the ops, so RemoveAll and Sort do not alter
            // Core.PlanVocabulary.Ops. The ordinal sort keeps the advertised order independent of
            // the machine's culture.
            List<string> apply = new List<string>(Core.PlanVocabulary.Ops);
            apply.RemoveAll(op => Core.PlanVocabulary.SchemaOnlyOps.Contains(op));
            apply.Sort(StringComparer.Ordinal);
            foreach (string op in apply)
            {
                ops.Add(new Core.JsonValue.String(op));
            }
            result.Add("ops", ops);
            result.Add("nx", NxHello());
            Core.JsonValue.Array preflight = new Core.JsonValue.Array();
            foreach (string method in PreflightMethods)
            {
                preflight.Add(new Core.JsonValue.String(method));
            }
            result.Add("preflight", preflight);
            return result;
        }

        /// <summary>
        /// Builds the nx member of hello: discovery JSON, the engine digest, the nx method names,
        /// batch capabilities and NX lowering versions. Only security, access and I/O exceptions
        /// from discovery are absorbed. Any other exception propagates and fails the whole hello
        /// with -32603.
        /// </summary>
        private static Core.JsonValue.Object NxHello()
        {
            Core.JsonValue.Object hello;
            try
            {
                hello = Core.NxDiscovery.ToJson(NX.NxMachine.Discover());
            }
            catch (Exception e) when (e is System.Security.SecurityException
                || e is UnauthorizedAccessException || e is IOException)
            {
                // A probe that raises -- a registry hive the user may not read,
                // an ownership change mid-scan -- is an absent install, not a
                // failure of the capability negotiation this response serves.
                hello = Core.NxDiscovery.ToJson(new Core.NxInstall[0]);
                // The message is kept so a client can tell an install list that is empty because
                // of a probe error from a machine with no install.
                hello.Add("discovery_error", new Core.JsonValue.String(e.Message));
            }
            // The engine digest identifies OUR code, not NX's.
            hello.Add("engine", NX.NxMachine.EngineJson());
            Core.JsonValue.Array methods = new Core.JsonValue.Array();
            // This list is kept by hand and must match the nx.* cases in DispatchMethod.
            foreach (string method in new[]
            {
                "nx.status", "nx.session.check", "nx.export.start", "nx.document.updateParameters",
                "nx.document.perturb", "nx.batch", "nx.inspect.step", "nx.capture.native", "nx.intake.read",
            })
            {
                methods.Add(new Core.JsonValue.String(method));
            }
            hello.Add("methods", methods);
            hello.Add("batch", Core.NxBatch.HelloJson());
            Core.JsonValue.Array versions = new Core.JsonValue.Array();
            foreach (int version in Core.NxExport.LoweringVersions)
            {
                versions.Add(new Core.JsonValue.Number(version, true, false));
            }
            hello.Add("nx_lowering_versions", versions);
            return hello;
        }

        private static Core.JsonValue.Object NxStatus()
        {
            // Machine fact only: install evidence, never a license or session
            // claim, so it is safe to ask while NX is busy.
            return Core.NxDiscovery.StatusJson(NX.NxMachine.Discover());
        }

        /// <summary>
        /// Starts one engine run of session.check with empty params and returns its result plus
        /// run_dir, seconds and license_session. A refusal from discovery or a failed outcome is
        /// thrown as NxFailure; Dispatch answers that with -32000, and nx-check turns it into exit
        /// 2. Seconds are rounded to three places, so 4.56789 becomes 4.568. license_session is
        /// JSON null when the syslogs yield no notice, so the key is always present here, whereas
        /// RunNxEngine omits it.
        /// </summary>
        private static Core.JsonValue.Object NxSessionCheck(Core.JsonValue.Object parameters, Action<string> echo)
        {
            IReadOnlyList<Core.NxInstall> installs = NX.NxMachine.Discover();
            Core.NxFailure refusal = Core.NxDiscovery.Refusal(installs);
            if (refusal != null)
            {
                throw refusal;
            }
            string runDir = Str(parameters, "runDir", null);
            // A supplied runDir is made absolute; otherwise NxMachine supplies a new run directory
            // tagged session.check.
            runDir = runDir == null ? NX.NxMachine.NewRunDir("session.check") : Path.GetFullPath(runDir);
            Core.NxOutcome outcome = NX.NxRun.Run(new NX.NxRunOptions
            {
                Install = Core.NxDiscovery.Default(installs),
                EngineDir = NX.NxMachine.EngineDir,
                RunDir = runDir,
                Method = "session.check",
                Params = new Core.JsonValue.Object(),
                Log = echo,
                Progress = echo == null ? null : (Action<Core.JsonValue.Object>)(e => echo("nx progress: " + Compact(e)))
            });
            if (!outcome.Ok)
            {
                throw outcome.Failure();
            }
            Core.JsonValue.Object result = outcome.Result;
            result.Add("run_dir", new Core.JsonValue.String(runDir));
            result.Add("seconds", new Core.JsonValue.Number(Math.Round(outcome.Seconds, 3), false, false));
            Core.JsonValue.Object license =
                Core.NxExport.LicenseSessionNotice(Core.NxEngine.SyslogsText(runDir));
            result.Add("license_session", (Core.JsonValue)license ?? new Core.JsonValue.Null());
            return result;
        }

        /// <summary>
        /// Validates the export through NxExportLaunch, then runs the bundle's own export method in
        /// the run directory. It passes the bundle and part path so that RunNxEngine can return a
        /// failure report instead of throwing. Validation sees the raw runDir parameter; the run
        /// uses its absolute form, or a fresh directory tagged export.
        /// </summary>
        private static Core.JsonValue.Object NxExportStart(Core.JsonValue.Object parameters, Action<string> echo)
        {
            Core.NxLaunch launch = NxExportLaunch(parameters);
            string runDir = Str(parameters, "runDir", null);
            runDir = runDir == null ? NX.NxMachine.NewRunDir("export") : Path.GetFullPath(runDir);
            return RunNxEngine(launch.Installs, runDir, launch.Bundle.ExportMethod,
                launch.EngineParams, echo, launch.Bundle, launch.PartPath);
        }

        /// <summary>
        /// Shared by nx.export.start and its preflight, so both refuse the same inputs. bundleDir
        /// is required, together with exactly one of savePath or saveDir; giving both or neither
        /// throws CliError.
        /// </summary>
        private static Core.NxLaunch NxExportLaunch(Core.JsonValue.Object parameters)
        {
            string bundleDir = Str(parameters, "bundleDir", null);
            string savePath = Str(parameters, "savePath", null);
            string saveDir = Str(parameters, "saveDir", null);
            if (bundleDir == null || (savePath == null && saveDir == null) || (savePath != null && saveDir != null))
            {
                throw new CliError("nx.export.start needs bundleDir and exactly one of savePath or saveDir");
            }
            // CheckExport receives saveDir when given and savePath otherwise, along with the
            // machine probe, the optional sourcePath and the inPlace flag. The flag is false
            // unless the request holds a JSON true.
            Core.NxLaunch launch = Core.NxExport.CheckExport(bundleDir, saveDir ?? savePath,
                NX.NxMachine.Probe(), Str(parameters, "sourcePath", null), Bool(parameters, "inPlace"));
            // saveDir is only for assemblies. The refusal comes after CheckExport has read the
            // bundle, because only then is its kind known.
            if (saveDir != null && !launch.Bundle.IsAssembly)
            {
                throw new Core.NxFailure("precondition", "An NX part export needs savePath, not saveDir.");
            }
            CheckNxRun(parameters, launch);
            return launch;
        }

        /// <summary>
        /// Checks the engine directory against the requested run directory, which is null when the
        /// caller gave none. For an assembly it also refuses a run directory inside the engine's
        /// save_dir. That keeps report.json and the logs outside the directory that RunNxEngine
        /// quarantines when an assembly run fails.
        /// </summary>
        private static void CheckNxRun(Core.JsonValue.Object parameters, Core.NxLaunch launch)
        {
            string runDir = Str(parameters, "runDir", null);
            NX.NxRun.Check(NX.NxMachine.EngineDir, runDir);
            if (launch.Bundle.IsAssembly && runDir != null)
            {
                string saveDir = launch.EngineParams.Get("save_dir").AsString();
                if (Core.NxAssembly.Within(runDir, saveDir))
                {
                    throw new Core.NxFailure("precondition",
                        "The NX run directory must be outside the assembly save directory.");
                }
            }
        }

        /// <summary>
        /// Same shape as NxExportStart, except the engine method is always
        /// document.updateParameters and a default run directory is tagged update.
        /// </summary>
        private static Core.JsonValue.Object NxUpdateParameters(Core.JsonValue.Object parameters, Action<string> echo)
        {
            Core.NxLaunch launch = NxUpdateLaunch(parameters);
            string runDir = Str(parameters, "runDir", null);
            runDir = runDir == null ? NX.NxMachine.NewRunDir("update") : Path.GetFullPath(runDir);
            return RunNxEngine(launch.Installs, runDir, "document.updateParameters",
                launch.EngineParams, echo, launch.Bundle, launch.PartPath);
        }

        /// <summary>
        /// Shared by nx.document.updateParameters and its preflight. Both paths are required;
        /// CheckUpdate validates them against the bundle and probe before CheckNxRun applies the
        /// run-directory rules.
        /// </summary>
        private static Core.NxLaunch NxUpdateLaunch(Core.JsonValue.Object parameters)
        {
            string bundleDir = Str(parameters, "bundleDir", null);
            string targetPath = Str(parameters, "targetPath", null);
            if (bundleDir == null || targetPath == null)
            {
                throw new CliError("nx.document.updateParameters needs bundleDir and targetPath");
            }
            Core.NxLaunch launch = Core.NxExport.CheckUpdate(bundleDir, targetPath, NX.NxMachine.Probe());
            CheckNxRun(parameters, launch);
            return launch;
        }

        /// <summary>
        /// Builds the engine parameters first, so invalid STEP or output paths fail before
        /// discovery runs. It then throws a discovery refusal if there is one, and runs
        /// inspect.step with no bundle. Without a bundle, a failed run takes RunNxEngine's
        /// inspect.step branch, which writes a failure report and then throws.
        /// </summary>
        private static Core.JsonValue.Object NxInspectStep(Core.JsonValue.Object parameters, Action<string> echo)
        {
            Core.JsonValue.Object engineParams = Core.NxAssembly.InspectParams(
                Str(parameters, "stepPath", null), Str(parameters, "outputPath", null));
            IReadOnlyList<Core.NxInstall> installs = NX.NxMachine.Discover();
            Core.NxFailure refusal = Core.NxDiscovery.Refusal(installs);
            if (refusal != null)
            {
                throw refusal;
            }
            // Here runDir is made absolute after the fallback, so both a supplied and a generated
            // path are resolved.
            string runDir = Str(parameters, "runDir", null)
                ?? NX.NxMachine.NewRunDir("inspect.step");
            return RunNxEngine(installs, Path.GetFullPath(runDir), "inspect.step", engineParams, echo);
        }

        /// <summary>
        /// Validates the capture source, output directory and optional run directory through
        /// NxCapture.Check. It then checks the engine against the run directory Check settled on.
        /// Both nx.capture.native and its preflight use this method.
        /// </summary>
        private static Core.NxCaptureLaunch NxCaptureLaunchOf(Core.JsonValue.Object parameters)
        {
            Core.NxCaptureLaunch launch = Core.NxCapture.Check(Str(parameters, "path", null),
                Str(parameters, "outputDir", null), Str(parameters, "runDir", null),
                NX.NxMachine.Probe());
            NX.NxRun.Check(NX.NxMachine.EngineDir, launch.RunDir);
            return launch;
        }

        /// <summary>
        /// Runs capture.native as a chain of NX sessions until one finishes without stopping.
        /// Engine seconds are summed and every session's syslogs are concatenated, so the final
        /// result reports the session count, total time and a license notice drawn from all
        /// sessions. Any session with a failed outcome ends the whole capture with that failure.
        /// After 600 stopped sessions the method gives up with nx_engine_error.
        /// </summary>
        private static Core.JsonValue.Object NxCaptureNative(Core.JsonValue.Object parameters,
            Action<string> echo)
        {
            Core.NxCaptureLaunch launch = NxCaptureLaunchOf(parameters);
            // The digest identifies the engine that actually ran.
            string engineDigest = File.Exists(Path.Combine(NX.NxMachine.EngineDir, "main.py"))
                ? "sha256:" + Core.NxEngine.Digest(NX.NxMachine.EngineDir) : null;
            Core.JsonValue.Object engineParams = Core.NxCapture.EngineParams(launch,
                typeof(Program).Assembly.GetName().Version.ToString(), engineDigest);
            double seconds = 0;
            int sessions = 0;
            StringBuilder syslogs = new StringBuilder();
            string stopped = null;
            do
            {
                sessions++;
                // Session 1 uses its session directory as given. From session 2 on, an existing
                // file or directory at that path makes FreshDir append -2, then -3, and so on.
                string sessionDir = Core.NxCapture.SessionRunDir(launch.RunDir, sessions);
                if (sessions > 1)
                {
                    sessionDir = FreshDir(sessionDir);
                }
                Core.NxOutcome outcome = NX.NxRun.Run(new NX.NxRunOptions
                {
                    Install = Core.NxDiscovery.Default(launch.Installs),
                    EngineDir = NX.NxMachine.EngineDir, RunDir = sessionDir,
                    Method = "capture.native", Params = engineParams, Log = echo,
                    Progress = e =>
                    {
                        echo?.Invoke("nx progress: " + Compact(e));
                        // Capture progress becomes a capture.progress notification. Other engine
                        // events become liveness notifications only in the sidecar; in the
                        // nx-capture command they are only echoed to stderr.
                        Core.NativeCaptureProgress progress = Core.NxCapture.Progress(e);
                        string notification = progress != null ? CaptureProgressNotification(progress)
                            : Sidecar ? Compact(Core.NxEngine.AliveNotification(e)) : null;
                        if (notification == null)
                        {
                            return;
                        }
                        // Errors writing to stdout are swallowed, so a broken output channel
                        // cannot fail the engine run from inside its progress callback.
                        try
                        {
                            Console.WriteLine(notification);
                            Console.Out.Flush();
                        }
                        catch { }
                    }
                });
                seconds += outcome.Seconds;
                // Each session's syslogs are appended before its outcome is checked, with a
                // newline between sessions.
                syslogs.Append(Core.NxEngine.SyslogsText(sessionDir)).Append('\n');
                if (!outcome.Ok)
                {
                    throw outcome.Failure();
                }
                // A false return from Stopped means the capture is complete and the combined
                // result is returned. When it is true, stopped holds the reason logged below.
                if (!Core.NxCapture.Stopped(outcome.Result, out stopped))
                {
                    return Core.NxCapture.Result(launch, sessions, seconds,
                        Core.NxExport.LicenseSessionNotice(syslogs.ToString()));
                }
                // A session that stopped is carried on by a fresh NX session,
                // which re-reads the file and continues the capture.
                echo?.Invoke("nx.capture.native: session " + sessions
                    + " stopped (" + stopped + "); a fresh NX session carries on");
            } while (sessions < 600);
            // Reached only after 600 sessions have all stopped, so the count in the message is
            // always 600.
            throw new Core.NxFailure("nx_engine_error", "The NX capture did not finish in "
                + sessions + " NX sessions.");
        }

        /// <summary>
        /// Takes runDir from the caller, so nx.intake.read validates exactly the directory it then
        /// runs in.
        /// </summary>
        private static Core.NxIntakeLaunch NxIntakeLaunchOf(Core.JsonValue.Object parameters, string runDir)
        {
            Core.NxIntakeLaunch launch = Core.NxCapture.CheckIntake(Str(parameters, "sourcePath", null),
                Str(parameters, "stepPath", null), runDir, NX.NxMachine.Probe());
            NX.NxRun.Check(NX.NxMachine.EngineDir, launch.RunDir);
            return launch;
        }

        /// <summary>
        /// Resolves the run directory first, using a fresh one tagged intake.read when none is
        /// given. It then validates the request and runs intake.read with no bundle, so a failed
        /// run throws.
        /// </summary>
        private static Core.JsonValue.Object NxIntakeRead(Core.JsonValue.Object parameters, Action<string> echo)
        {
            string runDir = Str(parameters, "runDir", null);
            runDir = runDir == null ? NX.NxMachine.NewRunDir("intake.read") : Path.GetFullPath(runDir);
            Core.NxIntakeLaunch launch = NxIntakeLaunchOf(parameters, runDir);
            return RunNxEngine(launch.Installs, launch.RunDir, "intake.read", launch.EngineParams, echo);
        }

        /// <summary>
        /// Checks a request without running it. params.method names the method and params.params
        /// holds that method's own parameters. The method's launch or check function is called and
        /// its result discarded, so any refusal propagates as an error response. Success answers
        /// with {method, ok: true}.
        /// </summary>
        private static Core.JsonValue.Object Preflight(Core.JsonValue.Object parameters)
        {
            string method = Str(parameters, "method", null);
            Core.JsonValue p;
            Core.JsonValue.Object mine = parameters.TryGet("params", out p) && p is Core.JsonValue.Object
                ? (Core.JsonValue.Object)p : null;
            if (method == null || mine == null)
            {
                throw new CliError("preflight needs method and params");
            }
            switch (method)
            {
                case "nx.export.start": NxExportLaunch(mine); break;
                case "nx.document.updateParameters": NxUpdateLaunch(mine); break;
                case "nx.capture.native": NxCaptureLaunchOf(mine); break;
                // When the inner params carry no runDir, a new intake.read run directory name is
                // taken for the check alone.
                case "nx.intake.read": NxIntakeLaunchOf(mine, Str(mine, "runDir", null) ?? NX.NxMachine.NewRunDir("intake.read")); break;
                case "document.updateParameters": SwUpdatePreflight(mine); break;
                case "export.start": SwExportPreflight(mine); break;
                default:
                    // Methods without a preflight are refused, and the message lists the accepted
                    // ones from PreflightMethods.
                    throw new CliError("preflight checks " + string.Join(", ", PreflightMethods) + ", not " + method);
            }
            Core.JsonValue.Object result = new Core.JsonValue.Object();
            result.Add("method", new Core.JsonValue.String(method));
            result.Add("ok", new Core.JsonValue.Bool(true));
            return result;
        }

        /// <summary>
        /// Loads the bundle's plan and asks SwFileChecks whether the target can take it. A refusal
        /// becomes SwExportFailure with the refusal's kind and detail, so the client receives a
        /// stable error_kind.
        /// </summary>
        private static void SwUpdatePreflight(Core.JsonValue.Object parameters)
        {
            string bundleDir = Str(parameters, "bundleDir", null);
            string targetPath = Str(parameters, "targetPath", null);
            if (bundleDir == null || targetPath == null)
            {
                throw new CliError("document.updateParameters needs bundleDir and targetPath");
            }
            Core.BuildPlan plan = LoadBundlePlan(Path.GetFullPath(bundleDir));
            Core.SwFileRefusal refusal = Core.SwFileChecks.UpdateTarget(plan, Path.GetFullPath(targetPath));
            if (refusal != null)
            {
                throw new SwExportFailure(refusal.ErrorKind, refusal.Detail);
            }
        }

        // Only a plan that appends to an existing document has its source
        // checked here; everything else stays in the run itself.
        private static void SwExportPreflight(Core.JsonValue.Object parameters)
        {
            string bundleDir = Str(parameters, "bundleDir", null);
            string savePath = Str(parameters, "savePath", null);
            if (bundleDir == null || savePath == null)
            {
                throw new CliError("bundleDir and savePath are required");
            }
            // A plan with no steps, or whose first step is anything but existing_document, passes
            // without further checks.
            Core.BuildPlan plan = LoadBundlePlan(Path.GetFullPath(bundleDir));
            if (plan.Steps.Length == 0 || plan.Steps[0].Op != "existing_document")
            {
                return;
            }
            string sourcePath = Str(parameters, "sourcePath", null);
            if (sourcePath == null)
            {
                throw new CliError("this plan appends to the user's own part; sourcePath is required");
            }
            // The first step's definition is cast to ExistingDocumentDefinition. Its SourceSha256
            // is passed to AppendSource, together with the absolute source and save paths and the
            // inPlace flag.
            Core.ExistingDocumentDefinition anchor = (Core.ExistingDocumentDefinition)plan.Steps[0].Definition;
            Core.SwFileRefusal refusal = Core.SwFileChecks.AppendSource(Path.GetFullPath(sourcePath),
                Path.GetFullPath(savePath), Bool(parameters, "inPlace"), anchor.SourceSha256);
            if (refusal != null)
            {
                throw new SwExportFailure(refusal.ErrorKind, refusal.Detail);
            }
        }

        /// <summary>
        /// A bundle without plan.json raises CliError, which the sidecar reports as -32603 with no
        /// error_kind.
        /// </summary>
        private static Core.BuildPlan LoadBundlePlan(string bundleDir)
        {
            string planPath = Path.Combine(bundleDir, "plan.json");
            if (!File.Exists(planPath))
            {
                throw new CliError("no plan.json under " + bundleDir);
            }
            return Core.PlanLoader.LoadDocument(File.ReadAllText(planPath));
        }

        /// <summary>
        /// Runs one engine method and turns its outcome into the response. On success it returns
        /// the engine result. A failure with a bundle returns the failure report instead of
        /// throwing. A failed inspect.step writes a report into the run directory and then throws,
        /// and any other failure throws. Returned results gain run_dir (unless already present),
        /// log_path, engine_seconds and, when one is found, license_session. A result that
        /// ReportFailed judges failed is written to report.json, after any assembly save directory
        /// has been quarantined.
        /// </summary>
        private static Core.JsonValue.Object RunNxEngine(IReadOnlyList<Core.NxInstall> installs, string runDir,
            string method, Core.JsonValue.Object engineParams, Action<string> echo,
            Core.NxBundle bundle = null, string partPath = null)
        {
            if (method == "inspect.step")
            {
                // Refuse protocol-file overwrites before the engine writes
                // its request/result/progress files.
                string resolvedOutput = Core.NxAssembly.FullPath(
                    engineParams.Get("output_path").AsString());
                foreach (string protocolName in new[] { "request.json", "result.json", "progress.jsonl" })
                {
                    string protocol = Core.NxAssembly.FullPath(Path.Combine(runDir, protocolName));
                    if (resolvedOutput.Equals(protocol, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Core.NxFailure("precondition", "STEP inspection output cannot overwrite an engine protocol file: " + resolvedOutput);
                    }
                }
            }
            // A directory that did not exist must not survive a failed assembly:
            // a half-built save_dir holding a failure report is indistinguishable
            // downstream from an absent package.
            bool isNxAssembly = bundle != null && bundle.IsAssembly;
            // The save directory and whether it already existed are captured before the run,
            // because by the end the engine may have created it. Quarantine is told which case
            // applies.
            string saveDirImmediate = isNxAssembly ? engineParams.Get("save_dir").AsString() : null;
            bool saveDirExisted = isNxAssembly && Directory.Exists(saveDirImmediate);
            Core.NxOutcome outcome = NX.NxRun.Run(new NX.NxRunOptions
            {
                Install = Core.NxDiscovery.Default(installs),
                EngineDir = NX.NxMachine.EngineDir,
                RunDir = runDir,
                Method = method,
                Params = engineParams,
                Log = echo,
                Progress = e =>
                {
                    echo?.Invoke("nx progress: " + Compact(e));
                    // ProgressParams returns null for events that are not export progress; those
                    // fall through to the liveness branch or are dropped.
                    Core.JsonValue.Object pn = Core.NxExport.ProgressParams(e);
                    Core.JsonValue.Object forward;
                    if (pn != null)
                    {
                        // Engine progress, forwarded as an export.progress notification.
                        forward = new Core.JsonValue.Object();
                        forward.Add("jsonrpc", new Core.JsonValue.String("2.0"));
                        forward.Add("method", new Core.JsonValue.String("export.progress"));
                        forward.Add("params", pn);
                    }
                    else if (Sidecar)
                    {
                        // Liveness: forwarded only when a client waits (the
                        // sidecar), so one-shot modes receive no notification
                        // traffic they did not negotiate.
                        forward = Core.NxEngine.AliveNotification(e);
                    }
                    else
                    {
                        return;
                    }
                    // A failed write or flush is ignored, so the engine run continues even if
                    // stdout is unusable.
                    try
                    {
                        Console.WriteLine(Compact(forward));
                        Console.Out.Flush();
                    }
                    catch { }
                }
            });
            Core.JsonValue.Object result;
            if (outcome.Ok)
            {
                // The engine's own result object is used and extended below.
                result = outcome.Result;
            }
            else if (bundle != null)
            {
                // The contract's failure report rather than the engine's
                // `{ok:false, message}`, with the run evidence appended.
                result = Core.NxExport.FailureReport(bundle, method, outcome.Failure(),
                    runDir, outcome.SyslogPath, partPath);
            }
            else if (method == "inspect.step")
            {
                // Built here because inspect.step has no bundle for FailureReport. The report
                // records the kind, message and both paths. QuarantineNxOutput moves any partly
                // written output file before report.json is written and the failure is thrown.
                Core.JsonValue.Object report = new Core.JsonValue.Object();
                report.Add("schema", new Core.JsonValue.String("nx_engine_result.v1"));
                report.Add("engine_version", new Core.JsonValue.Number(1, true, false));
                report.Add("method", new Core.JsonValue.String(method));
                report.Add("ok", new Core.JsonValue.Bool(false));
                report.Add("error_kind", new Core.JsonValue.String(outcome.ErrorKind));
                report.Add("message", new Core.JsonValue.String(outcome.Message));
                report.Add("step_path", engineParams.Get("step_path"));
                report.Add("output_path", engineParams.Get("output_path"));
                QuarantineNxOutput(report, engineParams.Get("output_path").AsString(), false, false);
                WriteNxReport(runDir, report);
                throw outcome.Failure();
            }
            else
            {
                throw outcome.Failure();
            }
            // A report that already names a run directory keeps its own value.
            if (!result.TryGet("run_dir", out _))
            {
                result.Add("run_dir", new Core.JsonValue.String(runDir));
            }
            // log_path always names executor.log in runDir; this method does not check that the
            // file exists.
            result.Add("log_path", new Core.JsonValue.String(Path.Combine(runDir, "executor.log")));
            result.Add("engine_seconds", new Core.JsonValue.Number(Math.Round(outcome.Seconds, 3), false, false));
            Core.JsonValue.Object license =
                Core.NxExport.LicenseSessionNotice(Core.NxEngine.SyslogsText(runDir));
            if (license != null)
            {
                result.Add("license_session", license);
            }
            // Every failed final report leaves the same trace.
            if (Core.NxAssembly.ReportFailed(result))
            {
                // Only assemblies are quarantined: the save directory recorded before the run is
                // moved, and Quarantine is told whether it existed beforehand. A failed part keeps
                // its files in place and only gets report.json.
                if (isNxAssembly)
                {
                    QuarantineNxOutput(result, saveDirImmediate, true, saveDirExisted);
                    // The partial manifest lists owned files under `document`,
                    // which quarantine moved: the report must list none.
                    Core.JsonValue doc;
                    if (result.TryGet("document", out doc) && doc is Core.JsonValue.Object documentObject)
                    {
                        documentObject.Set("files", new Core.JsonValue.Array());
                    }
                }
                // Failed reports are still returned to the caller after being written, so one-shot
                // commands can read error_kind from the printed result.
                WriteNxReport(runDir, result);
            }
            return result;
        }

        /// <summary>
        /// Moves failed output aside through NxAssembly.Quarantine and records where it went:
        /// failed_package_dir for a directory, or unfinished_output_path for a file. A null return
        /// records nothing. I/O, access and NxFailure errors from the move are recorded as
        /// cleanup_error instead of thrown, so the run's own failure stays the one reported; other
        /// exceptions propagate.
        /// </summary>
        private static void QuarantineNxOutput(Core.JsonValue.Object report, string output,
            bool directory, bool existed)
        {
            try
            {
                string moved = Core.NxAssembly.Quarantine(output, directory, existed);
                if (moved != null)
                {
                    report.Set(directory ? "failed_package_dir" : "unfinished_output_path",
                        new Core.JsonValue.String(moved));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is Core.NxFailure)
            {
                report.Set("cleanup_error", new Core.JsonValue.String(ex.Message));
            }
        }

        /// <summary>
        /// Writes the report as runDir/report.json in UTF-8 without a byte-order mark. An I/O or
        /// access error is recorded on the report object as report_write_error instead of being
        /// thrown.
        /// </summary>
        private static void WriteNxReport(string runDir, Core.JsonValue.Object report)
        {
            try
            {
                File.WriteAllText(Path.Combine(runDir, "report.json"),
                    Core.Json.Write(report), new UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                report.Set("report_write_error", new Core.JsonValue.String(ex.Message));
            }
        }

        /// <summary>
        /// Sets one NX expression in an existing part by running document.perturb. path, expression
        /// and a numeric value are required. The part must exist and pass RequireNxPart's header
        /// check, and discovery must not refuse, all before a run directory is chosen. The value is
        /// sent to the engine as a new Number built from the parsed double.
        /// </summary>
        private static Core.JsonValue.Object NxPerturb(Core.JsonValue.Object parameters, Action<string> echo)
        {
            string path = Str(parameters, "path", null);
            string expression = Str(parameters, "expression", null);
            Core.JsonValue valueJson;
            if (path == null || expression == null
                || !parameters.TryGet("value", out valueJson)
                || !(valueJson is Core.JsonValue.Number valueNumber))
            {
                throw new CliError("nx.document.perturb needs path, expression and value");
            }
            path = Path.GetFullPath(path);
            if (!File.Exists(path))
            {
                throw new Core.NxFailure("precondition", "The part to perturb does not exist: " + path);
            }
            Core.NxExport.RequireNxPart(path, candidate => NX.NxMachine.ReadHeader(candidate, 16), "updated");
            IReadOnlyList<Core.NxInstall> installs = NX.NxMachine.Discover();
            Core.NxFailure refusal = Core.NxDiscovery.Refusal(installs);
            if (refusal != null)
            {
                throw refusal;
            }
            string runDir = Str(parameters, "runDir", null);
            runDir = runDir == null ? NX.NxMachine.NewRunDir("perturb") : Path.GetFullPath(runDir);
            Core.JsonValue.Object engineParams = new Core.JsonValue.Object();
            engineParams.Add("path", new Core.JsonValue.String(path));
            engineParams.Add("expression", new Core.JsonValue.String(expression));
            engineParams.Add("value", new Core.JsonValue.Number(valueNumber.Value, false, false));
            return RunNxEngine(installs, runDir, "document.perturb", engineParams, echo);
        }

        private static Core.JsonValue.Object NxBatchMethod(Core.JsonValue.Object parameters, Action<string> echo)
        {
            // One request line carries the whole job. A supplied sessionsDir is a
            // request member only; NxBatch owns and validates its engine fields.
            string sessionsDir = Str(parameters, "sessionsDir", null) ?? NX.NxMachine.NewRunDir("batch");
            // Every member except sessionsDir is copied and re-serialized, so NxBatch.ParseRequest
            // reads the same text form as a batch file given to nx-batch. Validation happens
            // there, not here.
            Core.JsonValue.Object request = new Core.JsonValue.Object();
            foreach (System.Collections.Generic.KeyValuePair<string, Core.JsonValue> child in parameters.Items)
            {
                if (child.Key != "sessionsDir")
                {
                    request.Add(child.Key, child.Value);
                }
            }
            // sessionsDir is made absolute but not passed through FreshDir here; each session
            // directory inside it is made fresh by the session runner.
            return RunNxBatch(Core.NxBatch.ParseRequest(Core.Json.Write(request)), Path.GetFullPath(sessionsDir), echo);
        }

        /// <summary>
        /// Hands NxBatch.Run the items, a per-item check and a per-session runner. The check
        /// returns an NxFailure to refuse an item, or null to accept it. Perturb and capture items
        /// need an existing NX part. Update items also need a part that no interactive NX process
        /// holds, according to the process list read once here. Update and export items need a part
        /// bundle, and export builds its engine parameters once so a bad save path is caught before
        /// any session starts.
        /// </summary>
        private static Core.JsonValue.Object RunNxBatch(IList<Core.NxBatchItem> items, string sessionsDir, Action<string> echo)
        {
            // Discovery and preflight run once for the whole job, because the
            // job exists to pay the NX session start once.
            IReadOnlyList<Core.NxInstall> installs = NX.NxMachine.Discover();
            Core.NxFailure refusal = Core.NxDiscovery.Refusal(installs);
            if (refusal != null)
            {
                throw refusal;
            }
            // Session process names are read once before any item is checked, so every update item
            // is judged against the same snapshot.
            IReadOnlyList<string> processes = NX.NxMachine.SessionProcessNames();
            return Core.NxBatch.Run(items,
                item =>
                {
                    if (item.Kind == "perturb" || item.Kind == "capture")
                    {
                        if (!File.Exists(item.PartPath))
                        {
                            return new Core.NxFailure("precondition", "The part to " + item.Kind + " does not exist: " + item.PartPath);
                        }
                        Core.NxExport.RequireNxPart(item.PartPath, candidate => NX.NxMachine.ReadHeader(candidate, 16), "updated");
                        return null;
                    }
                    if (item.Kind == "update")
                    {
                        if (!File.Exists(item.TargetPath))
                        {
                            return new Core.NxFailure("precondition", "The part to update does not exist: " + item.TargetPath);
                        }
                        Core.NxExport.RequireNxPart(item.TargetPath, candidate => NX.NxMachine.ReadHeader(candidate, 16), "updated");
                        Core.NxFailure interactive = Core.NxExport.InteractiveNxRefusal(processes, item.TargetPath, "update");
                        if (interactive != null)
                        {
                            return interactive;
                        }
                    }
                    // Part plans only: assemblies belong in their own session,
                    // not a shared loop.
                    item.Bundle = Core.NxExport.VerifyBundle(item.BundleDir);
                    if (item.Bundle.IsAssembly)
                    {
                        // An assembly bundle is refused with assembly_update_unsupported for
                        // update items and with precondition for export items.
                        return new Core.NxFailure(
                            item.Kind == "update" ? "assembly_update_unsupported" : "precondition",
                            "NX batch accepts part plans only; export assemblies with nx.export.start.");
                    }
                    if (item.Kind == "export")
                    {
                        // The returned parameters are discarded; the call only checks the bundle
                        // against the save path.
                        Core.NxExport.EngineParams(item.Bundle, item.SavePath);
                    }
                    return null;
                },
                (engineParams, number) =>
                {
                    // The session runner receives the engine parameters and the session number. It
                    // returns the session's directory, outcome, recorded events, NX pid, total
                    // seconds, startup seconds and syslog text.
                    Core.NxBatchSessionRun run = new Core.NxBatchSessionRun();
                    // `sessionsDir` is operator-supplied; a stale file or a
                    // non-empty directory from a retry would let THIS run's
                    // result.json + empty syslog read as success.
                    run.RunDir = FreshDir(Path.Combine(sessionsDir, "session-" + number));
                    // Startup time runs until the engine's `started` event,
                    // which also names the NX process id.
                    System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                    double? startup = null;
                    run.Outcome = NX.NxRun.Run(new NX.NxRunOptions
                    {
                        Install = Core.NxDiscovery.Default(installs),
                        EngineDir = NX.NxMachine.EngineDir,
                        RunDir = run.RunDir,
                        Method = "batch",
                        Params = engineParams,
                        Log = echo,
                        Progress = e =>
                        {
                            run.Events.Add(e);
                            Core.JsonValue ev;
                            // Only the first started event counts. It fixes the startup time and,
                            // when it carries a numeric pid, the NX process id, truncated to int.
                            if (!startup.HasValue && e.TryGet("event", out ev)
                                && ev is Core.JsonValue.String && ((Core.JsonValue.String)ev).Value == "started")
                            {
                                startup = clock.Elapsed.TotalSeconds;
                                Core.JsonValue pid;
                                if (e.TryGet("pid", out pid) && pid is Core.JsonValue.Number)
                                {
                                    run.Pid = (int)((Core.JsonValue.Number)pid).Value;
                                }
                            }
                            echo?.Invoke("nx progress: " + Compact(e));
                        }
                    });
                    run.Seconds = run.Outcome.Seconds;
                    // A session that never reported started counts its whole run time as startup.
                    run.StartupSeconds = startup ?? run.Seconds;
                    run.SyslogText = Core.NxEngine.SyslogsText(run.RunDir);
                    return run;
                },
                25);
        }

        // ------------------------------------------------------------------ SolidWorks

        private static Core.JsonValue.Object SolidWorksStatus(Core.JsonValue.Object parameters)
        {
            // Probes SolidWorks by starting a real session and disposing it. Launch failures are
            // returned in the result as available false, with error_kind and error_detail, rather
            // than thrown. Exceptions other than SwExportFailure get the kind solidworks_launch.
            // The run directory defaults to the temp path and is created before the session
            // starts.
            string solidworksExe = Str(parameters, "solidworksExe", DefaultSolidWorksExe);
            string runDir = Str(parameters, "runDir", Path.GetTempPath());
            Directory.CreateDirectory(runDir);
            Core.JsonValue.Object result = new Core.JsonValue.Object();
            try
            {
                using (SwSession session = new SwSession(runDir, solidworksExe, s => { }))
                {
                    session.Start(120);
                    result.Add("available", new Core.JsonValue.Bool(true));
                    result.Add("revision", new Core.JsonValue.String(session.Revision));
                    result.Add("license_type", new Core.JsonValue.String(session.LicenseType));
                }
            }
            catch (SwExportFailure f)
            {
                result.Add("available", new Core.JsonValue.Bool(false));
                result.Add("error_kind", new Core.JsonValue.String(f.ErrorKind));
                result.Add("error_detail", new Core.JsonValue.String(f.Message));
            }
            catch (Exception e)
            {
                result.Add("available", new Core.JsonValue.Bool(false));
                result.Add("error_kind", new Core.JsonValue.String("solidworks_launch"));
                result.Add("error_detail", new Core.JsonValue.String(e.Message));
            }
            return result;
        }

        /// <summary>
        /// Builds a document from a bundle's plan.json into savePath and returns the exporter's
        /// report plus report_path and log_path. The log file is started afresh before plan.json is
        /// checked, so even a refused request leaves a log. The report is returned as a normal
        /// result whether or not it records an error; only thrown exceptions become error
        /// responses.
        /// </summary>
        private static Core.JsonValue.Object ExportStart(Core.JsonValue.Object parameters)
        {
            string bundleDir = Str(parameters, "bundleDir", null);
            string savePath = Str(parameters, "savePath", null);
            string runDir = Str(parameters, "runDir", null);
            if (bundleDir != null) bundleDir = Path.GetFullPath(bundleDir);
            if (savePath != null) savePath = Path.GetFullPath(savePath);
            if (bundleDir == null || savePath == null)
            {
                throw new CliError("bundleDir and savePath are required");
            }
            if (runDir == null)
            {
                // Example: savePath C:\parts\bracket.sldprt gives the run directory
                // C:\parts\cad-executor-runs\bracket.
                runDir = Path.Combine(Path.GetDirectoryName(savePath) ?? ".", "cad-executor-runs",
                    Path.GetFileNameWithoutExtension(savePath));
            }
            Directory.CreateDirectory(runDir);
            string logPath = Path.Combine(runDir, "executor.log");
            // WriteAllLines replaces any log left by an earlier export to the same save name with
            // this one header line.
            File.WriteAllLines(logPath, new[] { "export.start bundle=" + bundleDir + " save=" + savePath });

            string planPath = Path.Combine(bundleDir, "plan.json");
            if (!File.Exists(planPath))
            {
                throw new CliError("no plan.json under " + bundleDir);
            }
            Core.BuildPlan plan = Core.PlanLoader.LoadDocument(File.ReadAllText(planPath));
            // A plan whose first step appends to the user's own part has no
            // worker-owned template: the caller names the base and the save mode.
            bool existingSource = plan.Steps.Length > 0 && plan.Steps[0].Op == "existing_document";
            string sourcePath = Str(parameters, "sourcePath", null);
            if (sourcePath != null) sourcePath = Path.GetFullPath(sourcePath);
            // Only plans that start with existing_document require sourcePath; for any other plan,
            // a sourcePath that is given is still passed through.
            if (existingSource && sourcePath == null)
            {
                throw new CliError("this plan appends to the user's own part; sourcePath is required");
            }
            SwExportOptions options = new SwExportOptions
            {
                BundleDir = bundleDir,
                SavePath = savePath,
                RunDir = runDir,
                SolidWorksExe = Str(parameters, "solidworksExe", DefaultSolidWorksExe),
                SourcePath = sourcePath,
                AppendInPlace = Bool(parameters, "inPlace"),
                Log = message =>
                {
                    try
                    {
                        // Timestamps are local time in round-trip format, and a failed append is
                        // ignored so logging never fails the export.
                        File.AppendAllText(logPath, DateTime.Now.ToString("o") + " " + message + "\n");
                    }
                    catch
                    {
                    }
                },
                Progress = p =>
                {
                    // Stdout is the response channel; each notification is
                    // flushed so none is lost on exit.
                    try
                    {
                        Console.WriteLine(ProgressNotification(p));
                        Console.Out.Flush();
                    }
                    catch { }
                }
            };
            Core.ExportReport report;
            // The exporter is chosen by the plan's document kind: assembly plans go to
            // SwAssemblyExporter and every other kind to SwExporter.
            if (plan.Document.Kind == "assembly")
            {
                report = new SwAssemblyExporter(options).Run(plan);
            }
            else
            {
                report = new SwExporter(options).Run(plan);
            }
            // The file is written before report_path and log_path are added, so report.json on
            // disk does not contain those two members.
            File.WriteAllText(Path.Combine(runDir, "report.json"),
                Core.Json.Write(report.ToJson()), new UTF8Encoding(false));
            Core.JsonValue.Object json = report.ToJson();
            json.Add("report_path", new Core.JsonValue.String(Path.Combine(runDir, "report.json")));
            json.Add("log_path", new Core.JsonValue.String(logPath));
            return json;
        }

        // Builds a drawing of its linked model. `savePath` is the drawing's path,
        // split into the save directory and the drawing name.
        private static Core.JsonValue.Object DrawingStart(Core.JsonValue.Object parameters)
        {
            // savePath is required but is split by DrawingSaveTarget.TrySplit rather than used
            // directly. A path it cannot split is refused as precondition with TrySplit's message.
            string bundleDir = Str(parameters, "bundleDir", null);
            string savePath = Str(parameters, "savePath", null);
            string modelPath = Str(parameters, "modelPath", null);
            string runDir = Str(parameters, "runDir", null);
            if (bundleDir != null) bundleDir = Path.GetFullPath(bundleDir);
            if (modelPath != null) modelPath = Path.GetFullPath(modelPath);
            if (bundleDir == null || savePath == null || modelPath == null)
            {
                throw new CliError("drawing.start needs bundleDir, savePath and modelPath");
            }
            string saveDir, drawingName, refusal;
            if (!Core.DrawingSaveTarget.TrySplit(savePath, out saveDir, out drawingName, out refusal))
            {
                throw new SwExportFailure("precondition", refusal);
            }
            // Example: a split into C:\d and drawing name plate gives
            // C:\d\cad-executor-runs\plate-drawing.
            runDir = runDir == null ? Path.Combine(saveDir, "cad-executor-runs", drawingName + "-drawing")
                : Path.GetFullPath(runDir);
            Directory.CreateDirectory(runDir);
            string logPath = Path.Combine(runDir, "executor.log");
            string reportPath = Path.Combine(runDir, "report.json");
            File.WriteAllLines(logPath, new[] { "drawing.start bundle=" + bundleDir + " save="
                + Path.GetFullPath(savePath) + " model=" + modelPath });
            // BuildDrawing loads drawing_plan.json, runs the exporter and writes report.json. A
            // missing plan file throws CliError after the log header has been written.
            Core.JsonValue.Object json = (Core.JsonValue.Object)BuildDrawing(bundleDir, saveDir, drawingName, runDir, modelPath,
                Str(parameters, "solidworksExe", DefaultSolidWorksExe),
                message =>
                {
                    try { File.AppendAllText(logPath, DateTime.Now.ToString("o") + " " + message + "\n"); }
                    catch { }
                },
                p =>
                {
                    try { Console.WriteLine(ProgressNotification(p)); Console.Out.Flush(); }
                    catch { }
                }).ToJson();
            // The result carries the report and log paths, as export.start does.
            json.Add("report_path", new Core.JsonValue.String(reportPath));
            json.Add("log_path", new Core.JsonValue.String(logPath));
            return json;
        }

        /// <summary>
        /// Turns exporter progress into an export.progress notification line, which carries no id.
        /// Only phase is always present, as an empty string when null. Document counts appear only
        /// when TotalDocuments is positive, and step counts only when StepIndex is positive.
        /// Progress with both zero therefore serializes as phase plus any non-null name, outcome or
        /// detail.
        /// </summary>
        private static string ProgressNotification(Core.ExportProgress progress)
        {
            Core.JsonValue.Object child = new Core.JsonValue.Object();
            child.Add("phase", new Core.JsonValue.String(progress.Phase ?? ""));
            // Assembly progress counts whole documents; step counts ride along
            // when present.
            if (progress.TotalDocuments > 0)
            {
                child.Add("completed_documents", new Core.JsonValue.Number(progress.CompletedDocuments, true, false));
                child.Add("total_documents", new Core.JsonValue.Number(progress.TotalDocuments, true, false));
            }
            if (progress.StepIndex > 0)
            {
                child.Add("step_index", new Core.JsonValue.Number(progress.StepIndex, true, false));
                child.Add("step_count", new Core.JsonValue.Number(progress.StepCount, true, false));
            }
            if (progress.StepName != null)
            {
                child.Add("name", new Core.JsonValue.String(progress.StepName));
            }
            if (progress.Outcome != null)
            {
                child.Add("outcome", new Core.JsonValue.String(progress.Outcome));
            }
            if (progress.Detail != null)
            {
                child.Add("detail", new Core.JsonValue.String(progress.Detail));
            }
            Core.JsonValue.Object msg = new Core.JsonValue.Object();
            msg.Add("jsonrpc", new Core.JsonValue.String("2.0"));
            msg.Add("method", new Core.JsonValue.String("export.progress"));
            msg.Add("params", child);
            return Compact(msg);
        }

        // Opens the document in SolidWorks and returns its features, sketch planes
        // and plane-mate reference features.
        private static Core.JsonValue.Object InspectDocument(Core.JsonValue.Object parameters)
        {
            // The path must name an existing file. The .sldasm extension, in any case, selects the
            // assembly inspector; every other file is inspected as a part.
            string path = Str(parameters, "path", null);
            string solidworksExe = Str(parameters, "solidworksExe", DefaultSolidWorksExe);
            string runDir = Str(parameters, "runDir", Path.Combine(Path.GetTempPath(), "cad-executor-inspect"));
            if (path == null || !File.Exists(path))
            {
                throw new CliError("inspect.document needs an existing path");
            }
            Directory.CreateDirectory(runDir);
            // The log is opened for append with AutoFlush and wrapped by TextWriter.Synchronized,
            // since both the session and the inspector write to it. Timestamps here are UTC,
            // unlike the local times the other logs use.
            using (TextWriter log = TextWriter.Synchronized(
                new StreamWriter(Path.Combine(runDir, "executor.log"), true) { AutoFlush = true }))
            using (SwSession session = new SwSession(runDir, solidworksExe, s =>
            {
                log.WriteLine(DateTime.UtcNow.ToString("o") + " " + s);
            }))
            {
                try
                {
                    log.WriteLine("inspect.document: starting independent SolidWorks session");
                    session.Start(300);
                    string configuration = Str(parameters, "configuration", null);
                    Core.JsonValue.Object info;
                    if (path.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase))
                    {
                        info = new SwAssemblyInspector(session.Sw, s => log.WriteLine(s)).Inspect(path, configuration, null);
                    }
                    else
                    {
                        info = new SwInspector(session.Sw, s => log.WriteLine(s)).Inspect(path, configuration);
                    }
                    // Even after a successful inspection, SwWatchdog may report a failure after a
                    // kill; that failure is thrown instead of the result being returned.
                    SwExportFailure stranded = SwWatchdog.FailureAfterKill(null);
                    if (stranded != null)
                    {
                        throw stranded;
                    }
                    return info;
                }
                catch (Exception inspectError)
                {
                    log.WriteLine("inspect.document failed: " + inspectError);
                    // Any exception thrown in the try block is caught here, including the stranded
                    // failure above. It is logged and passed to FailureAfterKill; when that yields
                    // nothing, the original exception is rethrown with its stack intact.
                    SwExportFailure stranded = SwWatchdog.FailureAfterKill(inspectError);
                    if (stranded != null)
                    {
                        throw stranded;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs a native capture of a SolidWorks document into outputDir, with the run directory
        /// defaulting to outputDir/run. Its log is not echoed to stderr, and each capture progress
        /// is written to stdout as a capture.progress notification.
        /// </summary>
        private static Core.JsonValue.Object CaptureNative(Core.JsonValue.Object parameters)
        {
            string sourcePath = Str(parameters, "path", null);
            string outputDir = Str(parameters, "outputDir", null);
            if (sourcePath == null || outputDir == null) throw new CliError("capture.native needs path and outputDir");
            string runDir = Str(parameters, "runDir", null);
            runDir = runDir == null ? Path.Combine(Path.GetFullPath(outputDir), "run") : Path.GetFullPath(runDir);
            return SwNativeCapture.Run(new SwNativeCaptureOptions
            {
                SourcePath = sourcePath, OutputDir = outputDir, RunDir = runDir,
                SolidWorksExe = Str(parameters, "solidworksExe", DefaultSolidWorksExe),
                ExecutorVersion = typeof(Program).Assembly.GetName().Version.ToString(),
                Log = CaptureNativeLog(runDir, false),
                Progress = p =>
                {
                    try { Console.WriteLine(CaptureProgressNotification(p)); Console.Out.Flush(); }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Returns a logger that appends timestamped lines to runDir/executor.log and, when asked,
        /// echoes them to stderr. Each call creates its own lock object, so two loggers built for
        /// the same runDir do not serialize against each other. The directory is created on every
        /// message, so logging works before anything else has created runDir. Append errors are
        /// swallowed, and the stderr echo happens outside the lock.
        /// </summary>
        private static Action<string> CaptureNativeLog(string runDir, bool echoToStderr)
        {
            string logPath = Path.Combine(runDir, "executor.log");
            object gate = new object();
            return message =>
            {
                // Serializes appends from concurrent callers of this log.
                lock (gate)
                {
                    try
                    {
                        Directory.CreateDirectory(runDir);
                        File.AppendAllText(logPath, DateTime.Now.ToString("o") + " " + message + "\n");
                    }
                    catch { }
                }
                if (echoToStderr)
                {
                    Console.Error.WriteLine(message);
                }
            };
        }

        /// <summary>
        /// Formats native capture progress as a capture.progress notification. phase (empty when
        /// null), index and total are always present; name appears only when set.
        /// </summary>
        private static string CaptureProgressNotification(Core.NativeCaptureProgress progress)
        {
            Core.JsonValue.Object child = new Core.JsonValue.Object();
            child.Add("phase", new Core.JsonValue.String(progress.Phase ?? ""));
            child.Add("index", new Core.JsonValue.Number(progress.Index, true, false));
            child.Add("total", new Core.JsonValue.Number(progress.Total, true, false));
            if (progress.Name != null) child.Add("name", new Core.JsonValue.String(progress.Name));
            Core.JsonValue.Object msg = new Core.JsonValue.Object();
            msg.Add("jsonrpc", new Core.JsonValue.String("2.0"));
            msg.Add("method", new Core.JsonValue.String("capture.progress"));
            msg.Add("params", child);
            return Compact(msg);
        }

        // Opens the user's own part, sets one variable to an explicit value
        // and returns the inspector's result.
        private static Core.JsonValue.Object DocumentPerturb(Core.JsonValue.Object parameters)
        {
            string path = Str(parameters, "path", null);
            string variable = Str(parameters, "variable", null);
            Core.JsonValue valueJson;
            // value must be a JSON number; a numeric string is refused in the same way as a
            // missing value.
            if (path == null || variable == null || !parameters.TryGet("value", out valueJson)
                || !(valueJson is Core.JsonValue.Number valueNumber))
            {
                throw new CliError("document.perturb needs path, variable and value");
            }
            string solidworksExe = Str(parameters, "solidworksExe", DefaultSolidWorksExe);
            string runDir = Str(parameters, "runDir", Path.Combine(Path.GetTempPath(), "cad-executor-perturb"));
            Directory.CreateDirectory(runDir);
            // Log output from the session and the inspector is discarded, and the session is
            // disposed whether the perturbation returns or throws.
            using (SwSession session = new SwSession(runDir, solidworksExe, s => { }))
            {
                session.Start(300);
                return new SwInspector(session.Sw, s => { }).PerturbVariable(path, variable, valueNumber.Value);
            }
        }

        // Opens a user's own assembly, edits linear-pattern spacing by feature
        // and saves to a fresh path (never an in-place save).
        private static Core.JsonValue.Object AssemblyPerturbPattern(Core.JsonValue.Object parameters)
        {
            string path = Str(parameters, "path", null);
            string savePath = Str(parameters, "savePath", null);
            if (path == null || savePath == null)
            {
                throw new CliError("assembly.perturbPattern needs path and savePath");
            }
            path = Path.GetFullPath(path);
            savePath = Path.GetFullPath(savePath);
            // Both paths are made absolute before IsInPlace compares them.
            if (Core.PatternPerturbation.IsInPlace(path, savePath))
            {
                throw new SwExportFailure("precondition",
                    "pattern perturbation savePath must differ from the source path");
            }
            List<(string, double)> edits = new List<(string, double)>();
            Core.JsonValue edit;
            // Entries that are not objects with a string pattern and a numeric spacingMm are
            // skipped silently. Example: [{pattern: "P1", spacingMm: 12.5}, {pattern: "P2"}]
            // yields the single edit (P1, 12.5).
            if (parameters.TryGet("edits", out edit) && edit is Core.JsonValue.Array editArray)
            {
                foreach (Core.JsonValue entry in editArray.Items)
                {
                    Core.JsonValue.Object editObject = entry as Core.JsonValue.Object;
                    Core.JsonValue pattern;
                    Core.JsonValue spacingJson;
                    if (editObject != null && editObject.TryGet("pattern", out pattern)
                        && pattern is Core.JsonValue.String patternName
                        && editObject.TryGet("spacingMm", out spacingJson)
                        && spacingJson is Core.JsonValue.Number spacingNumber)
                    {
                        edits.Add((patternName.Value, spacingNumber.Value));
                    }
                }
            }
            // A missing edits member, a non-array edits member and an array with no valid entry
            // all end here.
            if (edits.Count == 0)
            {
                throw new CliError(
                    "assembly.perturbPattern needs edits: [{pattern, spacingMm}]");
            }
            string solidworksExe = Str(parameters, "solidworksExe", DefaultSolidWorksExe);
            string runDir = Str(parameters, "runDir",
                Path.Combine(Path.GetTempPath(), "cad-executor-asm-perturb"));
            Directory.CreateDirectory(runDir);
            using (SwSession session = new SwSession(runDir, solidworksExe, s => { }))
            {
                session.Start(300);
                return new SwAssemblyInspector(session.Sw, s => { })
                    .PerturbPatterns(path, edits, savePath);
            }
        }

        // Renders the document to a bitmap at savePath.
        private static Core.JsonValue.Object DocumentRender(Core.JsonValue.Object parameters)
        {
            string path = Str(parameters, "path", null);
            string savePath = Str(parameters, "savePath", null);
            if (path == null || savePath == null)
            {
                throw new CliError("document.render needs path and savePath");
            }
            path = Path.GetFullPath(path);
            savePath = Path.GetFullPath(savePath);
            // The defaults of 1280 by 960 apply to each dimension separately. A supplied number is
            // truncated toward zero by the int cast, so 800.9 becomes 800.
            int width = 1280;
            int height = 960;
            Core.JsonValue widthJson;
            if (parameters.TryGet("width", out widthJson) && widthJson is Core.JsonValue.Number widthNumber)
            {
                width = (int)widthNumber.Value;
            }
            Core.JsonValue heightJson;
            if (parameters.TryGet("height", out heightJson) && heightJson is Core.JsonValue.Number heightNumber)
            {
                height = (int)heightNumber.Value;
            }
            string solidworksExe = Str(parameters, "solidworksExe", DefaultSolidWorksExe);
            string runDir = Str(parameters, "runDir",
                Path.Combine(Path.GetTempPath(), "cad-executor-render"));
            Directory.CreateDirectory(runDir);
            using (SwSession session = new SwSession(runDir, solidworksExe, s => { }))
            {
                session.Start(300);
                return new SwAssemblyInspector(session.Sw, s => { })
                    .RenderBitmap(path, savePath, width, height);
            }
        }

        /// <summary>
        /// Applies a bundle's plan to an existing target document through SwUpdater, with the same
        /// logging and report layout as ExportStart. The default run directory is the target name
        /// with -update appended, so C:\p\a.sldprt gives C:\p\cad-executor-runs\a-update.
        /// </summary>
        private static Core.JsonValue.Object DocumentUpdateParameters(Core.JsonValue.Object parameters)
        {
            string bundleDir = Str(parameters, "bundleDir", null);
            string targetPath = Str(parameters, "targetPath", null);
            string runDir = Str(parameters, "runDir", null);
            if (bundleDir != null) bundleDir = Path.GetFullPath(bundleDir);
            if (targetPath != null) targetPath = Path.GetFullPath(targetPath);
            if (bundleDir == null || targetPath == null)
            {
                throw new CliError("document.updateParameters needs bundleDir and targetPath");
            }
            if (runDir == null)
            {
                runDir = Path.Combine(Path.GetDirectoryName(targetPath) ?? ".", "cad-executor-runs",
                    Path.GetFileNameWithoutExtension(targetPath) + "-update");
            }
            Directory.CreateDirectory(runDir);
            string logPath = Path.Combine(runDir, "executor.log");
            string reportPath = Path.Combine(runDir, "report.json");
            File.WriteAllLines(logPath, new[] { "document.updateParameters bundle=" + bundleDir + " target=" + targetPath });

            string planPath = Path.Combine(bundleDir, "plan.json");
            if (!File.Exists(planPath))
            {
                throw new CliError("no plan.json under " + bundleDir);
            }
            Core.BuildPlan plan = Core.PlanLoader.LoadDocument(File.ReadAllText(planPath));
            SwUpdateOptions options = new SwUpdateOptions
            {
                BundleDir = bundleDir,
                TargetPath = targetPath,
                RunDir = runDir,
                SolidWorksExe = Str(parameters, "solidworksExe", DefaultSolidWorksExe),
                Log = message =>
                {
                    try
                    {
                        File.AppendAllText(logPath, DateTime.Now.ToString("o") + " " + message + "\n");
                    }
                    catch
                    {
                    }
                },
                Progress = p =>
                {
                    try
                    {
                        Console.WriteLine(ProgressNotification(p));
                        Console.Out.Flush();
                    }
                    catch
                    {
                    }
                }
            };
            Core.UpdateReport report = new SwUpdater(options).Run(plan);
            // report.json is written before the two path members are added to the response.
            File.WriteAllText(reportPath, Core.Json.Write(report.ToJson()), new UTF8Encoding(false));
            Core.JsonValue.Object json = report.ToJson();
            json.Add("report_path", new Core.JsonValue.String(reportPath));
            json.Add("log_path", new Core.JsonValue.String(logPath));
            return json;
        }

        /// <summary>
        /// Reads a source document and writes it as STEP through SwIntake. stepPath defaults to
        /// &lt;sourceName&gt;.step inside the run directory, which itself defaults to
        /// cad-executor-intake under the temp path. Unlike export, the log is appended to, so
        /// entries from earlier intakes in the same run directory remain.
        /// </summary>
        private static Core.JsonValue.Object IntakeRead(Core.JsonValue.Object parameters)
        {
            string sourcePath = Str(parameters, "sourcePath", null);
            if (sourcePath == null) throw new CliError("intake.read needs sourcePath");
            sourcePath = Path.GetFullPath(sourcePath);
            string runDir = Str(parameters, "runDir", Path.Combine(Path.GetTempPath(), "cad-executor-intake"));
            Directory.CreateDirectory(runDir);
            string stepPath = Str(parameters, "stepPath", null) ?? Path.Combine(runDir,
                Path.GetFileNameWithoutExtension(sourcePath) + ".step");
            string logPath = Path.Combine(runDir, "executor.log");
            File.AppendAllText(logPath, "intake.read source=" + sourcePath + " step=" + stepPath + "\n");
            SwIntakeOptions options = new SwIntakeOptions
            {
                SourcePath = sourcePath,
                StepPath = stepPath,
                RunDir = runDir,
                SolidWorksExe = Str(parameters, "solidworksExe", DefaultSolidWorksExe),
                Log = message =>
                {
                    try
                    {
                        File.AppendAllText(logPath, DateTime.Now.ToString("o") + " " + message + "\n");
                    }
                    catch
                    {
                    }
                }
            };
            Core.JsonValue.Object result = SwIntake.Run(options);
            result.Add("log_path", new Core.JsonValue.String(logPath));
            return result;
        }

        /// <summary>
        /// Request parameters are ignored; SwSelection reads the selection on its own.
        /// </summary>
        private static Core.JsonValue.Object SelectionRead(Core.JsonValue.Object parameters)
        {
            return SwSelection.Read();
        }

        // ------------------------------------------------------------------ CLI

        private static int RunExportDirect(string bundleDir, string savePath, string runDir)
        {
            // Command-line form of export.start. No progress callback or explicit SolidWorks
            // executable is set, and log lines are echoed to stderr. The exit code is 0 for a
            // report with no error, 2 when the report has an error_kind, and 3 for any exception,
            // including a missing plan.json.
            bundleDir = Path.GetFullPath(bundleDir);
            savePath = Path.GetFullPath(savePath);
            if (runDir == null)
            {
                runDir = Path.Combine(Path.GetDirectoryName(savePath) ?? ".", "cad-executor-runs",
                    Path.GetFileNameWithoutExtension(savePath));
            }
            // The run directory is made absolute whether it was supplied or derived.
            runDir = Path.GetFullPath(runDir);
            Directory.CreateDirectory(runDir);
            string logPath = Path.Combine(runDir, "executor.log");
            Action<string> log = m => { try { File.AppendAllText(logPath, DateTime.Now.ToString("o") + " " + m + "\n"); } catch { } Console.Error.WriteLine(m); };
            try
            {
                Core.BuildPlan plan = Core.PlanLoader.LoadDocument(
                    File.ReadAllText(Path.Combine(bundleDir, "plan.json")));
                SwExportOptions options = new SwExportOptions
                {
                    BundleDir = bundleDir,
                    SavePath = savePath,
                    RunDir = runDir,
                    Log = log
                };
                Core.ExportReport report;
                if (plan.Document.Kind == "assembly")
                {
                    report = new SwAssemblyExporter(options).Run(plan);
                }
                else
                {
                    report = new SwExporter(options).Run(plan);
                }
                File.WriteAllText(Path.Combine(runDir, "report.json"),
                    Core.Json.Write(report.ToJson()), new UTF8Encoding(false));
                log("export finished: error_kind=" + (report.ErrorKind ?? "none"));
                return report.ErrorKind == null ? 0 : 2;
            }
            catch (Exception e)
            {
                log("export crashed: " + e);
                return 3;
            }
        }

        /// <summary>
        /// Command-line form of drawing.start. The drawing name and SolidWorks executable are
        /// passed as null and no progress is reported. The default run directory is
        /// saveDir/cad-executor-runs/drawing, and the exit codes follow RunExportDirect.
        /// </summary>
        private static int RunDrawingDirect(string bundleDir, string saveDir, string runDir, string linkedModel)
        {
            bundleDir = Path.GetFullPath(bundleDir);
            saveDir = Path.GetFullPath(saveDir);
            if (runDir == null)
            {
                runDir = Path.Combine(saveDir, "cad-executor-runs", "drawing");
            }
            runDir = Path.GetFullPath(runDir);
            Directory.CreateDirectory(runDir);
            string logPath = Path.Combine(runDir, "executor.log");
            Action<string> log = m =>
            {
                try { File.AppendAllText(logPath, DateTime.Now.ToString("o") + " " + m + "\n"); }
                catch { }
                Console.Error.WriteLine(m);
            };
            try
            {
                return BuildDrawing(bundleDir, saveDir, null, runDir,
                    linkedModel == null ? null : Path.GetFullPath(linkedModel), null,
                    log, null).ErrorKind == null ? 0 : 2;
            }
            catch (Exception e)
            {
                log("drawing export crashed: " + e);
                return 3;
            }
        }

        /// <summary>
        /// Reads the drawing plan, runs it through the drawing exporter and
        /// writes the report to `report.json` in the run directory.
        /// </summary>
        private static Core.DrawingReport BuildDrawing(string bundleDir, string saveDir,
            string drawingName, string runDir, string linkedModel,
            string solidworksExe, Action<string> log, Action<Core.ExportProgress> progress)
        {
            string planPath = Path.Combine(bundleDir, "drawing_plan.json");
            if (!File.Exists(planPath))
            {
                throw new CliError("no drawing_plan.json under " + bundleDir);
            }
            Core.DrawingPlan plan = Core.PlanLoader.LoadDrawingDocument(File.ReadAllText(planPath));
            SwDrawingOptions options = new SwDrawingOptions
            {
                BundleDir = bundleDir,
                SaveDir = saveDir,
                RunDir = runDir,
                LinkedModelPath = linkedModel,
                DrawingName = drawingName,
                SolidWorksExe = solidworksExe,
                Log = log,
                Progress = progress,
            };
            // The report is written to disk before the finish line is logged, and returned whether
            // or not it records an error.
            Core.DrawingReport report = new SwDrawingExporter(options).Run(plan);
            File.WriteAllText(Path.Combine(runDir, "report.json"),
                Core.Json.Write(report.ToJson()), new UTF8Encoding(false));
            log("drawing export finished: error_kind=" + (report.ErrorKind ?? "none"));
            return report;
        }

        /// <summary>
        /// Command-line form of inspect.document, using a fixed temp run directory. Log output goes
        /// to stderr and the JSON goes to outJsonPath.
        /// </summary>
        private static int RunInspectDirect(string path, string outJsonPath)
        {
            string runDir = Path.Combine(Path.GetTempPath(), "cad-executor-inspect");
            Directory.CreateDirectory(runDir);
            using (SwSession session = new SwSession(runDir,
                @"C:\Program Files\SOLIDWORKS Corp\SOLIDWORKS\SLDWORKS.exe",
                s => Console.Error.WriteLine(s)))
            {
                session.Start(300);
                Core.JsonValue.Object info;
                if (path.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase))
                {
                    info = new SwAssemblyInspector(session.Sw, s => Console.Error.WriteLine(s)).Inspect(path, null, null);
                }
                else
                {
                    info = new SwInspector(session.Sw, s => Console.Error.WriteLine(s)).Inspect(path, null);
                }
                File.WriteAllText(outJsonPath, Core.Json.Write(info), new UTF8Encoding(false));
            }
            return 0;
        }

        /// <summary>
        /// Command-line form of document.updateParameters, with the same default run directory,
        /// stderr echo and 0/2/3 exit codes as RunExportDirect.
        /// </summary>
        private static int RunUpdateDirect(string bundleDir, string targetPath, string runDir)
        {
            bundleDir = Path.GetFullPath(bundleDir);
            targetPath = Path.GetFullPath(targetPath);
            if (runDir == null)
            {
                runDir = Path.Combine(Path.GetDirectoryName(targetPath) ?? ".", "cad-executor-runs",
                    Path.GetFileNameWithoutExtension(targetPath) + "-update");
            }
            runDir = Path.GetFullPath(runDir);
            Directory.CreateDirectory(runDir);
            string logPath = Path.Combine(runDir, "executor.log");
            Action<string> log = m => { try { File.AppendAllText(logPath, DateTime.Now.ToString("o") + " " + m + "\n"); } catch { } Console.Error.WriteLine(m); };
            try
            {
                Core.BuildPlan plan = Core.PlanLoader.LoadDocument(
                    File.ReadAllText(Path.Combine(bundleDir, "plan.json")));
                Core.UpdateReport report = new SwUpdater(new SwUpdateOptions
                {
                    BundleDir = bundleDir,
                    TargetPath = targetPath,
                    RunDir = runDir,
                    Log = log
                }).Run(plan);
                File.WriteAllText(Path.Combine(runDir, "report.json"),
                    Core.Json.Write(report.ToJson()), new UTF8Encoding(false));
                log("update finished: error_kind=" + (report.ErrorKind ?? "none"));
                return report.ErrorKind == null ? 0 : 2;
            }
            catch (Exception e)
            {
                log("update crashed: " + e);
                return 3;
            }
        }

        /// <summary>
        /// Prints the selection JSON on stdout and exits 2 when it carries a string error_kind,
        /// otherwise 0.
        /// </summary>
        private static int RunSelectDirect()
        {
            Core.JsonValue.Object result = SwSelection.Read();
            Console.WriteLine(Compact(result));
            Core.JsonValue err;
            return result.TryGet("error_kind", out err) && err is Core.JsonValue.String ? 2 : 0;
        }

        /// <summary>
        /// Command-line intake. The result is printed as one JSON line on stdout, and log lines go
        /// to the run log and to stderr. SwExportFailure exits 2 and any other exception exits 3.
        /// </summary>
        private static int RunIntakeDirect(string sourcePath, string stepPath, string runDir)
        {
            sourcePath = Path.GetFullPath(sourcePath);
            stepPath = Path.GetFullPath(stepPath);
            runDir = runDir ?? Path.Combine(Path.GetTempPath(), "cad-executor-intake");
            runDir = Path.GetFullPath(runDir);
            Directory.CreateDirectory(runDir);
            string logPath = Path.Combine(runDir, "executor.log");
            try
            {
                Core.JsonValue.Object result = SwIntake.Run(new SwIntakeOptions
                {
                    SourcePath = sourcePath,
                    StepPath = stepPath,
                    RunDir = runDir,
                    Log = message =>
                    {
                        try { File.AppendAllText(logPath, DateTime.Now.ToString("o") + " " + message + "\n"); } catch { }
                        Console.Error.WriteLine(message);
                    }
                });
                Console.WriteLine(Compact(result));
                return 0;
            }
            catch (SwExportFailure f)
            {
                Console.Error.WriteLine("intake failed: " + f.ErrorKind + ": " + f.Message);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("intake crashed: " + e);
                return 3;
            }
        }

        /// <summary>
        /// Command-line native capture with the run directory fixed at outputDir/run. Log lines are
        /// echoed to stderr, and capture.progress notifications still go to stdout ahead of the
        /// final result line.
        /// </summary>
        private static int RunCaptureNativeDirect(string sourcePath, string outputDir)
        {
            try
            {
                string runDir = Path.Combine(Path.GetFullPath(outputDir), "run");
                Core.JsonValue.Object result = SwNativeCapture.Run(new SwNativeCaptureOptions
                {
                    SourcePath = sourcePath, OutputDir = outputDir, RunDir = runDir,
                    ExecutorVersion = typeof(Program).Assembly.GetName().Version.ToString(),
                    Log = CaptureNativeLog(runDir, true),
                    Progress = p =>
                    {
                        try { Console.WriteLine(CaptureProgressNotification(p)); Console.Out.Flush(); }
                        catch { }
                    }
                });
                Console.WriteLine(Compact(result));
                return 0;
            }
            catch (SwExportFailure f)
            {
                Console.Error.WriteLine("capture-native failed: " + f.ErrorKind + ": " + f.Message);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("capture-native crashed: " + e);
                return 3;
            }
        }

        /// <summary>
        /// The parallel capture entry run by the lease-holding runner. Pairs of
        /// source and output paths follow the value options.
        /// </summary>
        private static int RunCaptureParallelDirect(string[] args)
        {
            string receiptPath = null;
            string gatePath = null;
            string cohortKey = null;
            int runnerPid = 0;
            long runnerCreationFiletime = 0;
            string jobName = null;
            string launchIntentPath = null;
            // Used unless --gate-timeout-seconds supplies a positive value; a repeated timeout
            // option overwrites the earlier value.
            int gateTimeoutSeconds = 600;
            bool autoCheckpoints = false;

            // Options come first, each starting with `--`. The loop stops at the first argument
            // that does not, which begins the source/output pairs. Every option except
            // --gate-timeout-seconds is accepted once, because each branch requires its target to
            // be unset. --runner-pid, --runner-creation and --gate-timeout-seconds need a positive
            // integer. A bad or repeated option falls to the error branch and exits 2.
            int argumentIndex = 1;
            while (argumentIndex < args.Length && args[argumentIndex].StartsWith("--", StringComparison.Ordinal))
            {
                if (args[argumentIndex] == "--receipt" && receiptPath == null && argumentIndex + 1 < args.Length)
                {
                    receiptPath = args[argumentIndex + 1];
                    argumentIndex += 2;
                }
                else if (args[argumentIndex] == "--gate" && gatePath == null && argumentIndex + 1 < args.Length)
                {
                    gatePath = args[argumentIndex + 1];
                    argumentIndex += 2;
                }
                else if (args[argumentIndex] == "--cohort" && cohortKey == null && argumentIndex + 1 < args.Length)
                {
                    cohortKey = args[argumentIndex + 1];
                    argumentIndex += 2;
                }
                else if (args[argumentIndex] == "--runner-pid" && runnerPid == 0
                    && argumentIndex + 1 < args.Length
                    && int.TryParse(args[argumentIndex + 1], out int parsedPid) && parsedPid > 0)
                {
                    runnerPid = parsedPid;
                    argumentIndex += 2;
                }
                else if (args[argumentIndex] == "--runner-creation"
                    && runnerCreationFiletime == 0
                    && argumentIndex + 1 < args.Length
                    && long.TryParse(args[argumentIndex + 1], out long parsedCreation) && parsedCreation > 0)
                {
                    runnerCreationFiletime = parsedCreation;
                    argumentIndex += 2;
                }
                else if (args[argumentIndex] == "--job-name" && jobName == null
                    && argumentIndex + 1 < args.Length)
                {
                    jobName = args[argumentIndex + 1];
                    argumentIndex += 2;
                }
                else if (args[argumentIndex] == "--launch-intent" && launchIntentPath == null
                    && argumentIndex + 1 < args.Length)
                {
                    launchIntentPath = args[argumentIndex + 1];
                    argumentIndex += 2;
                }
                else if (args[argumentIndex] == "--gate-timeout-seconds"
                    && argumentIndex + 1 < args.Length
                    && int.TryParse(args[argumentIndex + 1], out int parsedTimeout)
                    && parsedTimeout > 0)
                {
                    gateTimeoutSeconds = parsedTimeout;
                    argumentIndex += 2;
                }
                else if (args[argumentIndex] == "--auto-checkpoints" && !autoCheckpoints)
                {
                    autoCheckpoints = true;
                    argumentIndex += 1;
                }
                else
                {
                    Console.Error.WriteLine(
                        "capture-parallel failed: precondition: unknown or duplicate capture-parallel option: "
                        + args[argumentIndex]);
                    return 2;
                }
            }
            if (receiptPath == null)
            {
                Console.Error.WriteLine(
                    "capture-parallel failed: precondition: capture-parallel requires --receipt <session.json>");
                return 2;
            }
            if (string.IsNullOrEmpty(cohortKey))
            {
                Console.Error.WriteLine(
                    "capture-parallel failed: precondition: capture-parallel requires --cohort <key>; "
                    + "the pilot runner generates one per cohort");
                return 2;
            }
            if (runnerPid <= 0 || runnerCreationFiletime <= 0 || string.IsNullOrEmpty(jobName)
                || string.IsNullOrEmpty(launchIntentPath))
            {
                Console.Error.WriteLine(
                    "capture-parallel failed: precondition: capture-parallel requires "
                    + "the runner's --runner-pid, --runner-creation, --job-name and --launch-intent; "
                    + "the runner holds the preferences lease and attests this worker in that "
                    + "immutable launch intent before its first resume");
                return 2;
            }
            // Carries the runner's pid and creation filetime to RunPilot as one value.
            var cohortIdentity = new Core.CohortIdentity
            {
                Pid = runnerPid,
                CreationFiletime = runnerCreationFiletime,
            };

            string[] pairArguments = new string[args.Length - argumentIndex];
            Array.Copy(args, argumentIndex, pairArguments, 0, pairArguments.Length);
            // At least one pair and an even count are required. Example: `a.sldprt outA b.sldprt
            // outB` gives sources [a.sldprt, b.sldprt] and outputs [outA, outB]; three paths are
            // refused.
            if (pairArguments.Length < 2 || pairArguments.Length % 2 != 0)
            {
                Console.Error.WriteLine(
                    "capture-parallel failed: precondition: capture-parallel takes source/output pairs after the options");
                return 2;
            }
            var sourcePaths = new List<string>();
            var outputDirs = new List<string>();
            for (int pair = 0; pair < pairArguments.Length; pair += 2)
            {
                sourcePaths.Add(pairArguments[pair]);
                outputDirs.Add(pairArguments[pair + 1]);
            }

            try
            {
                // The shared log lives in a run folder beside the receipt file and is echoed to
                // stderr, so stdout receives only the final result line and any notifications.
                string runDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(receiptPath)) ?? ".", "run");
                Core.JsonValue.Object result = SwReverseCapture.RunPilot(
                    sourcePaths, outputDirs, receiptPath, gatePath, gateTimeoutSeconds, autoCheckpoints,
                    cohortKey, cohortIdentity, jobName, launchIntentPath, CaptureNativeLog(runDir, true));
                Console.WriteLine(Compact(result));
                return 0;
            }
            catch (SwExportFailure failure)
            {
                Console.Error.WriteLine("capture-parallel failed: " + failure.ErrorKind + ": " + failure.Message);
                return 2;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("capture-parallel crashed: " + error);
                return 3;
            }
        }

        /// <summary>
        /// Parses `journal-cohort finalize` options from the third argument on. Unlike
        /// capture-parallel, every argument must be an option, and --exe may repeat with the last
        /// value winning. It passes the runner identity and launch intent to
        /// SwSession.FinalizeJournalCohort, writes the result to the receipt path after creating
        /// its directory, and prints it. The exit code is 0 only for status finalized or absent;
        /// any other status, or none, gives 2.
        /// </summary>
        private static int RunJournalCohortFinalizeDirect(string[] args)
        {
            try
            {
                string exePath = DefaultSolidWorksExe;
                string receiptPath = null;
                string cohortKey = null;
                int runnerPid = 0;
                long runnerCreationFiletime = 0;
                string jobName = null;
                string launchIntentPath = null;
                int argumentIndex = 2;
                while (argumentIndex < args.Length)
                {
                    if (args[argumentIndex] == "--exe" && argumentIndex + 1 < args.Length)
                    {
                        exePath = args[argumentIndex + 1];
                        argumentIndex += 2;
                    }
                    else if (args[argumentIndex] == "--receipt"
                        && receiptPath == null && argumentIndex + 1 < args.Length)
                    {
                        receiptPath = args[argumentIndex + 1];
                        argumentIndex += 2;
                    }
                    else if (args[argumentIndex] == "--cohort"
                        && cohortKey == null && argumentIndex + 1 < args.Length)
                    {
                        cohortKey = args[argumentIndex + 1];
                        argumentIndex += 2;
                    }
                    else if (args[argumentIndex] == "--runner-pid" && runnerPid == 0
                        && argumentIndex + 1 < args.Length
                        && int.TryParse(args[argumentIndex + 1], out int parsedPid) && parsedPid > 0)
                    {
                        runnerPid = parsedPid;
                        argumentIndex += 2;
                    }
                    else if (args[argumentIndex] == "--runner-creation"
                        && runnerCreationFiletime == 0 && argumentIndex + 1 < args.Length
                        && long.TryParse(args[argumentIndex + 1], out long parsedCreation)
                        && parsedCreation > 0)
                    {
                        runnerCreationFiletime = parsedCreation;
                        argumentIndex += 2;
                    }
                    else if (args[argumentIndex] == "--job-name"
                        && jobName == null && argumentIndex + 1 < args.Length)
                    {
                        jobName = args[argumentIndex + 1];
                        argumentIndex += 2;
                    }
                    else if (args[argumentIndex] == "--launch-intent"
                        && launchIntentPath == null && argumentIndex + 1 < args.Length)
                    {
                        launchIntentPath = args[argumentIndex + 1];
                        argumentIndex += 2;
                    }
                    else
                    {
                        throw new SwExportFailure("precondition",
                            "unknown or duplicate journal-cohort finalize option: " + args[argumentIndex]);
                    }
                }
                if (receiptPath == null)
                {
                    throw new SwExportFailure("precondition",
                        "journal-cohort finalize requires --receipt <out.json>");
                }
                if (string.IsNullOrEmpty(cohortKey) || runnerPid <= 0
                    || runnerCreationFiletime <= 0 || string.IsNullOrEmpty(jobName)
                    || string.IsNullOrEmpty(launchIntentPath))
                {
                    throw new SwExportFailure("precondition",
                        "journal-cohort finalize requires --cohort, --runner-pid, "
                        + "--runner-creation, --job-name and --launch-intent: "
                        + "finalization is authorized only by the live runner's own identity "
                        + "and the finalize-role launch intent binding this exact process "
                        + "to the completed pre-finalizer drain");
                }
                var cohortIdentity = new Core.CohortIdentity
                {
                    Pid = runnerPid, CreationFiletime = runnerCreationFiletime
                };
                var result = SwSession.FinalizeJournalCohort(exePath, cohortKey, cohortIdentity,
                    jobName, launchIntentPath, message => Console.Error.WriteLine(message));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(receiptPath)) ?? ".");
                File.WriteAllText(receiptPath, Core.Json.Write(result), new UTF8Encoding(false));
                Console.WriteLine(Compact(result));
                Core.JsonValue.String statusValue = result.Get("status") as Core.JsonValue.String;
                string status = statusValue != null ? statusValue.Value : "";
                // A missing or non-string status reads as an empty string and exits 2.
                return status == "finalized" || status == "absent" ? 0 : 2;
            }
            catch (SwExportFailure failure)
            {
                Console.Error.WriteLine("journal-cohort finalize failed: "
                    + failure.ErrorKind + ": " + failure.Message);
                return 2;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("journal-cohort finalize crashed: " + error);
                return 3;
            }
        }

        /// <summary>
        /// SolidWorks fixture probes. The `-existing` modes name an explicit,
        /// already-running SolidWorks process; the other modes take a run
        /// directory and the documents to work on.
        /// </summary>
        private static int RunFixtureDirect(string[] args)
        {
            // Every failure here is printed with its stack and exits 3, including a wrong argument
            // count, an unparsable pid or number, and an unknown fixture name. Success prints the
            // result JSON on stdout and exits 0.
            string exe = @"C:\Program Files\SOLIDWORKS Corp\SOLIDWORKS\SLDWORKS.exe";
            Core.JsonValue.Object result;
            try
            {
                // Cases that take a process id parse it from the third argument with int.Parse.
                // Cases that start their own session instead pass the local executable path along
                // with a run directory.
                switch (args[1])
                {
                    case "holes-global-chain-existing":
                        if (args.Length != 6) throw new CliError(
                            "fixture holes-global-chain-existing <pid> <generatedSource> <exactSourceInspection> <freshOutputDir>");
                        result = SwFixture.ProbeHoleGlobalChain(int.Parse(args[2]), args[3],
                            args[4], args[5]);
                        break;
                    case "holes-equation-save-matrix-existing":
                        if (args.Length != 5) throw new CliError(
                            "fixture holes-equation-save-matrix-existing <pid> <generatedSource> <freshOutputDir>");
                        result = SwFixture.ProbeEquationSaveMatrix(int.Parse(args[2]), args[3], args[4]);
                        break;
                    case "holes-equation-evaluator-existing":
                        if (args.Length != 5) throw new CliError(
                            "fixture holes-equation-evaluator-existing <pid> <generatedSource> <freshOutputDir>");
                        result = SwFixture.ProbeEquationEvaluator(int.Parse(args[2]), args[3], args[4]);
                        break;
                    case "holes-coordinate-literal-matrix-existing":
                        if (args.Length != 6 && args.Length != 7) throw new CliError(
                            "fixture holes-coordinate-literal-matrix-existing <pid> <generatedSource> <exactHelperName> <freshOutputDir> "
                            + "[baseline-inspection|transition-no-inspection]");
                        result = SwFixture.ProbeCoordinateLiteralMatrix(int.Parse(args[2]), args[3],
                            args[4], args[5], args.Length == 7 ? args[6] : null);
                        break;
                    case "holes-update-existing":
                        // The final argument is true when the optional geometry-only word is
                        // absent, and false when it is given.
                        if (args.Length != 6 && !(args.Length == 7 && args[6] == "geometry-only"))
                            throw new CliError(
                                "fixture holes-update-existing <pid> <generatedSource> <newBundle> <freshOutputDir> [geometry-only]");
                        result = SwFixture.ProbeParameterUpdate(int.Parse(args[2]), args[3],
                            args[4], args[5], args.Length == 6);
                        break;
                    case "holes-existing":
                        if (args.Length != 5 && !(args.Length == 6 && args[5] == "geometry-only"))
                            throw new CliError("fixture holes-existing <explicitPid> <bundleDir> <freshOutputDir> [geometry-only]");
                        // As in holes-update-existing, the flag is true only when geometry-only is
                        // absent.
                        result = SwFixture.ExportHolesInExistingInstance(int.Parse(args[2]),
                            args[3], args[4], args.Length == 5);
                        break;
                    case "holes-capture-existing":
                        if (args.Length != 5) throw new CliError(
                            "fixture holes-capture-existing <explicitPid> <ownedPart> <freshOutputDir>");
                        result = SwFixture.CaptureHolesInExistingInstance(int.Parse(args[2]), args[3], args[4], true);
                        break;
                    case "holes-capture-geometry-existing":
                        if (args.Length != 5) throw new CliError(
                            "fixture holes-capture-geometry-existing <explicitPid> <ownedPart> <freshOutputDir>");
                        result = SwFixture.CaptureHolesInExistingInstance(int.Parse(args[2]), args[3],
                            args[4], false);
                        break;
                    case "holes-perturb-existing":
                        if (args.Length != 7) throw new CliError(
                            "fixture holes-perturb-existing <explicitPid> <ownedPart> <variable> <value> <freshOutputDir>");
                        // Parsed with the invariant culture, so a decimal point is expected
                        // whatever the machine's locale.
                        result = SwFixture.PerturbHoleInExistingInstance(int.Parse(args[2]), args[3], args[4],
                            double.Parse(args[5], CultureInfo.InvariantCulture), args[6]);
                        break;
                    case "holes-dimension-existing":
                        if (args.Length != 7) throw new CliError(
                            "fixture holes-dimension-existing <explicitPid> <ownedPart> <exactDimensionName> <valueMm> <freshOutputDir>");
                        result = SwFixture.ProbeHoleDimensionInExistingInstance(int.Parse(args[2]), args[3],
                            args[4], double.Parse(args[5], CultureInfo.InvariantCulture), args[6]);
                        break;
                    case "holes-wizard-thread-depth-existing":
                        if (args.Length != 6) throw new CliError(
                            "fixture holes-wizard-thread-depth-existing <explicitPid> <savedNativeSource> <exactIdentityJson> <freshOutputDir>");
                        result = SwFixture.ProbeWizardThreadDepth(int.Parse(args[2]), args[3], args[4], args[5]);
                        break;
                    case "holes-wizard-multi-thread-depth-existing":
                        if (args.Length != 6) throw new CliError(
                            "fixture holes-wizard-multi-thread-depth-existing <explicitPid> <savedNativeSource> <exactIdentityJson> <freshOutputDir>");
                        result = SwFixture.ProbeWizardMultiThreadDepth(int.Parse(args[2]), args[3], args[4], args[5]);
                        break;
                    case "holes-template-proof-existing":
                        if (args.Length != 6) throw new CliError(
                            "fixture holes-template-proof-existing <explicitPid> <savedNativeSource> <controlsJson> <freshOutputDir>");
                        result = SwFixture.ProveHoleTemplate(int.Parse(args[2]), args[3], args[4], args[5]);
                        break;
                    case "holes-owned-zero-existing":
                        if (args.Length != 5) throw new CliError(
                            "fixture holes-owned-zero-existing <explicitPid> <ownedPart> <freshOutputDir>");
                        result = SwFixture.ProbeOwnedZeroCoordinate(int.Parse(args[2]), args[3], args[4]);
                        break;
                    case "holes-wizard-default-carrier-existing":
                        if (args.Length != 7) throw new CliError(
                            "fixture holes-wizard-default-carrier-existing <explicitPid> <savedSource> <exactRecipeJson> <control|same_carrier|fresh_carrier|rebuild_only|commit> <freshOutputDir>");
                        result = SwFixture.ProbeWizardDefaultCarrier(int.Parse(args[2]), args[3],
                            args[4], args[5], args[6]);
                        break;
                    case "holes-wizard-feature-editor-census-existing":
                        if (args.Length != 6) throw new CliError(
                            "fixture holes-wizard-feature-editor-census-existing <explicitPid> <savedNativeSource> <exactIdentityJson> <freshOutputDir>");
                        result = SwFixture.ProbeWizardFeaturePropertyManagerCensus(int.Parse(args[2]),
                            args[3], args[4], args[5]);
                        break;
                    case "holes-wizard-propertymanager-census-existing":
                        if (args.Length != 5) throw new CliError(
                            "fixture holes-wizard-propertymanager-census-existing <explicitPid> <stock517Part> <freshOutputDir>");
                        result = SwFixture.ProbeWizardPropertyManagerCensus(int.Parse(args[2]),
                            args[3], args[4]);
                        break;
                    case "holes-simple-propertymanager-existing":
                        if (args.Length != 5) throw new CliError(
                            "fixture holes-simple-propertymanager-existing <explicitPid> <ownedPart> <freshOutputDir>");
                        result = SwFixture.ProbeSimpleHolePropertyManager(int.Parse(args[2]), args[3], args[4]);
                        break;
                    case "holes-simple-late-dispatch-existing":
                        if (args.Length != 5) throw new CliError(
                            "fixture holes-simple-late-dispatch-existing <explicitPid> <ownedPart> <freshOutputDir>");
                        result = SwFixture.ProbeSimpleHoleLateDispatch(int.Parse(args[2]), args[3], args[4]);
                        break;
                    case "holes-simple-known-parameter-existing":
                        if (args.Length != 6) throw new CliError(
                            "fixture holes-simple-known-parameter-existing <explicitPid> <ownedPart> <observedLocalIdentifier> <freshOutputDir>");
                        result = SwFixture.ProbeSimpleHoleKnownParameter(int.Parse(args[2]), args[3],
                            args[4], args[5]);
                        break;
                    case "holes-simple-interface-existing":
                        if (args.Length != 5) throw new CliError(
                            "fixture holes-simple-interface-existing <explicitPid> <ownedPart> <freshOutputDir>");
                        result = SwFixture.ProbeSimpleHoleInterfaces(int.Parse(args[2]), args[3], args[4]);
                        break;
                    case "holes-simple-reverse-existing":
                        if (args.Length != 5) throw new CliError(
                            "fixture holes-simple-reverse-existing <explicitPid> <ownedPart> <freshOutputDir>");
                        result = SwFixture.ProbeSimpleHoleReverse(int.Parse(args[2]), args[3], args[4]);
                        break;
                    case "holes-simple-gap-face-existing":
                        if (args.Length != 6) throw new CliError(
                            "fixture holes-simple-gap-face-existing <explicitPid> <ownedPart> <controlsJson> <freshOutputDir>");
                        result = SwFixture.ProbeSimpleHoleGapFace(int.Parse(args[2]), args[3],
                            args[4], args[5]);
                        break;
                    case "holes-simple-interior-circle-existing":
                        if (args.Length != 7) throw new CliError(
                            "fixture holes-simple-interior-circle-existing <explicitPid> <ownedPart> <datumBase64PRef> <controlsJson> <freshOutputDir>");
                        result = SwFixture.ProbeSimpleHoleInteriorCircle(int.Parse(args[2]), args[3],
                            args[4], args[5], args[6]);
                        break;
                    case "holes-simple-interior-existing":
                        if (args.Length != 7) throw new CliError(
                            "fixture holes-simple-interior-existing <explicitPid> <ownedPart> <datumBase64PRef> <controlsJson> <freshOutputDir>");
                        result = SwFixture.ProbeSimpleHoleInterior(int.Parse(args[2]), args[3],
                            args[4], args[5], args[6]);
                        break;
                    case "holes-simple-existing":
                        if (args.Length != 6) throw new CliError(
                            "fixture holes-simple-existing <explicitPid> <ownedPart> <controlsJson> <freshOutputDir>");
                        result = SwFixture.ProbeNativeSimpleHole(int.Parse(args[2]), args[3],
                            args[4], args[5]);
                        break;
                    case "holes-3d-wizard-existing":
                        if (args.Length != 5) throw new CliError(
                            "fixture holes-3d-wizard-existing <explicitPid> <ownedCylinderPart> <freshOutputDir>");
                        result = SwFixture.ProbeNative3DWizard(int.Parse(args[2]), args[3], args[4]);
                        break;
                    case "holes-advanced-existing":
                        if (args.Length != 6) throw new CliError(
                            "fixture holes-advanced-existing <explicitPid> <ownedPart> <controlsJson> <freshOutputDir>");
                        result = SwFixture.ProbeNativeAdvancedHole(int.Parse(args[2]), args[3],
                            args[4], args[5]);
                        break;
                    case "holes-catalog-existing":
                        if (args.Length < 10 || args.Length > 12) throw new CliError(
                            "fixture holes-catalog-existing <pid> <ownedPart> <generalType> <standard> <fastenerType> "
                            + "<size> <end> <freshOutputDir> [creatorRoute] [threadOption]");
                        // The standard and fastener type are parsed as integers. The optional
                        // creator route and thread option default to definition and default.
                        result = SwFixture.ProbeNativeWizardCatalog(int.Parse(args[2]), args[3],
                            args[4], int.Parse(args[5]), int.Parse(args[6]), args[7], args[8],
                            args[9], args.Length >= 11 ? args[10] : "definition",
                            args.Length == 12 ? args[11] : "default");
                        break;
                    case "holes-catalog-data-existing":
                        if (args.Length < 5 || args.Length > 8) throw new CliError(
                            "fixture holes-catalog-data-existing <pid> <generalHoleTypeID> <freshOutputDir> "
                            + "[standardIndex|-] [fastenerID|-] [maxRows0..1000]");
                        // A dash or a missing value leaves the standard index or fastener id null,
                        // and maxRows defaults to 0 when not given.
                        result = SwFixture.CaptureHoleCatalogDataInExistingInstance(
                            int.Parse(args[2]), int.Parse(args[3]), args[4],
                            args.Length > 5 && args[5] != "-" ? (int?)int.Parse(args[5]) : (int?)null,
                            args.Length > 6 && args[6] != "-" ? (int?)int.Parse(args[6]) : (int?)null,
                            args.Length > 7 ? int.Parse(args[7]) : 0);
                        break;
                    case "thread-profile-existing":
                        if (args.Length != 5 && args.Length != 6) throw new CliError(
                            "fixture thread-profile-existing <pid> <profile> <freshOutputDir> [configuration]");
                        result = SwFixture.CaptureThreadProfileInExistingInstance(int.Parse(args[2]),
                            args[3], args[4], args.Length == 6 ? args[5] : null);
                        break;
                    case "holes-close-copies":
                        if (args.Length < 4) throw new CliError(
                            "fixture holes-close-copies <explicitPid> <ownedProbePaths...>");
                        // Every argument after the pid is a path to close.
                        string[] paths = new string[args.Length - 3];
                        System.Array.Copy(args, 3, paths, 0, paths.Length);
                        result = SwFixture.CloseHoleFixtureCopies(int.Parse(args[2]), paths);
                        break;
                    case "holes-wizard-positions":
                        if (args.Length != 5) throw new CliError(
                            "fixture holes-wizard-positions <explicitPid> <ownedPart> <freshOutputDir>");
                        result = SwFixture.ProbeWizardPositions(int.Parse(args[2]), args[3], args[4]);
                        break;
                    case "refs":
                        if (args.Length < 6) throw new CliError("fixture refs <exeRunDir> <part> <drawing> <assembly>");
                        result = SwFixture.CreateReferenceFixtures(exe, args[2], args[3], args[4], args[5]);
                        break;
                    case "refs-check":
                        if (args.Length < 6) throw new CliError("fixture refs-check <exeRunDir> <part> <drawing> <assembly>");
                        result = SwFixture.CheckReferenceFixtures(exe, args[2], args[3], args[4], args[5]);
                        break;
                    case "reverse-plane-mate":
                        if (args.Length < 6) throw new CliError("fixture reverse-plane-mate <runDir> <part> <newAssembly> <heightMm>");
                        result = SwReverseFixture.CreatePlaneMateAssembly(exe, args[2], args[3], args[4],
                            double.Parse(args[5], CultureInfo.InvariantCulture));
                        break;
                    case "edit":
                        if (args.Length < 4) throw new CliError("fixture edit <exeRunDir> <part>");
                        result = SwFixture.EditPart(exe, args[2], args[3]);
                        break;
                    case "set-global":
                        if (args.Length < 6) throw new CliError("fixture set-global <exeRunDir> <part> <docName> <value>");
                        result = SwFixture.SetGlobal(exe, args[2], args[3], args[4],
                            double.Parse(args[5], CultureInfo.InvariantCulture));
                        break;
                    case "equations":
                        // Each `add:<row>` / `delete:<name>` applies one edit.
                        if (args.Length < 5) throw new CliError("fixture equations <exeRunDir> <part> <add:row|delete:name>...");
                        // The arguments from the fifth on, each one edit, are passed in order.
                        result = SwFixture.EditEquations(exe, args[2], args[3],
                            new List<string>(args).GetRange(4, args.Length - 4));
                        break;
                    case "drawing-follow":
                        if (args.Length < 7) throw new CliError(
                            "fixture drawing-follow <exeRunDir> <part> <drawing> <assignments.json> <out.json>");
                        result = SwDrawingFollowFixture.Run(exe, args[2], args[3], args[4],
                            SwDrawingFollowFixture.ParseAssignments(File.ReadAllText(args[5])));
                        // This case also writes the result to out.json, before the shared stdout
                        // print.
                        File.WriteAllText(args[6], Core.Json.Write(result), new UTF8Encoding(false));
                        break;
                    case "butt-check":
                    case "butt-edit-radius":
                        if (args.Length < 6) throw new CliError("fixture butt-check|butt-edit-radius <runDir> <part> <plan> <outputDir>");
                        // butt-check and butt-edit-radius share one probe; the last flag is true
                        // only for butt-edit-radius.
                        result = SwFixture.CheckPlanarButt(exe, args[2], args[3], args[4], args[5],
                            args[1] == "butt-edit-radius");
                        break;
                    case "flat-pattern-check":
                        if (args.Length != 5) throw new CliError(
                            "fixture flat-pattern-check <runDir> <ownedPartCopy> <freshOutputDir>");
                        result = SwFixture.CheckFlatPattern(exe, args[2], args[3], args[4]);
                        break;
                    case "sheet-fold-replay":
                        if (args.Length != 6) throw new CliError(
                            "fixture sheet-fold-replay <runDir> <ownedPrefixCopy> <fullPlan> <freshOutputDir>");
                        result = SwFixture.ReplayFinalSheetFold(exe, args[2], args[3], args[4], args[5]);
                        break;
                    case "select-prepared":
                        if (args.Length < 5) throw new CliError("fixture select-prepared <exeRunDir> <part> <topZMm>");
                        result = SwFixture.ReadSelectionOfPreparedInstance(exe, args[2], args[3],
                            double.Parse(args[4], CultureInfo.InvariantCulture));
                        break;
                    default:
                        throw new CliError("unknown fixture '" + args[1] + "'");
                }
                Console.WriteLine(Compact(result));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("fixture failed: " + e);
                return 3;
            }
        }

        /// <summary>
        /// Writes NxStatus to outJsonPath and exits 0 when its available member is true. Otherwise
        /// it prints error_kind and error_detail from the status and exits 2. The cast and lookups
        /// require StatusJson to supply these members.
        /// </summary>
        private static int RunNxStatusDirect(string outJsonPath)
        {
            Core.JsonValue.Object status = NxStatus();
            File.WriteAllText(outJsonPath, Core.Json.Write(status), new UTF8Encoding(false));
            if (((Core.JsonValue.Bool)status.Get("available")).Value)
            {
                return 0;
            }
            Console.Error.WriteLine("nx-status: " + status.Get("error_kind").AsString()
                + ": " + status.Get("error_detail").AsString());
            return 2;
        }

        /// <summary>
        /// Runs nx.session.check with the given run directory and stderr as the echo, so engine log
        /// and progress lines appear on stderr while the result goes to stdout.
        /// </summary>
        private static int RunNxCheckDirect(string runDir)
        {
            try
            {
                Core.JsonValue.Object request = new Core.JsonValue.Object();
                request.Add("runDir", new Core.JsonValue.String(runDir));
                Console.WriteLine(Compact(NxSessionCheck(request, s => Console.Error.WriteLine(s)),
                    preserveEvidence: true));
                return 0;
            }
            catch (Core.NxFailure f)
            {
                Console.Error.WriteLine("nx-check failed: " + f.ErrorKind + ": " + f.Message);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("nx-check crashed: " + e);
                return 3;
            }
        }

        /// <summary>
        /// Verifies the bundle here to decide between saveDir and savePath. An assembly gets outDir
        /// as saveDir. A part uses outDir as savePath when it ends in .prt; otherwise it gets
        /// outDir/&lt;DocumentName&gt;.prt plus a fresh run directory under outDir. Example: outDir
        /// C:\o and document bracket give savePath C:\o\bracket.prt and runDir C:\o\run, or
        /// C:\o\run-2 if that exists. Because a bundle failure comes back as a report, the exit
        /// code is 2 whenever the printed result has a string error_kind.
        /// </summary>
        private static int RunNxExportDirect(string bundleDir, string outDir, string sourcePath = null)
        {
            try
            {
                outDir = Path.GetFullPath(outDir);
                Core.NxBundle bundle = Core.NxExport.VerifyBundle(Path.GetFullPath(bundleDir));
                Core.JsonValue.Object request = new Core.JsonValue.Object();
                request.Add("bundleDir", new Core.JsonValue.String(bundle.BundleDir));
                if (sourcePath != null)
                {
                    request.Add("sourcePath", new Core.JsonValue.String(Path.GetFullPath(sourcePath)));
                }
                if (bundle.IsAssembly)
                {
                    request.Add("saveDir", new Core.JsonValue.String(outDir));
                }
                else
                {
                    string savePath = outDir.EndsWith(".prt", StringComparison.OrdinalIgnoreCase)
                        ? outDir : Path.Combine(outDir, bundle.DocumentName + ".prt");
                    request.Add("savePath", new Core.JsonValue.String(savePath));
                    if (!outDir.EndsWith(".prt", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Add("runDir", new Core.JsonValue.String(FreshDir(
                            Path.Combine(outDir, "run"))));
                    }
                }
                Core.JsonValue.Object result = NxExportStart(request, s => Console.Error.WriteLine(s));
                Console.WriteLine(Compact(result, preserveEvidence: true));
                Core.JsonValue failure;
                return result.TryGet("error_kind", out failure) && failure is Core.JsonValue.String ? 2 : 0;
            }
            catch (Core.NxFailure f)
            {
                Console.Error.WriteLine("nx-export failed: " + f.ErrorKind + ": " + f.Message);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("nx-export crashed: " + e);
                return 3;
            }
        }

        private static int RunNxInspectStepDirect(string stepPath, string outputPath)
        {
            try
            {
                Core.JsonValue.Object request = new Core.JsonValue.Object();
                request.Add("stepPath", new Core.JsonValue.String(stepPath));
                request.Add("outputPath", new Core.JsonValue.String(outputPath));
                Core.JsonValue.Object result = NxInspectStep(request, s => Console.Error.WriteLine(s));
                Console.WriteLine(Compact(result, true));
                Core.JsonValue failure;
                // A thrown NxFailure and a returned result carrying a string error_kind both exit
                // 2.
                return result.TryGet("error_kind", out failure) && failure is Core.JsonValue.String ? 2 : 0;
            }
            catch (Core.NxFailure f)
            {
                Console.Error.WriteLine("nx-inspect-step failed: " + f.ErrorKind + ": " + f.Message);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("nx-inspect-step crashed: " + e);
                return 3;
            }
        }

        private static int RunNxUpdateDirect(string bundleDir, string targetPath)
        {
            try
            {
                targetPath = Path.GetFullPath(targetPath);
                Core.JsonValue.Object request = new Core.JsonValue.Object();
                request.Add("bundleDir", new Core.JsonValue.String(Path.GetFullPath(bundleDir)));
                request.Add("targetPath", new Core.JsonValue.String(targetPath));
                // Example: target C:\p\a.prt gives the run directory C:\p\a.update-run, or
                // a.update-run-2 when that name is taken.
                request.Add("runDir", new Core.JsonValue.String(FreshDir(
                    Path.ChangeExtension(targetPath, null) + ".update-run")));
                Core.JsonValue.Object result = NxUpdateParameters(request, s => Console.Error.WriteLine(s));
                Console.WriteLine(Compact(result, true));
                Core.JsonValue failure;
                return result.TryGet("error_kind", out failure) && failure is Core.JsonValue.String ? 2 : 0;
            }
            catch (Core.NxFailure f)
            {
                Console.Error.WriteLine("nx-update failed: " + f.ErrorKind + ": " + f.Message);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("nx-update crashed: " + e);
                return 3;
            }
        }

        private static int RunNxPerturbDirect(string path, string expression, string value, string runDir)
        {
            try
            {
                double number;
                // NumberStyles.Float with the invariant culture accepts forms such as 12.5, -3 and
                // 1e-3, but no thousands separator, so 1,5 is refused as precondition.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    throw new Core.NxFailure("precondition", "The value must be a number: " + value);
                }
                Core.JsonValue.Object request = new Core.JsonValue.Object();
                request.Add("path", new Core.JsonValue.String(Path.GetFullPath(path)));
                request.Add("expression", new Core.JsonValue.String(expression));
                request.Add("value", new Core.JsonValue.Number(number, false, false));
                // A supplied run directory gets a FreshDir name; without one, NxPerturb takes a
                // new directory tagged perturb.
                if (runDir != null)
                {
                    request.Add("runDir", new Core.JsonValue.String(
                        FreshDir(Path.GetFullPath(runDir))));
                }
                Core.JsonValue.Object result = NxPerturb(request, s => Console.Error.WriteLine(s));
                Console.WriteLine(Compact(result, true));
                return 0;
            }
            catch (Core.NxFailure f)
            {
                Console.Error.WriteLine("nx-perturb failed: " + f.ErrorKind + ": " + f.Message);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("nx-perturb crashed: " + e);
                return 3;
            }
        }

        private static int RunNxBatchDirect(string batchPath)
        {
            try
            {
                batchPath = Path.GetFullPath(batchPath);
                // The decoder is built to throw on invalid bytes, so a batch file that is not
                // valid UTF-8 raises an exception and exits 3 instead of being read with
                // replacement characters.
                IList<Core.NxBatchItem> items = Core.NxBatch.ParseRequest(File.ReadAllText(
                    batchPath, new UTF8Encoding(false, true)));
                // A fresh `<request>.sessions` directory: an existing tree's
                // stale result.json would let a failed session pass as success.
                string sessionsDir = FreshDir(Path.ChangeExtension(batchPath, null) + ".sessions");
                Core.JsonValue.Object report = RunNxBatch(items, sessionsDir, s => Console.Error.WriteLine(s));
                Console.WriteLine(Compact(report, preserveEvidence: true));
                // The exit code comes from NxBatch.ExitCode, which looks at the items and the
                // report.
                return Core.NxBatch.ExitCode(items, report);
            }
            catch (Core.NxFailure f)
            {
                Console.Error.WriteLine("nx-batch failed: " + f.ErrorKind + ": " + f.Message);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("nx-batch crashed: " + e);
                return 3;
            }
        }

        private static int RunNxCaptureDirect(string sourcePath, string outputDir)
        {
            try
            {
                Core.JsonValue.Object request = new Core.JsonValue.Object();
                request.Add("path", new Core.JsonValue.String(Path.GetFullPath(sourcePath)));
                request.Add("outputDir", new Core.JsonValue.String(Path.GetFullPath(outputDir)));
                // Paths are made absolute here. With no runDir given, NxCapture.Check chooses the
                // run directory.
                Core.JsonValue.Object result = NxCaptureNative(request, s => Console.Error.WriteLine(s));
                Console.WriteLine(Compact(result, true));
                return 0;
            }
            catch (Core.NxFailure f)
            {
                Console.Error.WriteLine("nx-capture failed: " + f.ErrorKind + ": " + f.Message);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("nx-capture crashed: " + e);
                return 3;
            }
        }

        private static int RunNxIntakeDirect(string sourcePath, string stepPath, string runDir)
        {
            try
            {
                Core.JsonValue.Object request = new Core.JsonValue.Object();
                request.Add("sourcePath", new Core.JsonValue.String(Path.GetFullPath(sourcePath)));
                request.Add("stepPath", new Core.JsonValue.String(Path.GetFullPath(stepPath)));
                if (runDir != null)
                {
                    // As with nx-perturb, a supplied run directory gets a fresh name when its path
                    // is taken.
                    request.Add("runDir", new Core.JsonValue.String(FreshDir(Path.GetFullPath(runDir))));
                }
                Core.JsonValue.Object result = NxIntakeRead(request, s => Console.Error.WriteLine(s));
                Console.WriteLine(Compact(result, true));
                return 0;
            }
            catch (Core.NxFailure f)
            {
                Console.Error.WriteLine("nx-intake failed: " + f.ErrorKind + ": " + f.Message);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("nx-intake crashed: " + e);
                return 3;
            }
        }

        /// <summary>
        /// Returns path itself when nothing exists there; otherwise it returns the first of path-2,
        /// path-3, … that is neither a file nor a directory. It only chooses a name and creates
        /// nothing.
        /// </summary>
        private static string FreshDir(string path)
        {
            string candidate = path;
            int counter = 2;
            // A file counts as taken too, not only a directory.
            while (Directory.Exists(candidate) || File.Exists(candidate))
            {
                candidate = path + "-" + counter;
                counter++;
            }
            return candidate;
        }

        // ------------------------------------------------------------------ Json helpers

        private static string Str(Core.JsonValue.Object o, string key, string fallback)
        {
            // Returns the member's string value, or fallback when the key is absent or holds any
            // other JSON type, so a number or null where a string is expected reads as missing.
            Core.JsonValue v;
            if (o.TryGet(key, out v) && v is Core.JsonValue.String s)
            {
                return s.Value;
            }
            return fallback;
        }

        /// <summary>
        /// Only a JSON true gives true; an absent key, false, a string such as "true" and a number
        /// all give false.
        /// </summary>
        private static bool Bool(Core.JsonValue.Object o, string key)
        {
            Core.JsonValue v;
            if (o.TryGet(key, out v) && v is Core.JsonValue.Bool b)
            {
                return b.Value;
            }
            return false;
        }

        /// <summary>
        /// Builds a JSON-RPC 2.0 error line. id is left out when null, and error.data.error_kind is
        /// added only when a kind is given. Errors are always formatted by CompactTo.
        /// </summary>
        private static string Error(Core.JsonValue id, int code, string message, string errorKind = null)
        {
            Core.JsonValue.Object o = new Core.JsonValue.Object();
            o.Add("jsonrpc", new Core.JsonValue.String("2.0"));
            if (id != null) o.Add("id", id);
            Core.JsonValue.Object err = new Core.JsonValue.Object();
            err.Add("code", new Core.JsonValue.Number(code, true, false));
            err.Add("message", new Core.JsonValue.String(message));
            if (errorKind != null)
            {
                Core.JsonValue.Object data = new Core.JsonValue.Object();
                data.Add("error_kind", new Core.JsonValue.String(errorKind));
                err.Add("data", data);
            }
            o.Add("error", err);
            return Compact(o);
        }

        /// <summary>
        /// Wraps a result object in a JSON-RPC 2.0 response line, leaving out id when null;
        /// preserveEvidence chooses the serializer.
        /// </summary>
        internal static string Result(Core.JsonValue id, Core.JsonValue.Object result, bool preserveEvidence = false)
        {
            Core.JsonValue.Object o = new Core.JsonValue.Object();
            o.Add("jsonrpc", new Core.JsonValue.String("2.0"));
            if (id != null) o.Add("id", id);
            o.Add("result", result);
            return Compact(o, preserveEvidence);
        }

        /// <summary>
        /// Holds two serializers. With preserveEvidence it uses JsonCompactExtensions.WriteCompact;
        /// otherwise CompactTo writes the tree with no whitespace.
        /// </summary>
        internal static string Compact(Core.JsonValue.Object value, bool preserveEvidence = false)
        {
            if (preserveEvidence)
            {
                return Core.JsonCompactExtensions.WriteCompact(value);
            }
            StringBuilder sb = new StringBuilder();
            CompactTo(value, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Recursive writer with no whitespace. Objects keep Items order, and strings and keys go
        /// through Json.WriteString. Numbers go through Json.WriteNumber with false, reading only
        /// Number.Value. Any other value, including JsonValue.Null and a null reference, is written
        /// as null.
        /// </summary>
        private static void CompactTo(Core.JsonValue value, StringBuilder sb)
        {
            Core.JsonValue.Object obj = value as Core.JsonValue.Object;
            if (obj != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, Core.JsonValue> kv in obj.Items)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(Core.Json.WriteString(kv.Key)).Append(':');
                    CompactTo(kv.Value, sb);
                }
                sb.Append('}');
                return;
            }
            Core.JsonValue.Array arr = value as Core.JsonValue.Array;
            if (arr != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (Core.JsonValue item in arr.Items)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    CompactTo(item, sb);
                }
                sb.Append(']');
                return;
            }
            Core.JsonValue.String s = value as Core.JsonValue.String;
            if (s != null)
            {
                sb.Append(Core.Json.WriteString(s.Value));
                return;
            }
            Core.JsonValue.Number n = value as Core.JsonValue.Number;
            if (n != null)
            {
                sb.Append(Core.Json.WriteNumber(n.Value, false));
                return;
            }
            Core.JsonValue.Bool b = value as Core.JsonValue.Bool;
            if (b != null)
            {
                sb.Append(b.Value ? "true" : "false");
                return;
            }
            sb.Append("null");
        }

        /// <summary>
        /// Raised for missing or malformed request parameters and usage mistakes. It is neither
        /// SwExportFailure nor NxFailure, so Dispatch answers it with -32603 and no error_kind, and
        /// RunFixtureDirect exits 3 for it.
        /// </summary>
        private sealed class CliError : Exception
        {
            public CliError(string message) : base(message) { }
        }
    }
}
