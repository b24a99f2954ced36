/*
 * End-to-end tests of the nx-* command-line jobs and the nx.* JSON-RPC methods of the built
 * executable, each run as a separate process through Cli with the environment of the shared class
 * fixture. xUnit creates a new class instance for each test, so every test gets its own temporary
 * directory from Cli.TempDir and builds its plan bundles, folders holding a plan.json, inside it.
 * Helpers write part and assembly plans, export a part when a test needs an existing .prt, take
 * the job's final JSON result from stdout and walk a dotted path into it. Tests then check exit
 * codes, report fields and the files left on disk.
 */
using System.IO;
using System.Linq;
using ElveVel.Executor.Core;
using Xunit;

namespace ElveVel.Executor.Tests
{
    /// <summary>The NX jobs through the built program, against the NX stand-in (stubs/nx).</summary>
    public class NxJobTests : IClassFixture<NxStandIn>
    {
        /// <summary>
        /// Shared across the class; it supplies Env for every run, and Root and Registry for the
        /// install tests.
        /// </summary>
        private readonly NxStandIn nx;
        /// <summary>
        /// The field initializer runs per test instance, giving each test a fresh directory.
        /// </summary>
        private readonly string dir = Cli.TempDir();

        public NxJobTests(NxStandIn nx)
        {
            this.nx = nx;
        }

        /// <summary>
        /// Runs a job with empty stdin, so only its arguments drive it.
        /// </summary>
        private Cli.Result Run(params string[] args) => Cli.Run("", nx.Env, args);

        /// <summary>The job's result: the last line on stdout (progress notifications come first).</summary>
        private static JsonValue.Object Result(Cli.Result r) => (JsonValue.Object)Json.Parse(r.Out.Trim().Split('\n').Last());

        /// <summary>
        /// Walks a dotted path: numeric segments index arrays and the rest look up object keys, so
        /// "installs.0.release" goes key, index 0, key.
        /// </summary>
        private static JsonValue At(JsonValue v, string path)
        {
            foreach (var key in path.Split('.'))
                v = int.TryParse(key, out int i) ? ((JsonValue.Array)v).Items[i] : ((JsonValue.Object)v)[key];
            return v;
        }

        /// <summary>
        /// Named Path, it hides System.IO.Path inside this class, which is why framework calls here
        /// are fully qualified; the parts are joined under the test directory.
        /// </summary>
        private string Path(params string[] parts) => System.IO.Path.Combine(new[] { dir }.Concat(parts).ToArray());

        /// <summary>
        /// Builds a one-step part plan with a document name and variable w; single quotes keep the
        /// literal readable and are swapped for double quotes at the end. The document name, not
        /// the bundle folder, becomes the saved file name, as plate.prt shows.
        /// </summary>
        private static string PartPlan(string name, string w) => ("{'schema':'nx_build_plan.v0','target':'nx','lowering_version':1,'plan_id':'p1'," +
            "'structure_digest':'d1','document':{'kind':'part','name':'" + name + "','units':'mm'}," +
            "'variables':[{'name':'w','value':" + w + ",'unit':'mm'}],'steps':[{'op':'extrude','name':'base'}]}").Replace('\'', '"');

        /// <summary>
        /// Creates the bundle folder with its plan.json and returns the folder for use as a bundle
        /// argument.
        /// </summary>
        private string Bundle(string name, string json)
        {
            Directory.CreateDirectory(Path(name));
            File.WriteAllText(Path(name, "plan.json"), json);
            return Path(name);
        }

        /// <summary>An assembly of member bolt (part plate) twice and member m2 (part secondName).</summary>
        private string AssemblyBundle(string secondName)
        {
            // bolt and m2 are member bundles in subfolders; the components list refers to them by
            // path, with bolt used twice.
            Bundle("a/bolt", PartPlan("plate", "10"));
            Bundle("a/m2", PartPlan(secondName, "4"));
            return Bundle("a", ("{'schema':'nx_build_plan.v0','target':'nx','lowering_version':2,'plan_id':'a1'," +
                "'document':{'kind':'assembly','name':'asm','units':'mm','mate_family':'nx'}," +
                "'components':[{'path':'bolt','kind':'part'},{'path':'bolt','name':'bolt2'},{'path':'m2'}],'mates':[{'name':'fix','type':'touch'}]}").Replace('\'', '"'));
        }

