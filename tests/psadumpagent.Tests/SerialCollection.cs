using Xunit;

namespace psadumpagent.Tests
{
    /// <summary>
    /// Tests that share process-wide state (standard output, the starters' statics) run alone.
    /// </summary>
    [CollectionDefinition("Serial", DisableParallelization = true)]
    public class SerialCollection
    {
    }
}
