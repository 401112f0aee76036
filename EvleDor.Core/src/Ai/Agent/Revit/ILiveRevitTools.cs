using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Agent.Revit
{
    /// <summary>
    /// Живой Revit: IRevitTools поверх соединения с Revit.
    /// </summary>
    public interface ILiveRevitTools : IRevitTools, IRevitConnection
    {
        /// <summary>Является ли файл по пути DWG.</summary>
        bool? IsDwg(string path);
    }
}
