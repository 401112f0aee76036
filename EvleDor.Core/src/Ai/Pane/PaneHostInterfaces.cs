using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Pane
{
    /// <summary>Optional host extra: the open model's identity, for the project-folder lookup.</summary>
    public interface IPaneModelIdentity
    {
        string ModelKey { get; }
        string ModelPath { get; }
    }

    /// <summary>Optional host extra: whether the open project is shared with a team.</summary>
    public interface ITeamProjectHost
    {
        bool SharedProject { get; }
    }

    /// <summary>Optional host extra: the title of the open document.</summary>
    public interface IDocumentTitleHost
    {
        string DocumentTitle { get; }
    }

    /// <summary>Optional host extra: opens a portfolio tool by its open id.</summary>
    public interface IToolOpenHost
    {
        Result<Unit> OpenTool(string openId);
    }

    /// <summary>Optional host extra: opens the issue-report form.</summary>
    public interface IIssueReportHost
    {
        Result<Unit> OpenIssueReport();
    }

    /// <summary>Optional host extra: the meeting recorder and where meetings are kept.</summary>
    public interface IMeetingRecorderHost
    {
        /// <summary>Null when the host cannot record.</summary>
        IMeetingRecorder Recorder { get; }
        string MeetingsRoot { get; }
    }

    /// <summary>Optional host extra: the host application's display name.</summary>
    public interface IHostAppNameHost
    {
        string HostAppName { get; }
    }

    /// <summary>Optional host extra: opens engine setup with the reason it was asked for.</summary>
    public interface IEngineSetupReasonHost
    {
        Result<Unit> OpenEngineSetup(string setupReason);
    }
}
