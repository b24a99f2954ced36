using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwAssemblyExporter
    {
        /// <summary>
        /// Radius, side (Sigma) and, for cones only, semi-angle and apex offset of the revolved
        /// face behind a tangent entity, all in millimetres. Any unreadable value throws
        /// bundle_invalid instead of returning partial facts.
        /// </summary>
        RevolvedFaceFacts RevolvedFaceFactsOf(BuildPlan plan, Dictionary<string, IComponent2> components, MateEntityRef ent)
        {
            // Only part faces carry revolved surfaces, so a datum entity or one without a
            // component is rejected.
            if (ent.Datum != null || !MateComponent(components, ent, out var comp, out _))
            {
                throw new SwExportFailure("bundle_invalid", $"tangent entity {ent.Interface}@{ent.Occurrence} has no component");
            }
            var face = PartFaceOf(comp!, ent, out var blocked)
                ?? throw new SwExportFailure("bundle_invalid", blocked!);
            var surface = (ISurface)face.GetSurface();
            var cylinder = surface.IsCylinder();
            // CylinderParams = location(3), axis unit vector(3), radius. ConeParams adds a semi-angle.
            // SolidWorks hands lengths in metres; the assembly frame is millimetres.
            var p = SwCom.Dbls(cylinder ? surface.CylinderParams : surface.ConeParams);
            // A cylinder needs 7 values and a cone 8, the last being the semi-angle in radians.
            if (p == null || p.Length < (cylinder ? 7 : 8))
            {
                throw new SwExportFailure("bundle_invalid", "the tangent face's surface parameters are unreadable");
            }
            var origin = new[] { p[0] * 1000.0, p[1] * 1000.0, p[2] * 1000.0 };
            var axis = Normalize3(new[] { p[3], p[4], p[5] });
            if (axis == null)
            {
                throw new SwExportFailure("bundle_invalid", "the tangent face's axis is degenerate");
            }
            // For a cone this is the radius at the native origin.
            var facts = new RevolvedFaceFacts { RadiusMm = p[6] * 1000.0 };
            // The entity must carry a face probe point. It is used both for the normal and to
            // decide the side.
            var probe = new[] { ent.Face!.PointMm[0], ent.Face.PointMm[1], ent.Face.PointMm[2] };
            var outward = OutwardFaceNormalAt(face, surface, probe);
            if (outward == null)
            {
                throw new SwExportFailure("bundle_invalid", "the tangent face's normal at its probe point is unreadable");
            }
            // The probe minus its foot on the axis, giving the radial direction from the axis to
            // the probe point.
            var radial = Sub(probe, Add3(origin, Scale3(Dot(Sub(probe, origin), axis), axis)));
            var side = Dot(outward, radial);
            if (Math.Abs(side) < 1e-9)
            {
                throw new SwExportFailure("bundle_invalid", "the tangent face's probe point lies on its axis");
            }
            // +1 when the outward normal points away from the axis, -1 when it points toward it.
            facts.Sigma = side > 0 ? 1 : -1;
            if (!cylinder)
            {
                var semiAngle = p[7];
                facts.SemiAngleDeg = RadiansToDegrees(semiAngle);
                // Where the apex sits, derived from the native origin, radius and semi-angle together.
                var apexDistance = p[6] * 1000.0 / Math.Tan(semiAngle);
                // Example: a cone radius of 10 mm at the native origin with a 45° semi-angle puts
                // the apex 10 mm along the axis.
                var apex = Add3(origin, Scale3(apexDistance, axis));
                var frame = PlannedMateFrame(plan, ent, leafOnly: true)
                    ?? throw new SwExportFailure("bundle_invalid", $"tangent entity {ent.Interface}@{ent.Occurrence} has no part frame");
                // Measured in the part frame before any component transform, so the offset stays
                // fixed whatever pose the component takes.
                facts.ApexOffsetMm = Dot(Sub(apex, new[] { frame[3], frame[7], frame[11] }), AxisColumn(frame, ent));
            }
            return facts;
        }

        // The outward-pointing unit normal of a part face at a point, from the face's native surface
        // NORMAL. When the sense flag is clear the stored normal points toward the part and the true
        // outward normal is its negation.
        internal static double[]? OutwardFaceNormalAt(IFace2 face, ISurface surface, double[] pointMm)
        {
            // EvaluateAtPoint takes metres, so the millimetre probe is divided by 1000. Its first
            // three values are used as the surface normal.
            var evaluation = SwCom.Dbls(surface.EvaluateAtPoint(
                pointMm[0] / 1000.0, pointMm[1] / 1000.0, pointMm[2] / 1000.0));
            if (evaluation == null || evaluation.Length < 3)
            {
                return null;
            }
            var normal = Normalize3(new[] { evaluation[0], evaluation[1], evaluation[2] });
            if (normal == null)
            {
                return null;
            }
            return face.FaceInSurfaceSense() ? normal : Scale3(-1.0, normal);
        }

        // Residual of a tangent mate, measured from the written placement alone: null when the
        // tangent holds, otherwise a description of the deviation.
        string? TangentInvariant(BuildPlan plan, AssemblyMateFeature feature, Dictionary<string, IComponent2> components, double[] frameA, double[] frameB, double tolMm, double sinTol)
        {
            var aligned = feature.Align == "aligned";
            // Sign factor shared by every tangent case. Sigma +1 gives k = +1 when anti_aligned
            // and k = -1 when aligned; Sigma -1 inverts both.
            double kOf(int sigma) => sigma * (aligned ? -1.0 : 1.0);
            var originA = new[] { frameA[3], frameA[7], frameA[11] };
            var originB = new[] { frameB[3], frameB[7], frameB[11] };
            var axisA = AxisColumn(frameA, feature.A);
            var axisB = AxisColumn(frameB, feature.B);
            var pair = feature.A.Entity + "/" + feature.B.Entity;
            var revolved = pair == "plane/axis" || pair == "axis/plane";
            var rev = revolved ? RevolvedFaceFactsOf(plan, components, pair == "plane/axis" ? feature.B : feature.A) : null;
            // A cylinder against a plane, since ApexOffsetMm is set only for cones. On both
            // orderings axisOfRev and revOrigin below end up as the plane's normal and origin, and
            // the other pair as the cylinder's.
            if (revolved && rev!.ApexOffsetMm == null)
            {
                var revolvedA = pair == "plane/axis";
                var axisOfRev = revolvedA ? axisA : axisB;
                var axisOfOther = revolvedA ? axisB : axisA;
                var revOrigin = revolvedA ? originA : originB;
                var otherOrigin = revolvedA ? originB : originA;
                // The cylinder axis must lie in the plane, so its cosine with the plane normal
                // must stay within sinTol.
                if (Math.Abs(Dot(axisOfRev, axisOfOther)) > sinTol)
                {
                    return $"axis {90.0 - AngleBetween(axisOfRev, axisOfOther):0.###}deg out of the plane";
                }
                // Height of the cylinder's axis point over the plane along the plane normal.
                // Example: R = 5 mm, Sigma +1, anti_aligned gives +5 mm; aligned gives -5 mm.
                var heightDelta = Dot(Sub(otherOrigin, revOrigin), axisOfRev);
                var expectedRev = kOf(rev.Sigma) * rev.RadiusMm;
                return Math.Abs(heightDelta - expectedRev) <= tolMm
                    ? (string?)null
                    : $"axis {heightDelta:0.######}mm over the plane vs {expectedRev:0.######}mm";
            }
            if (pair == "axis/axis")
            {
                var a = RevolvedFaceFactsOf(plan, components, feature.A);
                var b = RevolvedFaceFactsOf(plan, components, feature.B);
                if (a.ApexOffsetMm != null || b.ApexOffsetMm != null)
                {
                    // A cone's apex sits on its own axis, so a cone face pins to a plane, not an axis.
                    return "a cone face pairs only with a plane in a tangent";
                }
                if (Norm(Cross(axisA, axisB)) > sinTol)
                {
                    return $"axes {AngleBetween(axisA, axisB):0.###}deg from parallel";
                }
                // Tangency depends on the pair: an internal pair (outward normals facing) touches at
                // |R1-R2|, an external pair at R1+R2.
                var externalPair = (aligned ? 1 : -1) * a.Sigma * b.Sigma == -1;
                // Example: two faces with Sigma +1 and anti_aligned give -1 · 1 · 1 = -1, an
                // external pair. With radii 10 mm and 4 mm the axes must be 14 mm apart. The same
                // faces aligned are an internal pair, 6 mm apart.
                var expected = externalPair ? a.RadiusMm + b.RadiusMm : Math.Abs(a.RadiusMm - b.RadiusMm);
                // Equal radii in an internal pair give an expected distance of 0.
                if (expected < 1e-9)
                {
                    return "two cylindrical faces of equal radius cannot touch internally; check align";
                }
                var distance = PerpendicularDistance(originA, axisA, originB);
                return Math.Abs(distance - expected) <= tolMm
                    ? (string?)null
                    : $"axes {distance:0.######}mm apart vs {expected:0.######}mm";
            }
            // Reached only by plane/cone pairs, which carry an apex offset, or by a pair that is
            // no tangent at all.
            if (pair != "plane/axis" && pair != "axis/plane")
            {
                return "a tangent pairs a plane with a revolved face, or two cylinders";
            }
            var revolvedB = feature.B.Entity == "axis";
            // Non-null here because the pair is plane/axis or axis/plane and the cylinder case
            // already returned.
            var f = rev!;
            var axis = revolvedB ? axisB : axisA;
            var origin = revolvedB ? originB : originA;
            var planeAxis = revolvedB ? axisA : axisB;
            var planeOrigin = revolvedB ? originA : originB;
            // The apex on the plane is the pin; the slope then fixes the rest.
            var apex = Add3(origin, Scale3(f.ApexOffsetMm!.Value, axis));
            // Points from the apex back toward the frame origin along the axis. An offset of
            // exactly 0 gives Math.Sign 0 and so an expected slope of 0.
            var toApex = -Math.Sign(f.ApexOffsetMm.Value);
            var planeDepth = Dot(Sub(apex, planeOrigin), planeAxis);
            if (Math.Abs(planeDepth) > tolMm)
            {
                return $"apex {planeDepth:0.######}mm off the plane";
            }
            // The cone's axis must meet the plane at the semi-angle. Example: a 30° semi-angle
            // needs a cosine of ±0.5 between the cone axis and the plane normal, with the sign set
            // by k.
            var expectedSlope = toApex * Dot(axis, planeAxis);
            var actualSlope = kOf(f.Sigma) * Math.Sin(DegreesToRadians(f.SemiAngleDeg!.Value));
            return Math.Abs(expectedSlope - actualSlope) <= sinTol
                ? (string?)null
                : $"cone opening {expectedSlope:0.######} vs {actualSlope:0.######}";
        }

        // The angle actually written: both placements composed, axes taken the way the mate does, about
        // the reference axis. Null when the measurement is degenerate, so the check abstains.
        double? MeasuredSignedAngleDeg(BuildPlan plan, Dictionary<string, IComponent2> components, AssemblyMateFeature feature)
        {
            // Any entity without a world frame makes the check abstain instead of fail.
            if (!WorldFrameOf(plan, components, feature.A, out var frameA)
                || !WorldFrameOf(plan, components, feature.B, out var frameB)
                || !WorldFrameOf(plan, components, feature.Reference!, out var frameR))
            {
                return null;
            }
            var axisA = AxisColumn(frameA, feature.A);
            var axisB = AxisColumn(frameB, feature.B);
            var reference = AxisColumn(frameR, feature.Reference!);
            // anti_aligned compares B's axis reversed, so the same geometry reads 180° apart under
            // the two alignments.
            var sign = feature.Align == "anti_aligned" ? -1.0 : 1.0;
            // Perp assumes the reference axis is unit length. Both axes are projected into the
            // plane normal to the reference before the angle is taken.
            var u = Perp(axisA, reference);
            var v = Perp(Scale3(sign, axisB), reference);
            var nu = Norm(u);
            var nv = Norm(v);
            // An entity ALONG the reference line leaves the angle unconstrained: the solver may place it
            // anywhere, so there is no value to compare against and the check abstains.
            if (nu < 1e-6 || nv < 1e-6)
            {
                return null;
            }
            var cos = Dot(u, v) / (nu * nv);
            var sin = Dot(reference, Cross(u, v)) / (nu * nv);
            // Example: a signed result of -90° is returned as 270°.
            var degrees = RadiansToDegrees(Math.Atan2(Math.Max(-1, Math.Min(1, sin)), Math.Max(-1, Math.Min(1, cos))));
            // [-180,180) → [0,360): an angle mate reads as the swept angle, not a signed one.
            return degrees < 0 ? degrees + 360.0 : degrees;
        }

        // Signed distance from a world plane point along its normal to a world point, checked against
        // the expected value, or against the declared limits when the feature carries them.
        string? CheckDistance(double[] planePoint, double[] normal, double[] point, double expectedMm, double tolMm, AssemblyMateFeature? feature = null)
        {
            var signed = Dot(Sub(point, planePoint), normal);
            // With limits present, DistanceMaxMm is required as well. Tolerance widens both ends
            // of the range.
            if (feature != null && feature.DistanceMinMm != null)
            {
                // Example: a signed distance of -3 mm with Flip set checks 3 mm against the
                // limits.
                var value = (feature.Flip == true ? -1.0 : 1.0) * signed;
                return value >= feature.DistanceMinMm.Value - tolMm && value <= feature.DistanceMaxMm!.Value + tolMm
                    ? (string?)null
                    : $"distance {value:0.######} outside its limits [{feature.DistanceMinMm.Value:0.######}, {feature.DistanceMaxMm.Value:0.######}]";
            }
            return Math.Abs(signed - expectedMm) <= tolMm
                ? (string?)null
                : $"distance {signed:0.######} vs {expectedMm:0.######}";
        }

        // World frame of a mate entity: a datum's frame is already world; a part entity's bundle frame
        // is composed with the component's solved transform (component→world).
        bool WorldFrameOf(BuildPlan plan, Dictionary<string, IComponent2> components, MateEntityRef ent, out double[] worldFrame16)
        {
            worldFrame16 = null!;
            if (ent.Datum != null)
            {
                // Returns the datum's own array, not a copy, so writing to worldFrame16 changes
                // the datum.
                worldFrame16 = ent.Datum.Frame;
                return true;
            }
            var frame = PlannedMateFrame(plan, ent, leafOnly: true);
            if (frame == null || !MateComponent(components, ent, out var comp, out _))
            {
                return false;
            }
            // A component without a transform makes the entity unmeasurable rather than placed at
            // identity.
            var m = ComponentTransform16(comp!);
            if (m == null)
            {
                return false;
            }
            // component = M(occurrence→world) ∘ P(part→occurrence); compose rows-major 4×4.
            worldFrame16 = ElveVel.Executor.Core.MateFrames.Multiply4x4(m, frame);
            return true;
        }

        // Component→world transform as 16 doubles rows-major, or null when the component has no transform.
        double[]? ComponentTransform16(IComponent2 comp)
        {
            var math = comp.Transform2;
            if (math == null)
            {
                return null;
            }
            return ElveVel.Executor.Core.SwTransform.FromSwTransformArray((double[])math.ArrayData);
        }

        /// <summary>
        /// Plan pose to SolidWorks transform. The first nine elements take the plan's rotation
        /// column by column; then come the translation in metres, a scale of 1.0 and three zeros.
        /// Null from CreateTransform throws.
        /// </summary>
        IMathTransform ToMathTransform(double[] t)
        {
            // plan rows-major (translation in mm) → SolidWorks 16-element array (translation in metres).
            var elements = new[]
            {
                t[0], t[4], t[8],
                t[1], t[5], t[9],
                t[2], t[6], t[10],
                t[3] / 1000.0, t[7] / 1000.0, t[11] / 1000.0,
                1.0, 0.0, 0.0, 0.0,
            };
            var util = (IMathUtility)_session!.Sw.GetMathUtility();
            var math = SwCom.Call(() => (object)util.CreateTransform(elements)!, "CreateTransform", _log) as IMathTransform;
            return math ?? throw new SwExportFailure("precondition", "IMathUtility.CreateTransform returned null");
        }

        // The axis column of a rows-major frame that the mate entity refers to.
        static double[] AxisColumn(double[] frame16, MateEntityRef ent) => ElveVel.Executor.Core.MateFrames.AxisColumn(frame16, ent);

        static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        static double[] Add3(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
        static double[] Scale3(double s, double[] a) => new[] { s * a[0], s * a[1], s * a[2] };
        static double[] Cross(double[] a, double[] b) => new[]
        {
            a[1] * b[2] - a[2] * b[1],
            a[2] * b[0] - a[0] * b[2],
            a[0] * b[1] - a[1] * b[0],
        };
        /// <summary>
        /// z must be unit length for the result to be perpendicular to it.
        /// </summary>
        static double[] Perp(double[] v, double[] z) => Sub(v, Scale3(Dot(v, z), z));
        static double[]? Normalize3(double[] v)
        {
            var n = Norm(v);
            // Vectors shorter than 1e-12 count as degenerate and give null.
            return n < 1e-12 ? null : new[] { v[0] / n, v[1] / n, v[2] / n };
        }
        static double Distance(double[] a, double[] b) { var d = Sub(a, b); return Math.Sqrt(Dot(d, d)); }
        static double Norm(double[] a) => Math.Sqrt(Dot(a, a));

        static double AngleBetween(double[] a, double[] b)
        {
            var denom = Norm(a) * Norm(b);
            // A zero vector yields 0° rather than NaN.
            if (denom < 1e-12)
            {
                return 0;
            }
            var cos = Math.Max(-1.0, Math.Min(1.0, Dot(a, b) / denom));
            return RadiansToDegrees(Math.Acos(cos));
        }

        static double RadiansToDegrees(double rad) => rad * 180.0 / Math.PI;

        // Perpendicular distance from a world point to an infinite line (point + unit dir).
        static double PerpendicularDistance(double[] linePoint, double[] lineDir, double[] point)
        {
            var w = Sub(point, linePoint);
            var cross = new[]
            {
                w[1] * lineDir[2] - w[2] * lineDir[1],
                w[2] * lineDir[0] - w[0] * lineDir[2],
                w[0] * lineDir[1] - w[1] * lineDir[0],
            };
            // The direction need not be unit, since the cross product is divided by its length. A
            // zero direction yields 0.
            var len = Norm(lineDir);
            return len < 1e-12 ? 0 : Norm(cross) / len;
        }

        // Measure every planned placement in the OPENED assembly before save and fail loudly on
        // drift, so accumulated mate-solving rounding becomes a hard gate instead of a silent defect.
        // A drifted pin falls back to the always-correct fixed placement per mate group: demote the
        // group to Fix, restore the exact planned transform, re-fix, and measure again before publishing.
        void VerifyPlacements(BuildPlan plan, IModelDoc2 doc, Dictionary<string, IComponent2> placements, Dictionary<string, double[]> transforms, IAssemblyDoc asm)
        {
            var tolMm = plan.Tolerances.LinearAbsoluteMm;
            var angularTolDeg = plan.Tolerances.AngularAbsoluteDeg;
            // Holds group numbers. Occurrences with no mate group add -1, and pass 2 below handles
            // those rows instead.
            var drifted = new HashSet<int>();
            // Suppressed occurrences kept their open transform and are never in the placements
            // dictionary; record them as skipped rows so the per-occurrence coverage check
            // still sees every plan entry.
            if (plan.FinalPlacementCheckpoint != null)
            {
                foreach (var occ in plan.FinalPlacementCheckpoint.Occurrences)
                {
                    if (occ.Suppressed)
                    {
                        // Suppressed rows count as Ok, so they never trip the final failure check
                        // below.
                        _assembly!.Placements.Add(new AssemblyPlacementReport { Document = _activeDefinition, Occurrence = occ.Name, Ok = true, Suppressed = true });
                    }
                }
            }
            foreach (var pair in placements)
            {
                var name = pair.Key;
                var comp = pair.Value;
                var expected = transforms[name];
                var measured = ComponentTransform16(comp);
                var placement = new AssemblyPlacementReport { Document = _activeDefinition, Occurrence = name, ComponentName = comp.Name2, Suppressed = false };
                _assembly!.Placements.Add(placement);
                if (measured == null)
                {
                    // An unreadable transform counts as drift and demotes its group.
                    placement.Ok = false;
                    drifted.Add(GroupOf(plan, name));
                    continue;
                }
                // Only the translation column is compared here; rotation is checked separately.
                var translation = Distance(new[] { measured[3], measured[7], measured[11] }, new[] { expected[3], expected[7], expected[8 + 3] });
                var rotation = RotationErrorDeg(measured, expected);
                placement.TranslationErrorMm = translation;
                placement.RotationErrorDeg = rotation;
                // Translation and rotation must both hold.
                placement.Ok = translation <= Math.Max(tolMm, 0.01) && rotation <= Math.Max(angularTolDeg, 0.05);
                // The gate never goes tighter than 0.01 mm or 0.05°. A plan tolerance of 0.001 mm
                // still passes anything up to 0.01 mm.
                if (!placement.Ok)
                {
                    _log($"placement drift on {name}: {translation:0.######}mm {rotation:0.###}deg");
                    drifted.Add(GroupOf(plan, name));
                }
            }
            if (drifted.Count > 0)
            {
                // Pass 1: demote only the group(s) that actually drifted.
                foreach (var group in drifted.Where(value => value >= 0))
                {
                    // Pass 1 runs before pass 2 so that group restores are done before orphan rows
                    // are looked at.
                    DemoteGroupByNumber(doc, asm, plan, group, placements, transforms);
                }
                // Pass 2: orphan fixed-transform mates (no MateGroup) fix their own component via the
                // mate entities — demote each drifted one individually. Pattern instances keep their
                // pattern-owned placement and are exempt (checked inside).
                foreach (var record in CurrentPlacementRows.Where(p => !p.Ok && !p.Suppressed))
                {
                    // Rows whose occurrence belongs to a group were handled in pass 1.
                    if (GroupOf(plan, record.Occurrence) < 0)
                    {
                        RestoreAndFix(doc, asm, record.Occurrence, placements, transforms);
                    }
                }
                // One rebuild covers every restore from both passes, since RestoreAndFix does not
                // rebuild.
                RebuildMates(doc);
                // Re-measure: a demotion can make no difference. Translation AND rotation errors are
                // re-asserted, never left stale from the old pose; `Ok` is the verdict. Still-drifted
                // rows keep the numeric proof of extent.
                foreach (var placement in CurrentPlacementRows)
                {
                    // Rows with no component or planned transform, such as suppressed ones, keep
                    // their earlier verdict.
                    if (placements.TryGetValue(placement.Occurrence, out var comp)
                        && ComponentTransform16(comp) is { } measured && transforms.TryGetValue(placement.Occurrence, out var expected))
                    {
                        placement.TranslationErrorMm = Distance(new[] { measured[3], measured[7], measured[11] }, new[] { expected[3], expected[7], expected[11] });
                        placement.RotationErrorDeg = RotationErrorDeg(measured, expected);
                        placement.Ok = placement.TranslationErrorMm <= Math.Max(plan.Tolerances.LinearAbsoluteMm, 0.01) && placement.RotationErrorDeg <= Math.Max(plan.Tolerances.AngularAbsoluteDeg, 0.05);
                    }
                }
                // Failure is recorded on the report only; the method returns normally and does not
                // throw.
                if (CurrentPlacementRows.Any(p => !p.Ok && !p.Suppressed))
                {
                    _report!.ErrorKind = "verify_failed";
                    _report.ErrorDetail = "assembly placements drifted from the solved poses beyond tolerance after the fixed-placement fallback";
                }
            }
        }

        // MateGroup number of the planned mate referencing this occurrence, or -1 when none does.
        static int GroupOf(BuildPlan plan, string occurrence)
        {
            // The first mate step naming the occurrence decides. An occurrence named by several
            // groups reports only the first; comparison ignores case.
            foreach (var step in plan.Steps)
            {
                if (step.Op != "mate")
                {
                    continue;
                }
                var definition = (MateDefinition)step.Definition!;
                if (!definition.Occurrences.Any(name => string.Equals(name, occurrence, StringComparison.OrdinalIgnoreCase))
                    && !definition.Features.Any(f => OccursIn(f.A, occurrence) || OccursIn(f.B, occurrence)))
                {
                    continue;
                }
                return definition.Group;
            }
            return -1;
        }

        static bool OccursIn(MateEntityRef? ent, string occurrence) => ent != null && string.Equals(ent.Occurrence, occurrence, StringComparison.OrdinalIgnoreCase);

        // Largest rotation between two rows-major poses, degrees (angle of the relative rotation).
        static double RotationErrorDeg(double[] measured, double[] expected)
        {
            // Columns of the rotation part (indices 0,1,2) are the local axes.
            double trace = 0;
            for (var axis = 0; axis < 3; axis++)
            {
                double dot = 0, a = 0, b = 0;
                for (var row = 0; row < 3; row++)
                {
                    var m = measured[row * 4 + axis];
                    var e = expected[row * 4 + axis];
                    dot += m * e;
                    a += m * m;
                    b += e * e;
                }
                // Each column is normalised on its own, so scaled axes do not count as rotation. A
                // zero-length column returns infinity, which always fails the placement gate.
                var length = Math.Sqrt(a * b);
                if (length < 1e-12)
                {
                    return double.PositiveInfinity;
                }
                trace += dot / length;
            }
            // The trace sums the cosines between matching local axes, which equals the trace of
            // the relative rotation, and the angle is acos((trace - 1) / 2). For identical poses
            // the trace is 3 and the angle is 0°. A 90° turn about Z gives 0 + 0 + 1 = 1, so (1 -
            // 1) / 2 = 0 and the angle is 90°.
            var relCos = Math.Max(-1.0, Math.Min(1.0, (trace - 1.0) / 2.0));
            return RadiansToDegrees(Math.Acos(relCos));
        }

        // Fallback for plans that kept their mate groups: delete the group's native mates, rebuild,
        // restore each occurrence's exact planned pose and fix it there, rebuild.
        void DemoteAndFixGroup(IModelDoc2 doc, IAssemblyDoc asm, BuildPlan plan, int group, Dictionary<string, IComponent2> components, Dictionary<string, double[]> transforms, Dictionary<int, List<IFeature>> groupMates, string? priorNativeReason)
        {
            if (groupMates.TryGetValue(group, out var mates))
            {
                foreach (var mate in mates)
                {
                    DeleteFeature(doc, mate);
                }
                groupMates.Remove(group);
            }
            // Restoring starts only after the group's mates are deleted and rebuilt, so no deleted
            // mate acts on the restored poses.
            RebuildMates(doc);
            foreach (var occurrence in OccurrencesOfGroup(plan, group, components))
            {
                RestoreAndFix(doc, asm, occurrence, components, transforms);
            }
            RebuildMates(doc);
            var demotedOutcome = DemotedGroupOutcome(plan, group, components);
            foreach (var record in CurrentMateRows)
            {
                // Only native and redundant rows are relabelled; other outcomes keep their values.
                // Reason may become null.
                if (record.Group == group && (record.Outcome == "native" || record.Outcome == "redundant"))
                {
                    record.Outcome = demotedOutcome;
                    record.Reason = priorNativeReason;
                }
            }
        }

        // Outcome a demoted group's mate rows take: pattern placement when one of its occurrences is
        // a pattern instance, fixed placement otherwise.
        string DemotedGroupOutcome(BuildPlan plan, int group, Dictionary<string, IComponent2> components)
        {
            // With no pattern instances the group scan is skipped.
            if (_patternInstanceOccurrences.Count == 0)
            {
                return "fixed_placement";
            }
            var occurrences = OccurrencesOfGroup(plan, group, components);
            return occurrences.Any(IsPatternInstance) ? "pattern_placement" : "fixed_placement";
        }

        bool IsPatternInstance(string occurrence) => _patternInstanceOccurrences.Contains(occurrence);

        void DemoteGroupByNumber(IModelDoc2 doc, IAssemblyDoc asm, BuildPlan plan, int group, Dictionary<string, IComponent2> placements, Dictionary<string, double[]> transforms)
        {
            // Tracked mates go first. The name-based pass below then catches group members that
            // were never tracked.
            if (_groupMates.TryGetValue(group, out var mates))
            {
                foreach (var mate in mates)
                {
                    DeleteFeature(doc, mate);
                }
                _groupMates.Remove(group);
                RebuildMates(doc);
            }
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var step in plan.Steps)
            {
                if (step.Op != "mate")
                {
                    continue;
                }
                var definition = (MateDefinition)step.Definition!;
                // Only native definitions created SolidWorks mates, so only their names join the
                // delete set.
                if (definition.Group != group || !definition.Native)
                {
                    continue;
                }
                names.Add(step.Name!);
                for (var index = 0; index < definition.Features.Length; index++)
                {
                    var type = NativeCompatibleMateFeature(definition.Features[index]).Type;
                    // A group-owned feature's name carries the mate type and a 1-based serial
                    // ("p_c1_coincident_7"); demotion matches members by their stored NAME, so the
                    // delete set must carry both spellings.
                    names.Add($"{step.Name}_{type}_{index + 1}");
                    names.Add($"{step.Name}_{type}");
                }
            }
            DeleteMatesByName(doc, names);
            var demotedOutcome = DemotedGroupOutcome(plan, group, placements);
            // Rows are relabelled before the restores; the caller's rebuild follows the restores.
            foreach (var record in CurrentMateRows)
            {
                if (record.Group == group && (record.Outcome == "native" || record.Outcome == "redundant"))
                {
                    record.Outcome = demotedOutcome;
                    record.Reason = "rest_pose_drift_fallback";
                }
            }
            foreach (var occurrence in OccurrencesOfGroup(plan, group, placements))
            {
                RestoreAndFix(doc, asm, occurrence, placements, transforms);
            }
        }

        // Restore one occurrence to its exact planned transform and fix it there, unfixing first
        // when it is already fixed.
        // A pattern instance (mates_and_patterns) is EXEMPT from restore-and-fix: fixing a member of a
        // circular/linear pattern fractures the pattern ("Unable to pattern the component(s).").
        void RestoreAndFix(IModelDoc2 doc, IAssemblyDoc asm, string occurrence, Dictionary<string, IComponent2> components, Dictionary<string, double[]> transforms)
        {
            // Skipped instances keep any drift, and the re-measure then fails them.
            if (_patternInstanceOccurrences.Contains(occurrence))
            {
                _log($"pattern instance {occurrence} keeps its pattern-owned placement (no restore/fix)");
                return;
            }
            // An occurrence with no component or planned pose is skipped without a record.
            if (!components.TryGetValue(occurrence, out var comp) || !transforms.TryGetValue(occurrence, out var expected))
            {
                return;
            }
            if (IsFixed(comp))
            {
                FixUnfix(asm, comp, fix: false, occurrence);
            }
            var math = ToMathTransform(expected);
            SwCom.Call(() => { comp!.Transform2 = (MathTransform)math; }, $"Transform2(restore {occurrence})", _log);
            // Fixing comes after the transform is written, so the component is fixed at the
            // planned pose and not the drifted one.
            if (!IsFixed(comp))
            {
                FixUnfix(asm, comp, fix: true, occurrence);
            }
        }

        IEnumerable<string> OccurrencesOfGroup(BuildPlan plan, int group, Dictionary<string, IComponent2> components)
        {
            // Collects every mate step of the group, native or not, and keeps only occurrences
            // present in components. Case is ignored when merging names.
            var occurrences = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var step in plan.Steps)
            {
                if (step.Op != "mate")
                {
                    continue;
                }
                var definition = (MateDefinition)step.Definition!;
                if (definition.Group != group)
                {
                    continue;
                }
                foreach (var occurrence in definition.Occurrences)
                {
                    if (components.ContainsKey(occurrence))
                    {
                        occurrences.Add(occurrence);
                    }
                }
                foreach (var f in definition.Features)
                {
                    foreach (var e in new[] { f.A, f.B })
                    {
                        if (e != null && components.ContainsKey(e.Occurrence))
                        {
                            occurrences.Add(e.Occurrence);
                        }
                    }
                }
            }
            return occurrences;
        }

        // Delete mates and feature groups whose stored name is in the set.
        void DeleteMatesByName(IModelDoc2 doc, HashSet<string> names)
        {
            // Deleting waits until the walk ends, so the feature links being followed are not
            // removed mid-walk.
            var doomed = new List<IFeature>();
            for (Feature? f = doc.FirstFeature() as Feature; f != null; f = (Feature?)f.GetNextFeature())
            {
                if (names.Contains(f.Name))
                {
                    doomed.Add(f);
                }
                // Mates live under the mate group folder; descend one level and pick children by name.
                if (f.GetTypeName2() == "MateGroup")
                {
                    // Only one level below a mate group folder is searched.
                    for (Feature? child = (Feature?)((IFeature)f).GetFirstSubFeature(); child != null; child = (Feature?)((IFeature)child).GetNextSubFeature())
                    {
                        if (names.Contains(child.Name))
                        {
                            doomed.Add(child);
                        }
                    }
                }
            }
            foreach (var feature in doomed)
            {
                DeleteFeature(doc, feature);
            }
            // Rebuild only when something was deleted.
            if (doomed.Count > 0)
            {
                RebuildMates(doc);
            }
        }

        // Select exactly one feature and delete it, evidenced: any miss or false return throws.
        void DeleteFeature(IModelDoc2 doc, IFeature feature)
        {
            // With the selection cleared, DeleteSelection2 removes this feature alone.
            doc.ClearSelection2(true);
            if (!feature.Select2(false, 0))
            {
                throw new SwExportFailure("step_failed", "mate feature could not be selected for fallback deletion");
            }
            if (!((IModelDocExtension)doc.Extension).DeleteSelection2(0))
            {
                throw new SwExportFailure("step_failed", "mate feature deletion failed during fixed-placement fallback");
            }
        }

        bool IsFixed(IComponent2 comp) => SwCom.Call(() => comp.IsFixed(), "IComponent2.IsFixed", _log);

        void FixUnfix(IAssemblyDoc asm, IComponent2 comp, bool fix, string occurrence)
        {
            // FixComponent and UnfixComponent act on the current selection, so the component is
            // selected first and replaces any earlier selection.
            SwCom.Call(() => comp.Select4(false, null, false), $"Select4({occurrence})", _log);
            if (fix)
            {
                SwCom.Call(() => asm.FixComponent(), $"FixComponent({occurrence})", _log);
            }
            else
            {
                SwCom.Call(() => asm.UnfixComponent(), $"UnfixComponent({occurrence})", _log);
            }
        }

        /// <summary>
        /// Updates mates only, not a full rebuild.
        /// </summary>
        void RebuildMates(IModelDoc2 doc) =>
            SwCom.Call(() => doc.Extension.Rebuild((int)swRebuildOptions_e.swUpdateMates), "Rebuild(swUpdateMates)", _log);
    }
}
