/*
 * Tests the journal-cohort decision functions and the record formats. The decision tests set up an
 * owner, an "sw" row and a member row with chosen liveness and check which process blocks a
 * cohort, whether a journal path names a given leaf, how restore and finalize choose their action
 * from the current journal value and kind, and the refusal text. The record tests write each
 * record kind and parse it back, checking that long filetimes, unset fields and role or kind
 * checks survive the round trip, and that malformed JSON is refused with JournalCohortError.
 */
using System;
using System.Collections.Generic;
using ElveVel.Executor.Core;
using Xunit;
using static ElveVel.Executor.Core.JournalCohort;

namespace ElveVel.Executor.Tests
{
    public class JournalCohortDecisionTests
    {
        /// <summary>
        /// CreationFiletime is pid*100, so pids 10, 20 and 30 carry filetimes 1000, 2000 and 3000,
        /// as the expected messages show.
        /// </summary>
        private static CohortIdentity Id(int pid) => new CohortIdentity { Pid = pid, CreationFiletime = pid * 100L };

        // Pid 10 is the owner, 20 an "sw" row, 30 a member row; a null liveness makes the probe throw.
        [Theory]
        [InlineData(CohortLiveness.Absent, CohortLiveness.Absent, CohortLiveness.Absent, null)]
        [InlineData(CohortLiveness.Running, CohortLiveness.Absent, CohortLiveness.Absent, "the cohort's owner process (pid 10, creation filetime 1000) is still running")]
        [InlineData(CohortLiveness.Absent, CohortLiveness.Unavailable, CohortLiveness.Absent, "the cohort's SolidWorks process (pid 20, creation filetime 2000) could not be proven dead")]
        [InlineData(CohortLiveness.Absent, CohortLiveness.Absent, CohortLiveness.Running, "the cohort's member process (pid 30,")]
        [InlineData(null, CohortLiveness.Absent, CohortLiveness.Absent, "the owner identity (pid 10, creation filetime 1000) could not be probed: probe failed")]
        public void ActiveCohortBlockerNamesTheFirstLiveOrUnprovenProcess(
            CohortLiveness? owner, CohortLiveness? sw, CohortLiveness? member, string expected)
        {
            // Keyed by pid; the probe lambda looks each identity up here and throws when the entry
            // is null.
            var liveness = new Dictionary<int, CohortLiveness?> { { 10, owner }, { 20, sw }, { 30, member } };
            var rows = new[]
            {
                new CohortMemberRow { Kind = "sw", Identity = Id(20) },
                new CohortMemberRow { Kind = "member", Identity = Id(30), JournalDir = @"C:\j\m30" },
            };
            // The owner comes from the baseline and the sw and member processes from the rows;
            // each case makes one probe Running, Unavailable or throwing and expects the message
            // for that process, and all Absent gives no blocker.
            string blocker = ActiveCohortBlocker(new CohortBaseline { Owner = Id(10) }, rows,
                identity => liveness[identity.Pid] ?? throw new InvalidOperationException("probe failed"));
            // StartsWith lets the member case check only the prefix up to its pid.
            if (expected == null) Assert.Null(blocker);
            else Assert.StartsWith(expected, blocker);
        }

        [Theory]
        [InlineData("  D:\\Temp\\JOURNAL-ME  ", "journal-me", true)]  // trimmed, case-insensitive suffix
        [InlineData("D:\\Temp\\journal-me\\x", "journal-me", false)]  // must be the trailing leaf
        [InlineData(null, "journal-me", false)]
        public void NamesJournalMatchesTheTrailingLeaf(string current, string leaf, bool expected)
        {
            Assert.Equal(expected, NamesJournal(current, leaf));
        }

        [Theory]
        [InlineData(@"C:\j\journal-me", RestoreAction.AlreadyOriginal)]     // the original wins over a leaf match
        [InlineData(@"C:\tmp\Journal-Me", RestoreAction.RestoreOriginal)]
        [InlineData(@"C:\tmp\journal-other", RestoreAction.LeaveForMember)]
        [InlineData(@"C:\operator\edit", RestoreAction.RefuseUnrecognized)]
        public void RestoreDecisionRestoresOnlyItsOwnJournal(string current, RestoreAction expected)
        {
            // Arguments are the current value, the original value, this job's leaf and the other
            // members' leaves; an exact original wins, then this leaf in any case, then a member
            // leaf, else refusal.
            Assert.Equal(expected, RestoreDecision(current, @"C:\j\journal-me", "journal-me", new[] { "journal-other" }));
        }

