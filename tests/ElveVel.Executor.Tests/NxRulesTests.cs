/*
 * Tests two NX rules with injected inputs in place of a real registry or clock: discovering
 * installs from registry keys, and the watchdog that turns silence in a run's progress into a hung
 * error. Discovery gets its file-existence check and version reader as delegates, so the test
 * decides which paths exist and what version each reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using Xunit;

namespace ElveVel.Executor.Tests
{
    public class NxRulesTests
    {
        /// <summary>
        /// Builds a registry key whose only value is UGII_BASE_DIR, the install folder that
        /// discovery resolves from.
        /// </summary>
        private static NxRegistryKey Key(string name, string baseDir)
        {
            return new NxRegistryKey(name, new Dictionary<string, string> { { "UGII_BASE_DIR", baseDir } });
        }

        [Fact]
        public void DiscoveryKeepsRealInstallsAndPicksTheNewestQualified()
        {
            // The version lookup holds only the two ugraf.exe paths under real install folders.
            var versions = new Dictionary<string, string>
            {
                { @"C:\NX2606\NXBIN\ugraf.exe", "2606.1.0.1" },
                { @"C:\NX2604\NXBIN\ugraf.exe", "2604.5.0.7002" },
            };
            var installs = NxDiscovery.Discover(
                new[] { Key("NX2604", @"C:\NX2604\"), Key("NX2606", @"C:\NX2606"), Key("Ghost", @"C:\Nothing"), Key("Dup", @"C:\NX2606\") },
                path => !path.StartsWith(@"C:\Nothing"),
                path => versions[path]);
            Assert.Equal(new[] { "Dup", "NX2604" }, installs.Select(i => i.Key).OrderBy(k => k));
            // Dup is the default because 2606.1.0.1 is newer than 2604.5.0.7002.
            Assert.Equal("Dup", NxDiscovery.Default(installs).Key);
            Assert.Null(NxDiscovery.Refusal(installs));
        }

        [Fact]
        public void WatchdogDeclaresHungAfterSilenceAndHonoursLongCalls()
        {
            var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The watchdog allows 10 seconds of silence, counted from start.
            var watchdog = new NxWatchdog(start, 10);
            var progress = new NxProgress();
            Assert.Null(watchdog.Check(start.AddSeconds(9), progress));
            // Exactly 10 seconds of silence is already hung, while 9 is not.
            Assert.Equal(NxErrorKinds.Hung, watchdog.Check(start.AddSeconds(10), progress).ErrorKind);
            // The long_call event asks for 30.2 seconds of allowance.
            progress.Events.Add((JsonValue.Object)Json.Parse("{\"event\":\"long_call\",\"allow_seconds\":30.2}"));
            Assert.Null(watchdog.Check(start.AddSeconds(11), progress));
            // 41 s is still quiet and 42 s is hung. This rules out counting 10 + 30.2 from start,
            // which would fail at 40.2 s.
            Assert.Null(watchdog.Check(start.AddSeconds(41), progress));
            Assert.NotNull(watchdog.Check(start.AddSeconds(42), progress));
            // The hung message quotes the long_call event's fields.
            Assert.Contains("event=long_call allow_seconds=30.2", watchdog.Check(start.AddSeconds(42), progress).Message);
        }
    }
}
