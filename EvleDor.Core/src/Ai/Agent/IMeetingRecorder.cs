namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// Запись встречи.
    /// </summary>
    public interface IMeetingRecorder
    {
        /// <summary>Запись доступна.</summary>
        bool Available { get; }

        /// <summary>Начать запись встречи.</summary>
        System.Threading.Tasks.Task<EvleDor.Core.Contracts.Result<string>> Start(string title, System.Threading.CancellationToken ct);
    }
}
