/*
 * Finds which native definition fields each dimension of an inspected part drives by nudging the
 * live dimension above and below its value, reading the feature definition again at each nudge,
 * and then restoring the dimension. CaptureDimensionBindings walks the inspection's feature rows
 * and resolves each feature through ProbeFeature. It records dimension identities built by
 * ProbeIdentity and, for each driving dimension, takes two readings through ProbeDefinition and
 * hands them to BindRespondingField. BindRespondingField adds a binding with its evidence to the
 * definition's "native_dimension_bindings" array and marks the probe record bound or ambiguous, or
 * leaves it unbound. The inspection object is edited in place, and the document is changed during
 * probing, so each dimension is restored before the next one is nudged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        /// <summary>
        /// The definition kinds treated as native. Only these get source fields to bind against,
        /// and with nativeOnly every other kind is skipped.
        /// </summary>
        static readonly string[] NativeProbeKinds = { "hole_wizard", "thread", "advanced_hole" };

        /// <summary>
        /// Probes the dimensions of the inspection's features and returns one record per
        /// dimension. Each probed feature's definition gains "native_dimensions" (the identity of
        /// every dimension found) and "native_dimension_bindings" (the fields bound to a
        /// dimension). With nativeOnly, only Wizard, Thread and Advanced Hole features are probed.
        /// The inspection's root "dimension_identities" lists every identity. Every dimension is
        /// restored to its source value; a dimension that does not come back stops the capture,
        /// and with an output folder the records reached so far are left there first.
        /// </summary>
        public JsonValue.Array CaptureDimensionBindings(IModelDoc2 doc, JsonValue.Object inspection, string output,
            bool includeOwnedSketches, bool nativeOnly, bool includeExternalDependencies, bool proveSharedWizardThreadDepth)
        {
            // Each record is added here before its dimension is touched, so a partial write after
            // a failed restore includes the record that failed.
            var probes = new JsonValue.Array();
            var dimensionIdentities = new JsonValue.Array();
            // The root list is attached before it is filled. It receives each feature's identities
            // as they are built below.
            inspection.Set("dimension_identities", dimensionIdentities);
            IEquationMgr manager = doc.GetEquationMgr();
            // Equations linked to a file are not this part's own, so they are never edited here
            // and dimensions they drive are not probed.
            bool localEquations = NativeProbeUsesLocalEquations(manager);
            // Equation sources keyed by dimension reference. A dimension is looked up below
            // through DimensionReference of its native name.
            var equations = ProbeEquationSources(manager);
            foreach (JsonValue.Object row in ((JsonValue.Array)inspection.Get("features")).Items.OfType<JsonValue.Object>())
            {
                JsonValue.Object definition = ObjectValue(row, "definition");
                // A row without a definition, or whose definition has no definition_kind, gets no
                // identities and no probe records.
                if (definition == null || !definition.TryGet("definition_kind", out JsonValue kindValue)) continue;
                string kind = kindValue.AsString();
                bool native = NativeProbeKinds.Contains(kind);
                if (nativeOnly && !native) continue;
                // ProbeFeature throws when the row's persistent reference does not round-trip,
                // which ends the whole capture rather than skipping the row.
                Feature feature = ProbeFeature(doc, row);
                SwWatchdog.BeatCurrent("probe dimensions of " + feature.Name);
                List<ProbeDimension> dimensions = ProbeDimensions(doc, feature, includeOwnedSketches, includeExternalDependencies, _log);
                string featureReference = row.Get("persistent_reference").AsString();
                var identities = new JsonValue.Array();
                foreach (ProbeDimension item in dimensions)
                {
                    // Missing values are filled from the live dimension. The name falls back to
                    // FullName, and the owner reference falls back to the persistent reference of
                    // the dimension's owning feature, or of item.Owner when the dimension reports
                    // no owner.
                    item.NativeName = item.NativeName ?? item.Dimension.FullName;
                    item.OwnerReference = item.OwnerReference ?? doc.Extension.GetPersistReference3(item.Dimension.GetFeatureOwner() ?? item.Owner) as byte[];
                    item.DisplayType = item.Display.Type2;
                    item.PointReference = AdvancedProbePointReference(doc, feature, item);
                    identities.Add(ProbeIdentity(row, featureReference, item));
                }
                // Set replaces any earlier native_dimensions list. The binding list is only
                // created when absent, so bindings already present in the definition are kept.
                definition.Set("native_dimensions", identities);
                dimensionIdentities.Items.AddRange(identities.Items);
                if (!definition.TryGet("native_dimension_bindings", out _)) definition.Add("native_dimension_bindings", new JsonValue.Array());
                // A non-native kind gets an empty field map, so BindRespondingField has no
                // candidate and its dimensions end at most "unbound".
                Dictionary<string, NativeProbeField> sourceFields = native ? NativeProbeFields(definition) : new Dictionary<string, NativeProbeField>(StringComparer.Ordinal);
                bool wizard = kind == "hole_wizard";
                ISketch geometrySketch = wizard ? WizardProbeGeometrySketch(doc, feature, definition) : null;
                bool advancedFlat = IsAdvancedFlatProbeSource(definition);
                bool removeThread = wizard && IsRemoveThreadProbeSource(definition);
                bool countersink = wizard && IsQualifiedCountersinkSource(definition);
                // The special source states are read once from the unprobed model. They are later
                // compared with the states read at each nudge and after restoration.
                AdvancedFlatProbeState flatSource = advancedFlat ? ReadAdvancedFlatProbeState(doc, feature, definition, dimensions) : null;
                RemoveThreadProbeState removeSource = removeThread ? ReadRemoveThreadState(doc, feature, definition, dimensions) : null;
                Dictionary<string, double> countersinkSource = countersink ? CountersinkProbeVector(definition, dimensions) : null;
                JsonValue.Object sharedSource = proveSharedWizardThreadDepth ? NativeWizardSharedThreadDepth.Read(doc, feature) : null;
                var flatObservations = new List<AdvancedFlatProbeObservation>();
                var removeObservations = new List<RemoveThreadProbeObservation>();
                var countersinkObservations = new List<CountersinkProbeObservation>();
                foreach (ProbeDimension item in dimensions)
                {
                    var record = new JsonValue.Object
                    {
                        { "feature", S(feature.Name) },
                        { "feature_persistent_reference", S(featureReference) },
                        { "dimension_name", S(item.NativeName) },
                        { "parameter_type", N(item.ParameterType) },
                        { "status", S("unprobed") },
                        { "bindings", new JsonValue.Array() }
                    };
                    probes.Add(record);
                    equations.TryGetValue(DimensionReference(item.NativeName), out List<EquationProbeSource> sources);
                    List<EquationProbeSource> enabled = sources?.Where(source => !source.Disabled).ToList();
                    // An equation is used only when equations are local and exactly one enabled
                    // equation targets the dimension. With two enabled equations it stays null and
                    // the identity is marked ambiguous.
                    EquationProbeSource equation = localEquations && enabled != null && enabled.Count == 1 ? enabled[0] : null;
                    // The identity row names the equation that drives the dimension (null when
                    // none does) and tells whether more than one enabled equation targets it.
                    var identity = (JsonValue.Object)identities.Items[dimensions.IndexOf(item)];
                    identity.Add("equation_identity_ambiguous", new JsonValue.Bool(enabled?.Count > 1));
                    identity.Add("source_equation", equation == null ? (JsonValue)new JsonValue.Null() : S(equation.Text));
                    identity.Add("source_equation_disabled", equation == null ? (JsonValue)new JsonValue.Null() : new JsonValue.Bool(equation.Disabled));
                    // A dimension judged not driving is never written, so it has no restore step
                    // and keeps the status not_driving.
                    if (!NativeProbeDimensionIsDriving(item.Dimension.DrivenState, native, equation != null))
                    {
                        record.Set("status", S("not_driving"));
                        continue;
                    }
                    if (equation != null)
                    {
                        record.Add("source_equation", S(equation.Text));
                        if (equation.RestorationHelper != null) record.Add("source_driver", DerivedProbeDriver(equation));
                    }
                    double original = item.Dimension.SystemValue;
                    bool geometryDimension = geometrySketch != null && DimensionIsOnWizardGeometrySketch(item.Display, geometrySketch);
                    // Any special probe kind, including the shared thread depth proof, reaches the
                    // delta choice as special.
                    bool special = advancedFlat || removeThread || countersink || proveSharedWizardThreadDepth;
                    double delta = NativeDimensionProbeDelta(original, item.ParameterType, wizard, geometryDimension, special);
                    record.Add("source_value_si", NativeHoleNumber(original));
                    record.Add("delta_si", NativeHoleNumber(delta));
                    // A coordinate at zero is probed below zero too and reads back as the magnitude
                    // of its signed value; one driven through a zero helper is probed through the
                    // helper. An Advanced Hole dimension is read again from its owner after each
                    // rebuild.
                    bool signedCoordinate = original == 0, derived = signedCoordinate && equation?.RestorationHelper != null;
                    Func<IDimension> refresh = kind == "advanced_hole" ? () => RefreshAdvancedProbeDimension(doc, feature, item) : (Func<IDimension>)null;
                    // Every write, the restoring one included, goes through this one path. It uses
                    // the zero-helper route when derived and the direct route otherwise, then
                    // invokes refresh once more for an Advanced Hole.
                    void SetProbe(double value, bool restore)
                    {
                        if (derived) SetDerivedCoordinateProbeValue(doc, item.Dimension, value, equation, restore, refresh);
                        else SetProbeDimensionValue(doc, item.Dimension, value, equation, restore, signedCoordinate, refresh);
                        refresh?.Invoke();
                    }

                    var readings = new List<JsonValue.Object>();
                    var flatReadings = new List<AdvancedFlatProbeState>();
                    var removeReadings = new List<RemoveThreadProbeState>();
                    var countersinkReadings = new List<Dictionary<string, double>>();
                    var sharedReadings = new List<JsonValue.Object>();
                    JsonValue.Object restoredDefinition;
                    try
                    {
                        // The positive nudge comes first. With original 0.010 and delta 0.001 the
                        // requests are 0.011 and then 0.009, so readings[0] is the positive state,
                        // an order BindRespondingField relies on.
                        foreach (double sign in new[] { 1.0, -1.0 })
                        {
                            double requested = original + sign * delta;
                            SetProbe(requested, false);
                            // The readback check comes before the definition is read. A dimension
                            // that kept some other value is refused instead of producing a
                            // response that was never caused.
                            if (!ProbeDimensionReadbackAgrees(item.Dimension.SystemValue, requested, signedCoordinate))
                                throw new NotSupportedException("dimension did not adopt the probe value");
                            JsonValue.Object reading = ProbeDefinition(doc, feature);
                            readings.Add(reading);
                            // Geometry states read the live dimensions, so they are taken while
                            // the nudged value is in place.
                            if (advancedFlat) flatReadings.Add(ReadAdvancedFlatProbeState(doc, feature, reading, dimensions));
                            if (removeThread) removeReadings.Add(ReadRemoveThreadState(doc, feature, reading, dimensions));
                            if (countersink) countersinkReadings.Add(CountersinkProbeVector(reading, dimensions));
                            if (sharedSource != null) sharedReadings.Add(NativeWizardSharedThreadDepth.Read(doc, feature));
                        }
                    }
                    catch (Exception error) when (error is NotSupportedException || error is COMException || error is InvalidCastException || error is JsonError)
                    {
                        // Only the four filtered exception types become a refused record. Any
                        // other error still runs the restore below and then leaves the capture.
                        record.Set("status", S("probe_refused"));
                        record.Add("probe_error", S(error.Message));
                    }
                    finally
                    {
                        // Restoration runs whether probing succeeded, was refused or threw,
                        // because the model must return to its source value before the next
                        // dimension is probed.
                        try
                        {
                            SetProbe(original, true);
                            // Near compares the restored value with the source value. A miss
                            // becomes an SwExportFailure with code source_restore_failed.
                            if (!Near(item.Dimension.SystemValue, original))
                                throw new SwExportFailure("source_restore_failed", "dimension probe did not restore " + item.NativeName);
                        }
                        catch (Exception error)
                        {
                            record.Add("restoration_error", S(error.Message));
                            // With an output folder, the records gathered so far are written
                            // first, including this one with its restoration_error. The error is
                            // then rethrown and the capture stops.
                            if (output != null) WriteFrameProbeJson(output, "dimension-probes.json", probes);
                            throw;
                        }
                    }
                    record.Add("restored_value_si", NativeHoleNumber(item.Dimension.SystemValue));
                    if (derived) record.Add("intervention", DerivedProbeIntervention(equation));
                    // The restored definition is read before the readings check, so it is also
                    // read for a refused dimension.
                    restoredDefinition = ProbeDefinition(doc, feature);
                    // A refused probe has fewer than two readings. It keeps the status
                    // probe_refused and takes no part in binding.
                    if (readings.Count != 2) continue;
                    // Unbound is the default for a fully probed dimension. BindRespondingField may
                    // change it to bound or ambiguous.
                    record.Set("status", S("unbound"));

                    // Coupled observations are collected per feature and resolved after all of
                    // that feature's dimensions. An Advanced flat observation needs every reading
                    // state to be non-null. A Remove Thread observation needs every reading to
                    // agree with the source in its fixed fields.
                    if (advancedFlat && flatSource != null && flatReadings.All(state => state != null))
                        flatObservations.Add(new AdvancedFlatProbeObservation
                        {
                            Name = item.NativeName, Original = original, Delta = delta, Record = record, Equation = equation,
                            Source = flatSource, Restored = ReadAdvancedFlatProbeState(doc, feature, restoredDefinition, dimensions), Readings = flatReadings
                        });
                    if (removeThread && removeSource != null && removeReadings.All(state => RemoveFixedAgree(removeSource, state)))
                        removeObservations.Add(new RemoveThreadProbeObservation
                        {
                            Name = item.NativeName, Original = original, Delta = delta, Record = record, Equation = equation,
                            Source = removeSource, Restored = ReadRemoveThreadState(doc, feature, restoredDefinition, dimensions), Readings = removeReadings
                        });
                    // A qualified countersink source keeps an observation for every dimension that
                    // was fully probed, with no further filter.
                    if (countersink)
                        countersinkObservations.Add(new CountersinkProbeObservation
                        {
                            Name = item.NativeName, Feature = item.Owner.Name, FullName = item.Dimension.FullName, Record = record,
                            ParameterType = item.ParameterType, Original = original, Delta = delta, Equation = equation,
                            Source = countersinkSource, Restored = CountersinkProbeVector(restoredDefinition, dimensions), Readings = countersinkReadings
                        });
                    // Readings become field maps in probe order, positive then negative, and the
                    // restored map is passed separately. The shared proof is built only when the
                    // shared depth was read at the source.
                    BindRespondingField(doc, definition, item, record, equation, original, delta, sourceFields,
                        readings.Select(NativeProbeFields).ToList(), NativeProbeFields(restoredDefinition),
                        sharedSource == null ? null : NativeWizardSharedThreadDepth.Proof(sharedSource, sharedReadings, NativeWizardSharedThreadDepth.Read(doc, feature), original, delta));
                }
                // Coupled bindings are added after the single-field bindings, and only for the
                // kinds that gathered observations.
                if (flatObservations.Count != 0) AddAdvancedFlatBindings(definition, identities, flatObservations);
                if (removeObservations.Count != 0) AddRemoveThreadBindings(doc, feature, definition, identities, dimensions, removeObservations);
                if (countersinkObservations.Count != 0) AddCoupledCountersinkBindings(row, definition, identities, countersinkObservations);
                // eth_context is computed after all bindings are in place, so it reflects them.
                definition.Set("eth_context", EthContext(definition));
            }
            return probes;
        }

        /// <summary>The inspected feature, resolved through its row's persistent reference.</summary>
        private Feature ProbeFeature(IModelDoc2 doc, JsonValue.Object row)
        {
            // FromBase64String throws a FormatException on malformed text, and that exception is
            // not turned into an SwExportFailure here.
            byte[] reference = Convert.FromBase64String(row.Get("persistent_reference").AsString());
            object resolved = doc.Extension.GetObjectByPersistReference3(reference, out int state);
            // The feature is accepted only when the resolution state is Ok, the object is a
            // Feature, and its persistent reference read back is byte-equal to the decoded one.
            // Any other case raises native_role_identity_unavailable naming the row.
            if (state != (int)global::SolidWorks.Interop.swconst.swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || !(resolved is Feature feature) ||
                !(doc.Extension.GetPersistReference3(feature) is byte[] again) || !reference.SequenceEqual(again))
                throw new SwExportFailure("native_role_identity_unavailable", "probed feature identity did not round-trip: " + row.Get("name").AsString());
            return feature;
        }

        /// <summary>The feature's definition as read in the current (probed) state.</summary>
        private JsonValue.Object ProbeDefinition(IModelDoc2 doc, Feature feature)
        {
            JsonValue.Object state = InspectNativeProbeState(doc, feature, false);
            // Single throws unless the probed state holds exactly one feature row. That row's
            // definition is the reading.
            var row = (JsonValue.Object)((JsonValue.Array)state.Get("features")).Items.Single();
            return ObjectValue(row, "definition") ?? throw new NotSupportedException("probed feature definition unreadable");
        }

        /// <summary>
        /// Identity of one probed dimension: its name, owner, types and the path to an owner the
        /// feature depends on (empty for a dimension the feature owns). The probe adds the
        /// dimension's equation.
        /// </summary>
        private static JsonValue.Object ProbeIdentity(JsonValue.Object row, string featureReference, ProbeDimension item)
        {
            // owner_feature and owner_feature_native_name both take the row's name, and
            // scale_from_si is always 1 at this point.
            var identity = new JsonValue.Object
            {
                { "dimension_name", S(item.NativeName) },
                { "owner_feature", row.Get("name") },
                { "owner_feature_native_name", row.Get("name") },
                { "owner_feature_persistent_reference", S(featureReference) },
                { "owner_name", S(item.Owner.Name) },
                { "owner_type", S(item.Owner.GetTypeName2()) },
                { "parameter_type", N(item.ParameterType) },
                { "display_type", N(item.DisplayType) },
                { "driven_state", N(item.Dimension.DrivenState) },
                { "value_si", N(item.Dimension.SystemValue) },
                { "scale_from_si", N(1) },
                { "owner_dependency_path", item.DependencyPath ?? new JsonValue.Array() }
            };
            // The owner reference is written as base64 only when it is present and non-empty.
            if (item.OwnerReference != null && item.OwnerReference.Length != 0)
                identity.Add("owner_profile_reference", S(Convert.ToBase64String(item.OwnerReference)));
            if (item.PointIdentity != null)
                identity.Add("owned_point", new JsonValue.Object { { "sketch_feature_name", S(item.PointIdentity.Item1) }, { "id", S(item.PointIdentity.Item2) } });
            return identity;
        }

        /// <summary>
        /// Binds the dimension to the single native field that followed it: the field moves by
        /// exactly ±delta (times its scale) in the two readings and is back at its source value
        /// after restoration. No field, or more than one, leaves the dimension unbound. A
        /// counterbore depth that reads the dimension less the head clearance is bound with that
        /// clearance as its transform, and only while a blind (type 10) or through far-countersink
        /// (type 15) hole keeps its other fields in every state. ThreadDepth carries the shared
        /// depth's proof.
        /// </summary>
        private void BindRespondingField(IModelDoc2 doc, JsonValue.Object definition, ProbeDimension item,
            JsonValue.Object record, EquationProbeSource equation, double original, double delta,
            Dictionary<string, NativeProbeField> source, List<Dictionary<string, NativeProbeField>> readings,
            Dictionary<string, NativeProbeField> restored, JsonValue.Object sharedProof)
        {
            var matches = new List<KeyValuePair<string, NativeProbeField>>();
            Dictionary<string, double> sourceValues = source.ToDictionary(entry => entry.Key, entry => entry.Value.Value);
            // stateValues holds the positive reading at index 0, the negative reading at 1 and the
            // restored state at 2. The coupling checks and evidence below read these positions.
            List<Dictionary<string, double>> stateValues = readings.Concat(new[] { restored }).Select(state => state.ToDictionary(entry => entry.Key, entry => entry.Value.Value)).ToList();
            // When qualifier.Type is missing, holeType stays 0, which falls into the "otherwise
            // coupled" case below.
            sourceValues.TryGetValue("qualifier.Type", out double holeType);
            // Type 10 requires the blind coupling to agree and type 15 requires the through
            // far-countersink coupling to agree. Every other type counts as coupled.
            bool coupled = holeType == 10 ? BlindCouplingStatesAgree(sourceValues, stateValues) : holeType != 15 || ThroughCounterboreCouplingStatesAgree(sourceValues, stateValues);
            foreach (KeyValuePair<string, NativeProbeField> field in source)
            {
                // Qualifier entries (type -1) describe the hole and are never bound.
                if (field.Value.ParameterType != item.ParameterType) continue;
                // A field stays a candidate only when it appears in both readings and in the
                // restored state, and its restored value is near its source value.
                if (!readings[0].TryGetValue(field.Key, out NativeProbeField positive) || !readings[1].TryGetValue(field.Key, out NativeProbeField negative) ||
                    !restored.TryGetValue(field.Key, out NativeProbeField back) || !Near(back.Value, field.Value.Value)) continue;
                bool agrees;
                // A position field may follow the dimension in millimetres with either sign, so
                // both MToMm and -MToMm are tried as scales.
                if (field.Value.Kind == "position")
                    agrees = PositionProbeResponseAgrees(original, delta, field.Value.Value, positive.Value, negative.Value, MToMm) ||
                        PositionProbeResponseAgrees(original, delta, field.Value.Value, positive.Value, negative.Value, -MToMm);
                else if (field.Value.CounterboreHeadClearanceSi.HasValue)
                    agrees = CounterboreDepthProbeAgrees(original, delta, field.Value.Value, positive.Value, negative.Value,
                        field.Value.CounterboreHeadClearanceSi.Value, positive.CounterboreHeadClearanceSi ?? double.NaN, negative.CounterboreHeadClearanceSi ?? double.NaN) && coupled ||
                        ProbeResponseAgrees(original, delta, field.Value.Value, positive.Value, negative.Value, 1);
                else
                    agrees = ProbeResponseAgrees(original, delta, field.Value.Value, positive.Value, negative.Value, field.Value.ScaleFromSi == 0 ? 1 : field.Value.ScaleFromSi);
                // A profile dimension field also has to pass ProfileDimensionOwnerAgrees for the
                // field's profile reference, or it is dropped.
                if (agrees && field.Value.Kind == "profile_dimension" && !ProfileDimensionOwnerAgrees(doc, item, definition, field.Value.ProfileReference)) agrees = false;
                if (agrees) matches.Add(field);
            }
            // Zero matches leave the record's status unchanged. Two or more mark it ambiguous and
            // list each responding field key.
            if (matches.Count != 1)
            {
                if (matches.Count > 1)
                {
                    record.Set("status", S("ambiguous"));
                    var responding = new JsonValue.Array();
                    foreach (var match in matches) responding.Add(S(match.Key));
                    record.Add("responding_fields", responding);
                }
                return;
            }
            string key = matches[0].Key;
            NativeProbeField bound = matches[0].Value;
            const string propertyPrefix = "native_properties.";
            // The property name comes from the field's Property, else the key with
            // "native_properties." removed, else its role, else the key. For example, key
            // "native_properties.Depth" with no Property gives "Depth".
            string property = bound.Property ?? (key.StartsWith(propertyPrefix, StringComparison.Ordinal) ? key.Substring(propertyPrefix.Length) : bound.Role ?? key);
            // A counterbore depth that followed the dimension one to one needs no transform.
            bool counterbore = bound.CounterboreHeadClearanceSi.HasValue && !ProbeResponseAgrees(original, delta, bound.Value, readings[0][key].Value, readings[1][key].Value, 1);
            var samples = new JsonValue.Array();
            // Index 0 is the +delta reading and index 1 the -delta reading, matching the order in
            // which the probe took them.
            for (int index = 0; index < 2; index++)
            {
                var sample = new JsonValue.Object
                {
                    { "value_si", NativeHoleNumber(original + (index == 0 ? delta : -delta)) },
                    { "field_value", NativeHoleNumber(readings[index][key].Value) }
                };
                // Head clearance and hole coupling values are recorded only when the binding needs
                // the clearance transform.
                if (counterbore)
                {
                    sample.Add("head_clearance_si", N(readings[index][key].CounterboreHeadClearanceSi ?? double.NaN));
                    if (holeType == 10) AddBlindCouplingSample(sample, stateValues[index]);
                    if (holeType == 15) AddThroughCounterboreSample(sample, stateValues[index]);
                }
                samples.Add(sample);
            }
            var evidence = new JsonValue.Object
            {
                { "kind", S("causal_probe") },
                { "source_value_si", NativeHoleNumber(original) },
                { "restored_value_si", NativeHoleNumber(item.Dimension.SystemValue) },
                { "source_field_value", NativeHoleNumber(bound.Value) },
                { "restored_field_value", NativeHoleNumber(restored[key].Value) },
                { "samples", samples }
            };
            // The shared thread depth proof is attached only to a binding whose property is
            // ThreadDepth.
            if (sharedProof != null && property == "ThreadDepth") evidence.Add("shared_thread_depth", sharedProof);
            if (counterbore)
            {
                evidence.Add("source_head_clearance_si", N(bound.CounterboreHeadClearanceSi.Value));
                evidence.Add("restored_head_clearance_si", N(restored[key].CounterboreHeadClearanceSi ?? double.NaN));
                // Coupling evidence compares the source values with the restored state at index 2.
                if (holeType == 10) AddBlindCouplingEvidence(evidence, sourceValues, stateValues[2]);
                if (holeType == 15) AddThroughCounterboreEvidence(evidence, sourceValues, stateValues[2]);
            }
            // A zero scale is reported as 1. Optional identity parts are added only when present,
            // and storage_sign only when it is non-zero.
            var binding = new JsonValue.Object
            {
                { "field", S(key) },
                { "target_kind", S(bound.Kind) },
                { "property", S(property) },
                { "parameter_type", N(bound.ParameterType) },
                { "scale_from_si", N(bound.ScaleFromSi == 0 ? 1 : bound.ScaleFromSi) },
                { "dimension_name", S(item.NativeName) }
            };
            if (bound.Role != null) binding.Add("role", S(bound.Role));
            if (bound.PointId != null) binding.Add("point_id", S(bound.PointId));
            if (bound.SketchFeatureName != null) binding.Add("sketch_feature_name", S(bound.SketchFeatureName));
            if (bound.Axis != null) binding.Add("axis", S(bound.Axis));
            if (bound.StorageSign != 0) binding.Add("storage_sign", N(bound.StorageSign));
            if (item.OwnerReference != null && item.OwnerReference.Length != 0)
                binding.Add("owner_profile_reference", S(Convert.ToBase64String(item.OwnerReference)));
            if (counterbore)
                binding.Add("dimension_transform", new JsonValue.Object { { "kind", S("counterbore_depth_plus_head_clearance") }, { "head_clearance_si", N(bound.CounterboreHeadClearanceSi.Value) } });
            binding.Add("evidence", evidence);
            if (equation != null)
            {
                binding.Add("source_equation", S(equation.Text));
                binding.Add("source_equation_disabled", new JsonValue.Bool(equation.Disabled));
            }
            ((JsonValue.Array)definition.Get("native_dimension_bindings")).Add(binding);
            ((JsonValue.Array)record.Get("bindings")).Add(S(key));
            // The binding goes into the definition and the field key into the record before the
            // status turns bound.
            record.Set("status", S("bound"));
        }
    }
}
