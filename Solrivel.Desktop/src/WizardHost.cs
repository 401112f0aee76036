using System;
using EvleDor.Core.Ai.Wizard;

namespace Solrivel.Desktop
{
    /// <summary>
    /// The wizard page's end in the window: the <see cref="WizardMachine"/> and the
    /// <see cref="WizardChannel"/> that carries the page's messages to it.
    /// </summary>
    internal sealed class WizardHost : IDisposable
    {
        private readonly WizardChannel _channel;

        public WizardHost(WizardMachine machine, WizardChannel channel)
        {
            Machine = machine;
            _channel = channel;
        }

        public WizardMachine Machine { get; }

        public void Handle(string json)
        {
            _channel.Handle(json);
        }

        public void Dispose()
        {
            // The channel lets go of the machine's events before the machine goes.
            _channel.Dispose();
            Machine.Dispose();
        }
    }
}
