namespace ElveVel.Executor.SolidWorks
{
    internal sealed class FeatureSighting
    {
        public string Name;
        public string TypeName;
        public bool TopLevel;
    }
}
