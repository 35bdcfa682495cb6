using Xunit;

namespace ShockLink.Tests
{
    /// <summary>
    /// Tests that share process-wide state (Scanner.Instance, the app, the console) run one at a time.
    /// </summary>
    [CollectionDefinition("Serial", DisableParallelization = true)]
    public class SerialCollection
    {
    }
}
