/*
 * Checks that a category's log level filters lines: with HelpersTest set to Warn, an Info line is
 * dropped and a Warn line reaches the console, which is captured here by redirecting Console.Out.
 */
using System;
using System.IO;
using Xunit;
using Zalrevel.Helpers.Logging;

namespace ShockLink.Tests.Helpers
{
    [Collection("Serial")]
    public class LoggingTests
    {
        [Fact]
        public void LogLineIsWrittenOrDroppedByItsCategoryLevel()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Flags.SetFlag("HelpersTest", LogLevel.Warn);
                Logger.Info("dropped line", "HelpersTest");
                Logger.Warn("written line", "HelpersTest");
            }
            finally
            {
                // Restoring in finally keeps later tests off this writer.
                Console.SetOut(console);
            }

            Assert.DoesNotContain("dropped line", output.ToString());
            Assert.Contains("written line", output.ToString());
        }
    }
}
