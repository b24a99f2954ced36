/*
 * Drives the built executor through Cli, either as JSON-RPC lines on stdin or as a command-line
 * mode, for jobs that need no CAD system. xUnit's class fixture shares one NxStandIn across the
 * class. Only the preflight test passes its environment on, so that the NX preflight targets find
 * an install. The tests cover the hello reply, preflight per target, selection answers,
 * export.cancel, usage errors and the loop's handling of bad input lines.
 */
using System.IO;
using System.Linq;
using Xunit;
using JsonObject = ElveVel.Executor.Core.JsonValue.Object;

namespace ElveVel.Executor.Tests
{
    /// <summary>The jobs that need no CAD system: hello, preflight, selection, cancel, usage, loop errors.</summary>
    public class ProgramTests : IClassFixture<NxStandIn>
    {
        private readonly NxStandIn nx;

        public ProgramTests(NxStandIn nx)
        {
            this.nx = nx;
        }

        [Fact]
        public void HelloNamesTheExecutorAndItsPlanVocabulary()
        {
            var reply = Cli.Call("hello");
            // hello must advertise the plan schema, lowering version 22, and the preflight methods
            // in exactly this order.
            var result = (Core.JsonValue.Object)reply["result"];
            Assert.Equal("solidworks_build_plan.v0", result["plan_schema"].AsString());
            Assert.Equal(22, result["lowering_version"].AsNumber());
            Assert.Equal(new[] { "export.start", "document.updateParameters", "nx.export.start",
                "nx.document.updateParameters", "nx.capture.native", "nx.intake.read" },
                ((Core.JsonValue.Array)result["preflight"]).Items.Select(m => m.AsString()));
        }

        // Good input for each preflight target: a part plan bundle and a writable .sldprt for
        // SolidWorks; an NX plan bundle and an NX part (SPLMSSTR header) with the NX stand-in.
        [Theory]
        [InlineData("export.start", "{'bundleDir':'{d}/b','savePath':'{d}/out/Block.sldprt'}")]
        [InlineData("document.updateParameters", "{'bundleDir':'{d}/b','targetPath':'{d}/p.sldprt'}")]
        [InlineData("nx.export.start", "{'bundleDir':'{d}/nx','savePath':'{d}/out/Shaft.prt'}")]
        [InlineData("nx.document.updateParameters", "{'bundleDir':'{d}/nx','targetPath':'{d}/shaft.prt'}")]
        [InlineData("nx.capture.native", "{'path':'{d}/shaft.prt','outputDir':'{d}/capture'}")]
        [InlineData("nx.intake.read", "{'sourcePath':'{d}/shaft.prt','runDir':'{d}/run'}")]
        public void PreflightPassesGoodInputForEachTarget(string method, string parameters)
        {
            // d already holds the SolidWorks bundle and part; the NX plan bundle and NX part are
            // added next to them.
            string d = SolidWorksJobTests.Fixture();
            Directory.CreateDirectory(Path.Combine(d, "nx"));
            File.WriteAllText(Path.Combine(d, "nx", "plan.json"), "{\"schema\":\"nx_build_plan.v0\",\"target\":\"nx\"," +
                "\"plan_id\":\"nxp-1\",\"lowering_version\":5,\"document\":{\"kind\":\"part\",\"name\":\"Shaft\",\"units\":\"mm\"},\"steps\":[],\"assets\":[]}");
            File.WriteAllText(Path.Combine(d, "shaft.prt"), "SPLMSSTR part body");
            // nx.Env points the run at the registry that NxStandIn built.
            var reply = Cli.Call("preflight", "{\"method\":\"" + method + "\",\"params\":" + SolidWorksJobTests.Json(parameters, d) + "}", nx.Env);
            var result = Assert.IsType<JsonObject>(reply["result"]);
            Assert.Equal(method, result["method"].AsString());
            Assert.True(((Core.JsonValue.Bool)result["ok"]).Value);
        }

        [Fact]
        public void SelectionReadAnswersUnavailable()
        {
            var result = (JsonObject)Cli.Call("selection.read")["result"];
            Assert.Equal("solidworks_selection.v1", result["schema"].AsString());
            Assert.Equal("selection_unavailable", result["error_kind"].AsString());
        }

        [Fact]
        public void SelectOneShotPrintsUnavailableAndExits2()
        {
            // With empty stdin, select mode prints one reply and exits with code 2.
            var run = Cli.Run("", null, "select");
            Assert.Equal(2, run.ExitCode);
            Assert.Equal("selection_unavailable", run.Replies.Single()["error_kind"].AsString());
        }

        [Fact]
        public void ExportCancelIsRefusedAsNotImplemented()
        {
            var error = (JsonObject)Cli.Call("export.cancel")["error"];
            // -32601 is the JSON-RPC code for method not found.
            Assert.Equal(-32601, error["code"].AsNumber());
            Assert.Contains("stdio loop is synchronous", error["message"].AsString());
        }

        // An unknown mode, and known modes with too few or (for exact counts) too many arguments.
        [Theory]
        [InlineData("bogus")]
        [InlineData("export", "onlyBundle")]
        [InlineData("perturb-assembly", "a.sldasm", "r.json", "out", "extra")]
        [InlineData("journal-cohort", "start", "x")]
        public void UnknownModesAndWrongCountsPrintUsageAndExit64(params string[] args)
        {
            // Each case must exit 64 with usage text on stderr, and that text must list the
            // nx-intake form.
            var run = Cli.Run("", null, args);
            Assert.Equal(64, run.ExitCode);
            Assert.StartsWith("usage: cad-executor", run.Err);
            Assert.Contains("cad-executor nx-intake <source.prt> <out.step> [runDir]", run.Err);
        }

        [Fact]
        public void LoopAnswersBadLinesWithJsonRpcErrorsAndSkipsBlankOnes()
        {
            // Six lines, one of them blank, so five replies are expected.
            var run = Cli.Run("not json\n\n[1,2]\n{\"id\":4}\n{\"id\":5,\"method\":7}\n{\"jsonrpc\":\"2.0\",\"id\":\"six\",\"method\":\"nope\"}\n", null);
            // Bad lines do not end the loop; it still exits 0.
            Assert.Equal(0, run.ExitCode);
            var replies = run.Replies;
            // The codes are -32700 parse error for "not json"; -32600 invalid request for the
            // array, the id-only object and the numeric method; and -32601 for the unknown method.
            Assert.Equal(new double[] { -32700, -32600, -32600, -32600, -32601 },
                replies.Select(r => ((JsonObject)r["error"])["code"].AsNumber()));
            // No id is echoed when the line was not a JSON object.
            Assert.False(replies[0].ContainsKey("id"));
            Assert.False(replies[1].ContainsKey("id"));
            Assert.Equal(4, replies[2]["id"].AsNumber());
            // A method that is not a string is reported as missing.
            Assert.Equal("missing method", ((JsonObject)replies[3]["error"])["message"].AsString());
            // A string id comes back as a string.
            Assert.Equal("six", replies[4]["id"].AsString());
            Assert.Equal("unknown method nope", ((JsonObject)replies[4]["error"])["message"].AsString());
        }
    }
}
