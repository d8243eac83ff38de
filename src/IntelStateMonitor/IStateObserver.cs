namespace IntelStateMonitor
{
    /// <summary>
    /// Told by a state monitor each time its state value changes.
    /// </summary>
    public interface IStateObserver
    {
        void OnStateChanged(StateMonitor stateMonitor);
    }
}
