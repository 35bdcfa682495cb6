/*
 * ILoggableObject is a marker interface with no members. Extension methods give any implementer
 * Trace, Info, Warn and Error. Each prefixes the message with the object's runtime type name and
 * hands it, with its category, to the matching Logger method.
 */
using System;

namespace Zalrevel.Helpers.Logging
{
    /// <summary>
    /// An object whose log lines start with its type name: this.Info("...", category).
    /// </summary>
    public interface ILoggableObject
    {
    }

    public static class LoggableObjectExtensions
    {
        public static void Trace(this ILoggableObject source, string message, string category = null) => Logger.Trace(Prefix(source, message), category);

        public static void Info(this ILoggableObject source, string message, string category = null) => Logger.Info(Prefix(source, message), category);

        public static void Warn(this ILoggableObject source, string message, string category = null) => Logger.Warn(Prefix(source, message), category);

        public static void Error(this ILoggableObject source, string message, string category = null) => Logger.Error(Prefix(source, message), category);

        /// <summary>
        /// A null exception gives a line that holds only the prefix, for example "Device: ".
        /// </summary>
        public static void Error(this ILoggableObject source, Exception exception, string category = null) => Logger.Error(Prefix(source, exception?.ToString()), category);

        /// <summary>
        /// A null source gives an empty name, so the line starts with ": ".
        /// </summary>
        private static string Prefix(ILoggableObject source, string message) => $"{source?.GetType().Name}: {message}";
    }
}
