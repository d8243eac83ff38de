using System;

namespace IntelStateMonitor
{
    /// <summary>
    /// A named state whose value indexes its literals; the observer is told only when the value
    /// really changes.
    /// </summary>
    public abstract class StateMonitor : IDisposable
    {
        private readonly string mName;
        private readonly string[] mStateValueLiterals;
        private readonly IStateObserver mObserver;
        private readonly object mStateLock = new object();
        private uint mCurrentStateValue;
        private bool mStarted;

        protected StateMonitor(string name, string[] stateValueLiterals, IStateObserver observer, uint initialStateValue)
        {
            mName = name;
            mStateValueLiterals = stateValueLiterals;
            mObserver = observer;
            mCurrentStateValue = initialStateValue;
        }

        public string Name
        {
            get { return mName; }
        }

        public uint CurrentStateValue
        {
            get { return mCurrentStateValue; }
        }

        public string CurrentStateValueLiteral
        {
            get { return mStateValueLiterals[mCurrentStateValue]; }
        }

        protected virtual void SetCurrentStateValue(uint value)
        {
            lock (mStateLock)
            {
                if (value == mCurrentStateValue)
                    return;
                mCurrentStateValue = value;
            }
            if (mObserver != null)
                mObserver.OnStateChanged(this);
        }

        /// <summary>
        /// Calls OnMonitorStart once; further calls do nothing until Stop.
        /// </summary>
        public void Start()
        {
            if (mStarted)
                return;
            mStarted = true;
            OnMonitorStart();
        }

        public void Stop()
        {
            if (!mStarted)
                return;
            mStarted = false;
            OnMonitorStop();
        }

        protected abstract void OnMonitorStart();
        protected abstract void OnMonitorStop();

        /// <summary>
        /// Does not stop the monitor; its owner stops it first.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
