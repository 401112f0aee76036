/*
 * Defines the display model the wizard hands out: WizardView gathers everything one screen shows,
 * including the current step and stage, the step list, input field, folder fields, project rows,
 * models, buttons, text boxes, error and message text, progress, link panel, card and help. The
 * smaller classes below are the element shapes it holds, mostly display text plus a value or flag.
 * ForPage and WithError return altered copies rather than changing the view. WizardZones maps a
 * button style string to a layout zone, and WizardVerbs holds the "wizard."-prefixed command names
 * along with a list of them.
 */
using System;
using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;
namespace EvleDor.Core.Ai.Wizard{
/// <summary>
///   A pure projection of the wizard's state: what to show. No I/O, no mutation.
/// </summary>
public sealed class WizardView
    {
        /// <summary>
        /// A freshly constructed view starts on the "engine" step.
        /// </summary>
        public string Step { get; set; } = "engine";
        public string Stage { get; set; } = "";
        public bool Busy { get; set; }
        public List<WizardStepItem> Steps { get; set; } = new List<WizardStepItem>();
        public bool NeedsKey { get; set; }
        /// <summary>
        /// The title line is pre-tagged with the role "title", so callers only need to fill in its
        /// text.
        /// </summary>
        public CardLine Title { get; set; } = new CardLine { Role = "title" };
        public List<CardLine> Lines { get; set; } = new List<CardLine>();
        /// <summary>
        /// Null means the screen shows no input field; Help, Progress, Link, Card, NameBox and
        /// TeamBox follow the same rule.
        /// </summary>
        public WizardField? Field { get; set; }
        public List<WizardFolderField> Folders { get; set; } = new List<WizardFolderField>();
        public List<WizardProjectRow> Projects { get; set; } = new List<WizardProjectRow>();
        public List<WizardModelItem> Models { get; set; } = new List<WizardModelItem>();
        public List<WizardButton> Buttons { get; set; } = new List<WizardButton>();
        public WizardTextBox? NameBox { get; set; }
        public WizardTextBox? TeamBox { get; set; }
        public string Error { get; set; } = "";
        public string MessageText { get; set; } = "";
        public WizardProgress? Progress { get; set; }
        public WizardLinkView? Link { get; set; }
        public CardDto? Card { get; set; }
        public WizardHelp? Help { get; set; }
        /// <summary>
        ///   The same view, one sentence per line — in its own lines, its help lines and its card lines.
        /// </summary>
        public WizardView ForPage()
        {
            // MemberwiseClone gives a shallow copy, so every list and object not replaced below is
            // still shared with this view.
            var copy = (WizardView)MemberwiseClone();
            // Only the copy's Lines is reassigned, so this view keeps its own Lines list.
            copy.Lines = WizardText.OneSentencePerLine(Lines);
            // When Help is null, the clone already carries null and nothing needs rebuilding.
            if (Help != null)
                copy.Help = new WizardHelp
                {
                    LabelHe = Help.LabelHe, Steps = Help.Steps, Lines = WizardText.OneSentencePerLine(Help.Lines), Rows = Help.Rows,
                };
            // The new CardDto gets only the properties named here, so any CardDto property not
            // listed keeps its default and must be added here if it should survive the split.
            if (Card != null)
                copy.Card = new CardDto
                {
                    CardId = Card.CardId, Kind = Card.Kind, State = Card.State, ToolId = Card.ToolId,
                    ActionId = Card.ActionId, IconId = Card.IconId,
                    Lines = WizardText.OneSentencePerLine(Card.Lines), Buttons = Card.Buttons,
                    SourceFile = Card.SourceFile, CopyText = Card.CopyText,
                };
            return copy;
        }
        /// <summary>Same projection, error line replaced by <paramref name="error"/>. A shallow copy: every other member is shared with this view.</summary>
        public WizardView WithError(string error)
        {
            // Lines, Help and Card are passed on as they are, so view.ForPage().WithError(e) keeps
            // the split sentences and also shows the new error.
            var copy=(WizardView)MemberwiseClone();copy.Error=error;return copy;
        }
    }
/// <summary>
/// Label, hint and entered value for the name input in the link panel.
/// </summary>
public sealed class WizardLinkName
    {
        public string LabelHe { get; set; } = "";
        public string HintHe { get; set; } = "";
        public string Value { get; set; } = "";
    }
/// <summary>
/// One existing project offered for linking: its name, its folder and the button that links it.
/// </summary>
public sealed class WizardLinkProject{public string Name{get;set;}="";public string Folder{get;set;}="";public WizardButton Link{get;set;}=new WizardButton();}
/// <summary>
/// Link panel state: Cloud and ModelName describe the engine in use, Existing lists projects under
/// ExistingTitleHe, and Done with DoneProject reports a finished link.
/// </summary>
public sealed class WizardLinkView
    {
        public bool Cloud { get; set; }
        public string ModelName { get; set; } = "";
        public string CapHe { get; set; } = "";
        public string StatusHe { get; set; } = "";
        public WizardLinkName? Name { get; set; }
        public string ExistingTitleHe { get; set; } = "";
        public List<WizardLinkProject> Existing { get; set; } = new List<WizardLinkProject>();
        public bool Done { get; set; }
        public string DoneProject { get; set; } = "";
    }
/// <summary>
/// Status starts as "coming" and Visible as false, so a step item stays hidden until something sets
/// Visible.
/// </summary>
public sealed class WizardStepItem
    {
        public string Id { get; set; } = "";
        public string LabelHe { get; set; } = "";
        public string Status { get; set; } = "coming";
        public bool Visible { get; set; }
    }
/// <summary>
/// Verified, Proposed and Selected are independent flags, and any combination of them can be set on
/// one model.
/// </summary>
public sealed class WizardModelItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string BadgeHe { get; set; } = "";
        public bool Verified { get; set; }
        public bool Proposed { get; set; }
        public bool Selected { get; set; }
    }
