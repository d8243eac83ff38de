/*
 * Builds the system monitor set from an orientation monitor and a preset monitor, registering
 * itself as the observer of each. Each monitor is added in its own try block. A sensor API type
 * that fails to load, or a missing preset registry key, skips only that monitor and logs a
 * warning.
 */
namespace BraroTix
{
    using Log;
    using IntelStateMonitor;

    public class SystemStateMonitorSet : StateMonitorSet
    {
        private const string loggerSource = "SystemStateMonitorSet";

        private ILogger mLogger;

        public SystemStateMonitorSet(ILogger logger)
            : base("System")
        {
            mLogger = logger;
            try
            {
                AddStateMonitor(new OrientationSystemState(logger, this));
            }
            catch (System.TypeLoadException e)
            {
                log(Level.WARNING, "Skipping OrientationSystemState : " + e.Message);
            }
            try
            {
                // The default constructor argument makes the registry monitor read
                // HKEY_LOCAL_MACHINE.
                AddStateMonitor(new IntelSstApoPresetState(logger, this, new ApoRegistryMonitor()));
            }
            catch(ApoRegistryMonitorException e)
            {
                log(Level.WARNING, "Skipping IntelSstApoPresetState : " + e.Message);
            }
        }

        private void log(Level level, string entry)
        {
            if (mLogger != null)
                mLogger.Log(loggerSource, level, entry);
        }
    }
}
