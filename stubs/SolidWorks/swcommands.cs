// Stand-in for SolidWorks's interop assemblies (SolidWorks.Interop.swcommands): not SolidWorks.
// Only the types and members that the executor's own code uses, each signature read from its call
// sites. Nothing here has behaviour; SolidWorks itself cannot run on these machines.

namespace SolidWorks.Interop.swcommands
{
    public enum swCommands_e
    {
    }
}
