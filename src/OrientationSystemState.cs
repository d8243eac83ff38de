/*
 * Tracks device orientation as a time-filtered state whose value is the SimpleOrientation number,
 * which indexes the literal array built in the constructor. Starting the monitor launches a thread
 * that polls for the default orientation sensor. Once the sensor is found, its change events
 * update the state. Stopping signals the poll thread, waits for it, and detaches the sensor event.
 */
namespace BraroTix
{
    using Log;
    using IntelStateMonitor;
    using System.Threading;
    using Windows.Devices.Sensors;

    public class OrientationSystemState : TimeFilteredStateMonitor
    {
        public const int SensorScanLoopMsPeriod = 3000;
        public const uint SensorScanLoopIterationNb = 10;

        private const string loggerSource = "OrientationSystemState";
        /// <summary>
        /// Belongs to the instance, so one instance's stop or dispose never touches another
        /// instance's polling.
        /// </summary>
        private readonly AutoResetEvent mStopEvent = new AutoResetEvent(false);
        private SimpleOrientationSensor mSimpleSensor;
        private Thread mThread;
        private ILogger mLogger;
        private bool mDisposed;

        /// <summary>
        /// The literal array follows SimpleOrientation's numeric order, NotRotated 0 through
        /// Facedown 5, so casting a reading to uint selects its literal.
        /// </summary>
        public OrientationSystemState(ILogger logger, IStateObserver observer)
            : base(
                 "DeviceOrientation",
                 new string[] { SimpleOrientation.NotRotated.ToString(),
                                SimpleOrientation.Rotated90DegreesCounterclockwise.ToString(),
                                SimpleOrientation.Rotated180DegreesCounterclockwise.ToString(),
                                SimpleOrientation.Rotated270DegreesCounterclockwise.ToString(),
                                SimpleOrientation.Faceup.ToString(),
                                SimpleOrientation.Facedown.ToString() },
                 observer,
                 (uint)SimpleOrientation.NotRotated
             )
        {
            mLogger = logger;
        }


        /// <summary>
        /// Creates a new poll thread on each start; OnTimeFilteredMonitorStop clears mThread after
        /// joining the previous one.
        /// </summary>
        protected override void OnTimeFilteredMonitorStart()
        {
            mThread = new Thread(InstantiateSensorHandler);
            mThread.Start();
        }

        protected override void OnTimeFilteredMonitorStop()
        {
            // wait for the sensor detection thread to terminate
            if (mThread != null)
            {
                // signal the thread to stop waiting for the sensor to be ready
                mStopEvent.Set();
                mThread.Join();
                // Reset after Join because, if the poll thread had already finished, Set left the
                // event signalled. Without the reset, the next start's thread would stop after its
                // first try.
                mStopEvent.Reset();
            }

            mThread = null;
            // Detached so the stopped monitor gets no more changes and a restart attaches it once.
            if (mSimpleSensor != null)
                mSimpleSensor.OrientationChanged -= SimpleOrientationChanged;
            mSimpleSensor = null;
        }

        private void log(Level level, string entry)
        {
            if (mLogger != null)
                mLogger.Log(loggerSource, level, entry);
        }

        /// <summary>
        /// Tries up to SensorScanLoopIterationNb times, SensorScanLoopMsPeriod apart, so at most 10
        /// tries over about 30 seconds. A try succeeds when a sensor exists and both attaching the
        /// handler and reading the first orientation succeed. Success breaks out of the loop
        /// without waiting.
        /// </summary>
        private void InstantiateSensorHandler()
        {
            log(Level.INFO, "Polling sensor interface...");

            uint i = 0;

            for (; i < SensorScanLoopIterationNb; i++)
            {
                mSimpleSensor = SimpleOrientationSensor.GetDefault();

                if (mSimpleSensor != null)
                {
                    try
                    {
                        mSimpleSensor.OrientationChanged += SimpleOrientationChanged;
                        SetCurrentStateValue((uint)mSimpleSensor.GetCurrentOrientation());
                        log(Level.INFO, "Sensor interface ready after " + (i + 1) + " try/tries");
                        break;
                    }
                    catch (System.Exception e)
                    {
                        // detached again, so the retry does not attach the handler a second time
                        mSimpleSensor.OrientationChanged -= SimpleOrientationChanged;
                        log(Level.INFO, "Ignoring exception when configuring Sensor interface: " + e.ToString());
                    }
                }

                // Waits between tries and also checks for a stop; a true result means the stop
                // event was set.
                if (mStopEvent.WaitOne(SensorScanLoopMsPeriod))
                {
                    log(Level.WARNING, "Stopping sensor interface polling");
                    // counts the try that this stop ends, as the loop's own increment would
                    i++;
                    break;
                }
            }

            // mSimpleSensor stays set if the last try found a sensor but configuring it threw, so
            // this warning covers only the case where no sensor was returned. After a stop during
            // the first wait, i is 1; after all tries, i is 10.
            if (mSimpleSensor == null)
                log(Level.WARNING, "Sensor interface not found after " + i + " tries");
        }

        /// <summary>
        /// The reported orientation's enum value is used directly as the state index.
        /// </summary>
        private void SimpleOrientationChanged(SimpleOrientationSensor sender, SimpleOrientationSensorOrientationChangedEventArgs args)
        {
            SetCurrentStateValue((uint)args.Orientation);
        }

        /// <summary>
        /// Disposes the stop event once, then lets the base class finish. The base call sits inside
        /// the mDisposed guard, so repeated calls never reach it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!mDisposed)
            {
                if (disposing)
                {
                    mStopEvent.Dispose();
                }

                mDisposed = true;
                base.Dispose(disposing);
            }
        }
    }
}
