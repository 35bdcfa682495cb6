/*
 * Every logging method passes its level to Write. Write prints to the console only when
 * Flags.IsWritten accepts the category and level, stamping local time to the millisecond and
 * printing a null category as "-".
 */
using System;
using System.Runtime.CompilerServices;

namespace Zalrevel.Helpers.Logging
{
    /// <summary>
    /// Writes to the console the lines that Flags lets through for their category.
    /// </summary>
    public static class Logger
    {
        public static void Trace(string message, string category = null) => Write(LogLevel.Full, message, category);

        public static void Info(string message, string category = null) => Write(LogLevel.Info, message, category);

        public static void Warn(string message, string category = null) => Write(LogLevel.Warn, message, category);

        public static void Error(string message, string category = null) => Write(LogLevel.Error, message, category);

        public static void Error(Exception exception, string category = null) => Write(LogLevel.Error, exception?.ToString(), category);

        /// <summary>
        /// label is never passed, so the compiler fills in the calling method's name: Warn gives
        /// "Warn " padded to five columns, while Error fills all five.
        /// </summary>
        private static void Write(LogLevel level, string message, string category, [CallerMemberName] string label = null)
        {
            if (!Flags.IsWritten(category, level)) return;
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {label,-5} [{category ?? "-"}] {message}");
        }
    }
}
