using System;

namespace EvleDor.Core.Ai.Wizard
{
    /// <summary>
    /// The bounds on wizard network work: the key check and the model list each get a
    /// deadline, so a reply that never arrives cannot hold up the caller.
    /// </summary>
    public sealed class WizardTimeouts
    {
        /// <summary>
        /// Public fields so a test can shorten each deadline independently; both default to 30
        /// seconds.
        /// </summary>
        public TimeSpan Check = TimeSpan.FromSeconds(30);
        public TimeSpan Models = TimeSpan.FromSeconds(30);
    }
}
