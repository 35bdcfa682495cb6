/*
 * Runs a check that returns a bool and sends either a false result or any thrown exception to
 * onFail; the extended object is ignored, so these can be called from anywhere.
 */
using System;
using System.Threading.Tasks;

namespace Zalrevel.Helpers
{
    public static class ObjectExtensions
    {
        public static void Try(this object _, Func<bool> toBeAsserted, Action<Exception> onFail = null)
        {
            try
            {
                // A false result becomes an exception so that both kinds of failure reach the same
                // handler.
                if (!toBeAsserted.Invoke())
                    throw new Exception("Operation failed");
            }
            catch (Exception ex)
            {
                // If onFail is null, the failure is swallowed; an exception thrown by onFail
                // itself escapes.
                onFail?.Invoke(ex);
            }
        }

        public static async Task TryAsync(this object _, Func<Task<bool>> toBeAsserted, Action<Exception> onFail = null)
        {
            try
            {
                // Exceptions from the delegate or from its awaited task are caught here too.
                if (!await toBeAsserted.Invoke())
                    throw new Exception("Operation failed");
            }
            catch (Exception ex)
            {
                onFail?.Invoke(ex);
            }
        }
    }
}
