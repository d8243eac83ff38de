/*
 * Because the set is an IStateObserver, it can be handed to its monitors as their observer.
 * OnStateChanged then republishes each report as the mStateChanged event. Start, Stop and Dispose
 * walk the monitors in the order they were added.
 */
using System;
using System.Collections.Generic;

namespace IntelStateMonitor
{
    /// <summary>
    /// A named group of state monitors, started and stopped together; mStateChanged reports
    /// each change with the changed monitor as sender.
    /// </summary>
    public class StateMonitorSet : IStateObserver, IDisposable
    {
        private readonly string mName;
        private readonly List<StateMonitor> mStateMonitors = new List<StateMonitor>();

        public StateMonitorSet(string name)
        {
            mName = name;
        }

        public string Name
        {
            get { return mName; }
        }

        public IReadOnlyList<StateMonitor> StateMonitors
        {
            // The wrapper lets callers read the list but not change it, so monitors are added only
            // through AddStateMonitor.
            get { return mStateMonitors.AsReadOnly(); }
        }

        protected void AddStateMonitor(StateMonitor stateMonitor)
        {
            mStateMonitors.Add(stateMonitor);
        }

        public event EventHandler mStateChanged;
        public void OnStateChanged(StateMonitor stateMonitor)
        {
            // The handler is copied first so that an unsubscribe on another thread between the
            // check and the call cannot make the call null. Handlers always receive null as their
            // event arguments.
            var handler = mStateChanged;
            if (handler != null)
                handler(stateMonitor, null);
        }

        public void Start()
        {
            foreach (var stateMonitor in mStateMonitors)
                stateMonitor.Start();
        }

        public void Stop()
        {
            foreach (var stateMonitor in mStateMonitors)
                stateMonitor.Stop();
        }

        /// <summary>
        /// Stops every monitor before disposing it.
        /// </summary>
        public void Dispose()
        {
            // Stopping first means no monitor is still running when it is disposed.
            Stop();
            foreach (var stateMonitor in mStateMonitors)
                stateMonitor.Dispose();
        }
    }
}
