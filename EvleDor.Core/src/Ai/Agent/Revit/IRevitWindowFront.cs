using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Agent.Revit
{
    /// <summary>
    /// Вывод окна Revit на передний план.
    /// </summary>
    public interface IRevitWindowFront
    {
        /// <summary>
        /// Returns whether the window was actually brought forward.
        /// </summary>
        bool BringRevitToFront();
    }

    /// <summary>
    /// Оценка стоимости действия по файлам.
    /// </summary>
    public interface ITrialCostByFiles
    {
        /// <summary>
        /// Null means no estimate for this action and these files.
        /// </summary>
        int? PlannedUses(string actionId, IReadOnlyList<string> paths);
    }
}
