/*
 * Binds the numeric drivers of a hole-wizard feature to that feature's own dimensions, and does
 * nothing in "evaluated" parameter mode. BindNativeWizardDrivers reads the live wizard data to
 * find which drivers are live or differ from the model. It captures the native dimension bindings
 * once, then handles each driver in a fixed order: it either writes a dimension value or adds an
 * equation, checks that exactly one enabled equation now targets that dimension, and records the
 * outcome. Countersink diameters go through MapCountersinkNativeDriver, which checks the captured
 * evidence before adding the head-clearance tangent term. Any failure throws SwStepFailure with a
 * code string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
  public sealed partial class SwFeatureBuilder
  {
    /// <summary>
    /// Wizard hole type codes, compared with the Type read from the feature definition. The blind,
    /// through and far-side forms of counterbore and countersink are tested as groups of these
    /// constants throughout.
    /// </summary>
    private const int CounterboreBlindHoleType = 10;
    private const int CounterboreHoleType = 14;
    private const int CounterboreFarSideHoleType = 15;
    private const int CountersinkBlindHoleType = 43;
    private const int CountersinkHoleType = 44;
    private const int CountersinkFarSideHoleType = 45;
    /// <summary>
    /// For this type a changed ThreadDepth asks the capture for shared thread-depth data, and
    /// several candidate dimensions are narrowed to one controller.
    /// </summary>
    private const int SharedThreadDepthHoleType = 46;
    /// <summary>
    /// For this type a live TapDrillDepth forces ThreadDepth to be rebound even when ThreadDepth
    /// itself matches.
    /// </summary>
    private const int TapThreadDepthHoleType = 56;
    /// <summary>
    /// The only head clearance type that MapCountersinkNativeDriver accepts.
    /// </summary>
    private const int SpecifiedHeadClearanceType = 0;

    /// <summary>
    /// Result of mapping a countersink diameter: when Equation is null, ValueSi is written straight
    /// to the dimension; otherwise Equation is bound and ValueSi is not used.
    /// </summary>
    private sealed class CountersinkNativeDriver
    {
      public double ValueSi { get; set; }
      public string Equation { get; set; }
    }

    /// <summary>
    /// Compares each wizard driver with the built feature, then rebinds only the changed ones to
    /// their native dimensions. It writes a binding record for every driver and one for positions.
    /// </summary>
    private void BindNativeWizardDrivers(PlanStep step, Feature feature, SwWizardHoleDefinition definition)
    {
      // Evaluated mode returns before any binding is recorded, including the positions record.
      if (_ctx.ParameterMode == "evaluated") return;
      List<Tuple<string, Driver>> drivers = NativeWizardNumericDrivers(definition);
      // These live flags later force dependent properties (counterbore depth, countersink
      // diameter) into the changed set, even when their current values match.
      var liveCounterSinkAngle = drivers.Any(item => item.Item1 == "CounterSinkAngle" && item.Item2.IsLive);
      var liveCounterSinkHeadClearance = drivers.Any(item => item.Item1 == "HeadClearance" && item.Item2.IsLive);
      var changed = new HashSet<string>(StringComparer.Ordinal);
      // NaN marks values the current hole type does not carry; the coupling validators receive
      // these as they are.
      double currentHeadClearance = double.NaN;
      double currentCounterSinkAngleSi = double.NaN;
      double blindCouplingDepth = double.NaN;
      double blindCouplingAngle = double.NaN;
      double farHeadClearance = double.NaN;
      double farCounterSinkAngle = double.NaN;
      bool farSideCounterSink = false;
      // Stays -1 for non-countersink types, which MapCountersinkNativeDriver rejects because it
      // requires SpecifiedHeadClearanceType.
      int currentHeadClearanceType = -1;
      int nativeType;
      // The COM definition is released in the finally block, so every value needed later is copied
      // into locals first.
      IWizardHoleFeatureData2 actual = feature.GetDefinition() as IWizardHoleFeatureData2;
      if (actual == null) throw new SwStepFailure("sw_hole_native_definition_missing");
      try
      {
        nativeType = actual.Type;
        if (nativeType == CounterboreBlindHoleType || nativeType == CountersinkBlindHoleType)
        {
          // Blind coupling is only supported with a blind end condition; the depth and drill angle
          // are kept as proof inputs for ValidateBlindNativeCouplingProof.
          if (actual.EndCondition != (int)swEndConditions_e.swEndCondBlind) throw new SwStepFailure("sw_hole_blind_coupling_end_condition_unqualified");
          blindCouplingDepth = actual.HoleDepth;
          blindCouplingAngle = actual.DrillAngle;
        }
        if (nativeType == CounterboreBlindHoleType || nativeType == CounterboreHoleType || nativeType == CounterboreFarSideHoleType || nativeType == CountersinkBlindHoleType || nativeType == CountersinkHoleType || nativeType == CountersinkFarSideHoleType) currentHeadClearance = actual.HeadClearance;
        if (nativeType == CounterboreFarSideHoleType || nativeType == CountersinkFarSideHoleType)
        {
          // Far-side types must be through-all with FarSideCounterSink set; otherwise the far-side
          // state counts as unproved and the step fails.
          if (actual.EndCondition != (int)swEndConditions_e.swEndCondThroughAll || !actual.FarSideCounterSink) throw new SwStepFailure(nativeType == CounterboreFarSideHoleType ? "sw_hole_counterbore_far_state_unproved" : "sw_hole_countersink_far_state_unproved");
          farHeadClearance = actual.FarCounterSinkDiameter;
          farCounterSinkAngle = actual.FarCounterSinkAngle;
          farSideCounterSink = actual.FarSideCounterSink;
        }
        if (nativeType == CountersinkBlindHoleType || nativeType == CountersinkHoleType || nativeType == CountersinkFarSideHoleType) {
          currentCounterSinkAngleSi = actual.CounterSinkAngle;
          currentHeadClearanceType = (int)actual.HeadClearanceType;
        }
        // A live countersink angle changes the derived diameter, so a CounterSinkDiameter driver
        // must be present to carry that transform.
        if ((nativeType == CountersinkBlindHoleType || nativeType == CountersinkHoleType || nativeType == CountersinkFarSideHoleType) && liveCounterSinkAngle &&
            !drivers.Any(item => item.Item1 == "CounterSinkDiameter")) throw new SwStepFailure("sw_hole_countersink_live_angle_requires_raw_diameter_contract");
        foreach (Tuple<string, Driver> item in drivers)
        {
          // Properties whose geometry unit is "rad" are compared as angles; all others as lengths.
          string valueKind = NativeHoleContracts.GeometryUnit(item.Item1) == "rad" ? "angle" : "length";
          double actualValue = NativeHoleGeometry.Read(actual, item.Item1);
          // A driver is skipped only if it is literal, no forcing rule applies, and the model
          // value is finite and within 1E-9 of NativeHoleValue. A NaN or infinite model value
          // always counts as changed.
          if (!item.Item2.IsLive
              && !(nativeType == TapThreadDepthHoleType && item.Item1 == "ThreadDepth" && drivers.Any(pair => pair.Item1 == "TapDrillDepth" && pair.Item2.IsLive))
              && !((nativeType == CounterboreBlindHoleType || nativeType == CounterboreHoleType || nativeType == CounterboreFarSideHoleType) && item.Item1 == "CounterBoreDepth" && liveCounterSinkHeadClearance)
              && !((nativeType == CountersinkBlindHoleType || nativeType == CountersinkHoleType || nativeType == CountersinkFarSideHoleType) && item.Item1 == "CounterSinkDiameter" && (liveCounterSinkAngle || liveCounterSinkHeadClearance))
              && !double.IsNaN(actualValue) && !double.IsInfinity(actualValue) && !(Math.Abs(actualValue - NativeHoleValue(item.Item2, valueKind)) > 1E-9)) continue;
          changed.Add(item.Item1);
        }
      }
      finally { Marshal.ReleaseComObject(actual); }
      // Stays null when nothing changed; the loop below only reads it for properties in changed.
      JsonValue.Object nativeCapture = null;
      if (changed.Count > 0) nativeCapture = new SwInspector(_ctx.Sw, _ctx.Log).CaptureNativeFeatureDimensionBindings(_ctx.Doc, feature, nativeType == SharedThreadDepthHoleType && changed.Contains("ThreadDepth"));
      // TapDrillDepth is bound first and CounterSinkAngle second; OrderBy is stable, so the other
      // drivers keep their original order.
      foreach (Tuple<string, Driver> item in drivers.OrderBy(entry => entry.Item1 == "TapDrillDepth" ? 0 : entry.Item1 == "CounterSinkAngle" ? 1 : 2))
      {
        string role = "native_hole." + item.Item1;
        Driver desired = item.Item2;
        // Unchanged drivers are still recorded, as literal with no parameter name.
        if (!changed.Contains(item.Item1)) { RecordBinding(step, role, "literal", null, null); continue; }
        // Keeps only capture rows that target this wizard property.
        JsonValue.Object[] captured = ((JsonValue.Array)nativeCapture.Get("native_dimension_bindings")).Items.Cast<JsonValue.Object>().Where(row => { JsonValue value; return row.TryGet("target_kind", out value) && value.AsString() == "property" && row.Get("property").AsString() == item.Item1; }).ToArray();
        string[] parameterNames = captured.Select(row => row.Get("dimension_name").AsString()).Distinct(StringComparer.Ordinal).ToArray();
        // A shared thread depth can map to several dimensions; SelectController picks one name
        // from the captured rows.
        if (parameterNames.Length > 1 && item.Item1 == "ThreadDepth" && nativeType == SharedThreadDepthHoleType) parameterNames = new[] { NativeWizardSharedThreadDepth.SelectController(captured) };
        // Without exactly one target dimension the driver cannot be bound unambiguously.
        if (parameterNames.Length != 1) throw new SwStepFailure("sw_hole_driver_identity_unproved: " + item.Item1);
        // The remove-thread transform path needs a single captured row, because its inverse
        // mapping is computed from that row alone.
        if (captured.Any(row => { JsonValue value; if (!row.TryGet("dimension_transform", out value)) return false; var mapping = value as JsonValue.Object; return mapping != null && mapping.Get("kind").AsString() == "tap_remove_thread_recess_from_total_depth"; }))
        {
          if (captured.Length != 1) throw new SwStepFailure("sw_hole_remove_thread_inverse_dimension_ambiguous");
          RemoveThreadNativeDriver inverse = MapRemoveThreadNativeDriver(captured[0], nativeCapture, definition, nativeType);
          if (inverse.Equation == null)
          {
            // A null equation from the inverse mapping means a literal write in the active
            // configuration only.
            IDimension exact = _ctx.Doc.Parameter(EquationText.DimensionTarget(parameterNames[0])) as IDimension;
            if (exact == null || exact.SetSystemValue3(inverse.ValueSi, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null) != (int)swSetValueReturnStatus_e.swSetValue_Successful)
              throw new SwStepFailure("sw_hole_remove_thread_inverse_dimension_edit_refused");
          }
          else
          {
            string eq;
            if (AddHoleEquation(parameterNames[0], inverse.Equation, out eq) != "bound") throw new SwStepFailure("sw_hole_remove_thread_inverse_binding_failed: " + eq);
            // After binding, exactly one equation must target the dimension and it must not be
            // disabled; otherwise the binding did not take effect.
            var indices = EquationRollback.IndicesFor(EquationTexts(), EquationText.DimensionTarget(parameterNames[0]));
            if (indices.Count != 1 || SwEquationStates.ReadDisabled(_ctx.Eq)[indices[0]])
              throw new SwStepFailure("sw_hole_remove_thread_inverse_equation_inactive");
          }
          // The recorded expression is the desired equation text, or null when the driver was
          // literal.
          RecordBinding(step, role, inverse.Equation == null ? "literal" : "bound", parameterNames[0], desired.Equation != null ? desired.Equation.Text : null); continue;
        }
        // Countersink diameter rows carry a transform that adds the head-clearance term, so they
        // are mapped rather than offset.
        if (captured.Any(row =>
        {
          JsonValue transform; if (!row.TryGet("dimension_transform", out transform)) return false;
          var mapping = transform as JsonValue.Object; JsonValue kind; return mapping != null && mapping.TryGet("kind", out kind) && kind.AsString() == "countersink_diameter_plus_head_clearance_tangent";
        }))
        {
          if (captured.Length != 1) throw new SwStepFailure("sw_hole_driver_transform_ambiguous: " + item.Item1);
          // The blind and far-side proofs are checked here against values read from the live
          // feature, and checked again inside the mapper with null expectations.
          if (nativeType == CountersinkBlindHoleType) ValidateBlindNativeCouplingProof(captured[0].Get("evidence") as JsonValue.Object, true, definition.EndCondition, blindCouplingDepth, blindCouplingAngle);
          if (nativeType == CountersinkFarSideHoleType) ValidateThroughCountersinkFarProof(captured[0].Get("evidence") as JsonValue.Object, definition.EndCondition, farHeadClearance, farCounterSinkAngle, farSideCounterSink);
          CountersinkNativeDriver mappedCountersinkDriver = MapCountersinkNativeDriver(captured[0], nativeCapture, definition, item.Item1, nativeType, currentHeadClearanceType, currentHeadClearance, currentCounterSinkAngleSi, desired, _ctx.AngularEquationsInDegrees);
          if (mappedCountersinkDriver.Equation == null)
          {
            IDimension exact = _ctx.Doc.Parameter(EquationText.DimensionTarget(parameterNames[0])) as IDimension;
            if (exact == null || exact.SetSystemValue3(mappedCountersinkDriver.ValueSi, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null) != (int)swSetValueReturnStatus_e.swSetValue_Successful)
              throw new SwStepFailure("sw_hole_dimension_edit_refused: " + item.Item1);
          }
          else
          {
            string eq;
            if (AddHoleEquation(parameterNames[0], mappedCountersinkDriver.Equation, out eq) != "bound") throw new SwStepFailure("sw_hole_driver_binding_failed: " + item.Item1 + " " + eq);
            var indices = EquationRollback.IndicesFor(EquationTexts(), EquationText.DimensionTarget(parameterNames[0]));
            if (indices.Count != 1 || SwEquationStates.ReadDisabled(_ctx.Eq)[indices[0]]) throw new SwStepFailure("sw_hole_driver_equation_inactive: " + item.Item1);
          }
          // When the desired driver was literal but the angle was live, the generated equation is
          // recorded as the expression.
          RecordBinding(step, role, mappedCountersinkDriver.Equation != null ? "bound" : "literal", parameterNames[0], desired.Equation != null ? desired.Equation.Text : mappedCountersinkDriver.Equation); continue;
        }
        // For counterbore blind and far-side types, every row with a non-null transform must pass
        // its coupling proof before an offset is derived.
        if (nativeType == CounterboreBlindHoleType) foreach (JsonValue.Object row in captured.Where(candidate => { JsonValue value; return candidate.TryGet("dimension_transform", out value) && !value.IsNull(); })) ValidateBlindNativeCouplingProof(row.Get("evidence") as JsonValue.Object, false, definition.EndCondition, blindCouplingDepth, blindCouplingAngle);
        if (nativeType == CounterboreFarSideHoleType) foreach (JsonValue.Object row in captured.Where(candidate => { JsonValue value; return candidate.TryGet("dimension_transform", out value) && !value.IsNull(); })) ValidateThroughCounterboreFarProof(row.Get("evidence") as JsonValue.Object, definition.EndCondition, farHeadClearance, farCounterSinkAngle, farSideCounterSink);
        // Every captured row must give the same offset; for example, rows with offsets 0 and 0.001
        // would be rejected as ambiguous.
        double[] offsetChoices = captured.Select(row => NativeWizardDriverOffset(row, definition, item.Item1, nativeType, currentHeadClearance)).Distinct().ToArray();
        if (offsetChoices.Length != 1) throw new SwStepFailure("sw_hole_driver_transform_ambiguous: " + item.Item1);
        double offsetSi = offsetChoices[0];
        // A literal driver writes its desired value plus the offset, for example a desired value
        // giving 0.005 m with a 0.001 offset writes 0.006.
        if (!desired.IsLive)
        {
          IDimension dimension = _ctx.Doc.Parameter(EquationText.DimensionTarget(parameterNames[0])) as IDimension;
          if (dimension == null) throw new SwStepFailure("sw_hole_dimension_identity_missing: " + item.Item1);
          string valueKind = NativeHoleContracts.GeometryUnit(item.Item1) == "rad" ? "angle" : "length";
          int rc = dimension.SetSystemValue3(NativeHoleValue(desired, valueKind) + offsetSi, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null);
          if (rc != (int)swSetValueReturnStatus_e.swSetValue_Successful) throw new SwStepFailure("sw_hole_dimension_edit_refused: " + item.Item1 + " code=" + rc);
          RecordBinding(step, role, "literal", parameterNames[0], null); continue;
        }
        // For a nonzero offset the desired expression is wrapped; an offset of 0.002 becomes
        // "(expr) + " followed by EquationText.Millimetres(2).
        string equation = offsetSi == 0d ? desired.Equation.Text : "(" + desired.Equation.Text + ") + " + EquationText.Millimetres(offsetSi * 1000d);
        string message;
        if (AddHoleEquation(parameterNames[0], equation, out message) != "bound") throw new SwStepFailure("sw_hole_driver_binding_failed: " + item.Item1 + " " + message);
        // Same single-and-enabled check as the other equation paths.
        var activeIndices = EquationRollback.IndicesFor(EquationTexts(), EquationText.DimensionTarget(parameterNames[0]));
        if (activeIndices.Count != 1 || SwEquationStates.ReadDisabled(_ctx.Eq)[activeIndices[0]]) throw new SwStepFailure("sw_hole_driver_equation_inactive: " + item.Item1);
        RecordBinding(step, role, "bound", parameterNames[0], desired.Equation.Text);
      }
      // Hole positions are recorded as bound to the feature itself, under the feature name.
      RecordBinding(step, "native_hole.positions", "bound", feature.Name, null);
    }

    /// <summary>
    /// Checks that the captured diameter binding shows diameter = width + 2·h·tan(angle/2), with
    /// both dimensions owned locally and symmetric probe samples. It then returns either a literal
    /// SI value or an equation. Any failed check throws the transform-identity failure for the
    /// property.
    /// </summary>
    private static CountersinkNativeDriver MapCountersinkNativeDriver(JsonValue.Object binding, JsonValue.Object capture, SwWizardHoleDefinition definition, string property, int actualType, int mode, double currentH, double currentAngle, Driver desired, bool angularDegrees)
    {
      Exception Unproved() { return new SwStepFailure("sw_hole_driver_transform_identity_unproved: " + property); }
      string RequiredString(JsonValue.Object item, string key) { JsonValue value; if (!item.TryGet(key, out value) || value.IsNull() || value.Type != JsonValueType.String || string.IsNullOrWhiteSpace(value.AsString())) { throw Unproved(); } return value.AsString(); }
      // Missing, null, non-numeric, NaN or infinite values all count as unproved.
      double RequiredNumber(JsonValue.Object item, string key) { JsonValue value; if (!item.TryGet(key, out value) || value.IsNull() || value.Type != JsonValueType.Number) { throw Unproved(); } double number = value.AsNumber(); if (double.IsNaN(number) || double.IsInfinity(number)) { throw Unproved(); } return number; }
      // Relative tolerance of 1E-06 times the largest magnitude, never below 1; with a=0.01 and
      // c=1.5 the allowed gap is 1E-06.
      bool Consistent(double a, double b, double c) { return Math.Abs(a - b) <= 1E-06 * Math.Max(Math.Max(1d, Math.Abs(a)), Math.Max(Math.Abs(b), Math.Abs(c))); }

      var type = actualType;
      JsonValue.Object transform = binding.Get("dimension_transform") as JsonValue.Object;
      // Only a countersink diameter with a specified head clearance qualifies, and the transform
      // must have exactly four entries of the expected kind and angle property.
      if ((type != CountersinkBlindHoleType && type != CountersinkHoleType && type != CountersinkFarSideHoleType) || mode != SpecifiedHeadClearanceType || property != "CounterSinkDiameter" ||
          transform == null || transform.Items.Count != 4 || RequiredString(transform, "kind") != "countersink_diameter_plus_head_clearance_tangent" || RequiredString(transform, "angle_property") != "CounterSinkAngle") throw Unproved();
      double headClearance = RequiredNumber(transform, "head_clearance_si");
      string angleDimension = RequiredString(transform, "angle_dimension_name");
      string diameterDimension = RequiredString(binding, "dimension_name");
      // The transform's head clearance must be non-negative and match the value read from the live
      // feature.
      if (headClearance < 0 || !ApproxEqual(headClearance, currentH)) throw Unproved();
      List<Tuple<string, Driver>> drivers = NativeWizardNumericDrivers(definition);
      // The formula fixes the head clearance as a constant, so a live HeadClearance cannot be
      // expressed through this dimension.
      if (drivers.Any(item => item.Item1 == "HeadClearance" && item.Item2.IsLive)) throw new SwStepFailure("sw_hole_driver_transform_live_clearance_unproved: HeadClearance requires an independent native dimension binding");
      JsonValue.Object[] constrainedAngles = ((JsonValue.Array)capture.Get("native_dimension_bindings")).Items.Cast<JsonValue.Object>().Where(row => { JsonValue value; return row.TryGet("property", out value) && value.AsString() == "CounterSinkAngle"; }).ToArray();
      // The angle must have exactly one plain binding: same dimension name, parameter type 1, unit
      // scale 1, and no transform of its own.
      if (constrainedAngles.Length != 1 || RequiredString(constrainedAngles[0], "dimension_name") != angleDimension || RequiredNumber(constrainedAngles[0], "parameter_type") != 1 || RequiredNumber(constrainedAngles[0], "scale_from_si") != 1 || (constrainedAngles[0].TryGet("dimension_transform", out JsonValue ad) && !ad.IsNull())) throw Unproved();
      JsonValue.Object[] nativeDimensions = ((JsonValue.Array)capture.Get("native_dimensions")).Items.Cast<JsonValue.Object>().ToArray();
      foreach (string dimensionName in new[] { diameterDimension, angleDimension })
      {
        // A dimension name containing "@" is not accepted as an owner here.
        JsonValue.Object[] owners = nativeDimensions.Where(row => row.Get("dimension_name").AsString() == dimensionName &&
          !RequiredString(row, "dimension_name").Contains("@") && RequiredNumber(row, "parameter_type") == 1 && RequiredNumber(row, "scale_from_si") == 1).ToArray();
        // Both dimensions must belong to the source feature directly, with an empty dependency
        // path.
        if (owners.Length != 1 || RequiredString(owners[0], "owner_feature_persistent_reference") != RequiredString(capture, "source_feature_persistent_reference") || ((JsonValue.Array)owners[0].Get("owner_dependency_path")).Items.Count != 0) throw Unproved();
      }
      JsonValue.Object evidence = binding.Get("evidence") as JsonValue.Object, angleEvidence = constrainedAngles[0].Get("evidence") as JsonValue.Object;
      // Here the proofs run on structure alone; the live comparison values are passed as null.
      if (type == CountersinkBlindHoleType) ValidateBlindNativeCouplingProof(evidence, true, definition.EndCondition, null, null);
      if (type == CountersinkFarSideHoleType) ValidateThroughCountersinkFarProof(evidence, definition.EndCondition, null, null, null);
      double sourceD = RequiredNumber(evidence, "source_value_si");
      double sourceDField = RequiredNumber(evidence, "source_field_value");
      double sourceAngle = RequiredNumber(evidence, "source_angle_si");
      // Source and restored readings must agree, so probing left the model unchanged. The angle
      // binding must also round-trip its value exactly.
      if (!ApproxEqual(sourceAngle, currentAngle) || !ApproxEqual(RequiredNumber(evidence, "source_head_clearance_si"), headClearance) || !ApproxEqual(RequiredNumber(evidence, "restored_head_clearance_si"), headClearance) || !ApproxEqual(RequiredNumber(evidence, "restored_angle_si"), sourceAngle) || !ApproxEqual(RequiredNumber(evidence, "restored_value_si"), sourceD) || !ApproxEqual(RequiredNumber(evidence, "restored_field_value"), sourceDField) || !Consistent(sourceD, sourceDField, sourceAngle) ||
          !ApproxEqual(RequiredNumber(angleEvidence, "source_value_si"), sourceAngle) || !ApproxEqual(RequiredNumber(angleEvidence, "source_field_value"), sourceAngle) || !ApproxEqual(RequiredNumber(angleEvidence, "restored_value_si"), sourceAngle) || !ApproxEqual(RequiredNumber(angleEvidence, "restored_field_value"), sourceAngle)) throw Unproved();
      JsonValue.Array samples = evidence.Get("samples") as JsonValue.Array, angleSamples = evidence.Get("angle_samples") as JsonValue.Array, roundTrip = angleEvidence.Get("samples") as JsonValue.Array;
      // Exactly two samples are required for the diameter, the angle and the angle round trip.
      if (samples == null || angleSamples == null || roundTrip == null || samples.Items.Count != 2 || angleSamples.Items.Count != 2 || roundTrip.Items.Count != 2) throw Unproved();
      double[] widths = new double[2], angles = new double[2];
      for (int index = 0; index < 2; index++)
      {
        JsonValue.Object diameterSample = samples.Items[index] as JsonValue.Object, angleSample = angleSamples.Items[index] as JsonValue.Object, angleRoundTrip = roundTrip.Items[index] as JsonValue.Object;
        widths[index] = RequiredNumber(diameterSample, "value_si");
        angles[index] = RequiredNumber(angleSample, "value_si");
        // Each diameter sample must move its field value by the same amount as its SI width. Each
        // angle sample must keep the displayed diameter at the source value.
        if (!ApproxEqual(RequiredNumber(diameterSample, "head_clearance_si"), headClearance) || !ApproxEqual(RequiredNumber(diameterSample, "angle_si"), sourceAngle) || !ApproxEqual(RequiredNumber(diameterSample, "field_value") - sourceDField, widths[index] - sourceD) || !Consistent(widths[index], RequiredNumber(diameterSample, "field_value"), sourceAngle) ||
            !ApproxEqual(RequiredNumber(angleSample, "head_clearance_si"), headClearance) || !ApproxEqual(RequiredNumber(angleSample, "display_diameter_si"), sourceD) || !Consistent(sourceD, RequiredNumber(angleSample, "field_value"), angles[index]) ||
            !ApproxEqual(RequiredNumber(angleRoundTrip, "value_si"), angles[index]) || !ApproxEqual(RequiredNumber(angleRoundTrip, "field_value"), angles[index])) throw Unproved();
      }
      // The first sample must lie above the source and the second below, by equal steps; for
      // example, widths 0.011 and 0.009 around 0.010.
      if (widths[0] <= sourceD || widths[1] >= sourceD || !ApproxEqual(widths[0] - sourceD, sourceD - widths[1]) ||
          angles[0] <= sourceAngle || angles[1] >= sourceAngle || !ApproxEqual(angles[0] - sourceAngle, sourceAngle - angles[1])) throw Unproved();
      Driver desiredAngle = drivers.SingleOrDefault(item => item.Item1 == "CounterSinkAngle")?.Item2;
      // The desired angle value is treated as degrees and converted; without an angle driver, the
      // source angle is used as it stands.
      double effectiveAngle = desiredAngle == null ? sourceAngle : desiredAngle.Value * Math.PI / 180;
      // Angles outside the open interval (0, π) make the tangent term meaningless and are
      // rejected.
      if (effectiveAngle <= 0 || effectiveAngle >= Math.PI) throw Unproved();
      // If desired.Value * MmToM is 0.008 m, h is 0.0005 m and the angle is π/2, then tan(π/4)=1
      // and ValueSi is 0.009 m.
      CountersinkNativeDriver mapped = new CountersinkNativeDriver { ValueSi = desired.Value * MmToM + 2 * headClearance * Math.Tan(effectiveAngle / 2) };
      if (desired.IsLive || desiredAngle?.IsLive == true)
      {
        // The generated equation applies tan directly to a degree value, so angular equations must
        // be evaluated in degrees.
        if (!angularDegrees) throw new SwStepFailure("sw_hole_driver_transform_angle_units_unproved");
        string widthEquation = desired.IsLive ? desired.Equation.Text : EquationText.Millimetres(desired.Value);
        string angleEquation = desiredAngle?.IsLive == true ? desiredAngle.Equation.Text : EquationText.Number(effectiveAngle * 180 / Math.PI);
        // Produces text shaped like "(width) + (2 * h * tan((angle) / 2))". A literal side is
        // turned into millimetre or number text, so one live input is enough to make the result an
        // equation.
        mapped.Equation = "(" + widthEquation + ") + (2 * " + EquationText.Millimetres(headClearance * 1000) + " * tan((" + angleEquation + ") / 2))";
      }
      return mapped;
    }
  }
}
