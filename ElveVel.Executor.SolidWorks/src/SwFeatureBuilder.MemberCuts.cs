/*
 * Post-processes native CAD features after they are inserted: it re-seats the location points of a
 * hole-wizard template, syncs that template's cosmetic threads, and trims structural member bodies
 * with planar butt cuts. Every failed check or refused API call throws SwStepFailure with a short
 * reason code. The hole helpers work on one wizard feature through its definition's
 * selection-access window and a sketch edit. The member helpers find the single solid owned by a
 * member segment and compare it with a precomputed probe. When it differs, they build anchor and
 * support planes, bind an equation, trim the body and delete the surplus pieces. They record each
 * helper feature in _memberAuxiliaryFeatures until TakeMemberAuxiliaryFeatures drains it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ElveVel.Executor.Core;
namespace ElveVel.Executor.SolidWorks;

public sealed partial class SwFeatureBuilder
{
    /// <summary>
    /// Moves the wizard's location sketch onto the given model points and makes each one coincident
    /// with the matching source point; source and modelPoints are paired by index, and modelPoints
    /// needs at least source.Length entries.
    /// </summary>
    private void AttachTemplateTapLocations(Feature wizard, SketchPoint[] source,
        Vec3[] modelPoints, int seedPointCount)
    {
        var owner = (IWizardHoleFeatureData2)wizard.GetDefinition();
        // Every successful AccessSelections is paired with ReleaseSelectionAccess in the finally
        // below, even if reading the points throws.
        if (!owner.AccessSelections(_ctx.Doc, null))
            throw new SwStepFailure("sw_hole_template_location_access_failed");
        ISketchPoint[] points;
        ISketch sketch;
        try
        {
            points = SwCom.Objs(owner.GetSketchPoints()).Cast<ISketchPoint>().ToArray();
            // The sketch comes from the first point, so a wizard with no location points fails
            // here with an index error.
            sketch = points[0].GetSketch();
        }
        finally { owner.ReleaseSelectionAccess(); }
        // Compares the point count with the count seen when the template was seeded; any other
        // count stops the step before anything is edited.
        if (points.Length != seedPointCount)
            throw new SwStepFailure("sw_hole_template_seed_positions_changed");
        Feature sketchFeature = null;
        // Scans the wizard's sub-features for the one whose native sketch IsSame reports as this
        // sketch; if several match, the last one wins.
        for (var sub = wizard.GetFirstSubFeature() as Feature; sub != null;
            sub = sub.GetNextSubFeature() as Feature)
            if (sub.GetSpecificFeature2() is ISketch native &&
                _ctx.Sw.IsSame(native, sketch) == 1) sketchFeature = sub;
        _ctx.Doc.ClearSelection2(true);
        // EditSketch acts on the current selection, so the selection is cleared and the sketch
        // feature is selected alone first.
        if (sketchFeature == null || !sketchFeature.Select2(false, 0))
            throw new SwStepFailure("sw_hole_template_location_identity_missing");
        _ctx.Doc.EditSketch();
        try
        {
            // Clears the existing relations, so the coincident constraints added below are the
            // only ones tying the points.
            sketch.RelationManager.DeleteAllRelations();
            // Delete from the end so a mid-loop failure never leaves a sparse index
            // hole; source points reselect only after the full pass succeeds.
            for (var i = points.Length - 1; i >= source.Length; i--)
            {
                // Each surplus point is selected alone, because EditDelete removes whatever is
                // selected; with 5 points and 3 sources, indices 4 and then 3 are deleted.
                _ctx.Doc.ClearSelection2(true);
                if (!points[i].Select2(false, 0))
                    throw new SwStepFailure("sw_hole_template_surplus_point_selection_failed");
                _ctx.Doc.EditDelete();
            }
            var utility = (IMathUtility)_ctx.Sw.GetMathUtility();
            for (var i = 0; i < source.Length; i++)
            {
                var model = modelPoints[i];
                // Scales the model point from millimetres to metres and maps it into sketch space
                // with ModelToSketchTransform; for example, (10, 0, 0) mm becomes (0.01, 0, 0) m
                // before the transform.
                var values = SwCom.Dbls(((IMathPoint)((IMathPoint)utility.CreatePoint(new[]
                {
                    model.X * MmToM, model.Y * MmToM, model.Z * MmToM
                })).MultiplyTransform(sketch.ModelToSketchTransform)).ArrayData);
                // Reuses the existing point at the same index and creates a new one only when
                // there are more sources than surviving points.
                var point = i < points.Length ? points[i] : _ctx.Skm.CreatePoint(
                    values[0], values[1], values[2]);
                if (point == null || !point.SetCoords(values[0], values[1], values[2]))
                    throw new SwStepFailure("sw_hole_template_point_edit_failed");
                _ctx.Doc.ClearSelection2(true);
                // The sketch point is selected first and the source point is appended to it, so
                // the coincident constraint joins exactly these two.
                if (!point.Select4(false, null) || !source[i].Select4(true, null))
                    throw new SwStepFailure("sw_hole_template_source_point_selection_failed");
                _ctx.Doc.SketchAddConstraints("sgCOINCIDENT");
            }
            _ctx.Doc.ClearSelection2(true);
        }
        finally { _ctx.Skm.InsertSketch(true); }
    }

    /// <summary>
    /// Finds a thread callout, optionally commits a catalog major diameter to the wizard, then
    /// copies the wizard's standard, size, diameter and callout onto each cosmetic thread under it,
    /// and rebuilds at the end.
    /// </summary>
    private void RefreshTemplateCosmetics(Feature wizard,
        IDimension controllerDimension, double? catalogMajor)
    {
        var owner = (IWizardHoleFeatureData2)wizard.GetDefinition();
        var controllerFeature = controllerDimension?.GetFeatureOwner();
        // A controller dimension must belong to a CosmeticThread feature; without one, the wizard
        // itself must report Type 48 and ThreadEndCondition 1.
        if ((controllerDimension != null && (controllerFeature == null ||
            ((IFeature)controllerFeature).GetTypeName2() != "CosmeticThread")) ||
            (controllerDimension == null && (owner.Type != 48 || owner.ThreadEndCondition != 1)))
            throw new SwStepFailure("sw_hole_template_thread_controller_missing");
        var threadCallout = controllerFeature == null ? null :
            ((ICosmeticThreadFeatureData)((IFeature)controllerFeature).GetDefinition()).ThreadCallout;
        // Fallback used only with a catalog major: the distinct non-blank callouts of the cosmetic
        // threads are gathered. Two threads both reading the same callout give one entry and it is
        // used; two different callouts leave it blank and the step fails below.
        if (string.IsNullOrWhiteSpace(threadCallout) && catalogMajor != null)
        {
            var callouts = new HashSet<string>(StringComparer.Ordinal);
            for (var sub = wizard.GetFirstSubFeature() as Feature; sub != null;
                sub = sub.GetNextSubFeature() as Feature)
                if (((IFeature)sub).GetTypeName2() == "CosmeticThread")
                {
                    var data = (ICosmeticThreadFeatureData)((IFeature)sub).GetDefinition();
                    try { if (!string.IsNullOrWhiteSpace(data.ThreadCallout)) callouts.Add(data.ThreadCallout); }
                    finally { Marshal.ReleaseComObject(data); }
                }
            if (callouts.Count == 1) threadCallout = callouts.Single();
        }
        if (string.IsNullOrWhiteSpace(threadCallout))
            throw new SwStepFailure("sw_hole_template_native_callout_unavailable");
        if (catalogMajor != null)
        {
            if (!owner.AccessSelections(_ctx.Doc, null))
                throw new SwStepFailure("sw_hole_template_major_access_failed");
            // The committed flag makes the finally call ReleaseSelectionAccess only when the
            // commit did not succeed.
            var committed = false;
            try
            {
                owner.ThreadDiameter = catalogMajor.Value;
                committed = wizard.ModifyDefinition(owner, _ctx.Doc, null);
                if (!committed) throw new SwStepFailure("sw_hole_template_major_commit_failed");
            }
            finally { if (!committed) owner.ReleaseSelectionAccess(); }
            // Re-reads the definition, so the values snapshotted below come from the committed
            // wizard.
            owner = (IWizardHoleFeatureData2)wizard.GetDefinition();
        }
        // Collects persistent references first; each is resolved again just before its own edit,
        // and one that no longer resolves to a Feature fails the step.
        var references = new List<byte[]>();
        for (var sub = wizard.GetFirstSubFeature() as Feature; sub != null;
            sub = sub.GetNextSubFeature() as Feature)
            if (((IFeature)sub).GetTypeName2() == "CosmeticThread")
                references.Add((byte[])_ctx.Ext.GetPersistReference3(sub));
        // Reads the wizard values once, and every cosmetic thread receives the same values.
        var standard = owner.Standard2;
        var fastenerType = owner.FastenerType2;
        var standardName = owner.FastenerType;
        var size = owner.FastenerSize;
        var diameter = owner.ThreadDiameter;
        foreach (var reference in references)
        {
            var raw = _ctx.Ext.GetObjectByPersistReference3(reference, out var status);
            if (status != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok ||
                !(raw is Feature feature))
                throw new SwStepFailure("sw_hole_template_cosmetic_identity_changed");
            var data = (ICosmeticThreadFeatureData)feature.GetDefinition();
            if (!data.AccessSelections(_ctx.Doc, null))
                throw new SwStepFailure("sw_hole_template_cosmetic_access_failed");
            bool committed = false;
            try
            {
                // Standard, standard type and size are copied only when FastenerType2 is 42;
                // otherwise only the diameter and callout change.
                if (fastenerType == 42)
                {
                    data.Standard = standard;
                    data.StandardType = standardName;
                    data.Size = size;
                }
                data.Diameter = diameter;
                data.ThreadCallout = threadCallout;
                // Uses the same wizard condition as the controller check, setting EndCondition and
                // ApplyThread to 2.
                if (owner.Type == 48 && owner.ThreadEndCondition == 1)
                {
                    data.EndCondition = 2;
                    data.ApplyThread = 2;
                }
                committed = feature.ModifyDefinition((object)data, _ctx.Doc, null);
                if (!committed) throw new SwStepFailure("sw_hole_template_cosmetic_commit_failed");
            }
            finally { if (!committed) data.ReleaseSelectionAccess(); }
        }
        // Evaluates the equations before the forced rebuild, so the rebuild sees the current
        // equation values.
        _ctx.Eq.EvaluateAll();
        if (!_ctx.Doc.ForceRebuild3(false))
            throw new SwStepFailure("sw_hole_template_cosmetic_rebuild_failed");
    }
    /// <summary>
    /// Hands back a copy of the recorded helper features and empties the list, so each feature is
    /// returned by one call only.
    /// </summary>
    public List<Feature> TakeMemberAuxiliaryFeatures()
    {
        var result = new List<Feature>(_memberAuxiliaryFeatures);
        _memberAuxiliaryFeatures.Clear();
        return result;
    }

    /// <summary>
    /// Returns the one member solid that carries the member feature and is owned by the given
    /// sketch segment. No match or several matches fail, as does a body owned by more than one
    /// segment.
    /// </summary>
    private IBody2 ExactMemberSegmentBody(Feature member, MemberSegmentRef reference)
    {
        var segment = MemberSegment(reference);
        var data = (IStructuralMemberFeatureData)member.GetDefinition();
        var matches = AllMemberSolids().Where(body =>
            SwCom.Objs(body.GetFeatures()).Any(f => SameWeldObject(f, member)) &&
            SwCom.Objs(data.GetSketchSegments((Body2)body)).Any(s => SameWeldObject(s, segment))).ToArray();
        if (matches.Length != 1) throw new SwStepFailure(
            "planar butt target has missing or ambiguous native feature/segment ownership");
        if (SwCom.Objs(data.GetSketchSegments((Body2)matches[0])).Length != 1)
            throw new SwStepFailure("planar butt target is a merged native body");
        return matches[0];
    }

    /// <summary>
    /// Tests the body against the probe's bounding box and volume. With a 500 mm diagonal,
    /// LinearRelative 1e-4 and LinearAbsoluteMm 0.01, the box tolerance is max(0.01, 0.05) = 0.05
    /// mm per coordinate.
    /// </summary>
    private bool CanonicalMemberProbeMatches(IBody2 body, BodyProbe probe, PlanTolerances tolerances)
    {
        if (probe.Kind != "solid" || probe.BboxMin == null || probe.BboxMax == null || probe.VolumeMm3 == null)
            throw new SwStepFailure("planar butt body probe lacks solid bounds and volume");
        var diagonal = probe.BboxMax.Value.DistanceTo(probe.BboxMin.Value);
        var tolerance = Math.Max(tolerances.LinearAbsoluteMm,
            tolerances.LinearRelative * diagonal);
        var measured = MeasureMemberBody(body);
        var delta = Enumerable.Range(0, 3).Max(i => Math.Max(
            Math.Abs(measured.Min[i] - probe.BboxMin.Value[i]),
            Math.Abs(measured.Max[i] - probe.BboxMax.Value[i])));
        if (delta > tolerance) return false;
        var volume = Math.Abs(MeasureMemberBody(body, true).Volume - probe.VolumeMm3.Value);
        // The volume limit scales with the probe volume but never drops below VolumeRelative times
        // 1, so a 0.5 mm³ probe is judged as if it were 1.
        return volume <= tolerances.VolumeRelative * Math.Max(1, Math.Abs(probe.VolumeMm3.Value));
    }

    /// <summary>
    /// Resolves the embedded profile's circle dimension for id and checks its live value against
    /// the authored circle radius; diameter reports whether the native dimension holds a diameter.
    /// </summary>
    private Dimension MemberSupportRadius(StructuralMemberDefinition definition,
        Feature embedded, string id, out bool diameter)
    {
        var authored = definition.Profile.Dimensions.Single(d => d.Id == id);
        var target = definition.Profile.Entities.Single(e =>
            e.Id == authored.TargetId && e.Type == "circle");
        // The parameter must exist, its target name must start with id, and it must belong to the
        // embedded feature.
        if (_ctx.Doc.Parameter(id + "@" + embedded.Name) is not Dimension radius ||
            EquationText.DimensionTarget(radius.FullName).Split('@')[0] != id ||
            !DimensionName.BelongsToAny(radius.FullName, new HashSet<string> { embedded.Name }))
            throw new SwStepFailure(
                "planar butt outer radius dimension is missing from its embedded profile");
        var values = SwCom.Dbls(radius.GetSystemValue3(
            (int)swInConfigurationOpts_e.swThisConfiguration, null));
        if (values.Length != 1)
            throw new SwStepFailure("planar butt outer radius dimension is unreadable");
        // The authored radius is in millimetres and the system value is in metres, so the radius
        // is scaled before matching.
        var match = RadiusDimension.Match(target.Radius!.Value * MmToM, values[0], true);
        if (!match.Accepted) throw new SwStepFailure(
            "planar butt outer radius dimension has the wrong value");
        diameter = match.IsDiameter;
        return radius;
    }

    /// <summary>
    /// For each member segment with planar cuts, leaves the body alone if it already matches its
    /// probe. Otherwise it builds an offset support plane bound by an equation, trims, keeps the
    /// piece that matches the probe and deletes the rest.
    /// </summary>
    private void ApplyMemberPlanarCuts(PlanStep step, StructuralMemberDefinition definition, Feature member,
        BuiltSketch sourceProfile, Feature embedded,
        HashSet<string> profileBindings, PlanTolerances tolerances)
    {
        if (definition.PlanarCuts.Length == 0) return;
        // The null character separates the two ids, so node "a" with entity "bc" cannot share a
        // key with node "ab" and entity "c".
        foreach (var group in definition.PlanarCuts.GroupBy(c =>
            c.Segment.SketchNodeId + "\0" + c.Segment.EntityId))
        {
            var first = group.First();
            var exactProbe = definition.Bodies.Single(b =>
                b.Segment.SketchNodeId == first.Segment.SketchNodeId &&
                b.Segment.EntityId == first.Segment.EntityId).Probe;
            var target = ExactMemberSegmentBody(member, first.Segment);
            // A body that already matches the probe needs no cut, so the whole group is skipped.
            if (CanonicalMemberProbeMatches(target, exactProbe, tolerances)) continue;
            // Only groups with a single cut reach the trimming code.
            if (group.Count() != 1) throw new SwStepFailure(
                "planar butt segment needs multiple cuts; intermediate kept body deferred");
            // Every live radius in the source profile must already be bound to the embedded
            // profile before any plane is added.
            foreach (var radius in sourceProfile.Definition.Dimensions.Where(d =>
                d.Type == "radius" && d.Value.IsLive))
                if (!profileBindings.Contains(radius.Id)) throw new SwStepFailure(
                    "planar butt profile radius has no live embedded binding");
            foreach (var cut in group)
            {
                SwWatchdog.BeatCurrent("canonical planar butt cut " +
                    cut.Segment.EntityId + "/" + cut.End);
                var dimension = MemberSupportRadius(definition, embedded,
                    cut.RadiusDimensionId, out var diameter);
                if (cut.Offset.Equation != null && !cut.Offset.IsLive)
                    throw new SwStepFailure("planar butt support driver is not bound");
                // Makes X perpendicular to Z and rebuilds Y as Z × X; with Z = (0, 0, 1) and X =
                // (1, 0, 1), X becomes (1, 0, 0) and Y becomes (0, 1, 0).
                var frame = PlaneFrames.Normalized(cut.Frame);
                frame.X = PlaneFrames.Unit(frame.X - frame.X.Dot(frame.Z) * frame.Z);
                if (frame.X.Length < 1e-6) throw new SwStepFailure(
                    "planar butt anchor has a degenerate in-plane axis");
                frame.Y = PlaneFrames.Cross(frame.Z, frame.X);
                var cleanup = new List<Feature>();
                var anchor = _sketches.CreateHelperPlane(frame,
                    step.Name + "_" + cut.Segment.EntityId + "_" + cut.End + "_anchor",
                    cleanup);
                // The helper plane is read back and its normal must be parallel to the requested
                // cut normal.
                var anchorFrame = _sketches.ReadPlaneFrame(anchor);
                if (!anchorFrame.HasValue || !PlaneFrames.Parallel(anchorFrame.Value.Z, cut.Frame.Z))
                    throw new SwStepFailure("planar butt anchor plane has the wrong normal");
                _ctx.Doc.ClearSelection2(true);
                if (!anchor.Select2(false, 0)) throw new SwStepFailure("planar butt anchor selection refused");
                var flip = (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Distance;
                var cutAmount = cut.Offset.Value;
                // Flips the offset when the offset sign and the normal agreement disagree. An
                // offset of -5 with a dot of +1 flips, and the plane is placed at a distance of
                // 0.005 m.
                if (cutAmount * anchorFrame.Value.Z.Dot(cut.Frame.Z) < 0)
                    flip |= (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_OptionFlip;
                if (_ctx.Fm.InsertRefPlane(flip, Math.Abs(cut.Offset.Value) * MmToM, 0, 0, 0, 0) == null)
                    throw new SwStepFailure("planar butt offset plane refused");
                var support = (Feature)_ctx.Ext.GetLastFeatureAdded();
                CheckFeatureHealthy(support);
                _sketches.SafeRename(support, step.Name + "_" + cut.Segment.EntityId + "_" + cut.End + "_support");
                // The offset dimension is found by its value in metres, the same absolute value
                // passed to InsertRefPlane.
                var offsetDimension = FindFeatureDimension(support, Math.Abs(cut.Offset.Value) * MmToM);
                if (offsetDimension == null) throw new SwStepFailure("planar butt offset dimension is missing");
                // A live offset is driven by its own equation wrapped in abs; otherwise it is tied
                // to the profile radius dimension, halved when that dimension is a diameter.
                string expression = cut.Offset.IsLive ? "abs((" + cut.Offset.Equation!.Text + "))" :
                    "\"" + EquationText.DimensionTarget(dimension.FullName) + "\"" + (diameter ? " / 2" : "");
                if (!AddEquationForDimension(offsetDimension, expression, "member_planar_cut"))
                    throw new SwStepFailure("planar butt offset equation refused");
                RecordBinding(step, "member_planar_cut", "bound", offsetDimension.FullName, expression);
                var canonicalFrame = PlaneFrames.Normalized(cut.Frame);
                // The expected support origin lies at the cut origin moved along the normalized
                // normal by the signed offset; the built plane must be parallel to it and within
                // 1e-6 mm of it.
                canonicalFrame.Origin = cut.Frame.Origin + cut.Offset.Value * canonicalFrame.Z;
                var definitionFrame = _sketches.ReadPlaneFrame(support);
                if (!definitionFrame.HasValue || !PlaneFrames.Parallel(definitionFrame.Value.Z, canonicalFrame.Z) ||
                    Math.Abs(PlaneFrames.OffsetMm(definitionFrame.Value, canonicalFrame.Origin)) > 1e-6)
                    throw new SwStepFailure("planar butt support plane differs from its canonical cut");
                // The helper and support planes are recorded only after the support plane passes
                // the check.
                _memberAuxiliaryFeatures.AddRange(cleanup);
                _memberAuxiliaryFeatures.Add(support);
                // Looks up the target body again and measures it before trimming; the surplus
                // pieces are later checked against these bounds.
                target = ExactMemberSegmentBody(member, cut.Segment);
                var before = MeasureMemberBody(target);
                _ctx.Doc.ClearSelection2(true);
                var trim = _ctx.Fm.InsertWeldmentTrimFeature2(4, 12,
                    0, new[] { new DispatchWrapper(target) }, new[] { new DispatchWrapper(support) }) as Feature;
                if (trim == null) throw new SwStepFailure("canonical planar butt trim refused");
                _ctx.Doc.EditRebuild3();
                CheckFeatureHealthy(trim);
                // The trim's descendants are the member solids that carry the trim feature, and
                // each must still be owned by the original segment alone.
                var pieces = AllMemberSolids().Where(b =>
                    SwCom.Objs(b.GetFeatures()).Any(f => SameWeldObject(f, trim))).ToArray();
                var definitionData = (IStructuralMemberFeatureData)member.GetDefinition();
                var sourceSegment = MemberSegment(cut.Segment);
                foreach (var piece in pieces)
                {
                    var native = SwCom.Objs(definitionData.GetSketchSegments((Body2)piece));
                    if (native.Length != 1 || !SameWeldObject(native[0], sourceSegment))
                        throw new SwStepFailure("planar butt trim descendant lost exact segment ownership");
                }
                // Exactly one piece is kept as the probe match; every other trim descendant counts
                // as surplus.
                var kept = MatchMemberProbe(exactProbe, pieces, tolerances,
                    "planar butt kept body");
                var surplus = pieces.Where(piece => !SameWeldObject(piece, kept)).ToArray();
                _sketches.SafeRename(trim, step.Name + "_" + cut.Segment.EntityId + "_" +
                    cut.End + "_planar_trim");
                _memberAuxiliaryFeatures.Add(trim);
                if (surplus.Length != 0)
                {
                    // Surplus pieces must lie within the pre-trim bounds, widened by the larger of
                    // the linear absolute tolerance and MmToM.
                    var tolerance = Math.Max(tolerances.LinearAbsoluteMm, MmToM);
                    if (surplus.Any(body => !WithinBounds(MeasureMemberBody(body), before, tolerance)))
                        throw new SwStepFailure(
                            "surplus planar butt piece lies outside its original owned body bounds");
                    _ctx.Doc.ClearSelection2(true);
                    // The first Select replaces the selection and each later one appends, so all
                    // surplus bodies go into one delete feature.
                    for (var i = 0; i < surplus.Length; i++)
                        if (!surplus[i].Select(i != 0, 0))
                            throw new SwStepFailure("surplus planar butt piece selection failed");
                    var deletion = _ctx.Fm.InsertDeleteBody2(false);
                    if (deletion == null) throw new SwStepFailure("surplus planar butt piece deletion failed");
                    _ctx.Doc.EditRebuild3();
                    CheckFeatureHealthy(deletion);
                    _sketches.SafeRename(deletion, step.Name + "_" + cut.Segment.EntityId + "_" +
                        cut.End + "_discard");
                    _memberAuxiliaryFeatures.Add(deletion);
                    _ctx.Exporter.RecordNote("native Body-Delete removed " +
                        surplus.Length + " surplus planar butt piece(s)");
                }
                _ctx.Exporter.RecordNote("native planar butt correction on segment " +
                    cut.Segment.EntityId + " " + cut.End + "; support equation bound");
            }
        }
    }
    /// <summary>
    /// Inserts a weldment feature, checks its health and names it after the plan step.
    /// </summary>
    public Feature BuildWeldment(PlanStep step)
    {
        var feature = (Feature)_ctx.Fm.InsertWeldmentFeature();
        if (feature == null) throw new SwStepFailure("InsertWeldmentFeature returned null");
        CheckFeatureHealthy(feature);
        _sketches.SafeRename(feature, step.Name);
        return feature;
    }

    /// <summary>
    /// Maps a member segment reference to its built sketch segment; a missing entity or a
    /// construction curve fails the step and names the entity.
    /// </summary>
    private SketchSegment MemberSegment(MemberSegmentRef reference)
    {
        if (!SketchFor(reference.SketchNodeId).Segments.TryGetValue(reference.EntityId,
            out var segment) || segment.ConstructionGeometry)
            throw new SwStepFailure("member path segment is not a built non-construction curve: " +
                reference.EntityId);
        return segment;
    }
}
