/*
 * Sends exceptions from the process-wide unhandled-exception event to Logger.Error; a later
 * StartListening call returns without attaching another handler.
 */
using System;

namespace Zalrevel.Helpers.Logging.Listeners
{
    public static class CurrentDomainUnhandledExceptionListener
    {
        private static bool _isListening;

        public static void StartListening()
        {
            if (_isListening) return;
            _isListening = true;
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Logger.Error($"Unhandled exception: {e.ExceptionObject}");
        }
    }
}
