/*
 * Unit tests for geometry rules: comparing a measured state against a checkpoint within
 * tolerances, finding the equation indices to roll back, choosing the sheet-flange thickness
 * direction, and matching an edge probe against candidate edges. Box gives a 10 mm cube
 * checkpoint, and Measured copies it into a MeasuredState so each test changes only the fields it
 * wants to push out of tolerance. Segment builds a straight-edge candidate whose closest-point
 * function the matcher uses.
 */
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using ElveVel.Executor.SolidWorks;
using Xunit;

namespace ElveVel.Executor.Tests
{
    public class ExportRulesTests
    {
        private static readonly PlanTolerances Tolerances = new PlanTolerances { VolumeRelative = 1e-3, LinearAbsoluteMm = 0.01, LinearRelative = 1e-4 };

        private static Checkpoint Box() => new Checkpoint
        {
            VolumeMm3 = 1000, SurfaceAreaMm2 = 600, SolidCount = 1,
            BboxMin = new Vec3(0, 0, 0), BboxMax = new Vec3(10, 10, 10), Centroid = new Vec3(5, 5, 5),
        };

        private static MeasuredState Measured(Checkpoint c) => new MeasuredState
        {
            VolumeMm3 = c.VolumeMm3, SurfaceAreaMm2 = c.SurfaceAreaMm2, SolidCount = c.SolidCount,
            BboxMin = c.BboxMin, BboxMax = c.BboxMax, Centroid = c.Centroid,
        };

        [Fact]
        public void CheckpointComparisonNamesOnlyFieldsOutsideTheirTolerance()
        {
            var measured = Measured(Box());
            measured.VolumeMm3 = 1000.9;              // within 0.1 %
            measured.Centroid = new Vec3(5.005, 5, 5); // within 0.01 mm
            Assert.Empty(CheckpointCompare.Compare(measured, Box(), Tolerances));

            // 1.1 over 1000 is 0.0011, past the 1e-3 relative volume limit; 0.02 mm on bbox z
            // exceeds both 0.01 mm and 1e-4 of 10 mm; the NaN centroid coordinate is reported too.
            measured.VolumeMm3 = 1001.1;
            measured.BboxMax = new Vec3(10, 10, 10.02);
            measured.SolidCount = 2;
            measured.Centroid = new Vec3(5, double.NaN, 5);
            var fields = CheckpointCompare.Compare(measured, Box(), Tolerances).Select(m => m.Field);
            // The expected list also fixes the order in which mismatched fields are reported.
            Assert.Equal(new[] { "volume_mm3", "bbox_max_z", "centroid_y", "solid_count" }, fields);
        }

        [Fact]
        public void EquationRollbackFindsEveryEquationOfTheTargetHighestFirst()
        {
            // Entries 0, 1 and 4 name D1@Sketch1 despite differing case, spacing and quotes; entry
            // 2 names D2 on its left side and entry 3 is no equation.
            var equations = new List<string> { "\"D1@Sketch1\" = 5", "\"d1@sketch1\"= \"D2@Sketch1\" * 2", "\"D2@Sketch1\" = 3", "no equation", "D1@Sketch1 = 7" };
            Assert.Equal(new[] { 4, 1, 0 }, EquationRollback.IndicesFor(equations, "\"D1@Sketch1\""));
            Assert.Empty(EquationRollback.IndicesFor(equations, "D3@Sketch1"));
        }

        [Theory]
        [InlineData(false, false, false)]
        [InlineData(false, true, true)]
        public void SheetFlangeReversesOnlyAgainstItsSketchNormal(bool reverse, bool frameFlipped, bool reverseThickness)
        {
            // With reverse unset, a flipped frame alone is enough to reverse the thickness.
            Assert.Equal(reverseThickness, SheetMetalPolicy.ReverseFlangeFlags(SheetMetalPolicy.GrowsAlongSketchNormal(reverse, frameFlipped)));
        }

        private static MatchCandidate Segment(int index, Vec3 a, Vec3 b) => new MatchCandidate
        {
            Index = index, Name = "edge" + index, LengthMm = a.DistanceTo(b),
            ClosestPoint = p =>
            {
                // Projects p onto the segment with t clamped to [0,1]; for p=(1,0,0) on left,
                // d=(5,0,0) gives t=5/25=0.2 and returns (1,0,0) itself.
                Vec3 d = b - a;
                double t = System.Math.Max(0, System.Math.Min(1, (p - a).Dot(d) / d.Dot(d)));
                return a + t * d;
            },
        };

        [Fact]
        public void EdgeProbesMatchOneEdgeSplitEdgesOrNone()
        {
            // The sample points at x=1 and x=9 both lie on whole, one each on left and right, and
            // 5 mm from far.
            var probe = new EdgeProbe { Points = new[] { new Vec3(1, 0, 0), new Vec3(9, 0, 0) }, LengthMm = 10, LikelyMergeSplit = true };
            var whole = Segment(0, new Vec3(0, 0, 0), new Vec3(10, 0, 0));
            var left = Segment(1, new Vec3(0, 0, 0), new Vec3(5, 0, 0));
            var right = Segment(2, new Vec3(5, 0, 0), new Vec3(10, 0, 0));
            var far = Segment(3, new Vec3(0, 5, 0), new Vec3(10, 5, 0));

            // far lies 5 mm off in y, so only whole is within 0.01 mm of both points; the expected
            // [1] is whole's position in the list, not its Index of 0.
            var one = ProbeMatcher.MatchEdge(probe, new List<MatchCandidate> { far, whole }, 0.01);
            Assert.Equal("matched", one.Result);
            Assert.Equal(new[] { 1 }, one.MatchedCandidates);
            Assert.Equal("ambiguous", ProbeMatcher.MatchEdge(probe, new List<MatchCandidate> { whole, Segment(4, new Vec3(0, 0, 0), new Vec3(10, 0, 0)) }, 0.01).Result);
            // left holds x=1 and right holds x=9, and their 5 mm lengths add up to the probe's 10
            // mm, so the probe is reported as split.
            Assert.Equal("split", ProbeMatcher.MatchEdge(probe, new List<MatchCandidate> { left, right, far }, 0.01).Result);
            Assert.Equal("unmatched", ProbeMatcher.MatchEdge(probe, new List<MatchCandidate> { far }, 0.01).Result);
        }
    }
}
