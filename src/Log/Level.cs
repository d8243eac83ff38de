namespace Log
{
    /// <summary>
    /// Severity of a log entry.
    /// </summary>
    public enum Level
    {
        INFO,
        WARNING,
        ERROR
    }
}
