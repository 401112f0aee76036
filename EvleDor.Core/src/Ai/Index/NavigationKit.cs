using System.Collections.Generic;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Index
{
    /// <summary>The navigation tools, packaged for an external agent.</summary>
    public sealed class NavigationKit
    {
        private readonly Navigator _nav;

        /// <summary>
        /// Internal so the kit is only built through Open, which supplies the navigator.
        /// </summary>
        internal NavigationKit(Navigator nav)
        {
            _nav = nav;
        }

        /// <summary>The navigator's tool set. Build the agent with it, then call Attach.</summary>
        public List<AgentTool> Tools() => _nav.Tools();

        /// <summary>Attaches the agent built with the tools above.</summary>
        public void Attach(SolrivelAgent agent) => _nav.Attach(agent);

        /// <summary>Orders a tool set the way the navigator prefers.</summary>
        public static void Prefer(List<AgentTool> tools) => Navigator.Prefer(tools);

        /// <summary>Tool calls counted so far.</summary>
        public int ToolCalls => _nav.Ledger.ToolCalls;

        /// <summary>Opens the kit for a project's memory and folder.</summary>
        public static NavigationKit Open(IProjectMemory memory, string projectFolder) =>
            new NavigationKit(Navigator.For(memory, projectFolder, null));
    }
}
