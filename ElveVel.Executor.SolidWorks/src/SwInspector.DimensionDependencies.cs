/*
 * Collects the SolidWorks dimensions that drive a feature. It follows sketch point relations back
 * into upstream sketches and records the chain of links that led to each dimension.
 * CollectDisplayDimensions walks one feature's display-dimension chain into the shared
 * DimensionWalkScope result list, using its seen set. CollectExternalPointDependencies finds
 * qualifying point relations in a consumer sketch and uses IsUpstreamFeature to check that the
 * source sketch's feature is reached before scope.owner in the feature tree. It then collects that
 * feature's dimensions and recurses from it with a longer path.
 */
using ElveVel.Executor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SldWorks = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        /// <summary>
        /// Returns row[key].persistent_reference when the field is an object holding a JSON string
        /// there; a missing field, missing key or non-string value gives null.
        /// </summary>
        internal static string FieldPersistentReference(ElveVel.Executor.Core.JsonValue.Object row, string key)
        {
            ElveVel.Executor.Core.JsonValue.Object field = ObjectValue(row, key);
            ElveVel.Executor.Core.JsonValue value;
            if (field != null && field.TryGet("persistent_reference", out value) &&
                value is ElveVel.Executor.Core.JsonValue.String text)
                return text.Value;
            return null;
        }

        /// <summary>
        /// Rebuilds the JSON tree recursively, removing the "native_object_equality" entry only
        /// from objects listed in scope.verified. Arrays and objects are rebuilt, and scalar leaves
        /// are returned as the same instances.
        /// </summary>
        private static ElveVel.Executor.Core.JsonValue WithoutVerifiedObjectEquality(ElveVel.Executor.Core.JsonValue value, ref VerifiedEndpointsScope scope)
        {
            if (value is ElveVel.Executor.Core.JsonValue.Object o)
            {
                ElveVel.Executor.Core.JsonValue.Object c = new ElveVel.Executor.Core.JsonValue.Object();
                // Membership is tested on the source object o, not the copy, so scope.verified
                // must hold the original object instances.
                foreach (System.Collections.Generic.KeyValuePair<string, ElveVel.Executor.Core.JsonValue> kv in o.Items)
                    if (kv.Key != "native_object_equality" || !scope.verified.Contains(o))
                        c.Add(kv.Key, WithoutVerifiedObjectEquality(kv.Value, ref scope));
                return c;
            }
            if (value is ElveVel.Executor.Core.JsonValue.Array s)
            {
                ElveVel.Executor.Core.JsonValue.Array c = new ElveVel.Executor.Core.JsonValue.Array();
                foreach (ElveVel.Executor.Core.JsonValue item in s.Items)
                    c.Add(WithoutVerifiedObjectEquality(item, ref scope));
                return c;
            }
            return value;
        }

        /// <summary>
        /// On a missing or non-number key the out value stays NaN. On a stored infinity or NaN it
        /// holds that number but the method returns false, because the assignment happens inside
        /// the Finite call.
        /// </summary>
        private static bool TryFiniteProperty(string key, out double value, ref FinitePropertyScope scope)
        {
            value = double.NaN;
            ElveVel.Executor.Core.JsonValue native;
            return scope.properties.TryGet(key, out native) && native is ElveVel.Executor.Core.JsonValue.Number number && Finite(value = number.Value);
        }
        /// <summary>
        /// Dictionary.TryGetValue sets value to 0 on a miss, so callers must rely on the return
        /// value and not on the out value.
        /// </summary>
        private static bool TryFiniteSource(string key, out double value, ref FiniteSourceScope scope) { return scope.source.TryGetValue(key, out value) && Finite(value); }

        /// <summary>
        /// Same lookup as TryFiniteProperty, over a FinitePropertyValueScope: NaN on a miss, and a
        /// non-finite value still comes back through the out parameter.
        /// </summary>
        private static bool TryFinitePropertyValue(string key, out double value, ref FinitePropertyValueScope scope)
        {
            value = double.NaN;
            ElveVel.Executor.Core.JsonValue native;
            return scope.properties.TryGet(key, out native) && native is ElveVel.Executor.Core.JsonValue.Number number && Finite(value = number.Value);
        }
        /// <summary>
        /// Same as TryFiniteSource: a miss leaves 0 and a non-finite value returns false.
        /// </summary>
        private static bool TryFiniteSourceValue(string key, out double value, ref FiniteSourceValueScope scope) { return scope.source.TryGetValue(key, out value) && Finite(value); }
        private static bool TryFiniteValue(string key, out double value, ref FiniteValueScope scope) { return scope.values.TryGetValue(key, out value) && Finite(value); }

        /// <summary>
        /// Appends a ProbeDimension for every new dimension in the feature's display chain, tagged
        /// with dependencyPath. That path is null for the feature itself and records the relation
        /// edges when the feature was reached through CollectExternalPointDependencies.
        /// </summary>
        private void CollectDisplayDimensions(global::SolidWorks.Interop.sldworks.IFeature feature,
            [Optional, DefaultParameterValue(null)] ElveVel.Executor.Core.JsonValue.Array dependencyPath, ref DimensionWalkScope scope)
        {
            scope.log?.Invoke("native role probe: reading display chain of " + feature.Name);
            // Keyed by COM IUnknown pointer values, so the same native display dimension is
            // recognised even when it arrives as a different runtime wrapper.
            System.Collections.Generic.HashSet<long> visited =
                new System.Collections.Generic.HashSet<long>();
            for (global::SolidWorks.Interop.sldworks.IDisplayDimension display =
                    (global::SolidWorks.Interop.sldworks.IDisplayDimension)feature.GetFirstDisplayDimension();
                 display != null;
                 display = (global::SolidWorks.Interop.sldworks.IDisplayDimension)feature.GetNextDisplayDimension(display))
            {
                IntPtr unknown = Marshal.GetIUnknownForObject(display);
                // GetIUnknownForObject adds a COM reference, so it is released in finally even
                // when the repeat check throws. A repeated display dimension means the chain would
                // never end.
                try { if (!visited.Add(unknown.ToInt64())) throw new System.NotSupportedException("cyclic native display dimension chain for " + feature.Name); }
                finally { Marshal.Release(unknown); }
                global::SolidWorks.Interop.sldworks.IDimension dimension = display.GetDimension2(0);
                scope.log?.Invoke("native role probe: display dimension " + dimension.FullName);
                // The RefPlane exclusion applies only when owned sketches are wanted and external
                // dependencies are not; other flag combinations keep plane-owned dimensions.
                if (!scope.includeExternalDependencies && scope.includeOwnedSketches)
                {
                    global::SolidWorks.Interop.sldworks.IFeature ownerFeature = dimension.GetFeatureOwner() as global::SolidWorks.Interop.sldworks.IFeature;
                    if (ownerFeature != null && ownerFeature.GetTypeName2() == "RefPlane")
                    {
                        scope.log?.Invoke("native role probe: excluding upstream datum dimension " + dimension.FullName);
                        continue;
                    }
                }
                string name = dimension.FullName;
                // scope.seen is shared across every call in one walk, so a dimension reached
                // through two paths is kept only once, with the first path that found it.
                if (scope.seen.Add(name))
                    scope.result.Add(new ProbeDimension
                    {
                        Owner = feature,
                        Dimension = dimension,
                        NativeName = name,
                        Display = display,
                        DependencyPath = dependencyPath
                    });
            }
        }

        /// <summary>
        /// Walks the whole feature tree depth-first from the first feature and reports whether
        /// candidate is met before scope.owner. found is 0 while searching, 1 when candidate is hit
        /// and 2 when owner is hit. Reaching neither returns false. If candidate is the owner
        /// itself, the candidate test runs first and the result is true.
        /// </summary>
        private bool IsUpstreamFeature(global::SolidWorks.Interop.sldworks.IFeature candidate, ref DimensionWalkScope scope)
        {
            UpstreamSearchState state = new UpstreamSearchState { candidate = candidate, found = 0, visited = new System.Collections.Generic.HashSet<IntPtr>() };
            // The loop stops as soon as either feature has been found, so later top-level features
            // are never visited.
            for (global::SolidWorks.Interop.sldworks.IFeature item = scope.doc.FirstFeature() as global::SolidWorks.Interop.sldworks.IFeature;
                 item != null && state.found == 0; item = item.GetNextFeature() as global::SolidWorks.Interop.sldworks.IFeature)
                VisitFeature(item, ref scope, ref state);
            return state.found == 1;
        }

        /// <summary>
        /// Visits a feature and then its sub-features in order, so a parent counts as earlier than
        /// its children. Identity is the IUnknown pointer, which also keeps a feature reachable
        /// both at top level and as a sub-feature from being visited twice.
        /// </summary>
        private void VisitFeature(global::SolidWorks.Interop.sldworks.IFeature item, ref DimensionWalkScope scope, ref UpstreamSearchState state)
        {
            if (state.found != 0) return;
            IntPtr unknown = Marshal.GetIUnknownForObject(item);
            bool visited;
            try { visited = state.visited.Add(unknown); }
            finally { Marshal.Release(unknown); }
            if (!visited) return;
            // Candidate is tested before owner, so a feature that is both ends the search with
            // found = 1.
            if (_sw.IsSame(item, state.candidate) == 1) { state.found = 1; return; }
            if (_sw.IsSame(item, scope.owner) == 1) { state.found = 2; return; }
            for (global::SolidWorks.Interop.sldworks.IFeature sf = item.GetFirstSubFeature() as global::SolidWorks.Interop.sldworks.IFeature;
                 sf != null; sf = sf.GetNextSubFeature() as global::SolidWorks.Interop.sldworks.IFeature)
                VisitFeature(sf, ref scope, ref state);
        }

        /// <summary>
        /// Follows point relations from consumer's sketch to points in other sketches, then
        /// collects dimensions from each upstream source sketch and recurses from it. The recursion
        /// ends because each level adds one path entry, capped at 32, and because
        /// collected.dependencies admits each source feature reference once.
        /// </summary>
        private void CollectExternalPointDependencies(global::SolidWorks.Interop.sldworks.IFeature consumer, ElveVel.Executor.Core.JsonValue.Array path,
            ref DimensionWalkScope scope, ref ExpandedSources collected)
        {
            // path holds one entry per relation hop, so a chain of 32 hops throws instead of going
            // deeper.
            if (path.Items.Count >= 32)
                throw new System.NotSupportedException("native external point dependency path is too deep");
            global::SolidWorks.Interop.sldworks.ISketch sketch = consumer.GetSpecificFeature2() as global::SolidWorks.Interop.sldworks.ISketch;
            if (sketch == null) return;
            foreach (global::SolidWorks.Interop.sldworks.ISketchRelation relation in SwCom.Objs(((global::SolidWorks.Interop.sldworks.ISketchRelationManager)sketch.RelationManager).GetRelations(0)).OfType<global::SolidWorks.Interop.sldworks.ISketchRelation>())
            {
                // Only unsuppressed relations of native relation type 9 are followed.
                if (relation.Suppressed || relation.GetRelationType() != 9) continue;
                object[] local = SwCom.Objs(relation.GetEntities());
                object[] original = SwCom.Objs(relation.GetDefinitionEntities2());
                RelationEnds state = new RelationEnds { local = local, original = original };
                // The pairing logic below indexes two local and two original entities, so
                // relations with any other count are skipped.
                if (local.Length != 2 || original.Length != 2) continue;
                for (int i = 0; i < 2; i++)
                {
                    // The local end must be a type-10 sketch point that lives in this consumer
                    // sketch.
                    if (!(local[i] is global::SolidWorks.Interop.sldworks.ISketchPoint sectionPoint) ||
                        sectionPoint.Type != 10 ||
                        sectionPoint.GetSketch() == null ||
                        _sw.IsSame(sectionPoint.GetSketch(), sketch) != 1) continue;
                    for (int j = 0; j < 2; j++)
                    {
                        // The original end must be a sketch point from a different sketch; that
                        // other sketch is the upstream source.
                        if (!(original[j] is global::SolidWorks.Interop.sldworks.ISketchPoint source) ||
                            source.GetSketch() == null ||
                            _sw.IsSame(source.GetSketch(), sketch) == 1) continue;
                        // Example with i = 0 and j = 1: local[0] must be the same object as
                        // original[1], while local[0]/original[0] and local[1]/original[1] must
                        // not match, so the pairing is unambiguous.
                        bool uniqueObject = SameObject(i, j, ref scope, ref state) &&
                            !SameObject(i, 1 - j, ref scope, ref state) &&
                            !SameObject(1 - i, j, ref scope, ref state);
                        // The pairing is inferred by elimination: only the opposite pair (1-i,
                        // 1-j) matches, and none of the other three combinations do.
                        bool uniqueUnmatched = SameObject(1 - i, 1 - j, ref scope, ref state) &&
                            !SameObject(i, j, ref scope, ref state) &&
                            !SameObject(i, 1 - j, ref scope, ref state) &&
                            !SameObject(1 - i, j, ref scope, ref state);
                        // These repeat the two tests with SameEntity, which also accepts matching
                        // persistent entities when COM object identity fails.
                        bool persistentObject = SameEntity(i, j, ref scope, ref state) &&
                            !SameEntity(i, 1 - j, ref scope, ref state) &&
                            !SameEntity(1 - i, j, ref scope, ref state);
                        bool persistentUnmatched = SameEntity(1 - i, 1 - j, ref scope, ref state) &&
                            !SameEntity(i, j, ref scope, ref state) &&
                            !SameEntity(i, 1 - j, ref scope, ref state) &&
                            !SameEntity(1 - i, j, ref scope, ref state);
                        if (!uniqueObject && !uniqueUnmatched && !persistentObject && !persistentUnmatched) continue;
                        // The source point's sketch feature counts only if it is reached before
                        // scope.owner in the tree, so later features do not become dependencies.
                        global::SolidWorks.Interop.sldworks.IFeature ownerFeature = PointOwnerSketchFeature(scope.doc, source);
                        if (!IsUpstreamFeature(ownerFeature, ref scope)) continue;
                        string sourceReference = InspectionEvidence.PersistentReference(scope.doc.Extension.GetPersistReference3(ownerFeature)).AsString();
                        // Dedupes by persistent reference of the source feature across the whole
                        // walk, which also stops cycles between sketches.
                        if (!collected.dependencies.Add(sourceReference)) continue;
                        ElveVel.Executor.Core.JsonValue.Object dependency = new ElveVel.Executor.Core.JsonValue.Object();
                        dependency.Add("consumer", PointOwnerSketchIdentity(scope.doc, sectionPoint, null));
                        dependency.Add("source", PointOwnerSketchIdentity(scope.doc, source, null));
                        dependency.Add("local_proxy_id", S(PointId(sectionPoint)));
                        dependency.Add("source_point_id", S(PointId(source)));
                        // The basis names the first test that passed, in order: object identity,
                        // unmatched object pair, persistent identity, unmatched persistent pair.
                        dependency.Add("basis", S(uniqueObject ? "object_identity" : uniqueUnmatched ? "unique_unmatched_pair" : persistentObject ? "persistent_reference_identity" : "unique_unmatched_persistent_pair"));
                        // Each branch gets its own copy of the path plus this edge, so sibling
                        // branches and deeper recursion never share entries.
                        ElveVel.Executor.Core.JsonValue.Array edge = new ElveVel.Executor.Core.JsonValue.Array();
                        foreach (ElveVel.Executor.Core.JsonValue value in path.Items)
                            edge.Add(value);
                        edge.Add(dependency);
                        // Dimensions of the source sketch are collected before recursing, so each
                        // level's dimensions appear before those further upstream.
                        CollectDisplayDimensions(ownerFeature, edge, ref scope);
                        CollectExternalPointDependencies(ownerFeature, edge, ref scope, ref collected);
                    }
                }
            }
        }

        /// <summary>
        /// Compares local end localIndex with original end originalIndex by SolidWorks IsSame;
        /// scope is not used here.
        /// </summary>
        private bool SameObject(int localIndex, int originalIndex, ref DimensionWalkScope scope, ref RelationEnds ends) { return _sw.IsSame(ends.local[localIndex], ends.original[originalIndex]) == 1; }
        /// <summary>
        /// Object identity first; the persistent-entity comparison through scope.doc runs only when
        /// identity fails.
        /// </summary>
        private bool SameEntity(int localIndex, int originalIndex, ref DimensionWalkScope scope, ref RelationEnds ends) { return SameObject(localIndex, originalIndex, ref scope, ref ends) || SamePersistentEntity(scope.doc, ends.local[localIndex], ends.original[originalIndex]); }

        /// <summary>
        /// Adds a field for each named property that holds a finite JSON number, keyed
        /// "native_properties.&lt;name&gt;". The value is stored as read, with a scale of 1.0.
        /// Missing, non-numeric and non-finite properties are skipped without error.
        /// </summary>
        private static void AddNativeProperties(string[] names, int parameterType, ref ProbeFieldScope scope)
        {
            foreach (string name in names)
            {
                if (!scope.properties.TryGet(name, out ElveVel.Executor.Core.JsonValue value) || !(value is ElveVel.Executor.Core.JsonValue.Number number) || !Finite(number.Value)) continue;
                scope.result.Add("native_properties." + name, new NativeProbeField { Property = name, Value = number.Value, ParameterType = parameterType, ScaleFromSi = 1.0 });
            }
        }
        /// <summary>
        /// Evidence for one point of a Hole Wizard 3D feature: persistent references for the point,
        /// its surface and its producer, plus gap notes.
        /// </summary>
        private sealed class Wizard3DPointProof
        {
            internal byte[] Reference;
            internal byte[] SurfaceReference;
            internal byte[] ProducerReference;
            internal string Id;
            internal System.Collections.Generic.List<string> Gaps =
                new System.Collections.Generic.List<string>();
        }
        /// <summary>
        /// Evidence for a whole Hole Wizard 3D feature: owner and sketch references, its type, end,
        /// direction and sizes, its points, and its own gap notes.
        /// </summary>
        private sealed class Wizard3DProof
        {
            internal byte[] OwnerReference;
            internal byte[] SketchReference;
            internal int Type;
            internal int End;
            internal bool Reverse;
            internal double Diameter;
            internal double Depth;
            internal double DrillAngle;
            internal System.Collections.Generic.List<Wizard3DPointProof> Points =
                new System.Collections.Generic.List<Wizard3DPointProof>();
            internal System.Collections.Generic.List<string> Gaps =
                new System.Collections.Generic.List<string>();
        }
        private sealed class Wizard3DFace
        {
            internal byte[] Reference;
            internal string Kind;
            internal double[] Parameters;
            internal ElveVel.Executor.Core.JsonValue.Object Evidence;
        }

        /// <summary>
        /// One snapshot of Advanced Hole flat data, read under one profile reference.
        /// </summary>
        private sealed class AdvancedFlatProbeState
        {
            public string ProfileReference;
            public ElveVel.Executor.Core.JsonValue.Object Element, Elements, Dimensions, Positions;
        }
        /// <summary>
        /// One probe of a named value: original value and delta, a driving equation if any,
        /// readings taken before and after restoration, and the readings between.
        /// </summary>
        private sealed class AdvancedFlatProbeObservation
        {
            public string Name;
            public double Original, Delta;
            public ElveVel.Executor.Core.JsonValue.Object Record;
            public EquationProbeSource Equation;
            public AdvancedFlatProbeState Source, Restored;
            public System.Collections.Generic.List<AdvancedFlatProbeState> Readings;
        }

        /// <summary>
        /// Same probe pattern for countersink values, with readings stored as name-to-number
        /// dictionaries.
        /// </summary>
        private sealed class CountersinkProbeObservation
        {
            public string Name;
            public string Feature, FullName;
            public ElveVel.Executor.Core.JsonValue.Object Record;
            public int ParameterType;
            public double Original, Delta;
            public System.Collections.Generic.Dictionary<string, double> Source, Restored;
            public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, double>> Readings;
            public EquationProbeSource Equation;
        }

        /// <summary>
        /// Records the equation that drives a probed value, by manager and index, with its text and
        /// disabled state, so it can be put back afterwards.
        /// </summary>
        private sealed class EquationProbeSource
        {
            public global::SolidWorks.Interop.sldworks.IEquationMgr Manager;
            public int Index;
            public string Text;
            public bool Disabled;
            public EquationProbeHelper RestorationHelper;
        }
        private sealed class EquationProbeHelper
        {
            public int Index;
            public string Text;
            public double Value;
        }

        /// <summary>
        /// One collected dimension with its owner feature, native full name, display object and the
        /// relation path through which it was reached (null when found directly).
        /// </summary>
        private sealed class ProbeDimension
        {
            public global::SolidWorks.Interop.sldworks.IFeature Owner;
            public global::SolidWorks.Interop.sldworks.IDimension Dimension;
            public string NativeName;
            public global::SolidWorks.Interop.sldworks.IDisplayDimension Display;
            public ElveVel.Executor.Core.JsonValue.Array DependencyPath;
            public byte[] OwnerReference;
            public byte[] PointReference;
            public int ParameterType;
            public int DisplayType;
            public Tuple<string, string> PointIdentity;
            /// <summary>
            /// Kind is an alias of ParameterType; setting either changes both.
            /// </summary>
            public int Kind { get => ParameterType; set => ParameterType = value; }
        }
        private sealed class NativeProbeField
        {
            /// <summary>
            /// Kind defaults to "property", which matches the fields AddNativeProperties creates.
            /// </summary>
            public string Kind = "property", Role, ProfileReference, Property, PointId, SketchFeatureName, Axis;
            public double Value, ScaleFromSi;
            public int ParameterType;
            public double? CounterboreHeadClearanceSi;
            public int StorageSign;
        }

        /// <summary>
        /// Snapshot of Remove Thread data under one profile reference; Positions may be any JSON
        /// value, not only an object.
        /// </summary>
        private sealed class RemoveThreadProbeState
        {
            public string ProfileReference;
            public ElveVel.Executor.Core.JsonValue.Object Properties;
            public ElveVel.Executor.Core.JsonValue.Object Dimensions;
            public ElveVel.Executor.Core.JsonValue Positions;
        }
        private sealed class RemoveThreadProbeObservation
        {
            public string Name;
            public double Original, Delta;
            public ElveVel.Executor.Core.JsonValue.Object Record;
            public EquationProbeSource Equation;
            public RemoveThreadProbeState Source, Restored;
            public System.Collections.Generic.List<RemoveThreadProbeState> Readings;
        }

        /// <summary>
        /// Gathers evidence for a Body-Delete feature from its definition data, the document, the
        /// inspector and the owning feature.
        /// </summary>
        private sealed class DeleteBodyScope
        {
            public SldWorks.IDeleteBodyFeatureData data;
            public SldWorks.IModelDoc2 doc;
            public SwInspector inspector;
            public SldWorks.IFeature owner;

            internal ElveVel.Executor.Core.JsonValue KeepBodies()
            {
                return new ElveVel.Executor.Core.JsonValue.Bool(data.KeepBodies);
            }

            /// <summary>
            /// Passes no component, so selections are accessed in the context of doc itself.
            /// </summary>
            internal bool AccessSelections()
            {
                return data.AccessSelections((SldWorks.ModelDoc2)doc, null);
            }

            internal ElveVel.Executor.Core.JsonValue SelectedBodies()
            {
                ElveVel.Executor.Core.JsonValue.Array array =
                    new ElveVel.Executor.Core.JsonValue.Array();
                foreach (SldWorks.IBody2 body in DeleteBodySelection(data))
                    array.Add(inspector.DeleteBodyEvidence(doc, owner, body));
                return array;
            }

            /// <summary>
            /// Returns one evidence entry for every current solid body, flagged "selected" when the
            /// feature's selection points to it. Example: current bodies A, B and C with selection
            /// [B] give A false, B true and C false.
            /// </summary>
            internal ElveVel.Executor.Core.JsonValue BodyPartition()
            {
                SldWorks.IBody2[] bodies = DeleteBodySelection(data);
                SldWorks.IBody2[] allBodies =
                        AllSolidBodies(doc).Cast<SldWorks.IBody2>().ToArray();
                // Every selected body must match exactly one current body. A selection matching
                // none or several bodies throws before any entry is built.
                foreach (SldWorks.IBody2 selectedBody in bodies)
                {
                    if (allBodies.Count(body => inspector.SameInspectionBody(body, selectedBody)) != 1)
                        throw new System.NotSupportedException(
                            "Body-Delete selection does not identify one current solid body");
                }
                ElveVel.Executor.Core.JsonValue.Array array =
                    new ElveVel.Executor.Core.JsonValue.Array();
                foreach (SldWorks.IBody2 body in allBodies)
                {
                    // Beats the watchdog once per body, because evidence gathering for many bodies
                    // can be slow.
                    SwWatchdog.BeatCurrent(
                        "inspect predelete body partition " + owner.Name);
                    ElveVel.Executor.Core.JsonValue.Object entry =
                        inspector.DeleteBodyEvidence(doc, owner, body);
                    int selectedCount = bodies.Count(selectedBody =>
                        inspector.SameInspectionBody(body, selectedBody));
                    // Two selected entries resolving to the same current body throw instead of
                    // being merged.
                    if (selectedCount > 1)
                        throw new System.NotSupportedException(
                            "Body-Delete contains duplicate selected bodies");
                    entry.Add("selected", new ElveVel.Executor.Core.JsonValue.Bool(
                        selectedCount == 1));
                    array.Add(entry);
                }
                return array;
            }
        }

        /// <summary>
        /// Predicate holder that compares a fixed selected body against each candidate body.
        /// </summary>
        private sealed class SelectedBodyMatch
        {
            public SldWorks.IBody2 selectedBody;
            public DeleteBodyScope parent;

            internal bool Matches(SldWorks.IBody2 body)
            {
                return parent.inspector.SameInspectionBody(body, selectedBody);
            }
        }

        /// <summary>
        /// Predicate holder that compares a fixed current body against each candidate selection;
        /// the argument order passed to SameInspectionBody is the same as in SelectedBodyMatch.
        /// </summary>
        private sealed class CurrentBodyMatch
        {
            public SldWorks.IBody2 body;
            public DeleteBodyScope parent;

            internal bool Matches(SldWorks.IBody2 selectedBody)
            {
                return parent.inspector.SameInspectionBody(body, selectedBody);
            }
        }

        /// <summary>
        /// Builds identity records for Advanced Hole shape endpoints, all of which must belong to
        /// the one sketch held here.
        /// </summary>
        private sealed class AdvancedEndpointScope
        {
            public SwInspector inspector;
            public SldWorks.ISketch sketch;
            public SldWorks.IModelDoc2 doc;

            /// <summary>
            /// Throws for a null point or a point from another sketch. Otherwise it returns the
            /// endpoint identity plus the point's sketch coordinates, converted from the model's
            /// metre units with MToMm.
            /// </summary>
            internal ElveVel.Executor.Core.JsonValue.Object Endpoint(SldWorks.ISketchPoint point)
            {
                if (point == null || inspector._sw.IsSame(point.GetSketch(), sketch) != 1)
                    throw new System.NotSupportedException("native Advanced Hole shape endpoint belongs to a different sketch");
                ElveVel.Executor.Core.JsonValue.Object shape = inspector.AdvancedShapeEndpointIdentity(doc, point, sketch);
                shape.Add("sketch_mm", Numbers(new[] { point.X * MToMm, point.Y * MToMm, point.Z * MToMm }));
                return shape;
            }
        }
    }
}
