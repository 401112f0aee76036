using EvleDor.Core.Ai.Meetings;

namespace EvleDor.Core.Model
{
    /// <summary>
    /// Decodes audio files that are not WAV into mono PCM for the transcription pipeline.
    /// </summary>
    public interface IAudioDecoder
    {
        bool CanDecode(string audioPath);

        PcmAudio Decode(string audioPath);
    }
}
