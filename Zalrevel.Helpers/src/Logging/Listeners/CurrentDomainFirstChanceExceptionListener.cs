/*
 * Logs every first-chance exception in the current AppDomain, including ones caught later, through
 * Logger.Error without a category.
 */
using System;

namespace Zalrevel.Helpers.Logging.Listeners
{
    public static class CurrentDomainFirstChanceExceptionListener
    {
        private static bool _isListening;

        public static void StartListening()
        {
            // Repeat calls return here and add no second handler, so no exception is logged twice.
            if (_isListening) return;
            _isListening = true;
            AppDomain.CurrentDomain.FirstChanceException += (sender, e) => Logger.Error($"First chance exception: {e.Exception.GetType().Name}: {e.Exception.Message}");
        }
    }
}
