/*
 * Builds a weldment structural member in the active part from a plan step, then checks the result
 * against the plan. The profile sketch is first built in a temporary part that gets the main
 * part's global variables. It is saved as a library profile file, and the temporary part is closed
 * before the main part is reactivated. One structural member group is configured per plan group,
 * the weldment is inserted and rebuilt, and its embedded profile sketch is found, optionally given
 * a locate point, checked against the planned frame, rebound to the profile equations and cut.
 * Bodies are identified by probe matching, first by bounding box and then by volume, and exactly
 * one match is required; the same matching resolves body scopes for scoped extrudes and body
 * motion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SketchFrame = ElveVel.Executor.Core.Frame;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>
        /// Order matters here: the profile file must exist before InsertStructuralWeldment5 can
        /// read it by path, and binding, cuts and probe checks need the rebuilt member and its
        /// embedded sketch. Any failed check throws SwStepFailure. The rename is repeated at the
        /// end, and a label that could not be applied is only recorded as a note.
        /// </summary>
        public Feature BuildStructuralMember(PlanStep step, StructuralMemberDefinition definition,
            SwWeldmentProfiles profiles, PlanTolerances tolerances)
        {
            // The list is reset for each member build so entries from an earlier member do not
            // carry over into this one.
            _memberAuxiliaryFeatures.Clear();
            BuiltSketch profile;
            string fullPath = WriteMemberProfile(step, definition, profiles, out profile);
            var groups = new List<DispatchWrapper>();
            foreach (MemberGroupDefinition planGroup in definition.Groups)
            {
                IStructuralMemberGroup group = _ctx.Fm.CreateStructuralMemberGroup();
                if (group == null) throw new SwStepFailure("CreateStructuralMemberGroup returned null");
                group.Segments = planGroup.Segments.Select(MemberSegment).ToArray();
                double rotation = planGroup.RotationDeg;
                // The group's orientation is judged from the sketch of its first segment, so a
                // group with no segments fails here on the index.
                BuiltSketch source = SketchFor(planGroup.Segments[0].SketchNodeId);
                // A negative dot product means the built sketch normal points against the planned
                // normal. For example, a planned rotation of 90 degrees becomes 270 in that case.
                if (source.Definition != null && source.ActualFrame.Z.Dot(source.Definition.Frame.Z) < 0)
                {
                    rotation += 180; // the two section orientations differ by exactly a half turn
                    _ctx.Exporter.RecordNote("structural member group angle corrected by 180 degrees for its reversed 2D sketch normal");
                }
                // The API takes radians: 270 degrees becomes 270 × π / 180 ≈ 4.712.
                group.Angle = rotation * Math.PI / 180.0;
                group.MirrorProfile = planGroup.Mirror != null;
                // Any Mirror value other than "vertical" selects the horizontal axis; when Mirror
                // is null the axis is still set, but MirrorProfile is false.
                group.MirrorProfileAxis = planGroup.Mirror == "vertical" ? (int)swMirrorProfileOrAlignmentAxis_e.swMirrorProfileOrAlignmentAxis_Vertical : (int)swMirrorProfileOrAlignmentAxis_e.swMirrorProfileOrAlignmentAxis_Horizontal;
                // Only the exact value "none" disables corner treatment, so a null Corner enables
                // it, and the type chain below then falls through to miter.
                group.ApplyCornerTreatment = planGroup.Corner != "none";
                group.CornerTreatmentType = planGroup.Corner == "butt1"
                    ? (int)swSolidworksWeldmentEndCondOptions_e.swEndConditionButt1
                    : planGroup.Corner == "butt2"
                    ? (int)swSolidworksWeldmentEndCondOptions_e.swEndConditionButt2
                    : (int)swSolidworksWeldmentEndCondOptions_e.swEndConditionMiter;
                group.GapWithinGroup = 0;
                group.GapForOtherGroups = 0;
                group.AlignAxis = (int)swMirrorProfileOrAlignmentAxis_e.swMirrorProfileOrAlignmentAxis_Horizontal;
                // Each group is wrapped in a DispatchWrapper so COM marshals the array as
                // IDispatch objects.
                group.MergeArcSegmentBodies = planGroup.MergeArcs;
                group.MiterMergeCondition = planGroup.MergeMiters;
                groups.Add(new DispatchWrapper(group));
            }
            _ctx.Doc.ClearSelection2(true);
            Feature member = _ctx.Fm.InsertStructuralWeldment5(fullPath, 1, true, groups.ToArray(), "");
            if (member == null) throw new SwStepFailure("InsertStructuralWeldment5 returned null");
            _ctx.Doc.EditRebuild3();
            CheckFeatureHealthy(member);
            _sketches.SafeRename(member, step.Name);
            // The profile sketch that lives under the member feature is the one that is checked
            // and bound below, not the temporary sketch it was saved from.
            Feature embedded = MemberProfileSketch(member);
            if (definition.Locate != null)
            {
                // Locate is in millimetres and sketch points are in metres, so each point is
                // scaled by 1000 before comparing within 1e-6 mm. For example, a point at X =
                // 0.0125 m matches Locate[0] = 12.5.
                ISketchPoint[] candidates = SwCom.Objs(((ISketch)((IFeature)embedded).GetSpecificFeature2()).GetSketchPoints2())
                    .OfType<ISketchPoint>().Where(p =>
                        Math.Abs(p.X * 1000.0 - definition.Locate[0]) < 1e-6 &&
                        Math.Abs(p.Y * 1000.0 - definition.Locate[1]) < 1e-6).ToArray();
                if (candidates.Length != 1) throw new SwStepFailure("profile locate point is missing or ambiguous");
                var data = (IStructuralMemberFeatureData)((IFeature)member).GetDefinition();
                // Selections must be opened for editing before the locate point can be assigned.
                // Access is released here only when the modification did not commit; a committed
                // ModifyDefinition is left to close it.
                if (!data.AccessSelections((ModelDoc2)_ctx.Doc, null)) throw new SwStepFailure("member locate selections could not be accessed");
                bool committed = false;
                try
                {
                    data.LocateProfilePoint = (SketchPoint)candidates[0];
                    committed = ((IFeature)member).ModifyDefinition(data, _ctx.Doc, null);
                    if (!committed) throw new SwStepFailure("member locate point could not be set");
                }
                finally { if (!committed) data.ReleaseSelectionAccess(); }
                // The profile sketch is fetched again after this rebuild instead of reusing the
                // earlier reference.
                _ctx.Doc.EditRebuild3();
                CheckFeatureHealthy(member);
                embedded = MemberProfileSketch(member);
            }
            SketchFrame actualProfileFrame = _sketches.ReadSketchFrame((ISketch)((IFeature)embedded).GetSpecificFeature2());
            // The frame read back from the embedded sketch must agree with the first group's
            // planned profile frame, with the locate point taken into account.
            if (!WeldmentGeometry.ProfileFrameMatches(actualProfileFrame, definition.Groups[0].ProfileFrame, definition.Locate))
                throw new SwStepFailure("structural member profile frame differs from the plan");
            // The returned set holds the base names of the dimensions that got an equation, and
            // the planar cuts receive it.
            HashSet<string> boundDimensions = BindEmbeddedProfile(step, profile, embedded);
            ApplyMemberPlanarCuts(step, definition, member, profile, embedded, boundDimensions, tolerances);
            // Every solid in the part is a candidate, and each planned body reference must match
            // exactly one of them or the step fails.
            List<IBody2> solids = AllMemberSolids();
            foreach (MemberBodyRef reference in definition.Bodies)
            {
                MatchMemberProbe(reference.Probe, solids, tolerances, "structural member body");
            }
            _sketches.SafeRename(member, step.Name);
            if (member.Name != step.Name) _ctx.Exporter.RecordNote("structural member kept native label '" + member.Name + "'; requested '" + step.Name + "'");
            return member;
        }

        /// <summary>
        /// Walks the member's sub-features and requires exactly one of type "ProfileFeature"; zero
        /// or several throw.
        /// </summary>
        private Feature MemberProfileSketch(Feature member)
        {
            var profiles = new List<Feature>();
            for (var f = (Feature)((IFeature)member).GetFirstSubFeature(); f != null; f = (Feature)((IFeature)f).GetNextSubFeature())
                if (((IFeature)f).GetTypeName2() == "ProfileFeature") profiles.Add(f);
            if (profiles.Count != 1) throw new SwStepFailure("structural member profile sketch is missing or ambiguous");
            return profiles[0];
        }

        /// <summary>
        /// The default part template is used when the preference names an existing file; otherwise
        /// a fixed template path is tried. The temporary part gets MMGS units, a copy of the main
        /// part's global variables, and a context that shares the application, exporter, log and
        /// measure with the main context. The finally block closes it and reactivates the main part
        /// on every path, so later steps in _ctx act on the right document.
        /// </summary>
        private string WriteMemberProfile(PlanStep step, StructuralMemberDefinition definition, SwWeldmentProfiles profiles, out BuiltSketch built)
        {
            string template = _ctx.Sw.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplatePart);
            if (string.IsNullOrEmpty(template) || !File.Exists(template))
                template = @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2026\templates\Part.prtdot";
            var temp = (IModelDoc2)_ctx.Sw.NewDocument(template, 0, 0, 0);
            if (temp == null) throw new SwStepFailure("temporary profile part creation failed");
            try
            {
                int tempErrors = 0;
                // The temporary part is activated without a rebuild, and a nonzero error code
                // aborts before anything is built in it.
                _ctx.Sw.ActivateDoc3(temp.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref tempErrors);
                if (tempErrors != 0) throw new SwStepFailure("temporary profile part activation failed: " + tempErrors);
                temp.Extension.SetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitSystem, 0,
                    (int)swUnitSystem_e.swUnitSystem_MMGS);
                IEquationMgr tempEq = temp.GetEquationMgr();
                // Only equations flagged as global variables are copied, appended in their
                // original order with index -1, so profile equations that name them can evaluate
                // in the temporary part. One failed copy aborts the profile.
                for (int i = 0; i < _ctx.Eq.GetCount(); i++)
                    if (_ctx.Eq.get_GlobalVariable(i) && tempEq.Add2(-1, _ctx.Eq.get_Equation(i), false) < 0)
                        throw new SwStepFailure("profile global variable could not be copied");
                tempEq.EvaluateAll();
                var tempCtx = new SwDocContext
                {
                    Sw = _ctx.Sw,
                    Doc = temp,
                    Part = (IPartDoc)temp,
                    Ext = temp.Extension,
                    Fm = temp.FeatureManager,
                    Skm = temp.SketchManager,
                    Eq = tempEq,
                    DocTitle = temp.GetTitle(),
                    AngularEquationsInDegrees = _ctx.AngularEquationsInDegrees,
                    Exporter = _ctx.Exporter,
                    Log = _ctx.Log,
                    Measure = _ctx.Measure
                };
                var tempSketches = new SwSketchBuilder(tempCtx);
                // The "~profile" suffix and fixed name keep this temporary step apart from the
                // plan step whose Index it reuses.
                PlanStep tempStep = new PlanStep { Index = step.Index, NodeId = step.NodeId + "~profile", Name = "member_profile" };
                // The profile gets radius dimensions for live circle radii, so those sizes stay
                // driven by dimensions in the saved profile.
                built = tempSketches.Build(tempStep, DrivenMemberProfile(definition.Profile), null);
                // A locate point is added only when no existing sketch point lies within 1e-6 mm
                // of it.
                if (definition.Locate != null && !SwCom.Objs(((ISketch)((IFeature)built.SketchFeature).GetSpecificFeature2()).GetSketchPoints2()).OfType<ISketchPoint>()
                    .Any(p => Math.Abs(p.X * 1000.0 - definition.Locate[0]) < 1e-6 && Math.Abs(p.Y * 1000.0 - definition.Locate[1]) < 1e-6))
                {
                    temp.ClearSelection2(true);
                    if (!((IFeature)built.SketchFeature).Select2(false, 0)) throw new SwStepFailure("profile sketch selection failed");
                    // The first InsertSketch opens the selected sketch for editing. The one in
                    // finally closes it even when point creation fails, and the millimetre
                    // coordinates are converted with MmToM.
                    tempCtx.Skm.InsertSketch(true);
                    try { if (tempCtx.Skm.CreatePoint(definition.Locate[0] * MmToM, definition.Locate[1] * MmToM, 0) == null) throw new SwStepFailure("profile locate point creation failed"); }
                    finally { tempCtx.Skm.InsertSketch(true); }
                }
                // The sketch is selected again right before saving, since the locate-point edit
                // may have cleared the selection.
                temp.ClearSelection2(true);
                if (!((IFeature)built.SketchFeature).Select2(false, 0)) throw new SwStepFailure("library profile sketch selection failed");
                int errors = 0, warnings = 0;
                string fullPath;
                // Only I/O and access errors from preparing the folder become a SwStepFailure;
                // other exceptions pass through unchanged.
                try { fullPath = profiles.Prepare(definition.ProfileFile); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { throw new SwStepFailure("library profile folder could not be prepared: " + ex.Message); }
                // The save counts as failed if the call returns false, reports any error code, or
                // leaves no file at the path.
                if (!temp.Extension.SaveAs3(fullPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                    null, null, ref errors, ref warnings) || errors != 0 || !File.Exists(fullPath))
                    throw new SwStepFailure("library profile save failed: " + errors);
                return fullPath;
            }
            finally
            {
                _ctx.Sw.CloseDoc(temp.GetTitle());
                int err = 0;
                _ctx.Sw.ActivateDoc3(_ctx.Doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref err);
                if (err != 0) throw new SwStepFailure("part reactivation after profile creation failed: " + err);
            }
        }

        /// <summary>
        /// Returns a new definition with the same frame, host, entities, relations and generated
        /// flag; the dimensions are copied into a list, so the input array is not changed. A circle
        /// with a live radius and no radius dimension gets one. If the id "c1_member_radius" is
        /// already used, underscores are appended until it is unique, giving "c1_member_radius_".
        /// </summary>
        private static SketchDefinition DrivenMemberProfile(SketchDefinition profile)
        {
            List<SketchDimension> dimensions = profile.Dimensions.ToList();
            var ids = new HashSet<string>(dimensions.Select(d => d.Id));
            foreach (SketchEntity circle in profile.Entities.Where(e => e.Type == "circle" && e.Radius != null && e.Radius.IsLive))
            {
                if (dimensions.Any(d => d.Type == "radius" && d.TargetId == circle.Id)) continue;
                string id = circle.Id + "_member_radius";
                while (!ids.Add(id)) id += "_";
                dimensions.Add(new SketchDimension { Id = id, Type = "radius", TargetId = circle.Id, Value = circle.Radius });
            }
            return new SketchDefinition
            {
                Frame = profile.Frame,
                Host = profile.Host,
                Entities = profile.Entities,
                Relations = profile.Relations,
                Dimensions = dimensions.ToArray(),
                Generated = profile.Generated
            };
        }

        /// <summary>
        /// Each bound equation binding of the temporary sketch is moved onto the embedded sketch by
        /// keeping the dimension name before '@' and appending the embedded feature's name. For
        /// example, "D1@Sketch1" becomes "D1@" plus that name. Repeated targets are skipped.
        /// Failures are recorded as "numeric_only" plus a note instead of throwing, and equations
        /// are evaluated and the part rebuilt once after all of them are added.
        /// </summary>
        private HashSet<string> BindEmbeddedProfile(PlanStep step, BuiltSketch source, Feature embedded)
        {
            HashSet<string> bound = new HashSet<string>();
            HashSet<string> profileCuts = new HashSet<string>(StringComparer.Ordinal);
            foreach (BindingRecord original in source.Bindings.Where(b => b.Role == "equation" && b.Status == "bound" && b.EquationText != null))
            {
                string dimension = EquationText.DimensionTarget(original.Target);
                string target = dimension.Split('@')[0] + "@" + embedded.Name;
                if (!bound.Add(target)) continue;
                var parameter = _ctx.Doc.Parameter(target) as Dimension;
                // The binding only succeeds if the target resolves to a Dimension and the
                // equation, written as "target" = (text), can be appended.
                bool ok = parameter != null && _ctx.Eq.Add2(-1, "\"" + target + "\" = (" + original.EquationText + ")", false) >= 0;
                _ctx.Exporter.RecordBinding(new BindingRecord { NodeId = step.NodeId, Role = "member_profile",
                    Status = ok ? "bound" : "numeric_only", Target = target, EquationText = original.EquationText });
                if (!ok) _ctx.Exporter.RecordNote("embedded profile dimension could not bind its equation: " + target);
                else profileCuts.Add(dimension.Split('@')[0]);
            }
            _ctx.Eq.EvaluateAll();
            _ctx.Doc.EditRebuild3();
            return profileCuts;
        }

        /// <summary>
        /// Every solid body of the part is returned, not only member bodies. If any entry is not an
        /// IBody2, the whole read fails rather than returning a partial list.
        /// </summary>
        private List<IBody2> AllMemberSolids()
        {
            object[] values = SwCom.Objs(_ctx.Part.GetBodies2((int)swBodyType_e.swSolidBody, false));
            if (values.Any(v => !(v is IBody2))) throw new SwStepFailure("a current member solid body could not be read");
            return values.Cast<IBody2>().ToList();
        }

        /// <summary>
        /// IsSame returns 1 when both references point to the same model object, and only that
        /// value counts as a match.
        /// </summary>
        private bool SameWeldObject(object a, object b) => _ctx.Sw.IsSame(a, b) == 1;

        /// <summary>
        /// Falls back to matching across all solids when the reference has no member step, the step
        /// has no feature, or that feature is no longer a "WeldMemberFeat". Otherwise candidates
        /// must both come from the feature and carry the referenced segment.
        /// </summary>
        private IBody2 ResolveMemberBody(MemberBodyRef reference, PlanTolerances tolerances)
        {
            Feature feature;
            if (!reference.MemberStep.HasValue || !_featuresByStep.TryGetValue(reference.MemberStep.Value, out feature) ||
                feature == null || feature.GetTypeName2() != "WeldMemberFeat")
            {
                _ctx.Exporter.RecordNote("member feature is no longer native; resolving its current body by the verified probe");
                return MatchMemberProbe(reference.Probe, AllMemberSolids(), tolerances, "member body after runtime bake");
            }
            SketchSegment segment = MemberSegment(reference.Segment);
            var data = (IStructuralMemberFeatureData)((IFeature)feature).GetDefinition();
            // Resolve the held body through the row's own authoritative sketch segment; comparing the
            // full probe signatures of two physical tubes can be ambiguous even though their member row
            // is not. The exact probe remains the physical ownership proof.
            List<IBody2> all = AllMemberSolids();
            var candidates = all
                .Where(body => SwCom.Objs(body.GetFeatures()).Any(f => SameWeldObject(f, feature)) &&
                               SwCom.Objs(data.GetSketchSegments((Body2)body)).Any(s => SameWeldObject(s, segment)))
                .ToList();
            // When no body passes the feature and segment filter, the probe is checked against
            // every solid instead.
            return MatchMemberProbe(reference.Probe, candidates.Count > 0 ? candidates : all, tolerances, "member body");
        }

        /// <summary>
        /// Bounds come from extreme points along +X/−X, +Y/−Y and +Z/−Z, and each keeps only the
        /// coordinate for its own axis, in millimetres. For example, along (0,1,0) an extreme y of
        /// 0.05 m gives Max.Y = 50. Volume converts m³ to mm³ (1e-6 m³ → 1000 mm³), and the finally
        /// block clears the selection and releases the COM object.
        /// </summary>
        private WeldBodyMeasurement MeasureMemberBody(IBody2 body, bool includeMass = true)
        {
            var measurement = new WeldBodyMeasurement();
            double[] minimum = new double[3], maximum = new double[3];
            for (int axis = 0; axis < 3; ++axis)
            {
                double x, y, z;
                double[] direction = new double[3];
                direction[axis] = 1;
                if (!body.GetExtremePoint(direction[0], direction[1], direction[2], out x, out y, out z))
                    throw new SwStepFailure("member body extreme point unreadable");
                maximum[axis] = new double[] { x, y, z }[axis] * 1000.0;
                if (!body.GetExtremePoint(-direction[0], -direction[1], -direction[2], out x, out y, out z))
                    throw new SwStepFailure("member body extreme point unreadable");
                minimum[axis] = new double[] { x, y, z }[axis] * 1000.0;
            }
            measurement.Min = new Vec3(minimum[0], minimum[1], minimum[2]);
            measurement.Max = new Vec3(maximum[0], maximum[1], maximum[2]);
            if (!includeMass)
                return measurement;
            _ctx.Doc.ClearSelection2(true);
            if (!body.Select(false, 0)) throw new SwStepFailure("member body mass selection failed");
            var mass = (IMassProperty2)_ctx.Ext.CreateMassProperty2();
            if (mass == null) throw new SwStepFailure("member mass properties unavailable");
            try
            {
                // If the accuracy setting does not read back as 2 or the recalculation fails, the
                // step fails rather than using a rougher volume.
                mass.AccuracyLevel = 2;
                if (mass.AccuracyLevel != 2 || !mass.Recalculate()) throw new SwStepFailure("member mass properties could not be recalculated accurately");
                measurement.Volume = mass.Volume * 1.0e9;
            }
            finally { _ctx.Doc.ClearSelection2(true); if (Marshal.IsComObject(mass)) Marshal.ReleaseComObject(mass); }
            return measurement;
        }

        /// <summary>
        /// The linear tolerance is the larger of the absolute tolerance and the relative tolerance
        /// times the probe diagonal. For example, a 500 mm diagonal with relative 0.001 and
        /// absolute 0.01 gives 0.5 mm. Bounds are checked first and volume is measured only for
        /// candidates that pass, and the probe record is written before the step fails on zero or
        /// several matches.
        /// </summary>
        private IBody2 MatchMemberProbe(BodyProbe probe, IEnumerable<IBody2> candidates, PlanTolerances tolerances, string what)
        {
            if (probe.Kind != "solid" || probe.BboxMin == null || probe.BboxMax == null || probe.VolumeMm3 == null) throw new SwStepFailure(what + " probe lacks solid bounds and volume");
            double linearTolerance = Math.Max(tolerances.LinearAbsoluteMm, tolerances.LinearRelative * probe.BboxMax.Value.DistanceTo(probe.BboxMin.Value));
            List<IBody2> matched = new List<IBody2>();
            double worst = 0;
            foreach (IBody2 candidate in candidates)
            {
                // Signals progress once per candidate during the scan.
                SwWatchdog.BeatCurrent("matching " + what);
                WeldBodyMeasurement bounds = MeasureMemberBody(candidate, includeMass: false);
                // delta is the largest deviation of any minimum or maximum coordinate on any axis.
                double delta = Enumerable.Range(0, 3).Max(i => Math.Max(Math.Abs(bounds.Min[i] - probe.BboxMin.Value[i]), Math.Abs(bounds.Max[i] - probe.BboxMax.Value[i])));
                if (delta > linearTolerance) continue;
                double volume = MeasureMemberBody(candidate).Volume;
                // The volume tolerance is relative to the probe volume, but never based on less
                // than 1 mm³, so very small probes still get a nonzero allowance.
                if (Math.Abs(volume - probe.VolumeMm3.Value) <= tolerances.VolumeRelative * Math.Max(1, Math.Abs(probe.VolumeMm3.Value)))
                {
                    matched.Add(candidate);
                    // Report the diagnostic for the actual match, not the largest failed bound.
                    worst = Math.Max(worst, delta);
                }
            }
            string result = matched.Count == 1 ? "matched" : matched.Count == 0 ? "unmatched" : "ambiguous";
            _ctx.Exporter.RecordProbe(new ProbeRecord { Kind = "body", Result = result, WorstDistanceMm = worst, Detail = what + ": " + matched.Count + " matches by exact bounds and volume (distance is the largest bound delta)" });
            if (matched.Count != 1) throw new SwStepFailure(what + " probe " + result);
            return matched[0];
        }

        /// <summary>
        /// Wraps the single body reference in a scope with no member bodies and requires exactly
        /// one resolved body.
        /// </summary>
        public IBody2 ResolveMotionBody(BodyMotionDefinition definition, PlanStep step, PlanTolerances tolerances)
        {
            ExtrudeDefinition scope = new ExtrudeDefinition
            {
                FeatureBodies = new[] { definition.Body },
                MemberBodies = new MemberBodyRef[0]
            };
            return ResolveExtrudeScopeBodies(scope, step, tolerances).Single();
        }

        /// <summary>
        /// Returns an empty list when no body is requested, before the tolerance check. Feature
        /// bodies resolve first and then member bodies, and a body already held is not added twice.
        /// </summary>
        private List<IBody2> ResolveExtrudeScopeBodies(ExtrudeDefinition def, PlanStep step, PlanTolerances tolerances)
        {
            List<IBody2> bodies = new List<IBody2>();
            bool requested = (def.FeatureBodies != null && def.FeatureBodies.Length > 0) ||
                (def.MemberBodies != null && def.MemberBodies.Length > 0);
            if (!requested) return bodies;
            if (tolerances == null)
                throw new SwStepFailure("extrude " + step.Name + ": a scoped cut requires the plan tolerances");

            foreach (PlanBodyRef reference in def.FeatureBodies ?? new PlanBodyRef[0])
            {
                Feature feature;
                if (!_featuresByStep.TryGetValue(reference.SourceStep, out feature) || feature == null)
                    throw new SwStepFailure("extrude " + step.Name + ": scope body feature step " + reference.SourceStep + " is no longer native; refusing the scope instead of probing every body (the runtime fallback bakes the exact geometry)");
                // Only solids produced by the referenced feature are probed. An empty set fails
                // instead of widening to every body.
                List<IBody2> feasible = AllMemberSolids().Where(body => SwCom.Objs(body.GetFeatures()).Any(f => SameWeldObject(f, feature))).ToList();
                if (feasible.Count == 0) throw new SwStepFailure("extrude " + step.Name + ": no current body carries scope body feature step " + reference.SourceStep + "; refusing the scope instead of probing every body (the runtime fallback bakes the exact geometry)");
                IBody2 body = MatchMemberProbe(reference.Probe, feasible, tolerances, "scoped extrude body");
                if (!bodies.Any(held => SameWeldObject(held, body))) bodies.Add(body);
            }
            foreach (MemberBodyRef reference in def.MemberBodies ?? new MemberBodyRef[0])
            {
                IBody2 body = ResolveMemberBody(reference, tolerances);
                if (!bodies.Any(held => SameWeldObject(held, body))) bodies.Add(body);
            }
            return bodies;
        }

        /// <summary>
        /// Bodies are appended to the current selection with the given mark, default 8; the
        /// selection is not cleared first, and an empty list leaves it untouched.
        /// </summary>
        private void SelectScopeBodies(List<IBody2> bodies, string stepName, int mark = 8)
        {
            if (bodies.Count == 0) return;
            SelectData data = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            data.Mark = mark;
            foreach (IBody2 body in bodies)
                if (!body.Select2(true, data)) throw new SwStepFailure("extrude " + stepName + ": scope body selection failed");
        }
    }
}
