/*
 * Configures native Hole Wizard features and checks the evidence that lets their driven dimensions
 * be trusted. ApplyNativeWizardProperties is the main path: it opens selection access on a created
 * feature's definition, sets direction, scope and end condition, writes each authored control and
 * property only where the read value differs, then commits with ModifyDefinition and rebuilds. The
 * helper methods map authored names onto the definition's property names, gather numeric drivers
 * while rejecting conflicting duplicates, and check end-reference identity, end-condition edits
 * and catalog defaults. NativeWizardDriverOffset and ValidateBlindNativeCouplingProof inspect a
 * JSON binding's transform and evidence, rejecting with SwStepFailure.
 */
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>
        /// Returns the head clearance offset from a binding's dimension_transform, or 0 when the
        /// binding has none or it is JSON null. The offset must be finite, non-negative and within
        /// 1e-10 of currentHeadClearance. For example, offset 0.0005 with a current clearance of
        /// 0.0005 passes, while a current clearance of 0.0006 throws as stale. A NaN current
        /// clearance also counts as stale.
        /// </summary>
        private static double NativeWizardDriverOffset(JsonValue.Object binding, SwWizardHoleDefinition definition, string property, int actualType, double currentHeadClearance)
        {
            JsonValue rawTransform;
            if (!binding.TryGet("dimension_transform", out rawTransform) || rawTransform.IsNull())
            {
                return 0;
            }
            // A present transform is accepted only for actual type 10, 14 or 15 on
            // CounterBoreDepth, with exactly two keys: kind set to the one supported string and a
            // numeric head_clearance_si. Anything else throws rather than being ignored.
            if (!(rawTransform is JsonValue.Object transform)
                || actualType is not (10 or 14 or 15)
                || property != "CounterBoreDepth"
                || transform.Items.Count != 2
                || !transform.TryGet("kind", out JsonValue rawKind)
                || !(rawKind is JsonValue.String kind)
                || kind.Value != "counterbore_depth_plus_head_clearance"
                || !transform.TryGet("head_clearance_si", out JsonValue rawOffset)
                || !(rawOffset is JsonValue.Number offsetNode))
            {
                throw new SwStepFailure("sw_hole_driver_transform_unqualified: " + property);
            }
            var offset = offsetNode.Value;
            if (double.IsNaN(offset) || double.IsInfinity(offset) || offset < 0
                || double.IsNaN(currentHeadClearance) || Math.Abs(currentHeadClearance - offset) > 1e-10)
            {
                throw new SwStepFailure("sw_hole_driver_transform_stale: " + property);
            }
            // The offset is only accepted while no gathered numeric driver for HeadClearance is
            // live; a live HeadClearance needs its own native dimension binding instead.
            if (NativeWizardNumericDrivers(definition).Any(item => item.Item1 == "HeadClearance" && item.Item2.IsLive))
            {
                throw new SwStepFailure("sw_hole_driver_transform_live_clearance_unproved: HeadClearance requires an independent native dimension binding");
            }
            // The evidence must show the clearance held at the offset at the source, after
            // restore, and in exactly two sample rows, each within 1e-10. A missing evidence
            // object or a non-object sample row fails as well.
            var evidence = binding.Get("evidence") as JsonValue.Object;
            if (evidence == null
                || Math.Abs(ReadNumber(evidence, "source_head_clearance_si") - offset) > 1e-10
                || Math.Abs(ReadNumber(evidence, "restored_head_clearance_si") - offset) > 1e-10
                || !evidence.TryGet("samples", out JsonValue rawProof)
                || !(rawProof is JsonValue.Array proof)
                || proof.Items.Count != 2
                || proof.Items.Any(item => !(item is JsonValue.Object row) || Math.Abs(ReadNumber(row, "head_clearance_si") - offset) > 1e-10))
            {
                throw new SwStepFailure("sw_hole_driver_transform_clearance_not_constant: " + property);
            }
            // Types 10 and 15 each need a further proof against the definition's end condition;
            // type 14 needs none beyond the constant clearance.
            if (actualType == 10)
            {
                ValidateBlindNativeCouplingProof(evidence, false, definition.EndCondition);
            }
            if (actualType == 15)
            {
                ValidateThroughCounterboreFarProof(evidence, definition.EndCondition);
            }
            return offset;
        }
        /// <summary>
        /// Checks that a blind hole's depth and drill angle stayed fixed. The end condition must be
        /// blind and the source depth positive. The restored values, and the current values when
        /// supplied, must equal the source. Each row under samples, plus angle_samples when
        /// countersink is true, must repeat the source depth and angle, and each array must hold
        /// exactly two rows. Any missing, non-numeric, NaN or infinite value throws the same
        /// coupling failure.
        /// </summary>
        private static void ValidateBlindNativeCouplingProof(JsonValue.Object evidence, bool countersink, int endCondition, double? currentDepth = null, double? currentDrill = null)
        {
            SwStepFailure Invalid()
            {
                return new SwStepFailure("sw_hole_blind_coupling_bottom_state_unproved");
            }
            double Read(JsonValue.Object row, string key)
            {
                if (row == null || !row.TryGet(key, out JsonValue raw) || !(raw is JsonValue.Number node) || double.IsNaN(node.Value) || double.IsInfinity(node.Value))
                {
                    throw Invalid();
                }
                return node.Value;
            }
            // Uses a relative tolerance of 1e-7 with an absolute floor of 1e-9. For 0.02 and
            // 0.020000001 the bound is about 2e-9, so the gap of 1e-9 passes; near zero, values
            // within 1e-9 count as equal.
            bool Same(double left, double right) => Math.Abs(left - right) <= Math.Max(1e-9, Math.Max(Math.Abs(left), Math.Abs(right)) * 1e-7);
            double sourceDepth = Read(evidence, "source_hole_depth_si");
            double sourceAngle = Read(evidence, "source_drill_angle_si");
            // A supplied current value that is NaN or infinite fails outright instead of being
            // compared.
            if (endCondition != (int)swEndConditions_e.swEndCondBlind || sourceDepth <= 0
                || !Same(Read(evidence, "restored_hole_depth_si"), sourceDepth)
                || !Same(Read(evidence, "restored_drill_angle_si"), sourceAngle)
                || (currentDepth.HasValue && (double.IsNaN(currentDepth.Value) || double.IsInfinity(currentDepth.Value) || !Same(currentDepth.Value, sourceDepth)))
                || (currentDrill.HasValue && (double.IsNaN(currentDrill.Value) || double.IsInfinity(currentDrill.Value) || !Same(currentDrill.Value, sourceAngle))))
            {
                throw Invalid();
            }
            foreach (var key in countersink ? new[] { "samples", "angle_samples" } : new[] { "samples" })
            {
                if (!evidence.TryGet(key, out JsonValue rawSamples) || !(rawSamples is JsonValue.Array samples) || samples.Items.Count != 2)
                {
                    throw Invalid();
                }
                foreach (var raw in samples.Items)
                {
                    if (!(raw is JsonValue.Object row) || !Same(Read(row, "hole_depth_si"), sourceDepth) || !Same(Read(row, "drill_angle_si"), sourceAngle))
                    {
                        throw Invalid();
                    }
                }
            }
        }
        /// <summary>
        /// Collects numeric drivers as pairs of native property name and driver. Diameter and depth
        /// come first, under the names chosen for the creator and end condition, then Length, then
        /// each control without an enum domain after name mapping. Explicit properties are appended
        /// unless their name is already present; in that case both value and equation text must
        /// match. For example, a mapped HoleDepth control at 0.01 and a HoleDepth property at 0.012
        /// throws.
        /// </summary>
        private static List<Tuple<string, Driver>> NativeWizardNumericDrivers(SwWizardHoleDefinition definition)
        {
            var output = new List<Tuple<string, Driver>>();
            if (definition.Diameter != null)
            {
                output.Add(Tuple.Create(NativeBoreProperty(definition), definition.Diameter));
            }
            if (definition.Depth != null)
            {
                output.Add(Tuple.Create(NativeDepthProperty(definition), definition.Depth));
            }
            if (definition.Length != null)
            {
                output.Add(Tuple.Create("Length", definition.Length));
            }
            foreach (var control in definition.Controls.Where(control => control.EnumDomain == null))
            {
                output.Add(Tuple.Create(NativeControlProperty(control.Name, definition), control.Value));
            }
            foreach (var property in definition.Properties)
            {
                // Tuple is a reference type, so FirstOrDefault yields null when no earlier entry
                // has this name.
                var existing = output.FirstOrDefault(item => item.Item1 == property.Name);
                if (existing == null)
                {
                    output.Add(Tuple.Create(property.Name, property.Value));
                    continue;
                }
                if (existing.Item2.Value != property.Value.Value || existing.Item2.Equation?.Text != property.Value.Equation?.Text)
                {
                    throw new SwStepFailure("sw_hole_conflicting_dimension_drivers: " + property.Name);
                }
            }
            return output;
        }

        /// <summary>
        /// Accepts the resolved end reference only when the lookup state is 0, an entity came back,
        /// and that entity's persist reference matches the expected bytes exactly; otherwise the
        /// reference counts as changed.
        /// </summary>
        private static void ValidateNativeWizardEndReferenceIdentity(byte[] expected, int state, object entity, byte[] actual)
        {
            if (state != 0 || entity == null || actual == null || !expected.SequenceEqual(actual))
            {
                throw new SwStepFailure("sw_hole_end_reference_identity_changed");
            }
        }

        /// <summary>
        /// Tapped and pipe tapped thru holes authored as through-next are
        /// created as through-all; every other hole keeps its creator end condition.
        /// </summary>
        private static int NativeCreatorEndCondition(SwWizardHoleDefinition definition)
        {
            // Contains is an ordinal, case-sensitive substring test, so any expected type name
            // containing Thru qualifies.
            return definition.EndConditionName == "swEndCondThroughNext"
                && definition.ExpectedHoleType != null
                && (definition.GeneralTypeName == "swWzdTap"
                    || definition.GeneralTypeName == "swWzdPipeTap")
                && definition.ExpectedHoleType.Contains("Thru")
                ? NativeHoleContracts.WizardEndConditionCode("swEndCondThroughAll")
                : definition.CreatorEndCondition;
        }

        /// <summary>
        /// Writes the authored end condition only when it differs, then reads it back. If the
        /// definition kept its old value, the refusal becomes a failure before any end reference is
        /// set. The reference is set only when one was resolved.
        /// </summary>
        private static void ApplyNativeWizardEndCondition(
            IWizardHoleFeatureData2 data,
            int authoredEndCondition,
            object endReference)
        {
            if (data.EndCondition != authoredEndCondition)
            {
                data.EndCondition = authoredEndCondition;
            }
            if (data.EndCondition != authoredEndCondition)
            {
                throw new SwStepFailure("sw_hole_native_end_condition_edit_refused");
            }
            if (endReference != null)
            {
                data.SetEndConditionReference(endReference);
            }
        }

        /// <summary>
        /// Configure and submit an already-created native Hole Wizard feature.
        /// Any refusal releases selection access without committing the edit.
        /// </summary>
        private void ApplyNativeWizardProperties(
            Feature feature,
            SwWizardHoleDefinition definition,
            bool reverse,
            byte[] endReferenceIdentity,
            Func<List<IBody2>> resolveScopeBodies)
        {
            // The as cast yields null when the definition does not implement
            // IWizardHoleFeatureData2.
            var data = feature.GetDefinition() as IWizardHoleFeatureData2;
            if (data == null) throw new SwStepFailure("sw_hole_native_definition_missing");
            // These flags drive the finally block: selection access is released only when it was
            // granted and the edit was never committed.
            bool accessed = false, modified = false;
            try
            {
                // Type and end condition are captured before any edit, so a later end-condition
                // change can be detected and logged.
                var observedType = data.Type;
                var observedEndCondition = data.EndCondition;
                accessed = data.AccessSelections(_ctx.Doc, null);
                if (!accessed) throw new SwStepFailure("sw_hole_native_selections_unavailable");
                data.ReverseDirection = reverse;
                data.FeatureScope = definition.FeatureScope;
                data.AutoSelect = definition.AutoSelect;
                // A null resolver or an empty list leaves the scope bodies untouched. Each body is
                // wrapped in DispatchWrapper so COM marshals the array as IDispatch objects.
                var scopeBodies = resolveScopeBodies?.Invoke() ?? new List<IBody2>();
                if (scopeBodies.Count > 0)
                {
                    data.FeatureScopeBodies = scopeBodies
                        .Select(body => new DispatchWrapper(body))
                        .ToArray();
                }
                // The requested and held counts are logged here and again before commit, so the
                // log shows whether the definition kept the scope.
                if (scopeBodies.Count > 0)
                {
                    _ctx.Log("native Wizard scope setter: requested=" + scopeBodies.Count
                        + " held=" + data.GetFeatureScopeBodiesCount() + " auto=" + data.AutoSelect);
                }
                object endReference = null;
                // The end reference is looked up by its persist reference and must resolve back to
                // identical bytes before it is applied.
                if (endReferenceIdentity != null)
                {
                    endReference = _ctx.Doc.Extension.GetObjectByPersistReference3(endReferenceIdentity, out var state);
                    ValidateNativeWizardEndReferenceIdentity(
                        endReferenceIdentity,
                        state,
                        endReference,
                        endReference == null ? null : _ctx.Doc.Extension.GetPersistReference3(endReference) as byte[]);
                }
                ApplyNativeWizardEndCondition(
                    data,
                    definition.EndCondition,
                    endReference);

                // The type is read after the end condition is applied. If the end condition
                // changed and an expected type is known, applicability is judged against the
                // expected type instead.
                var actualType = NativeHoleContracts.HoleTypeName(data.Type);
                if (observedEndCondition != data.EndCondition && definition.ExpectedHoleType != null)
                {
                    _ctx.Log("native Wizard end condition " + observedEndCondition + " -> " +
                        data.EndCondition + ": created type " + observedType + " (" + actualType +
                        "), properties judged as " + definition.ExpectedHoleType);
                    actualType = definition.ExpectedHoleType;
                }
                foreach (var control in definition.Controls)
                {
                    var value = NativeHoleValue(control.Value, control.Quantity);
                    // A counterbore head-clearance control on a type without HeadClearance is
                    // tolerated only when it is not live, its value is 0 and the definition
                    // already reads 0.
                    if (NativeCounterBoreHeadClearance(definition, control.Name) && !NativeHoleContracts.PropertyApplies(actualType, "HeadClearance"))
                    {
                        if (control.Value.IsLive || value != 0 || data.HeadClearance != 0)
                        {
                            throw new SwStepFailure("sw_hole_counterbore_clearance_type_unqualified: " + actualType);
                        }
                    }
                    switch (control.Name)
                    {
                        case "ScrewFit":
                            if (definition.GeneralTypeName == "swWzdHole" || definition.GeneralTypeName == "swWzdHoleSlot")
                            {
                                // Plain holes and hole slots validate the fit instead of writing
                                // it. The checked cast makes an out-of-range value throw
                                // OverflowException rather than wrap.
                                ValidateNativePlainThroughFit(data, definition, checked((int)value));
                                break;
                            }
                            if (data.HoleFit != (int)value)
                            {
                                data.HoleFit = checked((int)value);
                            }
                            break;
                        case "HeadClearanceType":
                            // HeadClearanceType is never written here; it must already match what
                            // the creator produced.
                            if (data.HeadClearanceType != (int)value)
                            {
                                throw new SwStepFailure("sw_hole_creator_choice_mismatch: HeadClearanceType");
                            }
                            break;
                        case "CosmeticThreadType":
                            if (data.CosmeticThreadType != (int)value)
                            {
                                data.CosmeticThreadType = checked((int)value);
                            }
                            break;
                        case "ThreadEndCondition":
                            if (data.ThreadEndCondition != (int)value)
                            {
                                data.ThreadEndCondition = checked((int)value);
                            }
                            break;
                        case "TapType":
                            if (data.TapType != (int)value)
                            {
                                data.TapType = checked((int)value);
                            }
                            break;
                        default:
                            // Any other control is written as geometry under its mapped native
                            // name, only when it differs by more than 1e-10.
                            var property = NativeControlProperty(control.Name, definition);
                            if (Math.Abs(NativeHoleGeometry.Read(data, property) - value) > 1e-10)
                            {
                                NativeHoleGeometry.Write(data, property, value);
                            }
                            break;
                    }
                }
                // Thread class applies only to tap and pipe tap holes, and is skipped when empty.
                if (!string.IsNullOrEmpty(definition.ThreadClass)
                    && (definition.GeneralTypeName == "swWzdTap" || definition.GeneralTypeName == "swWzdPipeTap"))
                {
                    if (data.ThreadClass != definition.ThreadClass)
                    {
                        data.ThreadClass = definition.ThreadClass;
                    }
                }

                // Because && binds tighter than ||, each optional countersink flag is compared
                // only when authored. These flags are not set here, so any difference from the
                // created feature fails.
                if (definition.NearSideCountersink.HasValue && data.NearSideCounterSink != definition.NearSideCountersink.Value
                    || definition.FarSideCountersink.HasValue && data.FarSideCounterSink != definition.FarSideCountersink.Value
                    || definition.UnderHeadCountersink.HasValue && data.UnderHeadCounterSink != definition.UnderHeadCountersink.Value)
                {
                    throw new SwStepFailure("sw_hole_creator_optional_countersink_mismatch: explicit creator dimensions are required");
                }

                // Properties are applied after controls, so a property with the same native name
                // overwrites the value a control wrote.
                foreach (var control in definition.Properties)
                {
                    // Reject a property the actual IWizardHoleFeatureData type
                    // does not expose.
                    if (!NativeHoleContracts.PropertyApplies(actualType, control.Name))
                    {
                        throw new SwStepFailure("sw_hole_native_property_not_applicable: " + control.Name);
                    }
                    var value = NativeHoleValue(control.Value, control.Quantity);
                    if (Math.Abs(NativeHoleGeometry.Read(data, control.Name) - value) > 1e-10)
                    {
                        NativeHoleGeometry.Write(data, control.Name, value);
                    }
                }

                if (scopeBodies.Count > 0)
                {
                    _ctx.Log("native Wizard scope before commit: held=" + data.GetFeatureScopeBodiesCount()
                        + " auto=" + data.AutoSelect);
                }
                // After a successful commit the finally block does not release selection access. A
                // refusal leaves modified false, so access is released there.
                modified = feature.ModifyDefinition(data, _ctx.Doc, null);
                if (!modified) throw new SwStepFailure("sw_hole_native_property_edit_refused");
            }
            finally
            {
                if (accessed && !modified) data.ReleaseSelectionAccess();
                // The definition's COM object is released on every path, success or failure.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(data);
            }
            // The rebuild runs only after a successful commit, since any earlier throw leaves the
            // method before this point.
            if (!_ctx.Doc.ForceRebuild3(false))
            {
                throw new SwStepFailure("sw_hole_native_property_rebuild_failed");
            }
        }

        /// <summary>
        /// Maps an authored control name to the definition's property name. Countersink creators
        /// use the plain CounterSink names for the near countersink, counterbore creators use Mid
        /// names for the under-head countersink, and the two tap names map for every type. For
        /// example, NearCounterSinkDiameter becomes CounterSinkDiameter on swWzdCounterSink but
        /// stays unchanged on swWzdCounterBore. With no definition, only the tap mappings apply.
        /// </summary>
        private static string NativeControlProperty(
            string name,
            SwWizardHoleDefinition definition = null)
        {
            if (definition != null
                && (definition.GeneralTypeName == "swWzdCounterSinkSlot" || definition.GeneralTypeName == "swWzdCounterSink"))
            {
                if (name == "NearCounterSinkDiameter") return "CounterSinkDiameter";
                if (name == "NearCounterSinkAngle") return "CounterSinkAngle";
            }
            if (definition != null
                && (definition.GeneralTypeName == "swWzdCounterBoreSlot" || definition.GeneralTypeName == "swWzdCounterBore"))
            {
                if (name == "UnderHeadCounterSinkDiameter") return "MidCounterSinkDiameter";
                if (name == "UnderHeadCounterSinkAngle") return "MidCounterSinkAngle";
            }
            return name switch
            {
                "TapThreadDepth" => "ThreadDepth",
                "TapDrillAngle" => "DrillAngle",
                _ => name,
            };
        }

        /// <summary>
        /// Chooses the property that holds the bore diameter. Creators that accept a slot length
        /// take ThruHoleDiameter or HoleDiameter, whichever the expected type exposes, checked in
        /// that order. Tap creators take the ThruTap or Tap drill diameter, legacy tapered types
        /// take MinorDiameter, and other legacy types take Diameter. Otherwise the result is
        /// ThruHoleDiameter when the end condition name is swEndCondThroughAll, and HoleDiameter
        /// when it is not.
        /// </summary>
        private static string NativeBoreProperty(SwWizardHoleDefinition definition)
        {
            var blind = definition.EndConditionName == "swEndCondThroughAll";
            var creator = NativeHoleContracts.GetCreator(
                definition.GeneralTypeName,
                definition.LegacyTypeName);
            if (creator.AcceptsSlotLength)
            {
                if (NativeHoleContracts.PropertyApplies(definition.ExpectedHoleType, "ThruHoleDiameter"))
                {
                    return "ThruHoleDiameter";
                }
                if (NativeHoleContracts.PropertyApplies(definition.ExpectedHoleType, "HoleDiameter"))
                {
                    return "HoleDiameter";
                }
            }
            if (definition.GeneralTypeName == "swWzdTap" || definition.GeneralTypeName == "swWzdPipeTap")
            {
                return blind ? "ThruTapDrillDiameter" : "TapDrillDiameter";
            }
            if (definition.GeneralTypeName == "swWzdLegacy")
            {
                return definition.LegacyTypeName == "swTapered" || definition.LegacyTypeName == "swTaperedDrilled"
                    ? "MinorDiameter"
                    : "Diameter";
            }
            return blind ? "ThruHoleDiameter" : "HoleDiameter";
        }

        /// <summary>
        /// Mirrors NativeBoreProperty for depth, with the same slot, tap and end-condition choices;
        /// every legacy type uses Depth.
        /// </summary>
        private static string NativeDepthProperty(SwWizardHoleDefinition definition)
        {
            var blind = definition.EndConditionName == "swEndCondThroughAll";
            var creator = NativeHoleContracts.GetCreator(
                definition.GeneralTypeName,
                definition.LegacyTypeName);
            if (creator.AcceptsSlotLength)
            {
                if (NativeHoleContracts.PropertyApplies(definition.ExpectedHoleType, "ThruHoleDepth"))
                {
                    return "ThruHoleDepth";
                }
                if (NativeHoleContracts.PropertyApplies(definition.ExpectedHoleType, "HoleDepth"))
                {
                    return "HoleDepth";
                }
            }
            if (definition.GeneralTypeName == "swWzdTap" || definition.GeneralTypeName == "swWzdPipeTap")
            {
                return blind ? "ThruTapDrillDepth" : "TapDrillDepth";
            }
            if (definition.GeneralTypeName == "swWzdLegacy")
            {
                return "Depth";
            }
            return blind ? "ThruHoleDepth" : "HoleDepth";
        }

        /// <summary>
        /// Returns without checks unless the expected type value is 25, the end condition is
        /// through-all and a witness exists. An authored ThruHoleDiameter driver also skips the
        /// check.
        /// </summary>
        private static void ValidateNativeWizardCatalogDefaults(IWizardHoleFeatureData2 data, SwWizardHoleDefinition definition)
        {
            // A counterbore thru-all hole without an authored thru diameter
            // must read back the catalog witness's positive thru diameter.
            if (definition.ExpectedHoleTypeValue.GetValueOrDefault() != 25
                || definition.EndCondition != (int)swEndConditions_e.swEndCondThroughAll
                || definition.Witness == null)
            {
                return;
            }
            if (NativeWizardNumericDrivers(definition).Any(item => item.Item1 == "ThruHoleDiameter"))
            {
                return;
            }
            var witness = definition.Witness;
            if (witness.HoleType != "swHoleThru" || witness.Dimensions == null)
            {
                throw new SwStepFailure("sw_hole_catalog_default_readback_missing: ThruHoleDiameter");
            }
            // Exactly one finite, positive ThruHoleDiameter must appear in the witness; none or
            // duplicates fail.
            var dimensions = witness.Dimensions.Where(item => item.Property == "ThruHoleDiameter").ToArray();
            if (dimensions.Length != 1 || double.IsNaN(dimensions[0].ValueSi)
                || double.IsInfinity(dimensions[0].ValueSi) || dimensions[0].ValueSi <= 0)
            {
                throw new SwStepFailure("sw_hole_catalog_default_readback_missing: ThruHoleDiameter");
            }
            if (data == null)
            {
                throw new SwStepFailure("sw_hole_catalog_default_readback_missing: ThruHoleDiameter");
            }
            double actual;
            // A COM error during the read is reported as a missing readback instead of being
            // propagated.
            try
            {
                actual = NativeHoleGeometry.Read(data, "ThruHoleDiameter");
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                throw new SwStepFailure("sw_hole_catalog_default_readback_missing: ThruHoleDiameter");
            }
            // The readback must be finite, positive and within 1e-8 of the witness. For example, a
            // witness of 0.011 and a readback of 0.01100002 differ by 2e-8 and fail.
            if (double.IsNaN(actual) || double.IsInfinity(actual) || actual <= 0
                || Math.Abs(actual - dimensions[0].ValueSi) > 1e-8)
            {
                throw new SwStepFailure("sw_hole_catalog_default_readback_mismatch: ThruHoleDiameter");
            }
        }
    }
}
