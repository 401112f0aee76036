/*
 * Enumerations for a window's status, its visibility and a recording session's phase.
 */
namespace Solrivel.Recorder.Core
{
    internal enum WindowState
    {
        Ok,
        Gone,
        Foreign,
    }

    internal enum WindowView
    {
        Visible,
        Minimised,
        Hidden,
        Covered,
    }

    internal enum SessionState { Recording, Paused, Stopped }
}
