using System.Threading;
using System.Threading.Tasks;

namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>Mono audio as floating-point samples at a known rate.</summary>
    public sealed class PcmAudio
    {
        public PcmAudio(float[] samples, int rate)
        {
            Samples = samples ?? new float[0];
            Rate = rate;
        }

        /// <summary>One channel, each sample in roughly -1..1.</summary>
        public float[] Samples { get; }

        /// <summary>Sample rate in Hz.</summary>
        public int Rate { get; }

        /// <summary>Length in seconds; zero when the rate is not positive.</summary>
        public double DurationSec
        {
            get { return Rate > 0 ? Samples.Length / (double)Rate : 0; }
        }
    }

    /// <summary>One piece of audio sent to a cloud speech service, as WAV bytes.</summary>
    public sealed class CloudSpeechRequest
    {
        public byte[] WavBytes { get; set; }
    }

    /// <summary>A cloud speech service that turns a WAV request into timed segments.</summary>
    public interface ICloudSpeechClient
    {
        Task<EngineChunkResult> RecognizeAsync(CloudSpeechRequest request, CancellationToken ct);
    }

    /// <summary>
    /// An engine that transcribes one chunk at a time. A failure comes back as a failed
    /// <see cref="EngineChunkResult"/>; cancellation is thrown.
    /// </summary>
    public interface ITranscriptionEngine
    {
        EngineInfo Info { get; }

        Task<EngineChunkResult> TranscribeChunkAsync(AudioChunk chunk, CancellationToken ct);
    }
}
