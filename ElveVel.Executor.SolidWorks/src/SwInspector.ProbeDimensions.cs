/*
 * Locates the length and angle dimensions a SolidWorks feature exposes, re-resolves them against
 * the live document by persistent identity, and checks that moving a dimension by a probe step
 * shifts a measured value by the expected amount. ProbeDimensions gathers the dimensions and tags
 * hole-wizard ones with a native name and an attached point identity;
 * RefreshAdvancedProbeDimension and AdvancedProbePointReference later confirm those identities
 * still hold. NativeProbeFields turns an exported JSON definition into keyed expected values, and
 * the agreement predicates compare source, positive and negative readings against a step from
 * NativeDimensionProbeDelta. DirectDerivedProbeHelper and RestoreZeroProbeEquation handle a
 * dimension driven by a global variable whose value is zero, staging a temporary nonzero value and
 * then restoring the exact formula. Identity checks that find nothing, a repeat or more than one
 * match throw NotSupportedException or return null rather than pick one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using static ElveVel.Executor.Core.JsonValue;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        /// <summary>
        /// Finds the one enabled global variable that the dimension's equation names directly,
        /// provided that variable is itself defined by a quoted reference to exactly one other
        /// global variable. The dimension text must end in `= "name"`, with a single quoted name
        /// and nothing else on the right side; otherwise null.
        /// </summary>
        private static EquationProbeHelper DirectDerivedProbeHelper(IEquationMgr manager, string dimensionText, bool[] disabled)
        {
            int equals = dimensionText.IndexOf('=');
            if (equals < 0) return null;
            string value = dimensionText.Substring(equals + 1).Trim();
            // Needs at least one character between the quotes and no quote other than the first
            // and last, so `"w"` yields w while `"a" + "b"` is rejected because another quote
            // appears before the final position.
            if (value.Length < 3 || value[0] != '"' || value[value.Length - 1] != '"' || value.IndexOf('"', 1) != value.Length - 1) return null;
            string name = value.Substring(1, value.Length - 2);
            var candidates = new List<EquationProbeHelper>();
            for (int index = 0; index < manager.GetCount(); index++)
            {
                // Only global variables that are not disabled and whose defined name equals the
                // quoted name are considered; disabled is indexed in step with the manager's
                // equations.
                if (!manager.get_GlobalVariable(index) || disabled[index] || DefinedName(manager.get_Equation(index)) != name) continue;
                string text = manager.get_Equation(index);
                int textEquals = text.IndexOf('=');
                string right = text.Substring(textEquals + 1).Trim();
                double constant;
                // A matching helper whose right side is a plain number stops the whole search with
                // null, not just this candidate.
                if (double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out constant)) return null;
                int first = right.IndexOf('"');
                int second = first < 0 ? -1 : right.IndexOf('"', first + 1);
                // Takes the first quoted token on the right side; an empty token or a missing
                // closing quote also stops the search with null.
                if (first < 0 || second <= first + 1) return null;
                string referenced = right.Substring(first + 1, second - first - 1);
                int matches = 0;
                // The referenced name must resolve to exactly one global variable among all
                // equations, counting disabled ones too.
                for (int other = 0; other < manager.GetCount(); other++) { if (manager.get_GlobalVariable(other) && DefinedName(manager.get_Equation(other)) == referenced) matches++; }
                if (matches != 1) return null;
                double sourceValue = manager.get_Value(index);
                if (!Finite(sourceValue)) return null;
                candidates.Add(new EquationProbeHelper { Index = index, Text = text, Value = sourceValue });
            }
            // Zero or several qualifying helpers give null, so an ambiguous case never selects a
            // helper.
            return candidates.Count == 1 ? candidates[0] : null;
        }

        /// <summary>
        /// Temporarily sets the helper global variable to the dimension's current model value so
        /// the dimension's own equation can be written back while its helper is nonzero, then puts
        /// the helper's exact formula back in the finally block. The helper must currently read
        /// zero, match its recorded text and be enabled, and the document must use millimetres.
        /// </summary>
        private void RestoreZeroProbeEquation(IModelDoc2 doc, IDimension dimension, EquationProbeSource source)
        {
            IEquationMgr manager = source.Manager;
            EquationProbeHelper helper = source.RestorationHelper;
            if (!NativeProbeDocumentUsesMillimetres(doc)) throw new NotSupportedException("zero coordinate restoration staging is qualified only for native millimetre documents");
            double model = dimension.SystemValue;
            if (!Finite(model) || model <= 0 || helper.Value != 0 || manager.get_Equation(helper.Index) != helper.Text || !Near(manager.get_Value(helper.Index), helper.Value) || SwEquationStates.ReadDisabled(manager)[helper.Index]) throw new NotSupportedException("zero probe restoration helper source is not exact and active");
            string original = DefinedName(helper.Text);
            // Example: helper "h" with a model value of 0.025 becomes `"h" = 0.025m`; the "R"
            // format keeps the double round-trippable and the m suffix states the unit, so the
            // manager should then report 0.025 * MToMm.
            string variable = "\"" + original + "\" = " + model.ToString("R", CultureInfo.InvariantCulture) + "m";
            try
            {
                manager.set_Equation(helper.Index, variable);
                manager.EvaluateAll();
                // Confirms the temporary value took effect in document units before the dimension
                // equation is rewritten under it.
                if (manager.get_Equation(helper.Index) != variable || !Near(manager.get_Value(helper.Index), model * MToMm)) throw new NotSupportedException("zero probe restoration helper did not adopt its temporary value");
                manager.set_Equation(source.Index, source.Text);
                manager.EvaluateAll();
                // The rebuild must succeed, the equation text must stick and the dimension must
                // return to the model value it had before.
                if (!doc.ForceRebuild3(false) || manager.get_Equation(source.Index) != source.Text || !Near(dimension.SystemValue, model)) throw new NotSupportedException("zero probe dimension equation did not restore under its nonzero helper");
            }
            finally
            {
                // Runs even when the try block throws; if this restore check fails, the
                // SwExportFailure with source_restore_failed replaces any exception from the try
                // block.
                manager.set_Equation(helper.Index, helper.Text);
                manager.EvaluateAll();
                if (!doc.ForceRebuild3(false) || manager.get_Equation(helper.Index) != helper.Text || !Near(manager.get_Value(helper.Index), helper.Value) || SwEquationStates.ReadDisabled(manager)[helper.Index]) throw new SwExportFailure("source_restore_failed", "dimension probe could not restore its exact helper formula");
            }
        }

        /// <summary>
        /// Re-resolves a probe dimension captured earlier by ProbeDimensions so a later pass works
        /// on live objects. The owner feature is found through its persistent reference and must
        /// map back to the same ID, and the dimension is looked up by its native name and must keep
        /// its full name and recorded type.
        /// </summary>
        private IDimension RefreshAdvancedProbeDimension(IModelDoc2 doc, IFeature feature, ProbeDimension item)
        {
            if (item.OwnerReference == null || item.OwnerReference.Length == 0) throw new NotSupportedException("Advanced probe dimension owner identity absent");
            int status;
            IFeature owner = doc.Extension.GetObjectByPersistReference3(item.OwnerReference, out status) as IFeature;
            if (status != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || owner == null || doc.Extension.IsSamePersistentID(item.OwnerReference, doc.Extension.GetPersistReference3(owner)) != 1) throw new NotSupportedException("Advanced probe dimension owner identity changed");
            IDimension dimension = doc.Parameter(EquationText.DimensionTarget(item.NativeName)) as IDimension;
            if (dimension == null || dimension.FullName != item.NativeName || dimension.GetType() != item.ParameterType) throw new NotSupportedException("Advanced probe exact dimension identity changed");
            IDisplayDimension display = null;
            int displayCount = 0, sameOwnerMatches = 0; var names = new HashSet<string>(StringComparer.Ordinal);
            // Walks the owner's display dimensions, capped at 128, and rejects any repeated full
            // name so that the single match counted below is meaningful.
            for (IDisplayDimension d = owner.GetFirstDisplayDimension() as IDisplayDimension; d != null; d = owner.GetNextDisplayDimension(d) as IDisplayDimension)
            {
                if (++displayCount > 128) throw new NotSupportedException("Advanced probe display census exceeded bound");
                var owned = d.GetDimension2(0);
                if (owned == null || !names.Add(owned.FullName)) throw new NotSupportedException("Advanced probe display census identity repeated");
                if (owned.FullName == item.NativeName && _sw.IsSame(owned, dimension) == 1) { sameOwnerMatches++; display = d; }
            }
            // Exactly one display must belong to the same dimension object, and its display type
            // must equal the recorded one; the count is tested first, so display is not null when
            // Type2 is read.
            if (sameOwnerMatches != 1 || display.Type2 != item.DisplayType) throw new NotSupportedException("Advanced probe dimension is not uniquely owned by its original feature");
            // The refreshed objects are stored on item before the point checks because
            // OwnedProbeDimensionPoint reads item.Display.
            item.Owner = owner; item.Dimension = dimension; item.Display = display;
            var point = OwnedProbeDimensionPoint(feature, item);
            // A point identity present now but absent at capture time, or the reverse, counts as
            // changed; when both exist, sketch feature name and point id must both match.
            if ((point == null) != (item.PointIdentity == null) || (point != null && (point.Item1 != item.PointIdentity.Item1 || point.Item2 != item.PointIdentity.Item2))) throw new NotSupportedException("Advanced probe attached owned point identity changed");
            var pointReference = AdvancedProbePointReference(doc, feature, item);
            if ((pointReference == null) != (item.PointReference == null) || (pointReference != null && doc.Extension.IsSamePersistentID(item.PointReference, pointReference) != 1)) throw new NotSupportedException("Advanced probe attached point persistent identity changed");
            return dimension;
        }

        /// <summary>
        /// Returns the persistent reference of the attached hole-location point, or null when no
        /// point identity was recorded; the point found now must match that identity exactly.
        /// </summary>
        private byte[] AdvancedProbePointReference(IModelDoc2 doc, IFeature feature, ProbeDimension item)
        {
            if (item.PointIdentity == null) return null;
            var point = OwnedProbeDimensionPointEntity(feature, item);
            if (point == null || point.Item1 != item.PointIdentity.Item1 || PointId(point.Item2) != item.PointIdentity.Item2) throw new NotSupportedException("Advanced probe exact attached owned point is not unique");
            var reference = doc.Extension.GetPersistReference3(point.Item2) as byte[];
            if (reference == null || reference.Length == 0) throw new NotSupportedException("Advanced probe point persistent identity absent");
            return reference;
        }

        /// <summary>
        /// Pairs the location sketch feature's name with the point's id, the same shape stored in
        /// ProbeDimension.PointIdentity.
        /// </summary>
        private Tuple<string, string> OwnedProbeDimensionPoint(IFeature owner, ProbeDimension candidate)
        {
            var entity = OwnedProbeDimensionPointEntity(owner, candidate);
            return entity == null ? null : Tuple.Create(entity.Item1, PointId(entity.Item2));
        }

        /// <summary>
        /// Collects dangling sketch points attached to the dimension's annotation whose sketch
        /// WizardLocationSketchFeature accepts for this owner; points it rejects with
        /// NotSupportedException are skipped, and a result is returned only when exactly one
        /// remains.
        /// </summary>
        private Tuple<string, ISketchPoint> OwnedProbeDimensionPointEntity(IFeature owner, ProbeDimension candidate)
        {
            var matches = new List<Tuple<string, ISketchPoint>>();
            var annotation = candidate.Display?.GetAnnotation() as IAnnotation;
            if (annotation == null) return null;
            foreach (var point in SwCom.Objs(annotation.GetAttachedEntities3()).OfType<ISketchPoint>().Where(item => item.Type == (int)swSketchPointType_e.swSketchPointDANGLING)) { var sk = point.GetSketch(); if (sk != null) { IFeature feature; try { feature = WizardLocationSketchFeature(owner, sk); } catch (NotSupportedException) { continue; } matches.Add(Tuple.Create(feature.Name, point)); } }
            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// Gathers finite length and angle dimensions from the owner and, optionally, its profile
        /// sketches and the features those sketches depend on. Full names are deduplicated across
        /// everything visited, so the first route that reaches a dimension decides its owner and
        /// DependencyPath.
        /// </summary>
        private List<ProbeDimension> ProbeDimensions(IModelDoc2 doc, IFeature owner, bool includeOwnedSketches, bool includeExternalDependencies, Action<string> log = null)
        {
            var result = new List<ProbeDimension>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            add(owner, null);
            if (includeOwnedSketches)
            {
                var dependencies = new HashSet<string>(StringComparer.Ordinal);
                var children = new HashSet<string>(StringComparer.Ordinal);
                for (IFeature child = (IFeature)owner.GetFirstSubFeature(); child != null; child = (IFeature)child.GetNextSubFeature())
                {
                    // Child names must be unique; a repeated name throws instead of letting
                    // enumeration run on.
                    if (!children.Add(child.Name)) throw new NotSupportedException("duplicate or cyclic native feature child identity");
                    string type = child.GetTypeName2();
                    // Only 2D and 3D profile sketches among the sub-features are scanned.
                    if (type != "ProfileFeature" && type != "3DProfileFeature") continue;
                    add(child, null);
                    // Each sketch starts its own empty ancestor list, so dependency paths never
                    // mix between sketches.
                    if (includeExternalDependencies) addDependencies(child, new List<IFeature>());
                }
            }
            return result;

            void add(IFeature feature, List<IFeature> dependencyPath)
            {
                if (feature == null) return;
                for (IDisplayDimension display = feature.GetFirstDisplayDimension() as IDisplayDimension; display != null; display = feature.GetNextDisplayDimension(display) as IDisplayDimension)
                {
                    IDimension dimension = display.GetDimension2(0);
                    int parameterType;
                    double value;
                    if (dimension == null) continue;
                    // Dimensions whose type or value the document cannot report are skipped rather
                    // than failing the scan.
                    try { parameterType = doc.GetParameterType(dimension.FullName); value = doc.ParameterValue(dimension.FullName); }
                    catch { continue; }
                    if (parameterType != (int)swParameterType_e.swParamTypeLength && parameterType != (int)swParameterType_e.swParamTypeAngle) continue;
                    if (!Finite(value)) continue;
                    // DependencyPath stays null for the owner and its sketches and becomes a JSON
                    // array of feature references for dimensions reached through dependencies.
                    if (seen.Add(dimension.FullName)) result.Add(new ProbeDimension { Owner = feature, Dimension = dimension, Display = display, Kind = parameterType == (int)swParameterType_e.swParamTypeAngle ? (int)swParameterType_e.swParamTypeAngle : (int)swParameterType_e.swParamTypeLength, DependencyPath = dependencyPath == null ? null : new JsonValue.Array(dependencyPath.Select(item => (JsonValue)InspectionFeatureReference(doc, item))) });
                    // Only features of this type name whose specific feature is a WizardHole get a
                    // native name, display type and point identity, which
                    // RefreshAdvancedProbeDimension later checks.
                    var point = feature.GetTypeName2() == "CavityMetricGeneralHoleWzd" ? feature.GetSpecificFeature2() as WizardHole : null;
                    // The point identity is looked up on the most recently added entry and the
                    // three fields are set only when a single attached location point is found.
                    string nativeName; if (point != null && (nativeName = OwnedProbeDimensionName(feature, display)) != null) { var identity = OwnedProbeDimensionPoint(feature, result[result.Count - 1]); if (identity != null) { result[result.Count - 1].NativeName = nativeName; result[result.Count - 1].DisplayType = display.Type2; result[result.Count - 1].PointIdentity = identity; } }
                }
            }

            void addDependencies(IFeature feature, List<IFeature> ancestors)
            {
                // A feature already on the ancestor path is not revisited, which stops cycles
                // through definition references.
                if (ancestors.OfType<IFeature>().Any(item => item.Name == feature.Name)) return;
                foreach (object value in SwCom.Objs(feature.GetDefinition()))
                {
                    // Definition members that are sketches, or dimensions belonging to a sketch,
                    // lead to that sketch's feature; other features lead through their specific
                    // feature.
                    ISketch sketch = value as ISketch ?? (value as IDimension)?.GetSketch();
                    IFeature source = sketch as IFeature ?? (value as IFeature)?.GetSpecificFeature2() as IFeature;
                    if (source == null) continue;
                    var next = new List<IFeature>();
                    // Each branch gets its own copy of the path so sibling branches do not see
                    // each other's ancestors.
                    foreach (IFeature item in ancestors) next.Add(item);
                    next.Add(feature);
                    if (sketch != null) addDependencies(source, next);
                    add(source, next);
                    // For reference planes the plane's own referenced features are followed as
                    // well; when reached through a sketch, only if the sketch's select ID string
                    // equals the source name.
                    if ((sketch == null || sketch.GetSelectByIDString() == source.Name) && source.GetTypeName2() == "Reference") foreach (var selected in SwCom.Objs((source.GetSpecificFeature2() as RefPlane)?.GetReferences()).OfType<IFeature>()) addDependencies(selected, next);
                }
            }
        }

        /// <summary>
        /// Builds expected probe values from an exported definition, keyed by field path. Kinds
        /// other than advanced_hole contribute native property lengths, angles and, outside
        /// hole_wizard, counts; hole_wizard and advanced_hole contribute sketch positions;
        /// hole_wizard may add a profile head clearance.
        /// </summary>
        private static Dictionary<string, NativeProbeField> NativeProbeFields(JsonValue.Object definition)
        {
            var result = new Dictionary<string, NativeProbeField>(StringComparer.Ordinal);
            string kind = definition.Get("definition_kind").AsString();
            bool wizard = kind == "hole_wizard", thread = kind == "advanced_hole";

            JsonValue properties;
            if (!thread && definition.TryGet("native_properties", out properties) && properties is JsonValue.Object properties0)
            {
                Add(wizard ? WizardLengthProperties : ThreadLengthProperties, 0);
                Add(wizard ? WizardAngleProperties : ThreadAngleProperties, 1);
                // Revolutions and NumberOfStarts are added with parameter type 2 for every kind
                // except hole_wizard in this branch.
                if (!wizard) Add(new[] { "Revolutions", "NumberOfStarts" }, 2);
                JsonValue typeValue;
                // For Type 10 or 43, Type and a finite EndCondition are recorded as qualifier
                // fields with ParameterType -1 rather than a SolidWorks parameter type.
                if (wizard && properties0.TryGet("Type", out typeValue) && typeValue is JsonValue.Number && (((JsonValue.Number)typeValue).Value == 10 || ((JsonValue.Number)typeValue).Value == 43)) { result["qualifier.Type"] = new NativeProbeField { Value = ((JsonValue.Number)typeValue).Value, ParameterType = -1 }; JsonValue endValue; if (properties0.TryGet("EndCondition", out endValue) && endValue is JsonValue.Number && Finite(((JsonValue.Number)endValue).Value)) result["qualifier.EndCondition"] = new NativeProbeField { Value = ((JsonValue.Number)endValue).Value, ParameterType = -1 }; }
                if (wizard && properties0.TryGet("Type", out typeValue) && typeValue is JsonValue.Number && ((JsonValue.Number)typeValue).Value == 15) AddThroughCounterboreQualifiers(properties0, result);
                // For Type 10 with EndCondition 0, Type 14, or Type 15 with a far-side source, a
                // finite non-negative HeadClearance is attached to the CounterBoreDepth field, if
                // that field was added, for use by CounterboreDepthProbeAgrees.
                if (wizard && properties0.TryGet("Type", out typeValue) && typeValue is JsonValue.Number && (((JsonValue.Number)typeValue).Value == 10 || ((JsonValue.Number)typeValue).Value == 14 || (((JsonValue.Number)typeValue).Value == 15 && IsThroughCounterboreFarSource(properties0))) && (((JsonValue.Number)typeValue).Value != 10 || (properties0.TryGet("EndCondition", out var end) && end is JsonValue.Number && ((JsonValue.Number)end).Value == 0))) { JsonValue clearance; if (properties0.TryGet("HeadClearance", out clearance) && clearance is JsonValue.Number && Finite(((JsonValue.Number)clearance).Value) && ((JsonValue.Number)clearance).Value >= 0 && result.TryGetValue("native_properties.CounterBoreDepth", out var depth)) depth.CounterboreHeadClearanceSi = ((JsonValue.Number)clearance).Value; }
            }
            JsonValue positions;
            if ((wizard || thread) && definition.TryGet("positions", out positions) && positions is JsonValue.Array positions0)
            {
                foreach (JsonValue.Object item in positions0.Items)
                {
                    JsonValue feature, identity, sketch;
                    // Entries lacking a string sketch feature name, a string id or an array
                    // sketch_mm are skipped.
                    if (!item.TryGet("sketch_feature_name", out feature) || !(feature is JsonValue.String) || !item.TryGet("id", out identity) || !(identity is JsonValue.String) || !item.TryGet("sketch_mm", out sketch) || !(sketch is JsonValue.Array)) continue;
                    var point = sketch as JsonValue.Array;
                    if (point == null || point.Items.Count != 3) continue;
                    // Each finite coordinate becomes a length field keyed by the JSON-written
                    // feature name, id and axis, scaled by MToMm; a repeated key throws because
                    // the two points could not be told apart.
                    for (int index = 0; index < 3; index++) if (point.Items[index] is JsonValue.Number && Finite(((JsonValue.Number)point.Items[index]).Value)) { string axis = new[] { "x", "y", "z" }[index], key = "position:" + Json.Write(feature).TrimEnd('\r', '\n') + ":" + Json.Write(identity).TrimEnd('\r', '\n') + ":" + axis; if (result.ContainsKey(key)) throw new NotSupportedException("ambiguous native point identity in Wizard positions"); result.Add(key, new NativeProbeField { Kind = "position", PointId = identity.AsString(), SketchFeatureName = feature.AsString(), Axis = axis, Value = ((JsonValue.Number)point.Items[index]).Value, ParameterType = (int)swParameterType_e.swParamTypeLength, ScaleFromSi = MToMm }); }
                }
            }

            // The profile head clearance is optional: if measuring fails with one of these
            // exceptions the field is simply left out. ScaleFromSi is 1 here, unlike positions.
            if (wizard) try { var geometry = NativeWizardProfileGeometry.Measure(definition); result.Add("profile_dimensions.HeadClearance", new NativeProbeField { Kind = "profile_dimension", Role = "HeadClearance", ProfileReference = geometry.ProfileReference, Value = geometry.HeadClearanceSi, ParameterType = (int)swParameterType_e.swParamTypeLength, ScaleFromSi = 1 }); } catch (Exception error) when (error is NotSupportedException || error is JsonError || error is InvalidCastException) { }
            return result;

            // Lengths are added only when a nonzero storage sign is known, with DrillDepth taking
            // its sign from the thread distance rule; angles and counts are added without a sign.
            void Add(string[] names, int parameterType)
            {
                foreach (string name in names) { JsonValue value; int sign = 0; if (properties0.TryGet(name, out value) && value is JsonValue.Number && Finite(((JsonValue.Number)value).Value) && (parameterType != (int)swParameterType_e.swParamTypeLength || (sign = name == "DrillDepth" ? NativeThreadDistanceProbeSign(properties0) : NativeProbeStorageSign(name)) != 0)) result.Add("native_properties." + name, parameterType == (int)swParameterType_e.swParamTypeLength ? new NativeProbeField { Value = ((JsonValue.Number)value).Value, ParameterType = parameterType, StorageSign = sign } : new NativeProbeField { Value = ((JsonValue.Number)value).Value, ParameterType = parameterType }); }
            }
        }

        /// <summary>
        /// Checks that the profile feature named by a base64 persistent reference still maps to the
        /// same reference bytes, owns exactly one display dimension that is the probe's dimension,
        /// and that looking that dimension up by name returns the same object. Returns false
        /// instead of throwing.
        /// </summary>
        private bool ProfileDimensionOwnerAgrees(IModelDoc2 doc, ProbeDimension item, JsonValue.Object definition, string profileReference)
        {
            int status; IFeature owner = doc.Extension.GetObjectByPersistReference3(Convert.FromBase64String(profileReference), out status) as IFeature;
            if (status != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || owner == null || !Convert.FromBase64String(profileReference).SequenceEqual(doc.Extension.GetPersistReference3(owner) as byte[] ?? new byte[0])) return false;
            int matches = 0, count = 0; var identities = new HashSet<IntPtr>();
            // The IUnknown pointer gives a COM identity that detects a display returned twice; it
            // is released at once since only its value is compared, and more than 128 displays
            // returns false.
            for (IDisplayDimension display = owner.GetFirstDisplayDimension() as IDisplayDimension; display != null; display = owner.GetNextDisplayDimension(display) as IDisplayDimension) { if (++count > 128) return false; IntPtr raw = Marshal.GetIUnknownForObject(display); try { if (!identities.Add(raw)) return false; } finally { Marshal.Release(raw); } IDimension dimension = display.GetDimension2(0); if (dimension != null && dimension.FullName == item.Dimension.FullName && _sw.IsSame(dimension, item.Dimension) == 1) matches++; }
            IDimension exact = doc.Parameter(EquationText.DimensionTarget(item.Dimension.FullName)) as IDimension;
            return matches == 1 && exact != null && _sw.IsSame(exact, item.Dimension) == 1;
        }

        /// <summary>
        /// Finds the single sketch owned by the wizard feature that holds none of the hole location
        /// points. Every position must resolve through its base64 persistent reference to a sketch
        /// point; any failure, repeated child, repeated sketch or location sketch outside the owner
        /// gives null.
        /// </summary>
        private ISketch WizardProbeGeometrySketch(IModelDoc2 doc, IFeature owner, JsonValue.Object definition)
        {
            if (_sw == null || !definition.TryGet("positions", out var value) || !(value is JsonValue.Array positions) || positions.Items.Count == 0) return null;
            var locations = new List<ISketch>();
            foreach (JsonValue item in positions.Items)
            {
                var point = item as JsonValue.Object;
                JsonValue reference;
                if (point == null || !point.TryGet("persistent_reference", out reference) || !(reference is JsonValue.String)) return null;
                byte[] bytes;
                try { bytes = Convert.FromBase64String(((JsonValue.String)reference).Value); } catch (FormatException) { return null; }
                int status;
                var entity = doc.Extension.GetObjectByPersistReference3(bytes, out status) as ISketchPoint;
                if (status != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || entity == null) return null;
                var sketch = entity.GetSketch();
                if (sketch == null) return null;
                // Location sketches are deduplicated by COM identity, so several points on one
                // sketch count once.
                if (!locations.Any(item1 => _sw.IsSame(item1, sketch) == 1)) locations.Add(sketch);
            }
            var owned = new List<ISketch>();
            var features = new List<IFeature>();
            for (var child = owner.GetFirstSubFeature() as IFeature; child != null; child = child.GetNextSubFeature() as IFeature)
            {
                if (features.Any(item => item.Name == child.Name)) return null;
                features.Add(child);
                var specific = child.GetSpecificFeature2();
                if (specific is ISketch sketch)
                {
                    if (owned.Any(item => _sw.IsSame(item, sketch) == 1)) return null;
                    owned.Add(sketch);
                }
            }
            if (locations.Any(sketch => !owned.Any(x => _sw.IsSame(x, sketch) == 1))) return null;
            // Example: owned sketches A and B with location sketch A leave only B, which is
            // returned; zero or two leftovers give null.
            ISketch[] found = owned.Where(sketch => !locations.Any(x => _sw.IsSame(x, sketch) == 1)).ToArray();
            return found.Length == 1 ? found[0] : null;
        }

        /// <summary>
        /// True only when the dimension has attached entities and every one is a sketch segment or
        /// point on the given sketch; any other entity, or an entity on another sketch, gives
        /// false.
        /// </summary>
        private bool DimensionIsOnWizardGeometrySketch(IDisplayDimension display, ISketch geometry)
        {
            if (geometry == null || !(display?.GetAnnotation() is IAnnotation annotation)) return false;
            object[] entities = SwCom.Objs(annotation.GetAttachedEntities3());
            if (entities.Length == 0) return false;
            foreach (object item in entities)
            {
                ISketch sketch = (item as ISketchSegment)?.GetSketch() ?? (item as ISketchPoint)?.GetSketch();
                if (sketch == null || _sw.IsSame(sketch, geometry) != 1) return false;
            }
            return true;
        }

        /// <summary>
        /// The step is 10% of the magnitude, e.g. 0.02 gives 0.002; near-zero values fall back to
        /// 0.0001 for lengths, one degree in radians for angles and 1 otherwise. Ordinary wizard
        /// geometry lengths are then capped at MmToM.
        /// </summary>
        private static double NativeDimensionProbeDelta(double original, int parameterType, bool wizard, bool geometryDimension, bool specialProtocol)
        {
            double delta = Math.Abs(original) * .1;
            if (delta <= 1e-8) delta = parameterType == (int)swParameterType_e.swParamTypeLength ? .0001 : parameterType == (int)swParameterType_e.swParamTypeAngle ? Math.PI / 180 : 1;
            if (wizard && parameterType == (int)swParameterType_e.swParamTypeLength && geometryDimension && !specialProtocol) delta = Math.Min(delta, MmToM);
            return delta;
        }

        /// <summary>
        /// Requires source to equal original times scale, and the positive and negative readings to
        /// differ from source by plus and minus delta times scale.
        /// </summary>
        private static bool ProbeResponseAgrees(double original, double delta, double source, double positive, double negative, double scale) => Finite(delta) && delta > 0 && Near(source, original * scale) && Near(positive - source, delta * scale) && Near(negative - source, -delta * scale);

        /// <summary>
        /// Counterbore depth is read net of head clearance: clearance must be identical across all
        /// three readings, original must equal source plus clearance, and each reading plus
        /// clearance must land on original ± delta. Example: original 0.008, clearance 0.001,
        /// source 0.007, delta 0.0008 need positive 0.0078 and negative 0.0062.
        /// </summary>
        private static bool CounterboreDepthProbeAgrees(double original, double delta, double source, double positive, double negative, double clearance, double positiveClearance, double negativeClearance) => Finite(clearance) && clearance >= 0 && Finite(delta) && delta > 0 && Near(clearance, positiveClearance) && Near(clearance, negativeClearance) && Near(original, source + clearance) && Near(positive + clearance, original + delta) && Near(negative + clearance, original - delta);

        /// <summary>
        /// Does not compare source with original, only the signed shift; scale must be MToMm or its
        /// negation, so an axis reading opposite to the dimension still passes.
        /// </summary>
        private static bool PositionProbeResponseAgrees(double original, double delta, double source, double positive, double negative, double scale) => Finite(original) && Finite(source) && Finite(positive) && Finite(negative) && Finite(delta) && delta > 0 && (scale == MToMm || scale == -MToMm) && Near(positive - source, delta * scale) && Near(negative - source, -delta * scale);

        /// <summary>
        /// Passes the two remaining options of SetProbeDimensionValue as false and null.
        /// </summary>
        private void SetProbeDimension(IModelDoc2 doc, IDimension dimension, double value, EquationProbeSource equation = null, bool restore = false)
        {
            SetProbeDimensionValue(doc, dimension, value, equation, restore, false, null);
        }

        /// <summary>
        /// For signed coordinate distances the readback is compared with the magnitude of the
        /// request, so a request of -0.005 must read back 0.005.
        /// </summary>
        private static bool ProbeDimensionReadbackAgrees(double actual, double requested, bool signedCoordinateDistance) => Near(actual, signedCoordinateDistance ? Math.Abs(requested) : requested);
    }
}
