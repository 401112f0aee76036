using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Pane;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace Solrivel.Desktop
{
    /// <summary>
    /// What the assistant pane gets from the desktop: the open project, the Revit plane and its
    /// licence answer, the engine store, links and the clipboard, engine setup (with the reason
    /// it was asked for), and the meeting recorder.
    /// </summary>
    internal sealed class DesktopPaneHost : IPaneHost, IMeetingRecorderHost, IMeetingProjectHost, IEngineSetupReasonHost
    {
        private readonly DesktopRevitService _revit;
        private readonly Action<string> _openEngineSetup;
        private readonly Func<IMeetingRecorder> _recorder;
        private readonly KnownProject _project;
        private readonly Dispatcher _ui;

        public DesktopPaneHost(DesktopRevitService revit, IEngineStore engines, Action<string> openEngineSetup,
                               Func<IMeetingRecorder> recorder, KnownProject project, Dispatcher ui)
        {
            _revit = revit;
            Engines = engines;
            _openEngineSetup = openEngineSetup;
            _recorder = recorder;
            _project = project;
            _ui = ui;
        }

        public string Surface { get { return "desktop"; } }

        /// <summary>On the desktop the open project's folder is the model folder.</summary>
        public string ModelFolder { get { return _project?.Folder; } }

        /// <summary>The panel page is drawn in the panel's own (dark) colours.</summary>
        public string Theme { get { return CaptionColors.Panel.Dark ? "dark" : "light"; } }

        public bool DesktopAppRunning { get { return true; } }

        public IRevitTools Revit { get { return _revit.Tools; } }

        public ILicenseStatus License { get { return _revit.License; } }

        public ISolrivelTelemetry Telemetry { get { return null; } }

        public IClock Clock { get; } = new SystemClock();

        public IEngineStore Engines { get; }

        /// <summary>Null for a scripted run, which records nothing.</summary>
        public IMeetingRecorder Recorder { get { return _recorder?.Invoke(); } }

        public string MeetingsRoot { get { return MeetingTools.DefaultMeetingsRoot(); } }

        public string MeetingsProjectId { get { return _project?.Id; } }

        public void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
            catch (Exception e) { VsLog.Exception("DesktopPaneHost.OpenUrl", e); }
        }

        public void CopyToClipboard(string text)
        {
            // The clipboard belongs to the UI thread; the pane calls from its own.
            _ui.BeginInvoke(new Action(() =>
            {
                try { Clipboard.SetText(text ?? ""); }
                catch (Exception e) { VsLog.Exception("DesktopPaneHost.CopyToClipboard", e); }
            }));
        }

        public Result<Unit> OpenEngineSetup()
        {
            return OpenEngineSetup("");
        }

        public Result<Unit> OpenEngineSetup(string setupReason)
        {
            _openEngineSetup(setupReason ?? "");
            return Result.Success();
        }
    }
}
