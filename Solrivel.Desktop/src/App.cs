using System;
using System.Collections.Generic;
using System.Windows;
using EvleDor.Core.Ai.MeetingsShell;
using EvleDor.Core.Ai.Wizard;

namespace Solrivel.Desktop
{
    /// <summary>The desktop's start: the one window, and the process ends when it closes.</summary>
    internal sealed class App : Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            StartOptions opt = Parse(args);
            // The application exists before the window, so the window's pack URIs resolve.
            var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.Run(new MainWindow(opt));
        }

        /// <summary>
        /// The flags the app is started with. Unknown arguments are skipped, and a flag in last
        /// position reads its value as "". A recording's title is handed on through
        /// <see cref="RecordRequest"/>, which the window takes once it is active.
        /// </summary>
        internal static StartOptions Parse(IList<string> args)
        {
            var opt = new StartOptions { Model = ModelLaunchArgs.Parse(args) };
            string title = null;
            for (int i = 0; i < args.Count; i++)
            {
                string next = i + 1 < args.Count ? args[i + 1] : "";
                switch (args[i])
                {
                    case "--project": opt.Project = next; i++; break;
                    case "--reason": opt.Reason = next; i++; break;
                    case "--connect-engine": opt.ConnectEngine = true; break;
                    case DesktopAppRecorder.RecordArg: opt.Record = true; break;
                    case DesktopAppRecorder.TitleArg: title = next; i++; break;
                }
            }
            if (opt.Record) RecordRequest.Write(title);
            return opt;
        }
    }
}
