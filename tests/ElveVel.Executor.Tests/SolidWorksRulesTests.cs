/*
 * Tests the session, update and capture rules of the SolidWorks executor directly, calling its
 * classes with no SolidWorks running. SolidWorksSessionRulesTests covers the preference snapshot
 * file, the watchdog's kill attribution, journal-cohort finalize run through the program against
 * records planted under XDG_DATA_HOME, and an empty capture batch. SolidWorksUpdateRulesTests
 * checks which provenance stamps can be parsed, how changed plan variables and baked assets are
 * classified, and which edits leave the update digest unchanged. SolidWorksCaptureRulesTests
 * covers checkpoint selection, the checkpoint budget, collection of part pairs, where run logs may
 * go, and trimming a capture to size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ElveVel.Executor.Core;
using ElveVel.Executor.SolidWorks;
using Xunit;

namespace ElveVel.Executor.Tests
{
    /// <summary>Session layer: the preference snapshot, the watchdog's kill attribution, and the
    /// journal-cohort finalize and capture-batch refusals that happen before SolidWorks.</summary>
    public class SolidWorksSessionRulesTests
    {
        /// <summary>
        /// Exactly one toggle id and one integer id are requested, so a valid snapshot holds one
        /// row for 10 and one for 306.
        /// </summary>
        private static readonly int[] Toggles = { 10 };
        private static readonly int[] Ints = { 306 };

        [Theory]
        [InlineData("toggle 10 = True\nint 306 = 2\nint 291 = 5", true)]     // one legacy unit-3 row is tolerated
        [InlineData("toggle 10 = True\nint 306 = 2\nint 291 = 5\nint 291 = 5", false)]
        [InlineData("toggle 10 = True", false)]                                // incomplete
        [InlineData("toggle 10 = True\ntoggle 10 = False\nint 306 = 2", false)] // duplicated
        [InlineData("toggle 11 = True\nint 306 = 2", false)]                   // id not requested
        [InlineData("toggle 10 = yes\nint 306 = 2", false)]                    // value does not parse
        [InlineData("toggle 10 = True\nint 306 = 2 = 3", false)]               // two separators
        public void SnapshotReaderRefusesAnythingButOneRowPerRequestedId(string text, bool accepted)
        {
            // The snapshot text is written to a new temp file for each row, because Read works
            // from a path.
            string file = Path.Combine(Cli.TempDir(), "snap.txt");
            File.WriteAllText(file, text);
            // An accepted snapshot must parse 306 as the integer 2; any refused text must throw
            // InvalidDataException, not return a partial snapshot.
            if (accepted) Assert.Equal(2, PreferenceSnapshot.Read(file, Toggles, Ints).Integers[306]);
            else Assert.Throws<InvalidDataException>(() => PreferenceSnapshot.Read(file, Toggles, Ints));
        }

        [Fact]
        public void OutstandingSnapshotIsRestoredOnceAndKeptUntilEverySetterSucceeds()
        {
            // The prefs folder does not exist yet, so Persist must create the snapshot's directory
            // itself.
            string file = Path.Combine(Cli.TempDir(), "prefs", "snap.txt");
            var set = new List<string>();
            // With no snapshot file, RestoreOutstanding returns false and calls neither setter;
            // this is why set is still empty at the final check.
            Assert.False(PreferenceSnapshot.RestoreOutstanding(file, Toggles, Ints, (i, v) => set.Add("t"), (i, v) => set.Add("i")));
            // The captured values are toggle 10 = true and int 306 = -1. The restore further down
            // has to reproduce exactly these.
            PreferenceSnapshot.Capture(Toggles, Ints, id => true, id => -1).Persist(file);
            // An outstanding snapshot is never replaced by a later capture.
            Assert.ThrowsAny<IOException>(() => PreferenceSnapshot.Capture(Toggles, Ints, id => false, id => 7).Persist(file));
            // When a setter throws, the exception reaches the caller, and the next check shows
            // that the snapshot file stays on disk for a later retry.
            Assert.Throws<InvalidOperationException>(() => PreferenceSnapshot.RestoreOutstanding(file, Toggles, Ints,
                (i, v) => { }, (i, v) => throw new InvalidOperationException("refused")));
            Assert.True(File.Exists(file));
            // Only the snapshot from the first capture is applied, toggles before integers, and a
            // restore that succeeds returns true and deletes the file.
            Assert.True(PreferenceSnapshot.RestoreOutstanding(file, Toggles, Ints, (i, v) => set.Add(i + "=" + v), (i, v) => set.Add(i + "=" + v)));
            Assert.Equal(new[] { "10=True", "306=-1" }, set);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void FailuresAfterAWatchdogKillAreNamedForTheKill()
        {
            // Without a kill, Classify keeps the kind of an SwExportFailure and maps any other
            // exception to UnexpectedFailure.Kind.
            SwWatchdog.Classify(new SwExportFailure("solidworks_bind", "no moniker"), out string kind, out string detail);
            Assert.Equal("solidworks_bind", kind);
            SwWatchdog.Classify(new InvalidOperationException("bug"), out kind, out detail);
            Assert.Equal(UnexpectedFailure.Kind, kind);
            Assert.Null(SwWatchdog.FailureAfterKill());
            // No pid of SolidWorks: a zero stale limit makes the first check (after 2 s) declare it hung.
            using (new SwWatchdog(int.MaxValue, 0))
            {
                // This polls every 100 ms for at most 100 rounds, about 10 s in all, until the
                // watchdog has fired.
                for (int i = 0; i < 100 && SwWatchdog.Fired == null; i++) Thread.Sleep(100);
                var own = new SwExportFailure(WatchdogKill.HungKind, "x");
                // A failure that already carries the hung kind is returned as the same instance,
                // not wrapped again.
                Assert.Same(own, SwWatchdog.FailureAfterKill(own));
                SwWatchdog.Classify(new SwExportFailure("solidworks_bind", "no moniker"), out kind, out detail);
                // After a kill, a later failure is reported under the hung kind, and its own kind
                // and message are added at the end of the detail.
                Assert.Equal(WatchdogKill.HungKind, kind);
                Assert.EndsWith("; the watchdog killed SolidWorks; the executor then failed with solidworks_bind: no moniker", detail);
                string recordedKind = null, recordedDetail = null;
                // A null recorded kind is left null. Attribution only rewrites a failure that was
                // actually recorded.
                SwWatchdog.AttributeRecordedFailure(ref recordedKind, ref recordedDetail);
                Assert.Null(recordedKind);
            }
            // Only creating a new watchdog clears Fired; disposing the old one inside the using
            // block does not.
            new SwWatchdog(int.MaxValue, 3600).Dispose();   // a new watchdog forgets the earlier kill
            Assert.Null(SwWatchdog.Fired);
        }

        /// <summary>
        /// The runner identity is the pid plus the process creation time, and both are passed back
        /// on the command line as --runner-pid and --runner-creation.
        /// </summary>
        private static readonly CohortIdentity Runner = new CohortIdentity { Pid = 4242, CreationFiletime = 133512345678901237L };

        // records: which cohort records exist before finalize ("b" baseline, "i" intent, "m" members, "x" unreadable intent).
        [Theory]
        [InlineData("", "capture", 0, "absent")]
        [InlineData("i", "capture", 2, "refused:cohort intent/member records exist without a baseline")]
        [InlineData("bm", "capture", 2, "refused:cohort records exist without their runner intent")]
        [InlineData("bim", "other-job", 2, "refused:finalization requires the runner's own key")]
        [InlineData("bx", "capture", 2, "failed:cohort_journal: the cohort intent record at")]
        public void CohortFinalizeTouchesNothingUnlessTheRunnerIntentMatches(string records, string job, int exit, string expected)
        {
            // Each row builds its own directory holding the fake executable, the data root and the
            // receipt.
            string dir = Cli.TempDir();
            string exe = FakeSolidWorks(dir, 31);   // SOLIDWORKS 2023
            string folder = Path.Combine(dir, "data", "ElveVel");
            Directory.CreateDirectory(folder);
            // Finalize looks for the cohort records under the folder given by XDG_DATA_HOME, which
            // the Cli.Run call below sets to this data directory. The file name carries the major
            // version read from the fake exe.
            string baseline = Path.Combine(folder, "solidworks-journal-cohort-2023.json");
            var files = new List<string>();
            // Each planted record is remembered so the last assertion can check that none of them
            // was deleted.
            void Write(string path, string text) { File.WriteAllText(path, text); files.Add(path); }
            if (records.Contains("b")) Write(baseline, JournalCohort.WriteBaseline(new CohortBaseline
                { Version = 1, OriginalValue = @"C:\j", OriginalKind = "String", Owner = Runner, CohortKey = "k", CreatedUtc = "t" }));
            if (records.Contains("i")) Write(baseline + ".intent.json", JournalCohort.WriteIntent(new CohortIntent
                { Version = 1, CohortKeySha256 = JournalCohort.CohortKeyDigest("k"), Runner = Runner, JobName = "capture" }));
            // The x case plants an intent that has only a version field, so it cannot be read as a
            // full intent; finalize then fails with cohort_journal and writes no receipt.
            if (records.Contains("x")) Write(baseline + ".intent.json", "{\"version\":1}");
            // An empty members file is enough to count as existing member records.
            if (records.Contains("m")) Write(baseline + ".members.jsonl", "");
            string receipt = Path.Combine(dir, "out", "receipt.json");

            // The job name must be the one stored in the intent ("capture"). The bim row passes
            // "other-job" and is refused for that reason.
            var result = Cli.Run("", new Dictionary<string, string> { { "XDG_DATA_HOME", Path.Combine(dir, "data") } },
                "journal-cohort", "finalize", "--exe", exe, "--receipt", receipt, "--cohort", "k", "--runner-pid", "4242",
                "--runner-creation", Runner.CreationFiletime.ToString(), "--job-name", job, "--launch-intent", Path.Combine(dir, "launch.json"));
            Assert.Equal(exit, result.ExitCode);
            // The expected text is "status" or "status:reason"; splitting at the first colon only
            // keeps any colons in the reason.
            string[] want = expected.Split(new[] { ':' }, 2);
            // A failed finalize is checked on stderr only. Absent and refused outcomes are checked
            // in the receipt's status and in the start of its reason.
            if (want[0] == "failed") Assert.Contains("journal-cohort finalize failed: " + want[1], result.Err);
            else
            {
                var written = (JsonValue.Object)Json.Parse(File.ReadAllText(receipt));
                Assert.Equal(want[0], written["status"].AsString());
                if (want.Length > 1) Assert.StartsWith(want[1], written["reason"].AsString());
            }
            // In every row, no planted record is deleted, whether finalize reported the cohort
            // absent, refused or failed.
            Assert.All(files, path => Assert.True(File.Exists(path)));   // every record is retained
        }

        /// <summary>A copy of the program whose version resource names the given SolidWorks major version.</summary>
        private static string FakeSolidWorks(string dir, int major)
        {
            // The running test program is copied so the file holds a real version resource whose
            // version can be patched.
            byte[] image = File.ReadAllBytes(Cli.Exe);
            // The fixed-info block of a Windows version resource starts with this signature. Its
            // most significant file-version dword sits 8 bytes later, and bytes 10–11 are that
            // dword's high word in little-endian order.
            int fixedInfo = Enumerable.Range(0, image.Length - 4).First(i => BitConverter.ToUInt32(image, i) == 0xFEEF04BD);
            BitConverter.GetBytes((ushort)major).CopyTo(image, fixedInfo + 10);   // high word of the file version
            File.WriteAllBytes(Path.Combine(dir, "SLDWORKS.exe"), image);
            return Path.Combine(dir, "SLDWORKS.exe");
        }

        // A list with no entries runs no session and still leaves its receipt.
        [Fact]
        public void CaptureBatchOfAnEmptyListLeavesItsReceipt()
        {
            // Only blank lines, one of them just spaces, so the list has no entries.
            string dir = Cli.TempDir();
            string path = Path.Combine(dir, "list.tsv");
            File.WriteAllText(path, "\n  \n");
            var result = Cli.Run("", null, "capture-batch", path);
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("capture-batch done: 0 failed", result.Err);
            // The receipt is written next to the list file even though no capture ran.
            Assert.True(File.Exists(Path.Combine(dir, "capture_batch.json")));
        }
    }

    /// <summary>Part export/update: the stamp a part carries and what an update may change.</summary>
    public class SolidWorksUpdateRulesTests
    {
        /// <summary>
        /// Target and Target2 share point_id p1 but differ in relation, native point and point_ref,
        /// so listing both is the repeated-point case below.
        /// </summary>
        private const string Target = "{\"point_id\":\"p1\",\"relation_id\":\"r1\",\"producer_node_id\":\"sk1\",\"native_point_id\":\"n1\"," +
            "\"locator_ref\":\"AQ==\",\"point_ref\":\"Ag==\",\"face_ref\":\"Aw==\",\"producer_ref\":\"BA==\"}";
        private const string Target2 = "{\"point_id\":\"p1\",\"relation_id\":\"r2\",\"producer_node_id\":\"sk1\",\"native_point_id\":\"n2\"," +
            "\"locator_ref\":\"AQ==\",\"point_ref\":\"BQ==\",\"face_ref\":\"Aw==\",\"producer_ref\":\"BA==\"}";
        /// <summary>
        /// The stamp holds one hole-wizard binding that owns a native 3D target and one feature
        /// binding with a null persist_ref and no nodes. The rows below each break one part of it.
        /// </summary>
        private const string Stamp = "{\"schema\":\"elvevel_stamp.v2\",\"plan_id\":\"p\",\"build_id\":\"b\",\"run_id\":\"r\",\"structure_digest\":\"s\"," +
            "\"parameter_values_digest\":\"v\",\"graph_digest\":\"g\",\"lowering_version\":21,\"feature_count\":2,\"equations_hash\":\"e\"," +
            "\"update_projection_digest\":\"u\",\"update_projection_version\":6,\"variables\":{\"w\":12.5},\"variable_renames\":{\"w\":\"W1\"}," +
            "\"baked_assets\":[{\"step_node_id\":\"imp\",\"asset_sha256\":\"\"}],\"bindings\":[" +
            "{\"role\":\"sw_hole_wizard\",\"status\":\"bound\",\"name\":\"Tap1\",\"feature_hash\":\"h\",\"persist_ref\":\"AAE=\",\"node_ids\":[\"hole1\"],\"native_3d_targets\":[" + Target + "]}," +
            "{\"role\":\"feature\",\"status\":\"bound\",\"name\":\"Cut\",\"feature_hash\":\"h2\",\"persist_ref\":null,\"node_ids\":[]}]}";

        [Fact]
        public void StampKeepsUnaimedBindingsAndItsNative3DTargets()
        {
            var stamp = ProvenanceStamp.ParseText(Stamp);
            // variable_renames maps the stamp's name w back to the original name W1.
            Assert.Equal("W1", stamp.VariableOriginalName("w"));
            Assert.Null(stamp.Bindings[1].PersistRef);
            // Writing the parsed target back out compactly must reproduce the Target text exactly,
            // field order included.
            Assert.Equal(Target, ProvenanceStamp.Native3DTargetsJson(stamp.Bindings[0].Native3DTargets).Items.Single().WriteCompact());
        }

        [Theory]
        [InlineData("elvevel_stamp.v2", "elvevel_stamp.v3")]                                  // newer schema
        [InlineData("\"lowering_version\":21", "\"lowering_version\":22")]                    // v22 needs evaluated mode
        [InlineData("\"lowering_version\":21", "\"lowering_version\":21,\"parameter_mode\":\"preserve\"")]
        [InlineData("\"lowering_version\":21", "\"lowering_version\":22,\"parameter_mode\":\"evaluated\"")] // evaluated carries no variables
        [InlineData("\"feature_count\":2", "\"feature_count\":2.5")]
        [InlineData("\"w\":12.5", "\"w\":\"12.5\"")]
        [InlineData("\"persist_ref\":null,", "")]                                              // the field itself is required
        [InlineData("\"persist_ref\":null", "\"persist_ref\":\"%%\"")]
        [InlineData("\"persist_ref\":null", "\"persist_ref\":5")]
        [InlineData("\"persist_ref\":\"AAE=\"", "\"persist_ref\":null")]                      // targets need an identified owner
        [InlineData("\"role\":\"sw_hole_wizard\"", "\"role\":\"feature\"")]
        [InlineData("\"lowering_version\":21", "\"lowering_version\":15")]                    // targets before v16
        [InlineData("\"face_ref\":\"Aw==\"", "\"face_ref\":\"\"")]
        [InlineData("\"producer_ref\":\"BA==\"}", "\"producer_ref\":\"BA==\",\"extra\":\"x\"}")]
        [InlineData("\"native_3d_targets\":[" + Target, "\"native_3d_targets\":[" + Target + "," + Target2)] // a point id repeats
        public void StampsThatCannotBeReadWholeAreRefused(string from, string to)
        {
            // This guards each row: if a from text stopped occurring, Replace would change nothing
            // and the row would test the unmodified stamp.
            Assert.Contains(from, Stamp);
            // Every row must throw StampError; no partly parsed stamp may come back.
            Assert.Throws<ProvenanceStamp.StampError>(() => ProvenanceStamp.ParseText(Stamp.Replace(from, to)));
        }

        /// <summary>
        /// Step builds a plan step whose definition is simply its list of drivers.
        /// </summary>
        private static PlanStep Step(string nodeId, string op, params Driver[] drivers) =>
            new PlanStep { NodeId = nodeId, Op = op, Definition = drivers };

        /// <summary>
        /// Bound builds a driver whose equation names the given variables under the given binding
        /// kind.
        /// </summary>
        private static Driver Bound(string binding, params string[] names) =>
            new Driver { Value = 1, Equation = new Equation { Text = "x", Variables = names, Binding = binding } };

        [Fact]
        public void ChangedVariablesAreBlockedUnlessEveryStepBindsThemLive()
        {
            // All five variables hold 2. Only e has an equation; s1 binds w and n, and s2 binds n
            // as numeric_only and x as bound.
            var plan = new BuildPlan
            {
                LoweringVersion = 21,
                Variables = new[] { "w", "n", "f", "e", "same" }.Select(n => new PlanVariable
                    { NodeId = "v_" + n, Name = n, Value = 2, Unit = "mm", Equation = n == "e" ? "\"w\" * 2" : null }).ToArray(),
                Steps = new[] { Step("s1", "extrude", Bound("bound", "w", "n")), Step("s2", "chamfer", Bound("numeric_only", "n"), Bound("bound", "x")) },
            };
            // w, n, f and e differ from the plan value, and same does not. Only w, n and f come
            // back as changes, so the equation-driven e is left out.
            var exported = new Dictionary<string, double> { { "w", 1 }, { "n", 1 }, { "f", 1 }, { "e", 1 }, { "same", 2 } };
            var changes = PlanDependencyScan.ClassifyChanges(plan, exported);
            // w has an empty block reason because s1 binds it live. n's only numeric_only binding
            // blocks it, and f, bound by no step, has no live binding.
            Assert.Equal(new[] { "w:", "n:numeric_only_binding", "f:no_live_binding" }, changes.Select(c => c.Name + ":" + c.BlockReason));
            Assert.Equal(new[] { "s2" }, PlanDependencyScan.ChamferChecks(plan, new[] { "w" }));
            // A change to w flags chamfer s2 even though s2 names no w, while x, named only in
            // s2's own drivers, flags nothing.
            Assert.Empty(PlanDependencyScan.ChamferChecks(plan, new[] { "x" }));   // a chamfer's own drivers do not count
            plan.Steps = plan.Steps.Concat(new[] { Step("s3", "insert_part") }).ToArray();
            // Once any insert_part step is in the plan, every change gets the same block reason,
            // whatever its binding.
            Assert.All(PlanDependencyScan.ClassifyChanges(plan, exported), c => Assert.Equal("source_document_transaction_unqualified", c.BlockReason));
        }

        [Fact]
        public void OnlyTheAssetsOfImportedBodiesAreCompared()
        {
            var plan = new BuildPlan
            {
                Steps = new[] { new PlanStep { NodeId = "imp", Op = "import_body", Definition = new ImportBodyDefinition { Asset = "a.step" } } },
                Assets = new[] { new PlanAsset { Path = "a.step", Sha256 = "new" } },
            };
            // Only imp is an import_body step in the plan. The stamp's gone entry has no step
            // left.
            var changes = PlanDependencyScan.ChangedBakedAssets(plan, new[]
            {
                new StampBakedAsset { StepNodeId = "imp", AssetSha256 = "old" },
                new StampBakedAsset { StepNodeId = "gone", AssetSha256 = "x" },
            });
            // imp reports old>new from the plan's asset digest; gone reports an empty new digest.
            Assert.Equal(new[] { "imp:old>new", "gone:x>" }, changes.Select(c => c.StepNodeId + ":" + c.OldSha256 + ">" + c.NewSha256));
        }

        [Fact]
        public void LiveVariablesFollowGlobalEquationsThroughCycles()
        {
            // The document equation names A, A depends on B, and B depends on A again; C is never
            // reached.
            var live = PlanDependencyScan.LiveDocumentVariables(new[] { "\"D1@Sketch1\" = \"A\" + 2" },
                new Dictionary<string, string> { { "A", "\"A\" = \"B\" * 2" }, { "B", "\"B\" = \"A\"" }, { "C", "\"C\" = 1" } });
            // The scan ends despite the A–B cycle and returns only variables reachable from the
            // document equations.
            Assert.Equal(new[] { "A", "B" }, live.OrderBy(n => n));
        }

        [Theory]
        [InlineData("\"value\":1", "\"value\":2", true)]                       // a variable's value
        [InlineData("\"plan_id\":\"p1\"", "\"plan_id\":\"p2\"", true)]
        [InlineData("\"checkpoint\":{\"v\":1}", "\"checkpoint\":{\"v\":2}", true)]
        [InlineData("\"sha256\":\"h2\"", "\"sha256\":\"h3\"", true)]             // an asset no step imports
        [InlineData("\"sha256\":\"h1\"", "\"sha256\":\"h9\"", false)]            // the imported asset
        [InlineData("\"checkpoint\":{\"v\":1}", "\"checkpoint\":null", false)]
        [InlineData("5.0000000001", "5.0000000004", true)]                     // an unbound driver, below the projection precision
        [InlineData("5.0000000001", "5.1", false)]
        [InlineData("\"value\":3", "\"value\":4", true)]                       // a bound driver's value
        [InlineData("\"value\":7", "\"value\":8", false)]                      // a numeric-only driver's value
        [InlineData("\"name\":\"w\"", "\"name\":\"w2\"", false)]
        public void UpdateDigestIgnoresOnlyWhatAnUpdateMayChange(string from, string to, bool same)
        {
            // a.step is imported and b.step is not. depth has no equation, width is bound, and
            // height is numeric_only, which gives one driver of each kind.
            const string plan = "{\"plan_id\":\"p1\",\"variables\":[{\"name\":\"w\",\"value\":1}],\"assets\":[{\"path\":\"a.step\",\"sha256\":\"h1\"}," +
                "{\"path\":\"b.step\",\"sha256\":\"h2\"}],\"steps\":[{\"op\":\"import_body\",\"definition\":{\"asset\":\"a.step\"," +
                "\"depth\":{\"value\":5.0000000001,\"equation\":null},\"width\":{\"value\":3,\"equation\":{\"binding\":\"bound\"}}," +
                "\"height\":{\"value\":7,\"equation\":{\"binding\":\"numeric_only\"}}}," +
                "\"checkpoint\":{\"v\":1}}]}";
            Assert.Contains(from, plan);
            // Each row compares the digests of the original plan and of the edited plan; same is
            // true where the edit must not change the digest.
            Assert.Equal(same, PlanDependencyScan.UpdateProjectionDigest(plan) == PlanDependencyScan.UpdateProjectionDigest(plan.Replace(from, to)));
        }
    }

    /// <summary>Inspection/capture: what a native capture takes, spends and keeps.</summary>
    public class SolidWorksCaptureRulesTests
    {
        private static string Feature(string name, string extra = "") =>
            "{\"name\":\"" + name + "\",\"type\":\"Extrusion\",\"definition\":{\"status\":\"ok\"}" + extra + "}";

        [Fact]
        public void CheckpointsStartAtTheLastUndescribedFeatureAndSpreadToTheFinalOne()
        {
            // f0 is described; f1 has no definition and is the last such row in the list.
            var rows = new List<string> { Feature("f0"), "{\"name\":\"f1\",\"type\":\"Extrusion\"}" };   // f1 is undescribed
            for (int i = 2; i < 12; i++) rows.Add(Feature("f" + i));
            // The suppressed feature, the one with a parent, and the reference plane are inserted
            // among f2–f11; the expected results show that none of them is chosen.
            rows.Insert(5, Feature("skipped", ",\"suppressed\":true"));
            rows.Insert(6, Feature("nested", ",\"parent_name\":\"f3\""));
            rows.Insert(7, "{\"name\":\"Plane9\",\"type\":\"RefPlane\"}");
            rows.Add(Feature("final"));
            var features = (JsonValue.Array)Json.Parse("[" + string.Join(",", rows) + "]");
            // Counting from f1 to f11 gives 11 candidates. A limit of 4 picks f1, f5, f8 and f11,
            // and a limit of 2 picks only the ends f1 and f11.
            Assert.Equal(new[] { "f1", "f5", "f8", "f11" }, NativeCapture.SelectCheckpoints(features, 4));
            Assert.Equal(new[] { "f1", "f11" }, NativeCapture.SelectCheckpoints(features, 2));
            // The described final feature is swapped for one whose definition status is
            // not_supported.
            features.Items.RemoveAt(features.Items.Count - 1);
            features.Add(Json.Parse("{\"name\":\"final\",\"type\":\"Extrusion\",\"definition\":{\"status\":\"not_supported\"}}"));
            Assert.Empty(NativeCapture.SelectCheckpoints(features, 4));   // an undescribed final feature cancels all
        }

        [Theory]
        [InlineData(2045, 512, 3)]
        [InlineData(5, 10, 1)]      // at least one while budget is left
        [InlineData(100, 2, 16)]    // at most sixteen
        [InlineData(0, 3, 0)]
        public void PartCheckpointBudgetIsSharedOverTheRemainingParts(int budget, int parts, int expected)
        {
            Assert.Equal(expected, NativeCapture.PartCheckpointLimit(budget, parts));
        }

        [Fact]
        public void PartPairsAreDistinctUnsuppressedPartsInPathOrder()
        {
            // Z appears at the top level and again inside the suppressed sub-assembly. B appears
            // with an empty configuration and with Long, and C is suppressed.
            var inspect = (JsonValue.Object)Json.Parse("{\"components\":[" +
                "{\"referring_document\":\"/a/Z.SLDPRT\",\"referenced_configuration\":\"\"}," +
                "{\"referring_document\":\"/a/sub.sldasm\",\"suppressed\":true,\"children\":[" +
                "{\"referring_document\":\"/a/B.sldprt\",\"referenced_configuration\":\"Long\"}," +
                "{\"referring_document\":\"/a/Z.SLDPRT\"},{\"referring_document\":\"/a/C.sldprt\",\"suppressed\":true}]}," +
                "{\"referring_document\":\"/a/B.sldprt\"}]}");
            // Pairs are distinct by path and configuration and sorted by path ordinally, so /a/B
            // comes before /a/Z. C, which is suppressed, is left out, while the children of the
            // suppressed sub-assembly are still read.
            Assert.Equal(new[] { "/a/B.sldprt|", "/a/B.sldprt|Long", "/a/Z.SLDPRT|" },
                NativeCapture.CollectPartPairs(inspect).Select(p => p.DocumentPath + "|" + p.Configuration));
            Assert.Empty(NativeCapture.CollectSubassemblyPairs(inspect));
            // Components that hold no part, or no components at all, both throw
            // NativeCaptureFailure.
            var failure = Assert.Throws<NativeCaptureFailure>(() => NativeCapture.CollectPartPairs((JsonValue.Object)Json.Parse(
                "{\"components\":[{\"referring_document\":\"/a/sub.sldasm\"}]}")));
            Assert.Equal(NativeCapture.NoPartsMessage, failure.Message);
            Assert.Throws<NativeCaptureFailure>(() => NativeCapture.CollectPartPairs(new JsonValue.Object()));
        }

        [Theory]
        [InlineData("out/run1/logs", true)]
        [InlineData("out2", true)]
        [InlineData("elsewhere", true)]
        [InlineData("out", false)]
        [InlineData("out/", false)]
        [InlineData("out/logs", false)]
        [InlineData("out/Run1", false)]
        public void SessionLogsStayOutOfTheCaptureOutput(string runDir, bool allowed)
        {
            string root = Cli.TempDir();
            Action check = () => NativeCapture.CheckRunDir(Path.Combine(root, "out"), Path.Combine(root, runDir));
            // An allowed run directory returns without throwing; a refused one throws with
            // ErrorKind precondition.
            if (allowed) check();
            else Assert.Equal("precondition", Assert.Throws<NativeCaptureFailure>(check).ErrorKind);
        }

        [Fact]
        public void UploadFittingDropsUnlistedThenEarliestPrefixesOfTheLargestPart()
        {
            string root = Cli.TempDir();
            // Every STEP file and notes.txt is exactly 1000 bytes, which makes the drop arithmetic
            // exact.
            var content = new string('x', 1000);
            void Part(string dir, string[] listed, params string[] prefixes)
            {
                Directory.CreateDirectory(Path.Combine(root, "parts", dir));
                File.WriteAllText(Path.Combine(root, "parts", dir, "capture.json"), "{\"schema\":\"s\",\"checkpoints\":[" +
                    string.Join(",", listed.Select(l => "{\"step_path\":\"" + l + "\"}")) + "]}");
                foreach (var prefix in prefixes) File.WriteAllText(Path.Combine(root, "parts", dir, prefix), content);
            }
            string[] three = { "prefix-00001.step", "prefix-00002.step", "prefix-00003.step" };
            // p00 has four 1000-byte prefixes but lists only three; p01 has two, both listed.
            Part("p00", three, three.Concat(new[] { "prefix-00004.step" }).ToArray());   // 00004 is not listed
            Part("p01", three.Take(2).ToArray(), three.Take(2).ToArray());
            File.WriteAllText(Path.Combine(root, "parts", "p01", "notes.txt"), content);   // no capture entry: never counted or dropped
            // raw is the size of everything under parts except notes.txt's 1000 bytes.
            long raw = Directory.GetFiles(Path.Combine(root, "parts"), "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) - 1000;

            // With the measured size as passed, nothing is dropped.
            Assert.Equal(0, NativeCapture.FitToLimits(root, "native_capture.json", 0, long.MaxValue, raw, _ => { }));
            // Passing 2500 bytes less drops 3 files (3000 bytes). First goes p00's unlisted
            // prefix-00004; then p00 stays the largest part, so its earliest prefixes 00001 and
            // 00002 go next.
            Assert.Equal(3, NativeCapture.FitToLimits(root, "native_capture.json", 0, long.MaxValue, raw - 2500, _ => { }));
            // The skip of root.Length + 7 removes the "/parts/" part of each path. notes.txt
            // survives, and so do both p01 prefixes.
            Assert.Equal(new[] { "p00/prefix-00003.step", "p01/notes.txt", "p01/prefix-00001.step", "p01/prefix-00002.step" },
                Directory.GetFiles(Path.Combine(root, "parts"), "*.*", SearchOption.AllDirectories).Where(f => !f.EndsWith("capture.json"))
                    .Select(f => f.Substring(root.Length + 7).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal));
            // p00's capture.json is rewritten so that it lists only the prefix that remains.
            Assert.Equal("{\"schema\":\"s\",\"checkpoints\":[{\"step_path\":\"prefix-00003.step\"}]}",
                Json.Parse(File.ReadAllText(Path.Combine(root, "parts", "p00", "capture.json"))).WriteCompact());
        }
    }
}
