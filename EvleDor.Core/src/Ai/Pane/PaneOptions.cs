/*
 * Bundles the dependencies and timing settings handed to the pane. Delegates let the caller supply
 * how project memory is opened, how waits are performed and how index status is read. The four
 * time spans default to 2, 3, 45 and 1 seconds when left unset.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Pane
{
    public sealed class PaneOptions
    {
        public IToolCatalog Catalog { get; set; }
        public IRecoBudget Budget { get; set; }
        public IReadOnlyDictionary<string, ActionExecutor> Executors { get; set; }
        public IEnumerable<AgentTool> ExtraTools { get; set; }

        public Func<string, IProjectMemory> OpenMemory { get; set; }
        /// <summary>
        /// Delay takes a duration and a cancellation token, so a caller can substitute its own
        /// waiting, for example an instant one.
        /// </summary>
        public Func<TimeSpan, CancellationToken, Task> Delay { get; set; }

        /// <summary>
        /// IndexStatus receives a memory and a flag and returns a pair of a bool and a string
        /// array.
        /// </summary>
        public Func<IProjectMemory, bool, Tuple<bool, string[]>> IndexStatus { get; set; }

        public TimeSpan LicenseTimeout { get; set; } = TimeSpan.FromSeconds(2);
        public TimeSpan WaitingRevitAfter { get; set; } = TimeSpan.FromSeconds(3);
        public TimeSpan ScanTimeout { get; set; } = TimeSpan.FromSeconds(45);
        public TimeSpan IndexStatusInterval { get; set; } = TimeSpan.FromSeconds(1);
    }
}
