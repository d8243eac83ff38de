/*
 * These tests run the APO preset monitor against a temporary registry key. The key holds a
 * semicolon-separated list of preset names and a numeric index, and each test seeds it through
 * TemporaryRegistry before reading or writing it. The tests check what the set reports, what the
 * logger records, and how a bare ApoRegistryMonitor reads values, rejects bad ones and stops. The
 * shared System collection makes these tests run one at a time on a single registry folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using IntelStateMonitor;
using Microsoft.Win32;
using Xunit;

namespace BraroTix.Tests
{
    [Collection("System")]
    public class ApoPresetTests
    {
        /// <summary>
        /// Writes the index again until the change is seen, since the monitoring thread arms its
        /// watch only a moment after Start.
        /// </summary>
        private static bool WriteIndexUntil(int index, Func<bool> changeSeen)
        {
            // Each try waits inside changeSeen, which is 500 ms in every caller, so twenty tries
            // bound the wait to about ten seconds.
            for (int i = 0; i < 20; i++)
            {
                TemporaryRegistry.Write(key => key.SetValue("ApoPresetIndex", index));
                if (changeSeen())
                    return true;
            }
            return false;
        }

        [Fact]
        public void PresetFollowsTheRegistryIndex()
        {
            // The names read as Undefined, Music, Movie, Voice, with the empty entry dropped. Raw
            // index 1 becomes value 2, which is Movie, as asserted below.
            TemporaryRegistry.WriteValues("Music; Movie;;Voice", 1);
            var logger = new ListLogger();
            var changes = new BlockingCollection<string>();
            string literal = null;
            using (var set = new SystemStateMonitorSet(logger))
            {
                var preset = set.StateMonitors.Single(m => m.Name == "IntelSstApoPresetState");
                Assert.Equal("Movie", preset.CurrentStateValueLiteral);
                set.mStateChanged += (sender, e) =>
                {
                    if (sender == preset)
                        changes.Add(((StateMonitor)sender).CurrentStateValueLiteral);
                };
                set.Start();

                // Raw index 2 becomes value 3, which is Voice; the log line below names it as
                // index(3).
                Assert.True(WriteIndexUntil(2, () => changes.TryTake(out literal, 500)));
                Assert.Equal("Voice", literal);
                Assert.True(logger.WaitFor("INFO IntelSstApoPresetState Preset changed to index(3):(Voice)"));

                // past the list
                Assert.True(WriteIndexUntil(3, () => changes.TryTake(out literal, 500)));
                // Raw index 3 becomes value 4, which is past the four names, so the preset reads
                // Undefined.
                Assert.Equal("Undefined", literal);
            }
        }

        [Fact]
        public void RegistryMonitorReadsTheValuesAndRejectsMissingOrMistypedOnes()
        {
            // All whitespace is removed and empty entries are dropped, so " Pop Rock" becomes
            // PopRock. Undefined is put first, which shifts raw index 0 to value 1.
            TemporaryRegistry.WriteValues(" Pop Rock;\tJazz ;;", 0);
            var monitor = new ApoRegistryMonitor();
            Assert.Equal(new[] { "Undefined", "PopRock", "Jazz" }, monitor.GetApoPresetLiterals());
            Assert.Equal(1u, monitor.GetCurrentApoPresetIndex());

            // An index stored as a string is rejected even when it holds a number.
            TemporaryRegistry.Write(key => key.SetValue("ApoPresetIndex", "1"));
            Assert.Throws<ApoRegistryMonitorException>(() => monitor.GetCurrentApoPresetIndex());
            TemporaryRegistry.Write(key => key.DeleteValue("ApoPresetLiterals"));
            Assert.Throws<ApoRegistryMonitorException>(() => monitor.GetApoPresetLiterals());

            monitor.Dispose();
            // A disposed monitor cannot be started again.
            Assert.Throws<ObjectDisposedException>(() => monitor.Start());
        }

        [Fact]
        public void MissingKeyEndsTheMonitoringThreadWithAnErrorAndSkipsThePresetInANewSet()
        {
            TemporaryRegistry.WriteValues("Music;Movie", 0);
            var logger = new ListLogger();
            using (var set = new SystemStateMonitorSet(logger))
            {
                // The key is deleted after the set was built, so the preset monitor exists, but
                // its monitoring thread fails once started and logs an error.
                Registry.LocalMachine.DeleteSubKeyTree(TemporaryRegistry.SettingsKeyPath);
                set.Start();
                Assert.True(logger.WaitFor("ERROR IntelSstApoPresetState Error occurred in the ApoRegistryMonitor class"));
            }

            // A set built while the key is missing leaves the preset out. With a 50 ms timeout
            // WaitFor checks only once, so the warning must already be logged when construction
            // ends.
            using (var set = new SystemStateMonitorSet(logger))
            {
                Assert.DoesNotContain(set.StateMonitors, m => m.Name == "IntelSstApoPresetState");
                Assert.True(logger.WaitFor("WARNING SystemStateMonitorSet Skipping IntelSstApoPresetState : Could not open registry key "
                    + TemporaryRegistry.SettingsKeyPath, 50));
            }
        }

        [Fact]
        public void StopReturnsPromptlyAndASecondCycleStillReportsChanges()
        {
            TemporaryRegistry.WriteValues("Music;Movie", 0);
            using (var monitor = new ApoRegistryMonitor())
            {
                var changed = new AutoResetEvent(false);
                monitor.mRegistryChanged += (sender, e) => changed.Set();
                // Running two Start/Stop cycles on the same monitor shows that after Stop it can
                // start again and still report registry writes.
                for (int cycle = 0; cycle < 2; cycle++)
                {
                    monitor.Start();
                    Assert.True(WriteIndexUntil(cycle, () => changed.WaitOne(500)));
                    var stopwatch = Stopwatch.StartNew();
                    monitor.Stop();
                    // Stop has to return within one second of being called.
                    Assert.InRange(stopwatch.ElapsedMilliseconds, 0, 1000);
                }
            }
        }
    }
}
