/*
 * Bundles the engine setup and store with the model advice and keyless saving built from them.
 * CreateReal builds setup and store over one shared HTTP transport, an HttpClientTransport unless
 * one is given, and first registers any sign-in token source with EngineSignIn.
 */
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Wizard
{
    public sealed class WizardEngines
    {
        public IEngineSetup Setup { get; }       public IEngineStore Store { get; }
        public IWizardModelAdvice Advice { get; }
        public IKeylessEngineSave Keyless { get; }
        private WizardEngines(IEngineSetup setup, IEngineStore store)
        {
            Setup = setup; Store = store; Advice = RecommendationsModelAdvice.For(setup); Keyless = new StoreKeylessSave(store);
        }
        public static WizardEngines CreateReal(IHttpTransport transport = null, ITokenSource signIn = null)
        {
            if (signIn != null) EngineSignIn.Register(signIn);
            IHttpTransport t = transport ?? new HttpClientTransport();
            return new WizardEngines(new EngineSetup(t), new EngineStore(t));
        }
    }
}
