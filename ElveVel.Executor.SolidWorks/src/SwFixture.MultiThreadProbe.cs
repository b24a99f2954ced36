using System.Collections.Generic;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        sealed partial class MultiThreadProbe
        {
            internal string PersistentReference(object entity) => PersistentIdentity(entity);
            internal IFeature Parent() => PinnedParent();
            internal void Save() => WriteResult();
            internal JsonValue.Array DimensionCensus() => ThreadDepthCensusWithOwners();
            internal IDimension Dimension(MultiThreadDepthTarget target) => TargetDimension(target);
        }

        // A census dimension belongs to a child when its second '@' part names it, and its owner is
        // proven when the observed actual owner is the enumerated child.
        static bool Exact(string dimensionName, IFeature child) => Qualifies(dimensionName, child);
        static bool DimensionBelongsToFeature(string dimensionName, IFeature child) => Qualifies(dimensionName, child);
        static bool OwnershipObserved(JsonValue.Object row) => DirectNames(row);
        static bool DimensionIdentityProven(JsonValue.Object row) => DirectNames(row);
    }
}
