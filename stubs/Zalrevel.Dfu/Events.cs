// Stand-in for the Zalrevel.Dfu library: its log messages.
using System;
using Zalrevel.Dfu.EventArgs;

namespace Zalrevel.Dfu
{
    public static class Events
    {
        public static event EventHandler<DfuMessageReceivedEventArgs> DfuMessageReceived;

        internal static void OnDfuMessageReceived(object sender, DfuMessageReceivedEventArgs e) => DfuMessageReceived?.Invoke(sender, e);
    }
}
