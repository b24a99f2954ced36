// The stage the running fixture has reached, as its stage marker last set it
// (SwFixture.9.cs: "mounted-isolated/default/<stage>").
namespace ElveVel.Executor.SolidWorks
{
    internal static class Execution
    {
        internal static volatile string CurrentStage;
    }
}
