using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;
using TaskCompletionSource = Zalrevel.Helpers.TaskCompletionSource;

namespace ShockLink.Tests.Helpers
{
    [Collection("Serial")]
    public class LoggingAndTaskTests
    {
        private class Item : BindableObject
        {
            public bool Changed { get; private set; }
            public int Count { get => GetValue(0); set => Changed = SetValue(value); }
        }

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
                Console.SetOut(console);
            }

            Assert.DoesNotContain("dropped line", output.ToString());
            Assert.Contains("written line", output.ToString());
        }

        [Fact]
        public async Task WithTimeoutInMsThrowsOnTimeout()
        {
            var tcs = new TaskCompletionSource();
            await Assert.ThrowsAsync<TimeoutException>(() => tcs.Task.WithTimeoutInMs(10));
            Assert.False(tcs.Task.IsDone());

            tcs.TrySetCompleted();
            Assert.True(await tcs.Task.WithTimeoutInMs(1000));
        }

        [Fact]
        public void SetValueReportsAndRaisesOnlyChanges()
        {
            var item = new Item();
            var raised = 0;
            item.PropertyChanged += (sender, e) => raised++;

            item.Count = 3;
            Assert.True(item.Changed);
            item.Count = 3;
            Assert.False(item.Changed);
            Assert.Equal(3, item.Count);
            Assert.Equal(1, raised);
        }
    }
}
