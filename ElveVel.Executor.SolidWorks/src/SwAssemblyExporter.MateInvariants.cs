/*
 * Checks an exported assembly after it is reopened and after it is copied elsewhere. It counts
 * fatal feature errors across the assembly and its components, confirms that every plan-declared
 * native mate came back healthy, and confirms that each component reference resolves under the
 * copied root. VerifyMateInvariants then measures the placed interface frames against each mate's
 * declared geometry and hands symmetric, tangent and width mates to their own checks. Frames are
 * 16-element 4x4 matrices: the axes are in columns 0 to 2 and the origin is in elements 3, 7 and
 * 11. The mate checks here return null when the invariant holds and a reason text otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SwConst = SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks;

public sealed partial class SwAssemblyExporter
{
    // Whole-assembly readbacks cover both the owner's FeatureManager errors and every referenced
    // component.
    private static int? CountFatalAssemblyFeatureErrors(IModelDoc2 doc, IAssemblyDoc asm,
        out string unavailableComponent)
    {
        // Owner errors are counted first, but they reach the result only when every component can
        // be counted as well.
        var ownerErrors = SwExporter.CountFatalFeatureErrors(doc);
        // A component list that is not an object array counts as unreadable, so the whole count
        // becomes null and the placeholder names the cause.
        if (asm.GetComponents(false) is not object[] components)
        {
            unavailableComponent = "<component list>";
            return null;
        }
        // Three callbacks are passed to the policy: one reads each component's path, one tells
        // whether it is suppressed, and one counts fatal features in its loaded model, giving null
        // when no model is loaded. A null total means some component could not be counted, and
        // unavailableComponent then carries what the policy reported.
        int? componentErrors = ReopenGatePolicy.CountFatalComponentFeatures(
            components,
            componentValue => (componentValue as IComponent2)?.GetPathName(),
            componentValue =>
                componentValue is IComponent2 componentBeingCounted && componentBeingCounted.GetSuppression() == (int)SwConst.swComponentSuppressionState_e.swComponentSuppressed,
            componentValue =>
            {
                var childDoc = (componentValue as IComponent2)?.GetModelDoc2() as IModelDoc2;
                return childDoc != null ? (int?)SwExporter.CountFatalFeatureErrors(childDoc) : null;
            },
            out unavailableComponent);
        // For example, 2 owner errors plus 3 component errors gives 5, while a null component
        // count gives null rather than the owner count alone.
        if (componentErrors is null) return null;
        return ownerErrors + componentErrors.Value;
    }

    // Reads the reopened assembly back: every plan-declared native mate must be present and must
    // have regenerated (non-fatal error code, not suppressed).
    private bool ReopenedNativeMatesPersisted(IModelDoc2 doc, BuildPlan plan, out int count,
        out string failure) => ReopenedDocumentNativeMatesPersisted(doc, plan, null, out count, out failure);

    /// <summary>
    /// document selects which rows of _assembly.Mates apply. A null value matches only rows with no
    /// document, which is how ReopenedNativeMatesPersisted calls it.
    /// </summary>
    private bool ReopenedDocumentNativeMatesPersisted(IModelDoc2 doc, BuildPlan plan, string? document,
        out int count, out string failure)
    {
        // Names compare case-insensitively, both here and against the names in the reopened
        // feature tree.
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nativeRows = new HashSet<string>(_assembly.Mates
            .Where(row => row.Document == document && row.Outcome == "native").Select(row => row.Name), StringComparer.OrdinalIgnoreCase);
        foreach (var step in plan.Steps)
        {
            // Only mate steps whose report row came out native are expected in the tree.
            if (step.Op != "mate" || !nativeRows.Contains(step.Name)) continue;
            var full = (MateDefinition)step.Definition;
            for (int i = 0; i < full.Features.Length; i++)
            {
                // A multi-feature mate stores each feature as name_type_index.
                var feature = NativeCompatibleMateFeature(full.Features[i]);
                // For example, a step "hinge" with a concentric feature and a coincident feature
                // expects "hinge_concentric_1" and "hinge_coincident_2", using the type returned
                // by NativeCompatibleMateFeature. A single-feature step expects just "hinge".
                expected.Add(full.Features.Length > 1
                    ? step.Name + "_" + feature.Type + "_" + (i + 1)
                    : step.Name);
            }
        }
        count = 0;
        failure = null;
        // Only sub-features of MateGroup features are scanned, and the walk stops at the first
        // expected mate that is unhealthy.
        for (var group = (Feature)doc.FirstFeature(); group != null; group = (Feature)group.GetNextFeature())
        {
            if (group.GetTypeName2() != "MateGroup") continue;
            for (var child = (Feature)group.GetFirstSubFeature(); child != null; child = (Feature)child.GetNextSubFeature())
            {
                var name = child.Name;
                // Remove both tests membership and consumes the name, so a later feature with the
                // same name is ignored and count never exceeds the size of the expected set.
                if (!expected.Remove(name)) continue;
                bool unknown; int error = child.GetErrorCode2(out unknown);
                if (FeatureHealth.IsFatal(error, unknown) || child.IsSuppressed())
                { failure = name + " reopened with error " + error + " or suppression"; return false; }
                count++;
            }
        }
        // Whatever is left was never found in the tree; the names are sorted so the message is
        // stable.
        if (expected.Count > 0) { failure = "missing " + string.Join(", ", expected.OrderBy(name => name).ToArray()); return false; }
        return true;
    }

    // Copies the project tree next to the assembly, preserving relative paths (Pack and Go).
    private static void CopyDirectory(string source, string target)
    {
        // The target is created even when source has no subdirectories.
        Directory.CreateDirectory(target);
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, dir.Substring(source.Length + 1)));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(target, file.Substring(source.Length + 1)), true);
    }

    // Pack-and-go check: every component of the assembly must resolve to an existing file under the
    // copied root. A suppressed component whose cached path lies elsewhere is accepted only when its
    // relocated copy is verified (VerifyCachedSuppressedReference).
    private bool ReferencesStayInside(IAssemblyDoc asm, string root, out string escapedPath)
    {
        escapedPath = null;
        // The trailing separator makes the prefix test match whole folder names, so a sibling
        // folder such as root2 is not taken as being inside root.
        string insideRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // With no readable component list there is nothing to check, so the test passes.
        if (asm.GetComponents(false) is not object[] components) return true;
        foreach (object component in components)
        {
            IComponent2 comp = component as IComponent2;
            if (comp == null) continue;
            // An empty path cannot be verified, so it is never assumed to be inside.
            string cachedPath = comp.GetPathName();
            if (string.IsNullOrEmpty(cachedPath))
            { escapedPath = comp.Name2 + " (empty path)"; return false; }
            string full = Path.GetFullPath(cachedPath);
            // A component fails when its path is outside the root or its file is missing, unless
            // it is suppressed and VerifyCachedSuppressedReference confirms its relocated copy.
            // The first failure stops the scan and reports its full path.
            if ((!full.StartsWith(insideRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                && (comp.GetSuppression() != (int)SwConst.swComponentSuppressionState_e.swComponentSuppressed
                    || !VerifyCachedSuppressedReference(asm, comp, full, insideRoot)))
            { escapedPath = full; return false; }
        }
        return true;
    }

    // A suppressed component's cached reference may still point into the source tree. It is accepted
    // only if it is one of the definition files and resolving the component loads its relocated copy;
    // the suppression is restored afterwards.
    private bool VerifyCachedSuppressedReference(IAssemblyDoc owner, IComponent2 component,
        string cachedPath, string relocatedRoot)
    {
        // Only a path that equals one of the definition files, ignoring case, qualifies.
        if (!Enumerable.Any(_definitionFiles.Values, path => string.Equals(path, cachedPath, StringComparison.OrdinalIgnoreCase))) return false;
        // The source root is the folder of the saved assembly, ending in one separator.
        string sourceRoot = Path.GetDirectoryName(_assembly.SavedPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!cachedPath.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase)) return false;
        // For example, source root <src>\ and cached path <src>\parts\a.sldprt map to
        // parts\a.sldprt under relocatedRoot.
        string expectedPath = Path.Combine(relocatedRoot, cachedPath.Substring(sourceRoot.Length));
        if (!File.Exists(expectedPath)) return false;

        bool restored = false;
        try
        {
            int openAction = 0;
            // The owner assembly is activated, without a rebuild, before its component's
            // suppression is changed.
            SwCom.Call(() => _session.Sw.ActivateDoc3(((IModelDoc2)owner).GetTitle(), false,
                (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref openAction), "ActivateDoc3(suppressed reference owner)", _log);
            int phase = SwCom.Call(() => component.SetSuppression2((int)SwConst.swComponentSuppressionState_e.swComponentFullyResolved),
                "SetSuppression2(resolve cached reference)", _log);
            // restored is true whenever the component has left the suppressed state, so the
            // finally block re-suppresses it even when verification fails.
            restored = component.GetSuppression() != (int)SwConst.swComponentSuppressionState_e.swComponentSuppressed;
            IModelDoc2 child = component.GetModelDoc2() as IModelDoc2;
            string actual = child != null ? child.GetPathName() : null;
            // Verification needs the resolve call to report success and the loaded model to come
            // from exactly the expected relocated path.
            bool verified = phase == (int)swSuppressionError_e.swSuppressionChangeOk
                && child != null && string.Equals(actual, expectedPath, StringComparison.OrdinalIgnoreCase);
            _log("suppressed reference relocation: cached=" + cachedPath + " expected=" + expectedPath +
                " actual=" + actual + " verified=" + verified);
            return verified;
        }
        finally
        {
            // A suppression that cannot be restored is reported as a typed verification failure.
            if (restored && SwCom.Call(() => component.SetSuppression2((int)SwConst.swComponentSuppressionState_e.swComponentSuppressed),
                "SetSuppression2(restore verified suppression)", _log) != (int)swSuppressionError_e.swSuppressionChangeOk)
                throw new SwExportFailure("verify_failed", "could not restore suppression after relocated-reference verification");
        }
    }

    /// <summary>
    /// For example, "Bracket #2" becomes "Bracket__2", "__" trims to empty and becomes "component",
    /// and "con.part" has the stem "con" and becomes "_con.part".
    /// </summary>
    private static string SafeName(string name)
    {
        var sanitized = new StringBuilder();
        foreach (char c in name)
            sanitized.Append(char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-' ? c : '_');
        // Leading and trailing underscores and dots are trimmed after the replacement step.
        string safe = sanitized.ToString().Trim('_', '.');
        // Long component names directly lengthen every path derived from them.
        if (safe.Length > 80) safe = safe.Substring(0, 80).TrimEnd('.');
        if (safe.Length == 0) safe = "component";
        // A Windows device name (CON, PRN, AUX, NUL, COM1-9, LPT1-9) is not valid as a file name
        // even with an extension, so it gets an underscore prefix.
        string stem = safe.Split('.')[0].ToLowerInvariant();
        bool reserved = stem is "con" or "prn" or "aux" or "nul" || Enumerable.Range(1, 9)
            .Any(i => stem == "com" + i || stem == "lpt" + i);
        return reserved ? "_" + safe : safe;
    }

    /// <summary>
    /// The X, Y and Z axes are read from columns 0, 1 and 2 of the matrix, and the origin is read
    /// from column 3.
    /// </summary>
    private static ElveVel.Executor.Core.Frame CoreFrameOf(double[] frame16)
        => new()
        {
            Origin = ToVec3(FrameOrigin(frame16)),
            X = ToVec3(new[] { frame16[0], frame16[4], frame16[8] }),
            Y = ToVec3(new[] { frame16[1], frame16[5], frame16[9] }),
            Z = ToVec3(new[] { frame16[2], frame16[6], frame16[10] })
        };

    private static ElveVel.Executor.Core.Vec3 ToVec3(double[] v) => new(v[0], v[1], v[2]);

    private static double[] FrameOrigin(double[] frame16) => new[] { frame16[3], frame16[7], frame16[11] };

    private static double[] FrameZ(double[] frame16) => new[] { frame16[2], frame16[6], frame16[10] };

    /// <summary>
    /// Each byte becomes two lower-case hex digits, so the bytes 0x0A and 0xFF give "0aff".
    /// </summary>
    private static string ToHex(byte[] bytes)
    {
        var hex = new StringBuilder(bytes.Length * 2);
        foreach (byte b in bytes)
            hex.Append(b.ToString("x2"));
        return hex.ToString();
    }

    // Independent mate-state check (observation, never creation) against the placed frames.
    // Returns the failure reason, or null when the invariant holds.
    private string VerifyMateInvariants(BuildPlan plan, AssemblyMateFeature? feature,
        Dictionary<string, IComponent2> components)
    {
        // A missing feature, and the gear, rack-pinion and lock types, are treated as holding.
        if (feature == null) return null;
        if (feature.Type is "gear" or "rack_pinion" or "lock") return null;
        // The non-short-circuit | makes both frame lookups run before the result is tested.
        if (!WorldFrameOf(plan, components, feature.A, out var frameA) | !WorldFrameOf(plan, components, feature.B, out var frameB))
            return "interface frame unavailable for invariant check";
        // Both tolerances have floors: linear never goes below 0.01 mm and angular never below
        // 0.05 deg.
        double tol = Math.Max(plan.Tolerances.LinearAbsoluteMm, 0.01);
        double angTol = Math.Max(plan.Tolerances.AngularAbsoluteDeg, 0.05);
        var pointA = new[] { frameA[3], frameA[7], frameA[11] };
        var pointB = new[] { frameB[3], frameB[7], frameB[11] };
        var axisA = AxisColumn(frameA, feature.A);
        var axisB = AxisColumn(frameB, feature.B);
        double dot = Dot(axisA, axisB);
        string pair = feature.A.Entity + "/" + feature.B.Entity;
        // Direction checks compare dot products against the sine of the angular tolerance, which
        // is about 0.00087 at 0.05 deg.
        double sinTol = Math.Sin(DegreesToRadians(angTol));
        // The direction sense is enforced only when an alignment is declared and either some face,
        // edge or sketch reference is present or the mate is concentric.
        bool aligned = feature.Align != null && (feature.A.Face != null || feature.B.Face != null ||
            feature.A.Edge != null || feature.B.Edge != null || feature.A.Sketch != null || feature.B.Sketch != null || feature.Type == "concentric");
        // For example, anti_aligned with exactly opposite axes gives dot -1, so dot * sign - 1 is
        // 0 and the check passes.
        double sign = feature.Align == "anti_aligned" ? -1 : 1;

        // Symmetric, tangent and width mates return their own checks' results before the
        // entity-pair cases below.
        if (feature.Type == "symmetric") return SymmetricInvariant(
            plan, feature, components, tol, sinTol);
        if (feature.Type == "tangent") return TangentInvariant(plan, feature, components, frameA, frameB, tol, sinTol);
        if (feature.Type == "width") return WidthInvariant(plan, feature, components, frameA, frameB, tol, sinTol);

        if (feature.Type == "coincident" && pair == "axis/axis")
        {
            // Testing |dot| near 1 accepts either direction, and the sense is checked next only
            // when aligned is set.
            if (Math.Abs(Math.Abs(dot) - 1) > sinTol)
                return "axes " + AngleBetween(axisA, axisB).ToString("0.###") + "deg from parallel";
            if (aligned && Math.Abs(dot * sign - 1) > sinTol) return "axes reversed against the planned alignment";
            // Taking the larger of the two perpendicular distances makes the result the same
            // whichever side is called A.
            double axisDistance = Math.Max(
                PerpendicularDistance(pointA, axisA, pointB), PerpendicularDistance(pointB, axisB, pointA));
            return axisDistance <= tol ? null : "axes " + axisDistance.ToString("0.######") + "mm apart";
        }
        if (feature.Type == "coincident" && pair == "point/point")
        {
            double d = Distance(pointA, pointB);
            return d <= tol ? null : "points " + d.ToString("0.######") + "mm apart";
        }
        if (feature.Type == "coincident" && pair is "point/plane" or "plane/point")
        {
            // The offset is signed and measured along the plane side's axis column, which serves
            // as the plane normal.
            double signed = pair == "point/plane" ? Dot(Sub(pointA, pointB), axisB) : Dot(Sub(pointB, pointA), axisA);
            return Math.Abs(signed) <= tol ? null : "point " + signed.ToString("0.######") + "mm off the plane";
        }
        if (feature.Type == "coincident" && pair is "point/axis" or "axis/point")
        {
            double d = pair == "point/axis" ? PerpendicularDistance(pointB, axisB, pointA) : PerpendicularDistance(pointA, axisA, pointB);
            return d <= tol ? null : "point " + d.ToString("0.######") + "mm off the axis";
        }
        if (feature.Type == "coincident" && pair is "axis/plane" or "plane/axis")
        {
            // A circle's normal must match the plane normal in the planned sense, while a plain
            // axis must lie in the plane with dot near 0; 90 minus the angle reports the axis's
            // tilt out of the plane.
            bool circleCoincident = feature.IsCirclePlaneCoincident();
            if (circleCoincident && Math.Abs(dot * sign - 1) > sinTol) return "circle normal reversed or tilted against the planned plane normal";
            if (!circleCoincident && Math.Abs(dot) > sinTol) return "axis " + (90 - AngleBetween(axisA, axisB)).ToString("0.###") + "deg out of the plane";
            double offset = pair == "axis/plane" ? Dot(Sub(pointA, pointB), axisB) : Dot(Sub(pointB, pointA), axisA);
            return Math.Abs(offset) <= tol ? null : (circleCoincident ? "circle " : "axis ") + offset.ToString("0.######") + "mm off the plane";
        }
        if (feature.Type == "coincident")
        {
            // Faces: coincident means coplanar — normals as the planned alignment — and zero planar distance.
            double planeSign = feature.Align == "anti_aligned" ? -1 : 1;
            if (Math.Abs(dot * planeSign - 1) > Math.Sin(DegreesToRadians(angTol)))
                return "plane normals " + AngleBetween(axisA, axisB).ToString("0.###") + "deg apart";
            // Each origin's distance from the other plane is checked, and the larger of the two is
            // reported.
            double gap1 = Math.Abs(Dot(Sub(pointB, pointA), axisA));
            double gap2 = Math.Abs(Dot(Sub(pointA, pointB), axisB));
            return gap1 <= tol && gap2 <= tol ? null : "planes " + Math.Max(gap1, gap2).ToString("0.######") + "mm apart";
        }
        if (feature.Type == "concentric")
        {
            if (Math.Abs(Math.Abs(dot) - 1) > Math.Sin(DegreesToRadians(angTol)))
                return "axes " + AngleBetween(axisA, axisB).ToString("0.###") + "deg from parallel";
            if (aligned && Math.Abs(dot * sign - 1) > sinTol) return "axes reversed against the planned alignment";
            double radial = Math.Max(
                PerpendicularDistance(pointA, axisA, pointB), PerpendicularDistance(pointB, axisB, pointA));
            return radial <= tol ? null : "axes " + radial.ToString("0.######") + "mm apart";
        }
        if (feature.Type == "parallel")
        {
            // For an axis and a plane, parallel means the axis is perpendicular to the plane
            // normal, so dot must be near 0.
            if (pair == "axis/plane" || pair == "plane/axis")
                return Math.Abs(dot) <= sinTol ? null
                    : "axis " + (90 - AngleBetween(axisA, axisB)).ToString("0.###") + "deg from parallel to the plane";
            // Any other pair must point the same way, or the opposite way when the alignment is
            // anti_aligned.
            double parallelSign = feature.Align == "anti_aligned" ? -1 : 1;
            return Math.Abs(dot * parallelSign - 1) <= Math.Sin(DegreesToRadians(angTol)) ? null
                : "entities " + AngleBetween(axisA, axisB).ToString("0.###") + "deg from parallel";
        }
        if (feature.Type == "perpendicular")
        {
            // For an axis and a plane, perpendicular means the axis runs along the plane normal,
            // so |dot| must be near 1 in either sense.
            if (pair == "axis/plane" || pair == "plane/axis")
                return Math.Abs(Math.Abs(dot) - 1) <= sinTol ? null
                    : "axis " + AngleBetween(axisA, axisB).ToString("0.###") + "deg from the plane normal";
            return Math.Abs(dot) <= Math.Sin(DegreesToRadians(angTol)) ? null
                : "entities " + AngleBetween(axisA, axisB).ToString("0.###") + "deg from perpendicular";
        }
        if (feature.Type == "distance")
        {
            // Point/plane and plane/plane distances go to CheckDistance, measured from the plane
            // side with the signed planned distance; plane/plane first requires the normals to
            // match the planned sense.
            if (feature.A.Entity == "point" && feature.B.Entity == "plane")
                return CheckDistance(pointB, axisB, pointA, PlannedDistance(feature), tol, feature);
            if (feature.A.Entity == "plane" && feature.B.Entity == "point")
                return CheckDistance(pointA, axisA, pointB, PlannedDistance(feature), tol, feature);
            if (feature.A.Entity == "plane" && feature.B.Entity == "plane")
            {
                double parallelSign = feature.Align == "anti_aligned" ? -1 : 1;
                if (Math.Abs(dot * parallelSign - 1) > Math.Sin(DegreesToRadians(angTol)))
                    return "plane normals " + AngleBetween(axisA, axisB).ToString("0.###") + "deg apart";
                return CheckDistance(pointA, axisA, pointB, PlannedDistance(feature), tol, feature);
            }
            // With limits set, the point distance must lie in [min - tol, max + tol]. For example,
            // with tol 0.01 and limits [2, 5], 5.005 passes and 5.02 fails. A minimum limit
            // implies that a maximum is present.
            if (feature.DistanceMinMm is { } limitMin)
            {
                double d = Distance(pointA, pointB);
                return d >= limitMin - tol && d <= feature.DistanceMaxMm!.Value + tol ? null
                    : "points " + d.ToString("0.######") + "mm apart, outside its limits [" + limitMin.ToString("0.######") + ", " +
                      feature.DistanceMaxMm.Value.ToString("0.######") + "]";
            }
            // Any other pair compares the origin distance with DistanceMm, and a missing value
            // counts as 0.
            double point = Distance(pointA, pointB);
            return Math.Abs(point - (feature.DistanceMm ?? 0)) <= tol ? null
                : "points " + point.ToString("0.######") + "mm apart";
        }
        if (feature.Type == "angle")
        {
            if (feature.Reference is { } reference)
            {
                // Measured about the reference entity; the difference is folded into [0, 180].
                var signed = MeasuredSignedAngleDeg(plan, components, feature);
                if (signed == null) return "the reference entity's frame is unavailable, or a direction lies along the reference";
                // For example, a measured 350 against a planned 10 differs by 340, which folds to
                // 20.
                double freeAngle = Math.Abs((double)signed - (feature.AngleDeg ?? 0)) % 360;
                if (freeAngle > 180) freeAngle = 360 - freeAngle;
                return freeAngle <= angTol ? null
                    : "angle " + signed.Value.ToString("0.###") + " vs " + (feature.AngleDeg ?? 0).ToString("0.###") + " about the reference";
            }
            double angleSign = feature.Align == "anti_aligned" ? -1 : 1;
            // Without a reference, B's direction is flipped for anti_aligned before the angle is
            // measured.
            double measured = AngleBetween(axisA, new[] { angleSign * axisB[0], angleSign * axisB[1], angleSign * axisB[2] });
            // A span must be COVERED, not pinned to an endpoint.
            if (feature.AngleMinDeg is { } amin)
                return measured >= amin - angTol && measured <= feature.AngleMaxDeg!.Value + angTol ? null
                    : "angle " + measured.ToString("0.###") + " outside its limits [" + amin.ToString("0.###") + ", " +
                      feature.AngleMaxDeg!.Value.ToString("0.###") + "]";
            return Math.Abs(measured - (feature.AngleDeg ?? 0)) <= angTol ? null
                : "angle " + measured.ToString("0.###") + " vs " + (feature.AngleDeg ?? 0).ToString("0.###");
        }
        // Mate types not handled above pass.
        return null;
    }

    /// <summary>
    /// For example, DistanceMm 5 with Flip gives -5, and a missing distance gives 0.
    /// </summary>
    private static double PlannedDistance(AssemblyMateFeature feature)
        => (feature.DistanceMm ?? 0) * (feature.Flip == true ? -1 : 1);

    private bool DirectionReversed(BuildPlan plan, AssemblyMateFeature? feature,
        Dictionary<string, IComponent2> components)
    {
        // Only mates with an alignment and the same entity kind on both sides, or a circle-plane
        // coincident, can count as reversed.
        if (feature == null || feature.Align == null || (feature.A.Entity != feature.B.Entity && !feature.IsCirclePlaneCoincident()))
            return false;
        // Symmetric and tangent always report a reversed sense.
        if (feature.Type is "symmetric" or "tangent") return true;
        // For the remaining types, the result is true when dot * sign lies within the sine
        // tolerance of -1, meaning the directions point against the planned sense. Missing frames
        // give false.
        if (feature.Type is not ("coincident" or "concentric" or "parallel" or "distance")) return false;
        if (!WorldFrameOf(plan, components, feature.A, out var frameA) || !WorldFrameOf(plan, components, feature.B, out var frameB)) return false;
        double angTol = Math.Max(plan.Tolerances.AngularAbsoluteDeg, 0.05);
        double sign = feature.Align == "anti_aligned" ? -1 : 1;
        return Math.Abs(Dot(AxisColumn(frameA, feature.A), AxisColumn(frameB, feature.B)) * sign + 1) <= Math.Sin(DegreesToRadians(angTol));
    }

    // Width quantities along the A axis, oriented towards B; C and D are the two width planes.
    private static WidthQuantities WidthOf(double[] frameA, double[] frameB, double[] frameC, double[] frameD,
        MateEntityRef a)
    {
        var origin = new[] { frameA[3], frameA[7], frameA[11] };
        var pointB = new[] { frameB[3], frameB[7], frameB[11] };
        var axis = AxisColumn(frameA, a);
        // The axis is flipped when B lies behind it, so width is never negative. For example, an
        // origin at 0, B at 10 along the axis and planes at 3 and 7 give width 10, mid 5, half 2,
        // gap1 3 and gap2 3.
        var oriented = Scale3(Dot(Sub(pointB, origin), axis) >= 0 ? 1 : -1, axis);
        var planeC = new[] { frameC[3], frameC[7], frameC[11] };
        var planeD = new[] { frameD[3], frameD[7], frameD[11] };
        double width = Dot(Sub(pointB, origin), oriented);
        double gap1raw = Dot(Sub(planeC, origin), oriented);
        double gap2raw = Dot(Sub(planeD, origin), oriented);
        double mid = (gap1raw + gap2raw) / 2;
        double half = Math.Abs(gap2raw - gap1raw) / 2;
        return new WidthQuantities
        {
            WidthMm = width, MidMm = mid, HalfThicknessMm = half,
            Gap1Mm = mid - half, Gap2Mm = width - (mid + half)
        };
    }

    // Width: parallel axes; the tab enclosed between the two planes within the declared gaps.
    private string WidthInvariant(BuildPlan plan, AssemblyMateFeature feature,
        Dictionary<string, IComponent2> components, double[] frameA, double[] frameB, double tolMm, double sinTol)
    {
        // The width planes C and D need frames as well as A and B.
        if (!WorldFrameOf(plan, components, feature.C, out var frameC) || !WorldFrameOf(plan, components, feature.D, out var frameD))
            return "interface frame unavailable for invariant check";
        var axis = AxisColumn(frameA, feature.A);
        // B and both width planes must each be parallel to A's axis, in either sense.
        foreach (var opposing in new[]
        {
            AxisColumn(frameB, feature.B), AxisColumn(frameC, feature.C), AxisColumn(frameD, feature.D)
        })
            if (Math.Abs(Math.Abs(Dot(axis, opposing)) - 1) > sinTol)
                return "width members " + AngleBetween(axis, opposing).ToString("0.###") + "deg from parallel";
        var q = WidthOf(frameA, frameB, frameC, frameD, feature.A);
        // With a free constraint the tab may sit anywhere, but not past either width plane by more
        // than the tolerance.
        if (feature.WidthConstraint == "free")
        {
            if (q.Gap1Mm < -tolMm) return "the tab is " + (-q.Gap1Mm).ToString("0.######") + "mm past the first width plane";
            if (q.Gap2Mm < -tolMm) return "the tab is " + (-q.Gap2Mm).ToString("0.######") + "mm past the second width plane";
            return null;
        }
        if (feature.WidthConstraint == "dimension")
        {
            double planned = feature.WidthDistanceMm ?? 0;
            // Flip names the far gap.
            double wg = feature.Flip == true ? q.Gap2Mm : q.Gap1Mm;
            return Math.Abs(wg - planned) <= tolMm ? null : "width gap " + wg.ToString("0.######") + " vs " + planned.ToString("0.######");
        }
        if (feature.WidthConstraint == "percent")
        {
            // For example, 25 percent with gaps 2 and 4 expects the chosen gap to be 1.5, which is
            // 0.25 of 6.
            double ratio = (feature.WidthPercent ?? 0) / 100.0;
            double sum = q.Gap1Mm + q.Gap2Mm;
            double wg = feature.Flip == true ? q.Gap2Mm : q.Gap1Mm;
            return Math.Abs(wg - ratio * sum) <= tolMm ? null
                : "width gap " + wg.ToString("0.######") + " vs " + (ratio * sum).ToString("0.######") + " (" + feature.WidthPercent + "% of " + sum.ToString("0.######") + "mm)";
        }
        // Any other constraint value centres the tab, so its mid-plane must sit at half the width.
        double midOff = q.MidMm - q.WidthMm / 2;
        return Math.Abs(midOff) <= tolMm ? null : "tab mid-plane " + midOff.ToString("0.######") + "mm from the width mid-plane";
    }

    // Symmetric: B mirrors A through the reference plane. Point/point compares origins; other pairs
    // compare mirrored directions and then the offset from the mirrored origin.
    private string SymmetricInvariant(BuildPlan plan, AssemblyMateFeature feature,
        Dictionary<string, IComponent2> components, double tolMm, double sinTol)
    {
        // The reference also needs a frame, and its axis column serves as the mirror-plane normal.
        if (!WorldFrameOf(plan, components, feature.A, out var frameA) || !WorldFrameOf(plan, components, feature.B, out var frameB) ||
            !WorldFrameOf(plan, components, feature.Reference, out var frameR))
            return "interface frame unavailable for invariant check";
        var refOrigin = new[] { frameR[3], frameR[7], frameR[11] };
        var refNormal = AxisColumn(frameR, feature.Reference);
        var pointA = new[] { frameA[3], frameA[7], frameA[11] };
        var pointB = new[] { frameB[3], frameB[7], frameB[11] };
        // The point is reflected as p - 2((p - o)·n)n. For example, with n (0,0,1), o at the
        // origin and A at (1,2,3), the result is (1,2,-3).
        var mirrored = Sub(pointA, Scale3(2 * Dot(Sub(pointA, refOrigin), refNormal), refNormal));
        double sign = feature.Align == "anti_aligned" ? -1 : 1;
        string pair = feature.A.Entity + "/" + feature.B.Entity;
        if (pair == "point/point")
            return Distance(pointB, mirrored) <= tolMm ? null : "points " + Distance(pointB, mirrored).ToString("0.######") + "mm from mirrored";
        var axisA = AxisColumn(frameA, feature.A);
        var axisB = AxisColumn(frameB, feature.B);
        // Directions are reflected without the origin term, then flipped for anti_aligned.
        var mirroredAxis = Sub(axisA, Scale3(2 * Dot(axisA, refNormal), refNormal));
        var expected = Scale3(sign, mirroredAxis);
        // The length of the difference between B's direction and the expected one is compared with
        // the sine tolerance.
        if (Norm(Sub(axisB, expected)) > sinTol) return "directions " + AngleBetween(axisB, expected).ToString("0.###") + "deg from mirrored";
        if (pair == "plane/plane")
        {
            // For two planes, the mirrored origin must lie in B's plane, measured along B's
            // normal.
            double offset = Math.Abs(Dot(Sub(pointB, mirrored), axisB));
            return offset <= tolMm ? null : "planes " + offset.ToString("0.######") + "mm from mirrored";
        }
        // For any other pair, the mirrored origin must lie on B's axis line.
        double d = PerpendicularDistance(pointB, axisB, mirrored);
        return d <= tolMm ? null : "axes " + d.ToString("0.######") + "mm from mirrored";
    }
}
