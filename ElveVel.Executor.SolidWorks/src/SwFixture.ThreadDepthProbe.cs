using System;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks;

public static partial class SwFixture
{
    private sealed partial class ThreadDepthProbe
    {
        public MultiThreadDepthHarness harness;

        IModelDoc2 doc => harness.doc;
        JsonValue.Array phases => harness.phases;
        Action<string> log => harness.log;
        string linearDimensionName => harness.linearDimensionName;
        string ownedChildReference => harness.ownedChildReference;
        double? originalDepth => harness.originalDepth;
        JsonValue.Object originalState => harness.originalState;

        IFeature ParentFeature() => harness.Replay();
        IFeature ChildFeature() => harness.Child();
        void Flush() => harness.Save();
        // A full inspection snapshot of the copy after an intervention.
        void Inspect(string label) => harness.Snapshot(label);
    }

    private sealed partial class DimensionLookup
    {
        // True for the persistent reference (base64) of the recorded profile.
        internal bool MatchesProfile(string reference) => reference == profileRef;

        /// <summary>
        /// The one display dimension of the feature whose name matches the looked-up name in its
        /// first two '@' parts. None or several refuse.
        /// </summary>
        internal IDimension FindDimension(IFeature feature)
        {
            IDimension found = null;
            int seen = 0;
            for (var display = feature.GetFirstDisplayDimension() as IDisplayDimension; display != null;
                display = feature.GetNextDisplayDimension(display) as IDisplayDimension)
            {
                if (++seen > 256) throw new SwExportFailure("precondition", "native DIM census exceeds bound");
                var dimension = display.GetDimension2(0);
                if (dimension == null) throw new SwExportFailure("precondition", "native DIM census is unreadable");
                if (BaseDimension(dimension.FullName) != BaseDimension(name)) continue;
                if (found != null) throw new SwExportFailure("precondition", "exact native DIM is ambiguous");
                found = dimension;
            }
            if (found == null) throw new SwExportFailure("precondition", "exact native DIM is not owned by the feature");
            return found;
        }
    }
}
