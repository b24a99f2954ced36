// The by-ref scopes that the fixture closure classes (SwFixture.24.cs, SwFixture.25.cs) share with
// their probe: the equation manager and name prefix of a global-name or global-chain run, the
// authored point of a coordinate dimensioning run, and the owner of a Simple interface run.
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

    private struct aay
    {
        public ISketchPoint point;
    }

    private struct abe
    {
        public IFeature owner;
        public byte[] ownerReference;
    }
}
