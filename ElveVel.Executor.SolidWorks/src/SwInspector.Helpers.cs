using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        // Row field tests used by the catalog comparison.
        private static JsonValue.Object ChildObject(JsonValue.Object row, string key) => ObjectValue(row, key);
        private static bool IsObjectRow(JsonValue.Object row) => ExtractionCensusComplete(row);
        private static bool TextEquals(JsonValue.Object row, string key, string expected) => Flag(row, key, expected);
        private static bool FlagSet(JsonValue.Object row, string key) => FlagTrue(row, key);
        private static string TextOf(JsonValue.Object row, string key) => FieldPersistentReference(row, key);
        private static bool IsOwnedProfileSubfeature(JsonValue.Object row, string profile) => Flag(row, "persistent_reference", profile);

        /// <summary>The source tree with native_object_equality dropped from the verified endpoints only.</summary>
        private static JsonValue ComparableCatalogState(JsonValue.Object source, HashSet<JsonValue.Object> verified)
        {
            var scope = new VerifiedEndpointsScope { verified = verified };
            return WithoutVerifiedObjectEquality(source, ref scope);
        }

        /// <summary>A finite numeric property; false when it is absent, not a number or not finite.</summary>
        private static bool Finite(string key, out double value, JsonValue.Object properties)
        {
            var scope = new FinitePropertyScope { properties = properties };
            return TryFiniteProperty(key, out value, ref scope);
        }

        /// <summary>A finite numeric property holding a whole number.</summary>
        private static bool Integer(string key, out double value, JsonValue.Object properties)
        {
            var scope = new FinitePropertyValueScope { properties = properties };
            return TryFinitePropertyValue(key, out value, ref scope) && value == Math.Floor(value);
        }

        /// <summary>
        /// Adds an edge met through a selected face or loop. An edge already listed (the same
        /// native object) gains the source instead of a second row.
        /// </summary>
        private void AddEdge(object edge, object source, List<Tuple<IEdge, List<object>>> edges)
        {
            if (!(edge is IEdge native)) return;
            foreach (var listed in edges)
            {
                if (_sw.IsSame(listed.Item1, native) != 1) continue;
                if (!listed.Item2.Any(item => ReferenceEquals(item, source))) listed.Item2.Add(source);
                return;
            }
            edges.Add(Tuple.Create(native, new List<object> { source }));
        }

        private static JsonValue NativeHoleValue(double value) => NativeHoleNumber(value);
        private static JsonValue NativeHoleStandardText(string value) => OptionalText(value);
        private static JsonValue NativeThreadValue(string value) => OptionalText(value);
        private static JsonValue NativeText(string value) => AdvancedHoleNativeText(value);
        private static JsonValue P(double x, double y, double z) => Point(new[] { x, y, z });
        private static JsonValue MatrixVertical(double[] values) => Point(values);

        /// <summary>Takes a field out of a row and returns its value.</summary>
        private static JsonValue MoveValue(JsonValue.Object row, string key)
        {
            JsonValue value = row.Get(key);
            row.Remove(key);
            return value;
        }

        /// <summary>Name, type and persistent reference of a native feature.</summary>
        private JsonValue.Object NativeFeatureIdentity(IModelDoc2 doc, IFeature feature) => NativeSketchFeatureIdentity(doc, feature);

        /// <summary>The feature identity, and the feature's round-tripped persistent reference, which
        /// later resolves the feature again after the read.</summary>
        private JsonValue.Object NativeFeatureIdentity(IModelDoc2 doc, IFeature feature, out byte[] reference)
        {
            reference = AdvancedLocatorReference(doc, feature, null);
            return NativeSketchFeatureIdentity(doc, feature);
        }

        /// <summary>
        /// Resolves the Advanced Hole again from its retained reference, takes the census of its
        /// owned locating points and adds each point's solved state to its row.
        /// </summary>
        private JsonValue.Array SolvedWizardPositions(IModelDoc2 doc, byte[] ownerReference)
        {
            var owner = doc.Extension.GetObjectByPersistReference3(ownerReference, out int state) as IFeature;
            if (state != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || owner == null ||
                !ownerReference.SequenceEqual(AdvancedLocatorReference(doc, owner, null)))
                throw new NotSupportedException("native Advanced Hole owner identity changed before its positions were solved");
            AdvancedHoleOwnedLocator(doc, owner, out List<Tuple<JsonValue.Object, byte[], byte[], string>> retained);
            var positions = new JsonValue.Array();
            foreach (var position in retained)
            {
                foreach (KeyValuePair<string, JsonValue> solved in SolvedAdvancedOwnedPosition(doc, position.Item2, position.Item3, position.Item4).Items)
                    position.Item1.Add(solved.Key, solved.Value);
                positions.Add(position.Item1);
            }
            return positions;
        }

        /// <summary>
        /// An owned shape profile is generated from the hole's element stack, so a hole with no
        /// near-side element, or whose shape is not a before-feature profile, is refused.
        /// </summary>
        private static void AdvancedHoleShapeMatchesFastener(IAdvancedHoleFeatureData hole, JsonValue.Object shape)
        {
            if (SwCom.Objs(hole.GetNearSideElements()).Length == 0 ||
                !Flag(shape, "state", "before_feature") || ObjectValue(shape, "sketch_feature") == null)
                throw new NotSupportedException("native Advanced Hole owned shape does not match its fastener element stack");
        }

        /// <summary>
        /// Segment geometry of a solved owned shape: lines and arcs with each endpoint proved
        /// through its persistent reference in the segment's sketch.
        /// </summary>
        private JsonValue.Object SegmentGeometry(IModelDoc2 doc, ISketchSegment segment)
        {
            var scope = new AdvancedEndpointScope { inspector = this, sketch = segment.GetSketch(), doc = doc };
            var geometry = new JsonValue.Object();
            if (segment is ISketchLine line)
            {
                geometry.Add("kind", S("line"));
                geometry.Add("start", scope.Endpoint((ISketchPoint)line.GetStartPoint2()));
                geometry.Add("end", scope.Endpoint((ISketchPoint)line.GetEndPoint2()));
            }
            else if (segment is ISketchArc arc)
            {
                geometry.Add("kind", S(arc.IsCircle() != 0 ? "circle" : "arc"));
                geometry.Add("start", scope.Endpoint((ISketchPoint)arc.GetStartPoint2()));
                geometry.Add("end", scope.Endpoint((ISketchPoint)arc.GetEndPoint2()));
                geometry.Add("center", scope.Endpoint((ISketchPoint)arc.GetCenterPoint2()));
                geometry.Add("radius_mm", N(arc.GetRadius() * MToMm));
            }
            else throw new NotSupportedException("native solved shape segment is neither a line nor an arc");
            return geometry;
        }

        /// <summary>
        /// The reference of one side's end condition. Conditions that end at a selection (vertex,
        /// surface, offset from surface, body or selection) must have one; the others have none.
        /// </summary>
        private JsonValue EndReference(IModelDoc2 doc, IExtrudeFeatureData2 extrude, bool forward)
        {
            var scope = new EndReferenceScope { extrude = extrude, doc = doc, forward = forward, code = (int)extrude.GetEndCondition(forward), inspector = this };
            if (!ReferencedEndConditions.Contains(scope.code)) return new JsonValue.Null();
            return WithSelectionAccess(scope.AccessSelections, extrude.ReleaseSelectionAccess, scope.ReferenceGeometry);
        }

        private static readonly HashSet<int> ReferencedEndConditions = new HashSet<int>
        {
            (int)swEndConditions_e.swEndCondUpToVertex, (int)swEndConditions_e.swEndCondUpToSurface,
            (int)swEndConditions_e.swEndCondOffsetFromSurface, (int)swEndConditions_e.swEndCondUpToBody,
            (int)swEndConditions_e.swEndCondUpToSelection
        };

        /// <summary>Length properties are stored as positive magnitudes (sign 1); any other name has
        /// no storage sign (0) and is not probed.</summary>
        private static int NativeProbeStorageSign(string name)
            => WizardLengthProperties.Contains(name) || ThreadLengthProperties.Contains(name) ? 1 : 0;

        /// <summary>The sign of the thread distance: -1 when the thread runs reversed, 1 when not,
        /// 0 when the direction was not read.</summary>
        private static int NativeThreadDistanceProbeSign(JsonValue.Object properties)
            => properties.TryGet("ReverseDirection", out JsonValue reverse) && reverse is JsonValue.Bool flag ? (flag.Value ? -1 : 1) : 0;

        /// <summary>The native name of a displayed dimension owned by the feature itself, or null.</summary>
        private string OwnedProbeDimensionName(IFeature feature, IDisplayDimension display)
        {
            IDimension dimension = display?.GetDimension2(0);
            if (dimension == null) return null;
            return dimension.GetFeatureOwner() is IFeature owner && _sw.IsSame(owner, feature) == 1 ? dimension.FullName : null;
        }

        /// <summary>One reading of a Remove Thread probe: the probed (or total depth) dimension and
        /// the ThreadDepth field it drives.</summary>
        private static JsonValue.Object RemoveThreadSample(RemoveThreadProbeState state, string total, string target, bool exact)
        {
            var sample = new JsonValue.Object();
            sample.Add("value_si", NativeHoleNumber(RemoveNumber(state.Dimensions, exact ? total : target)));
            if (exact) sample.Add("target_value_si", NativeHoleNumber(RemoveNumber(state.Dimensions, target)));
            sample.Add("total_depth_si", NativeHoleNumber(RemoveNumber(state.Dimensions, total)));
            sample.Add("field_value", NativeHoleNumber(RemoveNumber(state.Properties, "ThreadDepth")));
            sample.Add("native_properties", state.Properties);
            sample.Add("dimension_values", state.Dimensions);
            sample.Add("positions", state.Positions);
            sample.Add("profile_reference", S(state.ProfileReference));
            return sample;
        }

        /// <summary>Exact ordinal name equality of two present names.</summary>
        private static bool NamesMatch(string left, string right) => !string.IsNullOrEmpty(left) && string.Equals(left, right, StringComparison.Ordinal);

        /// <summary>The dimension has exactly one identity row, and that row is owned by this feature.</summary>
        private static bool CountersinkIdentityMatches(JsonValue.Array identities, JsonValue.Object feature, string dimensionName)
        {
            var rows = identities.Items.OfType<JsonValue.Object>().Where(row => Flag(row, "dimension_name", dimensionName)).ToArray();
            return rows.Length == 1 && feature.TryGet("persistent_reference", out JsonValue reference) &&
                Flag(rows[0], "owner_feature_persistent_reference", reference.AsString());
        }
    }

    /// <summary>Text fields of inspection rows.</summary>
    internal static class InspectionRowText
    {
        /// <summary>The string value of a field; a missing or non-string field throws JsonError.</summary>
        internal static string String(this JsonValue.Object row, string key) => row.Get(key).AsString();
    }
}
