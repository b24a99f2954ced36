/*
 * Builds a native SolidWorks Hole Wizard feature from a plan step and checks the result against
 * the authored definition. BuildSwWizardHole first validates the definition. It then resolves the
 * hole positions, which come either from the definition's own owned sketch or from a sketch an
 * earlier step built, along with the body scope and an optional end reference. Template
 * definitions go to the template hole or tap builders; all others are created through
 * InitializeHole/CreateFeature or HoleWizard5, fed by a 12-slot parameter array. After creation
 * the code attaches locations, applies properties, binds drivers, rebuilds, and reads everything
 * back. The static helpers decide which creator path qualifies, seed default slot values, and
 * reconcile creator drivers with predecessor properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks;

public sealed partial class SwFeatureBuilder
{
    /// <summary>
    /// Creates the exact native Wizard Hole and applies finite SketchID/HoleType and dimension drivers.
    /// </summary>
    public Feature BuildSwWizardHole(
        PlanStep step,
        SwWizardHoleDefinition definition,
        BuildPlan plan)
    {
        // A definition with 3D owned positions takes a separate path before any of the checks
        // below.
        if (definition.OwnedPositions3D is not null)
        {
            return BuildSwWizardHole3D(step, definition, plan);
        }
        // In evaluated mode any profile dimension is refused outright; in preserve mode these
        // dimensions are bound later by BindNativeWizardProfileDimensions.
        if (_ctx.ParameterMode == "evaluated" &&
            definition.ProfileDimensions.Length != 0)
        {
            throw new SwStepFailure(
                "evaluated_hole_profile_dimension_unsupported: HeadClearance requires a qualified direct native dimension route");
        }
        // These qualification checks throw before any sketch, selection or feature is touched in
        // the document.
        RequireNativeWizardCreatorFitQualified(definition);
        RequireNativeRemoveThreadInputs(definition);
        RequireNativeWizardProfileInputs(definition);

        var owned = definition.OwnedPositions is not null;
        // Owned positions get a BuiltSketch whose map runs from the authored frame to itself, so
        // coordinates pass through unchanged, and whose host is the matched planar face; otherwise
        // the sketch an earlier step built is reused.
        BuiltSketch sketch = owned
            ? new()
            {
                Definition = definition.OwnedPositions!.Definition,
                ActualFrame = definition.OwnedPositions.Definition.Frame,
                Map = FrameMap.Between(
                    definition.OwnedPositions.Definition.Frame,
                    definition.OwnedPositions.Definition.Frame),
                HostEntity = _sketches.MatchPlanarFace(
                    definition.OwnedPositions.Definition.Host.FaceProbe,
                    "native owned hole support")
            }
            : SketchFor(definition.Positions.SketchNodeId);
        // Owned definitions place a hole at every entity of the owned sketch; otherwise only at
        // the listed entity ids.
        var identifiers = owned
            ? sketch.Definition.Entities.Select(static entity => entity.Id).ToArray()
            : definition.Positions.EntityIds;
        // Source sketch points exist only on the non-owned path; each listed id must resolve to a
        // point or the step fails.
        var points = owned
            ? Array.Empty<SketchPoint>()
            : identifiers
                .Select(id => sketch.Points.TryGetValue(id, out var point)
                    ? point
                    : throw new SwStepFailure(
                        "sw_hole_location_identity_missing: expected a source sketch point"))
                .ToArray();
        // Checked after resolution, so an owned sketch with no entities fails here as well.
        if (identifiers.Length == 0)
        {
            throw new SwStepFailure("sw_hole_positions_missing");
        }
        // Only a part-level hole is built here: assembly scope and propagation must be off and
        // AutoSelectComponents must be on.
        if (definition.AssemblyFeatureScope ||
            !definition.AutoSelectComponents ||
            definition.PropagateFeatureToParts)
        {
            throw new SwStepFailure("sw_hole_assembly_scope_requires_assembly_feature");
        }
        // Body scope reuses the extrude scope resolution by wrapping the hole's body references in
        // an ExtrudeDefinition.
        var scope = new ExtrudeDefinition
        {
            FeatureBodies = definition.FeatureBodies,
            MemberBodies = definition.MemberBodies
        };
        var scopeBodies = ResolveExtrudeScopeBodies(scope, step, plan.Tolerances);
        // The resolver is kept so the scope can be re-resolved and compared after the feature
        // exists.
        var resolveScopeSelection = NativeWizardScopeResolver(scope, scopeBodies, step, plan.Tolerances);
        object? endReference = ResolveNativeWizardEndReference(definition.EndReference, plan);
        // The end reference's persistent identity is captured before creation and later handed to
        // ApplyNativeWizardProperties; a null or empty identity fails the step.
        var endReferenceIdentity = endReference is null
            ? null
            : _ctx.Doc.Extension.GetPersistReference3(endReference) as byte[];
        if (endReference is not null &&
            (endReferenceIdentity is null || endReferenceIdentity.Length == 0))
        {
            throw new SwStepFailure("sw_hole_end_reference_identity_unavailable");
        }
        // Each id is mapped through the frame map and lifted into model space at z = 0; for
        // example, with the owned identity map, entity (10, 5) becomes ActualFrame.ToModel((10, 5,
        // 0)). Single throws if an id is absent or duplicated.
        var world = identifiers
            .Select(id =>
            {
                var entity = sketch.Definition.Entities.Single(item => item.Id == id);
                var mapped = sketch.Map.Map(entity.X!.Value, entity.Y!.Value);
                return sketch.ActualFrame.ToModel(new Vec3(mapped.U, mapped.V, 0));
            })
            .ToArray();
        // Only an owned sketch hosted on a face runs this per-position face-ray step.
        if (owned &&
            sketch.HostEntity is IFace2 ownedFace)
        {
            foreach (var position in world)
            {
                // Positions are scaled by MmToM before GetClosestPointOn, which takes API model
                // units.
                NativeOwnedHoleFrames.FaceRay(
                    sketch.Definition.Frame,
                    position,
                    SwCom.Dbls((object)ownedFace.Normal),
                    SwCom.Dbls((object)ownedFace.GetClosestPointOn(
                        position.X * MmToM,
                        position.Y * MmToM,
                        position.Z * MmToM)));
            }
        }

        // Whether the chosen creator accepts a slot length marks the whole build as a slot build.
        var nativeSlot = NativeHoleContracts.GetCreator(
            definition.GeneralTypeName,
            definition.LegacyTypeName).AcceptsSlotLength;
        // `<` binds tighter than `^`, so the authored flip toggles whenever the native sketch
        // normal opposes the authored one: ReverseDirection false with a dot of -1 gives true, and
        // ReverseDirection true with a dot of -1 gives false.
        var reverse = definition.ReverseDirection ^
            sketch.ActualFrame.Z.Dot(sketch.Definition.Frame.Z) < 0;
        // Template holes and taps return early and skip the creator, driver-binding and readback
        // steps below; scope is verified only when scope bodies were resolved.
        if (NativeHoleTemplateContract.Applies(definition))
        {
            var templateFeature = BuildTemplateHole(
                step,
                definition,
                sketch,
                points,
                world,
                reverse,
                resolveScopeSelection);
            if (scopeBodies.Count > 0)
            {
                VerifyNativeWizardScope(templateFeature, resolveScopeSelection);
            }
            return templateFeature;
        }
        if (NativeTapTemplateContract.Applies(definition))
        {
            var templateFeature = BuildTemplateTap(
                step,
                definition,
                sketch,
                points,
                world,
                reverse,
                resolveScopeSelection);
            if (scopeBodies.Count > 0)
            {
                VerifyNativeWizardScope(templateFeature, resolveScopeSelection);
            }
            return templateFeature;
        }
        // The host is selected at the first hole position; the creator flag changes how the host
        // is chosen.
        var requiresCreator = NativeWizardRequiresCreator(definition, nativeSlot);
        SelectNativeWizardHost(sketch, world[0], requiresCreator, preferCoincidentFace: false);
        _ctx.Log(string.Format(CultureInfo.InvariantCulture,
            "native Wizard placement: authored normal=({0:R},{1:R},{2:R}), " +
            "native sketch normal=({3:R},{4:R},{5:R}), " +
            "mapped reverse={6}, creator={7}",
            sketch.Definition.Frame.Z.X, sketch.Definition.Frame.Z.Y, sketch.Definition.Frame.Z.Z,
            sketch.ActualFrame.Z.X, sketch.ActualFrame.Z.Y, sketch.ActualFrame.Z.Z,
            reverse, requiresCreator));
        // The end reference is appended to the current selection with mark 2; faces and points
        // select through IEntity, and plane features select through Select2.
        if (endReference is not null)
        {
            var selection = _ctx.Doc.SelectionManager.CreateSelectData();
            selection.Mark = 2;
            var selected = endReference switch
            {
                IEntity entity => entity.Select4(true, selection),
                Feature referenceFeature => referenceFeature.Select2(true, 2),
                _ => false
            };
            if (!selected)
            {
                throw new SwStepFailure("sw_hole_end_reference_selection_failed");
            }
        }
        // Every slot starts at -1.0; the seeding helpers treat that value as "not yet set", and
        // control slots are 1-based, so slot 0 or above 12 throws.
        var values = Enumerable.Repeat(-1.0, 12).ToArray();
        foreach (var control in definition.Controls)
        {
            values[control.Slot - 1] = NativeHoleValue(control.Value, control.Quantity);
        }
        // Applied after the controls, so LegacyType overrides any control that targets the
        // SketchID slot.
        if (definition.LegacyType.HasValue)
        {
            values[NativeHoleContracts.GetParameter(
                definition.GeneralTypeName,
                definition.LegacyTypeName,
                "SketchID").Slot - 1] = definition.LegacyType.Value;
        }
        var catalog = definition.Catalog;
        Driver? creatorDiameter = definition.Diameter;
        Driver? creatorDepth = definition.Depth;
        Driver? creatorLength = definition.Length;
        // Seeding runs before the creator drivers are reconciled with predecessor properties, and
        // each seeding helper fills only what the definition did not set.
        SeedNativeSlotProperties(definition, values);
        SeedNativeNearOnlyThroughDefaults(definition, values);
        SeedNativePlainThroughFitDefaults(definition, values);
        creatorDiameter = NativeSlotSeedDriver(definition, creatorDiameter, NativeBoreProperty(definition));
        creatorDepth = NativeSlotSeedDriver(definition, creatorDepth, NativeDepthProperty(definition));
        creatorLength = NativeSlotSeedDriver(definition, creatorLength, "Length");
        Feature feature;
        // The catalog route is used only when no creator-only input is present; the definition
        // object is released even if creation throws.
        if (catalog is not null && !requiresCreator)
        {
            var wizardDefinition = (IWizardHoleFeatureData2)_ctx.Fm.CreateDefinition(25);
            try
            {
                wizardDefinition.InitializeHole(
                    definition.GeneralType,
                    catalog.Standard,
                    catalog.FastenerType,
                    catalog.Size,
                    NativeCreatorEndCondition(definition));
                _ctx.Log("native Wizard definition initialized");
                feature = _ctx.Fm.CreateFeature(wizardDefinition)!;
                _ctx.Log($"native Wizard CreateFeature returned={(object)feature is not null}");
            }
            finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(wizardDefinition); }
        }
        else
        {
            // The end condition is narrowed with checked, so an out-of-range value throws instead
            // of wrapping, and auto-select is passed as true whenever scope bodies were resolved.
            feature = SwCom.Call<Feature>(() => _ctx.Fm.HoleWizard5(
                definition.GeneralType,
                catalog?.Standard ?? 0,
                catalog?.FastenerType ?? 0,
                catalog?.Size ?? "",
                checked((short)NativeCreatorEndCondition(definition)),
                NativeHoleValue(creatorDiameter, "length"),
                NativeHoleValue(creatorDepth, "length"),
                NativeHoleValue(creatorLength, "length"),
                values[0], values[1], values[2], values[3], values[4], values[5],
                values[6], values[7], values[8], values[9], values[10], values[11],
                definition.ThreadClass,
                reverse,
                definition.FeatureScope,
                definition.AutoSelect || scopeBodies.Count > 0,
                definition.AssemblyFeatureScope,
                definition.AutoSelectComponents,
                definition.PropagateFeatureToParts), "HoleWizard5(native contract)", _ctx.Log);
        }
        // A null feature from either route is reported together with the document's error
        // messages.
        if (feature is null)
        {
            throw new SwStepFailure("sw_hole_native_creator_refused: " + ReadErrorMessages());
        }
        // For slots, the created hole type must map back to the requested family, so a creator
        // that falls back to another family is rejected.
        if (nativeSlot)
        {
            var data = feature.GetDefinition() as IWizardHoleFeatureData2 ??
                throw new SwStepFailure("sw_hole_native_definition_missing");
            try
            {
                if (NativeHoleContracts.FamilyForHole(NativeHoleContracts.HoleTypeName(data.Type)) !=
                    definition.GeneralTypeName)
                {
                    throw new SwStepFailure("sw_hole_native_creator_family_mismatch");
                }
            }
            finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(data); }
        }

        // The per-step hole list is reset so that it holds only this feature.
        _stepHoleFeatures.Clear();
        _stepHoleFeatures.Add(feature);

        _sketches.SafeRename(feature, step.Name);
        // Owned positions attach by world position only; otherwise the source sketch points are
        // also passed.
        if (owned)
        {
            AttachOwnedNativeWizardLocations(feature, definition.OwnedPositions!, world);
        }
        else
        {
            AttachNativeWizardLocations(feature, points, world);
        }
        _ctx.Log("native Wizard locations attached");
        SelectNativeRemoveThreadType(feature, definition);
        ApplyNativeWizardProperties(
            feature,
            definition,
            reverse,
            endReferenceIdentity,
            resolveScopeSelection);
        // Classification is read back before drivers are bound, so a wrong hole type fails before
        // any dimensions are linked.
        CheckFeatureHealthy(feature);
        var readBack = feature.GetDefinition() as IWizardHoleFeatureData2 ??
            throw new SwStepFailure("sw_hole_native_definition_missing");
        try
        {
            if (definition.ExpectedHoleTypeValue.HasValue &&
                readBack.Type != definition.ExpectedHoleTypeValue.Value)
            {
                throw new SwStepFailure(
                    "sw_hole_native_classification_mismatch: expected=" +
                    definition.ExpectedHoleTypeValue.Value +
                    " actual=" + readBack.Type);
            }
        }
        finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(readBack); }
        // Bind after topology, native properties, and parent recall have settled. Every paired
        // driver uses one authored or equation-backed semantic value; evaluated mode retains its
        // proven geometric/property path without adding a fabricated dimension route.
        _ctx.Log("native Wizard binding drivers");
        // Drivers and profile dimensions are bound only in preserve mode.
        if (_ctx.ParameterMode == "preserve")
        {
            BindNativeWizardDrivers(step, feature, definition);
            BindNativeWizardProfileDimensions(step, feature, definition);
        }
        _ctx.Log("native Wizard drivers bound");
        // A failed forced rebuild aborts the step; health, readback, scope and slot frames are
        // then checked again on the rebuilt model.
        if (!_ctx.Doc.ForceRebuild3(false))
        {
            throw new SwStepFailure("sw_hole_native_rebuild_failed");
        }
        CheckFeatureHealthy(feature);
        VerifyNativeWizardReadback(feature, definition, reverse, world);
        if (scopeBodies.Count > 0)
        {
            VerifyNativeWizardScope(feature, resolveScopeSelection);
        }
        VerifyNativeWizardProfileDimensions(feature, definition);
        if (nativeSlot)
        {
            // Slot frames are checked against the authored frame's X axis.
            VerifyOwnedNativeSlotFrames(feature, sketch.Definition.Frame.X);
        }
        return feature;
    }

    /// <summary>
    /// Returns a function that re-resolves the scope bodies. Non-weldment parts, member-body scopes
    /// and empty scopes re-run the extrude scope resolution; weldments with feature-body scope
    /// instead snapshot the bodies owned by the producing features. That snapshot must match the
    /// probed bodies one for one by SameWeldObject. The _featuresByStep indexer throws if a
    /// producer step has no feature.
    /// </summary>
    Func<List<IBody2>> NativeWizardScopeResolver(
        ExtrudeDefinition scope,
        List<IBody2> preFeature,
        PlanStep step,
        PlanTolerances tolerances)
    {
        Func<List<IBody2>> current = () => ResolveExtrudeScopeBodies(
            scope,
            step,
            tolerances);

        if (preFeature.Count == 0 ||
            (scope.MemberBodies is { Length: > 0 }) ||
            !_ctx.Part.IsWeldment())
        {
            return current;
        }

        var producers = scope.FeatureBodies
            .Select(reference => _featuresByStep[reference.SourceStep])
            .ToList();
        Func<List<IBody2>> producerBodies = () => producers.SelectMany(_ctx.Owned.Snapshot).ToList();
        var snapshot = producerBodies();
        // A count mismatch, or any producer body with no matching probed body, means the weld
        // bodies cannot be tied to the scope.
        if (snapshot.Count != preFeature.Count ||
            Enumerable.Any(snapshot,
                body => !Enumerable.Any(preFeature, pre => SameWeldObject(pre, body))))
        {
            throw new SwStepFailure(
                "sw_hole_weldment_scope_body_identity_ambiguous: the producers' bodies are not the probed scope");
        }
        return producerBodies;
    }

    /// <summary>
    /// Opens selection access on the hole definition and requires feature scope to be on with
    /// auto-select off. It reads the scope bodies before and after re-resolving, and requires both
    /// readings to equal the probed set. The mode is checked again because resolving may change it.
    /// </summary>
    void VerifyNativeWizardScope(
        Feature feature,
        Func<List<IBody2>> resolveScope)
    {
        var data = feature.GetDefinition() as IWizardHoleFeatureData2 ??
            throw new SwStepFailure("sw_hole_native_definition_missing");
        bool selected = false;
        // Every returned scope entry must be an IBody2, or the readback is treated as invalid.
        List<IBody2> Selected()
        {
            var values = SwCom.Objs(data.FeatureScopeBodies);
            if (Enumerable.Any(values, body => body is not IBody2))
            {
                throw new SwStepFailure("sw_hole_native_scope_body_readback_invalid");
            }
            return values.Cast<IBody2>().ToList();
        }
        try
        {
            selected = data.AccessSelections(_ctx.Doc, null);
            if (!selected)
            {
                throw new SwStepFailure("sw_hole_native_selections_unavailable");
            }
            if (!data.FeatureScope || data.AutoSelect)
            {
                throw new SwStepFailure("sw_hole_native_scope_mode_mismatch");
            }
            var initial = Selected();
            var probed = resolveScope();
            var settled = Selected();
            if (!data.FeatureScope || data.AutoSelect)
            {
                throw new SwStepFailure("sw_hole_native_scope_mode_mismatch");
            }
            RequireSameScopeBodies(probed, initial, feature.Name);
            RequireSameScopeBodies(probed, settled, feature.Name);
            _ctx.Log(
                "native Wizard body scope readback confirmed " +
                probed.Count + " selected bodies");
        }
        finally
        {
            // Selection access is released only if it was granted; the COM object is always
            // released.
            if (selected) data.ReleaseSelectionAccess();
            System.Runtime.InteropServices.Marshal.ReleaseComObject(data);
        }
    }

    /// <summary>
    /// Face references resolve directly to a planar face. Other kinds look up the producing step by
    /// NodeId, where Single throws if none or several match. A plane returns the producer's
    /// feature, and a point returns its IRefPoint; any other kind or mismatch fails.
    /// </summary>
    object? ResolveNativeWizardEndReference(SwWizardEndReference? reference, BuildPlan plan)
    {
        if (reference is null)
        {
            return null;
        }
        if (reference.Kind == "face")
        {
            return _sketches.MatchPlanarFace(reference.Face!, "native hole end reference");
        }
        var producer = plan.Steps.Single(item => item.NodeId == reference.NodeId);
        if (!_featuresByStep.TryGetValue(producer.Index, out var feature) || feature is null)
        {
            throw new SwStepFailure("sw_hole_end_reference_not_native");
        }
        if (reference.Kind == "plane")
        {
            return feature;
        }
        if (reference.Kind == "point" &&
            feature.GetSpecificFeature2() is IRefPoint pointProxy)
        {
            return pointProxy;
        }
        throw new SwStepFailure("sw_hole_end_reference_identity_unavailable");
    }

    /// <summary>
    /// True only for HeadClearance on the counterbore and counterbore-slot families.
    /// </summary>
    static bool NativeCounterBoreHeadClearance(SwWizardHoleDefinition definition, string name) =>
        name == "HeadClearance" &&
        (definition.GeneralTypeName is "swWzdCounterBore" or "swWzdCounterBoreSlot");

    /// <summary>
    /// Qualifies a plain through-all hole for the fit path. It needs exactly the listed type, end
    /// condition and catalog values, no legacy type, end reference, profile dimension or
    /// countersink flag. It also needs one ScrewFit that is a whole number from 0 to 2 with no
    /// equation (1.0 passes, 1.5 fails truncation), and every countersink diameter must be a
    /// literal of zero or less.
    /// </summary>
    static bool NativePlainThroughFitQualified(SwWizardHoleDefinition definition)
    {
        if (definition is not
            {
                GeneralTypeName: "swWzdHole",
                ExpectedHoleTypeValue: 25,
                EndCondition: 1,
                CreatorEndCondition: 1,
                EndConditionName: "swEndCondThroughAll",
                Catalog: { Standard: 1, FastenerType: 40 },
                LegacyType: null,
                EndReference: null,
                ProfileDimensions.Length: 0,
                NearSideCountersink: not true,
                FarSideCountersink: not true,
                UnderHeadCountersink: not true
            })
        {
            return false;
        }
        var screwFit = definition.Controls.Where(control => control.Name == "ScrewFit").ToArray();
        if (screwFit.Length != 1 || screwFit[0].Value is not
            {
                Equation: null,
                Value: >= 0 and <= 2
            } fit ||
            fit.Value != Math.Truncate(fit.Value) ||
            double.IsNaN(fit.Value))
        {
            return false;
        }
        foreach (var control in definition.Controls.Concat(definition.Properties))
        {
            if (control.Name is "NearCounterSinkDiameter" or "FarCounterSinkDiameter" or
                "MidCounterSinkDiameter" or "UnderHeadCounterSinkDiameter")
            {
                if (control.Value is not
                    {
                        Equation: null,
                        Value: <= 0 and not double.NaN and not double.NegativeInfinity
                    })
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Only plain hole families that carry a ScrewFit control must qualify; other families pass
    /// untouched.
    /// </summary>
    static void RequireNativeWizardCreatorFitQualified(SwWizardHoleDefinition definition)
    {
        if (definition.GeneralTypeName is "swWzdHole" or "swWzdHoleSlot" &&
            definition.Controls.Any(control => control.Name == "ScrewFit") &&
            !NativePlainThroughFitQualified(definition))
        {
            throw new SwStepFailure("sw_hole_plain_fit_unqualified");
        }
    }

    /// <summary>
    /// For a qualified plain fit with no explicit FarCounterSinkDiameter, sets that slot to 0.0,
    /// but only if it is still at the -1.0 default.
    /// </summary>
    static void SeedNativePlainThroughFitDefaults(
        SwWizardHoleDefinition definition,
        double[] values)
    {
        if (!NativePlainThroughFitQualified(definition) ||
            definition.Controls.Concat(definition.Properties)
                .Any(control => control.Name == "FarCounterSinkDiameter"))
        {
            return;
        }
        var farSink = NativeHoleContracts.GetCreator(
                definition.GeneralTypeName,
                definition.LegacyTypeName).Parameters
            .Single(parameter => parameter.Name == "FarCounterSinkDiameter").Slot - 1;
        if (values[farSink] == -1.0)
        {
            values[farSink] = 0.0;
        }
    }

    /// <summary>
    /// Checks the created feature's readback for a plain fit: definition still qualified, the
    /// expected type and end condition, no countersinks, and HoleFit equal to the requested choice.
    /// </summary>
    static void ValidateNativePlainThroughFit(
        IWizardHoleFeatureData2 data,
        SwWizardHoleDefinition definition,
        int requested)
    {
        if (!NativePlainThroughFitQualified(definition))
        {
            throw new SwStepFailure("sw_hole_plain_fit_unqualified");
        }
        if (data.Type != 25 ||
            data.EndCondition != 1 ||
            data.NearSideCounterSink ||
            data.FarSideCounterSink ||
            data.UnderHeadCounterSink)
        {
            throw new SwStepFailure(
                "sw_hole_plain_fit_native_classification_mismatch");
        }
        if (data.HoleFit != requested)
        {
            throw new SwStepFailure("sw_hole_native_choice_mismatch: ScrewFit");
        }
    }

    /// <summary>
    /// True when the catalog initializer cannot express the definition: slots, no catalog,
    /// counterbore or countersink families, any countersink flag, or any controls unless they form
    /// the tap-through case.
    /// </summary>
    static bool NativeWizardRequiresCreator(
        SwWizardHoleDefinition definition,
        bool nativeSlot) =>
        nativeSlot ||
        definition.Catalog is null ||
        (definition.Controls.Length != 0 &&
            !NativeWizardCanInitializeTapThrough(definition)) ||
        definition.GeneralTypeName == "swWzdCounterBore" ||
        definition.GeneralTypeName == "swWzdCounterSink" ||
        definition.NearSideCountersink == true ||
        definition.FarSideCountersink == true ||
        definition.UnderHeadCountersink == true;

    /// <summary>
    /// Qualifies a catalog tap through-all with a cosmetic thread. It needs exactly one
    /// CosmeticThreadType of 1 and one ThreadEndCondition of 0, both without equations, no
    /// countersinks, and no TapType or other enumerated control.
    /// </summary>
    static bool NativeWizardCanInitializeTapThrough(
        SwWizardHoleDefinition definition)
    {
        if (definition.GeneralTypeName != "swWzdTap" ||
            definition.EndConditionName != "swEndCondThroughAll" ||
            definition.ExpectedHoleType != "swTapThruCosmeticThread" ||
            definition.Catalog is null ||
            definition.NearSideCountersink == true ||
            definition.FarSideCountersink == true ||
            definition.UnderHeadCountersink == true)
        {
            return false;
        }
        var cosmetic = definition.Controls
            .Where(control => control.Name == "CosmeticThreadType")
            .ToArray();
        var threadEnd = definition.Controls
            .Where(control => control.Name == "ThreadEndCondition")
            .ToArray();
        if (cosmetic.Length != 1 || threadEnd.Length != 1 ||
            cosmetic[0].Value.Value != 1.0 ||
            threadEnd[0].Value.Value != 0.0 ||
            cosmetic[0].Value.Equation is not null ||
            threadEnd[0].Value.Equation is not null)
        {
            return false;
        }
        // Any other remove-thread choice remains unqualified. It must not enter the Wizard
        // creator with a partial, fabricated definition.
        return !definition.Controls.Any(control =>
            control.Name == "TapType" ||
            control.EnumDomain is not null &&
            control.Name != "CosmeticThreadType" &&
            control.Name != "ThreadEndCondition");
    }

    /// <summary>
    /// Merges a creator driver with the predecessor property of the same name. If both exist they
    /// must agree in value and equation text, or the step fails; otherwise whichever is present
    /// wins. For example, creator null with predecessor 8.0 yields 8.0. SingleOrDefault throws on
    /// duplicate property names.
    /// </summary>
    static Driver? NativeSlotSeedDriver(
        SwWizardHoleDefinition definition,
        Driver? creator,
        string property)
    {
        var predecessor = definition.Properties
            .SingleOrDefault(item => item.Name == property)?.Value;
        if (creator is not null && predecessor is not null &&
            (creator.Value != predecessor.Value ||
             creator.Equation?.Text != predecessor.Equation?.Text))
        {
            throw new SwStepFailure(
                "sw_hole_conflicting_dimension_drivers: " + property);
        }
        return creator ?? predecessor;
    }
}
