/*
 * Sends the exceptions of faulted tasks that nothing observed, as TaskScheduler reports them, to
 * Logger.Error; a later StartListening call attaches no second handler.
 */
using System.Threading.Tasks;

namespace Zalrevel.Helpers.Logging.Listeners
{
    public static class TaskSchedulerUnobservedTaskExceptionListener
    {
        private static bool _isListening;

        public static void StartListening()
        {
            if (_isListening) return;
            _isListening = true;
            TaskScheduler.UnobservedTaskException += (sender, e) => Logger.Error($"Unobserved task exception: {e.Exception}");
        }
    }
}
