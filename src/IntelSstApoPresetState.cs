/*
 * Exposes the registry preset selection as a StateMonitor whose literals are the preset names and
 * whose value is the name index. Names and the starting index are read in the base constructor
 * call, so construction throws ApoRegistryMonitorException when the values are missing. Starting
 * and stopping this monitor starts and stops the registry thread.
 */
namespace BraroTix
{
    using Log;
    using IntelStateMonitor;

    internal class IntelSstApoPresetState : StateMonitor
    {
        private const string loggerSource = "IntelSstApoPresetState";

        private readonly ILogger mLogger;
        private readonly ApoRegistryMonitor mRegistryMonitor;

        public IntelSstApoPresetState(ILogger logger, IStateObserver observer, ApoRegistryMonitor registryMonitor)
            : base("IntelSstApoPresetState", registryMonitor.GetApoPresetLiterals(), observer, registryMonitor.GetCurrentApoPresetIndex())
        {
            mLogger = logger;
            mRegistryMonitor = registryMonitor;
            mRegistryMonitor.mRegistryChanged += ApoPresetIndexOnChanged;
            mRegistryMonitor.mErrorOccurred += OnErrorOccurred;
        }

        private void log(Level level, string entry)
        {
            if (mLogger != null)
                mLogger.Log(loggerSource, level, entry);
        }

        /// <summary>
        /// Runs on the registry monitoring thread. It rereads the index, which also refreshes the
        /// names if the literal string changed.
        /// </summary>
        private void ApoPresetIndexOnChanged(object sender, System.EventArgs eventArgs)
        {
            var newStateValue = mRegistryMonitor.GetCurrentApoPresetIndex();
            SetCurrentStateValue(newStateValue);
            log(Level.INFO, "Preset changed to index(" + CurrentStateValue + "):(" + CurrentStateValueLiteral + ")");
        }

        /// <summary>
        /// Logs a fixed message; the exception carried in the event args is not logged.
        /// </summary>
        private void OnErrorOccurred(object sender, System.IO.ErrorEventArgs errorEventArgs)
        {
            log(Level.ERROR, "Error occurred in the ApoRegistryMonitor class");
        }

        protected override void OnMonitorStart()
        {
            mRegistryMonitor.Start();
        }

        protected override void OnMonitorStop()
        {
            mRegistryMonitor.Stop();
        }
    }
}
