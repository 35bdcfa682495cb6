// Stand-in for the Zalrevel.Dfu library: its states and log levels.
namespace Zalrevel.Dfu.Enums
{
    public enum DfuState
    {
        Unknown,
        Connecting,
        Starting,
        Uploading,
        Validating,
        Completed,
        Aborted,
        Error,
    }

    public enum DfuLogLevel
    {
        Verbose,
        Debug,
        Info,
        Application,
        Warning,
        Error,
    }
}