        private string ExportedPart()
        {
            // Exports bundle b into out and fails the calling test unless the export exits 0; the
            // part lands at out/plate.prt.
            Assert.Equal(0, Run("nx-export", Bundle("b", PartPlan("plate", "10")), Path("out")).ExitCode);
            return Path("out", "plate.prt");
        }

        [Fact]
        public void NxStatusReportsTheRegisteredQualifiedInstall()
        {
            // nx-status writes its report to the named file rather than to stdout.
            var r = Run("nx-status", Path("status.json"));
            Assert.Equal(0, r.ExitCode);
            var status = Json.Parse(File.ReadAllText(Path("status.json")));
            Assert.True(((JsonValue.Bool)At(status, "available")).Value);
            Assert.Equal("2606.0.0.0", At(status, "installs.0.release").AsString());
            Assert.Equal(nx.Root, At(status, "installs.0.base_dir").AsString());
            // The install id is compared in lower case, so its casing is not fixed by the test.
            Assert.Equal("nx2606", At(status, "default_install").AsString().ToLowerInvariant());
        }

        [Fact]
        public void NxStatusAnswersOverTheRpcLoop()
        {
            // The same status comes back as the result of a single nx.status request.
            var reply = Cli.Call("nx.status", null, nx.Env);
            Assert.True(((JsonValue.Bool)At(reply, "result.available")).Value);
            Assert.True(((JsonValue.Bool)At(reply, "result.installs.0.qualified")).Value);
        }

        [Fact]
        public void NxMethodsAnswerOverTheRpcLoop()
        {
            Bundle("b", PartPlan("plate", "10"));
            Bundle("b2", PartPlan("plate", "12"));
            string part = Path("out", "plate.prt");
            // Pairs of method name and params; they run in this order in one process and share the
            // part file, so later results depend on earlier ones.
            string[] calls =
            {
                "nx.session.check", "{'runDir':'" + Path("check") + "'}",
                "nx.export.start", "{'bundleDir':'" + Path("b") + "','savePath':'" + part + "','runDir':'" + Path("r1") + "'}",
                "nx.document.updateParameters", "{'bundleDir':'" + Path("b2") + "','targetPath':'" + part + "','runDir':'" + Path("r2") + "'}",
                "nx.document.perturb", "{'path':'" + part + "','expression':'w','value':7.5,'runDir':'" + Path("r3") + "'}",
                "nx.intake.read", "{'sourcePath':'" + part + "','stepPath':'" + Path("plate.step") + "','runDir':'" + Path("r4") + "'}",
                "nx.inspect.step", "{'stepPath':'" + Path("plate.step") + "','outputPath':'" + Path("inspection.json") + "','runDir':'" + Path("r5") + "'}",
                "nx.capture.native", "{'path':'" + part + "','outputDir':'" + Path("capture") + "','runDir':'" + Path("r6") + "'}",
                "nx.batch", "{'schema':'nx_batch_request.v1','sessionsDir':'" + Path("r7") + "','items':[{'id':'p1','kind':'perturb','path':'" + part +
                    "','expression':'w','value':3,'runDir':'" + Path("r7", "p1") + "'}]}",
                "nx.export.start", "{'bundleDir':'" + Path("b") + "','savePath':'" + part + "','saveDir':'" + Path("out") + "'}",
            };
            // Builds one request line per pair with the pair's index as id, and the quote swap
            // again turns the literals into JSON.
            string stdin = string.Concat(Enumerable.Range(0, calls.Length / 2).Select(i =>
                ("{'jsonrpc':'2.0','id':" + i + ",'method':'" + calls[2 * i] + "','params':" + calls[2 * i + 1] + "}\n").Replace('\'', '"')));
            // Only lines carrying an id are kept as replies, and their ids must run 0 to 8 in
            // request order.
            var replies = Cli.Run(stdin, nx.Env).Replies.Where(r => r.ContainsKey("id")).ToList();
            Assert.Equal(Enumerable.Range(0, 9), replies.Select(r => (int)r["id"].AsNumber()));
            Assert.Equal("2606.0.0.0", At(replies[0], "result.nx_release").AsString());
            Assert.Equal(part, At(replies[1], "result.document.path").AsString());
            // The update from b2 sets w to 12, so the perturb that follows reports 12 as its old
            // value.
            Assert.Equal(12, At(replies[2], "result.changes.0.value").AsNumber());
            Assert.Equal(12, At(replies[3], "result.old_value").AsNumber());
            Assert.Equal(Path("plate.step"), At(replies[4], "result.step_path").AsString());
            Assert.Equal("plate", At(replies[5], "result.products.0").AsString());
            Assert.Equal("nx_native_capture.v1", At(replies[6], "result.schema").AsString());
            // The batch perturb sees 7.5, the value left by the earlier nx.document.perturb.
            Assert.Equal(7.5, At(replies[7], "result.items.0.report.old_value").AsNumber());
            // The last request gives both savePath and saveDir and gets an error reply instead of
            // a result.
            Assert.Equal("nx.export.start needs bundleDir and exactly one of savePath or saveDir", At(replies[8], "error.message").AsString());
        }

