/*
 * Records which model dimensions drive which native hole-feature values, and how those values
 * behave when the dimensions are changed. Advanced-hole flat elements are matched to dimensions by
 * checking observations taken before, during and after each dimension is nudged. The resulting
 * bindings and their evidence are written into the feature definition. Through-counterbore and
 * through-countersink features on the far side are checked by flattening their native properties
 * into string-keyed dictionaries, with flags stored as 1 or 0, and then requiring every state to
 * match except the fields being probed. CaptureNativeFeatureDimensionBindings checks that one
 * feature's persistent identity round-trips, narrows the baseline inspection to that feature, and
 * runs the shared dimension probing on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElveVel.Executor.Core;
using Object = ElveVel.Executor.Core.JsonValue.Object;
using Array = ElveVel.Executor.Core.JsonValue.Array;
using Number = ElveVel.Executor.Core.JsonValue.Number;
using Bool = ElveVel.Executor.Core.JsonValue.Bool;
using String = ElveVel.Executor.Core.JsonValue.String;
using SldWorks = SolidWorks.Interop.sldworks;
using SwConst = SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        /// <summary>
        /// Binds at most one dimension to each of Diameter and BlindDepth on the first near-side
        /// flat element, and records evidence for each binding made. Each property is handled on
        /// its own, so one can be bound while the other is skipped.
        /// </summary>
        private void AddAdvancedFlatBindings(Object definition, Array identities, List<AdvancedFlatProbeObservation> observations)
        {
            JsonValue existing;
            // Reuses any bindings array already on the definition so bindings added earlier are
            // kept; otherwise a new empty array is attached before the loop appends to it.
            if (!definition.TryGet("native_dimension_bindings", out existing))
            {
                existing = new Array();
                definition.Add("native_dimension_bindings", existing);
            }
            Array bindings = (Array)existing;
            foreach (string property in new[] { "Diameter", "BlindDepth" })
            {
                List<AdvancedFlatProbeObservation> candidates = new List<AdvancedFlatProbeObservation>();
                foreach (AdvancedFlatProbeObservation probe in observations)
                {
                    JsonValue current;
                    // Drops a probe unless the dimension is still a number near its original value
                    // in the source state and AdvancedFlatFixedAgree holds for the source,
                    // restored and every reading state for this property.
                    if (!probe.Source.Dimensions.TryGet(probe.Name, out current)
                        || !(current is Number)
                        || !Near(((Number)current).Value, probe.Original)
                        || !new[] { probe.Source, probe.Restored }.Concat(probe.Readings).ToArray().All(state => AdvancedFlatFixedAgree(probe.Source, state, property, probe.Name)))
                    {
                        continue;
                    }
                    // Readings[0] is the reading taken at original + delta and Readings[1] the one
                    // at original - delta, so at least two readings are required. For example,
                    // with original 0.01 and delta 0.001, the dimension must read 0.011 and 0.009,
                    // and it must return to 0.01 with unchanged elements once restored.
                    double value = AdvancedFlatNumber(probe.Source.Element, property);
                    if (!ProbeResponseAgrees(probe.Original, probe.Delta, value, AdvancedFlatNumber(probe.Readings[0].Element, property), AdvancedFlatNumber(probe.Readings[1].Element, property), 1)
                        || !Near(AdvancedFlatNumber(probe.Readings[0].Dimensions, probe.Name), probe.Original + probe.Delta)
                        || !Near(AdvancedFlatNumber(probe.Readings[1].Dimensions, probe.Name), probe.Original - probe.Delta)
                        || !Near(AdvancedFlatNumber(probe.Restored.Dimensions, probe.Name), probe.Original)
                        || !SameProbeValue(probe.Source.Elements, probe.Restored.Elements))
                    {
                        continue;
                    }
                    // Looks up the identity rows for this dimension name. A name matched by
                    // several rows is rejected as ambiguous, as is an owner of another parameter
                    // type or another profile.
                    Object[] owners = identities.Items.Cast<Object>()
                        .Where(row => row.Get("dimension_name").AsString() == probe.Name).ToArray();
                    JsonValue ownerReference;
                    if (owners.Length == 1 && AdvancedFlatNumber(owners[0], "parameter_type") == 0
                        && owners[0].TryGet("owner_profile_reference", out ownerReference)
                        && ownerReference.AsString() == probe.Source.ProfileReference)
                    {
                        candidates.Add(probe);
                    }
                }
                // Binding needs exactly one surviving probe; when none or several dimensions
                // qualify for this property, nothing is written for it.
                if (candidates.Count != 1)
                {
                    continue;
                }
                AdvancedFlatProbeObservation selected = candidates[0];
                // Each reading becomes one sample that pairs the dimension's SI value with the
                // element field value and the full element, dimension and position snapshots seen
                // at that moment.
                Array samples = new Array();
                foreach (AdvancedFlatProbeState reading in selected.Readings)
                {
                    Object sample = new Object();
                    sample.Add("value_si", NativeHoleNumber(AdvancedFlatNumber(reading.Dimensions, selected.Name)));
                    sample.Add("field_value", reading.Element.Get(property));
                    sample.Add("native_element", reading.Element);
                    sample.Add("native_elements", reading.Elements);
                    sample.Add("dimension_values", reading.Dimensions);
                    sample.Add("positions", reading.Positions);
                    sample.Add("profile_reference", S(reading.ProfileReference));
                    samples.Add(sample);
                }
                // Evidence holds the source and restored snapshots side by side so the return to
                // the original state can be checked later.
                Object evidence = new Object();
                evidence.Add("kind", S("causal_probe"));
                evidence.Add("source_value_si", NativeHoleNumber(selected.Original));
                evidence.Add("restored_value_si", NativeHoleNumber(AdvancedFlatNumber(selected.Restored.Dimensions, selected.Name)));
                evidence.Add("source_field_value", selected.Source.Element.Get(property));
                evidence.Add("restored_field_value", selected.Restored.Element.Get(property));
                evidence.Add("samples", samples);
                evidence.Add("source_native_element", selected.Source.Element);
                evidence.Add("restored_native_element", selected.Restored.Element);
                evidence.Add("source_native_elements", selected.Source.Elements);
                evidence.Add("restored_native_elements", selected.Restored.Elements);
                evidence.Add("source_dimension_values", selected.Source.Dimensions);
                evidence.Add("restored_dimension_values", selected.Restored.Dimensions);
                evidence.Add("source_positions", selected.Source.Positions);
                evidence.Add("restored_positions", selected.Restored.Positions);
                evidence.Add("source_profile_reference", S(selected.Source.ProfileReference));
                evidence.Add("restored_profile_reference", S(selected.Restored.ProfileReference));
                Object binding = new Object();
                // The field path names the property on the first near-side element, e.g.
                // "native_elements.near[0].Diameter"; the same string goes into the probe record's
                // bindings list below.
                string field = $"native_elements.near[0].{property}";
                binding.Add("field", S(field));
                binding.Add("target_kind", S("advanced_element"));
                binding.Add("side", S("near"));
                binding.Add("element_index", N(0));
                // Element index 0, element type 2, parameter type 0 and a scale of 1 are fixed for
                // every binding made here, so the field is read in SI units with no conversion.
                binding.Add("element_type", N(2));
                binding.Add("property", S(property));
                binding.Add("parameter_type", N(0));
                binding.Add("scale_from_si", N(1));
                binding.Add("dimension_name", S(selected.Name));
                binding.Add("owner_profile_reference", S(selected.Source.ProfileReference));
                binding.Add("evidence", evidence);
                // Only a dimension driven by an equation carries the equation text and its
                // disabled flag.
                if (selected.Equation != null)
                {
                    binding.Add("source_equation", S(selected.Equation.Text));
                    binding.Add("source_equation_disabled", new Bool(selected.Equation.Disabled));
                }
                bindings.Add(binding);
                ((Array)selected.Record.Get("bindings")).Add(S(field));
                selected.Record.Set("status", S("bound"));
            }
        }

        /// <summary>
        /// Accepts only Type 15 with EndCondition 1, the far-side countersink flag set, a positive
        /// finite far diameter and a far angle strictly between 0 and π.
        /// </summary>
        private static bool IsThroughCounterboreFarSource(Object properties)
        {
            double type, end;
            JsonValue value;
            return Integer("Type", out type, properties) && type == 15
                && Integer("EndCondition", out end, properties) && end == 1
                && properties.TryGet("FarSideCounterSink", out value) && value is Bool && ((Bool)value).Value
                && Finite("FarCounterSinkDiameter", out double diameter, properties) && diameter > 0
                && Finite("FarCounterSinkAngle", out double angle, properties) && angle > 0 && angle < Math.PI;
        }

        /// <summary>
        /// Copies the qualifier properties into probe fields under a "qualifier." prefix with
        /// ParameterType -1. A key already in the dictionary is overwritten.
        /// </summary>
        private static void AddThroughCounterboreQualifiers(
            Object properties,
            Dictionary<string, NativeProbeField> fields)
        {
            foreach (string name in new[] { "Type", "EndCondition" })
            {
                JsonValue value;
                // A missing or non-finite value is skipped without error, so the field set can be
                // smaller; the coupling check then fails because it needs these keys.
                if (!properties.TryGet(name, out value)
                    || !(value is Number && Finite(((Number)value).Value)))
                {
                    continue;
                }
                fields["qualifier." + name] = new NativeProbeField
                {
                    Value = ((Number)value).Value,
                    ParameterType = -1
                };
            }
            JsonValue farSink;
            if (properties.TryGet("FarSideCounterSink", out farSink) && farSink is Bool)
            {
                // The flag is stored as 1.0 or 0.0 so it can be compared numerically with the
                // other fields, which is what the "== 1" tests downstream rely on.
                fields["qualifier.FarSideCounterSink"] = new NativeProbeField
                {
                    Value = ((Bool)farSink).Value
                        ? 1.0
                        : 0.0,
                    ParameterType = -1
                };
            }
        }

        /// <summary>
        /// Returns true only when the source is a valid through-counterbore far-side state and
        /// every other state matches it on each field except CounterBoreDepth. With no states to
        /// compare, it returns true after checking the source.
        /// </summary>
        private static bool ThroughCounterboreCouplingStatesAgree(
            Dictionary<string, double> source,
            IEnumerable<Dictionary<string, double>> states)
        {
            // Repeats the IsThroughCounterboreFarSource conditions on the flattened keys, e.g.
            // qualifier.Type must be exactly 15.
            if (!source.ContainsKey("qualifier.Type")
                || source["qualifier.Type"] != 15
                || !source.ContainsKey("qualifier.EndCondition")
                || source["qualifier.EndCondition"] != 1
                || !source.ContainsKey("qualifier.FarSideCounterSink")
                || source["qualifier.FarSideCounterSink"] != 1
                || !source.ContainsKey("native_properties.FarCounterSinkDiameter")
                || source["native_properties.FarCounterSinkDiameter"] <= 0
                || !source.ContainsKey("native_properties.FarCounterSinkAngle")
                || source["native_properties.FarCounterSinkAngle"] <= 0
                || source["native_properties.FarCounterSinkAngle"] >= Math.PI)
            {
                return false;
            }
            foreach (Dictionary<string, double> state in states)
            {
                // A null state fails. Because the counts are equal and every source key must be
                // found in the state, both dictionaries have the same key set.
                if (state == null || state.Count != source.Count)
                {
                    return false;
                }
                foreach (KeyValuePair<string, double> field in source)
                {
                    double value;
                    if (!state.TryGetValue(field.Key, out value) || !Finite(value))
                    {
                        return false;
                    }
                    // CounterBoreDepth is the probed field and may vary, though it still has to be
                    // present and finite; every other field must stay near its source value.
                    if (field.Key != "native_properties.CounterBoreDepth"
                        && !Near(value, field.Value))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the dictionary indexer, so a missing key throws KeyNotFoundException; values should
        /// already have passed the coupling check.
        /// </summary>
        private static void AddThroughCounterboreSample(
            Object row,
            Dictionary<string, double> values)
        {
            row.Add("type", N(values["qualifier.Type"]));
            row.Add("end_condition", N(values["qualifier.EndCondition"]));
            row.Add("far_side_countersink", new Bool(
                values["qualifier.FarSideCounterSink"] == 1));
            row.Add("far_countersink_diameter_si", N(
                values["native_properties.FarCounterSinkDiameter"]));
            row.Add("far_countersink_angle_si", N(
                values["native_properties.FarCounterSinkAngle"]));
        }

        private static void AddThroughCounterboreEvidence(
            Object evidence,
            Dictionary<string, double> source,
            Dictionary<string, double> restored)
        {
            // Writes the same five fields twice, first with the "source_" prefix and then with
            // "restored_", e.g. source_type and restored_type.
            foreach (Tuple<string, Dictionary<string, double>> pair in new[]
            {
                Tuple.Create("source_", source),
                Tuple.Create("restored_", restored)
            })
            {
                evidence.Add(pair.Item1 + "type", N(pair.Item2["qualifier.Type"]));
                evidence.Add(pair.Item1 + "end_condition", N(
                    pair.Item2["qualifier.EndCondition"]));
                evidence.Add(pair.Item1 + "far_side_countersink", new Bool(
                    pair.Item2["qualifier.FarSideCounterSink"] == 1));
                evidence.Add(pair.Item1 + "far_countersink_diameter_si", N(
                    pair.Item2["native_properties.FarCounterSinkDiameter"]));
                evidence.Add(pair.Item1 + "far_countersink_angle_si", N(
                    pair.Item2["native_properties.FarCounterSinkAngle"]));
            }
        }

        /// <summary>
        /// Same test as the counterbore version but with Type 45.
        /// </summary>
        private static bool IsThroughCountersinkFarSource(Object properties)
        {
            double type, end;
            JsonValue farSink;
            return Integer("Type", out type, properties) && type == 45
                && Integer("EndCondition", out end, properties) && end == 1
                && properties.TryGet("FarSideCounterSink", out farSink)
                && farSink is Bool && ((Bool)farSink).Value
                && Finite("FarCounterSinkDiameter", out double diameter, properties)
                && diameter > 0
                && Finite("FarCounterSinkAngle", out double angle, properties)
                && angle > 0 && angle < Math.PI;
        }

        /// <summary>
        /// Unlike the counterbore version, this one throws if either EndCondition or the far-side
        /// flag is unusable. It writes only those two keys, so qualifier.Type and
        /// qualifier.HeadClearanceType must reach the dictionary another way, or the coupling check
        /// below fails.
        /// </summary>
        private static void AddThroughCountersinkQualifiers(
            Object properties,
            Dictionary<string, double> values)
        {
            JsonValue end, farSink;
            if (!properties.TryGet("EndCondition", out end)
                || !(end is Number) || !Finite(((Number)end).Value)
                || !properties.TryGet("FarSideCounterSink", out farSink)
                || !(farSink is Bool))
            {
                throw new NotSupportedException(
                    "through countersink far-state getters unavailable");
            }
            values["qualifier.EndCondition"] = ((Number)end).Value;
            values["qualifier.FarSideCounterSink"] = ((Bool)farSink).Value ? 1 : 0;
        }

        /// <summary>
        /// Returns true when the source is a valid through-countersink far-side state and each
        /// state matches it on every field except the four passive ones. diameterName and angleName
        /// pick out which dimension keys may move.
        /// </summary>
        private static bool ThroughCountersinkCouplingStatesAgree(
            Dictionary<string, double> source,
            IEnumerable<Dictionary<string, double>> states,
            string diameterName,
            string angleName)
        {
            // On top of the counterbore conditions, this also requires HeadClearanceType 0 and
            // Type 45.
            if (!source.ContainsKey("qualifier.Type")
                || source["qualifier.Type"] != 45
                || !source.ContainsKey("qualifier.HeadClearanceType")
                || source["qualifier.HeadClearanceType"] != 0
                || !source.ContainsKey("qualifier.EndCondition")
                || source["qualifier.EndCondition"] != 1
                || !source.ContainsKey("qualifier.FarSideCounterSink")
                || source["qualifier.FarSideCounterSink"] != 1
                || !source.ContainsKey(
                    "native_properties.FarCounterSinkDiameter")
                || source["native_properties.FarCounterSinkDiameter"] <= 0
                || !source.ContainsKey("native_properties.FarCounterSinkAngle")
                || source["native_properties.FarCounterSinkAngle"] <= 0
                || source["native_properties.FarCounterSinkAngle"] >= Math.PI)
            {
                return false;
            }
            // The passive keys are matched as whole strings by Contains; for example, with
            // diameterName "D1" only the key "dimension.D1" is exempt from the comparison.
            var passivePrefix = new[]
            {
                "native_properties.CounterSinkDiameter",
                "native_properties.CounterSinkAngle",
                "dimension." + diameterName,
                "dimension." + angleName
            };
            foreach (Dictionary<string, double> state in states)
            {
                if (state == null || state.Count != source.Count)
                {
                    return false;
                }
                foreach (KeyValuePair<string, double> field in source)
                {
                    double value;
                    // Passive fields still have to be present and finite; only their value is
                    // allowed to differ.
                    if (!state.TryGetValue(field.Key, out value) || !Finite(value)
                        || (!passivePrefix.Contains(field.Key) && !Near(value, field.Value)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Requires every restored state to match the source on all keys, the passive ones
        /// included, so each probed value has to return. A null state or a different count fails,
        /// and an empty sequence passes.
        /// </summary>
        private static bool ThroughCountersinkRestorationAgrees(
            Dictionary<string, double> source,
            IEnumerable<Dictionary<string, double>> restored)
        {
            foreach (Dictionary<string, double> state in restored)
            {
                if (state == null || state.Count != source.Count)
                {
                    return false;
                }
                foreach (KeyValuePair<string, double> field in source)
                {
                    double value;
                    if (!state.TryGetValue(field.Key, out value) || !Near(value, field.Value))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static void AddThroughCountersinkEvidence(
            Object evidence,
            Dictionary<string, double> source,
            Dictionary<string, double> restored)
        {
            // Through-countersink evidence uses the same five fields and prefixes as
            // through-counterbore.
            AddThroughCounterboreEvidence(evidence, source, restored);
        }

        private static void AddThroughCountersinkSample(
            Object sample,
            Dictionary<string, double> values)
        {
            // Sample rows use the same five fields as through-counterbore.
            AddThroughCounterboreSample(sample, values);
        }

        /// <summary>
        /// Probes one Wizard, Advanced Hole or Thread feature and returns its identity, baseline
        /// inspection data, dimensions, bindings and probe results. Any identity or kind failure
        /// throws SwExportFailure with code "native_role_identity_unavailable".
        /// </summary>
        public Object CaptureNativeFeatureDimensionBindings(
            SldWorks.IModelDoc2 doc,
            SldWorks.Feature feature,
            bool proveSharedWizardThreadDepth = false)
        {
            _log("native role probe: checking exact feature identity");
            // A null or empty persistent reference, or a missing _sw, stops the probe before any
            // inspection is run.
            var bytes = doc.Extension.GetPersistReference3(feature) as byte[];
            if (_sw == null || bytes == null || bytes.Length == 0)
            {
                throw new SwExportFailure("native_role_identity_unavailable",
                    "native role probing requires a persistent feature identity");
            }
            int warning;
            // The reference must resolve with warning 0 back to an object that IsSame reports as 1
            // against the feature; any other result means the identity cannot be trusted for
            // matching rows.
            object roundTrip = doc.Extension.GetObjectByPersistReference3(bytes, out warning);
            if (warning != 0 || roundTrip == null || _sw.IsSame(roundTrip, feature) != 1)
            {
                throw new SwExportFailure("native_role_identity_unavailable",
                    "native role probe feature identity did not round-trip");
            }
            // The Base64 form of the reference is the exact string compared with each inspection
            // row's persistent_reference.
            string identity = Convert.ToBase64String(bytes);
            _log("native role probe: inspecting baseline");
            Object baseline = InspectNativeProbeState(doc, feature, false);
            _log("native role probe: baseline inspection completed");
            // Rows without a string persistent_reference are ignored; zero or several matches are
            // rejected.
            Object[] rows = ((Array)baseline.Get("features")).Items.Cast<Object>()
                .Where(row =>
                {
                    JsonValue value;
                    return row.TryGet("persistent_reference", out value)
                        && value is String && ((String)value).Value == identity;
                }).ToArray();
            if (rows.Length != 1)
            {
                throw new SwExportFailure("native_role_identity_unavailable",
                    "native role probe needs one identity-matched inspection row");
            }
            Object definition = (Object)rows[0].Get("definition");
            string kind = definition.Get("definition_kind").AsString();
            if (kind != "hole_wizard" && kind != "thread" && kind != "advanced_hole")
            {
                throw new SwExportFailure("native_role_identity_unavailable",
                    "native role probes support only actual Wizard, Advanced Hole or Thread features");
            }
            // Replaces the baseline's feature list with just the matched row, so the probing below
            // works only on this feature.
            Array selected = new Array();
            selected.Add(rows[0]);
            baseline.Set("features", selected);
            // The three false flags and the null argument are passed as fixed values; only
            // proveSharedWizardThreadDepth comes from the caller.
            Array probes = CaptureDimensionBindings(
                doc, baseline, null, false, false, false,
                proveSharedWizardThreadDepth);
            _log("native role probe: all dimension interventions completed");
            Object result = new Object();
            result.Add("source_feature_name", rows[0].Get("name"));
            result.Add("source_feature_persistent_reference",
                S(identity));
            result.Add("source_bodies", baseline.Get("bodies"));
            result.Add("source_equations", baseline.Get("equations"));
            result.Add("source_feature", rows[0]);
            JsonValue dimensions;
            // Read after probing has finished; a definition lacking either key reports an empty
            // array instead.
            result.Add("native_dimensions", definition.TryGet("native_dimensions", out dimensions)
                ? dimensions : new Array());
            JsonValue bindings;
            result.Add("native_dimension_bindings",
                definition.TryGet("native_dimension_bindings", out bindings)
                    ? bindings : new Array());
            result.Add("probes", probes);
            // The result is passed through RetainNativeRoleProbeDiagnostics before it is returned.
            RetainNativeRoleProbeDiagnostics(result);
            return result;
        }
    }
}
