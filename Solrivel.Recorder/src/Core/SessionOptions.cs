/*
 * Holds one session's start settings, filled by the controller's Start, which always sets Mic,
 * BitrateBps and ScreenFps; StallMs is never set there and keeps its 10000 default.
 */
using System.Linq;
using Solrivel.Recorder.Audio;
using Solrivel.Recorder.Protocol;
using Solrivel.Recorder.Screen;

namespace Solrivel.Recorder.Core
{
    /// <summary>Start options, from the `start` command.</summary>
    internal sealed class SessionOptions
    {
        public string SessionId;
        public string Title, Project;
        public int TargetPid;
        public ScreenTarget Screen;
        public string ConsentSentence;
        public bool Mic = true;
        public int BitrateBps = 16000;
        public int ScreenFps = 2;
        public long StallMs = 10000;
    }
}
