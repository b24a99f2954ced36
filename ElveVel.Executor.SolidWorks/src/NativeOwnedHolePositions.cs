/*
 * Checks after a build that native hole-wizard features made for plan steps with owned positions
 * sit where the plan puts them. For each such step it resolves the one stamped feature through
 * persistent references and finds its single plain point sketch among the sub-features. It then
 * checks that sketch's frame against the authored frame, converts its user points to model
 * millimetres and matches them one-to-one with the plan's points. The frame helpers reject
 * non-orthonormal frames, mismatched normals and off-plane origins, and FaceRay builds a
 * metre-unit probe ray onto a support face.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ElveVel.Executor.Core;
namespace ElveVel.Executor.SolidWorks;
internal static class NativeOwnedHoleFrames
{
    /// <summary>
    /// Distance in millimetres within which a point counts as lying on a plane or support face.
    /// </summary>
    internal const double PointToleranceMm = 0.0001;
    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// Rejects nonfinite components, axes whose length differs from 1 by more than 2e-6, and
    /// pairwise dot products above 2e-6. It also rejects left-handed frames, because X cross Y must
    /// agree with Z to a dot of at least 0.999998.
    /// </summary>
    static void RequireFrame(Frame frame)
    {
        foreach (var c in new[] { frame.Origin, frame.X, frame.Y, frame.Z })
        {
            if (!Finite(c.X) || !Finite(c.Y) || !Finite(c.Z)) throw new SwStepFailure("sw_hole_owned_native_frame_invalid");
        }
        if (Math.Abs(frame.X.Length - 1d) > 2e-6 || Math.Abs(frame.Y.Length - 1d) > 2e-6 ||
            Math.Abs(frame.Z.Length - 1d) > 2e-6 || Math.Abs(frame.X.Dot(frame.Y)) > 2e-6 ||
            Math.Abs(frame.X.Dot(frame.Z)) > 2e-6 || Math.Abs(frame.Y.Dot(frame.Z)) > 2e-6 ||
            PlaneFrames.Cross(PlaneFrames.Unit(frame.X), PlaneFrames.Unit(frame.Y)).Dot(PlaneFrames.Unit(frame.Z)) < 0.999998)
            throw new SwStepFailure("sw_hole_owned_native_frame_invalid");
    }
    internal static FrameMap Map(Frame authored, Frame actual)
    {
        RequireFrame(authored);
        RequireFrame(actual);
        // The normals must be parallel and point the same way, so a flipped sketch plane fails
        // here rather than mapping mirrored.
        if (!PlaneFrames.Parallel(authored.Z, actual.Z) || !PlaneFrames.SameSense(authored.Z, actual.Z))
            throw new SwStepFailure("sw_hole_owned_native_frame_normal_mismatch");
        // Signed distance of the authored origin from the actual plane, which must be under
        // PointToleranceMm.
        double offset = PlaneFrames.OffsetMm(actual, authored.Origin);
        if (Math.Abs(offset) > PointToleranceMm) throw new SwStepFailure("sw_hole_owned_native_frame_plane_mismatch");
        var coincident = authored;
        // Projects the authored origin onto the actual plane so Between sees coincident planes and
        // only an in-plane shift and rotation remain. For example, an offset of 0.00005 moves the
        // origin 0.00005 mm against the actual Z.
        coincident.Origin = authored.Origin - offset * PlaneFrames.Unit(actual.Z);
        // FrameMapError is rewrapped so callers deal with one failure type.
        try { return FrameMap.Between(coincident, actual, 1e-6); }
        catch (FrameMapError exception) { throw new SwStepFailure("sw_hole_owned_native_frame_mapping_failed: " + exception.Message); }
    }
    /// <summary>
    /// The normal and closest point come from a face query in SI metres, while point is in
    /// millimetres. Only the first three closestPointSi entries are read.
    /// </summary>
    internal static double[] FaceRay(Frame authored, Vec3 point, double[]? normal, double[]? closestPointSi)
    {
        RequireFrame(authored);
        if (normal == null || normal.Length != 3 || closestPointSi == null || closestPointSi.Length < 3)
            throw new SwStepFailure("sw_hole_owned_native_support_unreadable");
        var native = new Vec3(normal[0], normal[1], normal[2]);
        // A zero or tiny normal is rejected before Unit is taken.
        if (!Finite(native.Length) || native.Length < 1e-12 || !PlaneFrames.Parallel(authored.Z, native) ||
            !PlaneFrames.SameSense(authored.Z, native))
            throw new SwStepFailure("sw_hole_owned_native_support_normal_mismatch");
        // Metres to millimetres, so the on-support check uses the same millimetre tolerance as
        // Map.
        var support = new Vec3(closestPointSi[0] * 1000d, closestPointSi[1] * 1000d, closestPointSi[2] * 1000d);
        if (!Finite(point.X) || !Finite(point.Y) || !Finite(point.Z) ||
            !Finite(support.X) || !Finite(support.Y) || !Finite(support.Z) || point.DistanceTo(support) > PointToleranceMm)
            throw new SwStepFailure("sw_hole_owned_native_position_not_on_support");
        var axis = PlaneFrames.Unit(native);
        // Starts 1 mm outside the face along its normal and points back in, returned in metres.
        // Support (10,0,0) mm with normal (0,0,1) gives [0.010, 0, 0.001, 0, 0, -1].
        var start = support + axis;
        return new[] { start.X * .001, start.Y * .001, start.Z * .001, -axis.X, -axis.Y, -axis.Z };
    }
}
internal static class NativeOwnedHolePositionVerification
{
    internal const double ToleranceMm = 1e-5;
    /// <summary>
    /// Runs every check and turns any SwStepFailure into an export failure coded verify_failed.
    /// </summary>
    internal static void Verify(ISldWorks sw, IModelDoc2 doc, BuildPlan plan)
    {
        try
        {
            VerifyAll(sw, doc, plan);
        }
        catch (SwStepFailure failure) { throw new SwExportFailure("verify_failed", "native hole verification: " + failure.Message); }
    }
    static void VerifyAll(ISldWorks sw, IModelDoc2 doc, BuildPlan plan)
    {
        // These three checks run for every plan; the stamp is read only when owned steps exist.
        NativeTapTemplateMetadata.Verify(sw, doc, plan);
        NativeWizardSharedThreadDepth.Verify(sw, doc, plan);
        NativeOwnedHole3DVerification.Verify(sw, doc, plan);
        var owned = plan.Steps.Where(step => Owned(step) != null).ToArray();
        if (owned.Length == 0) return;
        var stamp = ProvenanceStamp.ParseText(SwExporter.ReadStampOf(doc));
        foreach (var step in owned)
        {
            var positions = Owned(step)!;
            // The feature type name that the bound feature must report for this definition kind.
            var role = step.Definition is SwAdvancedHoleDefinition ? "AdvHoleWzd" : "HoleWzd";
            var owners = new List<IFeature>();
            foreach (var binding in stamp.Bindings.Where(binding => binding.Role == step.Op &&
                                                                   binding.NodeIds.Contains(step.NodeId) &&
                                                                   binding.PersistRef != null))
            {
                int rc;
                object? raw = doc.Extension.GetObjectByPersistReference3(binding.PersistRef!, out rc);
                // A candidate counts only if its reference resolves Ok, its type matches the role,
                // and its own persistent reference equals the stamped one.
                if (rc == (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok &&
                    raw is IFeature candidate && candidate.GetTypeName2() == role &&
                    doc.Extension.IsSamePersistentID(binding.PersistRef!, doc.Extension.GetPersistReference3(candidate)) == 1)
                    owners.Add(candidate);
            }
            // Zero or several matching features both fail, so owners[0] is the unique owner below.
            if (owners.Count != 1) Fail("native owned locations lack a unique stamped feature");

            if (step.Definition is SwAdvancedHoleDefinition advancedFlat)
                NativeAdvancedFlatVerification.Verify(sw, doc, owners[0], advancedFlat);

            var actual = ReadActual(sw, doc, owners[0], positions.Definition.Frame);
            // Plan entities hold X and Y in the authored frame; each is placed at z = 0 and mapped
            // to model space.
            var expected = positions.Definition.Entities.Select(point =>
                positions.Definition.Frame.ToModel(new Vec3(point.X!.Value, point.Y!.Value, 0))).ToArray();
            // Point order may differ; only a full one-to-one match within ToleranceMm passes.
            if (!ModelPointsAgree(expected, actual, ToleranceMm))
                Fail("native owned location model coordinates/count differ from plan for node " + step.NodeId);
        }
    }

    /// <summary>
    /// Other definition types yield null and are left out of this verification.
    /// </summary>
    static SwOwnedHolePositions? Owned(PlanStep step) => step.Definition is SwAdvancedHoleDefinition a ? a.OwnedPositions :
        (step.Definition as SwWizardHoleDefinition)?.OwnedPositions;
    /// <summary>
    /// Finds the owner's single point-only sketch, checks its frame and returns its user-defined
    /// points in model millimetres.
    /// </summary>
    static Vec3[] ReadActual(ISldWorks sw, IModelDoc2 doc, IFeature owner, Frame authoredFrame)
    {
        const int maximumLocators = 256, maximumPoints = 10000, userDefinedPoint = 1, inferencePoint = 8, tangencyPoint = 10;
        ISketch? locator = null; ISketchPoint[]? points = null;
        var identities = new HashSet<string>(StringComparer.Ordinal);
        for (var child = owner.GetFirstSubFeature() as IFeature; child != null; child = child.GetNextSubFeature() as IFeature)
        {
            var persist = doc.Extension.GetPersistReference3(child) as byte[];
            // Every child needs a nonempty, unrepeated persistent reference. The count is tested
            // before Add, so a 257th child fails.
            if (persist == null || persist.Length == 0 || identities.Count >= maximumLocators || !identities.Add(Convert.ToBase64String(persist)))
                Fail("native owned locator child identity is unavailable/repeated");
            int state; var readBack = doc.Extension.GetObjectByPersistReference3(persist, out state) as IFeature;
            // State 0 plus IsSame means the reference resolves back to this very child.
            if (state != 0 || readBack == null || sw.IsSame(child, readBack) != 1)
                Fail("native owned locator child identity does not round-trip");
            // Non-sketch children and sketches with any segments are skipped, not failed.
            if (!(child.GetSpecificFeature2() is ISketch sketch) || SwCom.Objs(sketch.GetSketchSegments()).Length != 0) continue;
            var census = SwCom.Objs(sketch.GetSketchPoints());
            if (census.Length > maximumPoints || census.Any(point => !(point is ISketchPoint))) Fail("native owned locator point census is unreadable");
            var native = census.Cast<ISketchPoint>().ToArray();
            // Any point type other than these three fails, even though only user-defined points
            // are kept.
            if (native.Any(point => point.Type != userDefinedPoint && point.Type != inferencePoint && point.Type != tangencyPoint))
                Fail("native owned locator contains unqualified point types");
            native = native.Where(point => point.Type == userDefinedPoint).ToArray();
            // Sketches holding only inference or tangency points are not locators.
            if (native.Length == 0) continue;
            // A second qualifying sketch, a 3D sketch, or one with blocks, pictures or text fails.
            if (locator != null || sketch.Is3D() || sketch.GetSketchBlockInstanceCount() != 0 || sketch.GetSketchPictureCount() != 0 || SwCom.Objs(sketch.GetSketchTextSegments()).Length != 0) Fail("native owned locator is not a unique plain point sketch");
            locator = sketch; points = native;
        }
        if (locator == null) Fail("native owned point locator is missing");
        var nativeFrame = new SwSketchBuilder(null!).ReadSketchFrame(locator!);
        // Called only for its checks, which throw on mismatch; the points are mapped with the
        // native frame itself.
        NativeOwnedHoleFrames.Map(authoredFrame, nativeFrame);
        var modelPoints = new List<Vec3>(); var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var point in points!)
        {
            if (sw.IsSame(point.GetSketch(), locator) != 1) Fail("native placement belongs to another sketch");
            var id = SwCom.Dbls(point.GetID());
            // An ID must be two finite integral values. Its round-trip text joined by ":" is the
            // duplicate key.
            if (id.Length != 2 || id.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value != Math.Truncate(value)) || !ids.Add(string.Join(":", id.Select(value => value.ToString("R", CultureInfo.InvariantCulture))))) Fail("native owned placement IDs are unreadable/repeated");
            // Sketch point coordinates are in metres and are scaled to millimetres before mapping.
            var model = nativeFrame.ToModel(new Vec3(point.X * 1000d, point.Y * 1000d, point.Z * 1000d));
            if (!Finite(model)) Fail("native placement coordinate is nonfinite");
            modelPoints.Add(model);
        }
        return modelPoints.ToArray();
    }
    /// <summary>Exact-cardinality 1:1 matching with finite model-space points.</summary>
    internal static bool ModelPointsAgree(Vec3[]? expected, Vec3[]? actual, double tolerance)
    {
        // Empty sets, unequal counts, more than 10000 points or a nonfinite tolerance all count as
        // disagreement.
        if (expected == null || actual == null || expected.Length != actual.Length || expected.Length == 0 || expected.Length > 10000 || double.IsNaN(tolerance) || double.IsInfinity(tolerance)) return false;
        return Match(expected, actual, tolerance);
    }
    /// <summary>
    /// Perfect bipartite matching using breadth-first augmenting paths. It returns true only if
    /// every expected point gets its own actual point within tolerance.
    /// </summary>
    static bool Match(Vec3[]? expected, Vec3[]? actual, double tolerance)
    {
        if (tolerance <= 0 || expected == null || actual == null || expected.Any(p => !Finite(p)) || actual.Any(p => !Finite(p))) return false;
        int count = expected.Length;
        // For each expected index, the actual indices within tolerance.
        var adjacency = expected.Select(p => Enumerable.Range(0, count).Where(i => p.DistanceTo(actual[i]) <= tolerance).ToArray()).ToArray();
        // pairFor maps an actual index to its expected index, and used maps the reverse; -1 means
        // unmatched.
        var pairFor = Enumerable.Repeat(-1, count).ToArray(); var used = Enumerable.Repeat(-1, count).ToArray();
        for (int start = 0; start < count; start++)
        {
            // seen marks expected indices already queued, and previous marks reached actual
            // indices and the expected index that reached them.
            var previous = Enumerable.Repeat(-1, count).ToArray(); var seen = new bool[count]; var queue = new Queue<int>(); queue.Enqueue(start); seen[start] = true;
            int free = -1;
            while (queue.Count > 0 && free < 0)
            {
                int expectedIndex = queue.Dequeue();
                foreach (var candidate in adjacency[expectedIndex])
                {
                    if (previous[candidate] >= 0) continue;
                    previous[candidate] = expectedIndex;
                    // An unmatched actual point ends the search with an augmenting path.
                    if (pairFor[candidate] < 0) { free = candidate; break; }
                    int other = pairFor[candidate];
                    // A taken actual point lets its current owner look for another partner.
                    if (!seen[other]) { seen[other] = true; queue.Enqueue(other); }
                }
            }
            // No augmenting path means this expected point can never be matched.
            if (free < 0) return false;
            // Flips pairs back along the path. Take A near a and b, B near only a, with A holding
            // a. Searching from B reaches a, then A, then b. Then A takes b, B takes a, and
            // used[B] was -1, which stops the loop.
            while (free >= 0) { int owner = previous[free], old = used[owner]; used[owner] = free; pairFor[free] = owner; free = old; }
        }
        return true;
    }
    static bool Finite(Vec3 point) => !double.IsNaN(point.X) && !double.IsInfinity(point.X) && !double.IsNaN(point.Y) && !double.IsInfinity(point.Y) && !double.IsNaN(point.Z) && !double.IsInfinity(point.Z);
    /// <summary>
    /// All verification faults share the verify_failed code.
    /// </summary>
    static void Fail(string detail) => throw new SwExportFailure("verify_failed", detail);
}
