using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using Sw = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        /// <summary>The named object field of a row, or null (see ObjectValue).</summary>
        private static JsonValue.Object ahk(JsonValue.Object row, string key) => ObjectValue(row, key);

        /// <summary>State of one native role probe dimension walk.</summary>
        private struct ec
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
        private struct ed
        {
            public HashSet<string> dependencies;
        }
        /// <summary>Tree-order search for a candidate before the owner (0 searching, 1 candidate first, 2 owner first).</summary>
        private struct ee
        {
            public Sw::IFeature candidate;
            public int found;
            public HashSet<IntPtr> visited;
        }
        /// <summary>The two local and two definition ends of a cross-sketch relation.</summary>
        private struct ef
        {
            public object[] local;
            public object[] original;
        }
        /// <summary>Native properties read into probe fields, keyed by field name.</summary>
        private struct eh
        {
            public JsonValue.Object properties;
            public Dictionary<string, NativeProbeField> result;
        }

        /// <summary>The feature being read: document, feature, its definition and its row.</summary>
        private sealed class fk
        {
            public SwInspector bjm;
            public Sw::IModelDoc2 doc;
            public Sw::IFeature f;
            public object data;
            public JsonValue.Object row;
        }
        /// <summary>Enclosing scope of the edge readers.</summary>
        private sealed class fl
        {
        }
        private sealed class fm
        {
            public fk bky;
        }

        // Links from the cosmetic thread scope out to the edge flange scope.
        private sealed class go { public gp boj; }
        private sealed class gp { public gq bno; }
        private sealed class gq { public gr bnb; }
        private sealed class gr { public gs bmd; }
        private sealed class gs { public gu blu; }
        private sealed class gu { public gx blh; }
        private sealed class gx { public EdgeFlangeScope bwf; }

        sealed partial class ThreadScope
        {
            public Sw::ICosmeticThreadFeatureData thread;
            public go bpr;
        }

        // Links from the extrude scope out to the feature scope.
        private sealed class gh { public gy bvh; }
        private sealed class gy { public gz bvb; }
        private sealed class gz { public ha bur; }
        private sealed class ha { public fm bqg; }

        private sealed partial class gi
        {
            public fk bwd;
            public Sw::IEdge edge;
        }

        /// <summary>Cached face predicate of the end-reference reader.</summary>
        private sealed class ap
        {
            public static readonly ap aoa = new ap();
            public static Func<object, bool> aop;
            internal bool ash(object entity) => entity is Sw::IFace2;
        }
    }
}
