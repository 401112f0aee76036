using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// Карт-гейт цикла агента: перехватывает вызовы инструментов до и после выполнения.
    /// </summary>
    public interface IAgentCardGate
    {
        /// <summary>Обрабатывает ли гейт данный инструмент.</summary>
        bool Handles(AgentTool tool);

        /// <summary>
        /// Перед вызовом: дождаться решения пользователя (Approve или Deny).
        /// </summary>
        Task<GateOutcome> OnCall(AgentCallContext ctx, CancellationToken ct);

        /// <summary>
        /// После чтения: карточки по прочитанным файлам.
        /// </summary>
        Task<IReadOnlyList<CardDto>> AfterRead(AgentCallContext ctx, CancellationToken ct);

        /// <summary>
        /// На границе хода: карточки, накопленные за ход.
        /// </summary>
        Task<IReadOnlyList<CardDto>> OnTurnEnd(AgentCallContext ctx, CancellationToken ct);
    }
}
