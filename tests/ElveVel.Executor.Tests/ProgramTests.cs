using Xunit;

namespace ElveVel.Executor.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void HelloNamesTheExecutorAndItsPlanVocabulary()
        {
            var reply = Cli.Call("hello");
            var result = (Core.JsonValue.Object)reply["result"];
            Assert.Equal("solidworks_build_plan.v0", result["plan_schema"].AsString());
            Assert.Equal(22, result["lowering_version"].AsNumber());
        }
    }
}
