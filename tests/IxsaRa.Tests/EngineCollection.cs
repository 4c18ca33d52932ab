using Xunit;

namespace IxsaRa.Tests
{
    /// <summary>The engine stand-in is static (one player), so tests that step it never run in parallel.</summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection { }
}