        [Fact]
        public void NxCheckRunsASessionInTheGivenRunDirectory()
        {
            // nx-check takes the run directory as its argument and leaves result.json and
            // executor.log there.
            var r = Run("nx-check", Path("check"));
            Assert.Equal(0, r.ExitCode);
            var result = Result(r);
            Assert.Equal("2606.0.0.0", At(result, "nx_release").AsString());
            Assert.Equal(Path("check"), At(result, "run_dir").AsString());
            // license_session must be JSON null.
            Assert.True(At(result, "license_session").IsNull());
            Assert.True(File.Exists(Path("check", "result.json")) && File.Exists(Path("check", "executor.log")));
        }

        [Fact]
        public void NxExportOfAPartBundleSavesTheBuiltPrt()
        {
            var r = Run("nx-export", Bundle("b", PartPlan("plate", "10")), Path("out"));
            Assert.Equal(0, r.ExitCode);
            var report = Result(r);
            Assert.Equal("nx_export_report.v1", At(report, "schema").AsString());
            Assert.Equal(Path("out", "plate.prt"), At(report, "document.path").AsString());
            // Without an explicit run directory the export runs in run under the save directory.
            Assert.Equal(Path("out", "run"), At(report, "run_dir").AsString());
            Assert.Equal("full", At(report, "history_status").AsString());
            Assert.Equal("base", At(report, "steps.0.name").AsString());
            Assert.Equal(10, At(report, "expressions.0.value").AsNumber());
            // The saved .prt must begin with the expected header text.
            Assert.StartsWith("SPLMSSTR", File.ReadAllText(Path("out", "plate.prt")));
        }

