/*
 * Prepares and places native SolidWorks Hole Wizard features in three stages: it seeds the
 * creator's parameter array from the definition's controls, selects the host face or plane that
 * the native creator reads from the current selection, and then checks or rebuilds the location
 * sketches the Wizard feature owns. The seeded array is zero-based by contract slot, and -1.0
 * marks an entry that has no driver. After creation, the location methods open the Wizard
 * definition with AccessSelections and read its sketch points. They release selection access and
 * the COM definition in finally blocks, then find the owning sub-feature sketch by comparing
 * IUnknown pointers.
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
        /// For each creator parameter that has no enum domain and applies to the definition's end
        /// condition and catalog standard, this finds the control with the same name and the driver
        /// that NativeSlotSeedDriver picks from it. It then writes the scaled value into the
        /// parameter's slot. When no driver is found, the array entry is left untouched.
        /// </summary>
        private static void SeedNativeSlotProperties(SwWizardHoleDefinition definition, double[] values)
        {
            foreach (var parameter in NativeHoleContracts.GetCreator(definition.GeneralTypeName, definition.LegacyTypeName).Parameters)
            {
                // A definition without a catalog passes a null standard to Applicable instead of
                // failing.
                if (parameter.EnumDomain != null ||
                    !parameter.Applicable(definition.EndConditionName,
                        definition.Catalog == null ? null : NativeHoleContracts.StandardName(definition.Catalog.Standard)))
                {
                    continue;
                }
                var expectedProperty = NativeControlProperty(parameter.Name, definition);
                var control = definition.Controls.SingleOrDefault(item => item.Name == parameter.Name);
                var driver = NativeSlotSeedDriver(
                    definition, control == null ? null : control.Value, expectedProperty);
                if (driver != null)
                {
                    // Contract slots are one-based, so slot 3 lands in values[2]; a length driver
                    // of 5 is stored as 5 * MmToM.
                    values[parameter.Slot - 1] = NativeHoleValue(driver, parameter.Quantity);
                }
            }
        }

        /// <summary>
        /// This runs only when the expected hole type value is 27, the general type is swWzdHole,
        /// and both the definition and creator end conditions are through-all. In that case, a
        /// valid near countersink causes an unset far countersink diameter to be seeded as 0.
        /// </summary>
        private static void SeedNativeNearOnlyThroughDefaults(
            SwWizardHoleDefinition definition, double[] values)
        {
            if (definition.ExpectedHoleTypeValue.GetValueOrDefault() != 27
                || definition.GeneralTypeName != "swWzdHole"
                || definition.EndCondition != (int)swEndConditions_e.swEndCondThroughAll
                || definition.CreatorEndCondition != (int)swEndConditions_e.swEndCondThroughAll)
            {
                return;
            }
            var creator = NativeHoleContracts.GetCreator(definition.GeneralTypeName, definition.LegacyTypeName);
            // Maps a parameter name to its zero-based index; Single throws if the creator lists
            // the name zero times or more than once.
            int Slot(string name) => creator.Parameters.Single(parameter => parameter.Name == name).Slot - 1;
            var nearDiameter = values[Slot("NearCounterSinkDiameter")];
            var nearAngle = values[Slot("NearCounterSinkAngle")];
            // The values are already scaled to SI, so the angle is compared in radians: a 90
            // degree angle seeded as about 1.571 passes, while an unset -1.0 entry fails the
            // positive test and the method returns.
            if (double.IsNaN(nearDiameter) || double.IsInfinity(nearDiameter) || nearDiameter <= 0
                || double.IsNaN(nearAngle) || double.IsInfinity(nearAngle) || nearAngle <= 0
                || nearAngle >= Math.PI)
            {
                return;
            }
            var farDiameter = Slot("FarCounterSinkDiameter");
            // Only the -1.0 unset marker is replaced, so an explicitly seeded far diameter is
            // kept.
            if (values[farDiameter] == -1.0)
            {
                values[farDiameter] = 0;
            }
        }

        /// <summary>
        /// Returns -1.0 as the unset marker for a null driver. Lengths are converted from mm with
        /// MmToM, angles go from degrees to radians, and other quantities are passed through; for
        /// example, 82 degrees becomes about 1.431.
        /// </summary>
        private static double NativeHoleValue(Driver driver, string quantity)
        {
            if (driver == null)
            {
                return -1.0;
            }
            var scale = quantity == "length" ? MmToM : quantity == "angle" ? Math.PI / 180 : 1;
            return driver.Value * scale;
        }

        /// <summary>
        /// Native Wizard/legacy creators consume IModelDoc2 and its current selection.
        /// Select the resolved host directly.
        /// </summary>
        private void SelectNativeWizardHost(BuiltSketch sketch, Vec3 point, bool nativeCreator,
            bool preferCoincidentFace = false)
        {
            // SketchHostEntity keeps the resolved host for the rest of this method, and the
            // selection is cleared so the creator sees only what is selected here.
            SketchHostEntity = ResolveCurrentHost(sketch);
            _ctx.Doc.ClearSelection2(true);
            // The coincident-face path is tried only for non-native creators whose host is a
            // Feature; if it fails, selection falls through to the host-selection code below.
            if (preferCoincidentFace && !nativeCreator && SketchHostEntity is Feature
                && SelectCoincidentTemplateFace(sketch, point))
            {
                return;
            }
            if (nativeCreator)
            {
                // Native creators place locations spatially on the selected face.
                var face = SketchHostEntity as IFace2;
                // A native creator whose host is not a face skips the ray search and uses the
                // SelectData path below.
                if (face != null)
                {
                    // Select by a swept interior ray. The sketch origin also lies on a
                    // feature-cut end face and on two profile edges; coordinate-only
                    // SelectByID2/SelectByRay choices are not identity-qualified.
                    foreach (var viewDirection in new[] { 1.0, -1.0 })
                    {
                        // Each attempt starts from an empty selection, so GetSelectedObject6(1, 0)
                        // returns this ray's hit. The ray starts one ActualFrame.Z length from the
                        // point (in mm, before MmToM) and aims back through it, first from the +Z
                        // side and then from the -Z side.
                        _ctx.Doc.ClearSelection2(true);
                        var normal = sketch.ActualFrame.Z;
                        var selected = _ctx.Doc.Extension.SelectByRay(
                            (point.X + viewDirection * normal.X) * MmToM,
                            (point.Y + viewDirection * normal.Y) * MmToM,
                            (point.Z + viewDirection * normal.Z) * MmToM,
                            -viewDirection * normal.X, -viewDirection * normal.Y,
                            -viewDirection * normal.Z,
                            1e-6, (int)swSelectType_e.swSelFACES, false, 0, 0)
                            && _ctx.Sw.IsSame(((ISelectionMgr)_ctx.Doc.SelectionManager).GetSelectedObject6(1, 0), face) == 1;
                        // A hit counts only when IsSame confirms that the selected face is the
                        // resolved host face itself.
                        if (selected)
                        {
                            return;
                        }
                    }
                    // Neither direction hit the resolved face, so the selection is cleared before
                    // the failure is thrown.
                    _ctx.Doc.ClearSelection2(true);
                    throw new SwStepFailure("sw_hole_creator_location_ray_identity_unresolved");
                }
            }
            // Mark 0 with a pick point in metres; a face host is selected directly, and a Feature
            // host goes through SelectPlaneWithPick.
            var data = ((ISelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            data.Mark = 0;
            data.X = point.X * MmToM; data.Y = point.Y * MmToM; data.Z = point.Z * MmToM;
            var resolvedFace = SketchHostEntity as IFace2;
            var hostSelected = resolvedFace != null ? ((IEntity)resolvedFace).Select4(false, data)
                : SketchHostEntity is Feature planeFeature && SelectPlaneWithPick(planeFeature, data);
            if (!hostSelected) throw new SwStepFailure("sw_hole_native_host_unresolved");
        }

        /// <summary>
        /// Used only when the part has at least two solid bodies. It casts rays from both sides
        /// along the normalized sketch normal and accepts a planar face that touches the sketch
        /// point and is parallel to the sketch plane. On success the face is left selected and true
        /// is returned; otherwise the selection is cleared and false is returned.
        /// </summary>
        private bool SelectCoincidentTemplateFace(BuiltSketch sketch, Vec3 point)
        {
            IPartDoc part = _ctx.Doc as IPartDoc;
            // A document that is not a part counts as having zero bodies, so it returns false.
            int bodyCount = part == null ? 0 : SwCom.Objs(part.GetBodies2(
                (int)swBodyType_e.swSolidBody, true)).Length;
            if (bodyCount < 2)
            {
                return false;
            }
            var normal = sketch.ActualFrame.Z;
            var normalLength = Math.Sqrt(
                normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
            // The negated comparison rejects a zero or NaN length.
            if (!(normalLength > 0))
            {
                return false;
            }
            foreach (var viewDirection in new[] { 1.0, -1.0 })
            {
                _ctx.Doc.ClearSelection2(true);
                // The normal is normalized here, so the ray starts exactly 1 mm off the point.
                var selected = _ctx.Doc.Extension.SelectByRay(
                    (point.X + viewDirection * normal.X / normalLength) * MmToM,
                    (point.Y + viewDirection * normal.Y / normalLength) * MmToM,
                    (point.Z + viewDirection * normal.Z / normalLength) * MmToM,
                    -viewDirection * normal.X / normalLength,
                    -viewDirection * normal.Y / normalLength,
                    -viewDirection * normal.Z / normalLength,
                    1e-6, (int)swSelectType_e.swSelFACES, false, 0, 0)
                    ? ((ISelectionMgr)_ctx.Doc.SelectionManager).GetSelectedObject6(1, 0) as IFace2 : null;
                if (selected == null)
                {
                    continue;
                }
                var surface = selected.GetSurface() as ISurface;
                if (surface == null || !surface.IsPlane())
                {
                    continue;
                }
                // The closest point on the face is in metres, so offset is the distance in metres
                // from the sketch point to the face and is 0 when the point lies on it.
                var entryPoint = SwCom.Dbls(selected.GetClosestPointOn(
                    point.X * MmToM, point.Y * MmToM, point.Z * MmToM));
                var offset = Math.Sqrt(
                    Math.Pow(entryPoint[0] - point.X * MmToM, 2) +
                    Math.Pow(entryPoint[1] - point.Y * MmToM, 2) +
                    Math.Pow(entryPoint[2] - point.Z * MmToM, 2));
                var faceNormal = SwCom.Dbls(selected.Normal);
                // Treated as the cosine between the face normal and the sketch normal, with +1 and
                // -1 both accepted below.
                var paralleling = (faceNormal[0] * normal.X + faceNormal[1] * normal.Y
                    + faceNormal[2] * normal.Z) / normalLength;
                // Accepts when the offset is at most 1e-7 m and |paralleling| is within 1e-9 of 1;
                // for example, an offset of 5e-8 with paralleling -1 selects the face.
                if (!(offset > 1e-7) && !(Math.Abs(Math.Abs(paralleling) - 1) > 1e-9))
                {
                    _ctx.Log("native Wizard template host: the planar body face "
                        + "coincident with the datum entry plane (" + bodyCount + " solid bodies)");
                    return true;
                }
            }
            _ctx.Doc.ClearSelection2(true);
            return false;
        }

        /// <summary>
        /// Requires all Wizard location points to lie on one sketch, whose local X axis must map
        /// onto authoredAxis. It then requires exactly one other sketch sub-feature, the profile,
        /// whose local Z axis must also map onto authoredAxis.
        /// </summary>
        private void VerifyOwnedNativeSlotFrames(Feature feature, Vec3 authoredAxis)
        {
            ISketch location;
            var wizard = feature.GetDefinition() as IWizardHoleFeatureData2;
            if (wizard == null)
            {
                throw new SwStepFailure("sw_hole_native_definition_missing");
            }
            try
            {
                // AccessSelections is paired with ReleaseSelectionAccess in the inner finally, so
                // access is released even when a check below throws.
                if (!wizard.AccessSelections(_ctx.Doc, null))
                {
                    throw new SwStepFailure("sw_hole_native_selections_unavailable");
                }
                try
                {
                    var locations = SwCom.Objs(wizard.GetSketchPoints()).Cast<ISketchPoint>().ToArray();
                    if (locations.Length == 0)
                    {
                        throw new SwStepFailure("sw_hole_positions_missing");
                    }
                    location = locations[0].GetSketch();
                    // IsSame returns 1 for the same entity; any point on another sketch means the
                    // location sketch is ambiguous.
                    if (locations.Any(point => _ctx.Sw.IsSame(point.GetSketch(), location) != 1))
                    {
                        throw new SwStepFailure("sw_hole_slot_location_sketch_identity_ambiguous");
                    }
                }
                finally
                {
                    wizard.ReleaseSelectionAccess();
                }
            }
            finally { Marshal.ReleaseComObject(wizard); }

            RequireNativeSlotAxis(location, new[] { 1.0, 0.0, 0.0 }, authoredAxis);

            var profiles = new List<ISketch>();
            // Sketches are compared by their IUnknown pointers, which is COM identity, so a sketch
            // returned through different wrappers is counted once. Each pointer is released in a
            // finally block right after the comparison.
            var seenProfiles = new HashSet<IntPtr>();
            var locationComponent = Marshal.GetIUnknownForObject(location);
            try
            {
                for (var child = feature.GetFirstSubFeature() as Feature; child != null;
                    child = child.GetNextSubFeature() as Feature)
                {
                    var profile = child.GetSpecificFeature2() as ISketch;
                    if (profile == null) continue;
                    var profileComponent = Marshal.GetIUnknownForObject(profile);
                    try
                    {
                        if (profileComponent != locationComponent && seenProfiles.Add(profileComponent))
                        {
                            profiles.Add(profile);
                        }
                    }
                    finally { Marshal.Release(profileComponent); }
                }
            }
            finally { Marshal.Release(locationComponent); }
            // The location sketch is excluded, so exactly one remaining distinct sketch must be
            // the profile.
            if (profiles.Count != 1)
            {
                throw new SwStepFailure("sw_hole_slot_profile_sketch_identity_ambiguous");
            }
            RequireNativeSlotAxis(profiles[0], new[] { 0.0, 0.0, 1.0 }, authoredAxis);
        }

        /// <summary>
        /// Maps localAxis into model space and checks it is finite. It then requires |cos| &gt;=
        /// 0.99999999 against expected, so either direction passes: (0,0,-2) against (0,0,1)
        /// passes, while a tilt of 0.01 degrees gives about 0.999999985 and fails.
        /// </summary>
        private void RequireNativeSlotAxis(ISketch sketch, double[] localAxis, Vec3 expected)
        {
            // Multiply the local axis by the inverse of the model-to-sketch transform
            // to obtain its model-space direction.
            var worldAxis = SwCom.Dbls(
                ((IMathVector)((IMathVector)((IMathUtility)_ctx.Sw.GetMathUtility()).CreateVector(localAxis)).MultiplyTransform(
                    sketch.ModelToSketchTransform.Inverse())).ArrayData);
            if (worldAxis.Length < 3 || worldAxis.Take(3).Any(
                    value => double.IsNaN(value) || double.IsInfinity(value)))
            {
                throw new SwStepFailure("sw_hole_slot_native_frame_invalid");
            }
            var actual = new Vec3(worldAxis[0], worldAxis[1], worldAxis[2]);
            if (actual.Length < 1e-12 || expected.Length < 1e-12
                || Math.Abs(actual.Dot(expected) / (actual.Length * expected.Length)) < 0.99999999)
            {
                throw new SwStepFailure("sw_hole_slot_orientation_unqualified");
            }
        }

        /// <summary>
        /// Requires exactly one initial Wizard point and finds the sub-feature that owns that
        /// point's sketch. It reads the sketch frame, fills the owned positions through _sketches,
        /// and registers the resulting sketch under the owned node id.
        /// </summary>
        private void AttachOwnedNativeWizardLocations(
            Feature feature, SwOwnedHolePositions owned, Vec3[] modelPoints)
        {
            var wizard = feature.GetDefinition() as IWizardHoleFeatureData2;
            if (wizard == null) throw new SwStepFailure("sw_hole_native_definition_missing");
            ISketch sketch;
            ISketchPoint first;
            try
            {
                if (!wizard.AccessSelections(_ctx.Doc, null))
                    throw new SwStepFailure("sw_hole_native_selections_unavailable");
                try
                {
                    var points = SwCom.Objs(wizard.GetSketchPoints());
                    _ctx.Log("native Wizard initial position count=" + points.Length);
                    if (points.Length != 1)
                        throw new SwStepFailure("sw_hole_native_initial_location_ambiguous");
                    first = (ISketchPoint)points[0]; sketch = first.GetSketch();
                }
                finally { wizard.ReleaseSelectionAccess(); }
            }
            finally { Marshal.ReleaseComObject(wizard); }
            Feature sketchFeature = null; var target = Marshal.GetIUnknownForObject(sketch);
            try
            {
                for (var child = feature.GetFirstSubFeature() as Feature; child != null;
                    child = child.GetNextSubFeature() as Feature)
                {
                    var candidate = child.GetSpecificFeature2() as ISketch;
                    if (candidate == null) continue;
                    var component = Marshal.GetIUnknownForObject(candidate);
                    // There is no break, so if several children matched, the last one would win.
                    try { if (component == target) sketchFeature = child; }
                    finally { Marshal.Release(component); }
                }
            }
            finally { Marshal.Release(target); }
            if (sketchFeature == null) throw new SwStepFailure("sw_hole_location_sketch_identity_missing");
            var frame = _sketches.ReadSketchFrame(sketch);
            NativeOwnedHoleFrames.Map(owned.Definition.Frame, frame);
            RegisterOwnedNativeHoleSketch(owned.NodeId,
                _sketches.PopulateOwnedHolePositions(sketchFeature, sketch, first, owned, frame, modelPoints));
        }

        /// <summary>
        /// Throwing before Add turns a reused node id into a step failure instead of a dictionary
        /// exception.
        /// </summary>
        private void RegisterOwnedNativeHoleSketch(string nodeId, BuiltSketch sketch)
        {
            if (_sketchesByNode.ContainsKey(nodeId))
            {
                throw new SwStepFailure("sw_hole_owned_location_node_identity_reused");
            }
            _sketchesByNode.Add(nodeId, sketch);
        }

        /// <summary>
        /// Compares each axis pairwise by point distance, with a looser origin tolerance (1e-5)
        /// than axis tolerance (1e-8); an origin off by 2e-5 fails.
        /// </summary>
        private static void RequireOwnedNativeHoleFrame(Frame expected, Frame actual)
        {
            if (expected.Origin.DistanceTo(actual.Origin) > 1e-5
                || expected.X.DistanceTo(actual.X) > 1e-8
                || expected.Y.DistanceTo(actual.Y) > 1e-8
                || expected.Z.DistanceTo(actual.Z) > 1e-8)
            {
                throw new SwStepFailure("sw_hole_owned_location_frame_unqualified");
            }
        }

        /// <summary>Replicate native Wizard location candidates on its product-owned host feature.</summary>
        private void AttachNativeWizardLocations(Feature feature, SketchPoint[] source, Vec3[] modelPoints)
        {
            // Uses the same single-point and owning-sketch lookup as the owned variant.
            var wizard = feature.GetDefinition() as IWizardHoleFeatureData2;
            if (wizard == null) throw new SwStepFailure("sw_hole_native_definition_missing");
            ISketch sketch;
            ISketchPoint first;
            try
            {
                if (!wizard.AccessSelections(_ctx.Doc, null))
                    throw new SwStepFailure("sw_hole_native_selections_unavailable");
                try
                {
                    var points = SwCom.Objs(wizard.GetSketchPoints());
                    _ctx.Log("native Wizard initial position count=" + points.Length);
                    if (points.Length != 1)
                        throw new SwStepFailure("sw_hole_native_initial_location_ambiguous");
                    first = (ISketchPoint)points[0]; sketch = first.GetSketch();
                }
                finally { wizard.ReleaseSelectionAccess(); }
            }
            finally { Marshal.ReleaseComObject(wizard); }
            Feature sketchFeature = null;
            var target = Marshal.GetIUnknownForObject(sketch);
            try
            {
                for (var child = feature.GetFirstSubFeature() as Feature; child != null;
                    child = child.GetNextSubFeature() as Feature)
                {
                    var candidate = child.GetSpecificFeature2() as ISketch;
                    if (candidate == null) continue;
                    var component = Marshal.GetIUnknownForObject(candidate);
                    try { if (component == target) sketchFeature = child; }
                    finally { Marshal.Release(component); }
                }
            }
            finally { Marshal.Release(target); }
            if (sketchFeature == null) throw new SwStepFailure("sw_hole_location_sketch_identity_missing");
            _ctx.Doc.ClearSelection2(true);
            // EditSketch works on the current selection, so the sketch feature must be selected
            // alone first.
            if (!sketchFeature.Select2(false, 0))
            {
                throw new SwStepFailure("sw_hole_location_sketch_selection_failed");
            }
            _ctx.Doc.EditSketch();
            try
            {
                // Clearing all relations frees the initial Wizard point so SetCoords can move it.
                sketch.RelationManager.DeleteAllRelations();
                var math = (IMathUtility)_ctx.Sw.GetMathUtility();
                // modelPoints is indexed alongside source, so it must hold at least source.Length
                // entries.
                for (var i = 0; i < source.Length; i++)
                {
                    var model = modelPoints[i];
                    // Converts a model point from mm to metres and then into sketch coordinates;
                    // for example, (10,0,0) mm becomes (0.01,0,0) before the transform.
                    var coords = SwCom.Dbls(((IMathPoint)((IMathPoint)math.CreatePoint(new[] {
                        model.X * MmToM, model.Y * MmToM, model.Z * MmToM }))
                        .MultiplyTransform(sketch.ModelToSketchTransform)).ArrayData);
                    // Index 0 reuses the Wizard's own initial point, and each later index creates
                    // a new sketch point.
                    var point = i == 0 ? first : _ctx.Skm.CreatePoint(coords[0], coords[1], coords[2]);
                    if (point == null || !point.SetCoords(coords[0], coords[1], coords[2]))
                    {
                        throw new SwStepFailure("sw_hole_location_creation_failed");
                    }
                    _ctx.Doc.ClearSelection2(true);
                    // The new point is selected first and the source point is appended to it,
                    // forming the two-entity selection that sgCOINCIDENT constrains.
                    if (!point.Select4(false, null) || !((SketchPoint)source[i]).Select4(true, null))
                    {
                        throw new SwStepFailure("sw_hole_location_source_selection_failed");
                    }
                    _ctx.Doc.SketchAddConstraints("sgCOINCIDENT");
                }
                _ctx.Doc.ClearSelection2(true);
            }
            finally
            {
                // Runs in finally so the sketch edit opened above is closed even when a point
                // fails.
                _ctx.Skm.InsertSketch(true);
            }
            // The rebuild is what applies the new coincident locations; if it fails, the step
            // fails.
            if (!_ctx.Doc.ForceRebuild3(false))
            {
                throw new SwStepFailure("sw_hole_position_rebuild_failed");
            }
        }
    }
}
