namespace EvleDor.Core.Ai.Agent.Revit
{
    /// <summary>
    /// Состояния связи с Revit.
    /// </summary>
    public enum RevitConnectionKind
    {
        /// <summary>
        /// The first five kinds describe a live link, checked in order of how far the connection
        /// got; Offline means working without Revit at all.
        /// </summary>
        PluginMissing,     // no companion plugin installed at all -> card.no_plugin
        RevitNotReachable, // plugin is installed, but Revit itself is not running / the channel is not open
        RevitBusy,         // Revit is open, the channel is up, but a command is already running (transport_busy)
        NoDocument,        // Revit is open, but no model is open in it
        Connected,         // alive, and a model is open
        /// <summary>
        /// Работаем без Revit.
        /// </summary>
        Offline
    }
}
