using System;
using System.Collections.Generic;
using System.Globalization;

namespace ElveVel.Executor.Core {
    /// <summary>
    /// Plane-frame geometry for the authored-plane bridge.
    /// </summary>
    public static class PlaneFrames {
        /// <summary>Tolerance for parallel and axis-alignment tests.</summary>
        public const double ParallelTolerance = 1e-9;

        /// <summary>Distance below which plane origins and unit axes
        /// coincide.</summary>
        public const double CoincidentToleranceMm = 1e-6;

        /// <summary>Hole/cut host faces must lie in the sketch plane within
        /// this offset.</summary>
        public const double HoleHostFaceToleranceMm = 1e-4;

        /// <summary>Picked three-point endpoints lie on the axis ray at this
        /// span from the origin.</summary>
        public const double ThreePointSpanMm = 10.0;

        /// <summary>
        /// Zero, tiny (up to 1e-12), infinite or NaN lengths give the zero vector, and the negated
        /// comparison catches NaN. Callers detect this with Length == 0. Example: (3, 4, 0) becomes
        /// (0.6, 0.8, 0).
        /// </summary>
        public static Vec3 Unit(Vec3 v) {
            double length = v.Length;
            if (!(length > 1e-12) || double.IsInfinity(length))
                return new Vec3(0.0, 0.0, 0.0);
            return new Vec3(v.X / length, v.Y / length, v.Z / length);
        }

