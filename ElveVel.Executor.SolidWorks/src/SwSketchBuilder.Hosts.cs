using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Frame = ElveVel.Executor.Core.Frame;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwSketchBuilder
    {
        /// <summary>
        /// InsertReferencePoint type for the center of a selected face. The reference is only
        /// kept after its position reads back at the plan frame origin.
        /// </summary>
        const int FaceCenterReferencePointType = 4;

        /// <summary>A zero owned coordinate is first placed this far (mm) off the axis, so its
        /// dimension can be created before its equation drives it to zero.</summary>
        const double OwnedZeroStageMm = 1.0;

        /// <summary>
        /// Resolves the sketch host face from its probe and leaves it as the only selection, picked
        /// at its point nearest the plan origin, for InsertSketch. A probe that matches no single
        /// face falls back to the coplanar planar face nearest the plan origin (§12.1); without
        /// one the probe failure stands.
        /// </summary>
        void ResolveFaceHost(PlanStep step, FaceProbe probe, Frame frame, BuiltSketch built)
        {
            IFace2 face;
            try
            {
                face = MatchPlanarFace(probe, "sketch host face");
            }
            catch (SwStepFailure failure)
            {
                face = CoplanarFaceNearest(frame, frame.Origin);
                if (face is null) throw;
                string note = "host face probe did not resolve (" + failure.Message
                    + "); the coplanar planar face nearest the plan origin hosts the sketch";
                // Build resolves the host twice; the fallback is noted once.
                if (!built.Notes.Contains(note)) built.Notes.Add(note);
            }
            built.HostEntity = face;
            double[] pick = SwCom.Dbls(face.GetClosestPointOn(frame.Origin.X * MmToM, frame.Origin.Y * MmToM, frame.Origin.Z * MmToM));
            _ctx.Doc.ClearSelection2(true);
            SelectData data = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            data.Mark = 0;
            if (pick.Length >= 3)
            {
                data.X = pick[0];
                data.Y = pick[1];
                data.Z = pick[2];
            }
            if (!((IEntity)face).Select4(false, data))
                throw new SwStepFailure("sketch host face selection failed for " + step.Name);
        }

        /// <summary>
        /// For a fragile face host only: a reference point at the host face's center, kept as the
        /// sketch's face anchor target when it reads back at the plan frame origin (within
        /// 0.001 mm). Any failure removes what was created, leaves no reference and is noted; the
        /// diagonal anchor then applies.
        /// </summary>
        void TryCreateFaceCenterReference(PlanStep step, SketchDefinition def, BuiltSketch built)
        {
            if (!def.Host.Fragile || !(built.HostEntity is IFace2 face)) return;
            Feature point = null;
            try
            {
                _ctx.Doc.ClearSelection2(true);
                if (!((IEntity)face).Select4(false, null))
                {
                    built.Notes.Add("face center reference skipped: the host face could not be selected");
                    return;
                }
                object created = SwCom.Call(() => _ctx.Fm.InsertReferencePoint(FaceCenterReferencePointType, 0, 0.0, 1),
                    "InsertReferencePoint(face center)", _ctx.Log);
                point = SwCom.Objs(created).OfType<Feature>().FirstOrDefault();
                if (point is null)
                {
                    built.Notes.Add("face center reference not created: " + ReadErrorMessages());
                    return;
                }
                var reference = point.GetSpecificFeature2() as IRefPoint;
                var math = reference?.GetRefPoint() as IMathPoint;
                double[] at = SwCom.Dbls(math?.ArrayData);
                var centerMm = at.Length >= 3 ? new Vec3(at[0] * 1000.0, at[1] * 1000.0, at[2] * 1000.0) : (Vec3?)null;
                if (centerMm is null || centerMm.Value.DistanceTo(def.Frame.Origin) > MmToM)
                {
                    built.Notes.Add("face center reference discarded: it lies "
                        + (centerMm is null ? "at an unreadable position" : centerMm.Value.DistanceTo(def.Frame.Origin)
                            .ToString("0.######", CultureInfo.InvariantCulture) + " mm")
                        + " from the plan face origin");
                    DeleteReferencePoint(point);
                    return;
                }
                SafeRename(point, step.Name + "_face_center");
                built.FaceCenterReference = point;
                built.Notes.Add("verified native face center reference at the plan face origin");
            }
            catch (Exception e) when (!(e is SwExportFailure))
            {
                if (point != null && built.FaceCenterReference is null) DeleteReferencePoint(point);
                built.Notes.Add("face center reference failed (" + e.Message + "); the diagonal face anchor applies");
            }
            finally
            {
                _ctx.Doc.ClearSelection2(true);
            }
        }

        void DeleteReferencePoint(Feature point)
        {
            try
            {
                _ctx.Doc.ClearSelection2(true);
                if (point.Select2(false, 0)) _ctx.Doc.EditDelete();
            }
            catch (Exception e) { _ctx.Log("face center reference cleanup failed: " + e.Message); }
        }

        /// <summary>Makes a face-anchor sketch point coincident with the native face vertex it
        /// stands for.</summary>
        void CoincideAnchorPoint(BuiltSketch b, SketchPoint point, Vertex vertex, string what)
        {
            _ctx.Doc.ClearSelection2(true);
            SelectData sel = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            if (!point.Select4(false, sel) || !((IEntity)vertex).Select4(true, sel))
                throw new SwStepFailure(what + ": the point and its face vertex could not be selected together");
            try { _ctx.Doc.SketchAddConstraints("sgCOINCIDENT"); }
            catch (Exception e) { throw new SwStepFailure(what + " coincidence failed: " + e.Message); }
            finally { _ctx.Doc.ClearSelection2(true); }
            b.Notes.Add(what + " coincident with its native face vertex");
        }

        /// <summary>
        /// Writes a native hole wizard's owned locations into its own location sketch: the wizard's
        /// first point is reused and the others created, each coordinate is held by a dimension
        /// from the sketch origin whose magnitude comes from a named global helper equation, and
        /// every point is verified against its plan coordinates and model position.
        /// </summary>
        public BuiltSketch PopulateOwnedHolePositions(Feature sketchFeature, ISketch sketch, ISketchPoint first,
            SwOwnedHolePositions owned, Frame frame, Vec3[] modelPoints)
        {
            SketchDefinition definition = owned.Definition;
            if (definition.Entities.Length == 0 || modelPoints.Length != definition.Entities.Length)
                throw new SwStepFailure("sw_hole_owned_coordinate_count_mismatch");
            FrameMap map = NativeOwnedHoleFrames.Map(definition.Frame, frame);
            var built = new BuiltSketch
            {
                SketchFeature = sketchFeature,
                Definition = definition,
                ActualFrame = frame,
                Map = map,
            };
            // Helper names must not collide with a global variable the document already has.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _ctx.Eq.GetCount(); i++)
                if (_ctx.Eq.get_GlobalVariable(i) && SwInspector.DefinedName(_ctx.Eq.get_Equation(i)) is string defined)
                    names.Add(defined);
            var coordinates = new List<Tuple<SketchEntity, bool, Driver, Dimension>>();
            _ctx.Doc.ClearSelection2(true);
            if (!sketchFeature.Select2(false, 0))
                throw new SwStepFailure("sw_hole_owned_coordinate_sketch_unavailable");
            _ctx.Doc.EditSketch();
            try
            {
                for (int i = 0; i < definition.Entities.Length; i++)
                {
                    SketchEntity entity = definition.Entities[i];
                    Driver u = MappedOwnedCoordinateDriver(map, true, entity.X, entity.Y);
                    Driver v = MappedOwnedCoordinateDriver(map, false, entity.X, entity.Y);
                    double stagedU = OwnedCoordinateInitialValue(u, OwnedZeroStageMm);
                    double stagedV = OwnedCoordinateInitialValue(v, OwnedZeroStageMm);
                    SketchPoint point;
                    if (i == 0)
                    {
                        point = (SketchPoint)first;
                        if (!point.SetCoords(stagedU * MmToM, stagedV * MmToM, 0))
                            throw new SwStepFailure("sw_hole_owned_coordinate_point_edit_refused");
                    }
                    else
                    {
                        point = _ctx.Skm.CreatePoint(stagedU * MmToM, stagedV * MmToM, 0);
                        if (point == null) throw new SwStepFailure("sw_hole_owned_coordinate_point_creation_failed");
                    }
                    built.Points[entity.Id] = point;
                    foreach (bool xAxis in new[] { true, false })
                        coordinates.Add(Tuple.Create(entity, xAxis, xAxis ? u : v,
                            OwnedOriginDimension(point, xAxis, stagedU, stagedV)));
                }
            }
            finally
            {
                _ctx.Skm.InsertSketch(true);
                _ctx.Doc.ClearSelection2(true);
            }
            foreach (var coordinate in coordinates)
            {
                SketchEntity entity = coordinate.Item1;
                bool xAxis = coordinate.Item2;
                Driver driver = coordinate.Item3;
                Dimension dimension = coordinate.Item4;
                string helper = OwnedCoordinateHelperName(owned.NodeId, entity.Id, xAxis ? "x" : "y", names);
                string helperText = OwnedCoordinateMagnitudeEquation(helper, driver);
                string dimensionText = "\"" + EquationText.DimensionTarget(dimension.FullName) + "\" = \"" + helper + "\"";
                int helperIndex = SwCom.Call(() => _ctx.Eq.Add2(-1, helperText, false), "Eq.Add2(" + helper + ")", _ctx.Log);
                int dimensionIndex = SwCom.Call(() => _ctx.Eq.Add2(-1, dimensionText, false), "Eq.Add2(" + dimension.FullName + ")", _ctx.Log);
                SwCom.Call(() => _ctx.Eq.EvaluateAll(), "EvaluateAll(owned coordinate)", _ctx.Log);
                _ctx.Doc.EditRebuild3();
                RequireOwnedCoordinateEquation(_ctx.Eq, helperIndex, dimensionIndex, helperText, dimensionText, Math.Abs(driver.Value));
                SketchPoint point = built.Points[entity.Id];
                RequireOwnedCoordinateReadback(dimension.SystemValue, xAxis ? point.X : point.Y, driver.Value);
                built.Bindings.Add(new BindingRecord
                {
                    NodeId = owned.NodeId,
                    Role = "owned_position_" + (xAxis ? "x" : "y"),
                    Status = driver.IsLive ? "bound" : "literal",
                    Target = dimension.FullName,
                    EquationText = driver.IsLive ? driver.Equation.Text : null,
                });
            }
            VerifyOwnedHolePositions(built, modelPoints);
            return built;
        }

        /// <summary>A driving horizontal (x) or vertical (y) dimension from the sketch origin to
        /// the point, its text placed 8 mm off the point.</summary>
        Dimension OwnedOriginDimension(SketchPoint point, bool xAxis, double stagedU, double stagedV)
        {
            _ctx.Doc.ClearSelection2(true);
            SelectData sel = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            if (!point.Select4(false, sel)
                || (!_ctx.Ext.SelectByID2("Point1@Origin", "EXTSKETCHPOINT", 0, 0, 0, true, 0, null, 0)
                    && !_ctx.Ext.SelectByID2("Point1@Origin", "SKETCHPOINT", 0, 0, 0, true, 0, null, 0)))
                throw new SwStepFailure("sw_hole_owned_coordinate_selection_failed");
            object added = xAxis
                ? _ctx.Doc.AddHorizontalDimension2(stagedU * MmToM * 0.5, stagedV * MmToM - 0.008, 0)
                : _ctx.Doc.AddVerticalDimension2(stagedU * MmToM - 0.008, stagedV * MmToM * 0.5, 0);
            var display = added as DisplayDimension;
            Dimension dimension = display?.GetDimension2(0);
            if (dimension == null || dimension.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriving)
                throw new SwStepFailure("sw_hole_owned_coordinate_dimension_unavailable");
            _ctx.Doc.ClearSelection2(true);
            return dimension;
        }
    }
}
