/*
 * Builds a native advanced hole from a plan definition and then checks that the result matches the
 * plan. BuildSwAdvancedHole gates live drivers and maps the owned location points into model
 * space, checking each against the near face. It then creates one native element object per plan
 * element, selects the near face with mark 256 and any far face with mark 512, and calls
 * AdvancedHole2. After creation it checks the per-element status codes, rebuilds, moves the owned
 * locations into the hole's own location sketch, reads every element back, binds the element
 * drivers and rebuilds again. _stepHoleFeatures is reset to hold only this hole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>Selection marks AdvancedHole2 reads its near and far faces from.</summary>
        private const int AdvancedHoleNearMark = 256, AdvancedHoleFarMark = 512;

        /// <summary>
        /// The steps run in a fixed order. Checks that need no model change come first. The native
        /// element objects are released before any readback. Drivers are bound only after the
        /// readback has passed.
        /// </summary>
        public Feature BuildSwAdvancedHole(PlanStep step, SwAdvancedHoleDefinition definition, BuildPlan plan)
        {
            var owned = definition.OwnedPositions;
            var near = definition.Near;
            var far = definition.Far;
            // Live drivers are bound only on the one qualified live shape.
            bool live = near.Concat(far).SelectMany(ElementDrivers).Any(driver => driver.IsLive);
            // A live driver anywhere on either side is accepted only when AdvancedFlatLiveInputs
            // qualifies the definition with the first near element; otherwise the step fails
            // before anything is created.
            if (live && !AdvancedFlatLiveInputs(definition, near[0]))
                throw new SwStepFailure("sw_advanced_hole_live_driver_unqualified");
            // tap stays null unless some near element is a straight tap, and it later decides
            // whether tap children are required.
            var tap = near.Any(element => element is SwAdvancedStraightTapElement) ? QualifiedAdvancedStraightTap(definition) : null;
            // With exactly one near element that is a plain straight element, the tip argument
            // comes from AdvancedStraightTipArgument; in every other case the definition's
            // IsDepthUptoTip is used, with null read as false.
            bool depthToTip = near.Length == 1 && near[0] is SwAdvancedStraightElement straight
                ? AdvancedStraightTipArgument(definition, straight)
                : definition.IsDepthUptoTip ?? false;

            var frame = owned.Definition.Frame;
            var nearFace = _sketches.MatchPlanarFace(owned.Definition.Host.FaceProbe, "native advanced hole near face");
            // The far face is matched only when far-side elements exist; a null farFace later
            // skips the far selection.
            var farFace = far.Length > 0 ? _sketches.MatchPlanarFace(definition.FarFace, "native advanced hole far face") : null;
            // The closure's natives list is what the finally below releases, so the native objects
            // gathered there are released even if a later step throws.
            var elements = new AdvancedHoleElementClosure { frame = frame, owner = this, natives = new List<object>() };
            // Location points stay in millimetres here, and each use below scales them to metres
            // with MmToM.
            Vec3[] world = owned.Definition.Entities.Select(elements.ToModelPoint).ToArray();
            // The result of FaceRay is not used, so the call serves only as the per-location
            // check, fed with the near face normal and the face point closest to the location in
            // metres.
            foreach (var position in world)
            {
                // Every location must lie on the near face, along its normal.
                NativeOwnedHoleFrames.FaceRay(frame, position, SwCom.Dbls(nearFace.Normal),
                    SwCom.Dbls(nearFace.GetClosestPointOn(position.X * MmToM, position.Y * MmToM, position.Z * MmToM)));
            }
            // hole and status live outside the try so that the status can be read after the native
            // objects are released; AdvancedHole2 fills status through ref.
            IFeature hole;
            object status = null;
            try
            {
                // Native objects keep the plan order, near first and then far, and both the Zip
                // below and the later readback rely on that order.
                object[] nearNative = near.Select(elements.CreateNativeElement).ToArray();
                object[] farNative = far.Select(elements.CreateNativeElement).ToArray();
                // An offset-from-surface or up-to-selection end takes its selection entity.
                foreach (var pair in near.Concat(far).Zip(nearNative.Concat(farNative), Tuple.Create))
                    if (pair.Item1.SelectionEntity is SwAdvancedHoleReference reference)
                        ((IAdvancedHoleElementData)pair.Item2).SelectionEntity = ResolveSwThreadReference(new SwThreadReference
                        {
                            Kind = reference.Kind == "surface" ? "face" : reference.Kind,
                            NodeId = reference.NodeId, Edges = reference.Edges, Face = reference.Face, PointMm = reference.PointMm,
                        }, plan);

                // The selection is cleared so that AdvancedHole2 finds only the faces selected
                // here under its two marks.
                _ctx.Doc.ClearSelection2(true);
                var nearData = ((ISelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                nearData.Mark = AdvancedHoleNearMark;
                // The near face is picked at the first location point, converted to metres.
                // Select4 with false replaces the selection, so the near face is the first
                // selected entity.
                nearData.X = world[0].X * MmToM; nearData.Y = world[0].Y * MmToM; nearData.Z = world[0].Z * MmToM;
                if (!((IEntity)nearFace).Select4(false, nearData))
                    throw new SwStepFailure("sw_advanced_hole_near_face_selection_failed");
                if (farFace != null)
                {
                    var farData = ((ISelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                    farData.Mark = AdvancedHoleFarMark;
                    // The far face is appended with true to keep the near selection, and it
                    // carries no pick point.
                    if (!((IEntity)farFace).Select4(true, farData))
                        throw new SwStepFailure("sw_advanced_hole_far_face_selection_failed");
                }
                // Each native element is passed through WrapDispatch, and the results go to
                // AdvancedHole2 as object arrays.
                object nearInput = nearNative.Select(CachedLambdas.Instance.WrapDispatch).ToArray();
                object farInput = farNative.Select(CachedLambdas.Instance.WrapDispatch).ToArray();
                hole = SwCom.Call(() => _ctx.Fm.AdvancedHole2(nearInput, farInput,
                    definition.UseBaselineDimensions, definition.CustomizeCallout, depthToTip, ref status), "AdvancedHole2", _ctx.Log);
            }
            finally
            {
                // The element objects are released once AdvancedHole2 has taken them, also when
                // configuring one threw.
                foreach (object element in elements.natives) if (Marshal.IsComObject(element)) Marshal.ReleaseComObject(element);
            }
            // The status codes are read once and used by both failure messages below.
            object[] codes = SwCom.Objs(status);
            if (hole == null)
                throw new SwStepFailure("sw_advanced_hole_native_creator_refused: element codes ["
                    + string.Join(",", codes.Select(code => Convert.ToString(code))) + "]; " + ReadErrorMessages());
            // The hole is recorded as this step's only hole feature before the code check, so a
            // hole created with a refused element is still the recorded one when that failure is
            // thrown.
            var feature = (Feature)hole;
            _stepHoleFeatures.Clear();
            _stepHoleFeatures.Add(feature);
            // Any non-zero element code fails the step even though a feature came back.
            if (codes.Any(CachedLambdas.Instance.IsNonZeroCode))
                throw new SwStepFailure("sw_advanced_hole_native_element_refused: element codes ["
                    + string.Join(",", codes.Select(code => Convert.ToString(code))) + "]");
            _sketches.SafeRename(feature, step.Name);
            // This first rebuild must succeed before the location sketch and element data are read
            // from the built hole.
            if (!_ctx.Doc.ForceRebuild3(false)) throw new SwStepFailure("sw_advanced_hole_native_rebuild_failed");
            CheckFeatureHealthy(feature);
            // Owned locations move into the hole's location sub-sketch only after the rebuild,
            // because that sketch is found by walking the hole's sub-features.
            AttachOwnedAdvancedLocations(feature, owned, world);
            RequireAdvancedElementReadback(feature, definition);
            if (tap != null) RequireAdvancedTapChildren(hole, tap);
            var taken = new List<string>();
            // One taken list serves every BindDriver call for this hole. The side names give paths
            // such as advanced_hole.near0.Diameter or advanced_hole.far1.BlindDepth.
            for (int i = 0; i < near.Length; i++) BindAdvancedElementDrivers(feature, step, "near" + i, near[i], taken);
            for (int i = 0; i < far.Length; i++) BindAdvancedElementDrivers(feature, step, "far" + i, far[i], taken);
            // A second rebuild and health check confirm the hole after its dimensions are bound.
            if (!_ctx.Doc.ForceRebuild3(false)) throw new SwStepFailure("sw_advanced_hole_native_rebuild_failed");
            CheckFeatureHealthy(feature);
            return feature;
        }

        /// <summary>
        /// Used only for the live check, with null drivers dropped. Drill point angles count here,
        /// although BindAdvancedElementDrivers binds no drill point angle.
        /// </summary>
        private static IEnumerable<Driver> ElementDrivers(SwAdvancedHoleElement element)
        {
            var drivers = new List<Driver> { element.Diameter, element.BlindDepth, element.OffsetDistance };
            if (element is SwAdvancedCountersinkElement countersink) drivers.Add(countersink.Angle);
            if (element is SwAdvancedStraightElement straight) drivers.Add(straight.DrillPointAngle);
            if (element is SwAdvancedStraightTapElement tap) drivers.Add(tap.DrillPointAngle);
            return drivers.Where(driver => driver != null);
        }

        private void BindAdvancedElementDrivers(Feature feature, PlanStep step, string side, SwAdvancedHoleElement element, List<string> taken)
        {
            // Lengths are plan millimetres scaled by MmToM. The countersink angle is in degrees
            // scaled by π/180, so 90 becomes about 1.5708.
            BindDriver(feature, step, element.Diameter, "advanced_hole." + side + ".Diameter", MmToM, taken);
            BindDriver(feature, step, element.BlindDepth, "advanced_hole." + side + ".BlindDepth", MmToM, taken);
            BindDriver(feature, step, element.OffsetDistance, "advanced_hole." + side + ".OffsetDistance", MmToM, taken);
            if (element is SwAdvancedCountersinkElement countersink)
                BindDriver(feature, step, countersink.Angle, "advanced_hole." + side + ".Angle", Math.PI / 180, taken);
        }

        /// <summary>The hole's own location sketch (the sub-feature sketch holding one user point)
        /// takes the owned locations.</summary>
        private void AttachOwnedAdvancedLocations(Feature feature, SwOwnedHolePositions owned, Vec3[] world)
        {
            Feature sketchFeature = null;
            ISketch sketch = null;
            ISketchPoint first = null;
            // Walks the hole's sub-features in order and skips any that is not a sketch.
            for (var child = ((IFeature)feature).GetFirstSubFeature() as Feature; child != null; child = ((IFeature)child).GetNextSubFeature() as Feature)
            {
                if (!(((IFeature)child).GetSpecificFeature2() is ISketch candidate)) continue;
                var points = SwCom.Objs(candidate.GetSketchPoints2()).OfType<ISketchPoint>()
                    .Where(CachedLambdas.Instance.IsTypeOnePoint).ToArray();
                // A sketch without qualifying points is ignored. A second sketch with points, or
                // one sketch with more than one point, makes the location ambiguous.
                if (points.Length == 0) continue;
                if (sketch != null || points.Length != 1)
                    throw new SwStepFailure("sw_advanced_hole_initial_location_ambiguous");
                sketchFeature = child; sketch = candidate; first = points[0];
            }
            if (sketch == null) throw new SwStepFailure("sw_advanced_hole_location_sketch_identity_missing");
            // The built sketch's frame is read and the plan frame is mapped onto it before the
            // positions are written into that sketch.
            var frame = _sketches.ReadSketchFrame(sketch);
            NativeOwnedHoleFrames.Map(owned.Definition.Frame, frame);
            RegisterOwnedNativeHoleSketch(owned.NodeId,
                _sketches.PopulateOwnedHolePositions(sketchFeature, sketch, first, owned, frame, world));
        }

        /// <summary>Every native element reads back as its plan element asked, side by side and in
        /// order, and the hole keeps the plan's baseline and callout options.</summary>
        private void RequireAdvancedElementReadback(Feature feature, SwAdvancedHoleDefinition definition)
        {
            var data = ((IFeature)feature).GetDefinition() as IAdvancedHoleFeatureData;
            if (data == null) throw new SwStepFailure("sw_advanced_hole_native_definition_missing");
            // Selection access is needed to read the element lists, and the finally releases it on
            // every path after this point.
            if (!data.AccessSelections(_ctx.Doc, null)) throw new SwStepFailure("sw_advanced_hole_native_selections_unavailable");
            try
            {
                // The baseline-dimension and callout flags must match the plan before any element
                // is compared.
                if (data.UseBaselineDimensions != definition.UseBaselineDimensions || data.CustomizeCallout != definition.CustomizeCallout)
                    throw new SwStepFailure("sw_advanced_hole_native_state_readback_mismatch");
                // A null plan side counts as empty, so it must read back with no native elements.
                RequireAdvancedSide(definition.Near ?? new SwAdvancedHoleElement[0], SwCom.Objs(data.GetNearSideElements()));
                RequireAdvancedSide(definition.Far ?? new SwAdvancedHoleElement[0], SwCom.Objs(data.GetFarSideElements()));
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        private static void RequireAdvancedSide(SwAdvancedHoleElement[] wanted, object[] actual)
        {
            // The counts must match first; the elements are then compared position by position.
            if (wanted.Length != actual.Length) throw new SwStepFailure("sw_advanced_hole_native_element_readback_mismatch");
            for (int i = 0; i < wanted.Length; i++)
            {
                var common = actual[i] as IAdvancedHoleElementData;
                if (common == null) throw new SwStepFailure("sw_advanced_hole_native_element_readback_mismatch");
                // Each specialised kind is checked through its own readback, after a cast to the
                // matching native interface. A native element of another kind fails at that cast
                // with an InvalidCastException rather than a step failure.
                switch (wanted[i])
                {
                    case SwAdvancedStraightTapElement tap:
                        RequireAdvancedStraightTapReadback(tap, common, (IStraightTapElementData)common);
                        break;
                    case SwAdvancedStraightElement straight:
                        RequireAdvancedStraightReadback(straight, common, (IStraightElementData)common);
                        break;
                    case SwAdvancedCountersinkElement countersink:
                        RequireAdvancedCountersinkReadback(countersink, common, (ICountersinkElementData)common);
                        break;
                    default:
                        // Other element kinds compare only the element type and the orientation.
                        // NativeHoleContracts.AdvancedCode maps each plan string to its native
                        // code.
                        if (common.ElementType != NativeHoleContracts.AdvancedCode("element_types", wanted[i].ElementType)
                            || common.Orientation != NativeHoleContracts.AdvancedCode("orientations", wanted[i].Orientation))
                            throw new SwStepFailure("sw_advanced_hole_native_element_readback_mismatch");
                        break;
                }
            }
        }
    }
}
