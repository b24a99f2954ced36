/*
 * Replays recorded mates into the live SolidWorks assembly. The sign helpers compare each mate
 * reference's live direction (a reference axis, plane, face, edge, sketch line or assembly datum)
 * with the direction of its planned world frame and return +1 or -1. They throw SwExportFailure
 * when the absolute cosine between the two directions falls below 0.999, which is a deviation of
 * about 2.6 degrees. NativeMateAlignment, NativeAngleDegrees and NativeCouplingReverse combine
 * those signs with the recorded alignment, angle and reverse mark, and ApplyMateValues writes the
 * results into the native mate data object, converting recorded millimetres to metres. After a
 * gear or rack-and-pinion mate is created, RunCouplingMotionProbe checks its live motion and may
 * rebuild it once before restoring the group's solved placements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks;

/// <summary>
/// Mate replay: native alignment, direction signs of the mate references, mate data values and
/// the coupling motion probe.
/// </summary>
public sealed partial class SwAssemblyExporter
{
    /// <summary>
    /// Values written to IRackPinionMateFeatureData.DiameterType: Travel when the feature records a
    /// travel length, Diameter otherwise.
    /// </summary>
    private const int RackPinionDiameterTypeDiameter = 0;
    private const int RackPinionDiameterTypeTravel = 1;

    /// <summary>
    /// Produces a pick point in metres, in the assembly frame. The transform is read as a row-major
    /// 4x4 matrix with its translation in elements 3, 7 and 11. The translation is added before the
    /// division by 1000, so it is taken in millimetres like the recorded point. For example, an
    /// identity rotation with zero translation maps local (10, 20, 30) mm to (0.01, 0.02, 0.03).
    /// </summary>
    private bool PickPointOf(BuildPlan plan, Dictionary<string, IComponent2> components, MateEntityRef ent,
        out double[] point)
    {
        // The point stays null on every false return, so callers must check the result before
        // using it.
        point = null;
        double[] frame, local;
        if (ent.Face is not null || ent.Edge is not null)
        {
            if (!MateComponent(components, ent, out var comp, out _)) return false;
            var transform = ComponentTransform16(comp);
            if (transform is null) return false;
            local = ent.Face is not null ? ent.Face.PointMm : ent.Edge.PointMm;
            // The recorded point is in the component's own frame; the pick lands in the
            // assembly's frame, so transform it like every other recorded fact.
            point =
            [
                (transform[0] * local[0] + transform[1] * local[1] + transform[2] * local[2] + transform[3]) / 1000.0,
                (transform[4] * local[0] + transform[5] * local[1] + transform[6] * local[2] + transform[7]) / 1000.0,
                (transform[8] * local[0] + transform[9] * local[1] + transform[10] * local[2] + transform[11]) / 1000.0,
            ];
            return true;
        }
        // With no face or edge recorded, the pick point is the origin of the planned world frame
        // (elements 3, 7 and 11), converted from millimetres to metres.
        if (!WorldFrameOf(plan, components, ent, out frame)) return false;
        point = [frame[3] / 1000.0, frame[7] / 1000.0, frame[11] / 1000.0];
        return true;
    }

    /// <summary>
    /// Starts from the recorded alignment and XOR-flips it once for each pair of live signs that
    /// disagree. For example, a recorded aligned axis pair with face references whose signs are +1
    /// and -1 becomes anti-aligned. Two flips cancel out. Symmetric and tangent mates use their own
    /// rules.
    /// </summary>
    private int NativeMateAlignment(BuildPlan plan, Dictionary<string, IComponent2> components,
        AssemblyMateFeature feature)
    {
        if (feature.Type is "symmetric")
            return NativeSymmetricAlignment(plan, components, feature);
        if (feature.Type is "tangent")
            return NativeTangentAlignment(plan, components, feature);
        var anti = feature.Align == "anti_aligned";
        // A circle/plane coincidence's native alignment carries the axis and the plane
        // directions together.
        anti ^= feature.IsCirclePlaneCoincident()
            && ActualAxisSign(plan, components, feature.A.Entity == "axis" ? feature.A : feature.B)
                != ActualPlaneSign(plan, components, feature.A.Entity == "plane" ? feature.A : feature.B);
        // Only an angle with a reference entity takes part in the pair checks. A reference-free
        // angle is handled through the 180-degree supplement in NativeAngleSupplement instead.
        var angle = feature.Type == "angle" && feature.Reference is not null;
        // For axis pairs, the signs are compared only when at least one side is a face, edge or
        // sketch, or when the mate is a referenced angle. Pairs of plain reference-axis features
        // keep the recorded alignment.
        if ((feature.Type is "coincident" or "parallel" or "concentric" || angle)
            && feature.A.Entity == "axis" && feature.B.Entity == "axis")
            if (angle || feature.A.Face is not null || feature.B.Face is not null
                || feature.A.Edge is not null || feature.B.Edge is not null
                || feature.A.Sketch is not null || feature.B.Sketch is not null)
                anti ^= ActualAxisSign(plan, components, feature.A)
                        != ActualAxisSign(plan, components, feature.B);
        // Plane pairs of the listed mate types are always compared, whatever the kind of each
        // side.
        if ((feature.Type is "coincident" or "parallel" or "distance" || angle)
            && feature.A.Entity == "plane" && feature.B.Entity == "plane")
            anti ^= ActualPlaneSign(plan, components, feature.A)
                    != ActualPlaneSign(plan, components, feature.B);
        return anti ? (int)swMateAlignment_e.swMateAlignANTI_ALIGNED : (int)swMateAlignment_e.swMateAlignALIGNED;
    }

    /// <summary>
    /// Mixed entity kinds and point pairs return aligned without reading any geometry. Otherwise
    /// SwMateDirections.SymmetricNativeAntiAligned decides from the recorded flag and the two live
    /// signs, each taken from the plane or the axis helper to match the entity kind.
    /// </summary>
    private int NativeSymmetricAlignment(BuildPlan plan, Dictionary<string, IComponent2> components,
        AssemblyMateFeature feature)
    {
        if (feature.A.Entity != feature.B.Entity || feature.A.Entity == "point") return (int)swMateAlignment_e.swMateAlignALIGNED;
        int entity(MateEntityRef ent) =>
            ent.Entity == "plane" ? ActualPlaneSign(plan, components, ent) : ActualAxisSign(plan, components, ent);
        return SwMateDirections.SymmetricNativeAntiAligned(
            feature.Align == "anti_aligned", entity(feature.A), entity(feature.B))
            ? (int)swMateAlignment_e.swMateAlignANTI_ALIGNED
            : (int)swMateAlignment_e.swMateAlignALIGNED;
    }

    /// <summary>
    /// Counts two kinds of evidence for SwMateDirections.TangentNativeAntiAligned. The anti count
    /// covers plane references without a face whose live sign is negative. The revolved count
    /// covers face references whose revolved-face facts report a negative Sigma. Plane references
    /// with a face, and non-plane references without one, add to neither count.
    /// </summary>
    private int NativeTangentAlignment(BuildPlan plan, Dictionary<string, IComponent2> components,
        AssemblyMateFeature feature)
    {
        var revolved = 0;
        var anti = 0;
        foreach (var ent in new[] { feature.A, feature.B })
        {
            if (ent.Entity == "plane")
            {
                if (ent.Face is null && ActualPlaneSign(plan, components, ent) < 0) anti++;
                continue;
            }
            if (ent.Face is null) continue;
            var facts = RevolvedFaceFactsOf(plan, components, ent);
            if (facts.Sigma < 0) revolved++;
        }

        return SwMateDirections.TangentNativeAntiAligned(feature.Align == "anti_aligned", revolved, anti)
            ? (int)swMateAlignment_e.swMateAlignANTI_ALIGNED
            : (int)swMateAlignment_e.swMateAlignALIGNED;
    }

    /// <summary>
    /// Returns the recorded angle, or 0 when none is recorded, mirrored to 180 minus the angle when
    /// the supplement applies. For example, 30 becomes 150.
    /// </summary>
    private double NativeAngleDegrees(BuildPlan plan, Dictionary<string, IComponent2> components,
        AssemblyMateFeature feature)
    {
        var angle = feature.AngleDeg ?? 0.0;
        return !NativeAngleSupplement(plan, components, feature) ? angle : 180.0 - angle;
    }

    /// <summary>
    /// The supplement applies only to reference-free angles between two references of the same
    /// kind. It applies when the product of the two live signs and the alignment factor (-1 for
    /// anti-aligned) is negative. For example, signs +1 and -1 with aligned give -1, so it applies.
    /// Signs -1 and -1 with anti-aligned also give -1.
    /// </summary>
    private bool NativeAngleSupplement(BuildPlan plan, Dictionary<string, IComponent2> components,
        AssemblyMateFeature feature)
    {
        if (feature.Type is not "angle" || feature.Reference is not null || feature.A.Entity != feature.B.Entity)
            return false;
        int sign(MateEntityRef ent) =>
            ent.Entity == "plane" ? ActualPlaneSign(plan, components, ent) : ActualAxisSign(plan, components, ent);
        return sign(feature.A) * sign(feature.B)
            * (feature.Align == "anti_aligned" ? -1 : 1) < 0;
    }

    /// <summary>
    /// Both AngleMinDeg and AngleMaxDeg must have values, because Value on an empty nullable
    /// throws. Under the supplement the range is mirrored and then reordered, so 10..40 degrees
    /// becomes 140..170.
    /// </summary>
    private static void NativeAngleLimits(AssemblyMateFeature feature, bool supplement, out double minRad,
        out double maxRad)
    {
        double minimum = supplement ? 180.0 - feature.AngleMaxDeg!.Value : feature.AngleMinDeg!.Value;
        double maximum = supplement ? 180.0 - feature.AngleMinDeg!.Value : feature.AngleMaxDeg!.Value;
        minRad = DegreesToRadians(Math.Min(minimum, maximum));
        maxRad = DegreesToRadians(Math.Max(minimum, maximum));
    }

    /// <summary>
    /// Datum references use the assembly datum itself. Other references need a resolved component
    /// and a planned world frame. Face and edge references go to FaceDirectionSign, and sketch
    /// references to SketchLineDirectionSign. Only plain reference-axis features are read here.
    /// </summary>
    private int ActualAxisSign(BuildPlan plan, Dictionary<string, IComponent2> components, MateEntityRef ent)
    {
        if (ent.Datum is not null) return DatumDirectionSign(ent);
        if (!MateComponent(components, ent, out var comp, out _)
            || !WorldFrameOf(plan, components, ent, out var planned))
            throw new SwExportFailure("bundle_invalid",
                "axis interface frame unavailable: " + ent.Feature + "@" + ent.Occurrence);
        if (ent.Face is not null || ent.Edge is not null)
            return FaceDirectionSign(comp, ent, planned, axis: true);
        if (ent.Sketch is not null)
            return SketchLineDirectionSign(comp, ent, planned);

        var feature = comp.FeatureByName(ent.Feature);
        var axis = feature?.GetSpecificFeature2() as IRefAxis;
        if (axis is null)
            throw new SwExportFailure("bundle_invalid",
                "mate axis feature unavailable: " + ent.Feature + "@" + ent.Occurrence);
        // GetRefAxisParams holds two points on the axis, in elements 0..2 and 3..5. Their
        // difference is the local direction, and it is rotated by the upper-left 3x3 of the
        // component transform. The translation is left out because this is a direction, not a
        // point.
        var local = SwCom.Dbls(axis.GetRefAxisParams());
        var transform = ComponentTransform16(comp);
        if (local is null || local.Length < 6 || transform is null)
            throw new SwExportFailure("bundle_invalid",
                "mate axis points unavailable: " + ent.Feature + "@" + ent.Occurrence);
        var direction = new[]
        {
            transform[0] * (local[3] - local[0]) + transform[1] * (local[4] - local[1]) + transform[2] * (local[5] - local[2]),
            transform[4] * (local[3] - local[0]) + transform[5] * (local[4] - local[1]) + transform[6] * (local[5] - local[2]),
            transform[8] * (local[3] - local[0]) + transform[9] * (local[4] - local[1]) + transform[10] * (local[5] - local[2]),
        };
        // Guards the division below. A degenerate axis is reported as an error rather than counted
        // as a deviation.
        var length = Math.Sqrt(Dot(direction, direction));
        if (length < 1e-12)
            throw new SwExportFailure("bundle_invalid",
                "mate axis has zero length: " + ent.Feature + "@" + ent.Occurrence);
        // Only the live length is divided out. The dot product is taken against the column that
        // AxisColumn picks from the planned frame, and its sign becomes the result.
        var alignment = Dot(direction, AxisColumn(planned, ent)) / length;
        if (Math.Abs(alignment) < 0.999)
            throw new SwExportFailure("bundle_invalid",
                "mate axis direction deviates from interface: " + ent.Feature + "@" + ent.Occurrence);
        _log("axis direction sign " + ent.Feature + "@" + ent.Occurrence + "=" + (alignment < 0.0 ? "reversed" : "same"));
        return alignment < 0.0 ? -1 : 1;
    }

    /// <summary>
    /// For edges, the direction comes from elements 3..5 of LineParams for a line, or of
    /// CircleParams for any other curve. For faces, it comes from the cylinder or cone axis when
    /// axis is true, and from the face normal otherwise. A missing or short parameter array leaves
    /// local null, and DirectionSign then throws.
    /// </summary>
    private int FaceDirectionSign(IComponent2 comp, MateEntityRef ent, double[] planned, bool axis)
    {
        double[] local;
        if (ent.Edge is not null)
        {
            var edge = PartEdgeOf(comp, ent, out var edgeDetail)
                ?? throw new SwExportFailure("bundle_invalid", edgeDetail);
            var curve = (ICurve)edge.GetCurve();
            if (ent.Edge.Curve == "line")
            {
                var line = SwCom.Dbls(curve.LineParams);
                local = line is null || line.Length < 6 ? null : [line[3], line[4], line[5]];
            }
            else
            {
                var circle = SwCom.Dbls(curve.CircleParams);
                local = circle is null || circle.Length < 6 ? null : [circle[3], circle[4], circle[5]];
            }

            return DirectionSign(comp, ent, planned, local);
        }

        var face = PartFaceOf(comp, ent, out var detail)
            ?? throw new SwExportFailure("bundle_invalid", detail);
        if (axis)
        {
            var surface = (ISurface)face.GetSurface();
            // Any surface that does not report itself as a cylinder is read through ConeParams.
            var parameters = SwCom.Dbls(surface.IsCylinder() ? surface.CylinderParams : surface.ConeParams);
            local = parameters is null || parameters.Length < 6 ? null : [parameters[3], parameters[4], parameters[5]];
        }
        else
        {
            local = SwCom.Dbls(face.Normal);
        }

        return DirectionSign(comp, ent, planned, local);
    }

    /// <summary>
    /// Rotates the local vector into the assembly frame and compares it with the planned axis
    /// column. A zero-length vector gives alignment 0, so it fails the 0.999 test and throws like
    /// any other deviation. Messages name the reference by Interface rather than Feature.
    /// </summary>
    private int DirectionSign(IComponent2 comp, MateEntityRef ent, double[] planned, double[] local)
    {
        var transform = ComponentTransform16(comp);
        if (local is null || local.Length < 3 || transform is null)
            throw new SwExportFailure("bundle_invalid",
                "face direction unavailable: " + ent.Interface + "@" + ent.Occurrence);
        var direction = new[]
        {
            transform[0] * local[0] + transform[1] * local[1] + transform[2] * local[2],
            transform[4] * local[0] + transform[5] * local[1] + transform[6] * local[2],
            transform[8] * local[0] + transform[9] * local[1] + transform[10] * local[2],
        };
        var length = Math.Sqrt(Dot(direction, direction));
        var alignment = length < 1e-12 ? 0.0 : Dot(direction, AxisColumn(planned, ent)) / length;
        if (Math.Abs(alignment) < 0.999)
            throw new SwExportFailure("bundle_invalid",
                "face direction deviates from interface: " + ent.Interface + "@" + ent.Occurrence);
        _log("face direction sign " + ent.Interface + "@" + ent.Occurrence + "=" + (alignment < 0.0 ? "reversed" : "same"));
        return alignment < 0.0 ? -1 : 1;
    }

    /// <summary>
    /// Assembly datums live in the assembly document, so no component transform is applied. A plane
    /// contributes elements 6..8 of its transform as its normal. A datum line listed in
    /// _assemblyDatumLines contributes its end point minus its start point. Any other datum
    /// contributes the difference of its two reference-axis points.
    /// </summary>
    private int DatumDirectionSign(MateEntityRef ent)
    {
        var feature = AssemblyDatumOf(_assemblyDoc, ent, out var detail)
            ?? throw new SwExportFailure("bundle_invalid", detail);
        double[] direction = null;
        if (ent.Entity == "plane")
        {
            var native = feature.GetSpecificFeature2() as IRefPlane;
            var axis = native is null ? null : SwCom.Dbls(native.Transform.ArrayData);
            if (axis is not null && axis.Length >= 9) direction = [axis[6], axis[7], axis[8]];
        }
        else if (_assemblyDatumLines.TryGetValue(ent.Interface, out var segment))
        {
            var line = segment as SketchLine;
            var start = line?.GetStartPoint2() as ISketchPoint;
            var end = line?.GetEndPoint2() as ISketchPoint;
            if (start is not null && end is not null) direction = [end.X - start.X, end.Y - start.Y, end.Z - start.Z];
        }
        else
        {
            var native = feature.GetSpecificFeature2() as IRefAxis;
            var axis = native is null ? null : SwCom.Dbls(native.GetRefAxisParams());
            if (axis is not null && axis.Length >= 6)
                direction = [axis[3] - axis[0], axis[4] - axis[1], axis[5] - axis[2]];
        }

        // If no direction could be read, alignment stays 0 and the check below throws.
        var unit = direction is null ? null : Unit(direction);
        var frame = ent.Datum.Frame;
        // Elements 2, 6 and 10 form the third column of the recorded row-major datum frame, which
        // is the direction the datum is checked against.
        var normal = new[] { frame[2], frame[6], frame[10] };
        var alignment = unit is null ? 0.0 : Dot(unit, normal);
        if (Math.Abs(alignment) < 0.999)
            throw new SwExportFailure("bundle_invalid",
                "assembly datum direction deviates from its frame: " + ent.Interface);
        _log("assembly datum sign " + ent.Interface + "=" + (alignment < 0.0 ? "reversed" : "same"));
        return alignment < 0.0 ? -1 : 1;
    }

    /// <summary>
    /// Mirrors ActualAxisSign for planes. Datum references go to DatumDirectionSign, and face
    /// references compare the face normal. Edge and sketch references are not handled here and fall
    /// through to the plane-feature lookup.
    /// </summary>
    private int ActualPlaneSign(BuildPlan plan, Dictionary<string, IComponent2> components, MateEntityRef ent)
    {
        if (ent.Datum is not null) return DatumDirectionSign(ent);
        if (!MateComponent(components, ent, out var comp, out _)
            || !WorldFrameOf(plan, components, ent, out var planned))
            throw new SwExportFailure("bundle_invalid",
                "plane interface frame unavailable: " + ent.Feature + "@" + ent.Occurrence);
        if (ent.Face is not null)
            return FaceDirectionSign(comp, ent, planned, axis: false);

        var feature = comp.FeatureByName(ent.Feature);
        var plane = feature?.GetSpecificFeature2() as IRefPlane;
        if (plane is null)
            throw new SwExportFailure("bundle_invalid",
                "mate plane feature unavailable: " + ent.Feature + "@" + ent.Occurrence);
        // Elements 6..8 of the plane's transform are taken as its normal and rotated by the
        // component transform. Unlike the axis path, the result is not divided by its length, so
        // the 0.999 threshold applies to the raw dot product.
        var values = SwCom.Dbls(plane.Transform.ArrayData);
        var transform = ComponentTransform16(comp);
        if (values is null || values.Length < 9 || transform is null)
            throw new SwExportFailure("bundle_invalid",
                "mate plane transform unavailable: " + ent.Feature + "@" + ent.Occurrence);
        var direction = new[]
        {
            transform[0] * values[6] + transform[1] * values[7] + transform[2] * values[8],
            transform[4] * values[6] + transform[5] * values[7] + transform[6] * values[8],
            transform[8] * values[6] + transform[9] * values[7] + transform[10] * values[8],
        };
        var alignment = Dot(direction, AxisColumn(planned, ent));
        if (Math.Abs(alignment) < 0.999)
            throw new SwExportFailure("bundle_invalid",
                "mate plane normal deviates from interface: " + ent.Feature + "@" + ent.Occurrence);
        _log("plane normal sign " + ent.Feature + "@" + ent.Occurrence + "=" + (alignment < 0.0 ? "reversed" : "same"));
        return alignment < 0.0 ? -1 : 1;
    }

    /// <summary>
    /// Writes the replay values into the native data object, which must be the interface type that
    /// matches feature.Type. Pick points are set only for the five listed types. A rejected
    /// assignment is logged and ignored, so creation goes on without pick points. Perpendicular
    /// mates receive only pick points. Types not listed below keep the data object's defaults.
    /// </summary>
    private void ApplyMateValues(object data, AssemblyMateFeature feature, double[] pickPoints, int align,
        double nativeAngleDegrees, bool angleSupplement, bool flipDistance, bool? nativeReverse, object resolvedReference)
    {
        if (pickPoints is not null)
            try
            {
                switch (feature.Type)
                {
                    case "coincident": ((ICoincidentMateFeatureData)data).PickPoints = pickPoints; break;
                    case "concentric": ((IConcentricMateFeatureData)data).PickPoints = pickPoints; break;
                    case "parallel": ((IParallelMateFeatureData)data).PickPoints = pickPoints; break;
                    case "perpendicular": ((IPerpendicularMateFeatureData)data).PickPoints = pickPoints; break;
                    case "tangent": ((ITangentMateFeatureData)data).PickPoints = pickPoints; break;
                }
            }
            catch (Exception ex) { _log("PickPoints rejected (" + ex.Message + ")"); }

        switch (feature.Type)
        {
            case "coincident":
                ((ICoincidentMateFeatureData)data).MateAlignment = align;
                break;
            case "concentric":
                ((IConcentricMateFeatureData)data).MateAlignment = align;
                break;
            case "parallel":
                ((IParallelMateFeatureData)data).MateAlignment = align;
                break;
            case "symmetric":
                ((ISymmetricMateFeatureData)data).MateAlignment = align;
                break;
            case "tangent":
                ((ITangentMateFeatureData)data).MateAlignment = align;
                break;
            case "distance":
                var distance = (IDistanceMateFeatureData)data;
                distance.MateAlignment = align;
                // A missing distance becomes 0. For example, 25 mm is written as 0.025 m.
                distance.Distance = (feature.DistanceMm ?? 0.0) / 1000.0;
                distance.FlipDimension = flipDistance;
                // A range needs DistanceMaxMm as well. Without a range, both limits are pinned to
                // the distance itself.
                if (feature.DistanceMinMm.HasValue)
                {
                    distance.IsAdvancedMate = true;
                    distance.MaximumDistance = feature.DistanceMaxMm!.Value / 1000.0;
                    distance.MinimumDistance = feature.DistanceMinMm!.Value / 1000.0;
                }
                else
                {
                    distance.IsAdvancedMate = false;
                    distance.MaximumDistance = distance.Distance;
                    distance.MinimumDistance = distance.Distance;
                }
                break;
            case "angle":
                var angle = (IAngleMateFeatureData)data;
                angle.MateAlignment = align;
                // A referenced angle uses the recorded angle as it stands, with no supplement, and
                // takes flipDistance as its flip. A reference-free angle uses the native angle
                // from NativeAngleDegrees with FlipDimension false.
                if (feature.Reference is not null)
                {
                    angle.ReferenceEntity = resolvedReference;
                    angle.Angle = DegreesToRadians(feature.AngleDeg ?? 0.0);
                    angle.IsAdvancedMate = false;
                    angle.FlipDimension = flipDistance;
                    angle.MaximumAngle = angle.Angle;
                    angle.MinimumAngle = angle.Angle;
                }
                else if (feature.AngleMinDeg.HasValue)
                {
                    NativeAngleLimits(feature, angleSupplement, out var minimumRad, out var maximumRad);
                    angle.Angle = DegreesToRadians(nativeAngleDegrees);
                    angle.IsAdvancedMate = true;
                    angle.FlipDimension = false;
                    angle.MinimumAngle = minimumRad;
                    angle.MaximumAngle = maximumRad;
                }
                else
                {
                    angle.Angle = DegreesToRadians(nativeAngleDegrees);
                    angle.IsAdvancedMate = false;
                    angle.FlipDimension = false;
                    angle.MaximumAngle = angle.Angle;
                    angle.MinimumAngle = angle.Angle;
                }
                break;
            case "gear":
                var gear = (IGearMateFeatureData)data;
                // For a planned coupling, both ratio terms are divided by 1000, which leaves their
                // ratio unchanged (2000/1000 gives 2 and 1). nativeReverse must then be non-null.
                // Otherwise the raw ratio terms default to 1, and Reverse is written only when one
                // was recorded.
                if (feature.PlannedReverse.HasValue)
                {
                    gear.GearRatioNumerator = feature.RatioN!.Value / 1000.0;
                    gear.GearRatioDenominator = feature.RatioD!.Value / 1000.0;
                    gear.Reverse = nativeReverse!.Value;
                }
                else
                {
                    gear.GearRatioNumerator = feature.RatioN ?? 1.0;
                    gear.GearRatioDenominator = feature.RatioD ?? 1.0;
                    if (feature.Reverse.HasValue) gear.Reverse = feature.Reverse.Value;
                }
                break;
            case "width":
                var width = (IWidthMateFeatureData)data;
                width.ConstraintType = WidthConstraintTypeOf(feature);
                // Each field is written only for the constraint that uses it. The flip is the
                // recorded Flip XOR flipDistance, defaulting to false.
                if (feature.WidthConstraint == "dimension")
                    width.DistanceFromEnd = (feature.WidthDistanceMm ?? 0.0) / 1000.0;
                if (feature.WidthConstraint == "percent")
                    width.PercentDistanceFromEnd = feature.WidthPercent ?? 0;
                if (feature.WidthConstraint == "dimension" || feature.WidthConstraint == "percent")
                    width.FlipDimension = (feature.Flip ?? false) ^ flipDistance;
                break;
            case "rack_pinion":
                var rack = (IRackPinionMateFeatureData)data;
                if (feature.TravelMm.HasValue)
                {
                    rack.DiameterType = RackPinionDiameterTypeTravel;
                    rack.DiameterVal = feature.TravelMm.Value / 1000.0;
                }
                else
                {
                    rack.DiameterType = RackPinionDiameterTypeDiameter;
                    rack.DiameterVal = (feature.DiameterMm ?? 0.0) / 1000.0;
                }
                // Reverse is left at the data object's default when no reverse is known.
                if (nativeReverse.HasValue) rack.Reverse = nativeReverse.Value;
                break;
        }
    }

    /// <summary>
    /// A null or unrecognised constraint maps to Centered.
    /// </summary>
    private static int WidthConstraintTypeOf(AssemblyMateFeature feature) =>
        feature.WidthConstraint switch
        {
            "free" => (int)swMateWidthOptions_e.swMateWidth_Free,
            "dimension" => (int)swMateWidthOptions_e.swMateWidth_Dimension,
            "percent" => (int)swMateWidthOptions_e.swMateWidth_Percent,
            _ => (int)swMateWidthOptions_e.swMateWidth_Centered,
        };

    /// <summary>
    /// The planned coupling mark mapped into native space against the live axis directions.
    /// </summary>
    private bool? NativeCouplingReverse(BuildPlan plan, Dictionary<string, IComponent2> components,
        AssemblyMateFeature feature)
    {
        // Without a planned mark, the recorded Reverse is returned, which may be null. Both axis
        // signs are read before the type is checked, so any type with a planned mark can throw
        // here. For a gear, colinear is true when the product of both signs and the dot product of
        // the planned axis columns is negative. It stays false when either frame is unavailable.
        if (!feature.PlannedReverse.HasValue) return feature.Reverse;
        var gear = feature.Type == "gear";
        var nA = ActualAxisSign(plan, components, feature.A);
        var nB = ActualAxisSign(plan, components, feature.B);
        if (gear)
        {
            var plannedReverse = SwMateDirections.GearPlannedReverse(
                feature.PlannedReverse!.Value, nA, nB);
            var colinear = false;
            if (WorldFrameOf(plan, components, feature.A, out var frameA)
                && WorldFrameOf(plan, components, feature.B, out var frameB))
                colinear = nA * nB * Dot(AxisColumn(frameA, feature.A), AxisColumn(frameB, feature.B)) < 0;
            return SwMateDirections.GearCreationReverse(plannedReverse, colinear);
        }
        if (feature.Type == "rack_pinion")
            return SwMateDirections.RackCreationReverse(
                SwMateDirections.RackPlannedReverse(feature.PlannedReverse!.Value, nA, nB));
        return feature.Reverse;
    }

    /// <summary>
    /// Scans the application's error messages for the journal-file text, ignoring case, and returns
    /// a note to append to a mate failure. It returns an empty string when the text is absent or
    /// the query fails, and a failure is only logged. Only the messages array is read.
    /// </summary>
    private string JournalBlockNote()
    {
        try
        {
            object messages = null;
            object items = null;
            object severities = null;
            if (_session.Sw.GetErrorMessages(out messages, out items, out severities) > 0
                && messages is object[] items2)
                foreach (var item in items2)
                    if (item is not null
                        && item.ToString().IndexOf("journal file could not be created", StringComparison.OrdinalIgnoreCase) >= 0)
                        return " [mate_creation_journal_blocked: another SolidWorks session holds the"
                               + " journal file; the in-process add-in host is the escape]";
        }
        catch (Exception ex) { _log("GetErrorMessages failed: " + ex.Message); }
        return "";
    }

    /// <summary>
    /// Returns -1 instead of throwing when the status cannot be read, so the caller always gets a
    /// value.
    /// </summary>
    private int MateDataErrorStatus(object data)
    {
        try
        {
            return ((IMateFeatureData)data).ErrorStatus;
        }
        catch (Exception ex) { _log("mate ErrorStatus read failed: " + ex.Message); return -1; }
    }

    private static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;

    /// <summary>
    /// Uses the same predicate that RunCouplingMotionProbe searches with. A null Features list
    /// gives false.
    /// </summary>
    private static bool HasFamilyCoupling(MateDefinition def)
    {
        return def.Features is not null
            && def.Features.Any(f => (f.Type == "gear" || f.Type == "rack_pinion") && f.PlannedReverse.HasValue);
    }

    /// <summary>
    /// Probes the live motion of the step's coupling mate. When the evidence selects the toggled
    /// Reverse or the swapped ratio, the coupling is rebuilt once that way and probed again.
    /// Returns a fault, or null when the coupling is confirmed or its motion is unobservable.
    /// </summary>
    private string RunCouplingMotionProbe(BuildPlan plan, IModelDoc2 doc, IAssemblyDoc asm, string title,
        MateGroupState state, PlanStep step, AssemblyMateReport row, List<IFeature> created,
        Dictionary<string, IComponent2> components, Dictionary<string, double[]> transforms)
    {
        // The probe indexes the found position directly, so a definition without a planned
        // coupling (index -1) would throw. The name is taken from the created feature at the same
        // index when the created list reaches that far, and from the step otherwise.
        var def = (MateDefinition)step.Definition;
        var coupling = Array.FindIndex(def.Features, f => (f.Type == "gear" || f.Type == "rack_pinion")
                                                          && f.PlannedReverse.HasValue);
        var feature = def.Features[coupling];
        var name = coupling < created.Count ? created[coupling].Name : step.Name;
        // Runs at most two probes. Keep or Unobservable restores the solved placements and returns
        // FinishProbe's result. Mismatch, or any outcome other than those two on the second pass,
        // returns a fault that carries the restoration result. The remaining outcomes on the first
        // pass rebuild the coupling once and loop back to probe it again.
        for (var pass = 0; ; pass++)
        {
            var outcome = ProbeCouplingMotion(plan, asm, feature, components, out var evidence);
            if (outcome == CouplingProbeOutcome.Keep)
            {
                _log("mate " + step.Name + ": the motion probe confirms the coupling law (" + evidence + ")");
                return FinishProbe(plan, doc, asm, state.Group, components, transforms);
            }
            if (outcome == CouplingProbeOutcome.Unobservable)
            {
                row.Notes.Add(CouplingMotionUnobservable);
                _log("mate " + step.Name + ": " + CouplingMotionUnobservable + " (" + evidence + ")");
                return FinishProbe(plan, doc, asm, state.Group, components, transforms);
            }
            if (pass > 0 || outcome == CouplingProbeOutcome.Mismatch)
                return "coupling_motion_mismatch: " + evidence
                       + FinishProbeSuffix(plan, doc, asm, state.Group, components, transforms);

            var toggle = outcome == CouplingProbeOutcome.ToggleReverse;
            // The two flags select which single change the clone carries, matching the log text
            // below: toggled Reverse or swapped ratio.
            var repaired = toggle ? CloneMateFeature(feature, true, false) : CloneMateFeature(feature, false, true);
            row.Notes.Add(toggle ? CouplingReverseToggled : CouplingRatioSwapped);
            _log("mate " + step.Name + ": rebuilding the coupling with "
                 + (toggle ? "Reverse toggled" : "the ratio swapped") + " and re-probing (" + evidence + ")");

            if (coupling < created.Count)
            {
                // The old coupling is deleted before the repaired one is created, so the assembly
                // never holds both at once.
                DeleteFeature(doc, created[coupling]);
                created.RemoveAt(coupling);
            }

            RebuildMates(doc);
            // Placements are restored before the repaired mate is created, so it is solved from
            // the group's recorded poses and not from wherever the probe left them.
            RestoreGroupPlacements(plan, doc, asm, state.Group, components, transforms);
            if (!TryCreateMate(plan, asm, title, components, repaired, name,
                    PickPointsOf(plan, components, repaired), false, false,
                    out var retried, out _, out var retryFault))
                return "coupling_motion_mismatch: the repaired coupling was refused: " + retryFault
                       + FinishProbeSuffix(plan, doc, asm, state.Group, components, transforms);
            // Reinserting at the original index keeps created parallel to the definition's
            // features. Math.Min guards the case where the list had become shorter.
            created.Insert(Math.Min(coupling, created.Count), retried);
            RebuildMates(doc);
            var repairedInvariant = VerifyMateInvariants(plan, repaired, components);
            if (repairedInvariant is not null)
                return "coupling_motion_mismatch: the repaired coupling failed its invariant: " + repairedInvariant
                       + FinishProbeSuffix(plan, doc, asm, state.Group, components, transforms);
        }
    }

    /// <summary>
    /// Returns null when RestoreGroupPlacements reports no drift, and a fault naming the drifted
    /// occurrences otherwise.
    /// </summary>
    private string FinishProbe(BuildPlan plan, IModelDoc2 doc, IAssemblyDoc asm, int group,
        Dictionary<string, IComponent2> components, Dictionary<string, double[]> transforms)
    {
        var drifted = RestoreGroupPlacements(plan, doc, asm, group, components, transforms);
        if (drifted is null) return null;
        _log("the motion probe left occurrences off their solved poses: " + drifted);
        return "the coupling motion probe could not restore the solved poses (" + drifted + ")";
    }

    /// <summary>
    /// Formats FinishProbe's fault for appending to another fault. It gives an empty string when
    /// the poses were restored.
    /// </summary>
    private string FinishProbeSuffix(BuildPlan plan, IModelDoc2 doc, IAssemblyDoc asm, int group,
        Dictionary<string, IComponent2> components, Dictionary<string, double[]> transforms)
    {
        var drifted = FinishProbe(plan, doc, asm, group, components, transforms);
        return drifted is null ? "" : "; " + drifted;
    }
}
