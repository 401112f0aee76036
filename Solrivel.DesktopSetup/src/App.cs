using System;
using System.Windows;

namespace Solrivel.DesktopSetup
{
    /// <summary>The setup's start: one window, and the process ends when it closes.</summary>
    internal sealed class App : Application
    {
        [STAThread]
        public static void Main()
        {
            // The application exists before the window, so the window's pack URIs resolve.
            var app = new App();
            app.Run(new SetupWindow());
        }
    }
}
