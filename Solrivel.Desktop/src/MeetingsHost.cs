using System;
using System.IO;
using System.Linq;
using System.Windows;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Meetings.Workspace;
using EvleDor.Core.Ai.MeetingsShell;

namespace Solrivel.Desktop
{
    /// <summary>
    /// The shell page's meetings: the meeting store, the recorder beside the app (recording and
    /// media import), the speech settings and the engines, joined in a
    /// <see cref="MeetingsShellController"/> that answers the page's <c>meetings.*</c> verbs.
    /// </summary>
    internal sealed class MeetingsHost : IDisposable
    {
        /// <summary>The recorder the build puts beside the app.</summary>
        public static string RecorderExe
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Solrivel.Recorder.exe"); }
        }

        private readonly IRecorderLink _link;

        /// <param name="link">Null: the recorder beside the app.</param>
        /// <param name="engines">Null: the speech settings and the engine setup's store.</param>
        /// <param name="utcNow">Null: the system clock.</param>
        /// <param name="configure">Sets the room's project callbacks after the defaults.</param>
        public MeetingsHost(Window owner, Action<string> post, IEngineStore store, IRecorderLink link,
                            IShellEngines engines, Func<DateTime> utcNow, Action<ShellOptions> configure)
        {
            var meetings = new MeetingStore(MeetingTools.DefaultMeetingsRoot());
            var speech = new SpeechSettingsStore(StoragePaths.LocalRoot);
            _link = link ?? new RecorderLink(RecorderExe, meetings.Root);
            var options = new ShellOptions
            {
                Converter = new RecorderMediaConverter(RecorderExe),
                PickMedia = () => owner.Dispatcher.Invoke(() => PickMedia(owner)),
            };
            configure?.Invoke(options);
            Controller = new MeetingsShellController(meetings, _link, engines ?? new ShellEngines(speech, store, RecorderExe),
                speech, post, utcNow, options);
            Controller.Start();
        }

        public MeetingsShellController Controller { get; }

        public void Handle(string json)
        {
            Controller.Handle(json);
        }

        /// <summary>The open project moved: the room's home is sent again.</summary>
        public void ProjectChanged()
        {
            Controller.ProjectChanged();
        }

        /// <summary>Which audio or video file to import; empty when nothing was picked.</summary>
        private static string PickMedia(Window owner)
        {
            string patterns = string.Join(";", MediaImportFormats.Extensions.Select(e => "*" + e));
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = patterns + "|" + patterns, CheckFileExists = true };
            return dialog.ShowDialog(owner) == true ? dialog.FileName : "";
        }

        public void Dispose()
        {
            Controller.Dispose();
            // Closing the recorder's input ends it, keeping what it recorded.
            (_link as IDisposable)?.Dispose();
        }
    }
}
