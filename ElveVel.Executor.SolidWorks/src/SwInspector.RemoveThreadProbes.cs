/*
 * Probes remove-thread hole features in a SolidWorks model and, when the evidence is consistent,
 * adds a derived binding for the thread depth. SetProbeDimensionValue changes one dimension and
 * rebuilds, either through its source equation or directly, then checks the result.
 * ReadRemoveThreadState snapshots the feature's properties, positions and owned profile dimension
 * values into a RemoveThreadProbeState. AddRemoveThreadBindings compares those snapshots across
 * the total-depth probe and a retained-depth probe. If each perturbation moves ThreadDepth as
 * total minus retained predicts, it appends a transformed binding with its evidence to the
 * definition and marks the probe record bound. The remaining static members are JSON and
 * comparison helpers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using Sw = SolidWorks.Interop.sldworks;
using Swc = SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        /// <summary>
        /// Sets a dimension to a probe value, or restores it, and rebuilds; any result that cannot
        /// be confirmed throws instead of returning. Pass refresh when the dimension object must be
        /// fetched again after the rebuild before its value is read back.
        /// </summary>
        private void SetProbeDimensionValue(
            Sw.IModelDoc2 doc,
            Sw.IDimension dimension,
            double value,
            EquationProbeSource equation,
            bool restore,
            bool signedCoordinateDistance,
            Func<Sw.IDimension> refresh = null)
        {
            // An active source equation owns the dimension, so the value is written as equation
            // text rather than through SetSystemValue3. A null or disabled equation falls through
            // to the direct edit below.
            if (equation != null && !equation.Disabled)
            {
                string target = DimensionReference(dimension.FullName);
                // Type 0 gets an "m" suffix and type 1 gets "rad"; any other type writes the bare
                // number. "R" with the invariant culture keeps the value round-trippable and uses
                // a '.' decimal separator.
                string unit = dimension.GetType() == 0 ? "m" : dimension.GetType() == 1 ? "rad" : "";
                string writeValue = restore
                    ? equation.Text
                    : "\"" + target + "\" = " + value.ToString("R", CultureInfo.InvariantCulture) + unit;
                // Restoring a length dimension to exactly 0 while it currently reads positive goes
                // through RestoreZeroProbeEquation when a restoration helper exists. Every other
                // case writes the equation text directly.
                if (restore && value == 0 && dimension.GetType() == 0 && equation.RestorationHelper != null && dimension.SystemValue > 0)
                {
                    RestoreZeroProbeEquation(doc, dimension, equation);
                }
                else
                {
                    equation.Manager.set_Equation(equation.Index, writeValue);
                }
                // Equations are evaluated before the rebuild so that the rebuilt geometry and the
                // read-back dimension reflect the new text.
                equation.Manager.EvaluateAll();
                bool rebuilt = SwCom.Call(() => doc.ForceRebuild3(false), "rebuild reverse equation probe", _log);
                if (refresh != null)
                {
                    dimension = refresh();
                }
                // A failed rebuild or a read-back that does not match the requested value is
                // reported as NotSupportedException, so callers can tell an unsupported probe from
                // a failed restore.
                if (!rebuilt || !ProbeDimensionReadbackAgrees(dimension.SystemValue, value, signedCoordinateDistance))
                    throw new NotSupportedException("source equation edit did not produce the requested dimension value");
                // After a restore, the equation text must match exactly and its disabled flag must
                // match the saved one; a numerically correct value alone is not enough.
                if (restore)
                {
                    var formulaReadback = equation.Manager.get_Equation(equation.Index);
                    if (formulaReadback != equation.Text || SwEquationStates.ReadDisabled(equation.Manager)[equation.Index] != equation.Disabled)
                        throw new SwExportFailure("source_restore_failed", "dimension probe could not restore its exact source equation");
                }
                return;
            }
            // Direct edit path, used when there is no active equation. A nonzero status or a
            // failed rebuild throws, with the status included in the message.
            int status = SwCom.Call(() => dimension.SetSystemValue3(value, 1, null), "set reverse probe dimension", _log);
            if (status != 0 || !SwCom.Call(() => doc.ForceRebuild3(false), "rebuild reverse probe dimension", _log))
                throw new NotSupportedException("source dimension edit did not rebuild successfully (status " + status + ")");
        }

        /// <summary>
        /// Keeps at most the first two '@'-separated segments, so "D1@Sketch1@Part" becomes
        /// "D1@Sketch1". A name without '@' is returned unchanged.
        /// </summary>
        private static string DimensionReference(string name)
        {
            return string.Join("@", name.Split('@').Take(2));
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Relative tolerance of 1e-7 with an absolute floor of 1e-9. For 0.01 against 0.0100000005
        /// the difference is 5e-10, which is within the 1e-9 floor, so they are near. For 100 the
        /// tolerance is 1e-5. A NaN or infinite value is never near anything, including itself.
        /// </summary>
        private static bool Near(double a, double b) { return Finite(a) && Finite(b) && Math.Abs(a - b) <= Math.Max(1e-9, Math.Max(Math.Abs(a), Math.Abs(b)) * 1e-7); }
        /// <summary>
        /// Structural equality used to compare probe snapshots. Numbers compare with Near, arrays
        /// element by element and in order, and objects key by key regardless of key order.
        /// </summary>
        private static bool SameProbeValue(JsonValue a, JsonValue b)
        {
            var left = a as JsonValue.Number;
            var right = b as JsonValue.Number;
            if (left != null && right != null) return Near(left.Value, right.Value);
            var ls = a as JsonValue.Array;
            var rs = b as JsonValue.Array;
            // Equal counts are checked first because Zip stops at the shorter array and would
            // otherwise ignore extra items.
            if (ls != null && rs != null) return ls.Items.Count == rs.Items.Count && ls.Items.Zip(rs.Items, SameProbeValue).All(equal => equal);
            var lo = a as JsonValue.Object;
            var ro = b as JsonValue.Object;
            // Equal counts, together with every left key being found on the right, mean the two
            // objects have the same key set.
            if (lo != null && ro != null) return lo.Items.Count == ro.Items.Count && lo.Items.All(item => ro.TryGet(item.Key, out JsonValue value) && SameProbeValue(item.Value, value));
            // Mixed kinds and non-numeric scalars fall back to comparing their serialized JSON
            // text.
            return Json.Write(a) == Json.Write(b);
        }

        /// <summary>
        /// True only for a definition whose native_properties.Type is the number 56 and which
        /// NativeRemoveThreadGeometry.Measure accepts. The listed exception kinds from Measure mean
        /// "not a probe source" rather than an error.
        /// </summary>
        private static bool IsRemoveThreadProbeSource(JsonValue.Object definition)
        {
            if (!(definition.TryGet("native_properties", out JsonValue properties)
                && properties is JsonValue.Object nativeProperties
                && nativeProperties.TryGet("Type", out JsonValue type)
                && type is JsonValue.Number profile
                && profile.Value == 56))
                return false;
            try
            {
                NativeRemoveThreadGeometry.Measure(definition);
                return true;
            }
            catch (Exception exception) when (exception is NotSupportedException || exception is KeyNotFoundException || exception is InvalidCastException || exception is JsonError)
            { return false; }
        }

        /// <summary>
        /// Returns null when Measure rejects the definition. Throws when the feature or profile
        /// identity, the dimension walk, or a dimension read-back cannot be confirmed. As a side
        /// effect it writes type56_dimension_values into the definition.
        /// </summary>
        private RemoveThreadProbeState ReadRemoveThreadState(Sw.IModelDoc2 doc, Sw.Feature feature, JsonValue.Object definition, List<ProbeDimension> dimensions)
        {
            NativeRemoveThreadGeometry.Measurement measurement;
            try { measurement = NativeRemoveThreadGeometry.Measure(definition); }
            catch (Exception exception) when (exception is NotSupportedException || exception is JsonError || exception is InvalidCastException)
            { return null; }
            JsonValue.Object before = (JsonValue.Object)((JsonValue.Object)definition.Get("owned_shape_profile")).Get("before");
            // The definition's context feature must carry the same persistent reference as the
            // live feature; a missing reference compares as the base64 of an empty array.
            if (((JsonValue.Object)before.Get("context_feature")).Get("persistent_reference").AsString()
                != Convert.ToBase64String((doc.Extension.GetPersistReference3(feature) as byte[]) ?? new byte[0]))
                throw new NotSupportedException("native remove-thread source feature/profile identity mismatch");
            JsonValue.Object dimensionValues = new JsonValue.Object();
            byte[] profileReference = Convert.FromBase64String(measurement.ProfileReference);
            // The profile is resolved from its stored reference, and its own reference must
            // round-trip to the same bytes. This keeps values from being read off a different
            // feature that happens to resolve.
            if (!(doc.Extension.GetObjectByPersistReference3(profileReference, out int profileStatus) is Sw.IFeature profileFeature) || profileStatus != (int)Swc.swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok
                || !profileReference.SequenceEqual((doc.Extension.GetPersistReference3(profileFeature) as byte[]) ?? new byte[0]))
                throw new NotSupportedException("native remove-thread profile dimension owner unavailable");
            var profileDimensions = new List<Sw.IDimension>();
            int observed = 0;
            var seenDisplays = new HashSet<IntPtr>();
            // Walks the profile's display dimensions to build the set of dimensions that the
            // profile owns.
            object next = profileFeature.GetFirstDisplayDimension();
            while (next is Sw.IDisplayDimension display)
            {
                // The walk is capped at 128 displays, so a traversal that never ends throws
                // instead of looping forever.
                if (++observed > 128)
                    throw new NotSupportedException("native remove-thread profile dimension census exceeds bound");
                // The IUnknown pointer gives a stable COM identity for each display, so revisiting
                // one is detected as a cycle. The reference taken by GetIUnknownForObject is
                // released in all cases.
                IntPtr displayPointer = Marshal.GetIUnknownForObject(display);
                try { if (!seenDisplays.Add(displayPointer)) throw new NotSupportedException("native remove-thread profile display dimension cycle"); }
                finally { Marshal.Release(displayPointer); }
                Sw.IDimension profileDimension = display.GetDimension2(0);
                if (profileDimension != null)
                    profileDimensions.Add(profileDimension);
                next = profileFeature.GetNextDisplayDimension(display);
            }
            foreach (ProbeDimension dimension in dimensions)
            {
                // Probe dimensions that the profile does not own are skipped. Owned ones must
                // resolve the same way through doc.Parameter.
                Sw.IDimension[] owned = profileDimensions.Where(candidate => candidate.FullName == dimension.NativeName).ToArray();
                if (owned.Length == 0) continue;
                object parameterObject = doc.Parameter(EquationText.DimensionTarget(dimension.NativeName));
                // Requires exactly one owned match, the same full name and parameter type from the
                // parameter lookup, the same underlying object per IsSame, and a finite value.
                if (!(parameterObject is Sw.IDimension parameterLookup) || owned.Length != 1
                    || parameterLookup.FullName != dimension.NativeName
                    || parameterLookup.GetType() != dimension.ParameterType || _sw.IsSame(owned[0], parameterLookup) != 1
                    || !Finite(parameterLookup.SystemValue))
                    throw new NotSupportedException("native remove-thread exact owned dimension readback unavailable");
                dimensionValues.Add(dimension.NativeName, NativeHoleNumber(parameterLookup.SystemValue));
            }
            // The values are stored on the definition as well as in the returned state, which
            // shares the same object.
            definition.Set("type56_dimension_values", dimensionValues);
            return new RemoveThreadProbeState
            {
                ProfileReference = measurement.ProfileReference,
                Properties = (JsonValue.Object)definition.Get("native_properties"),
                Dimensions = dimensionValues,
                Positions = definition.Get("positions")
            };
        }

        /// <summary>
        /// Reads a finite number from a row. A null row, a missing key, a non-number or a nonfinite
        /// value all throw.
        /// </summary>
        private static double RemoveNumber(JsonValue.Object row, string key)
        {
            if (row != null && row.TryGet(key, out JsonValue value) && value is JsonValue.Number number && Finite(number.Value))
                return number.Value;
            throw new NotSupportedException("native remove-thread operand unavailable: " + key);
        }

        /// <summary>
        /// Two states agree on their fixed inputs when the profile reference, the positions and
        /// every native property match. TapDrillDepth and ThreadDepth are excluded because probing
        /// is expected to move them.
        /// </summary>
        private static bool RemoveFixedAgree(RemoveThreadProbeState source, RemoveThreadProbeState state)
        {
            if (state == null || source.ProfileReference != state.ProfileReference || !SameProbeValue(source.Positions, state.Positions) || source.Properties.Items.Count != state.Properties.Items.Count) return false;
            return source.Properties.Items.All(pair => pair.Key == "TapDrillDepth" || pair.Key == "ThreadDepth" || (state.Properties.TryGet(pair.Key, out JsonValue value) && SameProbeValue(pair.Value, value)));
        }
        /// <summary>
        /// Checks the remove-thread relation in one state. Total depth must equal TapDrillDepth,
        /// and ThreadDepth must equal total minus retained. For example, total 0.02 with retained
        /// 0.005 requires ThreadDepth 0.015, and all three must be positive with the thread shorter
        /// than the total.
        /// </summary>
        private static bool RemoveFormula(RemoveThreadProbeState state, string total, string retained)
        {
            double measured = RemoveNumber(state.Dimensions, total), fixedRetained = RemoveNumber(state.Dimensions, retained);
            double thread = RemoveNumber(state.Properties, "ThreadDepth");
            return measured > 0 && fixedRetained > 0 && thread > 0 && thread < measured && Near(measured, RemoveNumber(state.Properties, "TapDrillDepth")) && Near(thread, measured - fixedRetained);
        }

        /// <summary>
        /// Adds a ThreadDepth binding only when every check passes; any failed precondition returns
        /// silently without changing the definition or the records.
        /// </summary>
        private void AddRemoveThreadBindings(Sw.IModelDoc2 doc, Sw.Feature feature, JsonValue.Object definition, JsonValue.Array identities, List<ProbeDimension> dimensions, List<RemoveThreadProbeObservation> observations)
        {
            if (!(definition.TryGet("native_dimension_bindings", out JsonValue bound) && bound is JsonValue.Array bindingArray)) return;
            // Exactly one untransformed TapDrillDepth binding must exist, and its dimension name
            // identifies the total-depth dimension.
            var taps = bindingArray.Items.Cast<JsonValue.Object>().Where(row => row.TryGet("property", out JsonValue property) && property.AsString() == "TapDrillDepth" && !row.TryGet("dimension_transform", out _)).ToArray();
            if (taps.Length != 1) return;
            string total = taps[0].Get("dimension_name").AsString();
            // The total-depth probe is the one named after the total-depth dimension. It must be
            // unique.
            var exact = observations.Where(probe => probe.Source.Dimensions.TryGet(total, out _) && probe.Name == total).ToArray();
            if (exact.Length != 1) return;
            var supported = new List<RemoveThreadProbeObservation>();
            // Each observation that saw the total-depth dimension is tried as the retained-depth
            // candidate, with its own name as the retained dimension.
            foreach (RemoveThreadProbeObservation probe in observations.Where(probe => probe.Source.Dimensions.TryGet(total, out _)))
            {
                string retained = probe.Name;
                // Every snapshot of both probes must satisfy the formula, and both restored states
                // must return the retained and total dimensions to their original values.
                if (!probe.Source.Dimensions.TryGet(total, out JsonValue _) || !probe.Source.Dimensions.TryGet(retained, out JsonValue _)
                    || new [] { probe.Source, probe.Restored, exact[0].Source, exact[0].Restored }.Concat(probe.Readings).Concat(exact[0].Readings).Any(state => state == null || !RemoveFormula(state, total, retained))
                    || !Near(RemoveNumber(probe.Restored.Dimensions, retained), probe.Original) || !Near(RemoveNumber(probe.Restored.Dimensions, total), exact[0].Original)
                    || !Near(RemoveNumber(exact[0].Restored.Dimensions, retained), probe.Original) || !Near(RemoveNumber(exact[0].Restored.Dimensions, total), exact[0].Original)) continue;
                bool perturbations = true;
                // Readings[0] is checked against a +Delta step and Readings[1] against a -Delta
                // step. For example, with total 0.02, retained 0.005 and Delta 0.001, raising
                // retained to 0.006 leaves total at 0.02 and ThreadDepth drops by 0.001. Raising
                // total to 0.021 leaves retained unchanged and ThreadDepth rises by 0.001.
                for (int direction = 0; direction < 2; direction++)
                {
                    double sign = direction == 0 ? 1 : -1;
                    perturbations &= Near(RemoveNumber(probe.Readings[direction].Dimensions, retained), probe.Original + sign * probe.Delta)
                        && Near(RemoveNumber(probe.Readings[direction].Dimensions, total), exact[0].Original)
                        && Near(RemoveNumber(probe.Readings[direction].Properties, "ThreadDepth") - RemoveNumber(probe.Source.Properties, "ThreadDepth"), -sign * probe.Delta)
                        && Near(RemoveNumber(exact[0].Readings[direction].Dimensions, total), exact[0].Original + sign * exact[0].Delta)
                        && Near(RemoveNumber(exact[0].Readings[direction].Dimensions, retained), probe.Original)
                        && Near(RemoveNumber(exact[0].Readings[direction].Properties, "ThreadDepth") - RemoveNumber(probe.Source.Properties, "ThreadDepth"), sign * exact[0].Delta);
                }
                if (perturbations) supported.Add(probe);
            }
            // An ambiguous or absent retained-depth candidate produces no binding.
            if (supported.Count != 1) return;
            RemoveThreadProbeObservation descriptor = supported[0];
            string target = descriptor.Name;
            string[] wants = { total, target };
            // Both the total and retained dimensions need exactly one identity row, with parameter
            // type 0 and the same owning profile reference as the probe.
            foreach (string name in wants)
            {
                JsonValue.Object[] candidates = identities.Items.Cast<JsonValue.Object>().Where(row => row.Get("dimension_name").AsString() == name).ToArray();
                if (candidates.Length != 1 || RemoveNumber(candidates[0], "parameter_type") != 0 || !candidates[0].TryGet("owner_profile_reference", out JsonValue ownerProfile) || ownerProfile.AsString() != descriptor.Source.ProfileReference) return;
            }
            // The perturbed readings of both probes are recorded as samples; the boolean marks
            // which ones come from the total-depth probe.
            JsonValue.Array sourceSamples = new JsonValue.Array();
            JsonValue.Array exactSamples = new JsonValue.Array();
            foreach (RemoveThreadProbeState probe in descriptor.Readings)
                sourceSamples.Add((JsonValue)RemoveThreadSample(probe, total, target, false));
            foreach (RemoveThreadProbeState probe in exact[0].Readings)
                exactSamples.Add((JsonValue)RemoveThreadSample(probe, total, target, true));
            // The evidence records the source and restored values of the retained dimension,
            // ThreadDepth and total depth, together with the full property and dimension
            // snapshots.
            JsonValue.Object evidence = new JsonValue.Object();
            evidence.Add("kind", S("causal_probe"));
            evidence.Add("source_value_si", NativeHoleNumber(descriptor.Original));
            evidence.Add("restored_value_si", NativeHoleNumber(RemoveNumber(descriptor.Restored.Dimensions, target)));
            evidence.Add("source_field_value", NativeHoleNumber(RemoveNumber(descriptor.Source.Properties, "ThreadDepth")));
            evidence.Add("restored_field_value", NativeHoleNumber(RemoveNumber(descriptor.Restored.Properties, "ThreadDepth")));
            evidence.Add("source_total_depth_si", NativeHoleNumber(RemoveNumber(descriptor.Source.Dimensions, total)));
            evidence.Add("restored_total_depth_si", NativeHoleNumber(RemoveNumber(descriptor.Restored.Dimensions, total)));
            evidence.Add("source_native_properties", descriptor.Source.Properties);
            evidence.Add("restored_native_properties", descriptor.Restored.Properties);
            evidence.Add("source_dimension_values", descriptor.Source.Dimensions);
            evidence.Add("restored_dimension_values", descriptor.Restored.Dimensions);
            evidence.Add("samples", sourceSamples);
            evidence.Add("total_depth_samples", exactSamples);
            // The transform names TapDrillDepth and its dimension as the total-depth operand that
            // the ThreadDepth value is derived from.
            JsonValue.Object transform = new JsonValue.Object();
            transform.Add("kind", S("tap_remove_thread_recess_from_total_depth"));
            transform.Add("total_depth_property", S("TapDrillDepth"));
            transform.Add("total_depth_dimension_name", S(total));
            JsonValue.Object binding = new JsonValue.Object();
            binding.Add("field", S("native_properties.ThreadDepth"));
            binding.Add("property", S("ThreadDepth"));
            binding.Add("target_kind", S("property"));
            binding.Add("dimension_name", S(target));
            binding.Add("parameter_type", N(0));
            binding.Add("scale_from_si", N(-1));
            binding.Add("owner_profile_reference", S(descriptor.Source.ProfileReference));
            binding.Add("dimension_transform", transform);
            binding.Add("evidence", evidence);
            // When an equation drove the probe, its exact text and disabled state are kept with
            // the binding.
            if (descriptor.Equation != null)
            {
                binding.Add("source_equation", S(descriptor.Equation.Text));
                binding.Add("source_equation_disabled", new JsonValue.Bool(descriptor.Equation.Disabled));
            }
            // The binding is appended to the definition's own array, and the probe record gains
            // the bound field and has its status set to "bound".
            bindingArray.Add(binding);
            ((JsonValue.Array)descriptor.Record.Get("bindings")).Add(S("native_properties.ThreadDepth"));
            descriptor.Record.Set("status", S("bound"));
        }

        /// <summary>
        /// Integer wizard type codes; 56 is the Type value that IsRemoveThreadProbeSource accepts.
        /// </summary>
        private static readonly HashSet<int> TappedWizardTypes = new HashSet<int>
        {
            31, 32, 33, 34, 35, 36, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 56
        };

        /// <summary>
        /// Hole-wizard property names grouped as lengths, with angle names kept separately below.
        /// TapDrillDepth and ThreadDepth, the two properties the remove-thread logic moves, are in
        /// this list.
        /// </summary>
        private static readonly string[] WizardLengthProperties = new[]
        {
            "Diameter", "CounterBoreDiameter", "CounterDrillDiameter", "CounterSinkDiameter",
            "MinorDiameter", "MajorDiameter", "HoleDiameter", "ThruHoleDiameter", "TapDrillDiameter",
            "ThruTapDrillDiameter", "NearCounterSinkDiameter", "MidCounterSinkDiameter", "FarCounterSinkDiameter",
            "ThreadDiameter", "Depth", "CounterBoreDepth", "CounterDrillDepth", "HoleDepth", "ThruHoleDepth",
            "TapDrillDepth", "ThruTapDrillDepth", "ThreadDepth", "HeadClearance", "OffsetDistance", "Length",
            "UnderHeadCounterSinkDiameter"
        };
        private static readonly string[] WizardAngleProperties = new[]
        {
            "CounterDrillAngle", "CounterSinkAngle", "DrillAngle", "NearCounterSinkAngle",
            "MidCounterSinkAngle", "FarCounterSinkAngle", "ThreadAngle", "UnderHeadCounterSinkAngle"
        };
        /// <summary>
        /// Length and angle property names for thread features, kept apart from the hole-wizard
        /// lists.
        /// </summary>
        private static readonly string[] ThreadLengthProperties = new[] { "OffsetDistance", "BlindDepth", "EndConditionOffsetDistance", "Diameter", "Pitch" };
        private static readonly string[] ThreadAngleProperties = new[] { "ThreadStartAngle", "RotationAngle" };

        /// <summary>
        /// Converts coordinates to a JSON number array and throws on the first NaN or infinite
        /// value.
        /// </summary>
        internal static JsonValue.Array Point(System.Collections.Generic.IEnumerable<double> values)
        {
            var array = new JsonValue.Array();
            foreach (double value in values)
            {
                if (double.IsNaN(value) || double.IsInfinity(value))
                    throw new NotSupportedException("native shape coordinate is nonfinite");
                array.Add(new JsonValue.Number(value, false, true));
            }
            return array;
        }

        /// <summary>
        /// Maps null to JSON null and any other string to a JSON string; OptionalText below behaves
        /// identically.
        /// </summary>
        internal static JsonValue Optional(string value)
        {
            return value == null ? (JsonValue)new JsonValue.Null() : S(value);
        }

        internal static JsonValue OptionalText(string value)
        {
            return value == null ? (JsonValue)new JsonValue.Null() : S(value);
        }

        /// <summary>
        /// Despite the name, this never yields null. Every finite value becomes a number, and NaN
        /// or infinity throws.
        /// </summary>
        internal static JsonValue OptionalNumber(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new NotSupportedException("native numeric property is nonfinite");
            return N(value);
        }

        /// <summary>
        /// True only when the key holds a JSON string exactly equal to expected; a missing key or
        /// another kind gives false.
        /// </summary>
        internal static bool Flag(JsonValue.Object row, string key, string expected)
        {
            return row.TryGet(key, out JsonValue value) && value is JsonValue.String item && item.Value == expected;
        }

        internal static bool FlagTrue(JsonValue.Object row, string key)
        {
            // True only for a JSON boolean true; a missing key, a false value or a non-boolean
            // gives false.
            return row.TryGet(key, out JsonValue value) && value is JsonValue.Bool item && item.Value;
        }

        /// <summary>
        /// Complete when extraction_errors is absent or is an empty array. Any entries, or a value
        /// that is not an array, count as incomplete.
        /// </summary>
        internal static bool ExtractionCensusComplete(JsonValue.Object row)
        {
            return !row.TryGet("extraction_errors", out JsonValue value)
                || (value is JsonValue.Array errors && errors.Items.Count == 0);
        }

        /// <summary>
        /// Returns null both when the key is missing and when its value is not a JSON object.
        /// </summary>
        internal static JsonValue.Object ObjectValue(JsonValue.Object row, string key)
        {
            return row.TryGet(key, out JsonValue value) ? value as JsonValue.Object : null;
        }
    }
}
