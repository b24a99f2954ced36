namespace ElveVel.Executor.SolidWorks
{
    internal static class Execution
    {
        internal static volatile string CurrentStage;
    }
}
