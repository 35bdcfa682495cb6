// Stand-in for the Zalrevel.Dfu library: its event arguments.
using Zalrevel.Dfu.Enums;

namespace Zalrevel.Dfu.EventArgs
{
    public class DfuProgressChangedEventArgs : System.EventArgs
    {
        public DfuProgressChangedEventArgs(int progress) => Progress = progress;

        /// <summary>Percent, 0 to 100.</summary>
        public int Progress { get; }
    }

    public class DfuErrorEventArgs : System.EventArgs
    {
        public DfuErrorEventArgs(string message, int error)
        {
            Message = message;
            Error = error;
        }

        public string Message { get; }
        /// <summary>The GATT status of a failed request or lost link, the target's refusal code, or 0.</summary>
        public int Error { get; }
    }

    public class DfuMessageReceivedEventArgs : System.EventArgs
    {
        public DfuMessageReceivedEventArgs(DfuLogLevel logLevel, string message)
        {
            LogLevel = logLevel;
            Message = message;
        }

        public DfuLogLevel LogLevel { get; }
        public string Message { get; }
    }
}
