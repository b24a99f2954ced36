/*
 * Builds countersink diameter bindings for SolidWorks hole features from causal probe
 * observations, and drives derived coordinate dimensions through local equations.
 * AddCoupledCountersinkBindings first screens the feature definition with
 * IsQualifiedCountersinkSource. It then tests every captured state vector of a candidate diameter
 * dimension with CountersinkVectorAgrees, plus the blind or through-far coupling checks, and
 * stages one binding with evidence per surviving candidate. ProbeEquationSources maps local
 * equations to the dimensions they assign. SetDerivedCoordinateProbeValue moves such a dimension
 * by rewriting a zero-valued global helper equation, rebuilding and checking the readback, and
 * restores it by writing the helper's text back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        /// <summary>
        /// Passes only when the source vector has qualifier.Type 10 or 43, EndCondition 0, a finite
        /// positive HoleDepth and a finite DrillAngle, and every state row repeats that type and
        /// EndCondition 0 with near-equal depth and angle. A null row fails, while an empty states
        /// sequence passes because All is true on no elements.
        /// </summary>
        static bool BlindCouplingStatesAgree(Dictionary<string, double> source, IEnumerable<Dictionary<string, double>> states)
        {
            double type, depth, angle;
            if (source == null || !source.TryGetValue("qualifier.Type", out type) ||
                ((type != 10.0 && type != 43.0) || (!source.TryGetValue("qualifier.EndCondition", out double end) || end != 0.0 ||
                !source.TryGetValue("native_properties.HoleDepth", out depth) || !Finite(depth) || depth <= 0.0 ||
                !source.TryGetValue("native_properties.DrillAngle", out angle) || !Finite(angle)))) return false;
            // Type and EndCondition are compared exactly, while depth and angle use the Near
            // tolerance against the source values.
            return states.All(row => row != null && row.TryGetValue("qualifier.Type", out double rowType) && rowType == type &&
                row.TryGetValue("qualifier.EndCondition", out double rowEnd) && rowEnd == 0.0 &&
                row.TryGetValue("native_properties.HoleDepth", out double rowDepth) && Near(rowDepth, depth) &&
                row.TryGetValue("native_properties.DrillAngle", out double rowAngle) && Near(rowAngle, angle));
        }
        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException if either field is absent; in
        /// AddCoupledCountersinkBindings every reading passed here has already passed
        /// BlindCouplingStatesAgree, which requires both keys.
        /// </summary>
        static void AddBlindCouplingSample(JsonValue.Object row, Dictionary<string, double> values)
        {
            row.Add("hole_depth_si", N(values["native_properties.HoleDepth"]));
            row.Add("drill_angle_si", N(values["native_properties.DrillAngle"]));
        }
        /// <summary>
        /// Puts source and restored depth and angle side by side; both vectors were among the
        /// states checked by BlindCouplingStatesAgree, so all four keys exist.
        /// </summary>
        static void AddBlindCouplingEvidence(JsonValue.Object row, Dictionary<string, double> source, Dictionary<string, double> restored)
        {
            row.Add("source_hole_depth_si", N(source["native_properties.HoleDepth"]));
            row.Add("restored_hole_depth_si", N(restored["native_properties.HoleDepth"]));
            row.Add("source_drill_angle_si", N(source["native_properties.DrillAngle"]));
            row.Add("restored_drill_angle_si", N(restored["native_properties.DrillAngle"]));
        }
        /// <summary>
        /// Screens the raw definition JSON before any probe data is read; any missing, non-object
        /// or non-numeric property returns false instead of throwing.
        /// </summary>
        static bool IsQualifiedCountersinkSource(JsonValue.Object definition)
        {
            if (!definition.TryGet("native_properties", out var propertiesValue) || !(propertiesValue is JsonValue.Object properties)) return false;
            if (!properties.TryGet("Type", out var typeValue) || !(typeValue is JsonValue.Number type)) return false;
            // Types 43 and 44 are accepted directly; type 45 only when
            // IsThroughCountersinkFarSource also accepts the properties.
            if (type.Value != 43.0 && type.Value != 44.0 && !(type.Value == 45.0 && IsThroughCountersinkFarSource(properties))) return false;
            if (type.Value == 43.0)
            {
                // Type 43 additionally needs EndCondition 0, a finite positive HoleDepth and a
                // finite DrillAngle, the same fields BlindCouplingStatesAgree later checks on
                // every probe state.
                if (!properties.TryGet("EndCondition", out var endValue) || !(endValue is JsonValue.Number end) || end.Value != 0.0) return false;
                if (!properties.TryGet("HoleDepth", out var depthValue) || !(depthValue is JsonValue.Number depth) || !Finite(depth.Value) || depth.Value <= 0.0) return false;
                if (!properties.TryGet("DrillAngle", out var angleValue) || !(angleValue is JsonValue.Number angle) || !Finite(angle.Value)) return false;
            }
            // Every accepted type needs HeadClearanceType 0, a finite non-negative HeadClearance,
            // a finite positive CounterSinkDiameter and a CounterSinkAngle strictly between 0 and
            // π radians.
            if (!properties.TryGet("HeadClearanceType", out var clearanceTypeValue) || !(clearanceTypeValue is JsonValue.Number clearanceType) || clearanceType.Value != 0.0) return false;
            if (!properties.TryGet("HeadClearance", out var clearanceValue) || !(clearanceValue is JsonValue.Number clearance) || !Finite(clearance.Value) || clearance.Value < 0.0) return false;
            if (!properties.TryGet("CounterSinkDiameter", out var diameterValue) || !(diameterValue is JsonValue.Number diameter) || !Finite(diameter.Value) || diameter.Value <= 0.0) return false;
            if (!properties.TryGet("CounterSinkAngle", out var angleValue2) || !(angleValue2 is JsonValue.Number countersinkAngle) || !Finite(countersinkAngle.Value) || countersinkAngle.Value <= 0.0 || countersinkAngle.Value >= Math.PI) return false;
            return true;
        }
        /// <summary>
        /// ToDictionary throws ArgumentException if NativeProbeFields yields the same key twice.
        /// </summary>
        static Dictionary<string, double> CountersinkProbeVector(JsonValue.Object definition, List<ProbeDimension> dimensions)
        {
            var values = NativeProbeFields(definition).ToDictionary(item => item.Key, item => item.Value.Value);
            AddCountersinkVector(values, definition, dimensions);
            return values;
        }
        /// <summary>
        /// Adds qualifier.Type and qualifier.HeadClearanceType, the through-far qualifiers for type
        /// 45, and one "dimension.&lt;NativeName&gt;" entry per dimension holding its SystemValue.
        /// A missing or non-finite value throws NotSupportedException rather than leaving a gap in
        /// the vector.
        /// </summary>
        static void AddCountersinkVector(Dictionary<string, double> values, JsonValue.Object definition, List<ProbeDimension> dimensions)
        {
            // The cast throws InvalidCastException if native_properties is not a JSON object.
            var native = (JsonValue.Object)definition.Get("native_properties");
            foreach (string key in new[] { "Type", "HeadClearanceType" })
            {
                if (!native.TryGet(key, out var value) || !(value is JsonValue.Number number) || !Finite(number.Value)) throw new NotSupportedException("countersink qualifier getter unavailable");
                values["qualifier." + key] = number.Value;
            }
            if (((JsonValue.Number)native.Get("Type")).Value == 45.0) AddThroughCountersinkQualifiers(native, values);
            foreach (var dimension in dimensions)
            {
                // A FullName that no longer equals the recorded NativeName means the object now
                // answers for a different dimension, so its value cannot be filed under the
                // recorded key.
                if (dimension.Dimension.FullName != dimension.NativeName) throw new NotSupportedException("countersink dimension native identity changed during intervention");
                double value = dimension.Dimension.SystemValue;
                if (!Finite(value)) throw new NotSupportedException("countersink display vector getter unavailable");
                // Keys use NativeName, matching the "dimension." lookups in
                // CountersinkVectorAgrees and AddCoupledCountersinkBindings; a repeated name
                // overwrites the earlier entry.
                values["dimension." + dimension.NativeName] = value;
            }
        }
        /// <summary>
        /// Checks one state against display diameter = field diameter + 2·h·tan(angle/2), with h
        /// the fixed head clearance. Example: field diameter 0.010 m, h 0.001 m and angle π/2 give
        /// tan(π/4) = 1, so the display dimension must read 0.012 m. The type must equal actualType
        /// exactly, HeadClearanceType must be 0, HeadClearance must be near h, and the display
        /// angle must be near the field angle.
        /// </summary>
        static bool CountersinkVectorAgrees(Dictionary<string, double> values, string diameter, string angle, double h, int actualType)
        {
            bool TryRead(string key, out double value)
            {
                return values.TryGetValue(key, out value);
            }
            // A missing key or a field angle outside (0, π) rejects the state before the formula
            // runs, so Math.Tan only sees half-angles in (0, π/2), where the tangent is finite and
            // positive.
            if (!TryRead("qualifier.Type", out double type) || type != actualType ||
                !TryRead("qualifier.HeadClearanceType", out double clearanceType) || clearanceType != 0.0 ||
                !TryRead("native_properties.HeadClearance", out double clearance) || !Near(clearance, h) ||
                !TryRead("native_properties.CounterSinkDiameter", out double fieldDiameter) ||
                !TryRead("native_properties.CounterSinkAngle", out double fieldAngle) || fieldAngle <= 0.0 || fieldAngle >= Math.PI ||
                !TryRead("dimension." + diameter, out double displayDiameter) ||
                !TryRead("dimension." + angle, out double displayAngle)) return false;
            return fieldDiameter > 0.0 && Near(displayAngle, fieldAngle) &&
                Near(displayDiameter, fieldDiameter + 2.0 * h * Math.Tan(fieldAngle / 2.0));
        }
        /// <summary>
        /// Adds at most one CounterSinkDiameter binding, whose dimension is the countersink display
        /// diameter derived through the angle and head clearance. Returns without change when the
        /// source is not qualified, the bindings array is missing, the angle is not bound by
        /// exactly one binding and observed by exactly one observation, the head clearance is
        /// unusable, or the angle's identity does not match.
        /// </summary>
        static void AddCoupledCountersinkBindings(JsonValue.Object feature, JsonValue.Object definition, JsonValue.Array identities, List<CountersinkProbeObservation> observations)
        {
            if (!IsQualifiedCountersinkSource(definition)) return;
            if (!definition.TryGet("native_dimension_bindings", out var valueBindings) || !(valueBindings is JsonValue.Array bindings)) return;
            // Cast throws InvalidCastException if any binding item is not an object; zero or
            // several angle bindings leave the angle dimension ambiguous, so the method returns.
            var angleBindings = bindings.Items.Cast<JsonValue.Object>().Where(row => row.TryGet("property", out var id) && id.AsString() == "CounterSinkAngle").ToArray();
            if (angleBindings.Length != 1) return;
            string angleName = angleBindings[0].Get("dimension_name").AsString();
            var angleObservations = observations.Where(o => o.Name == angleName).ToArray();
            if (angleObservations.Length != 1) return;
            CountersinkProbeObservation angle = angleObservations[0];
            var source = (JsonValue.Object)definition.Get("native_properties");
            // h comes from the source definition and stays fixed; every probe state must reproduce
            // it within Near.
            if (!(source.Get("HeadClearance") is JsonValue.Number fixedClearance) || !Finite(fixedClearance.Value) || fixedClearance.Value < 0.0) return;
            double h = fixedClearance.Value;
            if (!CountersinkIdentityMatches(identities, feature, angleName)) return;
            var pending = new List<Tuple<CountersinkProbeObservation, JsonValue.Object>>();
            // Each other observation of this feature whose name matches its full name is a
            // possible display-diameter dimension.
            foreach (var diameter in observations.Where(o => o.Name != angleName && NamesMatch(feature.Get("name").AsString(), o.Feature) && NamesMatch(o.Name, o.FullName)))
            {
                if (!CountersinkIdentityMatches(identities, feature, diameter.Name)) continue;
                // Joins the source and restored states of both probes with all their readings; one
                // state that breaks the relation drops the candidate.
                var probeStates = new[] { diameter.Source, diameter.Restored, angle.Source, angle.Restored }
                    .Concat(diameter.Readings).Concat(angle.Readings).ToArray();
                // The int cast of the type is exact here because the qualifying types are the
                // whole numbers 43, 44 and 45.
                if (probeStates.Any(state => !CountersinkVectorAgrees(state, diameter.Name, angleName, h, (int)source.Get("Type").AsNumber())))
                    continue;
                bool blind = ((JsonValue.Number)source.Get("Type")).Value == 43.0;
                if (blind && !BlindCouplingStatesAgree(diameter.Source, probeStates)) continue;
                // Type 45 also checks the coupling across all states, and checks the diameter's
                // restored state and both angle states against the diameter's source.
                bool throughFar = ((JsonValue.Number)source.Get("Type")).Value == 45.0;
                if (throughFar && (!ThroughCountersinkCouplingStatesAgree(diameter.Source, probeStates, diameter.Name, angleName)
                    || !ThroughCountersinkRestorationAgrees(diameter.Source, new[] { diameter.Restored, angle.Source, angle.Restored }))) continue;
                double sourceAngle = diameter.Source["native_properties.CounterSinkAngle"];
                double sourceDiameter = diameter.Source["native_properties.CounterSinkDiameter"];
                // The recorded originals must match the source vector, and the angle readings must
                // respond to the angle delta. Readings[0] and [1] are the +delta and −delta
                // probes, so each observation needs at least two readings or the indexer throws.
                if (!Near(diameter.Original, diameter.Source["dimension." + diameter.Name]) ||
                    !Near(angle.Original, sourceAngle) ||
                    !ProbeResponseAgrees(angle.Original, angle.Delta, sourceAngle, angle.Readings[0]["native_properties.CounterSinkAngle"], angle.Readings[1]["native_properties.CounterSinkAngle"], 1.0))
                    continue;
                // In diameter readings the display and field diameters must shift by the same
                // signed delta while the angle stays put, as the relation predicts with h and
                // angle fixed. For example, display 0.012 with delta 0.0005 must read 0.0125, and
                // field 0.010 must read 0.0105. In angle readings the display diameter must stay
                // at its original while the angle display moves.
                bool complete = true;
                for (int i = 0; i < 2; i++)
                {
                    double expectedSign = i == 0 ? 1.0 : -1.0;
                    var sample = diameter.Readings[i];
                    var angleSample = angle.Readings[i];
                    complete &= Near(sample["dimension." + diameter.Name], diameter.Original + expectedSign * diameter.Delta) &&
                        Near(sample["native_properties.CounterSinkAngle"], sourceAngle) &&
                        Near(sample["native_properties.CounterSinkDiameter"], sourceDiameter + expectedSign * diameter.Delta) &&
                        Near(angleSample["dimension." + diameter.Name], diameter.Original) &&
                        Near(angleSample["dimension." + angleName], angle.Original + expectedSign * angle.Delta);
                }
                // One failed direction drops the candidate before any JSON is built.
                if (!complete) continue;
                var evidence = new JsonValue.Object();
                evidence.Add("kind", S("causal_probe"));
                evidence.Add("source_value_si", N(diameter.Original));
                evidence.Add("source_field_value", N(sourceDiameter));
                // Restored values come from diameter.Restored, which already passed
                // CountersinkVectorAgrees, so its head clearance and angle lie within Near of h
                // and the source relation.
                evidence.Add("restored_value_si", N(diameter.Restored["dimension." + diameter.Name]));
                evidence.Add("restored_field_value", N(diameter.Restored["native_properties.CounterSinkDiameter"]));
                evidence.Add("source_head_clearance_si", N(h));
                evidence.Add("restored_head_clearance_si", N(diameter.Restored["native_properties.HeadClearance"]));
                evidence.Add("source_angle_si", N(sourceAngle));
                evidence.Add("restored_angle_si", N(diameter.Restored["native_properties.CounterSinkAngle"]));
                var samples = new JsonValue.Array();
                var angleSamples = new JsonValue.Array();
                for (int i = 0; i < 2; i++)
                {
                    var sample = diameter.Readings[i];
                    var angleSample = angle.Readings[i];
                    var diameterSample = new JsonValue.Object();
                    diameterSample.Add("value_si", N(sample["dimension." + diameter.Name]));
                    diameterSample.Add("field_value", N(sample["native_properties.CounterSinkDiameter"]));
                    diameterSample.Add("angle_si", N(sample["native_properties.CounterSinkAngle"]));
                    diameterSample.Add("head_clearance_si", N(sample["native_properties.HeadClearance"]));
                    samples.Add(diameterSample);
                    var angleSampleRecord = new JsonValue.Object();
                    angleSampleRecord.Add("value_si", N(angleSample["dimension." + angleName]));
                    // In angle samples field_value holds CounterSinkDiameter, which changes with
                    // the angle while the display diameter stays at its original.
                    angleSampleRecord.Add("field_value", N(angleSample["native_properties.CounterSinkDiameter"]));
                    angleSampleRecord.Add("display_diameter_si", N(angleSample["dimension." + diameter.Name]));
                    angleSampleRecord.Add("head_clearance_si", N(angleSample["native_properties.HeadClearance"]));
                    angleSamples.Add(angleSampleRecord);
                }
                // The blind and through-far helpers add type-specific fields to sample objects 0
                // and 1, which the loop above has already created in that order.
                if (blind)
                {
                    AddBlindCouplingEvidence(evidence, diameter.Source, diameter.Restored);
                    for (int i = 0; i < 2; i++)
                    {
                        AddBlindCouplingSample((JsonValue.Object)samples.Items[i], diameter.Readings[i]);
                        AddBlindCouplingSample((JsonValue.Object)angleSamples.Items[i], angle.Readings[i]);
                    }
                }
                if (throughFar)
                {
                    AddThroughCountersinkEvidence(evidence, diameter.Source, diameter.Restored);
                    for (int i = 0; i < 2; i++)
                    {
                        AddThroughCountersinkSample((JsonValue.Object)samples.Items[i], diameter.Readings[i]);
                        AddThroughCountersinkSample((JsonValue.Object)angleSamples.Items[i], angle.Readings[i]);
                    }
                }
                evidence.Add("samples", samples);
                evidence.Add("angle_samples", angleSamples);
                // The transform records the same relation CountersinkVectorAgrees enforces, naming
                // the angle dimension that supplies the angle.
                var transform = new JsonValue.Object();
                transform.Add("kind", S("countersink_diameter_plus_head_clearance_tangent"));
                transform.Add("head_clearance_si", N(h));
                transform.Add("angle_property", S("CounterSinkAngle"));
                transform.Add("angle_dimension_name", S(angleName));
                var binding = new JsonValue.Object();
                binding.Add("field", S("native_properties.CounterSinkDiameter"));
                binding.Add("dimension_name", S(diameter.Name));
                binding.Add("target_kind", S("property"));
                binding.Add("parameter_type", N(0.0));
                binding.Add("scale_from_si", N(1.0));
                binding.Add("property", S("CounterSinkDiameter"));
                binding.Add("dimension_transform", transform);
                binding.Add("evidence", evidence);
                if (diameter.Equation != null)
                {
                    binding.Add("source_equation", S(diameter.Equation.Text));
                    binding.Add("source_equation_disabled", new JsonValue.Bool(diameter.Equation.Disabled));
                }
                // Bindings are only staged; nothing is written until all candidates have been
                // examined.
                pending.Add(Tuple.Create(diameter, binding));
            }
            // Writes only when exactly one candidate survived and no CounterSinkDiameter binding
            // exists already. Two survivors are ambiguous and leave everything untouched. On
            // success the field name is appended to the observation record's bindings array, which
            // must be a JSON array or the cast throws, and the record is marked bound.
            if (pending.Count != 1 || bindings.Items.Cast<JsonValue.Object>().Any(row => row.TryGet("property", out var id) && id.AsString() == "CounterSinkDiameter")) return;
            bindings.Add(pending[0].Item2);
            ((JsonValue.Array)pending[0].Item1.Record.Get("bindings")).Add(S("native_properties.CounterSinkDiameter"));
            pending[0].Item1.Record.Set("status", S("bound"));
        }
        /// <summary>
        /// drivenState 2 is always driving; 1 counts only for a native dimension with a unique
        /// enabled equation; any other state is not driving.
        /// </summary>
        static bool NativeProbeDimensionIsDriving(int drivenState, bool native, bool uniqueEnabledEquation)
        {
            return drivenState == 2 || (drivenState == 1 && native && uniqueEnabledEquation);
        }
        /// <summary>
        /// Maps each dimension reference named on the left of a non-global equation to every
        /// equation assigning it. Example: "D1@Sketch1" = 10mm has its closing quote at index 11,
        /// so the name is D1@Sketch1 and the rest starts with '='. Text without a leading quote,
        /// with an empty name (closing quote at 1), without a closing quote (-1) or without a
        /// following '=' is skipped. Repeated targets accumulate in one list, keyed ordinally after
        /// DimensionReference.
        /// </summary>
        static Dictionary<string, List<EquationProbeSource>> ProbeEquationSources(IEquationMgr manager)
        {
            var result = new Dictionary<string, List<EquationProbeSource>>(StringComparer.Ordinal);
            // Disabled flags are read once and indexed by equation position.
            var disabled = SwEquationStates.ReadDisabled(manager);
            for (int index = 0; index < manager.GetCount(); index++)
            {
                if (manager.GlobalVariable[index]) continue;
                string text = manager.Equation[index];
                string trimmed = text.TrimStart();
                int quote = trimmed.StartsWith("\"", StringComparison.Ordinal) ? trimmed.IndexOf('"', 1) : -1;
                if (quote <= 1 || !trimmed.Substring(quote + 1).TrimStart().StartsWith("=", StringComparison.Ordinal)) continue;
                string name = DimensionReference(trimmed.Substring(1, quote - 1));
                if (!result.TryGetValue(name, out var sources))
                {
                    sources = new List<EquationProbeSource>();
                    result.Add(name, sources);
                }
                // Text keeps the untrimmed equation, because SetDerivedCoordinateProbeValue later
                // compares it exactly with the manager's current text.
                sources.Add(new EquationProbeSource { Manager = manager, Index = index, Text = text, Disabled = disabled[index], RestorationHelper = DirectDerivedProbeHelper(manager, text, disabled) });
            }
            return result;
        }
        /// <summary>
        /// Counts as local only when the manager neither links to a file nor has a file path.
        /// </summary>
        static bool NativeProbeUsesLocalEquations(IEquationMgr manager)
        {
            return !manager.LinkToFile && string.IsNullOrEmpty(manager.FilePath);
        }
        /// <summary>
        /// Takes the name from the recorded helper text, but reads the equation, value and disabled
        /// flag live from the manager at helper.Index.
        /// </summary>
        static JsonValue.Object DerivedProbeDriver(EquationProbeSource source)
        {
            var helper = source.RestorationHelper;
            var driver = new JsonValue.Object();
            driver.Add("name", S(DefinedName(helper.Text)));
            driver.Add("equation", S(source.Manager.get_Equation(helper.Index)));
            driver.Add("value_mm", N(source.Manager.get_Value(helper.Index)));
            driver.Add("disabled", new JsonValue.Bool(SwEquationStates.ReadDisabled(source.Manager)[helper.Index]));
            return driver;
        }
        /// <summary>
        /// Pairs the recorded helper text and value with the manager's live state. source_disabled
        /// is written as false because SetDerivedCoordinateProbeValue throws unless the helper was
        /// enabled.
        /// </summary>
        static JsonValue.Object DerivedProbeIntervention(EquationProbeSource source)
        {
            var helper = source.RestorationHelper;
            var result = new JsonValue.Object();
            result.Add("kind", S("derived_global_driver"));
            result.Add("name", S(DefinedName(helper.Text)));
            result.Add("source_equation", S(helper.Text));
            result.Add("source_value_mm", N(helper.Value));
            result.Add("source_disabled", new JsonValue.Bool(false));
            result.Add("restored_equation", S(source.Manager.get_Equation(helper.Index)));
            result.Add("restored_value_mm", N(source.Manager.get_Value(helper.Index)));
            result.Add("restored_disabled", new JsonValue.Bool(SwEquationStates.ReadDisabled(source.Manager)[helper.Index]));
            return result;
        }
        /// <summary>
        /// Passes no refresh callback, so the same dimension object is read after the rebuild.
        /// </summary>
        void SetDerivedCoordinateProbe(IModelDoc2 doc, IDimension dimension, double requestedSi, EquationProbeSource source, bool restore)
        {
            SetDerivedCoordinateProbeValue(doc, dimension, requestedSi, source, restore, null);
        }
        /// <summary>
        /// Moves a dimension by rewriting its global helper equation. The readback must show
        /// requestedSi after a probe and 0 after restore, which is the recorded helper value.
        /// Restore writes the helper's recorded text back.
        /// </summary>
        void SetDerivedCoordinateProbeValue(IModelDoc2 doc, IDimension dimension, double requestedSi, EquationProbeSource source, bool restore, Func<IDimension> refresh)
        {
            var manager = source.Manager;
            var helper = source.RestorationHelper;
            // Requires a helper recorded at zero, millimetre units, local equations, an unchanged
            // source equation that assigns this very dimension, and an enabled source.
            if (helper == null || helper.Value != 0.0 || !NativeProbeDocumentUsesMillimetres(doc) || !NativeProbeUsesLocalEquations(manager) || manager.Equation[source.Index] != source.Text || DimensionReference(dimension.FullName) != DefinedName(source.Text) || source.Disabled)
                throw new NotSupportedException("derived coordinate probe source is not exact local zero helper state");
            var initialStates = SwEquationStates.ReadDisabled(manager);
            // Both equations must be enabled now, and the helper must still be a global variable.
            if (initialStates[source.Index] || initialStates[helper.Index] || !manager.GlobalVariable[helper.Index])
                throw new NotSupportedException("derived coordinate probe source equations are not active");
            // A probe also requires the helper unchanged since recording; restore skips this
            // because the helper still holds the probe value.
            if (!restore && (manager.Equation[helper.Index] != helper.Text || !Near(manager.Value[helper.Index], helper.Value)))
                throw new NotSupportedException("derived coordinate helper source changed before intervention");
            // "R" with the invariant culture writes a '.' decimal separator and a value that
            // parses back exactly, followed by the mm unit that the millimetre check guarantees.
            string assigned = restore ? helper.Text : "\"" + DefinedName(helper.Text) + "\" = " + (requestedSi * MToMm).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "mm";
            manager.Equation[helper.Index] = assigned;
            manager.EvaluateAll();
            // EvaluateAll recomputes the equations before the rebuild; ForceRebuild3(false)
            // rebuilds the whole model, and a false result fails the check below.
            bool rebuilt = doc.ForceRebuild3(false);
            // The refresh callback replaces the dimension object after the rebuild; without it the
            // original object is read.
            if (refresh != null) dimension = refresh();
            var finalStates = SwEquationStates.ReadDisabled(manager);
            double expected = restore ? helper.Value : requestedSi * MToMm;
            // After writing, the source text must be untouched, the helper text must equal what
            // was written, both equations must stay enabled, and the helper and dimension must
            // both read the expected values.
            if (!rebuilt || manager.get_Equation(source.Index) != source.Text || manager.get_Equation(helper.Index) != assigned || finalStates[source.Index] || finalStates[helper.Index] || !Near(manager.get_Value(helper.Index), expected) || !ProbeDimensionReadbackAgrees(dimension.SystemValue, restore ? 0.0 : requestedSi, true))
            {
                // A failed restore raises SwExportFailure source_restore_failed, while a failed
                // probe raises NotSupportedException.
                if (restore)
                    throw new SwExportFailure("source_restore_failed", "derived coordinate probe could not restore its exact helper and dimension state");
                throw new NotSupportedException("derived coordinate helper intervention did not produce its requested signed value and distance magnitude");
            }
        }
        /// <summary>
        /// Compares the first element of GetUnits with swMM; an empty units array counts as not
        /// millimetres.
        /// </summary>
        static bool NativeProbeDocumentUsesMillimetres(IModelDoc2 doc)
        {
            var units = SwCom.Dbls(doc.GetUnits());
            return units.Length != 0 && units[0] == (double)swLengthUnit_e.swMM;
        }
    }
}
