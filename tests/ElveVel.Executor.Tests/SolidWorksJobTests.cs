/*
 * Tests the SolidWorks jobs end to end through the executor program, both as one-shot command
 * lines and as JSON-RPC requests. Fixture builds one temp directory of plan bundles, drawing
 * bundles, source files and request files, and Json fills the rows' path templates with it.
 * Outcome runs a single job on that directory and turns the reply into one text of the form
 * "status|message". AssertOutcome then checks the status prefix and a message fragment. Good input
 * must get as far as the solidworks_launch refusal, because no SolidWorks is installed. Bad input
 * must be refused earlier, with its own code and kind.
 */
using System.IO;
using System.Linq;
using Xunit;
using JsonObject = ElveVel.Executor.Core.JsonValue.Object;

namespace ElveVel.Executor.Tests
{
    /// <summary>
    /// The SolidWorks jobs through the program: good input reaches the typed solidworks_launch
    /// refusal (SLDWORKS.exe cannot run here), bad input is refused before SolidWorks is needed.
    /// Paths in the rows name files of <see cref="Fixture"/> through {d}; ' stands for ".
    /// </summary>
    public class SolidWorksJobTests
    {
        /// <summary>
        /// Digest is spliced into the JSON below with no quotes of its own, so its value must
        /// already be a quoted JSON string.
        /// </summary>
        private const string Digest = PlanLoaderTests.Digest;

        /// <summary>
        /// Every bundle variant is derived from MinimalPart by text replacement, so each Replace
        /// below depends on the exact substring it looks for, such as "lowering_version":13 or
        /// "assets":[].
        /// </summary>
        private const string MinimalPart = PlanLoaderTests.MinimalPart;

        /// <summary>
        /// b: part plan bundle; ev: evaluated plan; as: plan whose asset is missing; bad: wrong schema;
        /// dw: drawing bundle linked to a part; dn: the same without link.json; dm: model_plan_id
        /// mismatch; p.sldprt, a.sldasm, a.step, p.txt: source files; full: a non-empty directory.
        /// </summary>
        internal static string Fixture()
        {
            // Each call gets a new temp directory, so outputs written by one job never show up in
            // another test's fixture.
            string d = Cli.TempDir();
            Write(d, "b/plan.json", MinimalPart);
            // This turns the plan into a version 22, evaluated-mode plan, which
            // document.updateParameters refuses with evaluated_parameter_mode.
            Write(d, "ev/plan.json", MinimalPart.Replace("\"lowering_version\":13", "\"lowering_version\":22,\"parameter_mode\":\"evaluated\""));
            // The asset is listed with a digest and a size of 3 bytes, but no as/assets/a.step is
            // ever written, so export.start answers bundle_invalid for a missing asset.
            Write(d, "as/plan.json", MinimalPart.Replace("\"assets\":[]", "\"assets\":[{\"path\":\"assets/a.step\",\"sha256\":" + Digest + ",\"bytes\":3}]"));
            Write(d, "bad/plan.json", MinimalPart.Replace("solidworks_build_plan.v0", "other.v0"));
            // dw and dn carry the same model_plan_id and differ only in link.json; dm carries
            // another id, which the drawing rows expect to be refused as not matching.
            DrawingBundle(d, "dw", "swp-0123456789abcdef", true);
            DrawingBundle(d, "dn", "swp-0123456789abcdef", false);
            DrawingBundle(d, "dm", "swp-ffffffffffffffff", true);
            // All of these get the same placeholder text: the jobs check only existence, extension
            // or directory emptiness before launching. full/x.txt makes full non-empty, and this
            // SLDWORKS.exe is the file that journal-cohort finalize is pointed at with --exe.
            foreach (string file in new[] { "p.sldprt", "a.sldasm", "a.step", "p.txt", "full/x.txt", "intent.json", "SLDWORKS.exe" })
                Write(d, file, "stand-in bytes");
            // A perturb request with a single mate_dimension edit, read as JSON by
            // perturb-assembly.
            Write(d, "req.json", "{\"edits\":[{\"id\":\"e1\",\"kind\":\"mate_dimension\",\"mate\":\"D1@Distance1\",\"value_si\":0.01}]}");
            // One capture-batch line: the source, a tab, then an output directory cb that does not
            // exist yet.
            Write(d, "list.tsv", d + "/p.sldprt\t" + d + "/cb\n");
            // There is no tab here, so capture-batch refuses the line as not being
            // source<TAB>outputDir.
            Write(d, "badlist.tsv", d + "/p.sldprt\n");
            return d;
        }