        [Fact]
        public void NxExportOfAnAssemblyBundleSavesItsMembersIntoTheSaveDir()
        {
            // Given a save directory, the assembly and each distinct member part are written into
            // it.
            var r = Run("nx-export", AssemblyBundle("washer"), Path("asm"));
            Assert.Equal(0, r.ExitCode);
            var report = Result(r);
            Assert.Equal("assembly", At(report, "document.kind").AsString());
            // bolt is used twice but both uses share plate.prt, so three components yield three
            // files.
            Assert.Equal(new[] { "asm.prt", "plate.prt", "washer.prt" },
                ((JsonValue.Array)At(report, "document.files")).Items.Select(f => System.IO.Path.GetFileName(f.AsString())).OrderBy(f => f));
            Assert.Equal(3, ((JsonValue.Array)At(report, "assembly.components")).Items.Count);
            Assert.Equal("fix", At(report, "assembly.mates.0.name").AsString());
            // GetFiles lists only files, so this pins the top-level files of the save directory to
            // exactly these three.
            Assert.Equal(new[] { "asm.prt", "plate.prt", "washer.prt" }, Directory.GetFiles(Path("asm")).Select(System.IO.Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void NxUpdateWritesTheBundleValuesIntoThePart()
        {
            string part = ExportedPart();
            // Update takes a bundle and an existing part; b2 differs from b only in w=12.
            var r = Run("nx-update", Bundle("b2", PartPlan("plate", "12")), part);
            Assert.Equal(0, r.ExitCode);
            var report = Result(r);
            Assert.True(((JsonValue.Bool)At(report, "published")).Value);
            Assert.Equal(10, At(report, "changes.0.old_value").AsNumber());
            Assert.Equal(12, At(report, "changes.0.value").AsNumber());
            // The update run directory sits next to the part and is named after it.
            Assert.Equal(Path("out", "plate.update-run"), At(report, "run_dir").AsString());
            // The part file is read as text and must now hold the new value.
            Assert.Contains("\"value\":12", File.ReadAllText(part));
        }

        [Fact]
        public void NxPerturbSetsOneExpression()
        {
            string part = ExportedPart();
            // Arguments are the part, the expression name and the new value as text.
            var r = Run("nx-perturb", part, "w", "7.5");
            Assert.Equal(0, r.ExitCode);
            var report = Result(r);
            Assert.Equal(10, At(report, "old_value").AsNumber());
            Assert.Equal(7.5, At(report, "value").AsNumber());
            Assert.Contains("\"value\":7.5", File.ReadAllText(part));
        }

        [Fact]
        public void NxInspectStepReadsTheStepAndWritesTheInspection()
        {
            // A minimal STEP file: one PRODUCT, a millimetre length unit, two points and one
            // MANIFOLD_SOLID_BREP.
            File.WriteAllText(Path("box.step"), "ISO-10303-21;\nHEADER;\nFILE_NAME('box.step','',(''),(''),'','other cad','');\nENDSEC;\nDATA;\n" +
                "#1=PRODUCT('box','box','',());\n#2=(LENGTH_UNIT()NAMED_UNIT(*)SI_UNIT(.MILLI.,.METRE.));\n#3=CARTESIAN_POINT('',(0.,0.,0.));\n" +
                "#4=CARTESIAN_POINT('',(10.,20.,5.));\n#5=MANIFOLD_SOLID_BREP('box',$);\nENDSEC;\nEND-ISO-10303-21;\n");
            var r = Run("nx-inspect-step", Path("box.step"), Path("inspection.json"));
            Assert.Equal(0, r.ExitCode);
            var result = Result(r);
            Assert.Equal("box", At(result, "products.0").AsString());
            Assert.Equal("mm", At(result, "length_unit").AsString());
            Assert.Equal(1, At(result, "solid_count").AsNumber());
            // max.1 is the y component, matching the 20 of point #4.
            Assert.Equal(20, At(result, "bounding_box.max.1").AsNumber());
            Assert.Equal("nx_step_inspection.v1", At(Json.Parse(File.ReadAllText(Path("inspection.json"))), "schema").AsString());
        }

        [Fact]
        public void NxIntakeExportsThePartToStep()
        {
            string part = ExportedPart();
            // Intake reads the part and writes the STEP file at the given path.
            var r = Run("nx-intake", part, Path("plate.step"));
            Assert.Equal(0, r.ExitCode);
            var result = Result(r);
            Assert.Equal("plate", At(result, "name").AsString());
            // One feature, matching the single extrude step of the plan.
            Assert.Equal(1, At(result, "features").AsNumber());
            Assert.Equal(Path("plate.step"), At(result, "step_path").AsString());
            Assert.StartsWith("ISO-10303-21;", File.ReadAllText(Path("plate.step")));
        }

        [Fact]
        public void NxCaptureWritesTheRootAndOnePackagePerDistinctMember()
        {
            Assert.Equal(0, Run("nx-export", AssemblyBundle("washer"), Path("asm")).ExitCode);
            // Capture reads the exported assembly root and fills the given output folder.
            var r = Run("nx-capture", Path("asm", "asm.prt"), Path("capture"));
            Assert.Equal(0, r.ExitCode);
            var result = Result(r);
            Assert.Equal("nx_native_capture.v1", At(result, "schema").AsString());
            // Two parts for plate and washer, with bolt's two uses counted once, all captured in
            // one session.
            Assert.Equal(2, ((JsonValue.Array)At(result, "parts")).Items.Count);
            Assert.Equal(1, At(result, "sessions").AsNumber());
            // The root gets its own JSON and STEP, and member packages go into numbered folders
            // under parts.
            foreach (var file in new[] { "native_capture.json", "root.json", "root.step", "parts/p01/part.step" })
                Assert.True(File.Exists(Path("capture", file)), file);
        }

        [Fact]
        public void NxBatchRunsThePartItemsInOneSessionAndRefusesAnAssembly()
        {
            string part = ExportedPart();
            string assembly = AssemblyBundle("washer");
            // Three items: a part export, a perturb of the exported part and an export of the
            // assembly bundle.
            File.WriteAllText(Path("batch.json"), ("{'schema':'nx_batch_request.v1','items':[" +
                "{'id':'e1','kind':'export','bundleDir':'" + Path("b") + "','savePath':'" + Path("bx", "new.prt") + "','runDir':'" + Path("bx", "r1") + "'}," +
                "{'id':'p1','kind':'perturb','path':'" + part + "','expression':'w','value':3,'runDir':'" + Path("bx", "r2") + "'}," +
                "{'id':'a1','kind':'export','bundleDir':'" + assembly + "','savePath':'" + Path("bx", "asm.prt") + "','runDir':'" + Path("bx", "r3") + "'}]}").Replace('\'', '"'));
            var r = Run("nx-batch", Path("batch.json"));
            // The batch exits 2 with one failed item even though the other two succeed.
            Assert.Equal(2, r.ExitCode);
            var result = Result(r);
            Assert.True(((JsonValue.Bool)At(result, "items.0.ok")).Value);
            Assert.Equal(Path("bx", "new.prt"), At(result, "items.0.report.document.path").AsString());
            Assert.Equal(3, At(result, "items.1.report.value").AsNumber());
            // The assembly export is refused as a precondition failure.
            Assert.Equal("precondition", At(result, "items.2.error_kind").AsString());
            // Only the two part items are grouped into the first session.
            Assert.Equal(new[] { "e1", "p1" }, ((JsonValue.Array)At(result, "sessions.0.item_ids")).Items.Select(i => i.AsString()));
            Assert.True(File.Exists(Path("bx", "new.prt")) && File.Exists(Path("bx", "r2", "report.json")));
        }

        [Theory]
        [InlineData(false, "nx_not_installed")]
        [InlineData(true, "nx_version_unsupported")]
        public void NxJobsRefuseAMachineWithoutAQualifiedInstall(bool registerWithoutUgraf, string errorKind)
        {
            // A registered folder holding run_journal but no ugraf has no release to qualify.
            if (registerWithoutUgraf)
            {
                // The folder gets only run_journal.exe, copied from the fixture root.
                Directory.CreateDirectory(Path("nx", "NXBIN"));
                File.Copy(System.IO.Path.Combine(nx.Root, "NXBIN", "run_journal.exe"), Path("nx", "NXBIN", "run_journal.exe"));
            }
            // Registry builds the environment for the given install name and folder; the null name
            // is the case expected to report nx_not_installed.
            var env = nx.Registry(registerWithoutUgraf ? "NX2612" : null, Path("nx"));
            // nx-status exits 2 but still writes its file, with the error kind recorded in it.
            Assert.Equal(2, Cli.Run("", env, "nx-status", Path("status.json")).ExitCode);
            Assert.Equal(errorKind, At(Json.Parse(File.ReadAllText(Path("status.json"))), "error_kind").AsString());
            var check = Cli.Run("", env, "nx-check", Path("check"));
            Assert.Equal(2, check.ExitCode);
            Assert.Contains("nx-check failed: " + errorKind, check.Err);
            // The refused check creates no run directory.
            Assert.False(Directory.Exists(Path("check")));
        }

        [Fact]
        public void NxRunRefusesARunDirectoryAlreadyUsed()
        {
            Assert.Equal(0, Run("nx-check", Path("check")).ExitCode);
            // Kept so the test can show that the refused second run left the first result
            // untouched.
            string first = File.ReadAllText(Path("check", "result.json"));
            var again = Run("nx-check", Path("check"));
            Assert.Equal(2, again.ExitCode);
            Assert.Contains("nx-check failed: precondition", again.Err);
            Assert.Equal(first, File.ReadAllText(Path("check", "result.json")));
        }

        [Fact]
        public void NxExportMovesAFailedAssemblysOutputAside()
        {
            // The member's name is too long for a file name, so NX cannot save it.
            var r = Run("nx-export", AssemblyBundle(new string('x', 300)), Path("asm"));
            // The failure still yields a report on stdout, read through Result.
            Assert.Equal(2, r.ExitCode);
            var report = Result(r);
            Assert.Equal("failed", At(report, "history_status").AsString());
            Assert.Equal("nx_engine_error", At(report, "error_kind").AsString());
            // The partial output moves to a sibling folder with a .failed suffix, so asm no longer
            // exists while the plate.prt that was saved is kept there.
            Assert.Equal(Path("asm.failed"), At(report, "failed_package_dir").AsString());
            Assert.Empty(((JsonValue.Array)At(report, "document.files")).Items);
            Assert.False(Directory.Exists(Path("asm")));
            Assert.True(File.Exists(Path("asm.failed", "plate.prt")));
            // The run directory still receives its report.json.
            Assert.True(File.Exists(System.IO.Path.Combine(At(report, "run_dir").AsString(), "report.json")));
        }
    }
}
