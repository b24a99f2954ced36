using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>One model edge offered to the edge matcher.</summary>
    public sealed class MatchCandidate
    {
        /// <summary>The caller's own index for the edge; MatchedCandidates reports it.</summary>
        public int Index;
        public string Name;
        /// <summary>Null when the edge has no length to compare (a closed edge without a start
        /// vertex).</summary>
        public double? LengthMm;
        /// <summary>The point on the edge closest to a model point, both in millimetres.</summary>
        public Func<Vec3, Vec3> ClosestPoint;
    }

    /// <summary>One planar model face offered to the face matcher.</summary>
    public sealed class FaceCandidate
    {
        public string Name;
        public double AreaMm2;
        public Func<Vec3, Vec3> ClosestPoint;
        /// <summary>The unit face normal at a point on the face.</summary>
        public Func<Vec3, Vec3> NormalAt;
    }

    /// <summary>The outcome of matching one probe.</summary>
    public sealed class ProbeResolution
    {
        /// <summary>"matched" (one candidate), "split" (the probe's edge lies on several native
        /// edges), "merged" (one native edge holds the probe's edge and more), "unmatched" or
        /// "ambiguous".</summary>
        public string Result;
        /// <summary>Positions in the candidate list (equal to MatchCandidate.Index for the
        /// callers' lists) of the matched candidates; empty unless the probe resolved.</summary>
        public List<int> MatchedCandidates = new List<int>();
        /// <summary>The largest sample distance of the resolution; for an unmatched probe, that of
        /// the nearest candidate.</summary>
        public double WorstSampleDistanceMm;
        public string Detail;
    }

    public static class ProbeMatcher
    {
        /// <summary>Normals agree when their cosine is at least this (about 0.08 degrees).</summary>
        private const double NormalCosine = 0.999999;

        public static ProbeResolution MatchEdge(EdgeProbe probe, List<MatchCandidate> candidates, double toleranceMm)
        {
            var points = probe?.Points ?? new Vec3[0];
            string source = probe?.SourceNodeId ?? "?";
            if (points.Length == 0 || candidates == null || candidates.Count == 0)
                return new ProbeResolution
                {
                    Result = "unmatched",
                    WorstSampleDistanceMm = double.PositiveInfinity,
                    Detail = "edge probe from " + source + ": " + (points.Length == 0 ? "no sample points" : "no candidate edges")
                };
            // distances[c][p]: how far sample p lies from candidate c.
            var distances = new double[candidates.Count][];
            for (int c = 0; c < candidates.Count; c++)
            {
                distances[c] = new double[points.Length];
                for (int p = 0; p < points.Length; p++)
                    distances[c][p] = Distance(points[p], candidates[c].ClosestPoint);
            }
            var full = new List<int>();
            for (int c = 0; c < candidates.Count; c++)
                if (distances[c].All(d => d <= toleranceMm)) full.Add(c);
            double lengthTolerance = Math.Max(toleranceMm, Math.Abs(probe.LengthMm) * 1e-6);
            Func<int, bool> lengthAgrees = c => !candidates[c].LengthMm.HasValue || probe.LengthMm <= 0d
                || Math.Abs(candidates[c].LengthMm.Value - probe.LengthMm) <= lengthTolerance;
            var exact = full.Where(lengthAgrees).ToList();
            if (exact.Count == 1)
                return Resolved("matched", exact, distances, candidates, source);
            if (exact.Count > 1)
                return Resolved("ambiguous", exact, distances, candidates, source, keep: false);
            if (full.Count > 0)
            {
                // Every sample lies on these edges but their length differs from the probe's: one
                // longer edge is a native merge of the probe's edge with its neighbour.
                if (probe.LikelyMergeSplit && full.Count == 1 && candidates[full[0]].LengthMm > probe.LengthMm)
                    return Resolved("merged", full, distances, candidates, source);
                return Resolved(full.Count == 1 ? "unmatched" : "ambiguous", full, distances, candidates, source, keep: false,
                    why: "length differs from " + Text(probe.LengthMm) + " mm");
            }
            if (probe.LikelyMergeSplit)
            {
                // No single edge holds every sample: the probe's edge may be split natively. Each
                // sample must lie on one of the edges that hold any sample, and their lengths
                // together must give the probe's length.
                var partial = new List<int>();
                for (int c = 0; c < candidates.Count; c++)
                    if (distances[c].Any(d => d <= toleranceMm)) partial.Add(c);
                bool covered = partial.Count > 1 && Enumerable.Range(0, points.Length)
                    .All(p => partial.Any(c => distances[c][p] <= toleranceMm));
                bool lengthSum = partial.All(c => candidates[c].LengthMm.HasValue) && probe.LengthMm > 0d
                    ? Math.Abs(partial.Sum(c => candidates[c].LengthMm.Value) - probe.LengthMm) <= lengthTolerance
                    : true;
                if (covered && lengthSum)
                {
                    var resolution = Resolved("split", partial, distances, candidates, source);
                    resolution.WorstSampleDistanceMm = Enumerable.Range(0, points.Length)
                        .Max(p => partial.Min(c => distances[c][p]));
                    return resolution;
                }
            }
            int nearest = Enumerable.Range(0, candidates.Count).OrderBy(c => distances[c].Max()).First();
            return new ProbeResolution
            {
                Result = "unmatched",
                WorstSampleDistanceMm = distances[nearest].Max(),
                Detail = "edge probe from " + source + ": no edge within " + Text(toleranceMm) + " mm of all "
                    + points.Length + " samples (nearest " + candidates[nearest].Name + " at " + Text(distances[nearest].Max()) + " mm)"
            };
        }

        public static ProbeResolution MatchPlanarFace(FaceProbe probe, List<FaceCandidate> candidates, double toleranceMm)
        {
            string source = probe?.SourceNodeId ?? "?";
            if (probe == null || probe.SurfaceKind != "plane")
                return new ProbeResolution { Result = "unmatched", WorstSampleDistanceMm = double.PositiveInfinity,
                    Detail = "face probe from " + source + " is not planar (" + (probe?.SurfaceKind ?? "none") + ")" };
            var points = probe.Points ?? new Vec3[0];
            var samples = probe.BoundarySamples ?? new Vec3[0];
            if (points.Length == 0)
                return new ProbeResolution { Result = "unmatched", WorstSampleDistanceMm = double.PositiveInfinity,
                    Detail = "face probe from " + source + " carries no sample points" };
            double areaTolerance = Math.Max(0.001, Math.Abs(probe.AreaMm2) * 1e-6);
            var matched = new List<int>();
            var worst = new double[candidates?.Count ?? 0];
            for (int c = 0; c < worst.Length; c++)
            {
                FaceCandidate candidate = candidates[c];
                bool ok = probe.AreaMm2 <= 0d || Math.Abs(candidate.AreaMm2 - probe.AreaMm2) <= areaTolerance;
                double far = 0d;
                for (int p = 0; p < points.Length; p++)
                {
                    Vec3 on = candidate.ClosestPoint(points[p]);
                    double d = points[p].DistanceTo(on);
                    far = Math.Max(far, d);
                    if (!(d <= toleranceMm)) ok = false;
                    else if (probe.Normals != null && p < probe.Normals.Length && !SameDirection(candidate.NormalAt(on), probe.Normals[p]))
                        ok = false;
                }
                foreach (Vec3 sample in samples)
                {
                    double d = Distance(sample, candidate.ClosestPoint);
                    far = Math.Max(far, d);
                    if (!(d <= toleranceMm)) ok = false;
                }
                worst[c] = far;
                if (ok) matched.Add(c);
            }
            if (matched.Count == 1)
                return new ProbeResolution { Result = "matched", MatchedCandidates = matched, WorstSampleDistanceMm = worst[matched[0]],
                    Detail = "face probe from " + source + ": " + candidates[matched[0]].Name };
            if (matched.Count > 1)
                return new ProbeResolution { Result = "ambiguous", WorstSampleDistanceMm = matched.Max(c => worst[c]),
                    Detail = "face probe from " + source + ": " + matched.Count + " faces match (" + string.Join(", ", matched.Select(c => candidates[c].Name)) + ")" };
            int nearest = worst.Length == 0 ? -1 : Enumerable.Range(0, worst.Length).OrderBy(c => worst[c]).First();
            return new ProbeResolution
            {
                Result = "unmatched",
                WorstSampleDistanceMm = nearest < 0 ? double.PositiveInfinity : worst[nearest],
                Detail = "face probe from " + source + ": no planar face matches area " + Text(probe.AreaMm2) + " mm2, samples and normals"
                    + (nearest < 0 ? " (no planar faces)" : " (nearest " + candidates[nearest].Name + " at " + Text(worst[nearest]) + " mm)")
            };
        }

        private static ProbeResolution Resolved(string result, List<int> chosen, double[][] distances,
            List<MatchCandidate> candidates, string source, bool keep = true, string why = null)
        {
            return new ProbeResolution
            {
                Result = result,
                MatchedCandidates = keep ? new List<int>(chosen) : new List<int>(),
                WorstSampleDistanceMm = chosen.Max(c => distances[c].Max()),
                Detail = "edge probe from " + source + ": " + result + " " + string.Join(", ", chosen.Select(c => candidates[c].Name))
                    + (why != null ? " (" + why + ")" : "")
            };
        }

        private static double Distance(Vec3 point, Func<Vec3, Vec3> closest)
        {
            Vec3 on = closest(point);
            double d = point.DistanceTo(on);
            return double.IsNaN(d) ? double.PositiveInfinity : d;
        }

        internal static bool SameDirection(Vec3 a, Vec3 b)
        {
            double la = a.Length, lb = b.Length;
            return la > 0d && lb > 0d && a.Dot(b) / (la * lb) >= NormalCosine;
        }

        private static string Text(double value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
