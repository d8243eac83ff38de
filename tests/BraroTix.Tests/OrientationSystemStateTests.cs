/*
 * These tests drive the device orientation monitor through the file-backed sensor. Each test
 * instance points SIMPLE_ORIENTATION_SENSOR_FILE at a fresh temporary path, writes orientation
 * names into that file, and watches the set's event and logger. The first test checks that a brief
 * orientation is filtered out while a lasting one is reported. The second checks that disposing a
 * set whose sensor file was never created ends the polling at once.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using IntelStateMonitor;
using Xunit;

namespace BraroTix.Tests
{
    [Collection("System")]
    public class OrientationSystemStateTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own file path.
        /// </summary>
        private readonly string mSensorFile = Path.Combine(Path.GetTempPath(), "orientation." + Guid.NewGuid());

        public OrientationSystemStateTests()
        {
            Environment.SetEnvironmentVariable("SIMPLE_ORIENTATION_SENSOR_FILE", mSensorFile);
        }

        [Fact]
        public void StateFollowsTheSensorOnlyOnceANewOrientationHasHeld()
        {
            File.WriteAllText(mSensorFile, "Rotated180DegreesCounterclockwise");
            var logger = new ListLogger();
            var changes = new BlockingCollection<string>();
            string literal;
            using (var set = new SystemStateMonitorSet(logger))
            {
                var orientation = set.StateMonitors.Single(m => m.Name == "DeviceOrientation");
                set.mStateChanged += (sender, e) =>
                {
                    if (sender == orientation)
                        changes.Add(((StateMonitor)sender).CurrentStateValueLiteral);
                };
                set.Start();
                // The orientation already in the file at Start arrives as the first change.
                Assert.True(changes.TryTake(out literal, 5000));
                Assert.Equal("Rotated180DegreesCounterclockwise", literal);
                Assert.True(logger.WaitFor("INFO OrientationSystemState Sensor interface ready after 1 try/tries"));

                // shorter than the filter period: never reported
                File.WriteAllText(mSensorFile, "Facedown");
                // Facedown lasts 250 ms, half of the 500 ms filter, before the old name returns,
                // so it is never passed on. The following 1000 ms sleep gives any report time to
                // arrive before the next take.
                Thread.Sleep(TimeFilteredStateMonitor.FilterMsPeriod / 2);
                File.WriteAllText(mSensorFile, "Rotated180DegreesCounterclockwise");
                Thread.Sleep(TimeFilteredStateMonitor.FilterMsPeriod * 2);

                File.WriteAllText(mSensorFile, "Faceup");
                // Faceup being the next change taken shows that the brief Facedown produced no
                // report.
                Assert.True(changes.TryTake(out literal, 5000));
                Assert.Equal("Faceup", literal);
                Assert.Equal("Faceup", orientation.CurrentStateValueLiteral);
            }
        }

        [Fact]
        public void StopEndsThePollingAtOnceAlsoInASetStartedAfterAnotherWasDisposed()
        {
            // The second run shows that a set built after another was disposed still stops its
            // polling promptly.
            for (int run = 0; run < 2; run++)
            {
                var logger = new ListLogger();
                // No sensor file is written here, so GetDefault returns null and the monitor keeps
                // polling for the sensor.
                var set = new SystemStateMonitorSet(logger);
                set.Start();
                Assert.True(logger.WaitFor("INFO OrientationSystemState Polling sensor interface..."));
                var stopwatch = Stopwatch.StartNew();
                set.Dispose();
                // Dispose must return within a third of the sensor scan period, so it cannot wait
                // out a full scan.
                Assert.InRange(stopwatch.ElapsedMilliseconds, 0, OrientationSystemState.SensorScanLoopMsPeriod / 3);
                Assert.True(logger.WaitFor("WARNING OrientationSystemState Stopping sensor interface polling", 50));
                Assert.True(logger.WaitFor("WARNING OrientationSystemState Sensor interface not found after 1 tries", 50));
            }
        }
    }
}
