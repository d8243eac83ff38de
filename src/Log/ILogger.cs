namespace Log
{
    /// <summary>
    /// Receives the log entries of the monitors; the library's caller hands it in.
    /// </summary>
    public interface ILogger
    {
        void Log(string source, Level level, string entry);
    }
}
