/*
 * Builds datum planes and numeric coordinate systems in one SolidWorks document and registers each
 * one in the sketch builder's KnownPlanes list. It also checks advanced-hole element data and
 * cosmetic threads by reading the native values back and throwing SwStepFailure on the first
 * mismatch. Plane offsets that follow a live equation are bound to the matching plane dimension,
 * and each outcome goes through RecordBinding. State shared across calls lives in the dictionaries
 * below: sketches by plan node, features by step index, and offsets by plane name.
 * VerifyCosmeticThread looks up its start plane in _featuresByStep, so that step's feature must be
 * in the map before the check runs.
 */
namespace ElveVel.Executor.SolidWorks
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Automation;
    using ElveVel.Executor.Core;
    using global::SolidWorks.Interop.sldworks;
    using Frame = ElveVel.Executor.Core.Frame;
    using SwConst = global::SolidWorks.Interop.swconst;

    /// <summary>
    /// Replays engine features against one SolidWorks document. Sketches are looked up
    /// by their plan node through <see cref="SketchFor"/>, which fails when the node has
    /// not been built yet.
    /// </summary>
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>
        /// Keyed by plan node id; SketchFor reads it and turns a miss into a step failure.
        /// </summary>
        private readonly Dictionary<string, BuiltSketch> _sketchesByNode = new Dictionary<string, BuiltSketch>();
        /// <summary>
        /// Keyed by plan step index; VerifyCosmeticThread resolves a cosmetic thread's start plane
        /// from it.
        /// </summary>
        private readonly Dictionary<int, Feature> _featuresByStep = new Dictionary<int, Feature>();
        /// <summary>
        /// Keyed by the plane's actual feature name as read after the rename, so a failed rename
        /// keys the entry on whatever name SolidWorks kept.
        /// </summary>
        private readonly Dictionary<string, Driver> _planeOffsets = new Dictionary<string, Driver>();
        private readonly List<Feature> _stepThreadFeatures = new List<Feature>();
        private readonly List<Feature> _stepHoleFeatures = new List<Feature>();
        private readonly Dictionary<SwSketchBuilder.PlaneEntry, string> _coordinateSystemWizardPlanes = new Dictionary<SwSketchBuilder.PlaneEntry, string>();
        private readonly List<Feature> _stepSheetFeatures = new List<Feature>();
        /// <summary>
        /// The context supplies the document, feature manager, log and exporter; the sketch builder
        /// owns KnownPlanes and the rename and helper-plane calls.
        /// </summary>
        public SwFeatureBuilder(SwDocContext ctx, SwSketchBuilder sketches) { _ctx = ctx; _sketches = sketches; }
        private readonly List<Feature> _memberAuxiliaryFeatures = new List<Feature>();
        /// <summary>
        /// Throws instead of returning null, so callers never need to check the result for null.
        /// </summary>
        public BuiltSketch SketchFor(string nodeId)
        {
            BuiltSketch built;
            if (!_sketchesByNode.TryGetValue(nodeId, out built)) throw new SwStepFailure("sketch node " + nodeId + " has not been built");
            return built;
        }

        /// <summary>
        /// Planes with origin drivers go to the datum-frame path. Every other plane is created from
        /// its frame, renamed to the step name, registered, and has its offset bound, in that
        /// order. When createdFeatures is given, the new plane is appended to it.
        /// </summary>
        public Feature BuildRefPlane(PlanStep step, RefPlaneDefinition def, List<Feature> createdFeatures = null)
        {
            if (def.OriginDrivers != null) return BuildDatumFramePlane(step, def, createdFeatures);
            var plane = _sketches.CreateHelperPlane(def.Frame, step.Name + "_plane", null);
            // Name the helper to the plan step up front so lookups by the plan name find it.
            // A rename that FAILS is logged and recorded: binding by name is only as good as the name.
            _sketches.SafeRename(plane, step.Name);
            // Reading Name can raise a COMException; a failed read leaves actual null, and the
            // note then reports "(unreadable)".
            string actual = null;
            try { actual = plane != null ? plane.Name : null; }
            catch (COMException) { }
            // The comparison ignores case, so a plane named "TOP_OFFSET" satisfies the step name
            // "top_offset".
            if (!string.Equals(actual, step.Name, StringComparison.OrdinalIgnoreCase))
            {
                var note = "plane is named '" + (actual ?? "(unreadable)") + "', not the step name '" + step.Name + "': a lookup by the plan name (an assembly mate) will miss it";
                _ctx.Log(note);
                RecordNote(note);
            }
            // Planes are never reused by frame: a same-frame second plane is a different plan entity.
            _sketches.KnownPlanes.Add(new SwSketchBuilder.PlaneEntry { Feature = plane, Frame = def.Frame, StepIndex = step.Index });
            // The binding runs on the plane before its offset is recorded under its name.
            BindPlaneOffset(plane, step, def.Offset);
            _planeOffsets[plane.Name] = def.Offset;
            if (createdFeatures != null) createdFeatures.Add(plane);
            return plane;
        }

        /// <summary>
        /// Null offset: nothing is recorded. Literal offset: recorded as "literal". Live offset:
        /// the plane dimension whose value equals the offset's magnitude is found and gets the
        /// equation. It is recorded as "bound" if AddEquationForDimension succeeds and
        /// "numeric_only" otherwise.
        /// </summary>
        private void BindPlaneOffset(Feature feat, PlanStep step, Driver offset)
        {
            if (offset == null) return;
            if (!offset.IsLive) { RecordBinding(step, "plane_offset", "literal", null, null); return; }
            // The search uses the magnitude converted by MmToM, so offsets of -12.5 mm and +12.5
            // mm look for the same dimension value.
            var dims = FindFeatureDimension(feat, Math.Abs(offset.Value) * MmToM, null, null);
            if (dims == null) { _ctx.Log("no plane distance dimension matched offset " + offset.Value + " mm for " + step.Name + "; binding lost"); RecordBinding(step, "plane_offset", "numeric_only", null, offset.Equation.Text); return; }
            // A negative offset has its equation wrapped, so with value -12.5 and text "d1/2" the
            // dimension receives "abs((d1/2))", which evaluates to the positive magnitude that was
            // matched.
            var equation = offset.Value < 0 ? "abs((" + offset.Equation.Text + "))" : offset.Equation.Text;
            // Resolve the name BEFORE the bind.
            var dimName = dims.FullName;
            var ok = AddEquationForDimension(dims, equation, "plane_offset");
            RecordBinding(step, "plane_offset", ok ? "bound" : "numeric_only", dimName, equation);
        }

        /// <summary>
        /// The new feature is registered as both Feature and CoordinateSystem, with
        /// ExplicitCoordinateSystem set. Unlike BuildRefPlane, no offset is bound and the final
        /// name is not checked.
        /// </summary>
        public Feature BuildCoordinateSystem(PlanStep step, CoordinateSystemDefinition def)
        {
            var csys = CreateLiteralDatumCoordinateSystem(def.Frame, step.Name);
            _sketches.KnownPlanes.Add(new SwSketchBuilder.PlaneEntry
            {
                Feature = csys,
                CoordinateSystem = csys,
                Frame = def.Frame,
                StepIndex = step.Index,
                ExplicitCoordinateSystem = true,
            });
            return csys;
        }

        // Create the frame through SolidWorks' numerical coordinate-system operation. A
        // candidate whose readback fails is deleted; when no candidate passes, the step
        // hard-stops.
        private Feature CreateLiteralDatumCoordinateSystem(Frame frame, string name)
        {
            // EulerCandidates yields a single candidate, so this loop makes one attempt and then
            // either returns or falls through to the throw.
            foreach (var angles in EulerCandidates(frame))
            {
                // Each attempt starts from an empty selection, so nothing left selected by an
                // earlier call is carried into the create.
                _ctx.Doc.ClearSelection2(true);
                // The origin is scaled from plan millimetres by MmToM; the three angles come from
                // the candidate unchanged.
                var feat = SwCom.Call(() => _ctx.Fm.CreateCoordinateSystemUsingNumericalValues(
                    true,
                    frame.Origin.X * MmToM, frame.Origin.Y * MmToM, frame.Origin.Z * MmToM,
                    true,
                    angles[0], angles[1], angles[2]),
                    "CreateCoordinateSystemUsingNumericalValues", _ctx.Log, 6);
                // A null result leaves nothing in the document, so the loop moves on without
                // deleting anything.
                if (feat == null)
                {
                    _ctx.Log("csys candidate angles=" + angles[0] + "," + angles[1] + "," + angles[2] + " -> null feature");
                    continue;
                }
                // A candidate that fails verification is deleted before the next try, so a wrong
                // frame is not left in the model.
                if (!VerifyCoordinateSystem(feat, frame))
                {
                    _ctx.Log("csys candidate angles=" + angles[0] + "," + angles[1] + "," + angles[2] + " failed verification; retrying");
                    DeleteFeature(feat);
                    continue;
                }
                // The rename happens only after verification, so only a checked frame carries the
                // step name.
                _sketches.SafeRename(feat, name);
                return feat;
            }
            throw new SwStepFailure("the numerical coordinate-system rotation did not reproduce the plan frame");
        }

        /// <summary>
        /// The list has one entry, the Euler angles SwTransform derives from the plan frame.
        /// </summary>
        private static List<double[]> EulerCandidates(Frame frame)
        {
            return new List<double[]>
            {
                SwTransform.ToCoordinateSystemEuler(frame)
            };
        }

        // Read the committed MathTransform back: its origin must BE the plan origin and its
        // rotated axes must reconstruct the plan frame. A candidate that fails is removed
        // by the caller before the next one is tried.
        private bool VerifyCoordinateSystem(Feature feat, Frame frame)
        {
            try
            {
                // The frame is read from the committed feature definition rather than from the
                // inputs, so what is checked is what SolidWorks stored.
                var cfd = (ICoordinateSystemFeatureData)feat.GetDefinition();
                var mt = (MathTransform)cfd.Transform;
                var m = SwCom.Dbls(mt.ArrayData);
                // The origin is mapped with rel=false and the three unit axes with rel=true,
                // through the same matrix m.
                Vec3 P(double ex, double ey, double ez, bool rel) { return SwTransform.Map(m, new Vec3(ex, ey, ez), rel); }
                var o = P(0, 0, 0, false);
                var x = P(1, 0, 0, true);
                var y = P(0, 1, 0, true);
                var z = P(0, 0, 1, true);
                _ctx.Log("csys verify: origin=(" + o.X + "," + o.Y + "," + o.Z + ") x=(" + x.X + "," + x.Y + "," + x.Z + ") expect origin=(" + frame.Origin.X + "," + frame.Origin.Y + "," + frame.Origin.Z + ")");
                // The origin is compared after scaling the plan origin by MmToM; the axes are
                // compared directly with the plan's X, Y and Z vectors. Every distance must be
                // under 1e-6.
                return o.DistanceTo(new Vec3(frame.Origin.X * MmToM, frame.Origin.Y * MmToM, frame.Origin.Z * MmToM)) < 1e-6 &&
                    x.DistanceTo(frame.X) < 1e-6 &&
                    y.DistanceTo(frame.Y) < 1e-6 &&
                    z.DistanceTo(frame.Z) < 1e-6;
            }
            catch (Exception ex) { _ctx.Log("coordinate system verification read failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Checks each read-back field against the wanted element. String codes are mapped through
        /// AdvancedCode tables, lengths are scaled by MmToM, and the angle goes from degrees to
        /// radians (90° gives π/2 ≈ 1.5708). The diameter, end-condition and angle overrides must
        /// be on and the reverse offset off; any difference throws.
        /// </summary>
        private static void RequireAdvancedCountersinkReadback(SwAdvancedCountersinkElement wanted, IAdvancedHoleElementData common, ICountersinkElementData countersink)
        {
            // Rejects NaN and infinite readbacks outright, then allows an absolute difference of
            // at most 1e-9.
            bool Same(double actual, double expected) { return !double.IsNaN(actual) && !double.IsInfinity(actual) && Math.Abs(actual - expected) <= 1e-9; }
            if (common.ElementType != NativeHoleContracts.AdvancedCode("element_types", wanted.ElementType) ||
                common.Orientation != NativeHoleContracts.AdvancedCode("orientations", wanted.Orientation) ||
                common.Standard != wanted.Catalog.Standard ||
                common.FastenerType != wanted.Catalog.FastenerType ||
                common.Size != wanted.Catalog.Size ||
                !common.DiameterOverride ||
                !Same(common.Diameter, wanted.Diameter.Value * MmToM) ||
                common.EndCondition != NativeHoleContracts.AdvancedCode("ends", wanted.EndCondition) ||
                !Same(common.BlindDepth, wanted.BlindDepth.Value * MmToM) ||
                common.OffsetReverseDirection ||
                !countersink.EndConditionOverride ||
                !countersink.AngleOverride ||
                !Same(countersink.Angle, wanted.Angle.Value * Math.PI / 180))
            {
                throw new SwStepFailure("sw_advanced_hole_native_element_readback_mismatch");
            }
        }

        /// <summary>
        /// Returns the depth-up-to-tip flag for a straight element. A flat bottom must carry no tip
        /// flag, no angle override and no angle, and yields false. Every other case must be a drill
        /// point with the tip flag, the override and the angle all set.
        /// </summary>
        private static bool AdvancedStraightTipArgument(SwAdvancedHoleDefinition definition, SwAdvancedStraightElement element)
        {
            if (element.EndShape == "swEndShape_FlatBottom")
            {
                if (definition.IsDepthUptoTip.HasValue || element.DrillPointAngleOverride || element.DrillPointAngle != null)
                    throw new SwStepFailure("sw_advanced_hole_native_state_unqualified");
                return false;
            }
            if (element.EndShape != "swEndShape_DrillPoint" || !definition.IsDepthUptoTip.HasValue || !element.DrillPointAngleOverride || element.DrillPointAngle == null)
                throw new SwStepFailure("sw_advanced_hole_native_state_unqualified");
            if (definition.IsDepthUptoTip.Value)
            {
                // Half the diameter over the tangent of half the point angle gives the cone
                // height. With depth 10, diameter 6 and angle 118°, 3/tan(59°) ≈ 1.80, leaving
                // about 8.20; with depth 1 the result is negative and the step fails.
                var shoulderDepth = element.BlindDepth.Value - element.Diameter.Value / 2 / Math.Tan(element.DrillPointAngle.Value * Math.PI / 360);
                if (double.IsNaN(shoulderDepth) || double.IsInfinity(shoulderDepth) || shoulderDepth <= 0)
                    throw new SwStepFailure("sw_advanced_hole_native_tip_depth_unqualified");
            }
            return definition.IsDepthUptoTip.Value;
        }

        /// <summary>
        /// The override is written first, and the angle (degrees to radians) is written only when
        /// the override is on; the end shape is set last.
        /// </summary>
        private static void ApplyAdvancedStraightBottom(SwAdvancedStraightElement wanted, IStraightElementData straight)
        {
            straight.DrillPointAngleOverride = wanted.DrillPointAngleOverride;
            if (wanted.DrillPointAngleOverride)
                straight.DrillPointAngle = wanted.DrillPointAngle.Value * Math.PI / 180;
            straight.EndShape = NativeHoleContracts.AdvancedCode("end_shapes", wanted.EndShape);
        }

        /// <summary>
        /// Applies the same common-field checks as the countersink readback. The drill angle is
        /// compared only when its override is wanted, and fit, classification, filter, hole fit and
        /// shaft fit are compared only when the wanted value is non-null.
        /// </summary>
        private static void RequireAdvancedStraightReadback(SwAdvancedStraightElement wanted, IAdvancedHoleElementData common, IStraightElementData straight)
        {
            bool Same(double a, double b) { return !double.IsNaN(a) && !double.IsInfinity(a) && Math.Abs(a - b) <= 1e-9; }
            if (common.ElementType != NativeHoleContracts.AdvancedCode("element_types", wanted.ElementType) ||
                common.Standard != wanted.Catalog.Standard ||
                common.FastenerType != wanted.Catalog.FastenerType ||
                common.Size != wanted.Catalog.Size ||
                common.Orientation != NativeHoleContracts.AdvancedCode("orientations", wanted.Orientation) ||
                !common.DiameterOverride ||
                !Same(common.Diameter, wanted.Diameter.Value * MmToM) ||
                common.EndCondition != NativeHoleContracts.AdvancedCode("ends", wanted.EndCondition) ||
                !Same(common.BlindDepth, wanted.BlindDepth.Value * MmToM) ||
                common.OffsetReverseDirection ||
                straight.DrillPointAngleOverride != wanted.DrillPointAngleOverride ||
                (wanted.DrillPointAngleOverride && !Same(straight.DrillPointAngle, wanted.DrillPointAngle.Value * Math.PI / 180)) ||
                straight.EndShape != NativeHoleContracts.AdvancedCode("end_shapes", wanted.EndShape) ||
                (wanted.FitType != null && straight.FitType != NativeHoleContracts.AdvancedCode("fits", wanted.FitType)) ||
                (wanted.ClassificationType != null && straight.ClassificationType != NativeHoleContracts.AdvancedCode("classifications", wanted.ClassificationType)) ||
                (wanted.Filter != null && straight.Filter != NativeHoleContracts.AdvancedCode("filters", wanted.Filter)) ||
                (wanted.HoleFit != null && straight.HoleFit != wanted.HoleFit) ||
                (wanted.ShaftFit != null && straight.ShaftFit != wanted.ShaftFit))
            {
                throw new SwStepFailure("sw_advanced_hole_native_element_readback_mismatch");
            }
        }

        /// <summary>
        /// Accepts only a single near-side straight tap with no far elements, far face, baseline
        /// dimensions, custom callout or tip flag. Every field must match the exact values listed,
        /// or a SwStepFailure is thrown.
        /// </summary>
        private static SwAdvancedStraightTapElement QualifiedAdvancedStraightTap(SwAdvancedHoleDefinition definition)
        {
            // Diameter and depth must be finite, positive literals; a live driver or one carrying
            // an equation fails, even when its value is positive.
            bool Positive(Driver value)
            {
                return value != null && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && value.Value > 0 && !value.IsLive && value.Equation == null;
            }
            // A near element of any other type becomes null here and fails the check below.
            var tap = definition.Near.Length == 1 ? definition.Near[0] as SwAdvancedStraightTapElement : null;
            if (tap == null || definition.Far.Length != 0 || definition.FarFace != null || definition.UseBaselineDimensions || definition.CustomizeCallout || definition.IsDepthUptoTip.HasValue)
                throw new SwStepFailure("sw_advanced_hole_native_straight_tap_unqualified");
            if (tap.ElementType != "swAdvWzdStraightTap" ||
                tap.Orientation != "swHoleElementOrientation_Nearside" ||
                tap.Catalog == null ||
                tap.EndCondition != "swEndCondBlind" ||
                !tap.DiameterOverride ||
                !Positive(tap.Diameter) ||
                !Positive(tap.BlindDepth) ||
                tap.OffsetDistance != null ||
                tap.OffsetReverseDirection ||
                tap.SelectionEntity != null ||
                tap.CalloutString != null ||
                tap.EndShape != "swEndShape_FlatBottom" ||
                tap.DrillPointAngleOverride ||
                tap.DrillPointAngle != null ||
                tap.Equation != "swStraightTapHoleEquation_UserDefinedValue" ||
                !tap.ThreadClassOverride ||
                tap.ThreadClass != "swStraightTapHoleThreadClass_1B" ||
                (tap.CustomSizing != "swStraightTapHoleCustomSizing_TapDrillDiameter" && tap.CustomSizing != "swStraightTapHoleCustomSizing_TapDrillDiameterWithCosmeticThread"))
            {
                throw new SwStepFailure("sw_advanced_hole_native_straight_tap_unqualified");
            }
            return tap;
        }

        /// <summary>
        /// Writes the catalog, tap sizing, equation and thread class, forcing the class override
        /// on. It also writes the end shape, turns the drill-point override off, and sets diameter
        /// and depth in metres with the diameter override on. The element type is not written; the
        /// readback compares whatever the data already holds.
        /// </summary>
        private static void ApplyAdvancedStraightTap(SwAdvancedStraightTapElement wanted, IAdvancedHoleElementData common, IStraightTapElementData tap)
        {
            common.Orientation = NativeHoleContracts.AdvancedCode("orientations", wanted.Orientation);
            common.Standard = wanted.Catalog.Standard;
            common.FastenerType = wanted.Catalog.FastenerType;
            common.Size = wanted.Catalog.Size;
            tap.CustomSizing = NativeHoleContracts.AdvancedCode("straight_tap_sizing", wanted.CustomSizing);
            tap.Equation = NativeHoleContracts.AdvancedCode("straight_tap_equations", wanted.Equation);
            tap.ThreadClassOverride = true;
            tap.ThreadClass = NativeHoleContracts.AdvancedCode("straight_tap_classes", wanted.ThreadClass);
            tap.EndShape = NativeHoleContracts.AdvancedCode("end_shapes", wanted.EndShape);
            tap.DrillPointAngleOverride = false;
            common.DiameterOverride = true;
            common.Diameter = wanted.Diameter.Value * MmToM;
            common.EndCondition = NativeHoleContracts.AdvancedCode("ends", wanted.EndCondition);
            common.BlindDepth = wanted.BlindDepth.Value * MmToM;
            common.OffsetReverseDirection = false;
        }

        /// <summary>
        /// Confirms every field ApplyAdvancedStraightTap writes, plus the element type, using the
        /// same 1e-9 finite-value comparison.
        /// </summary>
        private static void RequireAdvancedStraightTapReadback(SwAdvancedStraightTapElement wanted, IAdvancedHoleElementData common, IStraightTapElementData tap)
        {
            bool Same(double actual, double expected) { return !double.IsNaN(actual) && !double.IsInfinity(actual) && Math.Abs(actual - expected) <= 1e-9; }
            if (common.ElementType != NativeHoleContracts.AdvancedCode("element_types", wanted.ElementType) ||
                common.Orientation != NativeHoleContracts.AdvancedCode("orientations", wanted.Orientation) ||
                common.Standard != wanted.Catalog.Standard ||
                common.FastenerType != wanted.Catalog.FastenerType ||
                common.Size != wanted.Catalog.Size ||
                !common.DiameterOverride ||
                !Same(common.Diameter, wanted.Diameter.Value * MmToM) ||
                common.EndCondition != NativeHoleContracts.AdvancedCode("ends", wanted.EndCondition) ||
                !Same(common.BlindDepth, wanted.BlindDepth.Value * MmToM) ||
                common.OffsetReverseDirection ||
                tap.CustomSizing != NativeHoleContracts.AdvancedCode("straight_tap_sizing", wanted.CustomSizing) ||
                tap.Equation != NativeHoleContracts.AdvancedCode("straight_tap_equations", wanted.Equation) ||
                !tap.ThreadClassOverride ||
                tap.ThreadClass != NativeHoleContracts.AdvancedCode("straight_tap_classes", wanted.ThreadClass) ||
                tap.EndShape != NativeHoleContracts.AdvancedCode("end_shapes", wanted.EndShape) ||
                tap.DrillPointAngleOverride)
            {
                throw new SwStepFailure("sw_advanced_hole_native_straight_tap_readback_mismatch");
            }
        }

        /// <summary>
        /// Any SweepThread child fails. CosmeticThread children must number exactly one when a
        /// cosmetic thread is expected and zero otherwise, so two cosmetic threads also fail.
        /// </summary>
        private static void RequireAdvancedTapChildKinds(string[] types, bool cosmetic)
        {
            if (types.Any(type => type == "SweepThread") || types.Count(type => type == "CosmeticThread") != (cosmetic ? 1 : 0))
                throw new SwStepFailure("sw_advanced_hole_native_straight_tap_children_mismatch");
        }

        /// <summary>
        /// Walks all sub-features depth first, collecting their type names, then checks the kinds.
        /// A cosmetic thread is expected only for the "WithCosmeticThread" sizing.
        /// </summary>
        private static void RequireAdvancedTapChildren(IFeature feature, SwAdvancedStraightTapElement wanted)
        {
            var types = new List<string>();
            var seen = new HashSet<IntPtr>();
            void Walk(IFeature parent)
            {
                for (var child = parent.GetFirstSubFeature() as IFeature; child != null; child = child.GetNextSubFeature() as IFeature)
                {
                    // The IUnknown pointer gives COM identity, so two wrappers for the same
                    // sub-feature compare equal. The reference it adds is released in the finally
                    // block.
                    var unknown = Marshal.GetIUnknownForObject(child);
                    bool added;
                    try { added = seen.Add(unknown); }
                    finally { Marshal.Release(unknown); }
                    // A repeated child or more than 256 in total stops the walk with a failure,
                    // which bounds it on a cyclic or runaway tree.
                    if (!added || seen.Count > 256)
                        throw new SwStepFailure("sw_advanced_hole_native_straight_tap_child_identity_unqualified");
                    types.Add(child.GetTypeName2());
                    Walk(child);
                }
            }
            Walk(feature);
            RequireAdvancedTapChildKinds(types.ToArray(), wanted.CustomSizing == "swStraightTapHoleCustomSizing_TapDrillDiameterWithCosmeticThread");
        }

        /// <summary>
        /// Looks the dimension up as "name@feature" and binds the equation only if the dimension
        /// exists and its SystemValue already equals the driver value in metres within 1e-8.
        /// Otherwise the binding is recorded as numeric_only; literal drivers are recorded as
        /// "literal".
        /// </summary>
        private void BindCosmeticDimension(Feature feature, PlanStep step, Driver driver, string role, string dimensionName)
        {
            if (driver == null) return;
            if (!driver.IsLive) { RecordBinding(step, role, "literal", null, null); return; }
            var dim = _ctx.Doc.Parameter(dimensionName + "@" + feature.Name) as Dimension;
            var ok = dim != null && Math.Abs(dim.SystemValue - driver.Value * MmToM) < 1e-8 && AddEquationForDimension(dim, driver.Equation.Text, role);
            RecordBinding(step, role, ok ? "bound" : "numeric_only", dim != null ? dim.FullName : null, driver.Equation.Text);
        }

        public void VerifyCosmeticThread(Feature feature, CosmeticThreadDefinition def)
        {
            bool isWarning;
            // Any nonzero code fails the step, whether SolidWorks reports it as a warning or an
            // error.
            var code = feature.GetErrorCode2(out isWarning);
            if (code != 0) throw new SwStepFailure("Cosmetic Thread carries native error/warning " + code);
            var data = feature.GetDefinition() as ICosmeticThreadFeatureData;
            // Selections are accessed only after a successful AccessSelections, and the finally
            // block below always releases that access once it has been granted.
            if (data == null || !data.AccessSelections(_ctx.Doc, null)) throw new SwStepFailure("Cosmetic Thread definition unavailable");
            try
            {
                if (data.Standard != def.Standard || data.StandardType != def.StandardType || data.Size != def.Size || data.EndCondition != def.EndCondition || data.DiameterType != def.DiameterType)
                    throw new SwStepFailure("Cosmetic Thread native catalog/end/diameter type differs from requested intent: " + data.Standard + "/" + data.StandardType + "/" + data.Size + "/" + data.EndCondition + "/" + data.DiameterType);
                // Depth and diameter are checked only when the definition supplies them, within
                // 1e-8 in metres. The callout is compared only when Standard is -2.
                if ((def.BlindDepth != null && Math.Abs(data.BlindDepth - def.BlindDepth.Value * MmToM) > 1e-8) ||
                    (def.Diameter != null && Math.Abs(data.Diameter - def.Diameter.Value * MmToM) > 1e-8) ||
                    (def.Standard == -2 && data.ThreadCallout != def.Callout))
                    throw new SwStepFailure("Cosmetic Thread native dimensions/callout differ from requested intent");
                // A start reference must be present exactly when the definition names a start
                // plane step, and absent otherwise.
                if ((data.StartFromFacePlane != null) != def.StartPlaneStep.HasValue)
                    throw new SwStepFailure("Cosmetic Thread native start reference differs from requested intent");
                if (def.StartPlaneStep.HasValue)
                {
                    Feature startPlane;
                    // IsSame must return 1, comparing the stored start reference against the
                    // step's plane feature.
                    if (!_featuresByStep.TryGetValue(def.StartPlaneStep.Value, out startPlane) || startPlane == null || _ctx.Sw.IsSame(data.StartFromFacePlane, startPlane.GetSpecificFeature2()) != 1)
                        throw new SwStepFailure("Cosmetic Thread native start datum differs from the requested plane");
                }
                // The plan edges must resolve to exactly one model edge, and it must be the
                // thread's stored edge.
                var edges = _ctx.Exporter.MatchEdges(def.Edges);
                if (edges.Length != 1 || _ctx.Sw.IsSame(data.Edge, edges[0]) != 1)
                    throw new SwStepFailure("Cosmetic Thread native entry edge differs from requested intent");
            }
            finally
            {
                data.ReleaseSelectionAccess();
            }
        }
    }
}
