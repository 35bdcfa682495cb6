namespace Zalrevel.Helpers.Logging
{
    /// <summary>
    /// Ordered: a category set to a level writes the lines of that level and of the levels before it.
    /// Full also writes Trace lines.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warn,
        Info,
        Full
    }
}