/// <summary>
/// Kind defaults to "key", and Masked controls whether Value is shown hidden.
/// </summary>
public sealed class WizardField
    {
        public string Kind { get; set; } = "key";
        public string PlaceholderHe { get; set; } = "";
        public bool Masked { get; set; }
        public string Value { get; set; } = "";
        public string HintHe { get; set; } = "";
    }
public sealed class WizardFolderField
    {
        public string Id { get; set; } = "";
        public string LabelHe { get; set; } = "";
        public string HintHe { get; set; } = "";
        public string OptionalHe { get; set; } = "";
        public string Value { get; set; } = "";
        public string Error { get; set; } = "";
        public string PlaceholderHe { get; set; } = "";
        public bool Locked { get; set; }
        public bool Required { get; set; }
        public WizardButton Pick { get; set; } = new WizardButton();
        /// <summary>
        /// Null means the folder field offers no button for deferring it, while Pick is always
        /// present.
        /// </summary>
        public WizardButton? Later { get; set; }
    }
/// <summary>
/// A project row carries its own buttons, separate from the view-level Buttons list.
/// </summary>
public sealed class WizardProjectRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Folder { get; set; } = "";
        public string TeamHe { get; set; } = "";
        public string AskHe { get; set; } = "";
        public List<WizardButton> Buttons { get; set; } = new List<WizardButton>();
    }
/// <summary>
/// Both NameBox and TeamBox use this shape, and Multiline and Locked change how it is edited.
/// </summary>
public sealed class WizardTextBox
    {
        public string Id { get; set; } = "";
        public string LabelHe { get; set; } = "";
        public string HintHe { get; set; } = "";
        public string OptionalHe { get; set; } = "";
        public string PlaceholderHe { get; set; } = "";
        public string Value { get; set; } = "";
        public string Error { get; set; } = "";
        public bool Multiline { get; set; }
        public bool Locked { get; set; }
    }
/// <summary>
/// Help content has a label, lines of text, illustrated steps and link rows; ForPage splits only
/// the Lines.
/// </summary>
public sealed class WizardHelp
    {
        public string LabelHe { get; set; } = "";
        public List<CardLine> Lines { get; set; } = new List<CardLine>();
        public List<WizardHelpStep> Steps { get; set; } = new List<WizardHelpStep>();
        public List<WizardHelpRow> Rows { get; set; } = new List<WizardHelpRow>();
    }
public sealed class WizardHelpStep{public string Pic{get;set;}="";public string TextHe{get;set;}="";}
/// <summary>
/// Press holds a string alongside the link button and hint.
/// </summary>
public sealed class WizardHelpRow
    {
        public WizardButton Link { get; set; } = new WizardButton();
        public string HintHe { get; set; } = "";
        public string Press { get; set; } = "";
    }
