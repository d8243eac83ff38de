using System.Threading;

namespace IntelStateMonitor
{
    /// <summary>
    /// Passes a new state value on only once no other value has come for FilterMsPeriod, so
    /// short-lived values are never reported.
    /// </summary>
    public abstract class TimeFilteredStateMonitor : StateMonitor
    {
        public const int FilterMsPeriod = 500;

        private readonly object mFilterLock = new object();
        private Timer mFilterTimer;
        private uint mHeldStateValue;
        private bool mValueHeld;

        protected TimeFilteredStateMonitor(string name, string[] stateValueLiterals, IStateObserver observer, uint initialStateValue)
            : base(name, stateValueLiterals, observer, initialStateValue)
        {
            mFilterTimer = new Timer(OnFilterPeriodElapsed);
        }

        protected override void SetCurrentStateValue(uint value)
        {
            lock (mFilterLock)
            {
                // A disposed monitor drops values that a source still raises.
                if (mFilterTimer == null)
                    return;
                mHeldStateValue = value;
                mValueHeld = true;
                // Re-armed by each value, so only a value that lasts the whole period passes.
                mFilterTimer.Change(FilterMsPeriod, Timeout.Infinite);
            }
        }

        private void OnFilterPeriodElapsed(object state)
        {
            uint value;
            lock (mFilterLock)
            {
                if (!mValueHeld)
                    return;
                mValueHeld = false;
                value = mHeldStateValue;
            }
            base.SetCurrentStateValue(value);
        }

        protected override void OnMonitorStart()
        {
            OnTimeFilteredMonitorStart();
        }

        protected override void OnMonitorStop()
        {
            OnTimeFilteredMonitorStop();
            // drop the held value
            lock (mFilterLock)
            {
                mValueHeld = false;
                mFilterTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        protected abstract void OnTimeFilteredMonitorStart();
        protected abstract void OnTimeFilteredMonitorStop();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (mFilterLock)
                {
                    if (mFilterTimer != null)
                        mFilterTimer.Dispose();
                    mFilterTimer = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
