/*
 * Extends SwFeatureBuilder with three jobs: placing a copy of a profile sketch on a new datum
 * plane, replaying a linear pattern of an additive revolve or extrude as separate native features
 * (each with its own plane, sketch and feature), and adding a sheet-metal tab to the existing
 * sheet-metal body. New sketches are stored in _sketchesByNode, and their bindings are passed to
 * the exporter. CanReplayLinearPattern is the gate for ReplayLinearPattern, which assumes its
 * conditions hold. BuildSheetTab clears _stepSheetFeatures, checks the single sheet body before
 * and after insertion, and fills the list. TakeStepSheetFeatures then hands the list out and
 * empties it.
 */
using ElveVel.Executor.Core;
using SWCONST = global::SolidWorks.Interop.swconst;
using SW = global::SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwFeatureBuilder
    {
        //
        // Profile-plane placement
        //

        /// <summary>
        /// Builds a fresh placed-plane profile: a datum plane at the origin's
        /// height along the original frame normal, and a copy of the original
        /// sketch on it, with a radius dimension added for every undimensioned circle.
        /// </summary>
        private ProfileRef BuildPlacedProfile(
            PlanStep owner,
            BuiltSketch original,
            string[] entityIds,
            Driver[] origin,
            string suffix)
        {
            // Node ids are built by joining with "~": owner "n1" with suffix "start" gives
            // "n1~start", and the plane becomes "n1~start~plane".
            string profileNodeId = owner.NodeId + "~" + suffix;
            Frame frame = original.Definition.Frame;
            // Only the origin component on the frame-normal axis is kept, and the other two become
            // zero. If AxisIndex gives 2 for origin values (5, 7, 12), the frame origin is (0, 0,
            // 12). The in-plane part is carried by shifting the sketch entities instead.
            int originIndex = PlaneFrames.AxisIndex(frame.Z);
            double[] prefixOrigin = new double[3];
            prefixOrigin[originIndex] = origin[originIndex].Value;
            frame.Origin = new Vec3(prefixOrigin[0], prefixOrigin[1], prefixOrigin[2]);
            // The plane receives the origin Driver for that axis as its Offset, not just its
            // number, so its height stays driven.
            BuildRefPlane(
                new PlanStep
                {
                    Index = owner.Index,
                    NodeId = profileNodeId + "~plane",
                    Name = owner.Name + "_" + suffix + "_plane",
                },
                new RefPlaneDefinition
                {
                    Frame = frame,
                    Offset = origin[originIndex],
                },
                null);
            // u and v are what Project returns for the origin against the frame X and Y axes.
            // Shift then moves each entity by them, so the geometry keeps its place while the
            // frame origin lies on the normal axis.
            var shift = new SketchOffsetClosure { origin = origin }; shift.u = shift.Project(frame.X); shift.v = shift.Project(frame.Y);

            var entities = original.Definition.Entities.Select(shift.Shift).ToArray();
            var dimensions = original.Definition.Dimensions.ToList();
            // Circles that already have a radius dimension targeting them are left alone. The rest
            // get one, valued at the circle's own radius and given the id "<circleId>_radius".
            // Other dimension kinds are copied unchanged.
            foreach (var circle in entities.Where(e => e.Type == "circle"))
            {
                if (dimensions.Any(d => d.Type == "radius" && d.TargetId == circle.Id)) continue;
                dimensions.Add(new SketchDimension
                {
                    Id = circle.Id + "_radius",
                    Type = "radius",
                    TargetId = circle.Id,
                    Value = circle.Radius,
                });
            }
            var definition = new SketchDefinition
            {
                Frame = frame,
                Host = new SketchHost { Kind = "graph_datum" },
                Entities = entities,
                Dimensions = dimensions.ToArray(),
                Relations = original.Definition.Relations,
            };
            BuiltSketch built = _sketches.Build(
                new PlanStep
                {
                    Index = owner.Index,
                    NodeId = profileNodeId,
                    Name = owner.Name + "_" + suffix,
                },
                definition,
                null);
            // The sketch is registered under profileNodeId so later lookups by that node id find
            // it, and each of its bindings goes to the exporter.
            _sketchesByNode[profileNodeId] = built;
            foreach (BindingRecord record in built.Bindings) _ctx.Exporter.RecordBinding(record);
            // The returned profile uses the caller's entityIds as given. They are not re-derived
            // from the shifted entities.
            return new ProfileRef { SketchNodeId = profileNodeId, EntityIds = entityIds };
        }

        /// <summary>
        /// Replay is allowed only when the seed is an additive revolve or extrude whose sketch sits
        /// on a graph_datum host. The pattern direction must be parallel to that sketch's normal,
        /// and the normal must be axis-aligned. Each instance is then just the seed moved along its
        /// own sketch normal. Patterns with more than 64 instances are refused.
        /// </summary>
        public bool CanReplayLinearPattern(LinearPatternDefinition pattern, PlanStep seed)
        {
            // Revolve is tried first, then extrude. Any other seed type gives a null profile and
            // is refused.
            ProfileRef profile = (seed.Definition as RevolveDefinition)?.Profile
                ?? (seed.Definition as ExtrudeDefinition)?.Profile;
            if (profile is null || pattern.Count > 64) return false;
            BuiltSketch sketch = SketchFor(profile.SketchNodeId);
            if (seed.Definition is RevolveDefinition revolve)
            {
                // A revolve also needs CollinearSketchAxis to find a sketch axis matching its
                // axis. A null result means refusal.
                if (revolve.Op != "add" || CollinearSketchAxis(sketch, revolve.Axis) is null) return false;
            }
            if (seed.Definition is ExtrudeDefinition extrude && extrude.Op != "add") return false;
            return sketch.Definition.Host.Kind == "graph_datum"
                && PlaneFrames.Parallel(pattern.Direction, sketch.Definition.Frame.Z)
                && PlaneFrames.AxisAligned(sketch.Definition.Frame.Z);
        }

        public List<SW.Feature> ReplayLinearPattern(
            PlanStep step,
            LinearPatternDefinition pattern,
            PlanStep seed)
        {
            var produced = new List<SW.Feature>();
            var revolveDefinition = seed.Definition as RevolveDefinition;
            var extrudeDefinition = seed.Definition as ExtrudeDefinition;
            // The ! assumes the seed is an extrude whenever it is not a revolve, which
            // CanReplayLinearPattern ensures.
            ProfileRef profile = (revolveDefinition?.Profile) ?? extrudeDefinition!.Profile;
            BuiltSketch sketch = SketchFor(profile.SketchNodeId);
            Vec3 direction = PlaneFrames.Unit(pattern.Direction);
            // Index 0 is the seed itself, so replay starts at 1. Skipped indices are left out but
            // still count toward spacing. With Count 4 and Skipped {2}, only instances 1 and 3 are
            // built, at 1× and 3× the spacing.
            for (int i = 1; i < pattern.Count; i++)
            {
                if (pattern.SkippedInstances.Contains(i)) continue;
                // The translation uses the current spacing value. For example, i = 3, spacing 10
                // and direction (0, 0, 1) give (0, 0, 30).
                Vec3 translation = i * pattern.Spacing.Value * direction;
                Frame offset = sketch.Definition.Frame;
                offset.Origin += translation;
                int axis = PlaneFrames.AxisIndex(offset.Z);

                // A translated datum plane is offset + i * spacing * direction, and
                // the sketch sits at the translated plane origin.
                Driver planeOffset = null;
                // If the seed sketch's host feature has a recorded plane-offset Driver, it is
                // reused so instance planes follow it. Otherwise the seed frame origin on the
                // normal axis becomes a literal. With base 5, spacing 10, i = 2 and
                // direction[axis] = -1, the instance offset is 5 + 10·2·(-1) = -15.
                if (sketch.HostEntity is SW.Feature hostFeature)
                    _planeOffsets.TryGetValue(((SW.IFeature)hostFeature).Name, out planeOffset);
                Driver instanceOffset = DriverArithmetic.Add(
                    planeOffset ?? DriverArithmetic.Literal(sketch.Definition.Frame.Origin[axis]),
                    DriverArithmetic.Scale(pattern.Spacing, i * direction[axis]));

                string instanceNode = step.NodeId + "~instance" + i;
                var planeStep = new PlanStep
                {
                    Index = step.Index,
                    NodeId = instanceNode + "~plane",
                    Name = step.Name + "_plane_" + i,
                };
                BuildRefPlane(
                    planeStep,
                    new RefPlaneDefinition { Frame = offset, Offset = instanceOffset },
                    null);

                // Entities, relations and dimensions are reused unchanged; only the frame differs
                // between instances.
                var clonedDefinition = new SketchDefinition
                {
                    Frame = offset,
                    Host = new SketchHost { Kind = "graph_datum" },
                    Entities = sketch.Definition.Entities,
                    Relations = sketch.Definition.Relations,
                    // Expressions write the plane-local u,v coordinates; the
                    // active height is carried by the already-translated frame.
                    Dimensions = sketch.Definition.Dimensions,
                };
                BuiltSketch clonedSketch = _sketches.Build(
                    new PlanStep
                    {
                        Index = step.Index,
                        NodeId = instanceNode,
                        Name = step.Name + "_profile_" + i,
                    },
                    clonedDefinition,
                    null);
                _sketchesByNode[instanceNode] = clonedSketch;
                foreach (BindingRecord record in clonedSketch.Bindings)
                    _ctx.Exporter.RecordBinding(record);

                var instanceProfile = new ProfileRef
                {
                    SketchNodeId = instanceNode,
                    EntityIds = profile.EntityIds,
                };
                // Every instance keeps the pattern step's NodeId. Only the Name gets an
                // "_instance_i" suffix.
                var instanceStep = new PlanStep
                {
                    Index = step.Index,
                    NodeId = step.NodeId,
                    Name = step.Name + "_instance_" + i,
                };
                if (revolveDefinition is not null)
                {
                    produced.Add(BuildRevolve(
                        instanceStep,
                        new RevolveDefinition
                        {
                            Profile = instanceProfile,
                            Op = revolveDefinition.Op,
                            Kind = revolveDefinition.Kind,
                            Forward = revolveDefinition.Forward,
                            Backward = revolveDefinition.Backward,
                            Reverse = revolveDefinition.Reverse,
                            Axis = new AxisRef
                            {
                                // Revolution about a shifted axis is the seed
                                // placement translated by the same exact vector.
                                Origin = revolveDefinition.Axis.Origin.Value + translation,
                                Direction = revolveDefinition.Axis.Direction,
                            },
                        },
                        null,
                        false));
                }
                else
                {
                    // End and Draft are copied unchanged, so each extruded instance has the seed's
                    // extent.
                    produced.Add(BuildExtrude(
                        instanceStep,
                        new ExtrudeDefinition
                        {
                            Profile = instanceProfile,
                            Op = extrudeDefinition!.Op,
                            End = extrudeDefinition.End,
                            Draft = extrudeDefinition.Draft,
                        },
                        null,
                        false));
                }
            }
            // The note is recorded once per call, even when no instance was built.
            RecordNote("disjoint linear pattern instances replayed as native features with live sketch and plane drivers");
            return produced;
        }
        //
        // Sheet metal
        //

        public List<SW.Feature> TakeStepSheetFeatures()
        {
            // The list is copied before clearing, so a second call without new work returns an
            // empty list.
            var taken = new List<SW.Feature>(_stepSheetFeatures);
            _stepSheetFeatures.Clear();
            return taken;
        }

        /// <summary>
        /// Collects the feature's own name plus the names of its "OneBend" sub-features, using
        /// ordinal comparison. Null names are skipped.
        /// </summary>
        private static HashSet<string> BendDimensionOwners(SW.Feature feat)
        {
            var owners = new HashSet<string>(StringComparer.Ordinal);
            if (((SW.IFeature)feat).Name != null) owners.Add(((SW.IFeature)feat).Name);
            for (var sub = (SW.Feature)((SW.IFeature)feat).GetFirstSubFeature();
                 sub != null;
                 sub = (SW.Feature)((SW.IFeature)sub).GetNextSubFeature())
            {
                if (((SW.IFeature)sub).GetTypeName2() == "OneBend" && ((SW.IFeature)sub).Name != null)
                    owners.Add(((SW.IFeature)sub).Name);
            }
            return owners;
        }

        /// <summary>
        /// Checks that the measured centroid lies half a material thickness off
        /// the created sketch plane on the expected side. Returns null when it
        /// does (within a quarter thickness); otherwise names the observed and
        /// expected offsets.
        /// </summary>
        private string SheetSide(BuiltSketch sketch, bool alongNormal, double thicknessMm)
        {
            // offset is the signed distance from the sketch origin to the measured centroid along
            // the unit normal. expected is +0.5t or -0.5t. With t = 2 and alongNormal, expected is
            // 1, so an offset of 1.3 passes (within 0.5) and -1 fails.
            MeasuredState state = _ctx.Measure.Measure(_ctx.Doc);
            Vec3 normal = Vec3Sw.NormalizeOrZero(sketch.ActualFrame.Z);
            double offset = (state.Centroid - sketch.ActualFrame.Origin).Dot(normal);
            double expected = (alongNormal ? 0.5 : -0.5) * thicknessMm;
            if (Math.Abs(offset - expected) <= 0.25 * thicknessMm) return null;
            return "with its centroid " + offset.ToString("0.###") + " mm along the created sketch normal (expected "
                + expected.ToString("0.###") + ")";
        }

        private SW.CustomBendAllowance? KFactorAllowance(double kFactor)
        {
            // A null allowance throws, so the method returns only a K-factor allowance carrying
            // the given value.
            SW.CustomBendAllowance? allowance = SwCom.Call(
                () => _ctx.Fm.CreateCustomBendAllowance(),
                "CreateCustomBendAllowance", _ctx.Log, 6);
            if (allowance is null) throw new SwStepFailure("CreateCustomBendAllowance returned null");
            allowance.Type = (int)SWCONST.swBendAllowanceTypes_e.swBendAllowanceKFactor;
            allowance.KFactor = kFactor;
            return allowance;
        }

        /// <summary>
        /// Adds every top-level feature that is not in the given snapshot and is
        /// not the main created feature to this step's sheet features, newest first.
        /// </summary>
        private void CollectStepSheetFeatures(HashSet<string> before, SW.Feature main)
        {
            // The feature tree is walked from the first feature. A feature counts as new if its
            // name is not in the snapshot and does not match main's name, ignoring case.
            var fresh = new List<SW.Feature>();
            for (var feature = (SW.Feature)_ctx.Doc.FirstFeature();
                 feature != null;
                 feature = (SW.Feature)((SW.IFeature)feature).GetNextFeature())
            {
                if (!before.Contains(((SW.IFeature)feature).Name) &&
                    !string.Equals(((SW.IFeature)feature).Name, ((SW.IFeature)main).Name, StringComparison.OrdinalIgnoreCase))
                    fresh.Add(feature);
            }
            // The walk runs oldest to newest, so reversing puts the newest first. The list is
            // appended to, not replaced.
            fresh.Reverse();
            _stepSheetFeatures.AddRange(fresh);
        }

        private SW.IBody2 TabSoleSheet()
        {
            object[] solids = SwCom.Objs(_ctx.Part.GetBodies2((int)SWCONST.swBodyType_e.swSolidBody, false));
            object[] sheets = SwCom.Objs(_ctx.Part.GetBodies2((int)SWCONST.swBodyType_e.swSheetBody, false));
            // Exactly one solid body is required, it must be sheet metal, and there must be no
            // surface bodies.
            if (solids.Length != 1 || sheets.Length != 0 || !((SW.IBody2)solids[0]).IsSheetMetal())
                throw new SwStepFailure("sheet_tab requires exactly one native sheet-metal solid and no surface bodies");
            return (SW.IBody2)solids[0];
        }

        private SW.Feature TabSheetFeature(SW.IBody2 body)
        {
            // Exactly one of the body's features must have the type "SheetMetal".
            SW.Feature[] owners = SwCom.Objs(body.GetFeatures()).Cast<SW.Feature>()
                .Where(f => ((SW.IFeature)f).GetTypeName2() == "SheetMetal")
                .ToArray();
            if (owners.Length != 1)
                throw new SwStepFailure("sheet_tab requires one exact body-associated SheetMetal feature");
            return owners[0];
        }

        private int TabSheetCount()
        {
            int count = 0;
            // Counts top-level "SheetMetal" features in the tree. BuildSheetTab compares this
            // count before and after insertion to catch a second sheet-metal owner.
            for (var feature = (SW.Feature)_ctx.Doc.FirstFeature();
                 feature != null;
                 feature = (SW.Feature)((SW.IFeature)feature).GetNextFeature())
            {
                if (((SW.IFeature)feature).GetTypeName2() == "SheetMetal") count++;
            }
            return count;
        }

        private static bool TabFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        public global::SolidWorks.Interop.sldworks.Feature BuildSheetTab(PlanStep step, SheetTabDefinition def)
        {
            // Clearing first makes _stepSheetFeatures hold only what this tab step adds.
            _stepSheetFeatures.Clear();
            var before = TopLevelFeatureNames();
            var body = TabSoleSheet();
            var sheetBefore = TabSheetFeature(body);
            int sheetCountBefore = TabSheetCount();
            var data = ((SW.IFeature)sheetBefore).GetDefinition() as SW.ISheetMetalFeatureData
                ?? throw new SwStepFailure("sheet_tab current typed SheetMetal definition unavailable");
            // These current sheet parameters are reused unchanged for the tab insertion.
            double thickness = data.Thickness, radius = data.BendRadius, ratio = data.ReliefRatio;
            int relief = data.AutoReliefType;
            var allowance = data.GetCustomBendAllowance();
            // Thickness is compared in millimetres after scaling by 1000, so 0.002 means 2 mm,
            // which must match def.ThicknessMm within 1e-6. The radius must be at least zero, the
            // relief ratio positive, and the allowance a K-factor between 0 and 1. All values must
            // be finite.
            if (!TabFinite(thickness) || thickness <= 0 || Math.Abs(thickness * 1000 - def.ThicknessMm) > 1e-6
                || !TabFinite(radius) || radius < 0 || !TabFinite(ratio) || ratio <= 0
                || allowance is null
                || allowance.Type != (int)SWCONST.swBendAllowanceTypes_e.swBendAllowanceKFactor
                || !TabFinite(allowance.KFactor) || allowance.KFactor is < 0 or > 1)
                throw new SwStepFailure("sheet_tab current sheet parameters disagree with expected literal thickness or are unsupported");
            var sketch = SketchFor(def.Profile.SketchNodeId);
            // The profile must be hosted on a real face object. A "face_probe" host, or any
            // non-face host, is refused.
            if (sketch.Definition.Host.Kind == "face_probe" || sketch.HostEntity is not SW.IFace2 profileFace)
                throw new SwStepFailure("sheet_tab profile must have an actual native face host");
            var support = _sketches.MatchPlanarFace(def.Support, "sheet Tab support");
            // The matched support face must be the very face hosting the profile, and it must lie
            // on the single sheet body found above.
            if (_ctx.Sw.IsSame(profileFace, support) != (int)SWCONST.swObjectEquality.swObjectSame || _ctx.Sw.IsSame(support.GetBody(), body) != (int)SWCONST.swObjectEquality.swObjectSame)
                throw new SwStepFailure("sheet_tab profile support is not the exact current sheet body face");
            // The typed sketch is kept because the selection check accepts either the feature or
            // this object.
            object typedSketch = ((SW.IFeature)sketch.SketchFeature).GetSpecificFeature2();
            var created = InsertScopedSheetTab(sketch, typedSketch, body, thickness, radius, ratio, relief, allowance);
            if (created is null) throw new SwStepFailure(
                "sheet_tab InsertSheetMetalBaseFlange2 returned null (" + ReadErrorMessages() + ")");
            // Besides a non-null result, the feature type must be "SMBaseFlange" with typed
            // base-flange data.
            if (((SW.IFeature)created).GetTypeName2() != "SMBaseFlange" || ((SW.IFeature)created).GetDefinition() is not SW.IBaseFlangeFeatureData)
                throw new SwStepFailure("sheet_tab creator did not return a typed SMBaseFlange");
            if (!_ctx.Doc.ForceRebuild3(false))
                throw new SwStepFailure("sheet_tab rebuild failed");
            CheckFeatureHealthy(created);
            var after = TabSoleSheet();
            // An unchanged SheetMetal count, and the same SheetMetal feature on the body, show the
            // tab joined the existing sheet instead of starting a new one.
            if (TabSheetCount() != sheetCountBefore || _ctx.Sw.IsSame(TabSheetFeature(after), sheetBefore) != (int)SWCONST.swObjectEquality.swObjectSame)
                throw new SwStepFailure("sheet_tab introduced a separate SheetMetal owner");
            var createdFaces = SwCom.Objs(((SW.IFeature)created).GetFaces()).Cast<SW.IFace2>().ToArray();
            // Every face of the new feature must be on the single body after rebuild, and there
            // must be at least one face.
            if (createdFaces.Length == 0 || createdFaces.Any(f => _ctx.Sw.IsSame(f.GetBody(), after) != (int)SWCONST.swObjectEquality.swObjectSame))
                throw new SwStepFailure("sheet_tab created faces are not on the sole current sheet body");
            // The body's feature list must contain the created feature exactly once.
            if (SwCom.Objs(after.GetFeatures()).Cast<SW.Feature>().Count(f => _ctx.Sw.IsSame(f, created) == (int)SWCONST.swObjectEquality.swObjectSame) != 1)
                throw new SwStepFailure("sheet_tab result has no unique exact feature association");
            _sketches.SafeRename(created, step.Name);
            // The snapshot from before insertion lets every other new top-level feature be
            // gathered, with created left out.
            CollectStepSheetFeatures(before, created);
            RecordNote("sheet_tab uses current sheet thickness " + def.ThicknessMm + " mm as a literal initializer; no independent Tab depth driver");
            return created;
        }
        private SW.Feature? InsertScopedSheetTab(
            BuiltSketch sketch, object typedSketch, SW.IBody2 body, double thickness,
            double radius, double ratio, int relief, SW.CustomBendAllowance allowance)
        {
            Exception? primary = null;
            try
            {
                // Selection starts empty so the only items selected are the sketch (mark 0) and
                // the body (mark 8).
                _ctx.Doc.ClearSelection2(true);
                if (!((SW.IFeature)sketch.SketchFeature).Select2(false, 0)) throw new SwStepFailure("sheet_tab sketch mark0 selection failed");
                var selection = (SW.SelectionMgr)_ctx.Doc.SelectionManager;
                SW.SelectData data = selection.CreateSelectData();
                data.Mark = 8;
                if (!body.Select2(true, data)) throw new SwStepFailure("sheet_tab exact body mark8 selection failed");
                object selectedSketch = selection.GetSelectedObject6(1, 0);
                // The first two tests are joined by &&, so the first selected object fails only if
                // it matches neither the sketch feature nor its typed sketch. There must be two
                // selections in total: one with mark 0 and one with mark 8, the latter being the
                // body.
                if (_ctx.Sw.IsSame(selectedSketch, sketch.SketchFeature) != (int)SWCONST.swObjectEquality.swObjectSame
                    && _ctx.Sw.IsSame(selectedSketch, typedSketch) != (int)SWCONST.swObjectEquality.swObjectSame
                    || selection.GetSelectedObjectCount2(-1) != 2
                    || selection.GetSelectedObjectCount2(0) != 1 || selection.GetSelectedObjectCount2(8) != 1
                    || _ctx.Sw.IsSame(selection.GetSelectedObject6(1, 8), body) != (int)SWCONST.swObjectEquality.swObjectSame)
                    throw new SwStepFailure("sheet_tab selected profile/body roles are not exact");
                // The current thickness is passed in several positions, and the read radius,
                // relief type, relief ratio and allowance are reused, so the tab takes the
                // existing sheet's settings.
                return _ctx.Fm.InsertSheetMetalBaseFlange2(
                    thickness, false, radius, thickness, thickness, false, 0, 0, 1,
                    allowance, true, relief, 0.0, 0.0, ratio, true, true, true, false) as SW.Feature;
            }
            catch (Exception ex)
            {
                // The primary exception is stored before rethrowing so the cleanup below can tell
                // whether it is running after a failure.
                primary = ex;
                throw;
            }
            finally
            {
                // Selection is always cleared. If clearing fails after success, that exception
                // propagates. If it fails after a primary exception, it is only logged, and
                // logging errors are swallowed, so the primary exception is the one that escapes.
                try { _ctx.Doc.ClearSelection2(true); }
                catch (Exception exception)
                {
                    if (primary is null) throw;
                    try
                    {
                        _ctx.Log?.Invoke(
                            "sheet_tab selection cleanup failed after primary: "
                            + exception.Message);
                    }
                    catch (Exception) { }
                }
            }
        }
    }
}