/// <summary>
/// FromStyle maps "primary", "choice", "back" and "exit" to the zone of the same name and "keypage"
/// to "help"; any other style, such as "help" or "field", falls to "secondary", so Field is never
/// returned.
/// </summary>
public static class WizardZones{public const string Primary="primary";public const string Secondary="secondary";public const string Back="back";public const string Exit="exit";public const string Help="help";public const string Choice="choice";public const string Field="field";public static string FromStyle(string style)=>style switch{Primary=>Primary,Choice=>Choice,"keypage"=>Help,Back=>Back,Exit=>Exit,_=>Secondary};}
/// <summary>
/// Done counts finished items out of Total.
/// </summary>
public sealed class WizardProgress{public int Done{get;set;}public int Total{get;set;}}
public sealed class WizardButton
    {
        public string Id { get; set; } = "";
        public string LabelHe { get; set; } = "";
        /// <summary>
        /// Style and Zone both default to "secondary", which agrees with FromStyle("secondary").
        /// </summary>
        public string Style { get; set; } = "secondary";
        public string Zone { get; set; } = "secondary";
        public string Value { get; set; } = "";
        public bool Disabled { get; set; }
    }
public static class WizardVerbs
    {
        /// <summary>
        /// Every verb below starts with this prefix.
        /// </summary>
        public const string Prefix = "wizard.";
        public const string GetView = "wizard.getView";
        public const string PasteKey = "wizard.pasteKey";
        public const string ChooseEngine = "wizard.chooseEngine";
        public const string AzureEndpoint = "wizard.azureEndpoint";
        public const string AzureDeployment = "wizard.azureDeployment";
        public const string ChooseModel = "wizard.chooseModel";
        public const string ManualModel = "wizard.manualModel";
        public const string StartFit = "wizard.startFit";
        public const string StopFit = "wizard.stopFit";
        public const string Retry = "wizard.retry";
        public const string ChangeKey = "wizard.changeKey";
        public const string ChangeModel = "wizard.changeModel";
        public const string Microsoft = "wizard.microsoft";
        public const string Finish = "wizard.finish";
        public const string OpenKeyPage = "wizard.openKeyPage";
        public const string AzureSignIn = "wizard.azureSignIn";
        public const string CopyAdminMessage = "wizard.copyAdminMessage";
        public const string OpenSettings = "wizard.openSettings";
        public const string ChangeEngine = "wizard.changeEngine";
        public const string Start = "wizard.start";
        public const string Back = "wizard.back";
        public const string OpenFolders = "wizard.openFolders";
        public const string SaveFolders = "wizard.saveFolders";
        public const string FoldersLater = "wizard.foldersLater";
        public const string PickFolder = "wizard.pickFolder";
        public const string LinkPick = "wizard.linkPick";
        public const string LinkConfirm = "wizard.linkConfirm";
        public const string LinkExisting = "wizard.linkExisting";
        public const string LinkSettings = "wizard.linkSettings";
        public const string LinkChange = "wizard.linkChange";
        public const string AddProject = "wizard.addProject";
        public const string EditProject = "wizard.editProject";
        public const string RemoveProject = "wizard.removeProject";
        public const string ConfirmRemove = "wizard.confirmRemove";
        public const string KeepProject = "wizard.keepProject";
        public const string SaveProject = "wizard.saveProject";
        /// <summary>
        /// All lists every verb constant except Prefix, 36 in total, in an order that does not
        /// quite follow the declarations, so a new verb has to be added here as well as declared
        /// above.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            GetView,PasteKey,ChooseEngine,AzureEndpoint,AzureDeployment,ChooseModel,ManualModel,StartFit,StopFit,
            Retry,ChangeKey,ChangeModel,Microsoft,Finish,OpenKeyPage,AzureSignIn,CopyAdminMessage,OpenSettings,ChangeEngine,Back,Start,OpenFolders,SaveFolders,FoldersLater,PickFolder,LinkPick,LinkConfirm,LinkExisting,LinkChange,LinkSettings,AddProject,EditProject,RemoveProject,ConfirmRemove,KeepProject,SaveProject,
        };
    }
}
