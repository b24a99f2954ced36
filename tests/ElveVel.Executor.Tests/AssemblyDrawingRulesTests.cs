/*
 * Checks the pure rules behind assembly export, perturb-assembly and drawing export, with no CAD
 * session involved. Small helpers build row-major 4x4 transforms (translation in elements 3, 7 and
 * 11) and native mate plan steps. System turns those steps into a MateConstraintSystem where every
 * occurrence sits at the identity and an interface is the XY plane at the origin ("base") or 10 mm
 * up ("top"). The tests then cover, in turn, perturb requests and restore checks, mate fallback
 * decisions, constraint implication, mate order and direction signs, coupling motion laws, pattern
 * and frame resolution, fallback assets, and drawing plan loading, linking, saving and reporting.
 * Most drawing tests start from DrawingPlanText, either loaded as is or with one fragment
 * replaced.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ElveVel.Executor.Core;
using Xunit;

namespace ElveVel.Executor.Tests
{
    /// <summary>The pure rules under assembly export, perturb-assembly and drawing export.</summary>
    public class AssemblyDrawingRulesTests
    {
        /// <summary>
        /// Row-major 4x4 identity shared by every test; helpers that change a matrix clone it first
        /// so this array stays the identity.
        /// </summary>
        private static readonly double[] Identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        /// <summary>
        /// Pure translation: Moved(0, 0, 10) is the identity with m[11] = 10, the last column of
        /// the third row.
        /// </summary>
        private static double[] Moved(double x, double y, double z)
        {
            // Clone so that writing the translation never alters the shared Identity.
            var m = (double[])Identity.Clone();
            m[3] = x; m[7] = y; m[11] = z;
            return m;
        }

        /// <summary>
        /// Rotation about +z by deg degrees, counter-clockwise seen from +z; for example RotZ(90)
        /// has c = 0 and s = 1, so the first row is (0, -1, 0, 0) and it turns x onto y.
        /// </summary>
        private static double[] RotZ(double deg)
        {
            double c = Math.Cos(deg * Math.PI / 180), s = Math.Sin(deg * Math.PI / 180);
            return new double[] { c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        }

        /// <summary>
        /// One native mate step with a single feature: side A is interface "base" of occurrence a
        /// and side B is "top" of b. Passing null for an occurrence leaves that side unset, and
        /// minMm turns a distance mate into a ranged one.
        /// </summary>
        private static PlanStep Mate(string name, string type, string a, string b, string entity = "component", double? minMm = null)
        {
            var feature = new AssemblyMateFeature
            {
                Type = type, DistanceMinMm = minMm,
                A = a == null ? null : new MateEntityRef { Occurrence = a, Interface = "base", Entity = entity },
                B = b == null ? null : new MateEntityRef { Occurrence = b, Interface = "top", Entity = entity },
            };
            return new PlanStep { Name = name, Op = "mate", Definition = new MateDefinition { Native = true, Features = new[] { feature } } };
        }

        private static MateConstraintSystem System(params PlanStep[] steps)
        {
            // All four occurrences, "@assembly" included, are placed at the identity, so any
            // offset comes only from the part frame callback below; an entity on b's "top"
            // therefore sits at z = 10.
            var transforms = new[] { "a", "b", "c", "@assembly" }.ToDictionary(n => n, n => Identity);
            // Part frames: "base" the XY plane at the origin, "top" the XY plane 10 mm up.
            return MateConstraintSystem.Build(null, steps, transforms, null, e => e.Interface == "top" ? Moved(0, 0, 10) : Identity);
        }

        // ---- perturb-assembly request and restore ----

        [Fact]
        public void PerturbRequestReadsBothEditKinds()
        {
            // One edit of each kind: the part edit carries its document, configuration and
            // dimension, and the mate edit names only its mate.
            var edits = AssemblyPerturbRequest.Parse("{\"edits\":[" +
                "{\"id\":\"len-1\",\"kind\":\"part_dimension\",\"document_path\":\"C:/p/a.sldprt\",\"configuration\":\"Long\",\"dimension\":\"D1@Boss\",\"value_si\":0.02}," +
                "{\"id\":\"gap\",\"kind\":\"mate_dimension\",\"mate\":\"Distance1\",\"value_si\":0.005}]}");
            Assert.Equal(new[] { "len-1", "gap" }, edits.Select(e => e.Id));
            // The part edit's fields come back verbatim, with value_si read as a number.
            Assert.Equal(new object[] { "C:/p/a.sldprt", "Long", "D1@Boss", 0.02 }, new object[] { edits[0].DocumentPath, edits[0].Configuration, edits[0].Dimension, edits[0].ValueSi });
            Assert.Equal("Distance1", edits[1].Mate);
            // A mate edit leaves the part-only fields null.
            Assert.Null(edits[1].DocumentPath);
        }

        /// <summary>
        /// Each row is malformed in exactly one way, and the parser must report it as
        /// AssemblyPerturbRequestError rather than any other exception. Ids must be safe as file
        /// names, not made only of dots, and unique ignoring case.
        /// </summary>
        [Theory]
        [InlineData("[]")]                                                              // not an object
        [InlineData("{\"edits\":[]}")]                                                  // no edits
        [InlineData("{\"edits\":[{\"id\":\"a/b\",\"kind\":\"mate_dimension\",\"mate\":\"M\",\"value_si\":1}]}")] // id not file-name safe
        [InlineData("{\"edits\":[{\"id\":\"..\",\"kind\":\"mate_dimension\",\"mate\":\"M\",\"value_si\":1}]}")] // id of dots only
        [InlineData("{\"edits\":[{\"id\":\"A\",\"kind\":\"mate_dimension\",\"mate\":\"M\",\"value_si\":1},{\"id\":\"a\",\"kind\":\"mate_dimension\",\"mate\":\"N\",\"value_si\":1}]}")] // ids clash ignoring case
        [InlineData("{\"edits\":[{\"id\":\"a\",\"kind\":\"feature\",\"mate\":\"M\",\"value_si\":1}]}")] // unknown kind
        [InlineData("{\"edits\":[{\"id\":\"a\",\"kind\":\"part_dimension\",\"document_path\":\"p.sldprt\",\"value_si\":1}]}")] // no dimension
        [InlineData("{\"edits\":[{\"id\":\"a\",\"kind\":\"part_dimension\",\"document_path\":\"p.sldprt\",\"configuration\":\"\",\"dimension\":\"D1@S\",\"value_si\":1}]}")] // empty configuration
        [InlineData("{\"edits\":[{\"id\":\"a\",\"kind\":\"mate_dimension\",\"value_si\":1}]}")] // mate edit without its mate
        [InlineData("{\"edits\":[{\"id\":\"a\",\"kind\":\"mate_dimension\",\"mate\":\"M\",\"value_si\":\"1\"}]}")] // value not a number
        public void BadPerturbRequestsAreRefused(string request)
        {
            Assert.Throws<AssemblyPerturbRequestError>(() => AssemblyPerturbRequest.Parse(request));
        }

        /// <summary>
        /// Around 1000 a difference of 5e-7 (5e-10 of the value) is accepted and 2e-6 (2e-9 of the
        /// value) is refused, so the relative tolerance lies between those two ratios.
        /// </summary>
        [Theory]
        [InlineData(1000.0, 1000.0 + 5e-7, true)]  // above one unit the tolerance is relative
        [InlineData(1000.0, 1000.0 + 2e-6, false)]
        public void RestoredValueComparesWithinTolerance(double expected, double actual, bool same)
        {
            Assert.Equal(same, AssemblyPerturbRestore.SameValue(expected, actual));
        }

        /// <summary>
        /// Mismatch gives null when the two inspections agree, with 1 against 1.0000005 counting as
        /// equal, while 1 against 1.00001 does not. Otherwise it names the first difference by a
        /// dotted path with [index] for array items: a changed value, a removed or added key, a
        /// changed array length, or null turning into false. Strings are quoted in the message.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":1,\"c\":[{\"n\":\"x\"}]}", "{\"a\":1.0000005,\"c\":[{\"n\":\"x\"}]}", null)]
        [InlineData("{\"a\":1}", "{\"a\":1.00001}", "a is 1.00001 after the restore, 1 before")]
        [InlineData("{\"c\":[{\"n\":\"x\"}]}", "{\"c\":[{\"n\":\"y\"}]}", "c[0].n is \"y\" after the restore, \"x\" before")]
        [InlineData("{\"a\":1,\"b\":2}", "{\"a\":1}", "b is gone after the restore")]
        [InlineData("{\"a\":1}", "{\"b\":2,\"a\":1}", "b is new after the restore")]
        [InlineData("{\"c\":[1]}", "{\"c\":[1,2]}", "c holds 2 entries after the restore, 1 before")]
        [InlineData("{\"a\":null}", "{\"a\":false}", "a is false after the restore, null before")]
        public void RestoredInspectionNamesItsFirstDifference(string before, string after, string mismatch)
        {
            Assert.Equal(mismatch, AssemblyPerturbRestore.Mismatch(Json.Parse(before), Json.Parse(after)));
        }

        // ---- mate fallback ----

        [Theory]
        [InlineData("b,c", "", false, false, MateFallbackKind.DegenerateGroupPin)] // peers imply it with b, c fixed from the start
        [InlineData("", "b,c", false, false, MateFallbackKind.StandingPin)]        // only the pinned occurrences make it held
        [InlineData("b,c", "", true, false, MateFallbackKind.StandingPin)]         // a skipped pending mate is no peer
        [InlineData("b,c", "", false, true, MateFallbackKind.StructuralFallback)]  // no constraint system for the group
        public void RefusedMateFallbackFollowsItsPeers(string fixedFrom, string pinned, bool peerSkipped, bool broken, MateFallbackKind kind)
        {
            // M ties a to b, and P and X tie a to c. When broken is set, X loses its B side, which
            // leaves the group without a usable constraint system.
            var steps = new[] { Mate("M", "lock", "a", "b"), Mate("P", "lock", "a", "c"), Mate("X", "lock", "a", broken ? null : "c") };
            // The third argument lists the occurrences fixed from the start of the group.
            var state = new MateGroupState(0, System(steps), fixedFrom.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            // Pinned occurrences are held only by the fallback's own pins, not fixed from the
            // start.
            state.Pinned.UnionWith(pinned.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            // P is the pending peer. With b and c fixed from the start, P fixes a against c, so M
            // between a and b adds nothing and becomes a degenerate group pin.
            state.Pending.Add("P");
            // A skipped pending mate no longer counts as a peer, so the decision falls back to a
            // standing pin.
            if (peerSkipped) state.Skipped.Add("P");
            Assert.Equal(kind, MateFallbackPolicy.Decide(state, "M").Kind);
        }

        [Fact]
        public void PinningFixesDriftedOccurrencesAndReleasesMatesBetweenFixedOnes()
        {
            // Five lock mates over a, b and c; c is the only occurrence fixed from the start.
            var steps = new[] { Mate("S1", "lock", "a", "c"), Mate("S2", "lock", "a", "b"), Mate("Q", "lock", "c", "a"), Mate("P", "lock", "b", "c"), Mate("M", "lock", "b", "a") };
            var state = new MateGroupState(0, System(steps), new[] { "c" });
            // S1 and S2 are standing mates and Q and P are pending, so Pin has mates to release
            // and skip once a becomes fixed.
            state.Standing.AddRange(new[] { "S1", "S2" });
            state.Pending.UnionWith(new[] { "Q", "P" });
            // Pinning only c, which is already fixed, cannot help and yields a structural
            // fallback.
            Assert.Equal(MateFallbackKind.StructuralFallback, MateFallbackPolicy.Pin(state, "M", new[] { "c" }).Kind);
            // An empty list to pin leaves nothing to fix.
            Assert.Empty(MateFallbackPolicy.Pin(state, "M", new string[0]).Fix);
            // "a" and "A" collapse to one occurrence. With a pinned and c fixed, S1 (a to c) now
            // lies between fixed occurrences and is released. Pin only decides, so state.Pinned
            // stays empty until Apply.
            var decision = MateFallbackPolicy.Pin(state, "M", new[] { "a", "A" });
            Assert.Equal(MateFallbackKind.StandingPin, decision.Kind);
            Assert.Equal(new[] { "a" }, decision.Fix);
            Assert.Equal(new[] { "S1" }, decision.ReleaseStanding);
            Assert.Empty(state.Pinned);

            // Apply records the pin, drops the released S1 from Standing, and skips the pending Q
            // (c to a), which now joins two fixed occurrences. P (b to c) stays pending because b
            // is not fixed.
            MateFallbackPolicy.Apply(state, decision);
            Assert.Equal(new[] { "a" }, state.Pinned);
            Assert.Equal(new[] { "S2" }, state.Standing);
            Assert.Equal(new[] { "Q" }, state.Skipped);
            // Redundancy is judged again from the standing mates and the occurrences fixed from the start.
            Assert.True(MateFallbackPolicy.StillRedundant(state, "M"));
            // P is not judged redundant, which shows the new pin on a does not count toward
            // redundancy.
            Assert.False(MateFallbackPolicy.StillRedundant(state, "P"));
        }

        [Fact]
        public void ConstraintSystemImpliesFromTheRowsOfItsMates()
        {
            // Plane mates between a's base at z = 0 and b's top at z = 10, a ranged distance with
            // a 1 mm minimum, and a lock of a to the assembly.
            var system = System(Mate("coin", "coincident", "a", "b", "plane"), Mate("par", "parallel", "a", "b", "plane"),
                Mate("dist", "distance", "a", "b", "plane"), Mate("range", "distance", "a", "b", "plane", 1.0), Mate("fix", "lock", "@assembly", "a"));
            var none = new string[0];
            Assert.True(system.Available);
            // Coincidence contains the parallel rows, but parallelism alone leaves the offset
            // free, so the converse fails.
            Assert.True(system.Implies(new[] { "coin" }, none, "par"));
            Assert.False(system.Implies(new[] { "par" }, none, "coin"));
            Assert.True(system.Implies(new[] { "par" }, none, "range"));   // a ranged distance keeps only its parallel rows
            // Coincidence fixes the gap, so it implies the distance's value; parallelism leaves
            // the gap free. A parallel mate has no value, so nothing implies one for it.
            Assert.True(system.ImpliesValue(new[] { "coin" }, none, "dist"));
            Assert.False(system.ImpliesValue(new[] { "par" }, none, "dist"));
            Assert.False(system.ImpliesValue(new[] { "coin" }, none, "par")); // no value to imply
            // Locking a to "@assembly" determines a. Adding a plane coincidence still leaves b
            // free to slide and turn in that plane, so b is not determined.
            Assert.True(system.Determines(new[] { "fix" }, none, "a"));
            Assert.False(system.Determines(new[] { "fix", "coin" }, none, "b"));
            // Occurrences come back in A-then-B order.
            Assert.Equal(new[] { "a", "b" }, system.OccurrencesOf("coin"));
        }

        [Fact]
        public void WidthMatesWithAPlacedTabAreCreatedLast()
        {
            // Width mates built without occurrences; only WidthConstraint differs between them.
            PlanStep Width(string name, string constraint) => new PlanStep { Name = name, Op = "mate", Definition = new MateDefinition { Features = new[] { new AssemblyMateFeature { Type = "width", WidthConstraint = constraint } } } };
            var steps = new[] { Width("w-dim", "dimension"), new PlanStep { Name = "part", Op = "insert_component" }, Mate("m", "lock", "a", "b"),
                Width("w-pct", "percent"), Width("w-mid", "centered") };
            // Steps that are not width mates keep their order and come first. The centred width
            // mate follows, then the width mates that place their tab ("dimension", "percent") in
            // their original order.
            Assert.Equal(new[] { "part", "m", "w-mid", "w-dim", "w-pct" }, SwMateOrder.CreationOrder(steps).Select(s => s.Name));
        }

        [Theory]
        [InlineData("gear", false, 1, -1, true)]
        [InlineData("gear", true, -1, 1, false)]
        [InlineData("gear", true, 1, 1, true)]
        [InlineData("rack", false, 1, -1, false)]
        [InlineData("rack", false, 1, 1, true)]
        [InlineData("tangent", false, 1, 2, true)]      // 1 bore side + 2 reversed datum planes: odd
        [InlineData("tangent", false, 2, 2, false)]
        [InlineData("symmetric", false, -1, 1, true)]
        [InlineData("symmetric", false, 1, 1, false)]
        [InlineData("gear-create", true, 1, 0, false)]  // native axes opposed
        [InlineData("gear-create", true, 0, 0, true)]
        [InlineData("rack-create", false, 0, 0, true)]
        public void MateDirectionsFollowTheirSigns(string rule, bool flag, int x, int y, bool expected)
        {
            // Picks the rule under test. For the gear-create rows x only selects the axis flag (x
            // == 1), and rack creation uses only the flag. In the gear rows the result is the flag
            // flipped when the two signs differ: false with 1 and -1 gives true, and true with -1
            // and 1 gives false.
            bool actual = rule == "gear" ? SwMateDirections.GearPlannedReverse(flag, x, y)
                : rule == "rack" ? SwMateDirections.RackPlannedReverse(flag, x, y)
                : rule == "tangent" ? SwMateDirections.TangentNativeAntiAligned(flag, x, y)
                : rule == "symmetric" ? SwMateDirections.SymmetricNativeAntiAligned(flag, x, y)
                : rule == "gear-create" ? SwMateDirections.GearCreationReverse(flag, x == 1)
                : SwMateDirections.RackCreationReverse(flag);
            Assert.Equal(expected, actual);
        }

        // ---- coupling motion probe ----

        [Fact]
        public void CouplingMotionIsMeasuredAboutAndAlongTheAxis()
        {
            // The twist is measured about the given axis whatever its length. Turning from 10° to
            // 40° about +z (given as length 2) is 30°, and the same turn seen about -z has the
            // opposite sign.
            Assert.Equal(30, CouplingMotionLaw.TwistAboutAxisDeg(RotZ(10), RotZ(40), new[] { 0, 0, 2.0 }), 9);
            Assert.Equal(-30, CouplingMotionLaw.TwistAboutAxisDeg(Identity, RotZ(30), new[] { 0, 0, -1.0 }), 9);
            // Travel is the change in translation, (3, 0, 5), projected on the unit axis +z, which
            // gives 5.
            Assert.Equal(5, CouplingMotionLaw.TravelAlong(Moved(1, 2, 3), Moved(4, 2, 8), new[] { 0, 0, 2.0 }), 9);
        }

        /// <summary>
        /// Gear ratio 2 to 1: A turning 10° drives B by -20°. A planned reverse flips the sign, and
        /// driving from B or using the alternate ratio divides instead, giving -5. For the rack, 60
        /// mm travel per turn makes 90° give 15 mm, and 15 mm driving back gives 90°.
        /// </summary>
        [Theory]
        [InlineData("gear", false, true, false, 10, -20)]   // B turns -N/D times A
        [InlineData("gear", true, true, false, 10, 20)]     // planned reverse: same sense
        [InlineData("gear", false, false, false, 10, -5)]   // B drives: A turns the driver over the ratio
        [InlineData("gear", false, true, true, 10, -5)]     // alternate: inverted ratio
        [InlineData("rack", false, true, false, 90, 15)]    // a quarter turn moves the rack a quarter of 60 mm
        [InlineData("rack", true, true, false, 90, -15)]
        [InlineData("rack", false, false, false, 15, 90)]   // the rack drives the pinion
        public void CouplingLawsGiveTheDrivenMotion(string law, bool reverse, bool forward, bool alternate, double driver, double driven)
        {
            double actual = law == "gear"
                ? CouplingMotionLaw.GearDrivenTwist(2, 1, reverse, forward, driver, alternate)
                : CouplingMotionLaw.RackDrivenMotion(60, reverse, forward, driver);
            Assert.Equal(driven, actual, 9);
        }

        /// <summary>
        /// Expected motion 20, alternate 5, tolerance 0.05. 20.04 lies within it and keeps the
        /// mate, -19.96 matches the opposite sense and toggles the planned reverse, 5 matches the
        /// alternate ratio, and 20.2 matches nothing.
        /// </summary>
        [Theory]
        [InlineData(20.04, CouplingLawOutcome.Keep)]
        [InlineData(-19.96, CouplingLawOutcome.TogglePlannedReverse)]
        [InlineData(5.0, CouplingLawOutcome.SwapRatio)]
        [InlineData(20.2, CouplingLawOutcome.Mismatch)]
        public void CouplingMeasurementIsClassifiedAgainstTheLaws(double actual, CouplingLawOutcome outcome)
        {
            Assert.Equal(outcome, CouplingMotionLaw.Classify(actual, 20, 5, 0.05));
            // Without an alternate value, a reading of 5 cannot select the swapped ratio and is a
            // mismatch.
            Assert.Equal(CouplingLawOutcome.Mismatch, CouplingMotionLaw.Classify(5.0, 20, null, 0.05));
        }

        // ---- patterns, frames, fallback assets ----

        [Theory]
        [InlineData("/m/Bolt.sldprt", "Default", "/m/bolt.SLDPRT", "Default", true)]
        [InlineData("/m/bolt.sldprt", "Default", "/m/sub/../bolt.sldprt", "Default", true)]
        [InlineData("/m/bolt.sldprt", null, "/m/bolt.sldprt", "", true)]
        [InlineData("/m/bolt.sldprt", "Default", "/m/bolt.sldprt", "default", false)]
        [InlineData("/m/bolt.sldprt", "Default", "/m/nut.sldprt", "Default", false)]
        [InlineData(null, null, null, null, false)]
        public void PatternComponentsMatchTheSeedModel(string seedPath, string seedConfiguration, string path, string configuration, bool same)
        {
            // Paths match ignoring case and after resolving "..", and a null configuration equals
            // an empty one. Otherwise configurations compare with case, and null paths never
            // match.
            Assert.Equal(same, ComponentPatternMatching.SameModel(seedPath, seedConfiguration, path, configuration));
        }

        [Fact]
        public void MateFramesResolveInterfacesThroughPatternsAndSubrefs()
        {
            // Row-major frame whose x column is (0, 1, 0), y column (-1, 0, 0), z column (0, 0, 1)
            // and origin (5, 6, 7).
            var frame = new double[] { 0, -1, 0, 5, 1, 0, 0, 6, 0, 0, 1, 7, 0, 0, 0, 1 };
            // Seed "bolt" uses definition "M6" and is patterned 3 by 2; component "m6" has
            // interface "Shank". The tests below reach it through lower-case or upper-case
            // spellings of these names.
            var plan = new BuildPlan
            {
                Steps = new[]
                {
                    new PlanStep { Op = "insert_component", Name = "bolt", Definition = new InsertComponentDefinition { Definition = "M6" } },
                    new PlanStep { Op = "component_pattern", Name = "row", Definition = new ComponentPatternDefinition { Count = 3, Count2 = 2, Seeds = new[] { "bolt" } } },
                },
                Components = new[] { new AssemblyComponent { Name = "m6", Kind = "part", Interfaces = new[] { new AssemblyInterface { Name = "Shank", Frame = frame } } } },
            };
            // The instance suffix maps back to the seed ignoring case. With 3 by 2 copies, __5 is
            // accepted and __6 is out of range.
            Assert.Equal("bolt", MateFrames.PatternSeedOf(plan, "BOLT__5"));
            Assert.Null(MateFrames.PatternSeedOf(plan, "bolt__6"));
            Assert.Equal("M6", MateFrames.DefinitionOfOccurrence(plan, "bolt__2"));
            var entity = new MateEntityRef { Occurrence = "bolt__1", Interface = "shank", Subref = "x_axis", Entity = "axis" };
            // The x_axis subref selects the interface frame's x column, (0, 1, 0); the y_axis
            // subref below gives the y column, (-1, 0, 0).
            Assert.Equal(new double[] { 0, 1, 0 }, MateFrames.AxisColumn(MateFrames.PartFrame(plan, entity), entity));
            entity.Subref = "y_axis";
            Assert.Equal(new double[] { -1, 0, 0 }, MateFrames.AxisColumn(MateFrames.PartFrame(plan, entity), entity));
            Assert.Equal(new double[] { 0, 0, 1 }, MateFrames.AxisColumn(MateFrames.ApplySubref(frame, "z_axis"), entity));
            // A feature named with the __xz suffix is the XZ plane, so its normal is the frame's y
            // column. An entity of kind "point" on the same feature gives the z column.
            Assert.Equal(new double[] { -1, 0, 0 }, MateFrames.AxisColumn(frame, new MateEntityRef { Feature = "Plane1__xz" }));
            Assert.Equal(new double[] { 0, 0, 1 }, MateFrames.AxisColumn(frame, new MateEntityRef { Feature = "Plane1__xz", Entity = "point" }));
            // Right-multiplying by a 10 mm move along local z adds 10 times the z column (0, 0, 1)
            // to the origin, so 7 becomes 17 and the rotation is unchanged.
            Assert.Equal(new double[] { 0, -1, 0, 5, 1, 0, 0, 6, 0, 0, 1, 17, 0, 0, 0, 1 }, MateFrames.Multiply4x4(frame, Moved(0, 0, 10)));
        }

        [Fact]
        public void FinalAssetIsTheLastCheckpointStepsReplacement()
        {
            // Builds a step whose fallback and import both replace all bodies; a checkpoint is
            // attached only when asked.
            PlanStep Step(string op, string fallback, string import, bool checkpoint) => new PlanStep
            {
                Op = op, Checkpoint = checkpoint ? new Checkpoint() : null,
                Fallback = fallback == null ? null : new PlanFallback { Asset = fallback, ReplacesAllBodies = true },
                Definition = import == null ? null : new ImportBodyDefinition { Asset = import, ReplacesAllBodies = true },
            };
            string Final(params PlanStep[] steps) => AssemblyFallbackPolicy.FinalCumulativeAsset(new BuildPlan { Steps = steps });
            // On the last checkpoint step the fallback asset wins over the imported one, and a
            // later step without a checkpoint does not count.
            Assert.Equal("fb.step", Final(Step("import_body", "fb.step", "im.step", true), Step("mate", null, null, false)));
            Assert.Equal("im.step", Final(Step("import_body", null, "im.step", true)));
            // A later checkpoint step with no replacing asset makes the answer null. An import
            // definition on a step whose op is not import_body is ignored.
            Assert.Null(Final(Step("import_body", "fb.step", null, true), Step("extrude", null, null, true)));
            Assert.Null(Final(Step("extrude", null, "im.step", true)));
        }

        // ---- drawing ----

        private const string Digest = "\"sha256:0000000000000000000000000000000000000000000000000000000000000000\"";
        /// <summary>
        /// Linework with no strokes, texts or fills, used as the furniture and the note graphics in
        /// the plan below, and as ink-free linework in the hash test.
        /// </summary>
        private const string NoInk = "{\"strokes\":[],\"texts\":[],\"fills\":[]}";

        /// <summary>
        /// A minimal valid plan: one A4 landscape sheet in first-angle projection, one model view
        /// of component "bracket" with a right-handed frame, and one native note. The refusal tests
        /// mutate this text one fragment at a time.
        /// </summary>
        private const string DrawingPlanText = "{\"schema\":\"solidworks_drawing_plan.v0\",\"plan_id\":\"swd-0123456789abcdef\",\"lowering_version\":7," +
            "\"source\":{\"graph_digest\":" + Digest + ",\"pmi_digest\":" + Digest + ",\"document_sha256\":" + Digest + ",\"model_plan_id\":\"swp-0123456789abcdef\"}," +
            "\"name\":\"Bracket\",\"standard\":\"ISO\",\"model_path\":\"model\",\"sheets\":[{\"id\":\"Sheet1\",\"width_mm\":297,\"height_mm\":210," +
            "\"projection\":\"first_angle\",\"furniture\":" + NoInk + ",\"views\":[{\"id\":\"front\",\"kind\":\"model\",\"model_component\":\"bracket\"," +
            "\"right\":[1,0,0],\"up\":[0,1,0],\"direction\":[0,0,1],\"scale\":1,\"origin\":[100,100],\"bounds\":[0,0,50,40]," +
            "\"hidden_lines\":false,\"center_marks\":[],\"center_lines\":false,\"tangent_edges\":false," +
            "\"linework_path\":\"linework/front.json\",\"linework_sha256\":" + Digest + "}]," +
            "\"annotations\":[{\"id\":\"n1\",\"pmi\":\"p1\",\"view\":\"front\",\"kind\":\"note\",\"text_height\":3.5," +
            "\"native\":{\"text\":\"BREAK EDGES\",\"text_position\":[10,10],\"height\":3.5,\"anchors\":[]},\"graphics\":" + NoInk + "}]}]}";

        [Fact]
        public void DrawingPlanLoads()
        {
            // Snake-case fields map onto the plan's properties, and the note's native block is
            // read as a NoteRequest.
            DrawingPlan plan = PlanLoader.LoadDrawingDocument(DrawingPlanText);
            var view = Assert.Single(Assert.Single(plan.Sheets).Views);
            Assert.Equal(new object[] { "swd-0123456789abcdef", 7, "swp-0123456789abcdef", "bracket", "linework/front.json" },
                new object[] { plan.PlanId, plan.LoweringVersion, plan.Source.ModelPlanId, view.ModelComponent, view.LineworkPath });
            Assert.IsType<NoteRequest>(Assert.Single(plan.Sheets[0].Annotations).Native);
        }

        /// <summary>
        /// Each row swaps one fragment for an invalid one. For the view frame, right (-1, 0, 0)
        /// crossed with up (0, 1, 0) is (0, 0, -1), opposite to the direction (0, 0, 1), so the
        /// frame turns left-handed.
        /// </summary>
        [Theory]
        [InlineData("drawing_plan.v0", "drawing_plan.v1")]                      // wrong schema
        [InlineData("swd-0123456789abcdef", "swd-0123456789ABCDEF")]          // plan id in upper-case hex
        [InlineData("\"model_path\":\"model\"", "\"model_path\":\"model.sldprt\"")]
        [InlineData("\"lowering_version\":7", "\"lowering_version\":5")]
        [InlineData("\"right\":[1,0,0]", "\"right\":[-1,0,0]")]               // left-handed view frame
        [InlineData("[0,0,50,40]", "[50,0,0,40]")]                            // bounds not min then max
        [InlineData("linework/front.json", "other/front.json")]
        [InlineData("\"view\":\"front\"", "\"view\":\"side\"")]               // annotation on a view not on the sheet
        [InlineData("\"kind\":\"note\"", "\"kind\":\"graphics\"")]             // graphics annotation with a native request
        [InlineData("\"scale\":1", "\"scale\":0.0000001")]                  // scale rounds to zero
        [InlineData("\"kind\":\"model\"", "\"kind\":\"graphics\"")]           // graphics view without a reason
        [InlineData("\"width_mm\":297", "\"width_mm\":2001")]                 // sheet over 2 m
        public void BadDrawingPlansAreRefused(string from, string to)
        {
            // Guards that the fragment is really present, so a row cannot pass by leaving the
            // valid plan unchanged.
            Assert.Contains(from, DrawingPlanText);
            Assert.Throws<PlanSchemaError>(() => PlanLoader.LoadDrawingDocument(DrawingPlanText.Replace(from, to)));
        }

        [Fact]
        public void DrawingLineworkMustMatchItsHashAndHoldInk()
        {
            // Linework is read relative to the directory passed in, from the view's path
            // "linework/front.json".
            string dir = Cli.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "linework"));
            var plan = PlanLoader.LoadDrawingDocument(DrawingPlanText);
            var view = plan.Sheets[0].Views[0];
            // Writes the file and returns "sha256:" plus the lower-case hex digest of exactly the
            // bytes written, so the hash always matches the file.
            string Write(string json)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                File.WriteAllBytes(Path.Combine(dir, "linework", "front.json"), bytes);
                using (var sha = SHA256.Create())
                    return "sha256:" + BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
            view.LineworkSha256 = Write("{\"strokes\":[{\"style\":\"visible\",\"lines\":[[0,0,10,0]],\"arcs\":[],\"circles\":[[5,5,2]]}],\"texts\":[],\"fills\":[]}");
            PlanLoader.LoadDrawingLinework(plan, dir);
            // One line plus one circle make two items.
            Assert.Equal(2, view.Graphics.ItemCount);
            // The same digest in upper-case hex is refused, so the hex comparison is
            // case-sensitive.
            view.LineworkSha256 = view.LineworkSha256.ToUpperInvariant().Replace("SHA256", "sha256");
            Assert.Throws<PlanSchemaError>(() => PlanLoader.LoadDrawingLinework(plan, dir));
            // A matching hash is not enough: linework with no ink is refused.
            view.LineworkSha256 = Write(NoInk);
            Assert.Throws<PlanSchemaError>(() => PlanLoader.LoadDrawingLinework(plan, dir));
        }

        [Fact]
        public void DrawingLinkAndModelMustNameThePlansComponents()
        {
            var plan = PlanLoader.LoadDrawingDocument(DrawingPlanText);
            // An assembly model holding "bracket", the view's component, and a second component
            // "pin".
            var model = new BuildPlan { PlanId = "swp-0123456789abcdef", Document = new PlanDocument { Kind = "assembly" },
                Components = new[] { new AssemblyComponent { Name = "bracket" }, new AssemblyComponent { Name = "pin" } } };
            DrawingModelBindings.Validate(plan, model);
            var link = new DrawingLink { PlanId = plan.PlanId, Kind = "assembly" };
            // A link must cover the view's component, and it is matched by exact, case-sensitive
            // name: "Pin" does not stand for "pin".
            Assert.Throws<PlanSchemaError>(() => link.Validate(plan, model));        // the view's component is not linked
            link.Components["bracket"] = new LinkedComponent();
            link.Validate(plan, model);
            link.Components["Pin"] = new LinkedComponent();
            Assert.Throws<PlanSchemaError>(() => link.Validate(plan, model));        // names match ordinally
            link.Components.Remove("Pin");
            // The link's kind must agree with the model's kind.
            link.Kind = "part";
            Assert.Throws<PlanSchemaError>(() => link.Validate(plan, model));
            model.Document.Kind = "part";
            // A part has no components, so a view naming one is refused.
            Assert.Throws<PlanSchemaError>(() => DrawingModelBindings.Validate(plan, model)); // a part has no components
        }

        [Theory]
        [InlineData("bracket.sldprt", "part", true)]
        [InlineData("BRACKET.SLDASM", "assembly", true)]
        [InlineData("bracket.sldasm", "part", false)]
        [InlineData("bracket.sldasm", "drawing", true)]
        [InlineData(".sldprt", "part", false)]
        [InlineData("sub/bracket.sldprt", "part", false)]
        public void LinkedDocumentNamesAreBareModelFiles(string name, string kind, bool valid)
        {
            // The name must be a bare file with a non-empty stem. The extension matches ignoring
            // case, and it must suit the kind: .sldprt for a part, .sldasm for an assembly, while
            // a drawing also accepts .sldasm.
            Assert.Equal(valid, DrawingLink.IsDocumentName(name, kind));
        }

        [Theory]
        [InlineData("/tmp/out/Plate.SLDDRW", "Plate")]
        [InlineData("/tmp/out/.slddrw", null)]
        [InlineData(" ", null)]
        public void DrawingSavePathSplitsIntoFolderAndName(string savePath, string name)
        {
            // Success splits off the folder and the name without its extension. An empty stem or a
            // blank path fails with a reason and null outputs.
            Assert.Equal(name != null, DrawingSaveTarget.TrySplit(savePath, out string dir, out string drawingName, out string reason));
            Assert.Equal(name, drawingName);
            Assert.Equal(name == null ? null : "/tmp/out", dir);
            Assert.Equal(name == null, reason != null);
        }

        [Theory]
        [InlineData("Given", "/m/bracket.sldprt", "plan", "Given.slddrw")]
        [InlineData(null, "/m/bracket.sldprt", "plan", "bracket.slddrw")]
        [InlineData(null, null, "plan", "plan.slddrw")]
        public void DrawingFileNameFallsBackToTheModelThenThePlan(string drawingName, string model, string plan, string fileName)
        {
            // The name falls back from the given name to the model file's stem, then to the plan,
            // and always gets the .slddrw extension.
            Assert.Equal(fileName, DrawingSaveTarget.FileName(drawingName, model, plan));
        }

        [Theory]
        [InlineData(false, false, false, true)]
        [InlineData(true, true, false, true)]
        [InlineData(true, false, false, false)]
        [InlineData(true, false, true, true)]
        public void HiddenCosmeticThreadsCountOnlyWithACallout(bool cosmetic, bool displayed, bool callout, bool shown)
        {
            // Anything that is not a cosmetic thread counts. A cosmetic thread counts when it is
            // displayed or has a callout.
            Assert.Equal(shown, DrawingReport.CountsAsShown(cosmetic, displayed, callout));
        }

        [Fact]
        public void DrawingReportCountsOutcomesAndHidesNonFiniteNumbers()
        {
            // The two digests differ only in case, and the test expects them reported as not
            // matching.
            var report = new DrawingReport { Link = new DrawingLinkRecord { CapturedSha256 = "sha256:AB", OpenedSha256 = "sha256:ab" } };
            report.Views.Add(new DrawingViewRecord { Outcome = "native", OriginErrorMm = double.NaN });
            report.Views.Add(new DrawingViewRecord { Outcome = null });
            foreach (var outcome in new[] { "native", "lost", "Native" }) report.Annotations.Add(new DrawingAnnotationRecord { Outcome = outcome });
            var json = (JsonValue.Object)report.ToJson();
            // Annotation outcomes are counted by exact name, so "Native" lands in no bucket. A
            // view with no outcome counts as a graphics view.
            Assert.Equal("{\"native\":1,\"graphics\":0,\"fallback\":0,\"lost\":1,\"native_views\":1,\"graphics_views\":1}", json["counts"].WriteCompact());
            // NaN is written as JSON null instead of a number.
            Assert.True(((JsonValue.Object)((JsonValue.Array)json["views"]).Items[0])["origin_error_mm"].IsNull());
            Assert.False(((JsonValue.Bool)((JsonValue.Object)json["link"])["sha256_matches_capture"]).Value);
            report.Link.CapturedSha256 = null;
            // With no captured hash, the match is null rather than false.
            Assert.True(((JsonValue.Object)report.Link.ToJson())["sha256_matches_capture"].IsNull());
        }

        [Theory]
        [InlineData("<F><V>0.0500</V><Flag>false</Flag><E/><G><H> </H></G></F>", "<F>\n  <V>.05</V>\n</F>", true)]
        [InlineData("<F><ToleranceSymbol/></F>", "<F/>", false)]
        [InlineData("<F><V>0.05</V></F>", "<F><V>0.051</V></F>", false)]
        [InlineData(null, "", true)]
        public void FeatureControlFramesCompareOnceNormalised(string planned, string readBack, bool same)
        {
            // Numbers compare by value (0.0500 equals .05) and layout whitespace is ignored. Here
            // the false flag, the empty E and the whitespace-only G drop out, yet an empty
            // ToleranceSymbol still counts. A null and an empty frame are equal.
            Assert.Equal(same, GtolFrameXml.SameContent(planned, readBack));
        }

        [Fact]
        public void AngularDimensionIsCreatedInsideItsArcSector()
        {
            EdgeAnchor Line(double x0, double y0, double x1, double y1) => new EdgeAnchor { Curve = new PaperCurve { Kind = "line", Points = new[] { x0, y0, x1, y1 } } };
            // A horizontal line from (20, 10) and a vertical line from (10, 20), whose extensions
            // meet at the corner (10, 10).
            var request = new DimensionRequest { Anchors = new[] { Line(20, 10, 30, 10), Line(10, 20, 10, 30) } };
            // An arc drawn as centre (cx, 10), radius 5, and start and end angles in radians.
            DrawingGraphics Arc(double cx, double a0, double a1) => new DrawingGraphics { Strokes = new[] { new StrokeGroup { Arcs = new[] { new[] { cx, 10.0, 5, a0, a1 } } } } };
            // A centre 0.03 off the corner is accepted. The point sits at mid-sweep, 45°, at
            // radius 5 about the corner.
            Point2? point = AngularSector.CreationPoint(request, Arc(10.03, 0, Math.PI / 2));
            Assert.Equal(10 + 5 * Math.Sqrt(0.5), point.Value.X, 9);   // about the corner, not the arc's own centre
            Assert.Equal(10 + 5 * Math.Sqrt(0.5), point.Value.Y, 9);
            // A sweep from 3π/2 to 0 wraps through zero, so its middle is 7π/4.
            point = AngularSector.CreationPoint(request, Arc(10, 3 * Math.PI / 2, 0));  // the sweep wraps through zero
            Assert.Equal(10 + 5 * Math.Cos(7 * Math.PI / 4), point.Value.X, 9);
            Assert.Equal(10 + 5 * Math.Sin(7 * Math.PI / 4), point.Value.Y, 9);
            // A centre 0.06 off the corner is refused, so the tolerance lies between 0.03 and
            // 0.06.
            Assert.Null(AngularSector.CreationPoint(request, Arc(10.06, 0, 1)));    // no arc about the corner
        }
    }
}
