namespace Solrivel.Recorder.Core
{
    /// <summary>The window a session records, from the `screen` object of `start`.</summary>
    internal sealed class ScreenTarget
    {
        /// <summary>A fixed window handle; 0 lets the window be looked up.</summary>
        public long Hwnd;
        public int ProcessId;
        public string TitleContains;
        public bool ClientAreaOnly;

        /// <summary>A copy of this target fixed on the given window.</summary>
        public ScreenTarget WithHwnd(long hwnd)
        {
            return new ScreenTarget
            {
                Hwnd = hwnd, ProcessId = ProcessId, TitleContains = TitleContains, ClientAreaOnly = ClientAreaOnly
            };
        }
    }
}
