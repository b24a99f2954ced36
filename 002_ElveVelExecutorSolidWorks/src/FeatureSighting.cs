// One feature seen during a walk of the feature tree: its name, its type name when the walk reads
// types, and whether it sits at the top level or under another feature.
namespace ElveVel.Executor.SolidWorks
{
    internal sealed class FeatureSighting
    {
        public string Name;
        public string TypeName;
        public bool TopLevel;
    }
}