        /// <summary>
        /// Writes a drawing bundle: a copy of the part plan under model/, plus a one-sheet
        /// drawing_plan.json whose model_path points at that folder.
        /// </summary>
        private static void DrawingBundle(string d, string name, string modelPlanId, bool link)
        {
            Write(d, name + "/model/plan.json", MinimalPart);
            Write(d, name + "/drawing_plan.json", "{\"schema\":\"solidworks_drawing_plan.v0\",\"plan_id\":\"swd-0123456789abcdef\",\"lowering_version\":7," +
                "\"source\":{\"graph_digest\":" + Digest + ",\"pmi_digest\":" + Digest + ",\"document_sha256\":" + Digest + ",\"model_plan_id\":\"" + modelPlanId + "\"}," +
                "\"name\":\"Block\",\"standard\":\"ISO\",\"model_path\":\"model\",\"sheets\":[{\"id\":\"S1\",\"width_mm\":297,\"height_mm\":210," +
                "\"projection\":\"first_angle\",\"furniture\":{\"strokes\":[],\"texts\":[],\"fills\":[]},\"views\":[],\"annotations\":[]}]}");
            // Leaving link.json out produces the dn case, which drawing.start refuses and the
            // one-shot drawing command still takes to the launch.
            if (link)
                Write(d, name + "/link.json", "{\"schema\":\"solidworks_drawing_link.v1\",\"plan_id\":\"swd-0123456789abcdef\",\"kind\":\"part\",\"source_filename\":\"p.sldprt\",\"components\":{}}");
        }

