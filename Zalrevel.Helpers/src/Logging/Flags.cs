using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Zalrevel.Helpers.Logging
{
    /// <summary>
    /// The level written per category; a line without category, or of a category never set, is
    /// written up to Info.
    /// </summary>
    public static class Flags
    {
        private const LogLevel DefaultLevel = LogLevel.Info;
        private static readonly ConcurrentDictionary<string, LogLevel> Levels = new ConcurrentDictionary<string, LogLevel>();

        public static void SetFlags(IDictionary<string, LogLevel> flags)
        {
            foreach (var flag in flags) SetFlag(flag.Key, flag.Value);
        }

        public static void SetFlag(string category, LogLevel level) => Levels[category] = level;

        internal static bool IsWritten(string category, LogLevel level)
            => level <= (category != null && Levels.TryGetValue(category, out var categoryLevel) ? categoryLevel : DefaultLevel);
    }
}
