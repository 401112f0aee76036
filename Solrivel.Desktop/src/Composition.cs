using System;
using System.Windows.Threading;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Pane;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Setup;
using EvleDor.Core.Ai.Wizard;

namespace Solrivel.Desktop
{
    /// <summary>
    /// The window's services, built once: the Microsoft sign-in, the engines over one HTTP
    /// transport (the sign-in registered for engines that borrow its tokens), the Revit plane,
    /// and the wizard and pane sessions made over them.
    /// </summary>
    internal sealed class Composition : IDisposable
    {
        private readonly HttpClientTransport _transport = new HttpClientTransport();
        private readonly EntraAuth _auth = new EntraAuth();
        private readonly EntraTokenSource _tokens;
        private readonly WizardEngines _engines;
        private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

        /// <param name="scripted">A scripted run gets a quiet Revit plane: no bridge process.</param>
        public Composition(bool scripted)
        {
            _tokens = new EntraTokenSource(_auth);
            _engines = WizardEngines.CreateReal(_transport, _tokens);
            Revit = scripted ? DesktopRevitService.Quiet() : DesktopRevitService.Real();
        }

        public DesktopRevitService Revit { get; }

        /// <summary>The saved engine and its key; the provider the pane and meetings chat through.</summary>
        public IEngineStore Store { get { return _engines.Store; } }

        public WizardHost CreateWizard(Action<string> post, Action<string, string> hostAction,
                                       Func<nint> windowHandle, WizardOpenOptions open)
        {
            var door = new EntraAzureDoor(_auth, new AzureProvisioner(_transport, _tokens),
                new SubscriptionChooser(), windowHandle);
            var machine = new WizardMachine(_engines.Setup, _engines.Store, new WizardStateFile(), new SystemClock(),
                new TestLogWizardLog(), null, door, open, _engines.Advice, _engines.Keyless, new RegistryWizardFolders());
            machine.RevitConnected = () => Revit.IsConnected;
            return new WizardHost(machine, new WizardChannel(machine, post, null, hostAction));
        }

        /// <param name="recorder">The agent's meeting recorder; null for a scripted run.</param>
        public PaneController CreatePane(Action<string> post, Action<string> openEngineSetup,
                                         Func<IMeetingRecorder> recorder, KnownProject project)
        {
            var host = new DesktopPaneHost(Revit, Store, openEngineSetup, recorder, project, _ui);
            // The pane's texts are worded for the Revit panel; the desktop's own take their place
            // on the way to the page.
            return new PaneController(host, json => post(DesktopLicenseNotice.Rewrite(json)), new PaneOptions());
        }

        public void Dispose()
        {
            Revit.Dispose();
        }
    }
}