        private static void Write(string d, string relative, string text)
        {
            string path = Path.Combine(d, relative);
            // Creating the parent directories first lets the rows name nested paths such as
            // dw/model/plan.json or full/x.txt.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Rows write ' in place of " so that JSON fits inside C# string literals. For example,
        /// {'path':'{d}/p.sldprt'} becomes {"path":"&lt;temp&gt;/p.sldprt"}.
        /// </summary>
        internal static string Json(string template, string d) => template.Replace('\'', '"').Replace("{d}", d);

        /// <summary>
        /// Runs one job on a fresh fixture: a one-shot mode when parameters is null (then job is
        /// the argument line), else one JSON-RPC request. Gives "exit|stderr" for a one-shot run,
        /// "code [kind]|message" for an error reply and "result kind|detail" for a result.
        /// </summary>
        private static string Outcome(string job, string parameters, string d = null)
        {
            // Callers pass their own d only when they need to read files back after the run;
            // otherwise each call builds a new fixture.
            d = d ?? Fixture();
            if (parameters == null)
            {
                // The argument line is split on single spaces, so every row writes one argument
                // per word and uses paths without spaces. Standard input is empty.
                var run = Cli.Run("", null, Json(job, d).Split(' '));
                return run.ExitCode + "|" + run.Err;
            }
            // Exactly one reply must carry an id; Single ignores messages without one and throws
            // if there are none or several.
            var reply = Cli.Run("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"" + job + "\",\"params\":" + Json(parameters, d) + "}\n", null)
                .Replies.Single(r => r.ContainsKey("id"));
            if (reply.TryGet("error", out var error))
            {
                var e = (JsonObject)error;
                // data is optional. A plain internal error gives "-32603|…", while a typed refusal
                // gives, for example, "-32000 precondition|…".
                string kind = e.TryGet("data", out var data) ? " " + ((JsonObject)data)["error_kind"].AsString() : "";
                return e["code"].AsNumber() + kind + "|" + e["message"].AsString();
            }
            var result = (JsonObject)reply["result"];
            // A reply that succeeds can still report a failure in its result, as "result
            // solidworks_launch|…" or "result bundle_invalid|…".
            return "result " + result["error_kind"].AsString() + "|" + result["error_detail"].AsString();
        }

        private static void AssertOutcome(string job, string parameters, string expected, string fragment, string d = null)
        {
            string outcome = Outcome(job, parameters, d);
            // Adding "|" keeps a short expected value such as "2" from also matching an exit code
            // like 23.
            Assert.StartsWith(expected + "|", outcome);
            Assert.Contains(fragment, outcome);
        }

        // ------------------------------------------------------------ good input: the launch refusal

        [Theory]
        [InlineData("solidworks.status", "{'runDir':'{d}/run'}", "result solidworks_launch")]
        [InlineData("export.start", "{'bundleDir':'{d}/b','savePath':'{d}/out/Block.sldprt'}", "result solidworks_launch")]
        [InlineData("document.updateParameters", "{'bundleDir':'{d}/b','targetPath':'{d}/p.sldprt'}", "result solidworks_launch")]
        [InlineData("drawing.start", "{'bundleDir':'{d}/dw','savePath':'{d}/out/Block.slddrw','modelPath':'{d}/p.sldprt'}", "result solidworks_launch")]
        [InlineData("inspect.document", "{'path':'{d}/p.sldprt','runDir':'{d}/run'}", "-32000 solidworks_launch")]
        [InlineData("capture.native", "{'path':'{d}/a.sldasm','outputDir':'{d}/cap'}", "-32000 solidworks_launch")]
        [InlineData("document.perturb", "{'path':'{d}/p.sldprt','variable':'D1@Sketch1','value':2,'runDir':'{d}/run'}", "-32000 solidworks_launch")]
        [InlineData("assembly.perturbPattern", "{'path':'{d}/a.sldasm','savePath':'{d}/a2.sldasm','edits':[{'pattern':'LPattern1','spacingMm':5}],'runDir':'{d}/run'}", "-32000 solidworks_launch")]
        [InlineData("document.render", "{'path':'{d}/p.sldprt','savePath':'{d}/p.bmp','runDir':'{d}/run'}", "-32000 solidworks_launch")]
        [InlineData("intake.read", "{'sourcePath':'{d}/p.sldprt','runDir':'{d}/run'}", "-32000 solidworks_launch")]
        public void RpcJobsReachTheLaunchRefusal(string method, string parameters, string expected)
        {
            // Every row has to get past validation and fail only where SLDWORKS.exe is looked up
            // at its default install path.
            AssertOutcome(method, parameters, expected, "SLDWORKS.exe not found at C:\\Program Files\\SOLIDWORKS Corp\\SOLIDWORKS\\SLDWORKS.exe");
        }

        /// <summary>
        /// Every one-shot refusal at the launch must exit with 2. failedReceipt names a receipt,
        /// relative to the fixture, that the job writes before failing.
        /// </summary>
        [Theory]
        [InlineData("export {d}/b {d}/out/Block.sldprt", "export finished: error_kind=solidworks_launch")]
        [InlineData("drawing {d}/dw {d}/out --model {d}/p.sldprt", "drawing export finished: error_kind=solidworks_launch")]
        [InlineData("drawing {d}/dn {d}/out {d}/run", "drawing export finished: error_kind=solidworks_launch")]
        [InlineData("update {d}/b {d}/p.sldprt", "update finished: error_kind=solidworks_launch")]
        [InlineData("intake {d}/p.sldprt {d}/out/p.step", "intake failed: solidworks_launch")]
        [InlineData("capture {d}/p.sldprt {d}/cap --configuration Default F1", "solidworks_launch: SLDWORKS.exe not found")]
        [InlineData("capture-batch {d}/list.tsv --auto-checkpoints", "solidworks_launch: SLDWORKS.exe not found")]
        [InlineData("capture-native {d}/p.sldprt {d}/cap", "capture-native failed: solidworks_launch")]
        [InlineData("capture-parallel --receipt {d}/j/session.json --cohort k1 --runner-pid 123 --runner-creation 456 --job-name job --launch-intent {d}/intent.json {d}/p.sldprt {d}/cap", "capture-parallel failed: solidworks_launch", "j/session.json")]
        [InlineData("perturb-assembly {d}/a.sldasm {d}/req.json {d}/pa", "solidworks_launch: SLDWORKS.exe not found")]
        [InlineData("inspect-step {d}/a.step {d}/is.json", "solidworks_launch: SLDWORKS.exe not found")]
        // The default SLDWORKS.exe is absent, so finalize is given a stand-in file; its version
        // resource is then refused as the launch failure (see the report on the default path).
        [InlineData("journal-cohort finalize --exe {d}/SLDWORKS.exe --receipt {d}/j/out.json --cohort k1 --runner-pid 123 --runner-creation 456 --job-name job --launch-intent {d}/intent.json",
            "journal-cohort finalize failed: solidworks_launch: unsupported SolidWorks file major version 0")]
        public void OneShotJobsReachTheLaunchRefusalAndExit2(string args, string fragment, string failedReceipt = null)
        {
            // The fixture is built here rather than in Outcome so that the receipt written by the
            // job can be read afterwards.
            string d = Fixture();
            AssertOutcome(args, null, "2", fragment, d);
            if (failedReceipt != null)
            {
                // The capture-parallel receipt has to record the failure as state failed with kind
                // solidworks_launch, not just report it on stderr.
                var receipt = (JsonObject)Core.Json.Parse(File.ReadAllText(Path.Combine(d, failedReceipt)));
                Assert.Equal("failed", receipt["state"].AsString());
                Assert.Equal("solidworks_launch", receipt["error_kind"].AsString());
            }
        }

        // inspect has no handler, so the refusal escapes Main; fixture probes exit 3 on any error.
        [Theory]
        [InlineData("inspect {d}/p.sldprt {d}/i.json")]
        [InlineData("fixture edit {d}/run {d}/p.sldprt")]
        public void InspectAndFixtureLetTheLaunchRefusalThrough(string args)
        {
            string outcome = Outcome(args, null);
            // Only the non-zero exit is checked here, because the two rows exit through different
            // paths.
            Assert.False(outcome.StartsWith("0|"));
            // Either way, stderr carries the exception type name together with the launch message.
            Assert.Contains("SwExportFailure: SLDWORKS.exe not found", outcome);
        }

        // ------------------------------------------------------------ bad input, per job family

        [Theory]
        [InlineData("export.start", "{'savePath':'{d}/o/B.sldprt'}", "-32603", "bundleDir and savePath are required")]
        [InlineData("export.start", "{'bundleDir':'{d}/none','savePath':'{d}/o/B.sldprt'}", "-32603", "no plan.json under")]
        [InlineData("export.start", "{'bundleDir':'{d}/bad','savePath':'{d}/o/B.sldprt'}", "-32603", "plan.schema must be 'solidworks_build_plan.v0'")]
        [InlineData("export.start", "{'bundleDir':'{d}/as','savePath':'{d}/o/B.sldprt'}", "result bundle_invalid", "asset assets/a.step is missing from the bundle")]
        [InlineData("export {d}/none {d}/o/B.sldprt", null, "3", "export crashed")]
        [InlineData("document.updateParameters", "{'bundleDir':'{d}/b','targetPath':'{d}/gone.sldprt'}", "result document_open", "target file does not exist")]
        [InlineData("document.updateParameters", "{'bundleDir':'{d}/b','targetPath':'{d}/p.txt'}", "result document_open", "target is not a .sldprt")]
        [InlineData("document.updateParameters", "{'bundleDir':'{d}/ev','targetPath':'{d}/p.sldprt'}", "result evaluated_parameter_mode", "export a fresh copy")]
        [InlineData("preflight", "{'method':'export.start','params':{'bundleDir':'{d}/none','savePath':'{d}/o/B.sldprt'}}", "-32603", "no plan.json under")]
        [InlineData("preflight", "{'method':'drawing.start','params':{}}", "-32603", "preflight checks export.start, document.updateParameters, nx.export.start")]
        public void ExportAndUpdateRefuseBadBundlesAndTargets(string job, string parameters, string expected, string fragment)
        {
            // Missing fields, a missing plan.json and a wrong schema are internal errors (-32603).
            // A missing asset or a bad target comes back as a typed result instead. The one-shot
            // export of a missing bundle exits with 3 and reports a crash.
            AssertOutcome(job, parameters, expected, fragment);
        }

        /// <summary>
        /// drawing.start without modelPath is an internal error. A savePath that does not end in
        /// .slddrw is a typed precondition. Bundle and link problems come back as results, and an
        /// extra one-shot argument exits with 64.
        /// </summary>
        [Theory]
        [InlineData("drawing.start", "{'bundleDir':'{d}/dw','savePath':'{d}/o/B.slddrw'}", "-32603", "drawing.start needs bundleDir, savePath and modelPath")]
        [InlineData("drawing.start", "{'bundleDir':'{d}/dw','savePath':'{d}/o/B.pdf','modelPath':'{d}/p.sldprt'}", "-32000 precondition", "savePath must end in .slddrw")]
        [InlineData("drawing.start", "{'bundleDir':'{d}/b','savePath':'{d}/o/B.slddrw','modelPath':'{d}/p.sldprt'}", "-32603", "no drawing_plan.json under")]
        [InlineData("drawing.start", "{'bundleDir':'{d}/dn','savePath':'{d}/o/B.slddrw','modelPath':'{d}/p.sldprt'}", "result bundle_invalid", "needs the bundle's link.json")]
        [InlineData("drawing.start", "{'bundleDir':'{d}/dm','savePath':'{d}/o/B.slddrw','modelPath':'{d}/p.sldprt'}", "result bundle_invalid", "model_plan_id does not match")]
        [InlineData("drawing.start", "{'bundleDir':'{d}/dw','savePath':'{d}/o/B.slddrw','modelPath':'{d}/gone.sldprt'}", "result link_source_missing", "does not exist")]
        [InlineData("drawing.start", "{'bundleDir':'{d}/dw','savePath':'{d}/o/B.slddrw','modelPath':'{d}/a.sldasm'}", "result link_source_kind", "is not a SolidWorks part")]
        [InlineData("drawing {d}/dw {d}/out {d}/run {d}/again", null, "64", "drawing: unexpected argument")]
        public void DrawingRefusesBadRequestsAndBundles(string job, string parameters, string expected, string fragment)
        {
            AssertOutcome(job, parameters, expected, fragment);
        }

        /// <summary>
        /// Each capture-family refusal, whether one-shot (exit 2) or RPC, happens before any
        /// launch. The capture-parallel and journal-cohort rows check that the required options are
        /// present and that no option is repeated or unknown.
        /// </summary>
        [Theory]
        [InlineData("capture {d}/p.txt {d}/cap", null, "2", "source_invalid: capture requires an existing .sldprt")]
        [InlineData("capture {d}/p.sldprt {d}/full", null, "2", "precondition: capture output directory must be empty")]
        [InlineData("capture {d}/p.sldprt {d}/cap --configuration", null, "2", "capture --configuration requires a name")]
        [InlineData("capture {d}/p.sldprt {d}/cap --auto-checkpoints --auto-checkpoints", null, "2", "unknown or duplicate capture option")]
        [InlineData("capture {d}/p.sldprt {d}/cap --auto-checkpoints F1", null, "2", "named checkpoint features or --auto-checkpoints, not both")]
        [InlineData("capture-batch {d}/list.tsv --all", null, "2", "capture-batch takes <list.tsv> [--auto-checkpoints]")]
        [InlineData("capture-batch {d}/badlist.tsv", null, "2", "capture-batch lines must be source<TAB>outputDir")]
        [InlineData("capture-native {d}/p.txt {d}/cap", null, "2", "capture-native failed: source_invalid")]
        [InlineData("capture-native {d}/p.sldprt {d}/full", null, "2", "native capture output directory must be empty")]
        [InlineData("capture.native", "{'path':'{d}/p.sldprt','outputDir':'{d}/cap','runDir':'{d}/cap/logs'}", "-32000 precondition", "in a run* directory directly under it")]
        [InlineData("capture.native", "{'path':'{d}/p.sldprt'}", "-32603", "capture.native needs path and outputDir")]
        [InlineData("capture-parallel --cohort k1 {d}/p.sldprt {d}/cap", null, "2", "capture-parallel requires --receipt")]
        [InlineData("capture-parallel --receipt {d}/j/s.json --cohort k1 {d}/p.sldprt {d}/cap", null, "2", "requires the runner's --runner-pid")]
        [InlineData("capture-parallel --receipt {d}/j/s.json --runner-pid 0 {d}/p.sldprt {d}/cap", null, "2", "unknown or duplicate capture-parallel option: --runner-pid")]
        [InlineData("capture-parallel --receipt {d}/j/s.json --cohort k1 --runner-pid 1 --runner-creation 2 --job-name j --launch-intent {d}/intent.json {d}/p.sldprt", null, "2", "takes source/output pairs")]
        [InlineData("journal-cohort finalize --cohort k1 --bogus x", null, "2", "unknown or duplicate journal-cohort finalize option: --bogus")]
        [InlineData("journal-cohort finalize --cohort k1", null, "2", "journal-cohort finalize requires --receipt")]
        [InlineData("journal-cohort finalize --receipt {d}/j/out.json --cohort k1", null, "2", "requires --cohort, --runner-pid, --runner-creation, --job-name and --launch-intent")]
        public void CaptureJobsRefuseBadSourcesOutputsAndOptions(string job, string parameters, string expected, string fragment)
        {
            AssertOutcome(job, parameters, expected, fragment);
        }

        /// <summary>
        /// assembly.perturbPattern compares savePath with the source ignoring case (A.SLDASM
        /// against a.sldasm). An edit without spacingMm counts as having no edits, and a string
        /// value does not count as a value for document.perturb.
        /// </summary>
        [Theory]
        [InlineData("perturb-assembly {d}/p.sldprt {d}/req.json {d}/pa", null, "2", "source_invalid: perturb-assembly requires an existing .sldasm")]
        [InlineData("perturb-assembly {d}/a.sldasm {d}/none.json {d}/pa", null, "2", "precondition: perturb request not found")]
        [InlineData("perturb-assembly {d}/a.sldasm {d}/p.txt {d}/pa", null, "2", "precondition: the perturb request is not JSON")]
        [InlineData("perturb-assembly {d}/a.sldasm {d}/req.json {d}/full", null, "2", "precondition: perturb output directory must be empty")]
        [InlineData("assembly.perturbPattern", "{'path':'{d}/a.sldasm','savePath':'{d}/A.SLDASM','edits':[{'pattern':'P','spacingMm':5}]}", "-32000 precondition", "savePath must differ from the source path")]
        [InlineData("assembly.perturbPattern", "{'path':'{d}/a.sldasm','savePath':'{d}/a2.sldasm','edits':[{'pattern':'P'}]}", "-32603", "assembly.perturbPattern needs edits")]
        [InlineData("document.perturb", "{'path':'{d}/p.sldprt','variable':'D1','value':'2'}", "-32603", "document.perturb needs path, variable and value")]
        [InlineData("document.render", "{'path':'{d}/p.sldprt'}", "-32603", "document.render needs path and savePath")]
        public void PerturbAndRenderRefuseBadRequests(string job, string parameters, string expected, string fragment)
        {
            AssertOutcome(job, parameters, expected, fragment);
        }

        /// <summary>
        /// Missing or wrongly typed sources are refused before the launch. The fixture rows exit
        /// with 3 and show their usage or the unknown fixture name.
        /// </summary>
        [Theory]
        [InlineData("inspect-step {d}/none.step {d}/is.json", null, "2", "source_invalid: inspect-step needs an existing STEP file")]
        [InlineData("inspect.document", "{'path':'{d}/gone.sldprt'}", "-32603", "inspect.document needs an existing path")]
        [InlineData("intake {d}/gone.sldprt {d}/o.step", null, "2", "intake failed: source_missing")]
        [InlineData("intake {d}/p.txt {d}/o.step", null, "2", "intake failed: source_invalid")]
        [InlineData("intake.read", "{}", "-32603", "intake.read needs sourcePath")]
        [InlineData("fixture edit {d}/run", null, "3", "fixture edit <exeRunDir> <part>")]
        [InlineData("fixture bogus", null, "3", "unknown fixture 'bogus'")]
        public void InspectIntakeAndFixtureRefuseBadInput(string job, string parameters, string expected, string fragment)
        {
            AssertOutcome(job, parameters, expected, fragment);
        }
    }
}
