/*
 * Starts the recorder process. A first argument of `convert` hands off to the media import;
 * otherwise it builds a RecorderEnvironment from the real audio devices, window capture, encoder
 * and file system, and runs a RecorderHost that reads commands from stdin and writes events to
 * stdout. When the WAV variable is set, both audio lanes play that file instead of live capture.
 * Power suspend and resume are passed on to whatever session the host's controller holds at that
 * moment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Solrivel.Recorder.Audio;
using Solrivel.Recorder.Core;
using Solrivel.Recorder.Devices;
using Solrivel.Recorder.Protocol;
using Solrivel.Recorder.Screen;

namespace Solrivel.Recorder
{
    /// <summary>
    /// The recorder's start. `convert &lt;media&gt; &lt;meeting folder&gt;` imports a media file;
    /// otherwise the process is the desktop's recorder: one JSON command per line on stdin, one
    /// event per line on stdout (UTF-8 without BOM both ways), diagnostics on stderr.
    /// `--root &lt;folder&gt;` is the default meetings root.
    /// </summary>
    internal static class Program
    {
        /// <summary>A WAV file the stand-in plays in place of the microphone and the loopback device.</summary>
        public const string WavVariable = "SOLRIVEL_RECORDER_WAV";

        [MTAThread]
        private static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "convert") return MediaImport.Run(args, Console.Out, Console.Error);

            var utf8 = new UTF8Encoding(false);
            // Detecting a byte order mark lets input that starts with one still be read correctly.
            var input = new StreamReader(Console.OpenStandardInput(), utf8, true);
            var output = new StreamWriter(Console.OpenStandardOutput(), utf8);
            var clock = new StopwatchClock();
            DeviceWatcher.Instance.EnsureRegistered();

            string wav = Environment.GetEnvironmentVariable(WavVariable);
            // When set, the mic and the loopback share this factory, so each lane gets its own
            // WavPcmSource on the same file and the loopback's pid goes unused.
            Func<IPcmSource> wavSource = string.IsNullOrEmpty(wav) ? null : (Func<IPcmSource>)(() => new WavPcmSource(wav, clock));
            var env = new RecorderEnvironment
            {
                Clock = clock,
                OpenFile = p => new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete),
                CreateMic = () => new ResilientPcmSource(wavSource ?? (() => new MicSource(clock)), true, false),
                CreateLoopback = pid => new ResilientPcmSource(wavSource ?? (() => new ProcessLoopbackSource(clock, pid)), false, true),
                ResolveWindow = WindowOwnership.Resolve,
                CreateGrabber = GrabberSelector.Create,
                CreateEncoder = (p, w, h) => new MfH264Encoder(p, w, h),
                WindowStateOf = WindowOwnership.StateOf,
                WindowViewOf = WindowOwnership.ViewOf,
                FreeBytes = d => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(d))).AvailableFreeSpace,
                IsProcessAlive = IsAlive,
                ProcessStartKey = ProcessInfo.StartKey,
            };

            var host = new RecorderHost(input, output, env, RootFrom(args), useTimer: true);
            // The session is read on each event, so a suspend or resume with no session running is
            // ignored.
            SystemEvents.PowerModeChanged += (s, e) =>
            {
                RecorderSession session = host.Controller.Session;
                if (session == null) return;
                if (e.Mode == PowerModes.Suspend) session.OnSuspend();
                else if (e.Mode == PowerModes.Resume) session.OnResumeFromSleep();
            };
            return host.Run();
        }

        private static string RootFrom(string[] args)
        {
            // Stopping at i + 1 < args.Length means a trailing "--root" with no folder is ignored
            // and the default is used; the first complete "--root" wins.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--root") return Path.GetFullPath(args[i + 1]);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Garvavel", "solrivel", "meetings");
        }

        private static bool IsAlive(int pid)
        {
            // GetProcessById throws ArgumentException when no process has the pid; the Process it
            // returns is disposed at once.
            try { using (Process.GetProcessById(pid)) return true; }
            catch (ArgumentException) { return false; }
        }
    }
}
