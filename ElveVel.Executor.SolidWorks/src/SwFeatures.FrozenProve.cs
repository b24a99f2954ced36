/*
 * Builds weldment member trims and body hiding on a SolidWorks part, and checks, drives and reads
 * back the HeadClearance profile dimension of a native hole-wizard feature. A trim resolves target
 * bodies and boundary entities, inserts the native flat trim, keeps the pieces that match the
 * plan's expected probes, and deletes any others in one Body-Delete feature after a bounds check
 * against measurements taken before the trim. For wizard holes, RequireNativeWizardProfileInputs
 * checks plan inputs without touching the document, BindNativeWizardProfileDimensions writes the
 * dimension by equation or literal value, and VerifyNativeWizardProfileDimensions compares
 * measured geometry with the plan value. The trim and delete steps share the document's selection
 * state and clear it first. Failures surface as SwStepFailure with coded messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>
        /// Returns the trim feature, followed by the Body-Delete feature only when surplus pieces
        /// had to be removed.
        /// </summary>
        public List<global::SolidWorks.Interop.sldworks.Feature> BuildMemberTrim(PlanStep step, MemberTrimDefinition definition, PlanTolerances tolerances)
        {
            var targets = definition.Bodies.Select(b => ResolveMemberBody(b, tolerances)).ToList();
            // Bounds are captured before the trim because the bodies change afterwards, and the
            // surplus check below needs the untrimmed extents.
            var before = targets.Select(b => MeasureMemberBody(b, includeMass: false)).ToList();
            // A boundary of kind "body" resolves to a member body and "face" to a matched planar
            // face; any other kind is read as a frame, which reuses a known plane when BestHost
            // returns an index of 0 or more and otherwise creates a helper plane named after the
            // step.
            var trimmer = definition.Boundary.Select(b =>
            {
                if (b.Kind == "body") return (object)ResolveMemberBody(b.Body, tolerances);
                if (b.Kind == "face") return _sketches.MatchPlanarFace(b.FaceProbe!, "member trim boundary");
                var wanted = b.Frame!.Value;
                int exact = PlaneFrames.BestHost(_sketches.KnownPlanes.Select(p => p.Frame).ToList(), wanted);
                return exact >= 0 ? _sketches.KnownPlanes[exact].Feature
                    : _sketches.CreateHelperPlane(wanted, step.Name + "_boundary", null);
            }).ToArray();
            // The trim reads its bodies from the passed arrays, so any stale selection is cleared
            // first.
            _ctx.Doc.ClearSelection2(true);
            // The gap arrives in millimetres and is scaled by MmToM; both body lists are wrapped
            // in DispatchWrapper so COM receives them as dispatch objects.
            var trim = _ctx.Fm.InsertWeldmentTrimFeature2((int)swFmTrimOperation_e.swFmTrimOperationFlatTrim,
                (int)swFmTrimBodyFlatEnd_e.swFmTrimBodyFlatEnd_Cap, definition.GapMm * MmToM, targets.Select(b => new DispatchWrapper(b)).ToArray(), trimmer.Select(b => new DispatchWrapper(b)).ToArray());
            if (trim == null) throw new SwStepFailure("InsertWeldmentTrimFeature2 returned null");
            _ctx.Doc.EditRebuild3();
            bool health;
            // A rebuild must run before the error code is read, otherwise the result would not
            // reflect the trim.
            if (trim.GetErrorCode2(out health) != (int)swFeatureError_e.swFeatureError_NoError) throw new SwStepFailure("member trim has a feature error");
            _sketches.SafeRename(trim, step.Name);
            var created = new List<global::SolidWorks.Interop.sldworks.Feature> { trim };
            // Affected bodies are every member solid whose feature list contains the new trim
            // feature, so untouched bodies never become deletion candidates.
            var affected = AllMemberSolids().Where(b => SwCom.Objs(b.GetFeatures()).Any(f => SameWeldObject(f, trim))).ToList();
            // Each expected probe must match one affected body, and the matched body is kept; a
            // failed match throws inside MatchMemberProbe before anything is deleted.
            var keep = definition.Expected.Select(p => MatchMemberProbe(p, affected, tolerances, "expected trim piece")).ToList();
            var discard = affected.Where(b => !keep.Any(k => SameWeldObject(k, b))).ToList();
            if (discard.Count > 0)
            {
                // The bounds tolerance is the larger of the plan's linear tolerance and MmToM.
                var tolerance = Math.Max(tolerances.LinearAbsoluteMm, MmToM);
                // Surplus pieces may be deleted only while they are trimmer
                // volume that vanished from every original body. Any extra that
                // escapes an original body would be newly authored geometry.
                if (discard.Any(b => !before.Any(original => WithinBounds(MeasureMemberBody(b, includeMass: false), original, tolerance))))
                    throw new SwStepFailure("surplus trim piece lies outside every trimmed body's original bounds");
                _ctx.Doc.ClearSelection2(true);
                // The first body starts a new selection and each later one is appended, so one
                // Body-Delete feature removes every surplus piece together.
                for (int i = 0; i < discard.Count; i++)
                    if (!discard[i].Select(i > 0, 0)) throw new SwStepFailure("surplus trim piece selection failed");
                var delete = _ctx.Fm.InsertDeleteBody2(false);
                if (delete == null) throw new SwStepFailure("surplus trim piece deletion failed");
                CheckFeatureHealthy(delete);
                _sketches.SafeRename(delete, step.Name + "_discard");
                created.Add(delete);
                _ctx.Exporter.RecordNote("native Body-Delete removed " + discard.Count + " surplus trim piece(s) to honor keep=" + definition.Keep);
            }
            return created;
        }

        /// <summary>
        /// True when the piece's box lies inside the original's box widened by the tolerance on
        /// each of the three axes; for example, with a tolerance of 0.01, a piece X range of 10 to
        /// 50 fits an original range of 0 to 50.005 but not 0 to 49.98.
        /// </summary>
        private static bool WithinBounds(WeldBodyMeasurement piece, WeldBodyMeasurement original, double tolerance)
        {
            return Enumerable.Range(0, 3).All(i =>
                piece.Min[i] >= original.Min[i] - tolerance && piece.Max[i] <= original.Max[i] + tolerance);
        }

        /// <summary>
        /// Axis-aligned bounds plus volume of a member body as returned by MeasureMemberBody.
        /// </summary>
        private sealed class WeldBodyMeasurement
        {
            public Vec3 Min;
            public Vec3 Max;
            public double Volume;
        }

        public void BuildHideBodies(HideBodiesDefinition definition, PlanTolerances tolerances)
        {
            // Every row is resolved here, before any visibility change, so a resolution failure
            // throws while no body has been hidden.
            var bodies = definition.Bodies.Select(b => ResolveMemberBody(b, tolerances)).ToList();
            int changed = HideResolvedMemberBodies(bodies);
            _ctx.Exporter.RecordNote("hid " + changed + " member body/bodies; " + (bodies.Count - changed) + " were already hidden; native bodies remain in the saved part");
        }

        /// <summary>
        /// Returns how many bodies this call actually hid; bodies that are already invisible are
        /// neither hidden again nor counted, so hiding the same group twice returns 0 the second
        /// time.
        /// </summary>
        private static int HideResolvedMemberBodies(IReadOnlyList<global::SolidWorks.Interop.sldworks.IBody2> bodies)
        {
            // Resolve everything before the first COM visibility mutation, so
            // one unmatched or ambiguous row cannot partially refuse a group.
            var changed = new List<global::SolidWorks.Interop.sldworks.IBody2>();
            try
            {
                foreach (var body in bodies)
                {
                    if (!body.Visible) continue;
                    changed.Add(body);
                    body.HideBody(true);
                }
            }
            catch (COMException)
            {
                // A contract group is atomic: restore every body we intentionally
                // made invisible instead of leaving a half-hidden feature.
                COMException rollback = null;
                // Restores run in reverse order, and every restore is attempted even after one
                // fails; only the last restore failure is kept.
                for (int i = changed.Count - 1; i >= 0; i--)
                {
                    try { changed[i].HideBody(false); }
                    catch (COMException restoreFailure) { rollback = restoreFailure; }
                }
                // A failed rollback takes precedence over the original error, because the group
                // may be left partly hidden; otherwise the original COMException is rethrown
                // unchanged.
                if (rollback != null) throw new SwStepFailure("member body visibility rollback failed (0x" + rollback.HResult.ToString("X8") + ")");
                throw;
            }
            return changed.Count;
        }

        /// <summary>
        /// No profile dimensions means nothing to check.
        /// </summary>
        private static void RequireNativeWizardProfileInputs(SwWizardHoleDefinition definition)
        {
            if (definition.ProfileDimensions.Length == 0) return;
            var headInputs = NativeWizardNumericDrivers(definition).Where(item => item.Item1 == "HeadClearance").ToArray();
            // Passes only with exactly one profile dimension whose role is HeadClearance, a hole
            // type value of 24 with a blind end or 30 with through-all and a far-side countersink,
            // and exactly one HeadClearance numeric driver that is a literal; both that driver's
            // value and the plan value must be finite and above zero.
            if (definition.ProfileDimensions.Length != 1
                || definition.ProfileDimensions[0].Role != "HeadClearance"
                || (definition.ExpectedHoleTypeValue != 24
                    || definition.EndCondition != (int)swEndConditions_e.swEndCondBlind)
                && (definition.ExpectedHoleTypeValue != 30
                    || definition.EndCondition != (int)swEndConditions_e.swEndCondThroughAll || !definition.FarSideCountersink.GetValueOrDefault())
                || (headInputs.Length != 1 || headInputs[0].Item2.IsLive || !ProfilePositive(headInputs[0].Item2.Value) || !ProfilePositive(definition.ProfileDimensions[0].Value.Value)))
                throw new SwStepFailure("sw_hole_profile_dimension_unqualified: HeadClearance requires actual24/Blind or actual30/ThroughAll/FarTrue and a separate positive literal SDK seed");
        }

        /// <summary>
        /// Rejects NaN, infinities, zero and negatives.
        /// </summary>
        private static bool ProfilePositive(double value)
        { return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0; }

        /// <summary>
        /// Finds the single native dimension bound to the HeadClearance role, then drives it with
        /// an equation when the plan value is live or sets it directly when it is a literal, and
        /// records the binding either way.
        /// </summary>
        private void BindNativeWizardProfileDimensions(PlanStep step, global::SolidWorks.Interop.sldworks.Feature feature, SwWizardHoleDefinition definition)
        {
            if (definition.ProfileDimensions.Length == 0) return;
            var inspector = new SwInspector(_ctx.Sw, _ctx.Log);
            // Bindings are captured from the document after the feature exists, and only
            // profile_dimension rows with the HeadClearance role are kept.
            var identities = ((JsonValue.Array)inspector.CaptureNativeFeatureDimensionBindings(_ctx.Doc, feature, false).Get("native_dimension_bindings")).Items.Cast<JsonValue.Object>()
                .Where(row => row.Get("target_kind").AsString() == "profile_dimension" && row.Get("role").AsString() == "HeadClearance").ToArray();
            string[] fullNames = identities.Select(row => row.Get("dimension_name").AsString()).Distinct(StringComparer.Ordinal).ToArray();
            // Two rows naming the same dimension still fail, since both the row count and the
            // distinct name count must be one.
            if (identities.Length != 1 || fullNames.Length != 1) throw new SwStepFailure("sw_hole_profile_dimension_identity_unproved: HeadClearance");
            var driver = definition.ProfileDimensions[0].Value;
            if (driver.IsLive)
            {
                string refusal;
                // Any result other than "bound" is treated as a refusal, and the refusal text is
                // carried in the failure message.
                if (AddHoleEquation(fullNames[0], driver.Equation!.Text, out refusal) != "bound")
                    throw new SwStepFailure("sw_hole_profile_dimension_binding_refused: " + refusal);
                // After adding, exactly one equation may target the dimension and it must be
                // enabled; a duplicate or suppressed equation fails the step.
                var matching = EquationRollback.IndicesFor(EquationTexts(), EquationText.DimensionTarget(fullNames[0]));
                if (matching.Count != 1 || SwEquationStates.ReadDisabled(_ctx.Eq)[matching[0]]) throw new SwStepFailure("sw_hole_profile_dimension_equation_inactive");
            }
            else
            {
                // No comparator, range guard, or SDK-state acceptance here. The
                // very next typed verifier must observe this exact profile row.
                var dimension = _ctx.Doc.Parameter(EquationText.DimensionTarget(fullNames[0])) as global::SolidWorks.Interop.sldworks.IDimension;
                // The plan value is in millimetres and is written as a system value in metres for
                // this configuration only; a missing dimension or any non-success status fails.
                if (dimension == null || dimension.SetSystemValue3(driver.Value * MmToM, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null) != (int)swSetValueReturnStatus_e.swSetValue_Successful)
                    throw new SwStepFailure("sw_hole_profile_dimension_edit_refused");
            }
            // The binding is recorded as "bound" with its equation text for live drivers, and as
            // "literal" with a null equation otherwise.
            RecordBinding(step, "native_hole.profile_dimensions.HeadClearance", driver.IsLive ? "bound" : "literal", fullNames[0], driver.Equation?.Text);
        }

        private void VerifyNativeWizardProfileDimensions(global::SolidWorks.Interop.sldworks.Feature feature, SwWizardHoleDefinition definition)
        {
            if (definition.ProfileDimensions.Length == 0) return;
            var inspector = new SwInspector(_ctx.Sw, _ctx.Log);
            var state = inspector.CaptureNativeWizardProfileState(_ctx.Doc, feature);
            NativeWizardProfileGeometry.Measurement measurement;
            // Only unsupported, malformed JSON and cast errors are converted into a step failure;
            // other exceptions propagate as they are.
            try { measurement = NativeWizardProfileGeometry.Measure(state); }
            catch (Exception exception) when (exception is NotSupportedException || exception is JsonError || exception is InvalidCastException)
            { throw new SwStepFailure("sw_hole_profile_dimension_geometry_unproved: " + exception.Message); }
            // The check uses a fixed absolute tolerance of 1e-9 in SI units on the measured head
            // clearance, with no relative term.
            if (Math.Abs(measurement.HeadClearanceSi - definition.ProfileDimensions[0].Value.Value * MmToM) > 1e-9)
                throw new SwStepFailure("sw_hole_profile_dimension_readback_mismatch: HeadClearance");
        }

        private static readonly double[] BindingProbeDeltas = { 0.00017320508, 0.00031415927 };
        private static readonly string[] TapSeedGlobals = { "seed_drill_depth", "seed_thread_depth" };
        /// <summary>
        /// Close when the difference is within 1e-9 absolute or 1e-7 of the larger magnitude; for
        /// example, 1000 and 1000.00005 differ by 5e-5, below the allowed 1e-4.
        /// </summary>
        internal static bool NumbersClose(double left, double right)
        { return Math.Abs(left - right) <= Math.Max(1e-9, Math.Max(Math.Abs(left), Math.Abs(right)) * 1e-7); }
        /// <summary>
        /// Compares JSON trees with numbers matched by NumbersClose, objects matched by key
        /// regardless of order, and arrays matched element by element in order.
        /// </summary>
        internal static bool EquivalentJson(JsonValue left, JsonValue right)
        {
            switch (left)
            {
                case JsonValue.Number a when right is JsonValue.Number b:
                    return NumbersClose(a.Value, b.Value);
                case JsonValue.Object a when right is JsonValue.Object b:
                    // Equal counts plus every left key found in the right object means both
                    // objects hold the same key set.
                    return a.Items.Count == b.Items.Count && a.Items.All(pair => b.TryGet(pair.Key, out var match) && EquivalentJson(pair.Value, match));
                case JsonValue.Array a when right is JsonValue.Array b:
                    return a.Items.Count == b.Items.Count && a.Items.Zip(b.Items, EquivalentJson).All(value => value);
                default:
                    // Mismatched kinds and all other values fall back to comparing serialized
                    // text, so a number never equals a string.
                    return Json.Write(left) == Json.Write(right);
            }
        }

        /// <summary>
        /// Multiplies x, y and z by the 3×3 block in A[0..8] and scales the result by A[12]; points
        /// then add the translation in A[9..11] and are multiplied by 1000, while vectors get no
        /// translation and keep their scale.
        /// </summary>
        private static Vec3 TransformPoint(double x, double y, double z, bool vectorOnly, ref MathMatrix m)
        {
            var r = new double[] { x, y, z };
            var d = new double[3];
            for (int col = 0; col < 3; col++)
            {
                double s = 0;
                for (int row = 0; row < 3; row++) s += r[row] * m.A[row * 3 + col];
                d[col] = s * m.A[12] + (vectorOnly ? 0 : m.A[9 + col]);
            }
            var unit = vectorOnly ? 1.0 : 1000.0;
            return new Vec3(d[0] * unit, d[1] * unit, d[2] * unit);
        }
        /// <summary>
        /// Same tolerance rule as NumbersClose, but any NaN or infinite input returns false up
        /// front, which NumbersClose and Close do not check.
        /// </summary>
        internal static bool CloseLength(double left, double right)
        {
            return !double.IsNaN(left) && !double.IsInfinity(left) && !double.IsNaN(right) && !double.IsInfinity(right)
                && Math.Abs(left - right) <= Math.Max(1e-9, Math.Max(Math.Abs(left), Math.Abs(right)) * 1e-7);
        }
        internal static SwStepFailure InverseQuantityUnproved()
        { return new SwStepFailure("sw_hole_remove_thread_inverse_dimension_unproved"); }
        /// <summary>
        /// RequiredNumber, RequiredString and RequiredObject all throw the same inverse-dimension
        /// failure on a null row, a missing key, a value of the wrong JSON kind, a non-finite
        /// number or an empty string.
        /// </summary>
        internal static double RequiredNumber(JsonValue.Object? row, string key)
        {
            if (row == null || !row.TryGet(key, out var value) || !(value is JsonValue.Number number) || double.IsNaN(number.Value) || double.IsInfinity(number.Value)) throw InverseQuantityUnproved();
            return number.Value;
        }
        internal static string RequiredString(JsonValue.Object? row, string key)
        {
            if (row == null || !row.TryGet(key, out var value) || !(value is JsonValue.String text) || string.IsNullOrEmpty(text.Value)) throw InverseQuantityUnproved();
            return text.Value;
        }
        internal static JsonValue.Object RequiredObject(JsonValue.Object? row, string key)
        {
            if (row == null || !row.TryGet(key, out var value) || !(value is JsonValue.Object nested)) throw InverseQuantityUnproved();
            return nested;
        }
        /// <summary>
        /// Same rule as NumbersClose.
        /// </summary>
        internal static bool Close(double left, double right)
        { return Math.Abs(left - right) <= Math.Max(1e-9, Math.Max(Math.Abs(left), Math.Abs(right)) * 1e-7); }
        /// <summary>
        /// Depth-first walk that collects the feature itself when its type name is HoleWzd, then
        /// recurses through each of its subfeatures in order.
        /// </summary>
        private static void WalkForWizards(global::SolidWorks.Interop.sldworks.Feature feature, ref FeatureTreeRollup r)
        {
            if (feature.GetTypeName2() == "HoleWzd") r.wizards.Add(feature);
            for (var sub = feature.GetFirstSubFeature() as global::SolidWorks.Interop.sldworks.Feature; sub != null; sub = sub.GetNextSubFeature() as global::SolidWorks.Interop.sldworks.Feature) WalkForWizards(sub, ref r);
        }

        private sealed class ChamferFaceClaim
        {
            public global::SolidWorks.Interop.sldworks.Edge Edge;
            public List<Vec3> Points = new List<Vec3>();
        }

        private sealed class ExtrudeRoleTarget
        {
            public string Role;
            public Driver PlanDriver;
            public bool Angular;
            public bool NativeDirectionOne;
        }

        private sealed class TreeEntry
        {
            public global::SolidWorks.Interop.sldworks.Feature Feature;
            public FeatureSighting Sighting;
        }

        private sealed class RemoveThreadNativeDriver
        {
            public double ValueSi;
            public string Equation;
            public string[] Dependencies;
        }
    }
}