        [Theory]
        [InlineData(@"C:\orig", "REG_SZ", "live owner", FinalizeAction.Refuse)]         // a blocker refuses first
        [InlineData(@"C:\orig", "REG_SZ", null, FinalizeAction.VerifyThenFinalize)]
        [InlineData(@"C:\orig", "REG_EXPAND_SZ", null, FinalizeAction.Refuse)]          // same value, wrong kind
        [InlineData(@"C:\tmp\journal-m1", "REG_SZ", null, FinalizeAction.RestoreThenFinalize)]
        [InlineData(@"C:\elsewhere", "REG_SZ", null, FinalizeAction.Refuse)]
        public void FinalizeDecisionVerifiesOrRestoresOnlyKnownValues(string current, string kind, string blocker, FinalizeAction expected)
        {
            // Arguments are the current value and kind, the original value and kind, the member
            // leaves and the blocker; a value ending in a member leaf is restored before
            // finalizing, and a value that is neither the original nor a member's is refused.
            Assert.Equal(expected, FinalizeDecision(current, kind, @"C:\orig", "REG_SZ", new[] { "journal-m1" }, blocker));
            if (expected != FinalizeAction.Refuse) return;
            // The refusal prose is the blocker itself, or else names the value found (a null kind prints "?").
            string refusal = FinalizeRefusal(current, null, @"C:\orig", "REG_SZ", blocker);
            if (blocker != null) Assert.Equal(blocker, refusal);
            else Assert.StartsWith("the SolidWorks journal setting is \"" + current + "\" (kind ?)", refusal);
        }
    }

    public class JournalCohortRecordTests
    {
        // Above 2^53, so a filetime that went through a double would lose its low digits.
        private const long Filetime = 133512345678901237L;

        [Fact]
        public void RecordsRoundTripThroughTheirWrittenForm()
        {
            // Owner and runner share the large filetime, so each record below is checked for an
            // exact long round trip.
            var owner = new CohortIdentity { Pid = 4242, CreationFiletime = Filetime };
            var baseline = ParseBaseline(WriteBaseline(new CohortBaseline
            {
                Version = 1, OriginalValue = @"C:\SW\journal", OriginalKind = "REG_SZ", Owner = owner, CohortKey = null, CreatedUtc = "2026-01-01T00:00:00Z",
            }));
            Assert.Equal(@"C:\SW\journal", baseline.OriginalValue);
            Assert.Equal("REG_SZ", baseline.OriginalKind);
            Assert.Equal(Filetime, baseline.Owner.CreationFiletime);
            // A null CohortKey is read back as an empty string, and MayJoin refuses that empty
            // key.
            Assert.Equal("", baseline.CohortKey);
            Assert.False(MayJoin(baseline, ""));

            // The digest is 64 lowercase hex characters and is reused as CohortKeySha256 in both
            // intents.
            string digest = CohortKeyDigest("cohort-a");
            Assert.Matches("^[0-9a-f]{64}$", digest);
            var intent = ParseIntent(WriteIntent(new CohortIntent { Version = 1, CohortKeySha256 = digest, Runner = owner, JobName = "capture" }));
            Assert.True(IntentMatches(intent, digest, new CohortIdentity { Pid = 4242, CreationFiletime = Filetime }, "capture"));
            // One tick off on the creation filetime fails the match, so a process with the same
            // pid but a different start time is not taken for the runner.
            Assert.False(IntentMatches(intent, digest, new CohortIdentity { Pid = 4242, CreationFiletime = Filetime - 1 }, "capture"));
            // CreatedUtc was never set and comes back as an empty string rather than null.
            Assert.Equal("", intent.CreatedUtc);

            var worker = new CohortIdentity { Pid = 7, CreationFiletime = 9 };
            var launch = ParseLaunchIntent(WriteLaunchIntent(new WorkerLaunchIntent
            {
                Version = 1, CohortKeySha256 = digest, Runner = owner, Worker = worker, Role = "finalize", PreFinalizerDrainedUtc = "t1",
            }));
            Assert.Equal("t1", launch.PreFinalizerDrainedUtc);
            Assert.True(LaunchIntentMatches(launch, digest, owner, worker, "finalize"));
            // The role is part of the match: the same record fails for role "worker".
            Assert.False(LaunchIntentMatches(launch, digest, owner, worker, "worker"));

            string memberLine = WriteMemberRow(new CohortMemberRow { Kind = "member", Identity = owner, JournalDir = @"D:\j\m1" });
            // A member row must fit on one line, even with a backslash path in it.
            Assert.DoesNotContain("\n", memberLine);
            var member = ParseMemberRow(memberLine);
            Assert.Equal(@"D:\j\m1", member.JournalDir);
            Assert.Equal(Filetime, member.Identity.CreationFiletime);
            var sw = ParseMemberRow(WriteMemberRow(new CohortMemberRow { Kind = "sw", Identity = worker, JournalDir = "ignored" }));
            Assert.Equal("sw", sw.Kind);
            // An "sw" row does not keep its journal directory, so it reads back null.
            Assert.Null(sw.JournalDir);
        }

