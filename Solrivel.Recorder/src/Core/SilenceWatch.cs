namespace Solrivel.Recorder.Core
{
    /// <summary>
    /// Names a stretch of media time in which no source delivered real sound: once after a
    /// minute and once after five. Sound heard again starts the count over.
    /// </summary>
    internal sealed class SilenceWatch
    {
        public const long FirstMs = 60000;
        public const long SecondMs = 300000;

        private long _lastHeardMs;
        private bool _firstNamed, _secondNamed;

        public SilenceWatch(long startMediaMs) { _lastHeardMs = startMediaMs; }

        public void Heard(long mediaMs)
        {
            if (mediaMs > _lastHeardMs) _lastHeardMs = mediaMs;
            _firstNamed = _secondNamed = false;
        }

        /// <summary>The state to name now, or null.</summary>
        public string Check(long nowMediaMs)
        {
            long quiet = nowMediaMs - _lastHeardMs;
            if (quiet >= SecondMs && !_secondNamed)
            {
                _firstNamed = _secondNamed = true;
                return "no-audio-5min";
            }
            if (quiet >= FirstMs && !_firstNamed)
            {
                _firstNamed = true;
                return "no-audio-1min";
            }
            return null;
        }
    }
}
