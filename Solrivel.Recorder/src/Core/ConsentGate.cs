using System.Collections.Generic;

namespace Solrivel.Recorder.Core
{
    /// <summary>
    /// The reminder that the meeting is recorded, as the operator answered it. A grant is for one
    /// session, is used up by the start it allows, and lapses after <see cref="MaxAgeMs"/>.
    /// </summary>
    internal sealed class ConsentGate
    {
        /// <summary>The age past which a grant no longer allows a start (the `ready` event's consentMaxAgeMs).</summary>
        public const long MaxAgeMs = 600000;

        /// <summary>The consent sentences the operator can be shown: recorded locally, or sent to the cloud.</summary>
        private static readonly string[] Sentences = { "local", "cloud" };

        private readonly IClock _clock;
        private readonly Dictionary<string, Answer> _grants = new Dictionary<string, Answer>();
        private readonly object _lock = new object();

        public ConsentGate(IClock clock) { _clock = clock; }

        public static bool IsSentence(string s)
        {
            return s != null && System.Array.IndexOf(Sentences, s) >= 0;
        }

        /// <summary>
        /// Records the answer for a session. Only a reminder that was shown and accepted grants;
        /// any other answer withdraws an earlier grant for the session.
        /// </summary>
        public bool Grant(string session, bool shown, bool accepted, string sentence)
        {
            lock (_lock)
            {
                _grants.Remove(session);
                if (!shown || !accepted) return false;
                _grants[session] = new Answer { Sentence = sentence, AtMs = _clock.MonotonicMs };
                return true;
            }
        }

        /// <summary>Uses up the session's grant; false when there is none or it has lapsed.</summary>
        public bool TryConsume(string session, out string sentence)
        {
            sentence = null;
            lock (_lock)
            {
                if (!_grants.TryGetValue(session, out Answer g)) return false;
                _grants.Remove(session);
                if (_clock.MonotonicMs - g.AtMs > MaxAgeMs) return false;
                sentence = g.Sentence;
                return true;
            }
        }

        private sealed class Answer
        {
            public string Sentence;
            public long AtMs;
        }
    }
}
