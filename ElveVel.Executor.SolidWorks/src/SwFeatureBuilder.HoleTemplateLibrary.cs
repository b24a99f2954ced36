/*
 * Inserts a hole wizard feature from a seed library feature and checks each SolidWorks object it
 * touches before using it, throwing SwStepFailure with a code string on the first mismatch.
 * InsertNativeHoleLibrary places and dissolves the library feature and returns the one hole wizard
 * it contained. The dimension, driver, renaming and location helpers each take such a wizard as
 * input. Objects are found again through persistent references after edits that can reshape the
 * feature tree, and COM definition objects are released in finally blocks. The 3D helpers hold a
 * wizard definition to a narrow accepted shape and prove each location point is coincident with a
 * face made by the plan step named as its producer.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using AutoMation = System.Windows.Automation;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;

namespace ElveVel.Executor.SolidWorks
{
    // Part、sketch、特徴を SolidWorks に書く層。
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>
        /// Fails if any requested global name is already taken in the equation manager, either as
        /// the name an equation defines or as a quoted reference on its right-hand side. For
        /// example, name D1 collides with an equation whose text after '=' contains "D1" in quotes,
        /// compared ignoring case.
        /// </summary>
        private static void RequireFreeSeedGlobals(IEquationMgr equations, IEnumerable<string> names)
        {
            // Every equation text is read once up front so each name is checked against the same
            // snapshot; a null text becomes empty so the checks below can run on it.
            List<string> existing = new List<string>();
            for (int index = 0; index < equations.GetCount(); index++)
            {
                existing.Add(equations.get_Equation(index) ?? "");
            }
            foreach (string name in names)
            {
                string quoted = "\"" + name + "\"";
                // When a text has no '=', IndexOf gives -1 and the substring starts at 0, so the
                // whole text is searched for the quoted name.
                if (existing.Any(text => string.Equals(
                    SwInspector.DefinedName(text),
                    name,
                    StringComparison.OrdinalIgnoreCase)
                    || text.Substring(text.IndexOf('=') + 1).IndexOf(
                        quoted,
                        StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    throw new SwStepFailure(
                        "sw_hole_template_global_collision: " + name);
                }
            }
        }

        /// <summary>
        /// Returns the renamed hole wizard and makes it the only entry in _stepHoleFeatures; any
        /// failure before that throws and leaves that list untouched.
        /// </summary>
        private Feature InsertNativeHoleLibrary(
            PlanStep step,
            NativeHoleTemplateSeed spec,
            string seed,
            BuiltSketch sourceSketch,
            Vec3 firstPoint)
        {
            ILibraryFeatureData definition =
                (ILibraryFeatureData)_ctx.Fm.CreateDefinition(
                    (int)swFeatureNameID_e.swFmLibraryFeature);
            // Initialize is given the seed string and must succeed before the definition can be
            // used to create anything.
            if (!definition.Initialize(seed))
            {
                throw new SwStepFailure("sw_hole_template_initialize_failed");
            }
            definition.LinkToLibraryPart = false;
            // The callback is handed to CreateLibraryFeature, which runs it at its own point; it
            // sets the definition's no-selection mode through NativeHoleLocator3DRetry.
            Feature feature = CreateLibraryFeature(definition, () =>
            {
                NativeHoleLocator3DRetry.ApplyNoSelectionMode(
                    definition,
                    NativeHoleLocator3DRetry.NoSelectionMode());
            });
            if (feature == null)
            {
                throw new SwStepFailure(
                    "sw_hole_template_create_failed: " + LibraryInsertDiagnostics());
            }
            List<Feature> wizards = new List<Feature>();
            // Every feature reached by ForFeatures from the new library feature is checked, and
            // only those of type HoleWzd are kept.
            ForFeatures(feature, candidate =>
            {
                if (candidate.GetTypeName2() == "HoleWzd")
                {
                    wizards.Add(candidate);
                }
            });
            // Zero or several wizards make the owner unclear, so exactly one is required.
            if (wizards.Count != 1)
            {
                throw new SwStepFailure("sw_hole_template_owner_ambiguous");
            }
            // The wizard's persistent reference is taken before the dissolve so it can be found
            // again afterwards by identity instead of through the object read from the library
            // feature.
            byte[] ownerReference = _ctx.Ext.GetPersistReference3(wizards[0]) as byte[];
            if (ownerReference == null || ownerReference.Length == 0)
            {
                throw new SwStepFailure("sw_hole_template_owner_identity_missing");
            }
            // Selection is cleared first so the dissolve acts only on the library feature selected
            // on the next line.
            _ctx.Doc.ClearSelection2(true);
            if (!feature.Select2(false, 0) || !_ctx.Doc.DissolveLibraryFeature())
            {
                throw new SwStepFailure("sw_hole_template_dissolve_failed");
            }
            object resolved = _ctx.Ext.GetObjectByPersistReference3(
                ownerReference,
                out int resolution);
            // Anything other than an Ok resolution state is treated as a missing owner, even if an
            // object came back.
            Feature owner = resolution == (int)swPersistReferencedObjectStates_e
                .swPersistReferencedObject_Ok ? resolved as Feature : null;
            if (owner == null || owner.GetTypeName2() != "HoleWzd")
            {
                throw new SwStepFailure("sw_hole_template_owner_changed");
            }
            IWizardHoleFeatureData2 wizard = owner.GetDefinition()
                as IWizardHoleFeatureData2;
            if (wizard == null)
            {
                throw new SwStepFailure("sw_hole_template_definition_missing");
            }
            try
            {
                // The wizard's hole type must equal spec.ActualType; the definition is released
                // whether this check passes or throws.
                if (wizard.Type != spec.ActualType)
                {
                    throw new SwStepFailure(
                        "sw_hole_template_seed_classification_mismatch");
                }
            }
            finally
            {
                Marshal.ReleaseComObject(wizard);
            }
            _sketches.SafeRename(owner, step.Name);
            _stepHoleFeatures.Clear();
            _stepHoleFeatures.Add(owner);
            return owner;
        }

        /// <summary>
        /// Fails unless the dimension exists, has a feature owner, and has the parameter type the
        /// code selects by whether mapping.Quantity is "angle". Its owner must also be a direct
        /// sub-feature of the wizard and be a ProfileFeature; the role is added to the failure
        /// code.
        /// </summary>
        private void RequireNativeHoleTemplateDimension(
            Feature wizard,
            IDimension dimension,
            NativeHoleTemplateDimension mapping)
        {
            Feature owner = dimension?.GetFeatureOwner();
            if (owner == null || dimension.GetType() != (mapping.Quantity == "angle"
                ? (int)swDimensionParamType_e.swDimensionParamTypeDoubleLinear
                : (int)swDimensionParamType_e.swDimensionParamTypeUnknown))
            {
                throw new SwStepFailure(
                    "sw_hole_template_dimension_owner_missing: " + mapping.Role);
            }
            bool descendant = false;
            // Only direct sub-features are walked; the loop keeps going after a match, which does
            // not change the result.
            for (Feature child = wizard.GetFirstSubFeature() as Feature;
                child != null;
                child = child.GetNextSubFeature() as Feature)
            {
                if (_ctx.Sw.IsSame(child, owner) == (int)swObjectEquality.swObjectSame)
                {
                    descendant = true;
                }
            }
            if (!descendant || owner.GetTypeName2() != "ProfileFeature")
            {
                throw new SwStepFailure(
                    "sw_hole_template_dimension_owner_mismatch: " + mapping.Role);
            }
        }

        /// <summary>
        /// For each mapped role, checks that the dimension's value and its equations match the
        /// driver. A literal driver must have no equation aimed at the dimension, and a live driver
        /// must have exactly one enabled equation whose right side is the driver's text wrapped in
        /// parentheses.
        /// </summary>
        private void VerifyNativeHoleTemplateDrivers(
            Feature wizard,
            NativeHoleTemplateSeed spec,
            IDictionary<string, Driver> drivers,
            IDictionary<string, IDimension> dimensions)
        {
            // Disabled flags are read only when some driver is live; the array is indexed only on
            // the live path, so it stays null otherwise.
            bool[] disabled = drivers.Values.Any(driver => driver.IsLive)
                ? SwEquationStates.ReadDisabled(_ctx.Eq)
                : null;
            foreach (NativeHoleTemplateDimension mapping in spec.Dimensions)
            {
                // Both dictionary indexers throw KeyNotFoundException when a role from
                // spec.Dimensions is missing.
                Driver driver = drivers[mapping.Role];
                IDimension dimension = dimensions[mapping.Role];
                RequireNativeHoleTemplateDimension(wizard, dimension, mapping);
                double actual = dimension.SystemValue;
                // NaN and infinity fail explicitly, and any other value must lie within 1E-09 of
                // what NativeHoleValue gives for the driver and quantity.
                if (double.IsNaN(actual) || double.IsInfinity(actual)
                    || Math.Abs(actual - NativeHoleValue(driver, mapping.Quantity))
                    > 1E-09)
                {
                    throw new SwStepFailure(
                        "sw_hole_template_dimension_readback_mismatch: " + mapping.Role);
                }
                List<int> indices = EquationRollback.IndicesFor(
                    EquationTexts(),
                    EquationText.DimensionTarget(dimension.FullName));
                if (!driver.IsLive)
                {
                    if (indices.Count != 0)
                    {
                        throw new SwStepFailure(
                            "sw_hole_template_literal_equation_removal_failed");
                    }
                    continue;
                }
                // Example: with driver text W*2, the trimmed text after the first '=' must read
                // exactly (W*2); two matching equations, a disabled one, or W*2 without
                // parentheses all fail.
                if (indices.Count != 1 || disabled[indices[0]]
                    || _ctx.Eq.get_Equation(indices[0]).Substring(
                        _ctx.Eq.get_Equation(indices[0]).IndexOf('=') + 1).Trim()
                        != "(" + driver.Equation.Text + ")")
                {
                    throw new SwStepFailure(
                        "sw_hole_template_live_equation_readback_mismatch: "
                        + mapping.Role);
                }
            }
        }

        /// <summary>
        /// Names the wizard's ProfileFeature sub-features prefix_profile_1, prefix_profile_2 and so
        /// on, in sub-feature order. Renaming happens only after the walk ends, and each feature is
        /// found again through its persistent reference.
        /// </summary>
        private void RenameNativeHoleTemplateChildren(Feature wizard, string prefix)
        {
            List<Tuple<byte[], string>> children = new List<Tuple<byte[], string>>();
            int profileIndex = 0;
            for (Feature child = wizard.GetFirstSubFeature() as Feature;
                child != null;
                child = child.GetNextSubFeature() as Feature)
            {
                if (child.GetTypeName2() == "ProfileFeature")
                {
                    string baseName = prefix + "_profile_" + (++profileIndex).ToString();
                    string name = baseName;
                    // A taken name gets a numeric suffix starting at 2: if H_profile_1 is used,
                    // H_profile_1_2 is tried, then H_profile_1_3.
                    for (int suffix = 2; _ctx.Fm.IsNameUsed(
                        (int)swNameType_e.swFeatureName,
                        name); suffix++)
                    {
                        name = baseName + "_" + suffix.ToString(
                            CultureInfo.InvariantCulture);
                    }
                    children.Add(Tuple.Create(
                        _ctx.Ext.GetPersistReference3(child) as byte[],
                        name));
                }
            }
            foreach (var child in children)
            {
                object resolved = _ctx.Ext.GetObjectByPersistReference3(
                    child.Item1,
                    out int resolution);
                Feature feature = resolution == (int)swPersistReferencedObjectStates_e
                    .swPersistReferencedObject_Ok ? resolved as Feature : null;
                if (feature == null)
                {
                    throw new SwStepFailure("sw_hole_template_child_identity_missing");
                }
                // The name is read back after assignment, because a refused rename would otherwise
                // go unnoticed.
                feature.Name = child.Item2;
                if (feature.Name != child.Item2)
                {
                    throw new SwStepFailure("sw_hole_template_child_rename_refused");
                }
            }
        }

        /// <summary>
        /// Rebinds the wizard's location sketch so that it has one point per source point, each
        /// placed at the matching model point and made coincident with that source point. Surplus
        /// seed points are deleted and missing ones are created.
        /// </summary>
        private void AttachNativeHoleTemplateLocations(
            Feature wizard,
            SketchPoint[] source,
            Vec3[] modelPoints,
            int seedPointCount)
        {
            ISketch sketch;
            // Source and model points pair up by index, so both arrays must be non-empty, equal in
            // length, and free of null source points.
            if (source == null || modelPoints == null || source.Length == 0
                || source.Length != modelPoints.Length
                || source.Any(point => point == null))
            {
                throw new SwStepFailure(
                    "sw_hole_template_source_point_census_mismatch");
            }
            IWizardHoleFeatureData2 definition = wizard.GetDefinition()
                as IWizardHoleFeatureData2;
            if (definition == null)
            {
                throw new SwStepFailure("sw_hole_template_definition_missing");
            }
            ISketchPoint[] points;
            try
            {
                // Seed points are read only while selection access is open; it is released in
                // finally before the definition itself is released.
                if (!definition.AccessSelections(_ctx.Doc, null))
                {
                    throw new SwStepFailure("sw_hole_template_location_access_failed");
                }
                try
                {
                    points = SwCom.Objs(definition.GetSketchPoints())
                        .OfType<ISketchPoint>().ToArray();
                    // The seed point count must equal seedPointCount, and every point must lie in
                    // the same sketch, which becomes the sketch to edit.
                    if (points.Length != seedPointCount || points.Length == 0)
                    {
                        throw new SwStepFailure("sw_hole_template_seed_positions_changed");
                    }
                    sketch = points[0].GetSketch();
                    if (sketch == null || points.Any(
                        point => _ctx.Sw.IsSame(point.GetSketch(), sketch)
                            != (int)swObjectEquality.swObjectSame))
                    {
                        throw new SwStepFailure(
                            "sw_hole_template_location_identity_missing");
                    }
                }
                finally
                {
                    definition.ReleaseSelectionAccess();
                }
            }
            finally
            {
                Marshal.ReleaseComObject(definition);
            }
            // The sketch is edited through the one sub-feature whose specific feature is that
            // sketch.
            List<Feature> locators = new List<Feature>();
            for (Feature child = wizard.GetFirstSubFeature() as Feature;
                child != null;
                child = child.GetNextSubFeature() as Feature)
            {
                ISketch owned = child.GetSpecificFeature2() as ISketch;
                if (owned != null && _ctx.Sw.IsSame(owned, sketch)
                    == (int)swObjectEquality.swObjectSame)
                {
                    locators.Add(child);
                }
            }
            _ctx.Doc.ClearSelection2(true);
            if (locators.Count != 1 || !locators[0].Select2(false, 0))
            {
                throw new SwStepFailure(
                    "sw_hole_template_location_identity_missing");
            }
            _ctx.Doc.EditSketch();
            try
            {
                // All relations are removed first so the seed points can be moved freely, and the
                // sketch must then report none left.
                sketch.RelationManager.DeleteAllRelations();
                if (SwCom.Objs(sketch.RelationManager.GetRelations(0))
                    .Length != 0)
                {
                    throw new SwStepFailure(
                        "sw_hole_template_location_detach_refused");
                }
                // Surplus points are deleted from the highest index down. Example: 3 seed points
                // and 2 source points delete index 2 only, while points 0 and 1 are reused.
                for (int index = points.Length - 1; index >= source.Length; index--)
                {
                    _ctx.Doc.ClearSelection2(true);
                    if (!points[index].Select2(false, 0))
                    {
                        throw new SwStepFailure(
                            "sw_hole_template_surplus_point_selection_failed");
                    }
                    _ctx.Doc.EditDelete();
                }
                IMathUtility math = _ctx.Sw.GetMathUtility();
                for (int index = 0; index < source.Length; index++)
                {
                    Vec3 point = modelPoints[index];
                    // The model point is scaled by MmToM and mapped through the sketch's
                    // model-to-sketch transform, giving the local coordinates used to set or
                    // create the point.
                    double[] local = SwCom.Dbls(((IMathPoint)((IMathPoint)((IMathPoint)math
                        .CreatePoint(new[]
                        {
                            point.X * MmToM, point.Y * MmToM, point.Z * MmToM
                        })).MultiplyTransform(sketch.ModelToSketchTransform))).ArrayData);
                    // Seed points are reused where they exist; with 1 seed point and 3 source
                    // points, indices 1 and 2 get new points.
                    ISketchPoint target = index < points.Length
                        ? points[index]
                        : _ctx.Skm.CreatePoint(local[0], local[1], local[2]);
                    if (target == null || !target.SetCoords(
                        local[0],
                        local[1],
                        local[2]))
                    {
                        throw new SwStepFailure("sw_hole_template_point_edit_failed");
                    }
                    _ctx.Doc.ClearSelection2(true);
                    // The target is selected first and the source point is appended to that
                    // selection, so the coincident constraint joins exactly these two.
                    if (!target.Select4(false, null)
                        || !source[index].Select4(true, null))
                    {
                        throw new SwStepFailure(
                            "sw_hole_template_source_point_selection_failed");
                    }
                    _ctx.Doc.SketchAddConstraints("sgCOINCIDENT");
                }
                _ctx.Doc.ClearSelection2(true);
            }
            finally
            {
                // Sketch editing is closed even when a step above throws.
                _ctx.Skm.InsertSketch(true);
            }
        }

        /// <summary>
        /// Accepts only a plain blind hole with at least one owned 3D position, literal
        /// coordinates, and one coincident relation per point on a cylinder face. Some cases are
        /// tested earlier than the combined check so they fail with a more specific code.
        /// </summary>
        private static void RequireNativeWizard3D(SwWizardHoleDefinition definition)
        {
            SwOwnedHolePositions3D owned = definition.OwnedPositions3D;
            if (owned == null)
            {
                throw new SwStepFailure("sw_hole_3d_state_unqualified");
            }
            if (!definition.AutoSelectComponents)
            {
                throw new SwStepFailure(
                    "sw_hole_3d_component_scope_flag_unqualified");
            }
            if (definition.AutoSelect)
            {
                throw new SwStepFailure("sw_hole_3d_scope_flag_unqualified");
            }
            if (owned.Points.Any(point => point.X?.Equation != null
                || point.Y?.Equation != null || point.Z?.Equation != null))
            {
                throw new SwStepFailure("sw_hole_3d_live_coordinates_unqualified");
            }
            // Countersink flags fail only when they are exactly true, so null passes; controls
            // other than DrillAngle, and properties other than diameter, depth and drill angle,
            // fail.
            if (owned == null || definition.OwnedPositions != null
                || definition.Positions == null
                || definition.GeneralTypeName != "swWzdHole"
                || definition.ExpectedHoleType != "swHoleBlind"
                || definition.EndConditionName != "swEndCondBlind"
                || definition.Catalog == null
                || definition.ReverseDirection || definition.EndReference != null
                || definition.Length != null || definition.FeatureScope
                || definition.AutoSelect || definition.AssemblyFeatureScope
                || definition.PropagateFeatureToParts
                || definition.FeatureBodies.Length != 0
                || definition.MemberBodies.Length != 0
                || definition.NearSideCountersink == true
                || definition.FarSideCountersink == true
                || definition.UnderHeadCountersink == true
                || definition.ProfileDimensions.Length != 0
                || !string.IsNullOrEmpty(definition.ThreadClass)
                || owned.Points.Length == 0
                || owned.Points.Any(point => point.X == null || point.Y == null
                    || point.Z == null || point.X.Equation != null
                    || point.Y.Equation != null || point.Z.Equation != null)
                || owned.Relations.Length != owned.Points.Length
                || owned.Points.Any(point => owned.Relations.Count(relation =>
                    relation.PointId == point.Id) != 1)
                || owned.Relations.Any(relation => relation.Kind != "coincident"
                    || relation.Face.SurfaceKind != "cylinder")
                || definition.Controls.Any(control => control.Name != "DrillAngle")
                || definition.Properties.Any(property => property.Name
                    != "HoleDiameter" && property.Name != "HoleDepth"
                    && property.Name != "DrillAngle"))
            {
                throw new SwStepFailure("sw_hole_3d_state_unqualified");
            }
            // Count includes the point itself, so a count above 1 means another point lies within
            // 1e-5 of it. Coordinates are known non-null here because the combined check above has
            // already passed.
            if (owned.Points.Any(point => owned.Points.Count(other =>
                Model3D(point).DistanceTo(Model3D(other)) <= 1e-5) != 1))
            {
                throw new SwStepFailure("sw_hole_3d_coincident_locations_unqualified");
            }
        }

        private static Vec3 Model3D(SwOwnedHolePoint3D point)
        {
            return new Vec3(point.X.Value, point.Y.Value, point.Z.Value);
        }

        /// <summary>
        /// Returns an entity's persistent reference only after a round trip proves it: the
        /// reference must resolve with an Ok state to a non-null object whose own reference is the
        /// same persistent ID.
        /// </summary>
        private byte[] Native3DReference(object entity)
        {
            byte[] trace = _ctx.Doc.Extension.GetPersistReference3(entity) as byte[];
            if (trace == null || trace.Length == 0)
            {
                throw new SwStepFailure(
                    "sw_hole_3d_entity_identity_unavailable");
            }
            object resolved = _ctx.Doc.Extension.GetObjectByPersistReference3(
                trace,
                out int state);
            if (state != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok
                || resolved == null || _ctx.Doc.Extension.IsSamePersistentID(
                    trace, _ctx.Doc.Extension.GetPersistReference3(resolved)) != 1)
            {
                throw new SwStepFailure(
                    "sw_hole_3d_entity_identity_unproved");
            }
            return trace;
        }

        private IFace2 ResolveNative3DSupport(
            SwOwnedHoleCoincident3D relation,
            Vec3 point,
            BuildPlan plan)
        {
            // Single throws InvalidOperationException unless exactly one plan step has the
            // relation's producer node id.
            PlanStep producer = plan.Steps.Single(step =>
                step.NodeId == relation.ProducerNodeId);
            // The producer step must have a non-null feature recorded under its index.
            if (!_featuresByStep.TryGetValue(producer.Index, out Feature
                expected) || expected == null)
            {
                throw new SwStepFailure(
                    "sw_hole_3d_support_producer_not_native");
            }
            IFace2 face = NativeWizard3DSupport.Match(
                _ctx.Sw,
                _ctx.Doc,
                relation.Face,
                point);
            IFeature actual = face.GetFeature() as IFeature;
            // The matched face's owning feature must share a persistent ID with the producer's
            // feature, and both IDs are round-trip checked by Native3DReference.
            if (actual == null
                || _ctx.Doc.Extension.IsSamePersistentID(
                    Native3DReference(expected), Native3DReference(actual)) != 1)
            {
                throw new SwStepFailure(
                    "sw_hole_3d_support_producer_mismatch");
            }
            return face;
        }

        /// <summary>
        /// Proves the location point has exactly one relation, a coincident one, whose definition
        /// holds just this point (in the locator sketch) and the given support face, both matched
        /// by persistent ID.
        /// </summary>
        private void RequireNative3DRelation(
            ISketchPoint point,
            IFace2 support,
            ISketch locator)
        {
            object[] directRelations = SwCom.Objs(point.GetRelations());
            // Both the relation array and the relation count must report exactly one relation.
            ISketchRelation relation = directRelations.Length == 1
                && point.GetRelationsCount() == 1
                ? directRelations[0] as ISketchRelation
                : null;
            if (relation == null || relation.GetRelationType() != (int)
                    swConstraintType_e.swConstraintType_COINCIDENT)
            {
                throw new SwStepFailure(
                    "sw_hole_3d_native_coincident_relation_unproved");
            }
            object[] definition = SwCom.Objs(relation.GetDefinitionEntities2());
            ISketchPoint[] entities = definition.OfType<ISketchPoint>().ToArray();
            IFace2[] faces = definition.OfType<IFace2>().ToArray();
            if (definition.Length != 2 || entities.Length != 1
                || faces.Length != 1 || _ctx.Sw.IsSame(
                    entities[0].GetSketch(), locator)
                    != (int)swObjectEquality.swObjectSame
                || _ctx.Doc.Extension.IsSamePersistentID(
                    Native3DReference(point), Native3DReference(entities[0]))
                    != 1
                || _ctx.Doc.Extension.IsSamePersistentID(
                    Native3DReference(support), Native3DReference(faces[0]))
                    != 1)
            {
                throw new SwStepFailure(
                    "sw_hole_3d_native_relation_targets_differ");
            }
        }
    }
}