        public static Vec3 Cross(Vec3 a, Vec3 b) {
            return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static Frame Normalized(Frame frame) {
            return new Frame {
                Origin = frame.Origin,
                X = Unit(frame.X),
                Y = Unit(frame.Y),
                Z = Unit(frame.Z),
            };
        }

        /// <summary>
        /// A zero vector gives 0, so degenerate axes are never parallel.
        /// </summary>
        public static double AbsCos(Vec3 a, Vec3 b) {
            return Math.Abs(Unit(a).Dot(Unit(b)));
        }

        public static bool Parallel(Vec3 a, Vec3 b) {
            // Sense is ignored. 1 - cos within 1e-9 allows about 4.5e-5 rad, roughly 0.0026
            // degrees.
            return AbsCos(a, b) >= 1.0 - ParallelTolerance;
        }

        public static bool SameSense(Vec3 a, Vec3 b) {
            // Perpendicular or zero vectors give false.
            return Unit(a).Dot(Unit(b)) > 0.0;
        }

        /// <summary>
        /// Signed distance along a unit plane normal from the plane's origin
        /// to a point.
        /// </summary>
        public static double OffsetMm(Frame plane, Vec3 point) {
            return (point - plane.Origin).Dot(Unit(plane.Z));
        }

        /// <summary>
        /// True when both frames describe the same plane up to normal sense.
        /// </summary>
        public static bool SamePlane(Frame plane, Frame wanted) {
            // Opposite normals still match. The offset is measured along this plane's normal from
            // its origin.
            return Parallel(plane.Z, wanted.Z)
                && Math.Abs(OffsetMm(plane, wanted.Origin)) < CoincidentToleranceMm;
        }

        /// <summary>
        /// Index of an existing plane matching the wanted frame, or -1: an
        /// identical frame first, then a coplanar plane whose origin is near,
        /// else the first coplanar plane.
        /// </summary>
        public static int BestHost(IList<Frame> planes, Frame wanted) {
            // First pass: the origin and all three unit axes lie within 1e-6. An empty list gives
            // -1, and ties go to the lowest index.
            for (int index = 0; index < planes.Count; index++) {
                Frame plane = planes[index];
                if (plane.Origin.DistanceTo(wanted.Origin) < CoincidentToleranceMm
                    && Unit(planes[index].X).DistanceTo(Unit(wanted.X)) < CoincidentToleranceMm
                    && Unit(planes[index].Y).DistanceTo(Unit(wanted.Y)) < CoincidentToleranceMm
                    && Unit(planes[index].Z).DistanceTo(Unit(wanted.Z)) < CoincidentToleranceMm) {
                    return index;
                }
            }
            int firstParallel = -1;
            for (int index = 0; index < planes.Count; index++) {
                if (!SamePlane(planes[index], wanted)) {
                    continue;
                }
                Frame plane = planes[index];
                if (plane.Origin.DistanceTo(wanted.Origin) < CoincidentToleranceMm) {
                    return index;
                }
                if (firstParallel < 0) {
                    firstParallel = index;
                }
            }
            return firstParallel;
        }

        /// <summary>
        /// 0=x,1=y,2=z when the unit normal is axis-aligned, else -1.
        /// </summary>
        public static int AxisIndex(Vec3 normal) {
            Vec3 unit = Unit(normal);
            double[] components = { unit.X, unit.Y, unit.Z };
            for (int axis = 0; axis < 3; axis++) {
                // Sign is ignored: (0, 0, -2) gives 2. A zero normal gives -1.
                if (Math.Abs(Math.Abs(components[axis]) - 1.0) > ParallelTolerance) {
                    continue;
                }
                bool others = true;
                for (int other = 0; other < 3; other++) {
                    if (other != axis && Math.Abs(components[other]) > ParallelTolerance) {
                        others = false;
                    }
                }
                if (others) {
                    return axis;
                }
            }
            return -1;
        }

        public static bool AxisAligned(Vec3 normal) {
            return AxisIndex(normal) >= 0;
        }

        /// <summary>
        /// Picked points for the three-point mate: origin, origin +
        /// ThreePointSpanMm x, origin + ThreePointSpanMm y, where x cross y
        /// runs along z. A refusal names why the frame has no three-point
        /// realization.
        /// </summary>
        public static bool TryThreePoints(Frame frame, out Vec3[] points, out string refusal) {
            points = null;
            Vec3 x = Unit(frame.X);
            Vec3 y = Unit(frame.Y);
            Vec3 z = Unit(frame.Z);
            // Unit returns the zero vector for degenerate axes, so a zero length marks them.
            if (x.Length == 0.0 || y.Length == 0.0 || z.Length == 0.0) {
                refusal = "the plan frame has a zero axis";
                return false;
            }
            Vec3 cross = Cross(x, y);
            // With unit x and y, this requires the sine of their angle to exceed 1e-6.
            if (!(cross.Length > CoincidentToleranceMm)) {
                refusal = "the plan frame's x and y axes are parallel";
                return false;
            }
            // Parallel ignores sense, so z may run either way along x cross y.
            if (!Parallel(cross, z)) {
                refusal = "the plan frame's x cross y is not along its z (|cos| "
                    + AbsCos(cross, z).ToString("R", CultureInfo.InvariantCulture) + ")";
                return false;
            }
            // Axes are normalized first, so the points lie exactly 10 mm out: origin (0, 0, 0)
            // with x (2, 0, 0) gives (10, 0, 0).
            points = new[] {
                frame.Origin,
                frame.Origin + ThreePointSpanMm * x,
                frame.Origin + ThreePointSpanMm * y,
            };
            refusal = null;
            return true;
        }

        /// <summary>
        /// Signed in-plane rotation (degrees) about the plan frame's normal
        /// from the plan frame's x axis to the actual sketch frame's x axis
        /// (projected into the shared plane).
        /// </summary>
        public static double InPlaneRotationDeg(Frame plan, Frame actual) {
            Vec3 normal = Unit(plan.Z);
            return Math.Atan2(normal.Dot(Cross(Unit(plan.X), Unit(actual.X))), Unit(plan.X).Dot(Unit(actual.X))) * 180.0 / Math.PI;
        }

        /// <summary>
        /// A hole/cut host face hosts a datum plane only when the face
        /// normal is parallel to the plane's normal and the face origin lies
        /// within HoleHostFaceToleranceMm of the plane.
        /// </summary>
        public static bool FaceHostsPlane(Vec3 faceNormal, Vec3 planeNormal, double originOffsetAlongNormalMm) {
            // Normal sense is ignored, and the offset test is strict.
            return Parallel(faceNormal, planeNormal)
                && Math.Abs(originOffsetAlongNormalMm) < HoleHostFaceToleranceMm;
        }
    }
}
