using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Agent.Revit
{
    /// <summary>
    /// Состояние соединения с Revit.
    /// </summary>
    public interface IRevitConnection
    {
        /// <summary>Результат последней пробы.</summary>
        RevitConnectionState Current { get; }

        /// <summary>Проверить соединение.</summary>
        Task<RevitConnectionState> Probe(CancellationToken ct);

        /// <summary>Изменение статуса.</summary>
        event System.Action<RevitConnectionState> Changed;
    }
}
