using System;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks;

public static partial class SwFixture
{
    private sealed partial class WizardHoleProbeContext
    {
        public IModelDoc2 doc;
        public Feature feature;
        public IWizardHoleFeatureData2 data;
        public byte[] expectedReference;
    }

    private sealed partial class DisplayProbeContext
    {
        // One isolated read into the row; COM, unsupported and cast failures become an error entry.
        internal void Probe(JsonValue.Object row, string name, Func<JsonValue> getter) => Read(name, getter, row);
    }
}
