using Solrivel.Recorder.Core;

namespace Solrivel.Recorder.Screen
{
    /// Picks the way a window's pixels are taken for the screen lane.
    internal static class GrabberSelector
    {
        /// Why the last grabber was chosen; the `started` event carries it.
        public static string LastNote;

        /// Windows Graphics Capture (WgcGrabber) is not part of this build (see the README), so
        /// the window is taken by PrintWindow.
        public static IScreenGrabber Create(ScreenTarget t)
        {
            LastNote = "wgc-not-built";
            return new PrintWindowGrabber(t);
        }
    }
}
