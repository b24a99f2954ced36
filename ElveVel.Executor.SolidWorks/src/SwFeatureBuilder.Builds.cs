/*
 * Creates native features for plan steps: extrusions, fillets, chamfers, patterns, mirrors,
 * cosmetic threads, sheet-metal flanges and folds, and bodies imported from a baked asset. Most
 * builders resolve their inputs and fill a native definition. They then clear the selection,
 * select the inputs under the marks that definition reads, and create the feature. On a null
 * result they fail with the native error messages; otherwise they check health, rename the feature
 * to the step name, bind plan drivers to its dimensions and rebuild. Plan millimetres become
 * metres through MmToM, and degrees become radians. Patterns and mirrors take their seed from
 * _featuresByStep, and the thread and sheet builders reset their per-step feature lists.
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
        /// <summary>Selection marks the pattern and mirror definitions read their inputs from.</summary>
        private const int EdgeSelectionMark = 1, DirectionSelectionMark = 1, PatternSeedSelectionMark = 4, MirrorPlaneSelectionMark = 2;

        // ---- extrude ----------------------------------------------------------

        /// <summary>
        /// A boss or cut extrusion of a profile sketch. The native direction one is the plan's
        /// forward side (its sketch frame normal); a built sketch whose normal points the other way
        /// reverses the direction, and for a two-sided end swaps the two depths. A scoped cut or
        /// boss must read back exactly its resolved bodies. <paramref name="merge"/> false keeps
        /// a boss's result separate from the existing bodies.
        /// </summary>
        public Feature BuildExtrude(PlanStep step, ExtrudeDefinition def, PlanTolerances tolerances, bool merge)
        {
            var sketch = SketchFor(def.Profile.SketchNodeId);
            var end = def.End;
            // frameFlipped is true only when the plan has a sketch definition and the built
            // sketch's frame is flipped relative to it.
            bool frameFlipped = sketch.Definition != null && SketchFrameDirection.Flipped(sketch.Definition.Frame, sketch.ActualFrame);
            // Scope bodies are resolved before creation; an empty list means no scope check
            // afterwards.
            var scoped = ResolveExtrudeScopeBodies(def, step, tolerances);
            // Merging happens only when both the caller and the definition allow it.
            var extrude = new ExtrudeClosure { def = def, owner = this, useMerge = merge && def.MergeResult, scopedBodies = scoped };
            // Only a flipped two-sided end swaps the native sides. Single-direction ends handle a
            // flip through the reverse flag instead.
            bool nativeOneIsForward = !(frameFlipped && end.Kind == "two_sided");
            switch (end.Kind)
            {
                case "blind":
                    extrude.sd = true;
                    extrude.t1 = (int)swEndConditions_e.swEndCondBlind;
                    extrude.d1 = end.Depth.Value * MmToM;
                    // ReverseFlag combines the plan direction with the flip, so a flipped sketch
                    // reverses the native direction for the same plan direction.
                    extrude.dir = SketchFrameDirection.ReverseFlag(end.Direction, frameFlipped);
                    break;
                // Mid-plane spreads one depth across both sides, so no direction is set.
                case "mid_plane":
                    extrude.sd = true;
                    extrude.t1 = (int)swEndConditions_e.swEndCondMidPlane;
                    extrude.d1 = end.Depth.Value * MmToM;
                    break;
                case "two_sided":
                    extrude.sd = false;
                    extrude.t1 = extrude.t2 = (int)swEndConditions_e.swEndCondBlind;
                    // Example: forward 10 and backward 4 on a flipped sketch give d1 = 0.004 m and
                    // d2 = 0.010 m. On an unflipped sketch it is the other way round.
                    extrude.d1 = (nativeOneIsForward ? end.Forward : end.Backward).Value * MmToM;
                    extrude.d2 = (nativeOneIsForward ? end.Backward : end.Forward).Value * MmToM;
                    break;
                case "through_all":
                    // Direction "both" makes a through-all end on both native sides (sd false, t2
                    // through-all). Any other direction is one-sided, with t2 at 0 and the reverse
                    // flag set as for a blind end.
                    extrude.sd = end.Direction != "both";
                    extrude.t1 = (int)swEndConditions_e.swEndCondThroughAll;
                    extrude.t2 = end.Direction == "both" ? (int)swEndConditions_e.swEndCondThroughAll : 0;
                    extrude.dir = end.Direction != "both" && SketchFrameDirection.ReverseFlag(end.Direction, frameFlipped);
                    break;
                default:
                    throw new SwStepFailure("extrude " + step.Name + ": end kind " + end.Kind + " has no native extrusion");
            }
            if (def.Draft != null)
            {
                // Drafts follow the same swap as the depths, so each angle stays with its plan
                // side.
                Driver first = nativeOneIsForward ? def.Draft.ForwardAngle : def.Draft.BackwardAngle;
                Driver second = nativeOneIsForward ? def.Draft.BackwardAngle : def.Draft.ForwardAngle;
                bool firstOutward = nativeOneIsForward ? def.Draft.ForwardOutward : def.Draft.BackwardOutward;
                bool secondOutward = nativeOneIsForward ? def.Draft.BackwardOutward : def.Draft.ForwardOutward;
                // A side's draft is on only for an angle above zero. The angle goes in radians, so
                // 3° becomes about 0.0524, and outward is set only when that side's draft is on.
                extrude.dchk1 = first != null && first.Value > 0;
                extrude.dang1 = first != null ? first.Value * Math.PI / 180 : 0;
                extrude.ddir1 = extrude.dchk1 && firstOutward;
                extrude.dchk2 = second != null && second.Value > 0;
                extrude.dang2 = second != null ? second.Value * Math.PI / 180 : 0;
                extrude.ddir2 = extrude.dchk2 && secondOutward;
            }
            SelectProfile(def.Profile, includeDatumPoints: false);
            // Scope bodies are selected after the profile, under their own mark.
            SelectScopeBodies(scoped, step.Name, ScopeBodySelectionMark);
            var feat = extrude.CreateFeature() as Feature;
            if (feat == null)
                throw new SwStepFailure("extrude " + step.Name + " creation returned null: " + ReadErrorMessages());
            // The closure's rebuild must succeed before health is checked.
            if (!extrude.Rebuild()) throw new SwStepFailure("extrude " + step.Name + " rebuild failed");
            CheckFeatureHealthy(feat);
            _sketches.SafeRename(feat, step.Name);
            // Only scoped features are verified: an add checks the boss scope, and any other op
            // checks the cut scope.
            if (scoped.Count > 0)
            {
                if (def.Op == "add") ConfirmBossScope(feat, step, scoped);
                else ConfirmCutScope(feat, def, step, tolerances, scoped);
            }
            // The causal probe binds drafted extrusions (four typed slots); a plain extrusion's
            // depths are matched by value.
            if (def.Draft != null) BindExtrudeDimensionsWithProof(feat, step, def, frameFlipped);
            else BindFeatureDepth(feat, step, end);
            _ctx.Doc.EditRebuild3();
            return feat;
        }

        /// <summary>A scoped boss keeps its explicit scope on exactly the resolved bodies.</summary>
        private void ConfirmBossScope(Feature feat, PlanStep step, List<IBody2> scoped)
        {
            // The body scope is read from the created feature's extrude data, which needs
            // selection access. The finally releases that access even when the comparison throws.
            var data = ((IFeature)feat).GetDefinition() as IExtrudeFeatureData2;
            if (data == null)
                throw new SwStepFailure("extrude " + step.Name + ": created boss carries no readable extrude definition to verify its body scope");
            if (!data.AccessSelections(_ctx.Doc, null))
                throw new SwStepFailure("extrude " + step.Name + ": body scope readback (AccessSelections) returned false");
            try
            {
                var readBack = new ExtrudeScopeClosure { data = data, step = step, owner = this }.ReadScopedBodies();
                // The read-back bodies must be exactly the resolved ones.
                RequireSameScopeBodies(scoped, readBack, step.Name);
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        // ---- fillet and chamfer -----------------------------------------------

        /// <summary>A constant-radius fillet on the probed edges; without tangent propagation only
        /// the plan's edges are filleted.</summary>
        public Feature BuildFillet(PlanStep step, FilletDefinition def, bool tangentPropagation)
        {
            // Edges are matched from the plan probes, and no match fails the step before any
            // definition is made.
            var edges = _ctx.Exporter.MatchEdges(def.Edges);
            if (edges.Length == 0) throw new SwStepFailure("fillet " + step.Name + ": no edges matched");
            var fillet = new FilletClosure { owner = this };
            fillet.data = SwCom.Call(() => fillet.CreateDefinition(), "CreateDefinition(fillet)", _ctx.Log) as SimpleFilletFeatureData2;
            if (fillet.data == null) throw new SwStepFailure("CreateDefinition(fillet) returned null");
            // The definition must accept the constant-radius setup before the radius is written in
            // metres.
            if (!fillet.InitializeConstantRadius()) throw new SwStepFailure("fillet definition could not be initialized as a constant-radius fillet");
            fillet.data.DefaultRadius = def.Radius.Value * MmToM;
            fillet.data.PropagateToTangentFaces = tangentPropagation;
            // Edges are selected only after the definition is filled, so creation reads them as
            // the current selection.
            SelectEdges(edges, "fillet " + step.Name);
            var feat = SwCom.Call(() => fillet.CreateFeature(), "CreateFeature(fillet)", _ctx.Log);
            if (feat == null) throw new SwStepFailure("fillet " + step.Name + " creation returned null: " + ReadErrorMessages());
            CheckFeatureHealthy(feat);
            _sketches.SafeRename(feat, step.Name);
            // A fresh taken list is used, because the radius is the only driver bound on a fillet.
            BindDriver(feat, step, def.Radius, "fillet_radius", MmToM, new List<string>());
            _ctx.Doc.EditRebuild3();
            return feat;
        }

        /// <summary>
        /// An equal-distance chamfer, or an asymmetric one (two distances, or distance and angle)
        /// whose first distance lies on the face the plan names for each edge.
        /// </summary>
        public Feature BuildChamfer(PlanStep step, ChamferDefinition def)
        {
            Feature feat;
            // Either a second distance or an angle makes the chamfer asymmetric; otherwise the
            // equal-distance branch runs.
            if (def.Distance2 != null || def.Angle != null)
            {
                // Every edge probe needs its own face point, because that face takes the first
                // distance; extra points are allowed.
                if (def.DistanceFacePoints == null || def.DistanceFacePoints.Length < def.Edges.Probes.Length)
                    throw new SwStepFailure("chamfer " + step.Name + ": an asymmetric chamfer needs a distance face point for every edge probe");
                var claims = ChamferFaceClaims(def);
                // The edges selected are those carried by the face claims, not the result of a
                // separate edge match.
                SelectEdges(claims.Select(CachedLambdas.Instance.ClaimEdge).ToArray(), "chamfer " + step.Name);
                // chamferType is 2 for two distances, else 1 for distance and angle. When both are
                // given, type 2 is used and the angle is still passed.
                var chamfer = new AsymmetricChamferClosure
                {
                    owner = this,
                    def = def,
                    chamferType = def.Distance2 != null ? 2 : 1,
                    angleRad = def.Angle != null ? def.Angle.Value * Math.PI / 180 : 0,
                    secondM = def.Distance2 != null ? def.Distance2.Value * MmToM : 0,
                };
                feat = SwCom.Call(() => chamfer.InsertChamfer(), "InsertFeatureChamfer(asymmetric)", _ctx.Log);
                if (feat == null) throw new SwStepFailure("chamfer " + step.Name + " creation returned null: " + ReadErrorMessages());
                CheckFeatureHealthy(feat);
                _sketches.SafeRename(feat, step.Name);
                // Face senses are applied after creation. A rebuild and a second health check then
                // come before the verification and driver binding.
                ApplyChamferFaceSenses(feat, claims, step.Name);
                _ctx.Doc.EditRebuild3();
                CheckFeatureHealthy(feat);
                VerifyAsymmetricChamfer(feat, def, claims);
                BindAsymmetricChamferDrivers(feat, step, def);
            }
            else
            {
                // Only the distance is set and bound here, again with a fresh taken list.
                var edges = _ctx.Exporter.MatchEdges(def.Edges);
                if (edges.Length == 0) throw new SwStepFailure("chamfer " + step.Name + ": no edges matched");
                SelectEdges(edges, "chamfer " + step.Name);
                var chamfer = new EqualChamferClosure { owner = this, distance = def.Distance.Value * MmToM };
                feat = SwCom.Call(() => chamfer.InsertChamfer(), "InsertFeatureChamfer", _ctx.Log);
                if (feat == null) throw new SwStepFailure("chamfer " + step.Name + " creation returned null: " + ReadErrorMessages());
                CheckFeatureHealthy(feat);
                _sketches.SafeRename(feat, step.Name);
                BindDriver(feat, step, def.Distance, "chamfer_distance", MmToM, new List<string>());
            }
            // Both branches end with this rebuild, so the asymmetric branch rebuilds twice.
            _ctx.Doc.EditRebuild3();
            return feat;
        }

        /// <summary>Selects exactly the given model edges (mark 1), replacing the selection.</summary>
        private void SelectEdges(IList<Edge> edges, string what)
        {
            // Each edge is appended to a cleared selection. A failing edge throws with the earlier
            // edges still selected.
            _ctx.Doc.ClearSelection2(true);
            var data = ((ISelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            data.Mark = EdgeSelectionMark;
            foreach (Edge edge in edges)
                if (!((IEntity)edge).Select4(true, data))
                    throw new SwStepFailure(what + ": edge selection failed");
        }

        // ---- patterns and mirror ----------------------------------------------

        /// <summary>The feature a pattern repeats: the one registered for its target step.</summary>
        private Feature PatternSeed(TargetRef target, PlanStep step)
        {
            Feature seed;
            // The seed is the feature stored for the target step index. A missing target, an
            // unknown index and a null entry all fail.
            if (target == null || !_featuresByStep.TryGetValue(target.StepIndex, out seed) || seed == null)
                throw new SwStepFailure(step.Op + " " + step.Name + ": target step " + (target?.StepIndex.ToString() ?? "?") + " has no native feature");
            return seed;
        }

        /// <summary>
        /// A linear pattern of the target feature along the plan direction (a reference axis built
        /// along it), with the plan's spacing and count; skipped instances stay out.
        /// </summary>
        public Feature BuildLinearPattern(PlanStep step, LinearPatternDefinition def)
        {
            Feature seed = PatternSeed(def.Target, step);
            // The direction is a helper reference axis through the origin along the plan
            // direction. It is built as a step that shares this step's index, with "~direction"
            // and "_direction" added to its node id and name, and it is created before the pattern
            // definition.
            Feature direction = BuildRefAxis(new PlanStep
            {
                Index = step.Index,
                NodeId = step.NodeId + "~direction",
                Name = step.Name + "_direction",
            }, new RefAxisDefinition { Origin = new Vec3(0, 0, 0), Direction = def.Direction });
            var pattern = new LinearPatternClosure { owner = this, def = def };
            pattern.pd = SwCom.Call(() => pattern.CreateDefinition(), "CreateDefinition(linear pattern)", _ctx.Log) as LinearPatternFeatureData;
            if (pattern.pd == null) throw new SwStepFailure("CreateDefinition(linear pattern) returned null");
            pattern.ApplySpacing(pattern.pd);
            // PatternSkipPolicy converts skipped instances to the native instance numbering; a
            // null or empty list leaves the native array untouched.
            if (def.SkippedInstances != null && def.SkippedInstances.Length > 0) pattern.pd.SkippedItemArray = PatternSkipPolicy.SolidWorksInstanceNumbers(def.SkippedInstances);
            _ctx.Doc.ClearSelection2(true);
            // The direction goes under mark 1 and the seed under mark 4 on a cleared selection;
            // mark 1 is the same value EdgeSelectionMark uses.
            SelectMarked(direction, DirectionSelectionMark);
            SelectMarked(seed, PatternSeedSelectionMark);
            var feat = SwCom.Call(() => pattern.CreateFeature(), "CreateFeature(linear pattern)", _ctx.Log);
            if (feat == null) throw new SwStepFailure("linear pattern " + step.Name + " creation returned null: " + ReadErrorMessages());
            CheckFeatureHealthy(feat);
            _sketches.SafeRename(feat, step.Name);
            BindDriver(feat, step, def.Spacing, "pattern_spacing", MmToM, new List<string>());
            _ctx.Doc.EditRebuild3();
            return feat;
        }

        /// <summary>
        /// A circular pattern of the target feature about the plan axis: a full ring spaces the
        /// instances equally over a turn (or by its explicit step), a partial one over its total
        /// angle.
        /// </summary>
        public Feature BuildCircularPattern(PlanStep step, CircularPatternDefinition def)
        {
            Feature seed = PatternSeed(def.Target, step);
            string axisName;
            object axis = ResolveAxis(def.Axis, out axisName);
            if (axis == null) throw new SwStepFailure("circular pattern " + step.Name + ": axis did not resolve");
            var data = SwCom.Call(() => _ctx.Fm.CreateDefinition((int)swFeatureNameID_e.swFmCirPattern),
                "CreateDefinition(circular pattern)", _ctx.Log) as ICircularPatternFeatureData;
            if (data == null) throw new SwStepFailure("CreateDefinition(circular pattern) returned null");
            data.TotalInstances = def.Count;
            // A full ring with an explicit step uses that step as unequal spacing (30° becomes
            // about 0.5236 rad). Otherwise spacing is equal, over 2π for a full ring or a missing
            // total, else over the total angle (90° becomes about 1.5708 rad).
            if (def.FullRing && def.AngleStep != null)
            {
                data.EqualSpacing = false;
                data.Spacing = def.AngleStep.Value * Math.PI / 180;
            }
            else
            {
                data.EqualSpacing = true;
                data.Spacing = def.FullRing || def.AngleTotal == null ? 2 * Math.PI : def.AngleTotal.Value * Math.PI / 180;
            }
            if (def.SkippedInstances != null && def.SkippedInstances.Length > 0) data.SkippedItemArray = PatternSkipPolicy.SolidWorksInstanceNumbers(def.SkippedInstances);
            _ctx.Doc.ClearSelection2(true);
            SelectMarked(axis, DirectionSelectionMark);
            SelectMarked(seed, PatternSeedSelectionMark);
            var feat = SwCom.Call(() => _ctx.Fm.CreateFeature(data), "CreateFeature(circular pattern)", _ctx.Log);
            if (feat == null) throw new SwStepFailure("circular pattern " + step.Name + " creation returned null: " + ReadErrorMessages());
            CheckFeatureHealthy(feat);
            _sketches.SafeRename(feat, step.Name);
            var taken = new List<string>();
            // Both angle drivers share one taken list.
            BindDriver(feat, step, def.AngleTotal, "pattern_angle", Math.PI / 180, taken);
            BindDriver(feat, step, def.AngleStep, "pattern_angle_step", Math.PI / 180, taken);
            _ctx.Doc.EditRebuild3();
            return feat;
        }

        /// <summary>
        /// A mirror of the target feature about the probed face, or else about the plan's mirror
        /// plane (a remembered plane in that position, or a new helper plane); skipped instances
        /// stay out.
        /// </summary>
        public Feature BuildMirror(PlanStep step, MirrorPatternDefinition def)
        {
            Feature seed = PatternSeed(def.Target, step);
            object plane;
            // A probed face takes precedence over the plan's plane frame.
            if (def.FaceProbe != null) plane = _sketches.MatchPlanarFace(def.FaceProbe, "mirror face");
            else
            {
                // BestHost gives an index into the remembered planes or a negative value. Only a
                // negative value creates a new helper plane, named after the step.
                int known = PlaneFrames.BestHost(_sketches.KnownPlanes.ConvertAll(entry => entry.Frame), def.PlaneFrame);
                plane = known >= 0 ? _sketches.KnownPlanes[known].Feature
                    : _sketches.CreateHelperPlane(def.PlaneFrame, step.Name + "_mirror_plane", null);
            }
            if (plane == null) throw new SwStepFailure("mirror " + step.Name + ": mirror plane did not resolve");
            var data = SwCom.Call(() => _ctx.Fm.CreateDefinition((int)swFeatureNameID_e.swFmMirrorPattern),
                "CreateDefinition(mirror)", _ctx.Log) as IMirrorPatternFeatureData;
            if (data == null) throw new SwStepFailure("CreateDefinition(mirror) returned null");
            if (def.SkippedInstances != null && def.SkippedInstances.Length > 0) data.SkippedItemArray = PatternSkipPolicy.SolidWorksInstanceNumbers(def.SkippedInstances);
            _ctx.Doc.ClearSelection2(true);
            // The plane goes under mark 2 and the seed under mark 4.
            SelectMarked(plane, MirrorPlaneSelectionMark);
            SelectMarked(seed, PatternSeedSelectionMark);
            var feat = SwCom.Call(() => _ctx.Fm.CreateFeature(data), "CreateFeature(mirror)", _ctx.Log);
            if (feat == null) throw new SwStepFailure("mirror " + step.Name + " creation returned null: " + ReadErrorMessages());
            CheckFeatureHealthy(feat);
            _sketches.SafeRename(feat, step.Name);
            _ctx.Doc.EditRebuild3();
            return feat;
        }

        // ---- cosmetic thread --------------------------------------------------

        /// <summary>
        /// A cosmetic thread on the one probed entry edge, with the plan's catalog, end condition,
        /// diameter type and callout; it is verified against the plan and its depth and diameter
        /// drivers are bound. The thread also goes to this step's thread features, since it
        /// lives under the feature owning its edge.
        /// </summary>
        public Feature BuildCosmeticThread(PlanStep step, CosmeticThreadDefinition def)
        {
            // The per-step thread list is cleared first, so it holds only this step's thread.
            _stepThreadFeatures.Clear();
            var edges = _ctx.Exporter.MatchEdges(def.Edges);
            // Zero matched edges and several matched edges both fail, with the count in the
            // message.
            if (edges.Length != 1) throw new SwStepFailure("Cosmetic Thread needs exactly one entry edge; " + edges.Length + " matched");
            Feature startPlane = null;
            // An optional start plane must name a step that has a registered, non-null feature.
            if (def.StartPlaneStep.HasValue
                && (!_featuresByStep.TryGetValue(def.StartPlaneStep.Value, out startPlane) || startPlane == null))
                throw new SwStepFailure("Cosmetic Thread start plane step " + def.StartPlaneStep.Value + " has no native feature");
            var data = SwCom.Call(() => _ctx.Fm.CreateDefinition((int)swFeatureNameID_e.swFmCosmeticThread),
                "CreateDefinition(cosmetic thread)", _ctx.Log) as ICosmeticThreadFeatureData;
            if (data == null) throw new SwStepFailure("CreateDefinition(cosmetic thread) returned null");
            data.Standard = def.Standard;
            // Optional plan fields are written only when present; the others keep the definition's
            // values.
            if (def.StandardType != null) data.StandardType = def.StandardType;
            data.Size = def.Size;
            data.EndCondition = def.EndCondition;
            data.DiameterType = def.DiameterType;
            if (def.BlindDepth != null) data.BlindDepth = def.BlindDepth.Value * MmToM;
            if (def.Diameter != null) data.Diameter = def.Diameter.Value * MmToM;
            if (def.Callout != null) data.ThreadCallout = def.Callout;
            _ctx.Doc.ClearSelection2(true);
            // The entry edge goes under mark 1 and the start plane, if any, under mark 2.
            SelectMarked(edges[0], EdgeSelectionMark);
            if (startPlane != null) SelectMarked(startPlane, MirrorPlaneSelectionMark);
            var feat = SwCom.Call(() => _ctx.Fm.CreateFeature(data), "CreateFeature(cosmetic thread)", _ctx.Log);
            if (feat == null) throw new SwStepFailure("Cosmetic Thread creation returned null: " + ReadErrorMessages());
            // The thread is recorded before renaming and verification, so it stays in the step's
            // list even if verification throws.
            _stepThreadFeatures.Add(feat);
            _sketches.SafeRename(feat, step.Name);
            _ctx.Doc.EditRebuild3();
            // Verification runs after the rebuild. The depth is then bound to dimension D1 and the
            // diameter to D2.
            VerifyCosmeticThread(feat, def);
            BindCosmeticDimension(feat, step, def.BlindDepth, "thread_depth", "D1");
            BindCosmeticDimension(feat, step, def.Diameter, "thread_diameter", "D2");
            return feat;
        }

        // ---- sheet metal ------------------------------------------------------

        /// <summary>
        /// A sheet-metal base flange from a profile sketch: thickness, bend radius and K-factor
        /// allowance as planned, growing to the planned side of the sketch (checked from the
        /// measured centroid). The SheetMetal and flat-pattern features it brings become this
        /// step's sheet features.
        /// </summary>
        public Feature BuildSheetBaseFlange(PlanStep step, SheetBaseFlangeDefinition def)
        {
            // The per-step sheet list is cleared and the top-level feature names are recorded
            // first. That lets the SheetMetal and flat-pattern features this flange adds be told
            // apart afterwards.
            _stepSheetFeatures.Clear();
            var before = TopLevelFeatureNames();
            var sketch = SketchFor(def.Profile.SketchNodeId);
            bool frameFlipped = sketch.Definition != null && SketchFrameDirection.Flipped(sketch.Definition.Frame, sketch.ActualFrame);
            // The growth side combines the plan's Reverse flag with the sketch frame flip. The
            // same value drives both the thickness flags and the side check.
            bool grows = SheetMetalPolicy.GrowsAlongSketchNormal(def.Reverse, frameFlipped);
            var flange = new BaseFlangeClosure { owner = this };
            flange.data = SwCom.Call(() => flange.CreateDefinition(), "CreateDefinition(base flange)", _ctx.Log) as BaseFlangeFeatureData;
            if (flange.data == null) throw new SwStepFailure("CreateDefinition(base flange) returned null");
            flange.data.Thickness = def.Thickness.Value * MmToM;
            if (def.BendRadius != null) flange.data.BendRadius = def.BendRadius.Value * MmToM;
            flange.data.ReverseThickness = SheetMetalPolicy.ReverseFlangeFlags(grows);
            flange.data.SetCustomBendAllowance(KFactorAllowance(def.KFactor));
            SelectProfile(def.Profile, includeDatumPoints: false);
            var feat = SwCom.Call(() => flange.CreateFeature(), "CreateFeature(base flange)", _ctx.Log);
            if (feat == null) throw new SwStepFailure("sheet base flange creation returned null: " + ReadErrorMessages());
            // A forced rebuild must succeed before the health and side checks.
            if (!_ctx.Doc.ForceRebuild3(false)) throw new SwStepFailure("sheet base flange rebuild failed");
            CheckFeatureHealthy(feat);
            // SheetSide returns null when the flange lies on the planned side; any text it returns
            // names the wrong side and fails the step.
            string wrongSide = SheetSide(sketch, grows, def.Thickness.Value);
            if (wrongSide != null) throw new SwStepFailure("sheet base flange grew " + wrongSide);
            _sketches.SafeRename(feat, step.Name);
            CollectStepSheetFeatures(before, feat);
            // The bend dimension owners are handed to BindDriver, with one taken list shared by
            // the thickness and bend radius bindings.
            var owners = BendDimensionOwners(feat);
            var taken = new List<string>();
            BindDriver(feat, step, def.Thickness, "sheet_thickness", MmToM, taken, owners);
            BindDriver(feat, step, def.BendRadius, "bend_radius", MmToM, taken, owners);
            _ctx.Doc.EditRebuild3();
            return feat;
        }

        /// <summary>
        /// A sketched bend of the sheet along the fold sketch: the probed fixed face stays, the far
        /// side turns toward the plan's kept side by the planned angle, radius, position and
        /// K-factor.
        /// </summary>
        public Feature BuildSheetFold(PlanStep step, SheetFoldDefinition def)
        {
            var sketch = SketchFor(def.SketchNodeId);
            var fixedFace = _sketches.MatchPlanarFace(def.FixedFace, "sheet fold fixed face");
            // The fixed face normal must have three components, because it feeds the flip
            // decision.
            double[] normal = SwCom.Dbls(fixedFace.Normal);
            if (normal.Length != 3) throw new SwStepFailure("sheet fold fixed face normal is unavailable");
            short position;
            // An unknown position surfaces from the policy as an ArgumentException and becomes a
            // step failure with the same message.
            try { position = SheetMetalPolicy.BendPosition(def.Position); }
            catch (ArgumentException e) { throw new SwStepFailure(e.Message); }
            // The flip is decided from the vector between the fixed point and the kept side,
            // compared with the fixed face normal. The allowance stays null when there is no
            // K-factor.
            var fold = new SheetFoldClosure
            {
                owner = this,
                def = def,
                flip = SheetMetalPolicy.FoldFlip(def.Toward - def.FixedPoint, new Vec3(normal[0], normal[1], normal[2])),
                bendPos = position,
                allowance = def.KFactor.HasValue ? KFactorAllowance(def.KFactor.Value) : null,
            };
            _ctx.Doc.ClearSelection2(true);
            // The fold sketch replaces the selection, and the fixed face is appended without a
            // mark.
            if (!sketch.SketchFeature.Select2(false, 0) || !((IEntity)fixedFace).Select4(true, null))
                throw new SwStepFailure("sheet fold sketch/fixed face selection failed");
            var feat = SwCom.Call(() => fold.InsertBend(), "InsertSheetMetal3dBend", _ctx.Log);
            if (feat == null) throw new SwStepFailure("sheet fold creation returned null: " + ReadErrorMessages());
            if (!_ctx.Doc.ForceRebuild3(false)) throw new SwStepFailure("sheet fold rebuild failed");
            CheckFeatureHealthy(feat);
            _sketches.SafeRename(feat, step.Name);
            var owners = BendDimensionOwners(feat);
            var taken = new List<string>();
            // The angle is in degrees and bound with π/180, the radius is in millimetres, and both
            // share one taken list.
            BindDriver(feat, step, def.Angle, "fold_angle", Math.PI / 180, taken, owners);
            BindDriver(feat, step, def.BendRadius, "bend_radius", MmToM, taken, owners);
            _ctx.Doc.EditRebuild3();
            return feat;
        }

        // ---- baked bodies -----------------------------------------------------

        /// <summary>
        /// Imports the bodies of a baked asset as body features of this document: the asset is
        /// opened on its own (sheet bodies are sewn when it holds no solid), copies of its visible
        /// solid bodies (else its sheet bodies) become features here, and the asset document is
        /// closed again before this document is reactivated without a rebuild.
        /// </summary>
        public List<Feature> ImportBodies(string assetPath, PlanStep step)
        {
            var import = new AssetImportClosure { owner = this, assetPath = assetPath };
            // The load error count is reset before loading and is reported if no document comes
            // back.
            _loadErrors = 0;
            import.importDoc = SwCom.Call(() => import.LoadAsset(), "LoadFile4(" + assetPath + ")", _ctx.Log);
            if (import.importDoc == null)
                throw new SwStepFailure("baked asset could not be loaded (errors " + _loadErrors + "): " + assetPath);
            import.importTitle = import.importDoc.GetTitle();
            // Copies live outside the try because the finally closes the asset document before any
            // features are made from them.
            var copies = new List<IBody2>();
            try
            {
                var bodies = new PartBodiesClosure { part = (IPartDoc)import.importDoc };
                object[] solids = SwCom.Objs(bodies.VisibleSolidBodies());
                // Sewing is tried only when the asset has no visible solid but does have visible
                // sheets.
                if (solids.Length == 0 && SwCom.Objs(bodies.VisibleSheetBodies()).Length > 0)
                {
                    // Surfaces only: their faces are selected and sewn into a solid in the asset
                    // document first.
                    import.importDoc.ClearSelection2(true);
                    foreach (IBody2 sheet in SwCom.Objs(bodies.VisibleSheetBodies()))
                        foreach (object face in SwCom.Objs(sheet.GetFaces()))
                            ((IEntity)face).Select4(true, null);
                    // A failed sew is only logged. The solid list is then read again, and if it is
                    // still empty the sheets are imported.
                    if (SwCom.Call(() => import.SewSurfaces(), "InsertSewRefSurface(baked asset)", _ctx.Log) == null)
                        _ctx.Log("baked asset surfaces could not be sewn; importing them as sheet bodies");
                    solids = SwCom.Objs(bodies.VisibleSolidBodies());
                }
                object[] source = solids.Length > 0 ? solids : SwCom.Objs(bodies.VisibleSheetBodies());
                // With nothing visible the step fails, but the finally still closes the asset and
                // reactivates this document.
                if (source.Length == 0) throw new SwStepFailure("baked asset holds no visible bodies: " + assetPath);
                foreach (IBody2 body in source)
                {
                    // Each body is copied while the asset is still open.
                    var copy = body.Copy2(false) as IBody2;
                    if (copy == null) throw new SwStepFailure("baked asset body could not be copied");
                    copies.Add(copy);
                }
            }
            finally
            {
                import.CloseAsset();
                import.ReactivateDocument();
            }
            // The reactivation error is checked only after the try has finished without throwing.
            if (import.actErr != 0)
                throw new SwStepFailure("the part document could not be reactivated after the asset import (error " + import.actErr + ")");
            var features = new List<Feature>();
            for (int i = 0; i < copies.Count; i++)
            {
                var body = new BodyFeatureClosure { body = copies[i], import = import };
                var feat = SwCom.Call(() => body.CreateBodyFeature(), "CreateFeatureFromBody3", _ctx.Log) as Feature;
                if (feat == null) throw new SwStepFailure("baked body " + i + " could not be created: " + ReadErrorMessages());
                // A single body takes the step name; several take step_body1, step_body2 and so
                // on.
                _sketches.SafeRename(feat, copies.Count == 1 ? step.Name : step.Name + "_body" + (i + 1));
                features.Add(feat);
            }
            // One rebuild follows all the body features, and each is then health-checked.
            _ctx.Doc.EditRebuild3();
            foreach (var feat in features) CheckFeatureHealthy(feat);
            RecordNote("baked asset " + System.IO.Path.GetFileName(assetPath) + " imported as " + features.Count + " body feature(s)");
            return features;
        }
    }
}