        /// <summary>
        /// creation_filetime is a string here; the malformed cases reuse this owner so each differs
        /// from a well-formed record in the field its comment names.
        /// </summary>
        private const string Owner = "\"owner\":{\"pid\":5,\"creation_filetime\":\"77\"}";

        [Theory]
        [InlineData("baseline", "not json")]
        [InlineData("baseline", "[1]")]                                                              // not an object
        [InlineData("baseline", "{\"version\":2,\"original\":\"x\",\"original_kind\":\"k\"," + Owner + "}")]  // unknown version
        [InlineData("baseline", "{\"version\":0,\"original\":\"x\",\"original_kind\":\"k\"," + Owner + "}")]  // non-positive version
        [InlineData("baseline", "{\"version\":1,\"original_kind\":\"k\"," + Owner + "}")]                     // no original
        [InlineData("baseline", "{\"version\":1,\"original\":\"x\",\"original_kind\":\"k\",\"owner\":{\"pid\":5,\"creation_filetime\":77}}")]   // filetime as a number
        [InlineData("baseline", "{\"version\":1,\"original\":\"x\",\"original_kind\":\"k\",\"owner\":{\"pid\":3000000000,\"creation_filetime\":\"77\"}}")] // pid beyond int
        [InlineData("baseline", "{\"version\":1,\"original\":\"x\",\"original_kind\":\"k\",\"owner\":{\"pid\":5,\"creation_filetime\":\"0\"}}")] // zero filetime
        [InlineData("intent", "{\"version\":1,\"cohort_key_sha256\":\"d\",\"runner\":{\"pid\":5,\"creation_filetime\":\"77\"}}")]            // no job name
        [InlineData("launch", "{\"version\":1,\"cohort_key_sha256\":\"d\",\"runner\":{\"pid\":5,\"creation_filetime\":\"77\"},\"worker\":{\"pid\":6,\"creation_filetime\":\"78\"},\"role\":\"boss\"}")] // unknown role
        [InlineData("member", "{\"kind\":\"runner\",\"pid\":5,\"creation_filetime\":\"77\"}")]    // unknown row kind
        public void MalformedRecordsAreRefused(string record, string text)
        {
            Action parse;
            // Picks the parser for the record named in the data; the member parser is the default
            // branch.
            switch (record)
            {
                case "baseline": parse = () => ParseBaseline(text); break;
                case "intent": parse = () => ParseIntent(text); break;
                case "launch": parse = () => ParseLaunchIntent(text); break;
                default: parse = () => ParseMemberRow(text); break;
            }
            // Assert.Throws demands exactly JournalCohortError, so any other exception type from a
            // parser fails the test.
            Assert.Throws<JournalCohortError>(parse);
        }
    }
}
