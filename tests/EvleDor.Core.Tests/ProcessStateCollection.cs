using Xunit;

namespace EvleDor.Core.Tests
{
    /// <summary>
    /// Tests that set process-wide state (static path overrides, environment variables such as
    /// SOLRIVEL_DATA_ROOT) run one at a time in this collection.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class ProcessStateCollection
    {
        public const string Name = "Process state";
    }
}
