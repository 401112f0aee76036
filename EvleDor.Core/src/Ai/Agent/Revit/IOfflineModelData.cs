/*
 * Declares read-only access to a Revit model stored as an on-disk snapshot, with no live
 * connection. IOfflineModelSource reports availability, capture time, title, links and status;
 * IOfflineModelData returns the snapshot's rooms, areas, levels, sheets and schedules;
 * IOfflineSnapshotInfo describes the snapshot itself. Every asynchronous call returns a Result and
 * accepts a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Agent.Revit
{
    /// <summary>
    /// Модель из снапшота на диске.
    /// </summary>
    public interface IOfflineModelSource
    {
        /// <summary>Установлен и лежит снапшот.</summary>
        bool Available { get; }

        /// <summary>Момент снятия снапшота.</summary>
        System.DateTime? AsOfUtc { get; }

        /// <summary>Имя модели - для надписи на карте.</summary>
        string ModelTitle { get; }

        /// <summary>
        /// A failed scan comes back inside the Result, not as a bare list.
        /// </summary>
        Task<Result<System.Collections.Generic.IReadOnlyList<EvleDor.Core.Ai.Frozen.LinkInfo>>> ScanLinks(CancellationToken ct);

        Task<Result<string>> Status(CancellationToken ct);
    }

    /// <summary>DTO-сет снапшота.</summary>
    public interface IOfflineModelData
    {
        Task<Result<IReadOnlyList<OfflineRoom>>> Rooms(CancellationToken ct);
        Task<Result<IReadOnlyList<OfflineArea>>> Areas(CancellationToken ct);
        Task<Result<IReadOnlyList<OfflineLevel>>> Levels(CancellationToken ct);
        Task<Result<IReadOnlyList<OfflineSheet>>> Sheets(CancellationToken ct);
        Task<Result<IReadOnlyList<OfflineScheduleInfo>>> Schedules(CancellationToken ct);
        /// <summary>
        /// Only this member selects by a caller-supplied schedule name.
        /// </summary>
        Task<Result<OfflineScheduleTable>> ScheduleTable(string name, CancellationToken ct);
    }

    /// <summary>
    /// Сведения о снапшоте выбранной модели.
    /// </summary>
    public interface IOfflineSnapshotInfo
    {
        string Key { get; }
        string RevitVersion { get; }
        /// <summary>
        /// Section names are plain strings, not a typed enumeration.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<string> TruncatedSections { get; }
    }
}
