using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Meetings;

namespace EvleDor.Core.Ai.MeetingsShell
{
    /// <summary>
    /// Turns one media file into recording parts inside a meeting folder. The production
    /// converter is <see cref="RecorderMediaConverter"/>.
    /// </summary>
    public interface IMediaConverter
    {
        Task<MediaConvertResult> ConvertAsync(string source, string meetingDir, CancellationToken ct);
    }

    /// <summary>
    /// The line-based channel to the recording helper: lines it writes arrive on
    /// <see cref="Line"/>, and <see cref="Exited"/> fires when it stops.
    /// </summary>
    public interface IRecorderLink
    {
        event Action<string> Line;

        event Action Exited;

        /// <summary>Starts the helper if it is not running; false when it cannot be started.</summary>
        bool EnsureStarted();

        /// <summary>Sends one line to the helper.</summary>
        void Send(string line);
    }

    /// <summary>
    /// The speech and summary engines the meeting room uses, chosen at record time. The
    /// production implementation is <see cref="ShellEngines"/>.
    /// </summary>
    public interface IShellEngines
    {
        LocalModelState LocalModel { get; }

        /// <summary>Size of the local model download; zero where nothing can be installed.</summary>
        long LocalModelBytes { get; }

        /// <summary>The local model's name, attribution and licence; empty where unknown.</summary>
        string LocalModelCredit { get; }

        /// <summary>The wizard's engine as a service name, or "" where the wizard shares none.</summary>
        string WizardServiceName { get; }

        /// <summary>The live speech engine, or null where none can be built.</summary>
        SpeechEngineChoice CreateSpeech();

        /// <summary>The summary engine, or null where none is set up.</summary>
        SummaryEngineChoice CreateSummary();

        IReadOnlyList<string> Glossary();

        Task<LocalDownloadResult> DownloadLocalModelAsync(IProgress<int> progress, CancellationToken ct);

        /// <summary>Null when the wizard shares nothing that could be checked; otherwise the probe's answer.</summary>
        Task<string> ProbeWizardSpeechAsync(CancellationToken ct);
    }
}
