/*
 * Builds the plan's native SolidWorks mates in creation order, then checks each one after a
 * rebuild for rebuild errors, for per-feature invariants and for components drifting off their
 * solved transforms. A bad mate is deleted, the group poses are restored, and the mate is built
 * again with the distance flipped or the alignment inverted. If it still fails, the parts are held
 * without it. TryCreateMate builds one feature through an object route, then a selection route,
 * then a value-mate fallback for distances and for angles without a reference. Per-run caches and
 * probe-study fields are reset at the start, and report rows go into _assembly.Mates and are
 * sorted into plan order at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ElveVel.Executor.Core;
using SldWorks = SolidWorks.Interop.sldworks.SldWorks;
using swCon = SolidWorks.Interop.swconst;
using SW = SolidWorks.Interop.sldworks;
using swm = SolidWorks.Interop.swcommands;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Adds the plan's mates to a SolidWorks assembly, verifies each one against the solved pose,
    /// retries misplaced mates flipped or reversed, and holds what does not solve without a mate.
    /// </summary>
    public sealed partial class SwAssemblyExporter
    {
        // Adds each mate, verifies the real placement, and either keeps it, retries it flipped
        // or with its alignment inverted, or removes it and holds the parts without it.
        private void AddMates(BuildPlan plan, SW.IModelDoc2 doc, SW.IAssemblyDoc asm, string title,
            Dictionary<string, SW.IComponent2> components, Dictionary<string, double[]> transforms)
        {
            // Clears the exporter's per-run lookups so that group features, mate features and
            // datums from an earlier run are not found in this one.
            _groupMates.Clear();
            _mateFeatures.Clear();
            _assemblyDatums.Clear();
            _assemblyDatumLines.Clear();
            _assemblyDatumPoints.Clear();
            // The probe-study fields start empty here and are removed once by DeleteProbeStudy
            // after every mate has been handled.
            _probeStudy = _probeStudyManager = null;
            _probeStudyName = null;
            _assemblyDoc = asm;
            // Every mate.Group read below is looked up with the indexer, so a group missing from
            // this dictionary throws KeyNotFoundException.
            var groups = MateGroupStates(plan, components, transforms);
            // Mates are built in creation order, which may differ from plan order; the rows are
            // sorted back into plan order after the loop.
            foreach (var step in SwMateOrder.CreationOrder(plan.Steps))
            {
                if (step.Op != "mate") continue;
                var mate = (MateDefinition)step.Definition;
                var group = groups[mate.Group];
                // Taking the step out of Pending records that it has been reached, so the group
                // state only counts mates still to come.
                group.Pending.Remove(step.Name);
                // The row is added to the report before any outcome is known, so every mate step
                // gets a row, including demoted and skipped ones.
                var row = new AssemblyMateReport
                {
                    Document = _activeDefinition,
                    Name = step.Name, Kind = mate.Kind, Group = mate.Group, DofLeft = mate.DofLeft
                };
                foreach (var entry in mate.Lost) row.Lost.Add(entry);
                _assembly.Mates.Add(row);

                // In a demoted group no native mate is built; a native mate's reason becomes
                // constraint_group_fallback, and other mates keep their planned reason.
                if (group.Demoted)
                {
                    row.Outcome = DemotedGroupOutcome(plan, mate.Group, components);
                    row.Reason = mate.Native ? "constraint_group_fallback" : mate.Reason;
                    continue;
                }
                if (group.Skipped.Contains(step.Name))
                {
                    row.Outcome = "fixed_placement";
                    row.Reason = HeldByFixedPlacement;
                    continue;
                }
                // A mate the plan marks as not native is never attempted; its parts are held at
                // once, with the plan's reason.
                if (!mate.Native)
                {
                    HoldWithoutMate(plan, doc, asm, group, step, row, mate.Reason, components, transforms);
                    continue;
                }

                // Native mates. A mate may land on the mirrored side of its entities or reversed:
                // a bad placement is removed and built again with the distance flipped or the
                // alignment inverted; only then is the mate given up.
                var features = new List<SW.IFeature>();
                // landed holds the failure text of the latest attempt; it becomes the hold reason
                // if every attempt fails.
                string landed = null;
                var flipDistance = false;
                var flipAlign = false;
                // pickFailed is declared outside the attempt loop, so the plain rebuild-once retry
                // happens at most once per mate. A second rebuild error falls through to the
                // unsolvable check.
                var pickFailed = false;
                var failed = false;
                // Four passes cover the worst path: the first build, one plain rebuild after an
                // error, one pass with the distance flipped, and one with the alignment inverted.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    features.Clear();
                    row.FeatureTypes.Clear();
                    failed = false;
                    landed = null;
                    var flippedSide = false;
                    var reversed = false;
                    // Every feature of the mate must be created. The first failure ends the pass,
                    // and the features already created stay in the list so they can be deleted
                    // below.
                    for (var k = 0; k < mate.Features.Length; k++)
                    {
                        var originalFeature = mate.Features[k];
                        var feature = NativeCompatibleMateFeature(originalFeature);
                        row.FeatureTypes.Add(feature.Type);
                        // A mate with one feature keeps the step name. With several, for example
                        // step m1 whose second feature is a distance, the feature is named
                        // m1_distance_2.
                        var featName = mate.Features.Length <= 1 ? step.Name : $"{step.Name}_{feature.Type}_{k + 1}";
                        SW.IFeature created; string via;
                        var pickPoints = PickPointsOf(plan, components, feature);
                        // On failure, TryCreateMate writes its reason into landed, and that text
                        // is later used as the hold reason.
                        if (TryCreateMate(
                            plan, asm, title, components, feature, featName, pickPoints,
                            flipDistance, flipAlign, out created, out via, out landed))
                        {
                            _log($"mate {featName} created ({via}" +
                                 (flipDistance ? ", distance flipped" : "") + (flipAlign ? ", alignment inverted" : "") + ")");
                            features.Add(created);
                        }
                        else { failed = true; break; }
                    }
                    if (!failed)
                    {
                        // The mates are rebuilt before their error codes are read; a freshly
                        // created feature has not been solved yet.
                        RebuildMates(doc);
                        var placementError = MateRebuildError(features, out var unsolvable);
                        // The first rebuild error of any kind triggers one plain rebuild. The
                        // continue uses up an attempt without changing either flip flag.
                        if (placementError != null && !pickFailed)
                        {
                            // A mate that rebuilds with an error is removed and built once more as it
                            // was; a fatal error after that fails the attempt.
                            pickFailed = true;
                            _log($"mate {step.Name}: {placementError}; rebuilding it once as it was");
                            foreach (var done in features) DeleteFeature(doc, done);
                            features.Clear();
                            RebuildMates(doc);
                            // The poses are restored after the delete-and-rebuild, so the next
                            // attempt starts from the solved placement and not from wherever the
                            // failed mate left the parts.
                            RestoreGroupPlacements(plan, doc, asm, mate.Group, components, transforms);
                            continue;
                        }
                        else if (placementError != null && unsolvable)
                        {
                            // A fatal error after the plain rebuild fails the attempt. Mates that
                            // carry a dimension side are retried flipped, and aligned, width,
                            // symmetric or tangent mates are retried inverted. A non-fatal error
                            // falls through to the invariant checks instead.
                            landed = placementError;
                            failed = true;
                            flippedSide = mate.Features.Any(CarriesDimensionSide);
                            reversed = !flippedSide && mate.Features.Any(f =>
                                f.Align != null || f.Type == "width" || f.Type == "symmetric" || f.Type == "tangent");
                        }
                    }
                    if (!failed)
                    {
                        // Only the first feature whose invariant fails is used, both for the
                        // reason text and for choosing the retry.
                        var invariantFailure = mate.Features
                            .Select(feature => new { Feature = feature, Failure = VerifyMateInvariants(plan, feature, components) })
                            .FirstOrDefault(entry => entry.Failure != null);
                        if (invariantFailure != null)
                        {
                            landed = invariantFailure.Feature.Type + " invariant failed: " + invariantFailure.Failure;
                            failed = true;
                            // Here the retry is chosen from measured geometry: a flip when a
                            // dimension landed on its mirrored or complement side, otherwise an
                            // inversion when the direction is measured as reversed.
                            flippedSide = DimensionFlipRetry(plan, invariantFailure.Feature, components);
                            reversed = !flippedSide && AlignInvertRetry(plan, invariantFailure.Feature, components);
                        }
                    }
                    if (!failed)
                    {
                        // Components moved off the solved pose: the poses are restored, and the mate
                        // holds only if its invariants are still met there.
                        var drifted = DriftedOccurrences(plan, mate.Group, components, transforms);
                        if (drifted.Count > 0)
                        {
                            // The log text names at most four drifted occurrences, each with its
                            // drift.
                            var description = string.Join(", ",
                                drifted.Take(4).Select(name => name + " " + DriftText(name, components, transforms)).ToArray());
                            // A null result means the group's poses were restored; only then are
                            // the invariants checked again at those poses.
                            var restoreFailure = RestoreGroupPlacements(
                                plan, doc, asm, mate.Group, components, transforms);
                            if (restoreFailure == null)
                            {
                                var allRestored = mate.Features.All(feature =>
                                    VerifyMateInvariants(plan, feature, components) == null);
                                if (allRestored)
                                {
                                    _log($"mate {step.Name} moved {description}; the solved poses were " +
                                         "restored and the mate holds there");
                                    // Emptying the list accepts the mate: the restored poses meet
                                    // every invariant, so the drift is not treated as a failure.
                                    drifted.Clear();
                                }
                            }
                        }
                        if (drifted.Count > 0)
                        {
                            // With six drifted occurrences, for example, the text names four and
                            // adds " and 2 more".
                            landed = "the mate moved " + string.Join(", ",
                                drifted.Take(4).Select(name => name + " " + DriftText(name, components, transforms)).ToArray()) +
                                (drifted.Count > 4 ? " and " + (drifted.Count - 4) + " more" : "") +
                                " off the solved pose";
                            failed = true;
                            // Unlike the earlier branches, both flags can be set here, so a later
                            // pass may try the inverted alignment after the flipped distance has
                            // also failed.
                            flippedSide = mate.Features.Any(CarriesDimensionSide);
                            reversed = mate.Features.Any(f =>
                                f.Align != null || f.Type == "width" || f.Type == "symmetric" || f.Type == "tangent");
                        }
                    }
                    if (!failed) break;
                    // Each retry is used once, and the distance flip comes first. If neither retry
                    // is still available, the loop stops with the attempt failed.
                    if (flippedSide && !flipDistance)
                    {
                        _log($"mate {step.Name} landed on the mirrored side ({landed}); " +
                             "rebuilding it flipped");
                        flipDistance = true;
                    }
                    else if (reversed && !flipAlign)
                    {
                        _log($"mate {step.Name} landed reversed ({landed}); rebuilding it with " +
                             "the native alignment inverted");
                        flipAlign = true;
                    }
                    else break;
                    // Before the next pass, the failed features are deleted and the poses
                    // restored, so the retried mate is judged from the solved placement.
                    foreach (var done in features) DeleteFeature(doc, done);
                    RebuildMates(doc);
                    RestoreGroupPlacements(plan, doc, asm, mate.Group, components, transforms);
                }
                // Any features left over are deleted before the parts are held. The hold reason is
                // the last failure text, or the plan's reason if there is none.
                if (failed)
                {
                    foreach (var stray in features) DeleteFeature(doc, stray);
                    RebuildMates(doc);
                    HoldWithoutMate(plan, doc, asm, group, step, row, landed ?? mate.Reason, components, transforms);
                    continue;
                }
                // A mate with a family coupling must also pass a motion probe; if the probe fails,
                // the mate is deleted and its parts are held like any other failure.
                if (HasFamilyCoupling(mate))
                {
                    var motionFailure = RunCouplingMotionProbe(
                        plan, doc, asm, title, group, step, row, features, components, transforms);
                    if (motionFailure != null)
                    {
                        foreach (var created in features) DeleteFeature(doc, created);
                        RebuildMates(doc);
                        HoldWithoutMate(plan, doc, asm, group, step, row,
                            motionFailure, components, transforms);
                        continue;
                    }
                }
                // An accepted mate is recorded as standing in its group, under its step name, and
                // in its group's list of native features.
                row.Outcome = "native";
                group.Standing.Add(step.Name);
                _mateFeatures[step.Name] = new List<SW.IFeature>(features);
                if (!_groupMates.ContainsKey(mate.Group)) _groupMates[mate.Group] = new List<SW.IFeature>();
                _groupMates[mate.Group].AddRange(features);
            }
            DeleteProbeStudy();
            // This document's rows in plan step order; other documents' rows stay untouched.
            var planIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 0; i < plan.Steps.Length; i++)
                if (plan.Steps[i].Op == "mate" && !planIndex.ContainsKey(plan.Steps[i].Name))
                    planIndex[plan.Steps[i].Name] = i;
            // Rows with a null name or a name not in the plan sort after all the others. Rows with
            // equal keys keep their earlier order.
            var ordered = CurrentMateRows
                .Select((mateRow, position) => new { mateRow, position })
                .OrderBy(x => planIndex.TryGetValue(x.mateRow.Name ?? "", out var at) ? at : int.MaxValue)
                .ThenBy(x => x.position)
                .Select(x => x.mateRow)
                .ToList();
            // This document's rows are removed and added back in sorted order, so they now follow
            // the rows of every other document.
            _assembly.Mates.RemoveAll(row => row.Document == _activeDefinition);
            _assembly.Mates.AddRange(ordered);

            // A redundant row whose group no longer counts it redundant is held by fixed components.
            foreach (var row in CurrentMateRows)
            {
                // Only rows reported as redundant are looked at again, now that every mate of the
                // group has been handled.
                if (row.Outcome != "redundant") continue;
                // If the group is neither missing nor demoted, and the policy no longer counts the
                // mate as redundant, the row is relabelled fixed_placement.
                if (groups.TryGetValue(row.Group, out var group) && !group.Demoted &&
                    !MateFallbackPolicy.StillRedundant(group, row.Name))
                {
                    _log($"mate {row.Name} is now held by fixed components rather than by native mates alone");
                    row.Outcome = "fixed_placement";
                }
            }
        }

        // The first rebuild error of the created mates, a fatal one preferred; a suppressed mate
        // counts as fatal.
        private string MateRebuildError(IEnumerable<SW.IFeature> created, out bool fatal)
        {
            // fatal is OR-ed over all features, so it is true if any feature's error is fatal.
            fatal = false;
            string reason = null;
            foreach (var created_item in created)
            {
                var warning = false;
                int code;
                bool suppressed;
                // A feature whose state cannot be read over COM is logged and skipped, so it does
                // not count as an error.
                try
                {
                    code = created_item.GetErrorCode2(out warning); suppressed = created_item.IsSuppressed();
                }
                catch (COMException reading)
                {
                    _log($"mate {created_item.Name}: its rebuild state is unreadable ({reading.Message})"); continue;
                }
                // Error code zero on a feature that is not suppressed means the feature is
                // healthy.
                if (code == 0 && !suppressed) continue;
                _log($"mate {created_item.Name} rebuilt with error code {code}" +
                     (warning ? " (warning)" : "") + (suppressed ? " (suppressed)" : ""));
                // A suppressed mate is counted as fatal even when its code alone would not be.
                bool isFatal = FeatureHealth.IsFatal(code, warning) || suppressed;
                // The first problem sets the reason, and only the first fatal problem may replace
                // it. For example, a warning on feature 1 and fatal errors on features 2 and 3
                // give feature 2's text.
                if (reason == null || (isFatal && !fatal))
                {
                    reason = $"the native mate {created_item.Name} rebuilt with error {code}" +
                             (warning ? " (warning)" : "") + (suppressed ? " (suppressed)" : "") +
                             " (unsolved: the parts stayed where they were)";
                }
                fatal |= isFatal;
            }
            // Null means no feature showed an error, including when no feature's state could be
            // read.
            return reason;
        }

        // A distance can solve on the mirrored side of its reference: true when the solved world
        // gap is the planned value negated.
        private bool DistanceOnMirroredSide(BuildPlan plan, AssemblyMateFeature feature,
            Dictionary<string, SW.IComponent2> components)
        {
            // Only distance features are measured here; any other type, or a null feature, never
            // asks for a flip.
            if (feature == null || feature.Type != "distance") return false;
            var value = PlannedDistance(feature);
            // The tolerances have floors of 0.01 mm and 0.05 degrees, so a plan tolerance of zero
            // still allows a small amount of error.
            var linear = Math.Max(plan.Tolerances.LinearAbsoluteMm, 0.01);
            var angular = Math.Max(plan.Tolerances.AngularAbsoluteDeg, 0.05);
            // A zero distance is symmetric: the mirrored side IS the solution, there is no pose to fix.
            if (Math.Abs(value) <= linear ||
                !WorldFrameOf(plan, components, feature.A, out var frameA) ||
                !WorldFrameOf(plan, components, feature.B, out var frameB))
                return false;
            // Each frame's origin is read from elements 3, 7 and 11, the translation column of a
            // row-major matrix.
            var pointA = new[] { frameA[3], frameA[7], frameA[11] };
            var pointB = new[] { frameB[3], frameB[7], frameB[11] };
            // anti_aligned reverses the expected sign of the dot product of the two axes, so
            // opposed planes count as parallel.
            var sign = feature.Align == "anti_aligned" ? -1.0 : 1.0;
            double? faceMinusPoint;
            if (feature.A.Entity == "plane" && feature.B.Entity == "plane")
            {
                // Two planes are only compared when they are parallel within the angular
                // tolerance; otherwise there is no single gap to test.
                var parallel = Dot(AxisColumn(frameA, feature.A), AxisColumn(frameB, feature.B)) * sign;
                if (Math.Abs(parallel - 1.0) > Math.Sin(DegreesToRadians(angular))) return false;
                // The gap is signed along A's axis, from A to B.
                faceMinusPoint = Dot(Sub(pointB, pointA), AxisColumn(frameA, feature.A));
            }
            else if (feature.A.Entity == "plane" && feature.B.Entity == "point")
                faceMinusPoint = Dot(Sub(pointB, pointA), AxisColumn(frameA, feature.A));
            else if (feature.A.Entity == "point" && feature.B.Entity == "plane")
                faceMinusPoint = Dot(Sub(pointA, pointB), AxisColumn(frameB, feature.B));
            else return false;
            // The flip happens only when the solved gap is not the planned value but on its mirrored side.
            return Math.Abs(faceMinusPoint.Value + value) <= linear;
        }

        /// <summary>
        /// Width mates constrained by dimension or percent always get the flip retry. Distances and
        /// referenced angles get it only when measured on the mirrored or complement side.
        /// </summary>
        private bool DimensionFlipRetry(BuildPlan plan, AssemblyMateFeature feature,
            Dictionary<string, SW.IComponent2> components)
        {
            return DistanceOnMirroredSide(plan, feature, components) ||
                   (feature.Type == "width" &&
                    (feature.WidthConstraint == "dimension" || feature.WidthConstraint == "percent")) ||
                   AngleReferenceOnComplementSide(plan, feature, components);
        }

        /// <summary>
        /// This check reads the feature alone and measures nothing. It is used after rebuild errors
        /// or drift, when the measured pose can't be relied on.
        /// </summary>
        private static bool CarriesDimensionSide(AssemblyMateFeature feature)
        {
            return feature.Type == "distance" ||
                   (feature.Type == "width" &&
                    (feature.WidthConstraint == "dimension" || feature.WidthConstraint == "percent")) ||
                   (feature.Type == "angle" && feature.Reference != null);
        }

        /// <summary>
        /// Symmetric, tangent and non-dimension width mates always get the inversion retry; other
        /// types get it only when their direction is measured as reversed.
        /// </summary>
        private bool AlignInvertRetry(BuildPlan plan, AssemblyMateFeature feature,
            Dictionary<string, SW.IComponent2> components)
        {
            if (feature.Type == "symmetric" || feature.Type == "tangent") return true;
            if (feature.Type == "width")
                return feature.WidthConstraint != "dimension" && feature.WidthConstraint != "percent";
            return DirectionReversed(plan, feature, components);
        }

        // True when the held angle about the reference is the planned angle taken the other way
        // round (360 minus planned), within the angular tolerance.
        private bool AngleReferenceOnComplementSide(BuildPlan plan, AssemblyMateFeature feature,
            Dictionary<string, SW.IComponent2> components)
        {
            if (feature == null || feature.Type != "angle" || feature.Reference == null) return false;
            // A missing planned angle is treated as zero degrees.
            var planned = feature.AngleDeg ?? 0.0;
            var angular = Math.Max(plan.Tolerances.AngularAbsoluteDeg, 0.05);
            var held = MeasuredSignedAngleDeg(plan, components, feature);
            // Without a measured angle there is nothing to compare, so no flip is asked for.
            if (held == null) return false;
            // If 30 degrees is planned and 330 is held, the offset is 0, so the angle is on the
            // complement side. A held -30 gives |-30 - 330| % 360 = 0, so the wrap around 360 is
            // handled too.
            var offPlanned = Math.Abs(held.Value - (360.0 - planned)) % 360.0;
            return Math.Min(offPlanned, 360.0 - offPlanned) <= angular;
        }

        // Tries the object route, then the selection route, then a value-mate fallback for
        // distances and angles without a reference.
        private bool TryCreateMate(BuildPlan plan, SW.IAssemblyDoc asm, string title,
            Dictionary<string, SW.IComponent2> components, AssemblyMateFeature feature, string featName,
            double[] pickPoints, bool flipDistance, bool flipAlign, out SW.IFeature mateFeature, out string via,
            out string failure)
        {
            // A referenced angle whose directions are not perpendicular to the reference is
            // refused before any feature is created.
            mateFeature = null; via = null; failure = ReferenceAngleOffHinge(plan, components, feature);
            if (failure != null) return false;
            if (!ResolveMateEntities(asm, title, components, feature, out var ents, out failure))
                return false;
            var refs = feature.Entities().ToList();
            // ents and refs share their indices, so the tab pair at 2 and 3 is swapped in both,
            // keeping the selection route consistent with the object route.
            if (flipAlign && feature.Type == "width")
            {
                // the retry swaps the tab pair
                var tabWidth = ents[2]; ents[2] = ents[3]; ents[3] = tabWidth;
                var tabRef = refs[2]; refs[2] = refs[3]; refs[3] = tabRef;
                _log($"width {featName}: tab pair swapped");
            }
            var flippedAlignment = NativeMateAlignment(plan, components, feature);
            // The inversion turns anti-aligned into aligned, and any other alignment into
            // anti-aligned.
            if (flipAlign) flippedAlignment = flippedAlignment == (int)swCon.swMateAlign_e.swMateAlignANTI_ALIGNED
                ? (int)swCon.swMateAlign_e.swMateAlignALIGNED : (int)swCon.swMateAlign_e.swMateAlignANTI_ALIGNED;
            var nativeComplement = NativeAngleSupplement(plan, components, feature);
            var nativeAngle = NativeAngleDegrees(plan, components, feature);
            // An angle without a reference is always built aligned, even when flipAlign is set.
            if (feature.Type == "angle" && feature.Reference == null)
                flippedAlignment = (int)swCon.swMateAlign_e.swMateAlignALIGNED;
            var nativeReverse = NativeCouplingReverse(plan, components, feature);
            // The reference entity, if the feature has one, is the third resolved entity.
            var resolvedReference = feature.Reference != null && ents.Length > 2 ? ents[2] : null;
            var swType = MateTypeOf(feature.Type);
            var methods = new[] { "objects", "selection" };
            try
            {
                for (var r = 0; r < methods.Length; r++)
                {
                    var route = methods[r];
                    // Each route gets fresh mate data, so values set for a rejected route do not
                    // carry into the next one.
                    var data = SwCom.Call(() => asm.CreateMateData(swType), $"CreateMateData({feature.Type})", _log);
                    // Null mate data ends the whole creation, including the value-mate fallback.
                    if (data == null)
                    {
                        failure = "CreateMateData returned null for " + feature.Type;
                        return false;
                    }
                    if (route == "objects")
                    {
                        // If the object route cannot apply the entities, it moves on to the
                        // selection route without adding a failure reason.
                        if (!ApplyMateEntities(data, feature, ents))
                            continue;
                    }
                    else
                    {
                        SW.IModelDoc2 selectionDoc = (SW.IModelDoc2)asm;
                        // The selection is cleared first so that only this mate's entities are
                        // marked; the pick-point offset passed grows by three for each entity.
                        selectionDoc.ClearSelection2(true);
                        var selected = true;
                        for (var k = 0; k < refs.Count && selected; k++)
                            selected = SelectEntity(asm, title, components, refs[k], ents[k], SelectionMarkOf(feature, k),
                                pickPoints, 3 * k);
                        if (!selected) { failure = "mate entities could not be selected"; continue; }
                        // GetSelectedObject6 counts from 1, so selections 1 and 2 form the width
                        // pair and 3 and 4 the tab pair.
                        if (feature.Type == "width")
                        {
                            // The width pair is the first two selections, the tab pair the next two.
                            var selectionManager = (SW.ISelectionMgr)selectionDoc.SelectionManager;
                            var widthData = (SW.IWidthMateFeatureData)data;
                            widthData.ConstraintType = WidthConstraintTypeOf(feature);
                            widthData.WidthSelection = WidthArray(
                                selectionManager.GetSelectedObject6(1, -1), selectionManager.GetSelectedObject6(2, -1));
                            widthData.TabSelection = WidthArray(
                                selectionManager.GetSelectedObject6(3, -1), selectionManager.GetSelectedObject6(4, -1));
                        }
                        if (feature.Type == "symmetric" && resolvedReference != null)
                            SwCom.Call(() => ((SW.SymmetricMateFeatureData)data).SymmetryPlane = resolvedReference,
                                "SymmetryPlane(selection route)", _log);
                        if (feature.Type == "angle" && feature.Reference != null && resolvedReference != null)
                            SwCom.Call(() => ((SW.AngleMateFeatureData)data).ReferenceEntity = resolvedReference,
                                "ReferenceEntity(selection route)", _log);
                        // This block only logs what was selected; it does not change the mate
                        // data.
                        if (feature.A.Entity == "point" || feature.B.Entity == "point")
                        {
                            var sm = (SW.SelectionMgr)((SW.IModelDoc2)asm).SelectionManager;
                            _log($"point mate selections: count={sm.GetSelectedObjectCount2(-1)} " +
                                 $"types={sm.GetSelectedObjectType3(1, -1)},{sm.GetSelectedObjectType3(2, -1)}");
                        }
                    }
                    via = route;
                    // Pick points go into the mate values only on the object route.
                    ApplyMateValues(data, feature, route == "objects" ? pickPoints : null,
                        flippedAlignment, nativeAngle, nativeComplement, flipDistance, nativeReverse,
                        resolvedReference);
                    mateFeature = SwCom.Call(() => asm.CreateMate(data), $"CreateMate({feature.Type})", _log) as SW.IFeature;
                    // The error status is read from the mate data; a feature counts as created
                    // only if it exists and the status is NoError.
                    var statusNow = MateDataErrorStatus(data);
                    if (mateFeature != null && statusNow == (int)swCon.swAddMateError_e.swAddMateError_NoError)
                    {
                        try
                        {
                            // If SolidWorks keeps a different name, that counts as a failure: the
                            // node is deleted and the next route is tried.
                            mateFeature.Name = featName;
                            if (!string.Equals(mateFeature.Name, featName, StringComparison.Ordinal))
                                throw new InvalidOperationException($"SolidWorks kept the name {mateFeature.Name}");
                            return true;
                        }
                        catch (Exception exception)
                        {
                            failure = $"mate rename failed ({featName}): {exception.Message}";
                        }
                    }
                    // A rejected create can still leave a node behind: remove it before trying another route.
                    if (mateFeature != null) DeleteFeature((SW.IModelDoc2)asm, mateFeature);
                    mateFeature = null;
                    // Failure texts build up across routes, joined by "; ", so the final reason
                    // lists every route that was tried.
                    failure = (failure == null ? "" : failure + "; ") +
                              $"CreateMate failed (status {statusNow} for {feature.Type} via {route})" +
                              JournalBlockNote();
                    ((SW.IModelDoc2)asm).ClearSelection2(true);
                }
                // One value-mate retry after the native routes fail.
                if (feature.Type == "distance" ||
                    (feature.Type == "angle" && feature.Reference == null))
                {
                    // The value-mate fallback runs only after both native routes have failed, and
                    // only for distances and for angles without a reference; a success reports
                    // AddMate5 as the route.
                    if (TryAddLegacyValueMate(asm, title, components, feature, ents, featName,
                        pickPoints, flippedAlignment, nativeAngle, nativeComplement, flipDistance, out mateFeature,
                        out var legacyFailure))
                    {
                        via = "AddMate5";
                        return true;
                    }
                    failure = failure + "; " + legacyFailure;
                }
                // The selection is cleared by the finally block on every return path, including
                // the early returns above.
                return false;
            }
            finally
            {
                ((SW.IModelDoc2)asm).ClearSelection2(true);
            }
        }

        private string ReferenceAngleOffHinge(BuildPlan plan, Dictionary<string, SW.IComponent2> components,
            AssemblyMateFeature feature)
        {
            // Returns null, meaning no objection, when the feature is not a referenced angle or
            // when any of its three frames cannot be resolved.
            if (feature.Type != "angle" || feature.Reference == null) return null;
            if (!WorldFrameOf(plan, components, feature.A, out var a) ||
                !WorldFrameOf(plan, components, feature.B, out var b) ||
                !WorldFrameOf(plan, components, feature.Reference, out var reference)) return null;
            var referenceAxis = AxisColumn(reference, feature.Reference);
            var angular = Math.Max(plan.Tolerances.AngularAbsoluteDeg, 0.05);
            // If A's axis sits at 87 degrees to the reference axis, aOff is 3, which is over the
            // tolerance, so the mate is refused and the message gives both offsets.
            var aOff = 90.0 - AngleBetween(referenceAxis, AxisColumn(a, feature.A));
            var bOff = 90.0 - AngleBetween(referenceAxis, AxisColumn(b, feature.B));
            if (Math.Abs(aOff) <= angular && Math.Abs(bOff) <= angular) return null;
            return "sw_angle_reference_oblique: SolidWorks' angle about a reference also holds both " +
                   "directions perpendicular to it, and here they are " + aOff.ToString("0.###") + " and " +
                   bOff.ToString("0.###") + " deg off perpendicular";
        }

        // Two entities of the same kind as a typed array of that kind; anything else as an object array.
        private static object TypedPair(object first, object second)
        {
            // Both entities must have the same type for a typed array. A face paired with an edge,
            // for example, comes back as an object array.
            if (first is SW.Face2 f1 && second is SW.Face2 f2) return new[] { f1, f2 };
            if (first is SW.Feature r1 && second is SW.Feature r2) return new[] { r1, r2 };
            if (first is SW.Edge e1 && second is SW.Edge e2) return new[] { e1, e2 };
            if (first is SW.Vertex v1 && second is SW.Vertex v2) return new[] { v1, v2 };
            if (first is SW.SketchPoint p1 && second is SW.SketchPoint p2) return new[] { p1, p2 };
            if (first is SW.SketchSegment l1 && second is SW.SketchSegment l2) return new[] { l1, l2 };
            return new object[] { first, second };
        }
    }
}
