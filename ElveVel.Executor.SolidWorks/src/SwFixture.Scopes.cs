/*
 * Value holders bundling scoped state: a name prefix with an equation manager, an equation manager
 * alone, a sketch point, and a feature with reference bytes.
 */
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks;

public static partial class SwFixture
{
    private struct NameScope
    {
        public string prefix;
        public IEquationMgr manager;
    }

    private struct ChainScope
    {
        public IEquationMgr manager;
    }

    private struct AuthoredPointScope
    {
        public ISketchPoint point;
    }

    private struct InterfaceOwnerScope
    {
        public IFeature owner;
        public byte[] ownerReference;
    }
}
