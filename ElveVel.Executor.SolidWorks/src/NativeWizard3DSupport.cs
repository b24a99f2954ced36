/*
 * Finds the single face among a document's solid bodies that qualifies as the explicit 3D support
 * for a hole probe. Match walks every face of every solid body, keeps only cylinders, and hands
 * each one to Matches. It passes delegates built from Closest and NormalAt, so Matches makes no
 * COM calls itself and works on millimetre vectors only. Closest and NormalAt scale millimetre
 * input by 1e-3 before the API calls and scale the results back. A probe that matches no face, or
 * more than one face, fails the step.
 */
using System;
using System.Linq;
using ElveVel.Executor.Core;
using sw = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    // Explicit wizard 3D support is qualified as a trimmed cylindrical face whose
    // area matches the probe, whose closest points reach the probe point and boundary
    // samples, and whose sense-oriented normals agree with the probe normals.
    internal static class NativeWizard3DSupport
    {
        internal const double PointToleranceMm = 1e-5;

        internal static Vec3 NormalAt(sw.IFace2 face, Vec3 point)
        {
            var surface = face.GetSurface() as sw.ISurface; if (surface == null || !surface.IsCylinder()) throw new SwStepFailure("sw_hole_3d_surface_unqualified");
            // The first three evaluated values are taken as the normal. They are negated when the
            // face runs against its surface's sense, so the result follows the face's own
            // orientation.
            return OrientedNormal(SwCom.Dbls(surface.EvaluateAtPoint(point.X * 1e-3, point.Y * 1e-3, point.Z * 1e-3)), !face.FaceInSurfaceSense());
        }
        internal static Vec3 OrientedNormal(double[] evaluated, bool opposite)
        {
            // The evaluation must return exactly 11 finite values.
            if (evaluated == null || evaluated.Length != 11 || evaluated.Any(double.IsNaN) || evaluated.Any(double.IsInfinity)) throw new SwStepFailure("sw_hole_3d_surface_normal_unreadable");
            double length = Math.Sqrt(evaluated[0] * evaluated[0] + evaluated[1] * evaluated[1] + evaluated[2] * evaluated[2]);
            // The normal must already be unit length within 1e-8, so dividing by the length only
            // removes that residue. For example, (0, 0, 1) with opposite set yields (0, 0, -1).
            if (Math.Abs(length - 1.0) > 1e-8) throw new SwStepFailure("sw_hole_3d_surface_normal_unreadable");
            double sign = opposite ? -1 : 1; return new Vec3(sign * evaluated[0] / length, sign * evaluated[1] / length, sign * evaluated[2] / length);
        }
        internal static Vec3 Closest(sw.IFace2 face, Vec3 point)
        {
            double[] result = SwCom.Dbls(face.GetClosestPointOn(point.X * 1e-3, point.Y * 1e-3, point.Z * 1e-3));
            // Only the first three values are checked and used; they are scaled from metres back
            // to millimetres.
            if (result.Length < 3 || result.Take(3).Any(double.IsNaN) || result.Take(3).Any(double.IsInfinity)) throw new SwStepFailure("sw_hole_3d_trimmed_face_unreadable");
            return new Vec3(result[0] * 1000, result[1] * 1000, result[2] * 1000);
        }
        internal static bool Matches(FaceProbe probe, Vec3 point, double areaMm2, Func<Vec3, Vec3> closest, Func<Vec3, Vec3> normal)
        {
            // Area agreement allows the larger of 0.001 mm² and a relative 1e-6. A 2000 mm² probe
            // therefore allows 0.002 mm², while a 100 mm² probe falls back to 0.001 mm².
            if (probe == null || probe.SurfaceKind != "cylinder" || probe.Points == null || probe.Normals == null ||
                probe.Points.Length == 0 || probe.Points.Length != probe.Normals.Length ||
                !Finite(point) || double.IsNaN(probe.AreaMm2) || double.IsInfinity(probe.AreaMm2) || probe.AreaMm2 <= 0 ||
                double.IsNaN(areaMm2) || double.IsInfinity(areaMm2) || areaMm2 <= 0 ||
                Math.Abs(probe.AreaMm2 - areaMm2) > Math.Max(0.001, Math.Abs(probe.AreaMm2) * 1e-6)) return false;
            // The probe point itself must lie on the trimmed face within PointToleranceMm.
            Vec3 location = closest(point); if (!Finite(location) || point.DistanceTo(location) > PointToleranceMm) return false;
            for (int i = 0; i < probe.Points.Length; i++)
            {
                // Each declared point must lie within 0.001 mm of the face. The face normal at its
                // closest point must also have a cosine of at least 0.999999 with the declared
                // normal, which allows roughly 0.08 degrees of deviation.
                var boundary = probe.Points[i]; var boundaryLocation = closest(boundary); var boundaryNormal = normal(boundaryLocation); var declaredNormal = probe.Normals[i];
                if (!Finite(boundary) || !Finite(boundaryLocation) || !Finite(boundaryNormal) || !Finite(declaredNormal) ||
                    boundaryNormal.Length <= 0 || declaredNormal.Length <= 0 ||
                    boundary.DistanceTo(boundaryLocation) > 0.001 || boundaryNormal.Dot(declaredNormal) / (boundaryNormal.Length * declaredNormal.Length) < 0.999999) return false;
            }
            // Boundary samples are optional; a null list adds no check.
            foreach (var sample in probe.BoundarySamples ?? new Vec3[0])
            {
                var sampleLocation = closest(sample);
                if (!Finite(sample) || !Finite(sampleLocation) || sample.DistanceTo(sampleLocation) > 0.001) return false;
            }
            return true;
        }
        private static bool Finite(Vec3 point) { return !double.IsNaN(point.X) && !double.IsInfinity(point.X) && !double.IsNaN(point.Y) && !double.IsInfinity(point.Y) && !double.IsNaN(point.Z) && !double.IsInfinity(point.Z); }
        internal static sw.IFace2 Match(sw.ISldWorks sw, sw.IModelDoc2 doc, FaceProbe probe, Vec3 point)
        {
            if (probe == null || probe.SurfaceKind != "cylinder") throw new SwStepFailure("sw_hole_3d_surface_unqualified");
            var matches = new System.Collections.Generic.List<sw.IFace2>();
            foreach (sw.IBody2 body in new SwMeasure(sw, _ => { }).SolidBodies(doc))
                foreach (var raw in SwCom.Objs(body.GetFaces()))
                {
                    var face = (sw.IFace2)raw; var surface = face.GetSurface() as sw.ISurface;
                    // GetArea is scaled by 1e6 so it can be compared with the probe area in square
                    // millimetres.
                    if (surface != null && surface.IsCylinder() && Matches(probe, point, face.GetArea() * 1e6, value => Closest(face, value), value => NormalAt(face, value))) matches.Add(face);
                }
            if (matches.Count != 1) throw new SwStepFailure("sw_hole_3d_support_probe_" + (matches.Count == 0 ? "unmatched" : "ambiguous"));
            return matches[0];
        }
    }
}
