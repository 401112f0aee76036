namespace EvleDor.Core.Ai.Agent.Revit
{
    /// <summary>
    /// Оценка стоимости действия по числу файлов.
    /// </summary>
    public interface ITrialCost
    {
        /// <summary>
        /// Trial uses one run of the action over fileCount files will cost.
        /// </summary>
        int PlannedUses(string actionId, int fileCount);
    }
}
