namespace ElveVel.Executor.SolidWorks
{
    public static class UnexpectedFailure
    {
        public const string Kind = "unexpected_failure";

        /// <summary>The kind, qualified by the stage it happened in when one is named.</summary>
        public static string ErrorKind(string stage)
        {
            return string.IsNullOrEmpty(stage) ? Kind : Kind + "_" + stage;
        }
    }
}
