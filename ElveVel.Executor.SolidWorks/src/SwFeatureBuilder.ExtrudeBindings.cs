/*
 * Proves which feature-owned dimensions drive each extrude role before writing plan equations onto
 * them, and builds native Hole Wizard features from a library seed whose helper globals are
 * replaced by plan equations. The extrude path reads a baseline of the feature definition and
 * checks it against the authored plan. It then nudges each candidate dimension by the
 * BindingProbeDeltas entries, keeps only dimensions that move exactly one role slot one-for-one,
 * restores every nudge, and binds and re-verifies. The hole path creates temporary seed globals,
 * inserts the library feature, retargets or deletes the equations it brought in, removes the
 * globals and rebuilds. Library insertion falls back to scanning new top-level features when
 * CreateFeature returns null in a multi-body weldment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
        /// Codes compared against IDimension.GetType(). Only length and angle dimensions are
        /// probed, and the angle code decides whether a dimension may move the draft slots (2 and
        /// 3) or the depth slots (0 and 1).
        /// </summary>
        private const int LengthDimensionType = 0;
        private const int AngleDimensionType = 1;

        /// <summary>
        /// Snapshot of the extrude definition, used both as the baseline and as the readout after
        /// each probe. The array has seven entries: depth for native direction one and two, the
        /// draft angle for each direction (0 when that draft is off), the end condition for each
        /// direction, and FromType. Slots 0 to 3 are the role slots indexed as (angular ? 2 : 0) +
        /// (direction one ? 0 : 1). draftEnabled holds nine flags; the first two are the
        /// per-direction draft switches, and the rest are only compared as a whole to catch side
        /// effects of a probe.
        /// </summary>
        private double[] ReadExtrudeRoleValues(Feature feat, out bool[] draftEnabled, out bool[] draftOutward)
        {
            var data = feat.GetDefinition() as IExtrudeFeatureData2;
            // Throwing NotSupportedException lets callers treat a missing definition like any
            // other unreadable probe through BindingReadUnavailable.
            if (data is null)
                throw new NotSupportedException("extrude " + feat.Name + " carries no readable definition for role probing");
            var draftForward = data.GetDraftWhileExtruding(true);
            var draftBackward = data.GetDraftWhileExtruding(false);
            draftEnabled = new[]
            {
                draftForward, draftBackward, data.ReverseDirection, data.BothDirections,
                data.FeatureScope, data.AutoSelect, data.Merge, data.FlipSideToCut,
                data.IsThinFeature()
            };
            // Outward is forced false when that draft is off, so a hidden outward setting on a
            // disabled draft never counts as a change.
            draftOutward = new[]
            {
                draftForward && data.GetDraftOutward(true), draftBackward && data.GetDraftOutward(false)
            };
            return new[]
            {
                data.GetDepth(true), data.GetDepth(false),
                draftForward ? data.GetDraftAngle(true) : 0,
                draftBackward ? data.GetDraftAngle(false) : 0,
                data.GetEndCondition(true), data.GetEndCondition(false), (double)data.FromType
            };
        }

        /// <summary>
        /// Writes a probe or restore value and rebuilds. A nonzero SetSystemValue3 status or a
        /// failed rebuild becomes NotSupportedException, which the probe loop treats as "this
        /// dimension cannot be probed" rather than as a hard failure.
        /// </summary>
        private void SetOwnedDimension(Dimension dimension, double value)
        {
            var status = SwCom.Call(
                () => ((IDimension)dimension).SetSystemValue3(value, 1, null), "set binding probe dimension", _ctx.Log, 6);
            if (status != 0 || !SwCom.Call(() => _ctx.Doc.ForceRebuild3(false), "rebuild binding probe dimension", _ctx.Log, 6))
                throw new NotSupportedException("owned dimension edit did not rebuild successfully (status " + status + ")");
        }

        /// <summary>
        /// Collects the feature's display dimensions whose full names DimensionName.BelongsToAny
        /// matches against this feature's name. With a null feature name the owner set passed in is
        /// empty.
        /// </summary>
        private List<Dimension> OwnedDisplayDimensions(Feature feat)
        {
            var owners = new HashSet<string>();
            if (feat.Name is not null)
                owners.Add(feat.Name);
            var result = new List<Dimension>();
            for (object symbol = feat.GetFirstDisplayDimension(); symbol is not null;
                 symbol = feat.GetNextDisplayDimension(symbol))
            {
                var display = (DisplayDimension)symbol;
                var dimension = display.GetDimension2(0);
                if (DimensionName.BelongsToAny(dimension.FullName, owners))
                    result.Add(dimension);
            }
            return result;
        }

        private static bool BindingFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// The tolerance is an absolute 1e-9 for small values and a relative 1e-7 for larger ones.
        /// For example, 0.02 against 0.0200000008 passes (difference 8e-10, limit 2e-9), while at
        /// 50 the allowed gap grows to 5e-6. NaN or infinity on either side is never near, so it
        /// always counts as moved.
        /// </summary>
        private static bool BindingNear(double a, double b)
        {
            return BindingFinite(a) && BindingFinite(b)
                && Math.Abs(a - b) <= Math.Max(1e-9, Math.Max(Math.Abs(a), Math.Abs(b)) * 1e-7);
        }

        private static bool BindingMoved(double a, double b)
        {
            return !BindingNear(a, b);
        }

        /// <summary>
        /// These failures mean the API could not answer, not that the model is wrong; callers catch
        /// and downgrade them, and every other exception propagates.
        /// </summary>
        private static bool BindingReadUnavailable(Exception error)
        {
            return error is COMException || error is NotSupportedException || error is InvalidCastException;
        }

        /// <summary>
        /// Returns the index of the only entry that moved, or -1 when nothing or more than one
        /// entry moved. Example: baseline {0.02, 0.01, …} against {0.025, 0.01, …} gives 0; if both
        /// depths changed it gives -1. Iteration follows baseline's length, so current must be at
        /// least as long.
        /// </summary>
        private static int SingleMovedSlot(double[] baseline, double[] current)
        {
            var moved = -1;
            for (var i = 0; i < baseline.Length; i++)
            {
                if (!BindingMoved(baseline[i], current[i]))
                    continue;
                if (moved >= 0)
                    return -1;
                moved = i;
            }
            return moved;
        }

        /// <summary>
        /// Proves by perturbation which owned dimension drives each live role of an extrude, and
        /// writes the plan equation only onto that dimension. Non-live and unproven roles are
        /// recorded as literal or numeric_only. Model state that disagrees with the plan, or a
        /// probe that cannot be undone, aborts the step.
        /// </summary>
        private void BindExtrudeDimensionsWithProof(
            Feature feat,
            PlanStep step,
            ExtrudeDefinition def,
            bool frameFlipped)
        {
            var end = def.End;
            // In a flipped frame, a two-sided extrude is expected to hold the authored forward
            // values in native direction two, so every role's native direction is swapped.
            // One-sided extrudes keep forward in direction one.
            var nativeOneIsForward = !(frameFlipped && end.Kind == "two_sided");
            var targets = new List<ExtrudeRoleTarget>
            {
                new()
                {
                    // The primary depth role is always listed; it takes Forward when Depth is
                    // null.
                    Role = "depth",
                    PlanDriver = end.Depth ?? end.Forward,
                    Angular = false,
                    NativeDirectionOne = nativeOneIsForward
                }
            };
            if (end.Kind == "two_sided")
            {
                targets.Add(new ExtrudeRoleTarget
                {
                    Role = "depth_backward",
                    PlanDriver = end.Backward,
                    Angular = false,
                    NativeDirectionOne = !nativeOneIsForward
                });
            }
            if (def.Draft.ForwardAngle is not null)
            {
                targets.Add(new ExtrudeRoleTarget
                {
                    Role = "draft_angle",
                    PlanDriver = def.Draft.ForwardAngle,
                    Angular = true,
                    NativeDirectionOne = nativeOneIsForward
                });
            }
            if (def.Draft.BackwardAngle is not null)
            {
                targets.Add(new ExtrudeRoleTarget
                {
                    Role = "draft_angle_backward",
                    PlanDriver = def.Draft.BackwardAngle,
                    Angular = true,
                    NativeDirectionOne = !nativeOneIsForward
                });
            }

            double[] baseline;
            bool[] baselineEnabled;
            bool[] baselineOutward;
            List<Dimension> dimensions;
            try
            {
                baseline = ReadExtrudeRoleValues(feat, out baselineEnabled, out baselineOutward);
                // In evaluated parameter mode no dimensions are gathered, so probing does nothing
                // and every live role later falls through to numeric_only.
                dimensions = _ctx.ParameterMode == "evaluated" ? new List<Dimension>() : OwnedDisplayDimensions(feat);
            }
            catch (Exception error) when (BindingReadUnavailable(error))
            {
                _ctx.Log(
                    "extrude binding evidence unavailable: " + error.Message);
                // Without a readable baseline nothing can be proven. Each role is recorded as
                // literal, or as numeric_only when it has an equation, and no equations are
                // written.
                foreach (var target in targets)
                {
                    if (target.PlanDriver is null)
                        continue;
                    RecordBinding(
                        step,
                        target.Role,
                        target.PlanDriver.Equation is null ? "literal" : "numeric_only",
                        null,
                        target.PlanDriver.Equation is null ? null : target.PlanDriver.Equation.Text);
                }
                return;
            }
            foreach (var target in targets)
            {
                // Role slot in the baseline: depth dir1 = 0, depth dir2 = 1, draft dir1 = 2, draft
                // dir2 = 3. Example: in a flipped two-sided extrude, depth_backward has
                // NativeDirectionOne true and lands in slot 0.
                var slot = (target.Angular ? 2 : 0)
                    + (target.NativeDirectionOne ? 0 : 1);
                // The baseline is in SI units. Angles are converted with π/180, so a 30 degree
                // draft is compared as about 0.5236 rad, and lengths are scaled by MmToM.
                var expected = target.PlanDriver.Value * (target.Angular
                    ? Math.PI / 180
                    : MmToM);
                if (!BindingNear(baseline[slot], expected))
                {
                    throw new SwStepFailure(
                        "extrude " + step.Name + ": typed " + target.Role
                        + " differs from its authored value: actual SI=" + baseline[slot]
                        + ", expected SI=" + expected);
                }
            }
            // The probe logic only handles this shape: every value finite, the both-directions
            // flag (index 3) matching a two-sided end, the direction-one end condition and
            // FromType reading 0, and the direction-two end condition reading 0 for two-sided
            // ends. Anything else fails the step before any dimension is touched.
            if (baseline.Any(value => !BindingFinite(value))
                || baselineEnabled[3] != (end.Kind == "two_sided")
                || baseline[4] != 0
                || (end.Kind == "two_sided"
                    && baseline[5] != 0)
                || baseline[6] != 0)
            {
                throw new SwStepFailure(
                    "extrude " + step.Name + ": typed extrusion state is inconsistent");
            }
            // Each native direction is checked against the authored side it carries; direction is
            // true when that native direction holds the forward side.
            foreach (var directionOne in new[] { true, false })
            {
                var direction = directionOne == nativeOneIsForward;
                var authoredAngle = direction
                    ? def.Draft.ForwardAngle
                    : def.Draft.BackwardAngle;
                var authoredOutward = direction
                    ? def.Draft.ForwardOutward
                    : def.Draft.BackwardOutward;
                var slot = directionOne ? 0 : 1;
                // With no authored angle, the draft must be off. With an angle, a positive value
                // requires the draft to be on, and an enabled draft must match the authored
                // outward flag. A zero authored angle therefore passes with the draft off.
                if (authoredAngle is null
                    ? baselineEnabled[slot]
                    : (authoredAngle.Value > 0
                        && !baselineEnabled[slot]
                        || baselineEnabled[slot]
                        && baselineOutward[slot] != authoredOutward))
                {
                    throw new SwStepFailure(
                        "extrude " + step.Name
                        + ": typed draft flags differ from the authored side: direction="
                        + (directionOne ? 1 : 2) + ", enabled=" + baselineEnabled[slot]
                        + ", outward=" + baselineOutward[slot]
                        + ", authored angle degrees="
                        + (authoredAngle is null
                            ? "absent" : authoredAngle.Value.ToString())
                        + ", authored outward=" + authoredOutward);
                }
            }
            // Proven candidate dimensions, grouped by the slot they drive.
            var bySlot = new Dictionary<int, List<Dimension>>();
            // Dimensions whose full name occurs more than once are dropped, because later
            // bookkeeping identifies a dimension only by that name.
            foreach (var dimension in dimensions
                .GroupBy(dimension => dimension.FullName,
                    StringComparer.Ordinal)
                .Where(group => group.Count() == 1)
                .Select(group => group.Single()))
            {
                double value;
                int type;
                try
                {
                    value = dimension.SystemValue;
                    type = ((IDimension)dimension).GetType();
                    // Only finite, non-driven length or angle dimensions are probed, and only when
                    // a live role of the same kind exists; nudging any other dimension could prove
                    // nothing usable.
                    if (!BindingFinite(value)
                        || (type != LengthDimensionType
                            && type != AngleDimensionType)
                        || dimension.DrivenState
                            != (int)swDimensionDrivenState_e.swDimensionNotDriven
                        || !targets.Any(target => target.PlanDriver.IsLive
                            && target.Angular
                                == (type == AngleDimensionType)))
                    {
                        continue;
                    }
                }
                catch (Exception error) when (BindingReadUnavailable(error))
                {
                    continue;
                }
                var movedSlot = -1;
                try
                {
                    var stableSlot = -1;
                    // Shift of the moved slot for each probe delta, in SI units.
                    var deltas = new double[BindingProbeDeltas.Length];
                    for (var index = 0;
                        index < BindingProbeDeltas.Length;
                        index++)
                    {
                        // Each delta is applied to the original value, not cumulatively, so every
                        // probe compares against the same baseline.
                        SetOwnedDimension(
                            dimension,
                            value + BindingProbeDeltas[index]);
                        bool[] enabled;
                        bool[] outward;
                        var probe = ReadExtrudeRoleValues(
                            feat, out enabled, out outward);
                        var changedSlot = SingleMovedSlot(baseline, probe);
                        // A probe is rejected if it moves no slot, several slots or a non-role
                        // slot, or a slot of the wrong kind. It is also rejected if the dimension
                        // does not hold the written value, any flag changes, or it moves a
                        // different slot than an earlier probe. One rejection abandons this
                        // dimension.
                        if (changedSlot < 0 || changedSlot >= 4
                            || type == AngleDimensionType
                                != (changedSlot >= 2)
                            || !BindingNear(
                                dimension.SystemValue,
                                value + BindingProbeDeltas[index])
                            || !enabled.SequenceEqual(
                                baselineEnabled)
                            || !outward.SequenceEqual(
                                baselineOutward)
                            || stableSlot >= 0 && stableSlot != changedSlot)
                        {
                            stableSlot = -1;
                            break;
                        }
                        stableSlot = changedSlot;
                        deltas[index] = probe[changedSlot] - baseline[changedSlot];
                    }
                    // Beyond moving one slot consistently, the slot must shift by exactly the
                    // first two deltas. A dimension that changes the depth only indirectly, for
                    // example at double rate, is therefore not taken as its driver.
                    if (stableSlot >= 0
                        && BindingNear(deltas[0], BindingProbeDeltas[0])
                        && BindingNear(deltas[1], BindingProbeDeltas[1]))
                    {
                        movedSlot = stableSlot;
                    }
                }
                catch (Exception error) when (BindingReadUnavailable(error))
                {
                    // An unreadable probe only disqualifies this dimension; the remaining
                    // candidates are still probed.
                    _ctx.Log(
                        "binding role probe skipped dimension " + dimension.FullName
                        + ": " + error.Message);
                    movedSlot = -1;
                }
                finally
                {
                    // Restoration runs on every path. It then re-reads the whole definition and
                    // requires every value and flag to match the baseline again. A failure here
                    // throws binding_probe_restore_failed, which replaces any exception coming
                    // from the probe, since the model may be left with a nudged dimension.
                    try
                    {
                        SetOwnedDimension(dimension, value);
                        bool[] restoredEnabled;
                        bool[] restoredOutward;
                        var restored = ReadExtrudeRoleValues(
                            feat, out restoredEnabled, out restoredOutward);
                        var proven = BindingNear(
                                dimension.SystemValue, value)
                            && restoredEnabled.SequenceEqual(
                                baselineEnabled)
                            && restoredOutward.SequenceEqual(
                                baselineOutward);
                        for (var index = 0;
                            proven && index < baseline.Length;
                            index++)
                        {
                            proven = BindingNear(
                                restored[index], baseline[index]);
                        }
                        if (!proven)
                            throw new InvalidOperationException(
                                "restored definition differs from its baseline");
                    }
                    catch (Exception error)
                    {
                        throw new SwExportFailure(
                            "binding_probe_restore_failed",
                            "extrude " + step.Name
                            + ": causal binding probe restoration failed: "
                            + error.Message);
                    }
                }
                // Several dimensions can prove the same slot; binding below refuses that case
                // instead of picking one.
                if (movedSlot >= 0)
                {
                    if (!bySlot.TryGetValue(movedSlot, out var owned))
                        bySlot.Add(movedSlot, owned = new List<Dimension>());
                    owned.Add(dimension);
                }
            }
            // assigned maps a slot to the role already bound there, and written holds dimension
            // names that already carry an equation. Together they keep any slot or dimension from
            // receiving two equations.
            var assigned = new Dictionary<int, string>();
            var written = new HashSet<string>(StringComparer.Ordinal);
            foreach (var target in targets)
            {
                if (target.PlanDriver is null)
                    continue;
                // Roles without a live driver never get an equation; they are recorded the same
                // way as in the unreadable-baseline path.
                if (!target.PlanDriver.IsLive)
                {
                    RecordBinding(
                        step,
                        target.Role,
                        target.PlanDriver.Equation is null
                            ? "literal"
                            : "numeric_only",
                        null,
                        target.PlanDriver.Equation is null
                            ? null : target.PlanDriver.Equation.Text);
                    continue;
                }
                var slot = (target.Angular ? 2 : 0)
                    + (target.NativeDirectionOne ? 0 : 1);
                // Binding needs exactly one proven dimension for the slot. Zero or several
                // candidates, or reuse of a slot or name, leave the role numeric_only with its
                // computed value intact.
                if (!bySlot.TryGetValue(slot, out var owned)
                    || owned.Count != 1
                    || assigned.ContainsKey(slot)
                    || written.Contains(owned[0].FullName))
                {
                    _ctx.Log(
                        "no proven dimension target for " + target.Role
                        + " on " + step.Name + "; binding stays numeric");
                    RecordBinding(
                        step,
                        target.Role,
                        "numeric_only",
                        null,
                        target.PlanDriver.Equation.Text);
                    continue;
                }
                var dimension = owned[0];
                bool bound;
                try
                {
                    // A false result records the chosen dimension name as numeric_only and leaves
                    // both the slot and the name unclaimed.
                    bound = AddEquationForDimension(
                        dimension,
                        target.PlanDriver.Equation.Text,
                        target.Role);
                }
                catch (Exception error) when (BindingReadUnavailable(error))
                {
                    // Once equations may have been written, read failures can no longer be
                    // downgraded, so they end the export.
                    throw new SwExportFailure(
                        "binding_readback_failed",
                        "extrude " + step.Name + ": " + error.Message);
                }
                if (bound)
                {
                    assigned.Add(slot, target.Role);
                    written.Add(dimension.FullName);
                }
                RecordBinding(
                    step,
                    target.Role,
                    bound
                        ? "bound"
                        : "numeric_only",
                    dimension.FullName,
                    target.PlanDriver.Equation.Text);
            }
            // Final proof that the written equations evaluate to the authored nominal values: all
            // seven values and all flags must again equal the baseline.
            try
            {
                bool[] enabledAfter;
                bool[] outwardAfter;
                var fullAfter = ReadExtrudeRoleValues(
                    feat, out enabledAfter, out outwardAfter);
                var roleUnchanged = fullAfter.Zip(baseline, BindingNear)
                    .All(same => same)
                    && enabledAfter.SequenceEqual(baselineEnabled)
                    && outwardAfter.SequenceEqual(baselineOutward);
                if (!roleUnchanged)
                {
                    throw new NotSupportedException(
                        "equations changed the authored nominal extrusion state");
                }
            }
            catch (Exception error) when (BindingReadUnavailable(error))
            {
                throw new SwExportFailure(
                    "binding_readback_failed",
                    "extrude " + step.Name + ": " + error.Message);
            }
        }

        /// <summary>
        /// Builds a non-tap Hole Wizard feature from a library seed part. Each seed dimension is
        /// first driven through a temporary global holding the authored literal. After insertion,
        /// the equation the library created for that global is found and either retargeted to the
        /// plan equation or deleted in favour of a direct value. The globals are then removed
        /// before rebuild and readback.
        /// </summary>
        private Feature BuildTemplateHole(PlanStep step, SwWizardHoleDefinition definition, BuiltSketch sourceSketch,
            SketchPoint[] sourcePoints, Vec3[] modelPoints, bool reverse, Func<List<IBody2>> resolveScopeBodies)
        {
            if (!NativeHoleTemplateContract.TryGetDrivers(definition, out var drivers))
                throw new SwStepFailure("sw_hole_template_non_tap_contract_unsupported");
            var revision = _ctx.Sw.RevisionNumber();
            if (!NativeHoleTemplateContract.SupportsRevision(revision))
                throw new SwStepFailure("sw_hole_template_requires_solidworks_2026: "
                    + (revision ?? "unavailable"));
            var seed = NativeHoleTemplateContract.SeedFor(definition);
            // Angle literals are written in degrees, so live angular drivers require the
            // document's angular equation unit to be confirmed as degrees.
            if (seed.Dimensions.Any(mapping => mapping.Quantity == "angle"
                && drivers[mapping.Role].IsLive)
                && !_ctx.AngularEquationsInDegrees)
                throw new SwStepFailure("equation binding kept numeric-only: "
                    + "document angular equation units could not be verified as degrees");
            var seedPath = _ctx.Exporter.HoleSeed(seed);
            // The finally block closes the seed document by path, so a seed that is already open
            // is refused up front.
            if (_ctx.Sw.GetOpenDocumentByName(seedPath) is not null)
                throw new SwStepFailure("sw_hole_template_source_already_open");
            RequireFreeSeedGlobals(_ctx.Eq, seed.Dimensions.Select(mapping => mapping.SeedGlobal));
            var ownedGlobals = new List<string>();
            // Left-hand sides of the existing non-global equations, captured before insertion so
            // the equations brought in by the library can be told apart from them.
            var priorTargets = new HashSet<string>(Enumerable.Range(0, _ctx.Eq.GetCount())
                .Where(i => !_ctx.Eq.get_GlobalVariable(i))
                .Select(i => _ctx.Eq.get_Equation(i).Split('=')[0].Trim()), StringComparer.Ordinal);
            _ctx.Log("native non-tap Wizard template begin " + step.Name);
            try
            {
                foreach (var mapping in seed.Dimensions)
                {
                    var driver = drivers[mapping.Role];
                    // Angles go through EquationText.Degrees; other quantities use round-trip
                    // invariant formatting, so the global holds the exact double regardless of
                    // locale.
                    var literal = mapping.Quantity == "angle"
                        ? EquationText.Degrees(driver.Value)
                        : driver.Value.ToString("R", CultureInfo.InvariantCulture);
                    // A negative Add2 result is treated as failure. Each created global is
                    // recorded for removal after the hole is wired.
                    if (_ctx.Eq.Add2(-1, "\"" + mapping.SeedGlobal + "\" = " + literal, true) < 0)
                        throw new SwStepFailure("sw_hole_template_global_create_failed");
                    ownedGlobals.Add(mapping.SeedGlobal);
                }
                var hole = InsertNativeHoleLibrary(step, seed, seedPath, sourceSketch, modelPoints[0]);
                AttachNativeHoleTemplateLocations(hole, sourcePoints, modelPoints, seed.PointCount);
                RenameNativeHoleTemplateChildren(hole, "cad_hole_" + step.Index.ToString(CultureInfo.InvariantCulture));
                ApplyNativeWizardProperties(hole, definition, reverse, null, resolveScopeBodies);
                var dimensions = new Dictionary<string, IDimension>(StringComparer.Ordinal);
                foreach (var mapping in seed.Dimensions)
                {
                    // The equation the library created for a seed dimension is the new non-global
                    // one whose right side is exactly the quoted seed global; exactly one must
                    // match. The search is repeated per mapping because Delete below shifts
                    // indices.
                    var ownedIndices = Enumerable.Range(0, _ctx.Eq.GetCount())
                        .Where(i => !_ctx.Eq.get_GlobalVariable(i)
                            && !priorTargets.Contains(_ctx.Eq.get_Equation(i)
                                .Split('=')[0].Trim())
                            && _ctx.Eq.get_Equation(i).Split('=').Length == 2
                            && _ctx.Eq.get_Equation(i).Split('=')[1].Trim() == "\"" + mapping.SeedGlobal + "\"")
                        .ToArray();
                    if (ownedIndices.Length != 1)
                        throw new SwStepFailure("sw_hole_template_equation_identity_ambiguous: " + mapping.Role);
                    var index = ownedIndices[0];
                    var target = _ctx.Eq.get_Equation(index).Split('=')[0].Trim();
                    // Equation targets are quoted names; stripping the quotes gives the parameter
                    // name for Doc.Parameter.
                    var dimension = _ctx.Doc.Parameter(target.Trim('"')) as IDimension;
                    RequireNativeHoleTemplateDimension(hole, dimension, mapping);
                    var driver = drivers[mapping.Role];
                    if (driver.IsLive)
                    {
                        // Parentheses keep the plan expression's precedence intact inside the
                        // retargeted equation.
                        _ctx.Eq.set_Equation(index, target + " = (" + driver.Equation!.Text + ")");
                    }
                    else
                    {
                        // A literal driver becomes a plain value. Its equation is deleted, no
                        // equation may remain targeting that dimension, and the value is then set
                        // in this configuration.
                        _ctx.Eq.Delete(index);
                        if (EquationRollback.IndicesFor(EquationTexts(), EquationText.DimensionTarget(dimension.FullName)).Count > 0)
                            throw new SwStepFailure("sw_hole_template_literal_equation_removal_failed");
                        if (dimension.SetSystemValue3(NativeHoleValue(driver, mapping.Quantity),
                            (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null) != 0)
                            throw new SwStepFailure("sw_hole_template_literal_edit_refused: " + mapping.Role);
                    }
                    dimensions.Add(mapping.Role, dimension);
                    RecordBinding(step, "native_hole." + mapping.Role, driver.IsLive ? "bound" : "literal",
                        dimension.FullName, driver.Equation?.Text);
                }
                // A helper global is deleted only when no non-global equation's right side still
                // mentions it. Its index is looked up afresh each time because deletions shift
                // later indices, and Single throws if the global is missing or duplicated.
                foreach (var global in ownedGlobals)
                {
                    if (Enumerable.Range(0, _ctx.Eq.GetCount()).Any(i => !_ctx.Eq.get_GlobalVariable(i)
                        && _ctx.Eq.get_Equation(i).Substring(_ctx.Eq.get_Equation(i).IndexOf('=') + 1).Contains("\"" + global + "\"")))
                        throw new SwStepFailure("sw_hole_template_helper_still_referenced");
                    var index = Enumerable.Range(0, _ctx.Eq.GetCount()).Single(i => _ctx.Eq.get_GlobalVariable(i) && _ctx.Eq.get_Equation(i).Split('=')[0].Trim() == "\"" + global + "\"");
                    _ctx.Eq.Delete(index);
                }
                // Equations are evaluated and the model rebuilt before drivers, feature health and
                // Wizard properties are read back.
                _ctx.Eq.EvaluateAll();
                if (!_ctx.Doc.ForceRebuild3(false)) throw new SwStepFailure("sw_hole_template_rebuild_failed");
                VerifyNativeHoleTemplateDrivers(hole, seed, drivers, dimensions);
                CheckFeatureHealthy(hole);
                VerifyNativeWizardReadback(hole, definition, reverse, modelPoints);
                RecordBinding(step, "native_hole.positions", "bound", hole.Name, null);
                _ctx.Log("native non-tap Wizard template complete " + step.Name);
                return hole;
            }
            finally
            {
                // The seed document opened for insertion is closed whether the build succeeds or
                // fails.
                if (_ctx.Sw.GetOpenDocumentByName(seedPath) is IModelDoc2 seedDoc) _ctx.Sw.CloseDoc(seedDoc.GetTitle());
            }
        }

        /// <summary>
        /// Inserts a library feature after selectHost prepares the selection. A null from
        /// CreateFeature is accepted only in a weldment with at least two solid bodies, where a
        /// wrapper may still have been inserted. The new top-level features are then found by
        /// comparing against the names captured before insertion.
        /// </summary>
        private Feature CreateLibraryFeature(ILibraryFeatureData data, Action selectHost)
        {
            var before = TopLevelFeatureNames();
            selectHost();
            var result = _ctx.Fm.CreateFeature(data);
            if (result is not null) return result;
            var part = (IPartDoc)_ctx.Doc;
            var weldment = part.IsWeldment();
            var solidBodies = SwCom.Objs((object)part.GetBodies2((int)swBodyType_e.swSolidBody, true)).Length;
            // With a one-entry LibraryFeature list, the helper only tests the weldment flag and
            // body count, giving an early exit before features are scanned.
            if (!WeldmentInsertedLibraryWrapper(weldment, solidBodies, new[] { "LibraryFeature" }).HasValue)
                return null;
            var created = new List<Feature>();
            for (var feature = (Feature)_ctx.Doc.FirstFeature(); feature is not null;
                 feature = (Feature)((IFeature)feature).GetNextFeature())
            {
                if (!before.Contains(((IFeature)feature).Name))
                    created.Add(feature);
            }
            // Exactly one new LibraryFeature among the new top-level features is accepted; none or
            // several return null after logging.
            var wrapperIndex = WeldmentInsertedLibraryWrapper(weldment, solidBodies,
                created.Select(f => f.GetTypeName2()).ToList());
            _ctx.Log("native Wizard template: weldment CreateFeature returned null (" + ReadErrorMessages()
                + "); new features: " + string.Join(", ", created.Select(f => f.Name + ":" + f.GetTypeName2())));
            if (!wrapperIndex.HasValue) return null;
            return created[wrapperIndex.Value];
        }

        /// <summary>
        /// Returns the index of the single "LibraryFeature" entry. It returns null when the part is
        /// not a weldment, has fewer than two solid bodies, or has zero or several such entries.
        /// Example: (true, 2, ["Sketch", "LibraryFeature"]) gives 1; (true, 1, same list) gives
        /// null.
        /// </summary>
        public static int? WeldmentInsertedLibraryWrapper(bool weldment, int solidBodies, IReadOnlyList<string> newTopLevelTypes)
        {
            if (!weldment || solidBodies < 2) return null;
            var wrappers = Enumerable.Range(0, newTopLevelTypes.Count)
                .Where(i => newTopLevelTypes[i] == "LibraryFeature")
                .ToList();
            if (wrappers.Count != 1) return null;
            return wrappers[0];
        }

        /// <summary>
        /// Builds a one-line diagnostic of the weldment state, solid body count and error messages.
        /// Each read is guarded separately, so one failing call still leaves the other fields in
        /// the text.
        /// </summary>
        private string LibraryInsertDiagnostics()
        {
            string solidBodies;
            try
            {
                solidBodies = SwCom.Objs((object)((IPartDoc)_ctx.Doc).GetBodies2((int)swBodyType_e.swSolidBody, true)).Length
                    .ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                solidBodies = "unavailable";
            }
            string weldment;
            try
            {
                weldment = ((IPartDoc)_ctx.Doc).IsWeldment() ? "yes" : "no";
            }
            catch
            {
                weldment = "unavailable";
            }
            return "weldment=" + weldment + " solid_bodies=" + solidBodies + " messages=" + ReadErrorMessages();
        }
    }
}
