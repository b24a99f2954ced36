using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using Sw = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        /// <summary>State of one native role probe dimension walk.</summary>
        private struct DimensionWalkScope
        {
            public Sw::IModelDoc2 doc;
            public Sw::IFeature owner;
            public Action<string> log;
            public bool includeExternalDependencies;
            public bool includeOwnedSketches;
            public HashSet<string> seen;
            public List<ProbeDimension> result;
        }
        /// <summary>Source sketch features already expanded, by persistent reference.</summary>
        private struct ExpandedSources
        {
            public HashSet<string> dependencies;
        }
        /// <summary>Tree-order search for a candidate before the owner (0 searching, 1 candidate first, 2 owner first).</summary>
        private struct UpstreamSearchState
        {
            public Sw::IFeature candidate;
            public int found;
            public HashSet<IntPtr> visited;
        }
        /// <summary>The two local and two definition ends of a cross-sketch relation.</summary>
        private struct RelationEnds
        {
            public object[] local;
            public object[] original;
        }
        /// <summary>Native properties read into probe fields, keyed by field name.</summary>
        private struct ProbeFieldScope
        {
            public JsonValue.Object properties;
            public Dictionary<string, NativeProbeField> result;
        }

        /// <summary>The feature being read: document, feature, its definition and its row.</summary>
        private sealed class FeatureDefinitionScope
        {
            public SwInspector inspector;
            public Sw::IModelDoc2 doc;
            public Sw::IFeature feature;
            public object data;
            public JsonValue.Object row;
        }
        /// <summary>Enclosing scope of the edge readers.</summary>
        private sealed class EdgeReadersScope
        {
        }
        private sealed class FeatureDefinitionOuterScope
        {
            public FeatureDefinitionScope root;
        }

        // Links from the cosmetic thread scope out to the edge flange scope.
        private sealed class ThreadToEdgeFlangeLink1 { public ThreadToEdgeFlangeLink2 outer; }
        private sealed class ThreadToEdgeFlangeLink2 { public ThreadToEdgeFlangeLink3 outer; }
        private sealed class ThreadToEdgeFlangeLink3 { public ThreadToEdgeFlangeLink4 outer; }
        private sealed class ThreadToEdgeFlangeLink4 { public ThreadToEdgeFlangeLink5 outer; }
        private sealed class ThreadToEdgeFlangeLink5 { public ThreadToEdgeFlangeLink6 outer; }
        private sealed class ThreadToEdgeFlangeLink6 { public ThreadToEdgeFlangeLink7 outer; }
        private sealed class ThreadToEdgeFlangeLink7 { public EdgeFlangeScope edgeFlange; }

        sealed partial class ThreadScope
        {
            public Sw::ICosmeticThreadFeatureData thread;
            public ThreadToEdgeFlangeLink1 outer;
        }

        // Links from the extrude scope out to the feature scope.
        private sealed class ExtrudeToFeatureLink1 { public ExtrudeToFeatureLink2 outer; }
        private sealed class ExtrudeToFeatureLink2 { public ExtrudeToFeatureLink3 outer; }
        private sealed class ExtrudeToFeatureLink3 { public ExtrudeToFeatureLink4 outer; }
        private sealed class ExtrudeToFeatureLink4 { public FeatureDefinitionOuterScope outer; }

        private sealed partial class EdgeFlangeEdgeScope
        {
            public FeatureDefinitionScope root;
            public Sw::IEdge edge;
        }

        /// <summary>Cached face predicate of the end-reference reader.</summary>
        private sealed class FacePredicate
        {
            public static readonly FacePredicate Instance = new FacePredicate();
            public static Func<object, bool> CachedIsFace;
            internal bool IsFace(object entity) => entity is Sw::IFace2;
        }
    }
}
