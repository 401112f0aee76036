using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// Проект, в который сохраняются записи встреч.
    /// Null - проект не заведён: запись встреч недоступна.
    /// </summary>
    public interface IMeetingProjectHost
    {
        /// <summary>
        /// Null means no project is set up, and meeting recording is unavailable.
        /// </summary>
        string MeetingsProjectId { get; }
    }
}
