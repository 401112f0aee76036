using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>
    /// A cloud speech service as a transcription engine: each chunk goes out as one WAV request
    /// through the provider's client, and its timed segments come back chunk-relative.
    /// </summary>
    public sealed class CloudTranscriptionEngine : ITranscriptionEngine
    {
        private readonly ICloudSpeechClient _client;
        private readonly Func<bool> _cloudAllowed;

        /// <param name="cloudAllowed">Asked before every chunk, so nothing leaves the machine once
        /// the cloud is no longer allowed.</param>
        /// <param name="language">The language the client asks the service for; the client's own
        /// settings carry it on every request.</param>
        public CloudTranscriptionEngine(ICloudSpeechClient client, Func<bool> cloudAllowed, string name, string language)
        {
            _client = client;
            _cloudAllowed = cloudAllowed;
            Info = new EngineInfo { Name = name, Kind = EngineKind.Cloud };
        }

        public EngineInfo Info { get; }

        public async Task<EngineChunkResult> TranscribeChunkAsync(AudioChunk chunk, CancellationToken ct)
        {
            if (!_cloudAllowed()) return EngineChunkResult.Fail("cloud.not-enabled");
            ct.ThrowIfCancellationRequested();
            // The clients declare 16 kHz mono to the services, so the chunk is sent at that rate.
            PcmAudio audio = WavCodec.ToPipelineRate(new PcmAudio(chunk.Samples, chunk.Rate));
            var request = new CloudSpeechRequest { WavBytes = WavCodec.WriteMono16(audio.Samples, audio.Rate) };
            EngineChunkResult result = await _client.RecognizeAsync(request, ct).ConfigureAwait(false);
            // The client answers a cancel with a result; an engine throws it.
            if (!result.Ok) ct.ThrowIfCancellationRequested();
            return result;
        }
    }
}
