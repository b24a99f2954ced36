/*
 * Builds datum planes for plan steps by first creating a native coordinate system and then
 * inserting a reference plane coincident with its XY plane. When any origin driver is live, the
 * coordinate system is anchored in a 3D sketch skeleton taken from a seed library feature: the
 * feature is inserted, dissolved, checked, and its six length dimensions are bound to equations.
 * Every native call is followed by a readback (feature type, dimension values, segment identity,
 * frame orientation), and any mismatch throws SwStepFailure. Each new feature is appended to the
 * caller's created list. The file also contains a predicate that decides whether an advanced hole
 * qualifies for live flat-bottom inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>Core lengths are mm, SolidWorks sketch coordinates are metres.</summary>
        private const double MmToM = 0.001;
        private const int MaxTreeEntries = 20000;
        private const int MaxSubFeatureDepth = 8;
        private const int RevolveScopeBodySelectionMark = 1;
        private const int ScopeBodySelectionMark = 8;

        /// <summary>
        /// Shared document context supplying the document, feature manager, extension, application,
        /// sketch manager and log used by every method below.
        /// </summary>
        private readonly SwDocContext _ctx;
        private readonly SwSketchBuilder _sketches;
        private int _loadErrors;

        /* ----------------------------------------------------- datum coordinate frames */

        private Feature BuildDatumFramePlane(PlanStep step, RefPlaneDefinition definition, List<Feature> createdFeatures)
        {
            // With a null list, the features created here are tracked only locally, so the caller
            // never sees them.
            List<Feature> created = createdFeatures ?? new List<Feature>();
            Driver[] origins = definition.OriginDrivers;
            // A datum origin needs exactly one driver per axis (x, y, z), in that order, because
            // later code indexes them as 0, 1 and 2.
            if (origins.Length != 3 || origins.Any(driver => driver == null)) throw new SwStepFailure("sw_datum_origin_drivers_invalid");
            // An equation that failed to bind as live cannot drive anything, so it is rejected
            // rather than silently replaced by its literal value.
            if (origins.Any(driver => driver.Equation != null && !driver.IsLive)) throw new SwStepFailure("sw_datum_origin_expression_unbound");
            Feature coordinate;
            // If even one axis is live, the whole origin goes through the dimension-driven
            // skeleton path; the literal path applies only when all three drivers are plain
            // values.
            if (origins.Any(driver => driver.IsLive))
            {
                coordinate = CreateDrivenDatumCoordinateSystem(step, definition.Frame, origins, created);
            }
            else
            {
                coordinate = CreateLiteralDatumCoordinateSystem(definition.Frame, step.Name + "_frame");
                created.Add(coordinate);
            }
            // The reference plane takes its reference from the current selection, so stale
            // selections must be cleared before the coordinate system's XY plane is selected.
            _ctx.Doc.ClearSelection2(true);
            _sketches.SelectCoordinateSystemXY(coordinate);
            object platformResult = SwCom.Call<object>(
                () => _ctx.Fm.InsertRefPlane((int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Coincident,
                    0d, 0, 0d, 0, 0d),
                "InsertRefPlane(datum coordinate XY)", _ctx.Log);
            // The insert call's return value is preferred, and the last added feature is the
            // fallback; the returned object must still be non-null and the resolved feature must
            // be a RefPlane.
            Feature plane = platformResult as Feature ?? _ctx.Ext.GetLastFeatureAdded() as Feature;
            if (platformResult == null || plane == null || plane.GetTypeName2() != "RefPlane")
                throw new SwStepFailure("sw_datum_coordinate_plane_creation_failed");
            created.Add(plane);
            _sketches.SafeRename(plane, step.Name);
            Frame? observed = _sketches.ReadPlaneFrame(plane);
            // The readback requires a parallel normal with the same sense and an origin on the
            // plane within 1e-6 mm, so a flipped normal counts as a failure even though the plane
            // itself is geometrically identical.
            if (!observed.HasValue || !PlaneFrames.Parallel(observed.Value.Z, definition.Frame.Z) ||
                !PlaneFrames.SameSense(observed.Value.Z, definition.Frame.Z) ||
                Math.Abs(PlaneFrames.OffsetMm(observed.Value, definition.Frame.Origin)) > 1e-6)
                throw new SwStepFailure("sw_datum_coordinate_plane_readback_mismatch");
            CheckFeatureHealthy(plane);
            // Registering the plane together with its coordinate system and origin drivers lets
            // later sketch steps place sketches on this datum.
            _sketches.KnownPlanes.Add(new SwSketchBuilder.PlaneEntry
            {
                Feature = plane,
                CoordinateSystem = coordinate,
                Frame = definition.Frame,
                StepIndex = step.Index,
                OriginDrivers = origins,
            });
            _planeOffsets[plane.Name] = null;
            RecordNote("datum lowered through a native coordinate system and its XY plane; native helper construction is retained separately on intake");
            _ctx.Doc.ClearSelection2(true);
            return plane;
        }

        /// <summary>
        /// Builds a coordinate system whose origin follows live equations by driving the lengths of
        /// a template skeleton chain. The order matters: set nominal lengths, rebuild, bind
        /// equations, rebuild, verify, and only then select origin and axes to create the
        /// coordinate system.
        /// </summary>
        private Feature CreateDrivenDatumCoordinateSystem(
            PlanStep step,
            Frame frame,
            Driver[] origins,
            List<Feature> created)
        {
            _ctx.Log("datum " + step.Name + " native skeleton template begin");
            Feature skeleton = InsertDatumTemplate(step, created, out Dimension[] dimensions, out SketchPoint origin);
            SketchSegment[] axes = DatumTemplateAxes(skeleton, frame, dimensions);
            // Each axis becomes a positive and a negative length, laid out as x+, x-, y+, y-, z+,
            // z-, which matches the order of NativeDatumTemplate.Roles and of the returned
            // dimensions.
            Driver[] sides = new Driver[6];
            for (int axis = 0; axis < 3; ++axis)
            {
                SignedDatumTranslation.Lengths lengths = SignedDatumTranslation.Split(origins[axis], 1d);
                sides[2 * axis] = lengths.Positive;
                sides[2 * axis + 1] = lengths.Negative;
            }
            for (int index = 0; index < sides.Length; ++index)
            {
                // Values are in mm and are converted to metres. The set must return 0 and the
                // value must read back within 1e-9 m; a length the dimension clamps or refuses
                // would otherwise move the origin without any warning.
                if (dimensions[index].SetSystemValue3(sides[index].Value * MmToM,
                        (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null) != 0 ||
                    Math.Abs(dimensions[index].SystemValue - sides[index].Value * MmToM) > 1e-9)
                    throw new SwStepFailure("sw_datum_skeleton_nominal_length_refused");
            }
            // The rebuild happens before equations are added, so binding starts from a geometry
            // that already sits at the nominal values.
            if (!_ctx.Doc.ForceRebuild3(false))
                throw new SwStepFailure("sw_datum_skeleton_nominal_rebuild_failed");
            for (int index = 0; index < sides.Length; ++index)
            {
                Driver side = sides[index];
                // The role name comes from the index. For example, index 3 gives axis "xyz"[1] =
                // 'y' and an odd index, so the role is "datum_origin_y_negative".
                string role = "datum_origin_" + "xyz"[index / 2] + (index % 2 == 0 ? "_positive" : "_negative");
                bool isLive = side.Equation != null;
                if (isLive && !AddEquationForDimension(dimensions[index], side.Equation.Text, role))
                    throw new SwStepFailure("sw_datum_driver_binding_failed: " + role);
                RecordBinding(step, role, isLive ? "bound" : "literal",
                    dimensions[index].FullName, side.Equation?.Text);
            }
            if (!_ctx.Doc.ForceRebuild3(false))
                throw new SwStepFailure("sw_datum_skeleton_bound_rebuild_failed");
            // After binding, each equation must evaluate to the same length that was set
            // nominally; a difference means the equation and the literal value disagree.
            for (int index = 0; index < sides.Length; ++index)
            {
                if (Math.Abs(dimensions[index].SystemValue - sides[index].Value * MmToM) > 1e-9)
                    throw new SwStepFailure("sw_datum_skeleton_bound_length_mismatch");
            }
            _ctx.Doc.ClearSelection2(true);
            ISelectionMgr selector = _ctx.Doc.SelectionManager as ISelectionMgr;
            SelectData point = selector.CreateSelectData();
            // Selection marks tell the coordinate system command what each entity is: mark 1 for
            // the origin point, 2 for the X axis and 4 for the Y axis.
            point.Mark = 1;
            if (origin == null || !((ISketchPoint)origin).Select4(false, point))
                throw new SwStepFailure("sw_datum_coordinate_origin_selection_failed");
            for (int index = 0; index < axes.Length; ++index)
            {
                SelectData chosen = selector.CreateSelectData();
                chosen.Mark = index == 0 ? 2 : 4;
                if (!((ISketchSegment)axes[index]).Select4(true, chosen))
                    throw new SwStepFailure("sw_datum_coordinate_axis_selection_failed");
            }
            Feature coordinate = _ctx.Fm.InsertCoordinateSystem(false, false, false);
            if (coordinate == null) throw new SwStepFailure("sw_datum_coordinate_creation_failed");
            created.Add(coordinate);
            _sketches.SafeRename(coordinate, step.Name + "_frame");
            _ctx.Doc.ClearSelection2(true);
            // The coordinate system is checked against the requested frame only after a rebuild,
            // so the check sees the positions the equations produce.
            if (!_ctx.Doc.ForceRebuild3(false) || !VerifyCoordinateSystem(coordinate, frame))
                throw new SwStepFailure("sw_datum_coordinate_readback_mismatch");
            CheckFeatureHealthy(coordinate);
            _ctx.Log("datum " + step.Name + " native skeleton template complete");
            return coordinate;
        }

        /// <summary>
        /// Collects the skeleton's six driving dimensions and returns them in role order. Each one
        /// must be owned by the skeleton, be driving, have a known role name, appear only once, and
        /// still hold its nominal template value.
        /// </summary>
        private Dimension[] ReadDatumTemplateDimensions(Feature skeleton)
        {
            Dictionary<string, Dimension> found = new Dictionary<string, Dimension>(StringComparer.Ordinal);
            IDisplayDimension display = skeleton.GetFirstDisplayDimension() as IDisplayDimension;
            while (display != null)
            {
                Dimension dimension = display.GetDimension2(0);
                if (dimension == null || dimension.GetType() != 0
                    || dimension.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriving
                    || _ctx.Sw.IsSame(dimension.GetFeatureOwner(), skeleton) != (int)swObjectEquality.swObjectSame)
                    throw new SwStepFailure("sw_datum_template_dimension_owner_or_type_mismatch");
                // FullName has the form "name@owner"; only the part before '@' is compared with
                // the role names.
                string name = dimension.FullName.Split('@')[0];
                int index = Array.IndexOf(NativeDatumTemplate.Roles, name);
                // Nominal template lengths in mm: even indices (the positive lengths) are 3, 4 and
                // 5, and odd indices (the negative lengths) are 1, which gives 0.003, 0.001,
                // 0.004, 0.001, 0.005, 0.001 m. An unknown role gets 0 but is rejected just below.
                double expected = (index >= 0 && index % 2 == 0 ? index / 2 + 3d
                    : index >= 0 ? 1d : 0d) * MmToM;
                if (index < 0 || found.ContainsKey(name) || double.IsNaN(dimension.SystemValue)
                    || double.IsInfinity(dimension.SystemValue) || Math.Abs(dimension.SystemValue - expected) > 1e-9)
                    throw new SwStepFailure("sw_datum_template_dimension_role_mismatch");
                found.Add(name, dimension);
                display = skeleton.GetNextDisplayDimension(display) as IDisplayDimension;
            }
            // Every role name is unique and checked, so a count of six means each role was found
            // exactly once; the lookup on the next line therefore cannot miss.
            if (found.Count != 6) throw new SwStepFailure("sw_datum_template_dimension_census_mismatch");
            return NativeDatumTemplate.Roles.Select(role => found[role]).ToArray();
        }

        /// <summary>
        /// Maps a sketch point to model coordinates in mm, using the inverse of the sketch's
        /// model-to-sketch transform and then scaling metres by 1e3.
        /// </summary>
        private Vec3 DatumTemplateWorld(SketchPoint point)
        {
            if (point == null) throw new SwStepFailure("sw_datum_template_endpoint_missing");
            double[] world = SwCom.Dbls(
                ((IMathPoint)((IMathPoint)((IMathUtility)_ctx.Sw.GetMathUtility()).CreatePoint(
                    new double[] { point.X, point.Y, point.Z }))
                    .MultiplyTransform(((IMathTransform)((ISketch)point.GetSketch()).ModelToSketchTransform).Inverse()))
                    .ArrayData);
            if (world.Length != 3 || world.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                throw new SwStepFailure("sw_datum_template_endpoint_invalid");
            return new Vec3(world[0] * 1e3, world[1] * 1e3, world[2] * 1e3);
        }

        /// <summary>
        /// Finds the line going from start to end (direction matters) within 1e-6 mm. More than one
        /// match always fails. When required is true, anything but exactly one match fails;
        /// otherwise the result is the single match or null.
        /// </summary>
        private SketchSegment FindDatumTemplateLine(ISketch sketch, Vec3 start, Vec3 end, bool required)
        {
            SketchSegment[] matches = SwCom.Objs(sketch.GetSketchSegments()).OfType<SketchSegment>().Where(segment =>
            {
                ISketchLine line = segment as ISketchLine;
                return line != null
                    && DatumTemplateWorld(line.GetStartPoint2() as SketchPoint).DistanceTo(start) < 1e-6
                    && DatumTemplateWorld(line.GetEndPoint2() as SketchPoint).DistanceTo(end) < 1e-6;
            }).ToArray();
            if (matches.Length > 1 || (required && matches.Length != 1))
                throw new SwStepFailure("sw_datum_template_segment_identity_mismatch");
            return matches.SingleOrDefault();
        }

        private Feature InsertDatumTemplate(
            PlanStep step,
            List<Feature> created,
            out Dimension[] dimensions,
            out SketchPoint origin)
        {
            // The template depends on the application revision, so an unsupported or unavailable
            // revision stops the step before anything is inserted.
            string revision = _ctx.Sw.RevisionNumber();
            if (!NativeDatumTemplate.SupportsRevision(revision))
                throw new SwStepFailure("sw_datum_template_requires_solidworks_2026: " + (revision ?? "unavailable"));
            string seed = _ctx.Exporter.DatumSeed();
            // An already-open seed document is refused; this keeps the finally block from closing
            // a document this method did not open.
            if (_ctx.Sw.GetOpenDocumentByName(seed) != null)
                throw new SwStepFailure("sw_datum_template_source_already_open");
            try
            {
                Feature carrier = null; int refPlanes = 0;
                // Only the first three reference planes in the tree are examined, and the carrier
                // is the one whose normal is parallel to Z and which passes through the origin.
                for (Feature feature = _ctx.Doc.FirstFeature() as Feature; feature != null && refPlanes < 3;
                    feature = feature.GetNextFeature() as Feature)
                {
                    if (feature.GetTypeName2() != "RefPlane") continue;
                    refPlanes++;
                    Frame? frame = _sketches.ReadPlaneFrame(feature);
                    if (frame.HasValue && PlaneFrames.Parallel(frame.Value.Z, new Vec3(0, 0, 1))
                        && Math.Abs(PlaneFrames.OffsetMm(frame.Value, new Vec3(0, 0, 0))) < 1e-6)
                    { carrier = feature; break; }
                }
                if (carrier == null) throw new SwStepFailure("sw_datum_template_global_xy_missing");
                ILibraryFeatureData data = (ILibraryFeatureData)_ctx.Fm.CreateDefinition(69);
                // The seed must initialise and need no external references, because only the
                // carrier plane is selected as placement.
                if (!data.Initialize(seed) || data.GetReferencesCount() != 0)
                    throw new SwStepFailure("sw_datum_template_initialize_failed");
                data.LinkToLibraryPart = false;
                _ctx.Doc.ClearSelection2(true);
                if (!carrier.Select2(false, 0))
                    throw new SwStepFailure("sw_datum_template_carrier_selection_failed");
                Feature template = _ctx.Fm.CreateFeature(data) as Feature;
                if (template == null) throw new SwStepFailure("sw_datum_template_insertion_failed");
                created.Add(template);
                List<Feature> skeletons = new List<Feature>();
                HashSet<string> seenRefs = new HashSet<string>(StringComparer.Ordinal);
                // The walk collects every 3D sketch under the inserted feature. It deduplicates by
                // persistent reference so that a sub-feature reachable twice is not counted twice.
                void Walk(Feature feature)
                {
                    string reference = Convert.ToBase64String((byte[])_ctx.Ext.GetPersistReference3(feature));
                    if (!seenRefs.Add(reference)) return;
                    if (feature.GetTypeName2() == "3DProfileFeature") skeletons.Add(feature);
                    for (Feature child = feature.GetFirstSubFeature() as Feature; child != null;
                        child = child.GetNextSubFeature() as Feature) Walk(child);
                }
                Walk(template);
                if (skeletons.Count != 1) throw new SwStepFailure("sw_datum_template_skeleton_census_mismatch");
                // The persistent reference is captured before the dissolve, because dissolving
                // removes the library feature and may replace the object handles under it.
                byte[] skeletonReference = (byte[])_ctx.Ext.GetPersistReference3(skeletons[0]);
                _ctx.Doc.ClearSelection2(true);
                if (!template.Select2(false, 0) || !_ctx.Doc.DissolveLibraryFeature())
                    throw new SwStepFailure("sw_datum_template_dissolve_failed");
                // Once dissolved, the library feature no longer exists, so it is removed from
                // created and the surviving skeleton is added in its place.
                created.Remove(template);
                object dissolved = _ctx.Ext.GetObjectByPersistReference3(skeletonReference, out int state);
                Feature skeleton = dissolved as Feature;
                if (state != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || skeleton == null
                    || skeleton.GetTypeName2() != "3DProfileFeature")
                    throw new SwStepFailure("sw_datum_template_skeleton_identity_changed");
                created.Add(skeleton);
                _sketches.SafeRename(skeleton, step.Name + "_frame_geometry");
                dimensions = ReadDatumTemplateDimensions(skeleton);
                ISketch sketch = (ISketch)skeleton.GetSpecificFeature2();
                if (!sketch.Is3D() || SwCom.Objs(sketch.GetSketchSegments()).Length != 9)
                    throw new SwStepFailure("sw_datum_template_segment_census_mismatch");
                // Traces the construction chain from the origin: +3 x, -1 x, +4 y, -1 y, +5 z, -1
                // z, giving points (3,0,0), (2,0,0), (2,4,0), (2,3,0), (2,3,5), (2,3,4) mm. Every
                // segment must exist exactly once and be construction geometry.
                Vec3 previous = new Vec3(0, 0, 0);
                for (int index = 0; index < 6; ++index)
                {
                    double signed = index % 2 == 0 ? index / 2 + 3d : -1d;
                    Vec3 direction = index / 2 == 0 ? new Vec3(signed, 0, 0)
                        : index / 2 == 1 ? new Vec3(0, signed, 0) : new Vec3(0, 0, signed);
                    Vec3 target = previous + direction;
                    if (!((ISketchSegment)FindDatumTemplateLine(sketch, previous, target, required: true))
                        .ConstructionGeometry)
                        throw new SwStepFailure("sw_datum_template_nonconstruction_segment");
                    previous = target;
                }
                // The last chain segment ends at (2,3,4) mm, and its end point is the point later
                // selected as the coordinate system origin.
                ISketchLine originLine = (ISketchLine)FindDatumTemplateLine(sketch,
                    new Vec3(2, 3, 5), new Vec3(2, 3, 4), required: true);
                origin = originLine.GetEndPoint2() as SketchPoint;
                CheckFeatureHealthy(skeleton);
                return skeleton;
            }
            finally
            {
                // Runs whether the insert succeeds or fails, so the seed document opened by the
                // library insert is closed either way.
                if (_ctx.Sw.GetOpenDocumentByName(seed) is IModelDoc2 seedDocument)
                    _ctx.Sw.CloseDoc(seedDocument.GetTitle());
                _ctx.Doc.ClearSelection2(true);
            }
        }

        /// <summary>
        /// Returns the X and Y axis lines of the skeleton: 10 mm construction lines from the origin
        /// along the frame's unit X and Y. Missing lines are drawn and fixed inside the skeleton's
        /// own 3D sketch, and a rebuild then confirms that the dimensions and lines keep their
        /// identity.
        /// </summary>
        private SketchSegment[] DatumTemplateAxes(
            Feature skeleton,
            Frame frame,
            Dimension[] dimensions)
        {
            ISketch sketch = skeleton.GetSpecificFeature2() as ISketch;
            Vec3[] expected =
            {
                10 * PlaneFrames.Unit(frame.X),
                10 * PlaneFrames.Unit(frame.Y)
            };
            Vec3 origin = new Vec3(0, 0, 0);
            SketchSegment[] axes = expected.Select(end => FindDatumTemplateLine(sketch, origin, end, false)).ToArray();
            // When both axis lines already exist, the sketch is not edited at all.
            if (axes.All(axis => axis != null)) return axes;
            if (!skeleton.Select2(false, 0)) throw new SwStepFailure("sw_datum_template_edit_selection_failed");
            _ctx.Doc.EditSketch();
            try
            {
                ISketch owned = _ctx.Doc.GetActiveSketch2() as ISketch;
                // Edits must land in the skeleton's sketch; if the active sketch is any other, a
                // new line would be placed in the wrong feature.
                if (owned == null || !owned.Is3D() || _ctx.Sw.IsSame((object)owned, (object)sketch) != (int)swObjectEquality.swObjectSame)
                    throw new SwStepFailure("sw_datum_template_owned_sketch_edit_mismatch");
                ISelectionMgr selector = _ctx.Doc.SelectionManager as ISelectionMgr;
                for (int index = 0; index < axes.Length; ++index)
                {
                    if (axes[index] != null) continue;
                    Vec3 target = expected[index];
                    // AddToDB is set only for the create call and reset in a finally block, so it
                    // cannot stay on after an exception.
                    _ctx.Skm.AddToDB = true;
                    try
                    {
                        axes[index] = _ctx.Skm.CreateLine(0, 0, 0,
                            target.X * MmToM, target.Y * MmToM, target.Z * MmToM);
                    }
                    finally { _ctx.Skm.AddToDB = false; }
                    if (axes[index] == null) throw new SwStepFailure("sw_datum_skeleton_frame_axis_creation_failed");
                    axes[index].ConstructionGeometry = true;
                    _ctx.Doc.ClearSelection2(true);
                    if (!axes[index].Select4(false, selector.CreateSelectData()))
                        throw new SwStepFailure("sw_datum_skeleton_frame_axis_selection_failed");
                    // The fixed constraint holds each new axis in place, so later changes to the
                    // skeleton's dimensions do not rotate the frame.
                    _ctx.Doc.SketchAddConstraints("sgFIXED");
                }
            }
            finally
            {
                _ctx.Skm.AddToDB = false;
                // Leaves 3D sketch edit mode; this sits in the finally block so that a failure
                // does not leave the document stuck in edit mode.
                _ctx.Skm.Insert3DSketch(true);
                _ctx.Doc.ClearSelection2(true);
            }
            if (!_ctx.Doc.ForceRebuild3(false))
                throw new SwStepFailure("sw_datum_template_orientation_rebuild_failed");
            // The dimensions from before the edit must still be the same objects, because
            // CreateDrivenDatumCoordinateSystem goes on setting and binding them.
            Dimension[] afterRollback = ReadDatumTemplateDimensions(skeleton);
            for (int index = 0; index < dimensions.Length; ++index)
            {
                if (_ctx.Sw.IsSame(dimensions[index], afterRollback[index]) != (int)swObjectEquality.swObjectSame)
                    throw new SwStepFailure("sw_datum_template_dimension_identity_changed");
            }
            for (int index = 0; index < axes.Length; ++index)
            {
                // Each created or found axis must be the unique line at its expected position
                // after the rebuild.
                if (_ctx.Sw.IsSame(axes[index],
                        FindDatumTemplateLine(sketch, origin, expected[index], required: true))
                    != (int)swObjectEquality.swObjectSame)
                    throw new SwStepFailure("sw_datum_template_frame_axis_readback_mismatch");
            }
            return axes;
        }

        /* ------------------------------------------------------- advanced hole wizard */

        private static bool AdvancedFlatLiveInputs(
            SwAdvancedHoleDefinition definition, SwAdvancedHoleElement element)
        {
            // Returns true only for a single near element that is this same element, is straight
            // with a flat bottom, has no drill point override or angle, has no depth-up-to-tip
            // setting, and has owned positions with exactly one entity.
            if (definition.Near.Length != 1 || !ReferenceEquals(definition.Near[0], element) ||
                !(element is SwAdvancedStraightElement flat) ||
                flat.ElementType != "swAdvWzdStraight" || flat.EndShape != "swEndShape_FlatBottom" ||
                flat.DrillPointAngleOverride || flat.DrillPointAngle != null ||
                definition.IsDepthUptoTip.HasValue || definition.OwnedPositions == null ||
                definition.OwnedPositions.Definition.Entities.Length != 1)
                return false;
            // Both diameter and blind depth must be present, and a driver that carries an equation
            // must be live; a plain literal value is accepted.
            return new[] { element.Diameter, element.BlindDepth }.All(driver =>
                driver != null && (driver.Equation == null || driver.IsLive));
        }
    }
}
