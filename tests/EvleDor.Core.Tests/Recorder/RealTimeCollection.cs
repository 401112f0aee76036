using Xunit;

namespace EvleDor.Core.Tests.Recorder
{
    /// <summary>
    /// Recordings that play a WAV in real time and measure what landed: they run alone, after
    /// the parallel tests, so no other test's load drops the stand-in's sound.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class RealTimeCollection
    {
        public const string Name = "Real-time recording";
    }
}
