/*
 * Checks hole wizard features against their definitions after creation, turns qualifying blind
 * taps into the remove-thread type, finds the planar host a native hole is placed on, binds driven
 * hole dimensions to equations with rollback, and hands out and deletes the features recorded for
 * a step. Every wizard definition read through GetDefinition is released with
 * Marshal.ReleaseComObject in a finally block. Sketch points are read only between
 * AccessSelections and ReleaseSelectionAccess. State shared with the rest of the class is _ctx,
 * _sketches, the _coordinateSystemWizardPlanes name cache and the two per-step feature lists,
 * which the Take methods empty. The feature-tree walk is capped by MaxTreeEntries and returns null
 * rather than a partial list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwFeatureBuilder
    {
        // Wizard hole type values read from and written to IWizardHoleFeatureData2.Type.
        private const int WizardTapBlindType = 48;
        /// <summary>
        /// ApplyNativeRemoveThreadType writes this value, and SelectNativeRemoveThreadType requires
        /// it to still be set after the rebuild.
        /// </summary>
        private const int WizardTapBlindRemoveThreadType = 56;

        // Reads a created wizard hole back and fails the step when its type, catalog, direction, end condition,
        // scope, choices, numeric values or point positions differ from the definition.
        private void VerifyNativeWizardReadback(Feature feature, SwWizardHoleDefinition definition, bool reverse, Vec3[] expectedPoints)
        {
            // The `as` cast yields null for any feature whose definition is not a wizard hole, and
            // that becomes a step failure rather than a cast exception.
            var data = feature.GetDefinition() as IWizardHoleFeatureData2;
            if (data == null)
            {
                throw new SwStepFailure("sw_hole_native_definition_missing");
            }
            // The outer try exists only so the definition's COM object is released whichever check
            // throws.
            try
            {
                // The exact numeric type is compared only when the definition supplies one;
                // otherwise only the family check below applies.
                if (definition.ExpectedHoleTypeValue.HasValue && data.Type != definition.ExpectedHoleTypeValue.Value)
                {
                    throw new SwStepFailure("sw_hole_native_classification_mismatch: expected="
                        + definition.ExpectedHoleTypeValue.Value.ToString() + " actual=" + data.Type.ToString());
                }
                // The actual type value is mapped to a type name and then to its family, so a hole
                // whose exact type differs but stays in the same family as GeneralTypeName still
                // passes here.
                if (NativeHoleContracts.FamilyForHole(NativeHoleContracts.HoleTypeName(data.Type)) != definition.GeneralTypeName)
                {
                    throw new SwStepFailure("sw_hole_native_creator_family_mismatch");
                }
                if (definition.Catalog != null)
                {
                    // Standard and fastener type are compared as numbers and size as a string; all
                    // three must equal the definition's catalog.
                    var catalog = (JsonValue.Object)new SwInspector(_ctx.Sw, _ctx.Log).WizardCatalogIdentity(data).Get("catalog");
                    if (((JsonValue.Number)catalog.Get("standard")).Value != definition.Catalog.Standard
                        || ((JsonValue.Number)catalog.Get("fastener_type")).Value != definition.Catalog.FastenerType
                        || catalog.Get("size").AsString() != definition.Catalog.Size)
                    {
                        throw new SwStepFailure("sw_hole_native_catalog_mismatch");
                    }
                }
                // The expected reversal is passed in separately rather than read from the
                // definition.
                if (data.ReverseDirection != reverse)
                {
                    throw new SwStepFailure("sw_hole_native_direction_mismatch");
                }
                if (data.EndCondition != definition.EndCondition)
                {
                    throw new SwStepFailure("sw_hole_native_end_condition_mismatch");
                }
                // AutoSelect only matters when the scope option is on, so it is compared only in
                // that case.
                if (data.FeatureScope != definition.FeatureScope || (definition.FeatureScope && data.AutoSelect != definition.AutoSelect))
                {
                    throw new SwStepFailure("sw_hole_native_scope_mode_mismatch");
                }
                // A null or empty ThreadClass in the definition means no thread class is checked.
                if (!string.IsNullOrEmpty(definition.ThreadClass) && data.ThreadClass != definition.ThreadClass)
                {
                    throw new SwStepFailure("sw_hole_native_thread_class_mismatch");
                }
                // Each countersink flag is optional; an unset flag is not compared, and any set
                // flag that differs fails the step.
                if ((definition.NearSideCountersink.HasValue && data.NearSideCounterSink != definition.NearSideCountersink.Value)
                    || (definition.FarSideCountersink.HasValue && data.FarSideCounterSink != definition.FarSideCountersink.Value)
                    || (definition.UnderHeadCountersink.HasValue && data.UnderHeadCounterSink != definition.UnderHeadCountersink.Value))
                {
                    throw new SwStepFailure("sw_hole_native_optional_countersink_mismatch");
                }
                // Only controls with an enum domain are treated as choices. Each must name one of
                // the five properties below, and an unknown name fails the step instead of passing
                // unchecked.
                foreach (var choice in definition.Controls.Where(control => control.EnumDomain != null))
                {
                    int actual;
                    switch (choice.Name)
                    {
                        case "ScrewFit":
                            // ScrewFit first requires the creator to be fit-qualified. For a plain
                            // hole the through fit is also validated, with the value converted
                            // under checked, so an out-of-range value throws OverflowException.
                            RequireNativeWizardCreatorFitQualified(definition);
                            if (definition.GeneralTypeName == "swWzdHole")
                            {
                                ValidateNativePlainThroughFit(data, definition, checked((int)choice.Value.Value));
                            }
                            actual = data.HoleFit;
                            break;
                        case "HeadClearanceType":
                            actual = data.HeadClearanceType;
                            break;
                        case "CosmeticThreadType":
                            actual = data.CosmeticThreadType;
                            break;
                        case "ThreadEndCondition":
                            actual = data.ThreadEndCondition;
                            break;
                        case "TapType":
                            actual = data.TapType;
                            break;
                        default:
                            throw new SwStepFailure("sw_hole_native_choice_readback_unavailable: " + choice.Name);
                    }
                    // The cast truncates toward zero, so a stored 2.0 is compared as 2.
                    if (actual != (int)choice.Value.Value)
                    {
                        throw new SwStepFailure("sw_hole_native_choice_mismatch: " + choice.Name);
                    }
                }
                // Each numeric driver is converted to the API's angle or length value and read
                // back, and must agree within an absolute 1e-8.
                foreach (var driver in NativeWizardNumericDrivers(definition))
                {
                    // For a blind tap whose template contract applies, ThreadDepth is not read
                    // back, and every other driver still is.
                    if (data.Type == WizardTapBlindType && driver.Item1 == "ThreadDepth" && NativeTapTemplateContract.Applies(definition))
                    {
                        continue;
                    }
                    var kind = NativeHoleContracts.GeometryUnit(driver.Item1) == "rad" ? "angle" : "length";
                    double expected = NativeHoleValue(driver.Item2, kind);
                    double read = NativeHoleGeometry.Read(data, driver.Item1);
                    // NaN is tested explicitly because Math.Abs(NaN - expected) > 1e-8 is false,
                    // so a NaN read would otherwise pass.
                    if (double.IsNaN(read) || double.IsInfinity(read) || Math.Abs(read - expected) > 1e-8)
                    {
                        throw new SwStepFailure("sw_hole_native_dimension_readback_mismatch: " + driver.Item1);
                    }
                }
                ValidateNativeWizardCatalogDefaults(data, definition);
                // Sketch points are only readable while selections are accessed, so a refused
                // access fails the step before positions are compared.
                if (!data.AccessSelections(_ctx.Doc, null))
                {
                    throw new SwStepFailure("sw_hole_native_selections_unavailable");
                }
                try
                {
                    // Each point is mapped from sketch space into model space through the inverse
                    // of its sketch's ModelToSketchTransform, then divided by MmToM.
                    var actualPoints = SwCom.Objs(data.GetSketchPoints()).Cast<ISketchPoint>().Select(point =>
                    {
                        var math = (IMathUtility)_ctx.Sw.GetMathUtility();
                        var sketchPoint = (IMathPoint)math.CreatePoint(new double[] { point.X, point.Y, point.Z });
                        var toModel = ((IMathTransform)((ISketch)point.GetSketch()).ModelToSketchTransform).Inverse();
                        var xyz = SwCom.Dbls(((IMathPoint)sketchPoint.MultiplyTransform(toModel)).ArrayData);
                        return new Vec3(xyz[0] / MmToM, xyz[1] / MmToM, xyz[2] / MmToM);
                    }).ToArray();
                    // Counts must match, and each expected point must have exactly one actual
                    // point closer than MmToM. For example, two actual points both near one
                    // expected point fail even when the counts agree.
                    if (actualPoints.Length != expectedPoints.Length
                        || expectedPoints.Any(point => actualPoints.Count(other => point.DistanceTo(other) < MmToM) != 1))
                    {
                        throw new SwStepFailure("sw_hole_native_position_mismatch");
                    }
                }
                finally
                {
                    // Access is released in the finally block, so a position mismatch does not
                    // leave the selections held.
                    data.ReleaseSelectionAccess();
                }
            }
            finally
            {
                // The definition was obtained before the outer try, so it is released here on
                // every path after the null check.
                Marshal.ReleaseComObject(data);
            }
        }

        /// <summary>
        /// Only the exact expected hole type name "swTapBlindRemoveThread" counts. The general type
        /// is checked separately.
        /// </summary>
        private static bool IsNativeRemoveThread(SwWizardHoleDefinition definition)
        {
            return definition.ExpectedHoleType == "swTapBlindRemoveThread";
        }

        // A remove-thread tap must be a blind catalog tap without countersinks or reversal, with cosmetic thread
        // and thread end condition both 0 and no tap type; live drivers need a drill depth beyond a positive thread depth.
        private static void RequireNativeRemoveThreadInputs(SwWizardHoleDefinition definition)
        {
            // Definitions of any other type pass through unchecked.
            if (!IsNativeRemoveThread(definition))
            {
                return;
            }
            // A null Controls list is treated as empty, which then fails the single-control checks
            // below for a remove-thread tap.
            var controls = definition.Controls ?? new SwWizardControl[0];
            var cosmetic = controls.Where(value => value.Name == "CosmeticThreadType").ToArray();
            var threadEnd = controls.Where(value => value.Name == "ThreadEndCondition").ToArray();
            // CosmeticThreadType and ThreadEndCondition must each appear exactly once with a
            // non-null value of exactly 0, and any TapType control disqualifies the definition. A
            // blind end condition with an EndReference also fails.
            if (definition.GeneralTypeName != "swWzdTap" || definition.Catalog == null
                || definition.EndConditionName != "swEndCondBlind" || definition.EndReference != null
                || definition.NearSideCountersink.GetValueOrDefault()
                || definition.FarSideCountersink.GetValueOrDefault()
                || definition.UnderHeadCountersink.GetValueOrDefault()
                || definition.ReverseDirection
                || cosmetic.Length != 1 || cosmetic[0].Value == null || cosmetic[0].Value.Value != 0d
                || threadEnd.Length != 1 || threadEnd[0].Value == null || threadEnd[0].Value.Value != 0d
                || controls.Any(value => value.Name == "TapType"))
            {
                throw new SwStepFailure("sw_hole_remove_thread_state_unqualified");
            }
            // Driver values are pooled from the controls, the properties, and the diameter, depth
            // and length. Nulls are allowed and skipped by the IsLive test.
            var drivers = controls.Concat(definition.Properties ?? new SwWizardControl[0])
                .Select(value => value.Value)
                .Concat(new Driver[] { definition.Diameter, definition.Depth, definition.Length });
            // Explicit depths are demanded only when some driver is live. For example, tap drill
            // 12 with thread 10 passes, tap drill 10 with thread 10 fails, and a thread depth of 0
            // fails.
            if (drivers.Any(value => value != null && value.IsLive))
            {
                var numeric = NativeWizardNumericDrivers(definition);
                var tapDrill = numeric.Where(value => value.Item1 == "TapDrillDepth").ToArray();
                var thread = numeric.Where(value => value.Item1 == "ThreadDepth").ToArray();
                if (tapDrill.Length != 1 || thread.Length != 1
                    || tapDrill[0].Item2.Value <= thread[0].Item2.Value || thread[0].Item2.Value <= 0d)
                {
                    throw new SwStepFailure("sw_hole_remove_thread_explicit_operands_required");
                }
            }
        }

        // Switches a tap definition to the remove-thread type; true when the type was changed.
        private static bool ApplyNativeRemoveThreadType(IWizardHoleFeatureData2 data, SwWizardHoleDefinition definition)
        {
            // Validation runs first, so an unqualified remove-thread definition fails before the
            // native type is touched.
            RequireNativeRemoveThreadInputs(definition);
            if (!IsNativeRemoveThread(definition))
            {
                return false;
            }
            // The family is taken from the current native type, so only a tap-family feature may
            // be switched.
            if (NativeHoleContracts.FamilyForHole(NativeHoleContracts.HoleTypeName(data.Type)) != "swWzdTap")
            {
                throw new SwStepFailure("sw_hole_remove_thread_native_family_mismatch");
            }
            // Already switched means nothing is written and false is returned.
            if (data.Type == WizardTapBlindRemoveThreadType)
            {
                return false;
            }
            data.Type = WizardTapBlindRemoveThreadType;
            // The value is read back after setting because the setter can leave the type
            // unchanged; that is reported as a refusal.
            if (data.Type != WizardTapBlindRemoveThreadType)
            {
                throw new SwStepFailure("sw_hole_remove_thread_native_type_refused");
            }
            return true;
        }

        // Edits a created hole wizard into the remove-thread type, rebuilds and checks that the type persisted.
        private void SelectNativeRemoveThreadType(Feature feature, SwWizardHoleDefinition definition)
        {
            // Holes of any other type are left exactly as created.
            if (!IsNativeRemoveThread(definition))
            {
                return;
            }
            var data = feature.GetDefinition() as IWizardHoleFeatureData2;
            if (data == null)
            {
                throw new SwStepFailure("sw_hole_native_definition_missing");
            }
            // These flags decide in the finally block whether selection access still has to be
            // released.
            bool accessed = false;
            bool modified = false;
            try
            {
                accessed = data.AccessSelections(_ctx.Doc, null);
                if (!accessed)
                {
                    throw new SwStepFailure("sw_hole_native_selections_unavailable");
                }
                // The return value is ignored, and ModifyDefinition is applied even when the type
                // was already the remove-thread type.
                ApplyNativeRemoveThreadType(data, definition);
                modified = feature.ModifyDefinition(data, _ctx.Doc, null);
                if (!modified)
                {
                    throw new SwStepFailure("sw_hole_remove_thread_native_type_edit_refused");
                }
            }
            finally
            {
                // Access is released here only when it was granted and ModifyDefinition did not
                // succeed. After a successful edit this method does not release it.
                if (accessed && !modified)
                {
                    data.ReleaseSelectionAccess();
                }
                Marshal.ReleaseComObject(data);
            }
            // The edit is not trusted until a forced rebuild succeeds and a fresh definition shows
            // the new type.
            if (!_ctx.Doc.ForceRebuild3(false))
            {
                throw new SwStepFailure("sw_hole_remove_thread_native_type_rebuild_failed");
            }
            // The freshly read definition is a separate COM object from the edited one and is
            // released on its own.
            var readBack = feature.GetDefinition() as IWizardHoleFeatureData2;
            try
            {
                if (readBack == null || readBack.Type != WizardTapBlindRemoveThreadType)
                {
                    throw new SwStepFailure("sw_hole_remove_thread_native_type_did_not_persist");
                }
            }
            finally
            {
                if (readBack != null)
                {
                    Marshal.ReleaseComObject(readBack);
                }
            }
        }

        public object SketchHostEntity { get; set; }

        /// <summary>
        /// Without an exporter the note is dropped silently.
        /// </summary>
        private void RecordNote(string note)
        {
            if (_ctx.Exporter != null)
            {
                _ctx.Exporter.RecordNote(note);
            }
        }

        // Resolves the current planar host for a native hole (the exact datum-plane wrapper, step host-face
        // entity, or sketch.HostEntity), or null when none can be resolved.
        private object ResolveCurrentHost(BuiltSketch sketch)
        {
            // A datum host with a coordinate system takes precedence, then a face probe, then a
            // HostEntity feature with a readable plane frame; anything else yields null.
            var coordinateSystem = sketch.DatumHost?.CoordinateSystem;
            if (coordinateSystem != null)
            {
                var plane = sketch.DatumHost.Feature;
                // Only an explicitly chosen coordinate system that is itself the host feature is
                // swapped for its RefPlane wrapper.
                if (sketch.DatumHost.ExplicitCoordinateSystem && ReferenceEquals(plane, sketch.DatumHost.CoordinateSystem))
                {
                    // Native CreateDefinition rejects a selected whole CoordSys; use SolidWorks' XY wrapper.
                    plane = CoordinateSystemWizardPlane(sketch.DatumHost);
                }
                if (plane == null || plane.GetTypeName2() != "RefPlane")
                {
                    throw new SwStepFailure("sw_hole_native_datum_plane_unavailable: the coordinate-system host has no reference-plane wrapper");
                }
                // The wrapper must still match the authored frame: a parallel normal with the same
                // sense and the authored origin within 1e-6 of the plane by OffsetMm. A flipped
                // normal fails.
                var frame = _sketches.ReadPlaneFrame(plane);
                var expected = sketch.Definition.Frame;
                if (!frame.HasValue || !PlaneFrames.Parallel(frame.Value.Z, expected.Z)
                    || !PlaneFrames.SameSense(frame.Value.Z, expected.Z)
                    || Math.Abs(PlaneFrames.OffsetMm(frame.Value, expected.Origin)) > 1e-6)
                {
                    throw new SwStepFailure("sw_hole_native_datum_plane_mismatch: the exact datum wrapper no longer matches the authored hole plane");
                }
                return plane;
            }
            var probe = sketch.Definition?.Host?.FaceProbe;
            if (probe != null)
            {
                // The face is matched again against the current model rather than reused, and the
                // label is passed only to describe the match.
                return _sketches.MatchPlanarFace(probe, "native hole current support");
            }
            var hostFeature = sketch.HostEntity as Feature;
            // A HostEntity that is not a Feature, or whose plane frame cannot be read, falls
            // through to null.
            if (hostFeature != null && _sketches.ReadPlaneFrame(hostFeature).HasValue)
            {
                return hostFeature;
            }
            return null;
        }

        /// <summary>
        /// Creates or reuses a RefPlane coincident with a coordinate system's XY plane. Wrappers
        /// are cached per host by feature name, and a cached name is reused only while the part
        /// still has a RefPlane of that name.
        /// </summary>
        private Feature CoordinateSystemWizardPlane(SwSketchBuilder.PlaneEntry host)
        {
            if (_coordinateSystemWizardPlanes.TryGetValue(host, out var wrapperName)
                && _ctx.Part?.FeatureByName(wrapperName) is Feature existing
                && existing.GetTypeName2() == "RefPlane")
            {
                return existing;
            }
            // Clearing before selecting leaves the coordinate system's XY plane as the only
            // reference for the coincident InsertRefPlane, and clearing afterwards keeps it out of
            // later selections.
            _ctx.Doc.ClearSelection2(true);
            _sketches.SelectCoordinateSystemXY(host.CoordinateSystem, null);
            var result = SwCom.Call(
                () => (object)_ctx.Fm.InsertRefPlane((int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Coincident,
                    0.0, 0, 0.0, 0, 0.0),
                "InsertRefPlane(coordinate system XY for Wizard)", _ctx.Log);
            // When InsertRefPlane does not return a Feature, the last added feature is used
            // instead, but a null result still fails the check below.
            var wrapper = result as Feature ?? _ctx.Ext.GetLastFeatureAdded() as Feature;
            _ctx.Doc.ClearSelection2(true);
            if (result == null || wrapper == null || wrapper.GetTypeName2() != "RefPlane")
            {
                throw new SwStepFailure("sw_hole_native_datum_plane_unavailable: the coordinate-system XY wrapper could not be created");
            }
            // The wrapper is named after the coordinate system with an "_XY" suffix, and the cache
            // records whatever name the feature ends up with.
            _sketches.SafeRename(wrapper, host.CoordinateSystem.Name + "_XY");
            var frame = _sketches.ReadPlaneFrame(wrapper);
            // The new plane's frame is checked against the host frame with the same parallel,
            // same-sense and 1e-6 offset tests as ResolveCurrentHost.
            if (!frame.HasValue || !PlaneFrames.Parallel(frame.Value.Z, host.Frame.Z)
                || !PlaneFrames.SameSense(frame.Value.Z, host.Frame.Z)
                || Math.Abs(PlaneFrames.OffsetMm(frame.Value, host.Frame.Origin)) > 1e-6)
            {
                throw new SwStepFailure("sw_hole_native_datum_plane_mismatch: the coordinate-system XY wrapper does not match its frame");
            }
            RecordNote("coordinate system " + host.CoordinateSystem.Name + ": Wizard placement uses a RefPlane coincident with its XY plane");
            // The name is cached rather than the feature, so a later lookup re-resolves it through
            // FeatureByName.
            _coordinateSystemWizardPlanes[host] = wrapper.Name;
            return wrapper;
        }

        // Binds a driven hole dimension to an equation; returns "bound" or "numeric_only", rolling the equation
        // back when adding or evaluating it faults.
        private string AddHoleEquation(string fullName, string equationText, out string note)
        {
            // When degree units cannot be confirmed, no equation is added at all and the dimension
            // stays numeric.
            if (!_ctx.AngularEquationsInDegrees)
            {
                note = "equation binding kept numeric-only: document angular equation units could not be verified as degrees";
                return "numeric_only";
            }
            note = null;
            var lhs = EquationText.DimensionTarget(fullName);
            // For example, a target X and expression a+b give "X" = (a+b) in quotes; the
            // parentheses keep the whole expression as one operand.
            var text = "\"" + lhs + "\" = (" + equationText + ")";
            int index;
            try
            {
                // The equation is added with its solve flag false; evaluation happens in the
                // separate EvaluateAll below, so each step's fault can be reported on its own.
                index = SwCom.Call(() => _ctx.Eq.Add2(-1, text, false), "Eq.Add2(" + lhs + ")", _ctx.Log);
            }
            catch (COMException c)
            {
                return RollBackHoleEquation(lhs, "Eq.Add2 faulted (0x" + c.HResult.ToString("X8") + "): " + c.Message, out note);
            }
            // A negative index means nothing was added, so there is nothing to roll back.
            if (index < 0)
            {
                note = "Eq.Add2 refused the equation (returned " + index.ToString() + "); recorded numeric_only";
                return "numeric_only";
            }
            try
            {
                // A fault in either evaluation or the rebuild triggers the rollback; success of
                // both is the only path to an unqualified "bound".
                SwCom.Call(() => _ctx.Eq.EvaluateAll(), "EvaluateAll", _ctx.Log);
                _ctx.Doc.EditRebuild3();
                return "bound";
            }
            catch (COMException c)
            {
                return RollBackHoleEquation(lhs, "EvaluateAll/rebuild faulted (0x" + c.HResult.ToString("X8") + "): " + c.Message, out note);
            }
        }

        // Deletes every equation for `lhs` after a faulted bind. Only when none is left afterwards is the result
        // numeric_only; otherwise it is reported bound but unverified, and the note says why.
        private string RollBackHoleEquation(string lhs, string fault, out string note)
        {
            // The count stays "unknown" when the rollback faults before the equations could be
            // counted again.
            var remaining = "unknown";
            try
            {
                // Every index that EquationRollback finds for the target in the current equation
                // texts is deleted, in the order it returns them.
                foreach (var index in EquationRollback.IndicesFor(EquationTexts(), lhs))
                {
                    var at = index;
                    SwCom.Call(() => _ctx.Eq.Delete(at), "Eq.Delete(" + lhs + ")", _ctx.Log);
                }
                try
                {
                    // A failed rebuild is only logged, and the remaining count is still read.
                    _ctx.Doc.EditRebuild3();
                }
                catch (COMException r)
                {
                    _ctx.Log("rebuild after equation rollback faulted: " + r.Message);
                }
                // The count is formatted with the invariant culture so the "0" test below is
                // exact.
                remaining = EquationRollback.IndicesFor(EquationTexts(), lhs).Count
                    .ToString(CultureInfo.InvariantCulture);
            }
            catch (COMException d)
            {
                fault = fault + "; the rollback faulted (0x" + d.HResult.ToString("X8") + "): " + d.Message;
            }
            // With 0 left the result is numeric_only. With 1 left, or an unreadable list, it is
            // "bound" and the note gives "1 equation(s) for it remain" or says the list could not
            // be read.
            if (remaining == "0")
            {
                note = fault + "; no equation for it is left, recorded numeric_only";
                return "numeric_only";
            }
            note = fault + "; " + (remaining == "unknown" ? "the equation list could not be read back" : remaining + " equation(s) for it remain")
                + ", recorded bound but unverified (the reopened document's equations arbitrate)";
            return "bound";
        }

        /// <summary>
        /// Texts are kept in index order, so positions in this list are the indices
        /// EquationRollback returns for Eq.Delete.
        /// </summary>
        private List<string> EquationTexts()
        {
            var texts = new List<string>();
            int count = _ctx.Eq.GetCount();
            for (int i = 0; i < count; i++)
            {
                texts.Add(_ctx.Eq.get_Equation(i));
            }
            return texts;
        }

        // Hole wizard features recorded since the last call, in creation order; the record is cleared.
        public List<Feature> TakeStepHoleFeatures()
        {
            // The record is copied before clearing, so the caller owns the returned list and a
            // second call with nothing new recorded returns an empty list.
            var features = new List<Feature>(_stepHoleFeatures);
            _stepHoleFeatures.Clear();
            return features;
        }

        // Thread/fastener features recorded since the last call, in creation order; the record is cleared.
        public List<Feature> TakeStepThreadFeatures()
        {
            var features = new List<Feature>(_stepThreadFeatures);
            _stepThreadFeatures.Clear();
            return features;
        }

        // Deletes cosmetic-thread features before their parent hole is deleted (deleting only the parent keeps
        // any thread child). Returns the names of deleted threads that the feature tree still lists afterwards,
        // or all of them when the tree cannot be walked.
        public List<string> DeleteThreadFeatures(IList<Feature> threads)
        {
            // removed holds the threads actually deleted, and returned holds those still listed in
            // the tree afterwards.
            var removed = new List<string>();
            var returned = new List<string>();
            if (threads == null)
            {
                return returned;
            }
            // The list is walked from its last entry to its first.
            for (int i = threads.Count - 1; i >= 0; i--)
            {
                var thread = threads[i];
                if (thread == null)
                {
                    continue;
                }
                // The name is read before deleting because the tree check afterwards goes by name.
                // A thread whose name cannot be read is not deleted.
                var threadName = NameOf(thread);
                if (threadName == null)
                {
                    _ctx.Log("cosmetic thread with an unreadable name skipped (already gone with its hole?)");
                    continue;
                }
                DeleteFeature(thread);
                removed.Add(threadName);
            }
            // With nothing deleted, the feature tree is not walked at all.
            if (removed.Count == 0)
            {
                return returned;
            }
            var remaining = FeatureTreeNames();
            foreach (var name in removed)
            {
                // When the tree walk fails, remaining is null and every deleted name is returned.
                if (remaining == null || remaining.Contains(name))
                {
                    returned.Add(name);
                }
            }
            return returned;
        }

        // The current document's whole feature tree, parents before their sub-features and each name once;
        // withTypes also reads each feature's type. Null when the walk exceeds its limit or faults.
        private List<TreeEntry> WalkFeatureTree(bool withTypes)
        {
            var entries = new List<TreeEntry>();
            // Names are de-duplicated without regard to case, so a repeated name is listed once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var feature = (Feature)_ctx.Doc.FirstFeature();
                int topLevel = 0;
                while (feature != null)
                {
                    // More than MaxTreeEntries top-level features, or any failure deeper down,
                    // makes the whole result null rather than partial.
                    if (topLevel >= MaxTreeEntries || !AddTreeEntry(feature, true, 0, withTypes, entries, seen))
                    {
                        return null;
                    }
                    feature = (Feature)feature.GetNextFeature();
                    topLevel++;
                }
                return entries;
            }
            catch (COMException c)
            {
                _ctx.Log("feature-tree walk faulted (0x" + c.HResult.ToString("X8") + "): " + c.Message);
                return null;
            }
        }

        private static bool AddTreeEntry(Feature feature, bool topLevel, int depth, bool withTypes,
            List<TreeEntry> entries, HashSet<string> seen)
        {
            // The cap is on total entries, so a wide or deep tree fails the walk once
            // MaxTreeEntries entries are recorded.
            if (entries.Count >= MaxTreeEntries)
            {
                return false;
            }
            var name = feature.Name;
            // A null or already-seen name is skipped together with its sub-features, and the walk
            // still counts as successful.
            if (name == null || !seen.Add(name))
            {
                return true;
            }
            entries.Add(new TreeEntry
            {
                Feature = feature,
                Sighting = new FeatureSighting
                {
                    Name = name,
                    TypeName = withTypes ? feature.GetTypeName2() : null,
                    TopLevel = topLevel
                }
            });
            // Entries at depth 8 are recorded but their sub-features are not visited, so at most
            // nine levels are listed; this cut-off is not a failure.
            if (depth >= 8)
            {
                return true;
            }
            var child = (Feature)feature.GetFirstSubFeature();
            int childCount = 0;
            while (child != null)
            {
                // The per-parent child count is capped as well, and failure in any child
                // propagates up to a null result.
                if (childCount >= MaxTreeEntries || !AddTreeEntry(child, false, depth + 1, withTypes, entries, seen))
                {
                    return false;
                }
                child = (Feature)child.GetNextSubFeature();
                childCount++;
            }
            return true;
        }

        // Names of every live feature-tree entry (unreadable names skipped); null when the tree cannot be
        // walked at all.
        private HashSet<string> FeatureTreeNames()
        {
            var entries = WalkFeatureTree(withTypes: false);
            if (entries == null)
            {
                return null;
            }
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                names.Add(entry.Sighting.Name);
            }
            return names;
        }

        /// <summary>
        /// A COM fault while reading the name becomes null, and callers treat null as an unreadable
        /// or already-deleted feature.
        /// </summary>
        private static string NameOf(Feature feature)
        {
            if (feature == null)
            {
                return null;
            }
            try
            {
                return feature.Name;
            }
            catch (COMException)
            {
                return null;
            }
        }

        /// <summary>
        /// Like NameOf, a COM fault while reading the type becomes null.
        /// </summary>
        private static string TypeNameOf(Feature feature)
        {
            if (feature == null)
            {
                return null;
            }
            try
            {
                return feature.GetTypeName2();
            }
            catch (COMException)
            {
                return null;
            }
        }

        // The current document's top-level feature names.
        private HashSet<string> TopLevelFeatureNames()
        {
            // Only top-level features are listed, without the entry cap or COM fault handling of
            // WalkFeatureTree.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var feature = (Feature)_ctx.Doc.FirstFeature(); feature != null; feature = (Feature)feature.GetNextFeature())
            {
                names.Add(feature.Name);
            }
            return names;
        }
    }
}
