/*
 * Turns a snapshot of pane conditions into the display model the pane renders. ResolveState checks
 * conditions in a fixed priority order and returns the first matching state name. Resolve then
 * fills a PaneStateDto with the header, project, engine and theme details, and sets a sentence,
 * action label and action verb for that state. Afterwards, three provider error codes override the
 * sentence with a message from FailureTable. All visible text comes from localization keys through
 * L.T.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Pane
{
    /// <summary>
    /// A null ModelFolder means no document is open. For MemoryReachable, null means unknown, and
    /// only an explicit false counts as unreachable.
    /// </summary>
    public sealed class PaneStateInput
    {
        public bool InProgress { get; set; }
        public bool StepCap { get; set; }
        public bool NoEngine { get; set; }
        public bool AskedNeedsEngine { get; set; }
        public bool EngineFailureShown { get; set; }
        public string ProviderError { get; set; } = "";
        public bool PrivateProject { get; set; }
        public bool OpenSetupFailed { get; set; }
        public bool DesktopAppRunning { get; set; }
        public string ModelFolder { get; set; }
        public bool? MemoryReachable { get; set; }
        public bool HasMessages { get; set; }
        public string Surface { get; set; } = "pane"; // "pane" | "desktop"
        public EngineKind Engine { get; set; }
        public string ModelId { get; set; } = "";
        public string Theme { get; set; } = "dark";
        public bool LimitedMode { get; set; }
        public int LinkFindings { get; set; }
        public string DocumentTitle { get; set; }
    }

    public static class PaneStateResolver
    {
        /// <summary>
        /// Order decides ties: an answer in progress hides any error, and provider errors come
        /// before engine, document and folder checks. needs_signin and model_gone map to "quota",
        /// and signin_unavailable maps to "key_rejected". On the desktop surface a null folder
        /// skips both document checks. For example, a desktop session with no folder and no
        /// messages gives empty_with_project.
        /// </summary>
        public static string ResolveState(PaneStateInput s)
        {
            if (s.InProgress) return "answering";
            if (s.StepCap) return "step_cap";
            if (s.ProviderError == "provider.auth") return "key_rejected";
            if (s.ProviderError == "provider.quota" || s.ProviderError == "provider.no_balance") return "quota";
            if (s.ProviderError == "provider.network") return "no_network";
            if (s.ProviderError == "engine.needs_signin" || s.ProviderError == "provider.model_gone") return "quota";
            if (s.ProviderError == "engine.signin_unavailable") return "key_rejected";
            if (s.NoEngine) return "no_engine";
            if (s.OpenSetupFailed && !s.DesktopAppRunning) return "app_not_running";
            if (s.Surface == "pane" && s.ModelFolder == null) return "no_document";
            if (s.ModelFolder != null && (s.MemoryReachable == false || !FolderExists(s.ModelFolder)))
                return "folder_unreachable";
            if (s.HasMessages) return "conversation";
            return "empty_with_project";
        }

        public static PaneStateDto Resolve(PaneStateInput s)
        {
            string state = ResolveState(s);
            // Theme and Surface are clamped: anything other than "light" becomes dark, and
            // anything other than "desktop" becomes pane.
            var dto = new PaneStateDto
            {
                State = state,
                HeaderLineHe = L.T(s.PrivateProject ? "solrivel.cards.pane.header.private" : "solrivel.cards.pane.header") + "\n" + L.T("solrivel.cards.pane.dwgNotice"),
                ProjectName = ProjectNameOf(s.DocumentTitle, s.ModelFolder),
                EngineName = EngineNameOf(s.Engine),
                LimitedMode = s.LimitedMode,
                Theme = s.Theme == "light" ? "light" : "dark",
                Surface = s.Surface == "desktop" ? "desktop" : "pane",
                LinkFindings = s.LinkFindings
            };
            switch (state)
            {
                case "answering":
                    Set(dto, "solrivel.cards.pane.answering", "solrivel.cards.pane.act.stop", "stop");
                    break;
                case "step_cap":
                    Set(dto, "solrivel.cards.pane.stepCap", "solrivel.cards.pane.act.continue", "continue");
                    break;
                case "key_rejected":
                    Set(dto, "solrivel.cards.pane.keyRejected", "solrivel.cards.pane.act.connect", "connectEngine");
                    break;
                case "quota":
                    Set(dto, "solrivel.cards.pane.quota", "solrivel.cards.pane.act.checkEngine", "connectEngine");
                    break;
                case "no_network":
                    Set(dto, "solrivel.cards.pane.noNetwork", "solrivel.cards.pane.act.retry", "continue");
                    break;
                case "no_engine":
                    Set(dto, NoEngineSentence(s), "solrivel.cards.pane.act.connectAi", "connectEngine");
                    // When a failure was already shown, the sentence is blanked but the connect
                    // action stays.
                    if (s.EngineFailureShown)
                    {
                        dto.SentenceHe = "";
                    }
                    break;
                case "app_not_running":
                    Set(dto, "solrivel.cards.pane.appNotRunning", "solrivel.cards.pane.act.openApp", "openApp");
                    break;
                case "no_document":
                    Set(dto, "solrivel.cards.pane.noDocument", "solrivel.cards.pane.act.recheck", "getState");
                    break;
                case "folder_unreachable":
                    Set(dto, "solrivel.cards.pane.folderUnreachable", "solrivel.cards.pane.act.recheck", "getState");
                    break;
                // The conversation state leaves sentence and action unset.
                case "conversation":
                    break;
                default:
                    bool desktop = dto.Surface == "desktop";
                    dto.SentenceHe = L.T(desktop ? "solrivel.cards.pane.empty.desktop" : "solrivel.cards.pane.empty");
                    foreach (string key in desktop ? DesktopExamples : PaneExamples)
                        dto.ExampleQuestionsHe.Add(L.T(key));
                    // The action label is the first localized example, so both example lists must
                    // stay non-empty; they hold two and three keys.
                    dto.ActionLabelHe = dto.ExampleQuestionsHe[0];
                    dto.ActionVerb = "chat";
                    break;
            }
            // This runs after the switch, so for these three codes the failure-table sentence
            // replaces whatever the state set.
            if (s.ProviderError == "engine.needs_signin" || s.ProviderError == "engine.signin_unavailable" || s.ProviderError == "provider.model_gone")
                dto.SentenceHe = EngineErrorSentence(s.ProviderError, s.ModelId);
            return dto;
        }

        /// <summary>
        /// AskedNeedsEngine takes precedence. Otherwise the project wording is used only when the
        /// folder is set, exists and is not known to be unreachable.
        /// </summary>
        private static string NoEngineSentence(PaneStateInput s)
        {
            bool linked = !string.IsNullOrEmpty(s.ModelFolder) && s.MemoryReachable != false && FolderExists(s.ModelFolder);
            if (s.AskedNeedsEngine) return "solrivel.cards.pane.needEngine";
            return linked ? "solrivel.cards.pane.noEngine.project" : "solrivel.cards.pane.noEngine";
        }

        /// <summary>
        /// When the failure row has an action key, trailing periods are trimmed and ". " plus the
        /// localized action is appended. Example: "Sign-in expired." with the action "Sign in"
        /// gives "Sign-in expired. Sign in". With no row or an empty key, the message is returned
        /// alone.
        /// </summary>
        public static string EngineErrorSentence(string code, string modelId)
        {
            string sentence = FailureTable.Message(code, modelId);
            FailureEntry row = FailureTable.For(code);
            if (row == null || row.ActionKey.Length == 0) return sentence;
            return sentence.TrimEnd('.') + ". " + L.T(row.ActionKey);
        }

        /// <summary>
        /// Engine kinds not listed get an empty name.
        /// </summary>
        public static string EngineNameOf(EngineKind kind)
        {
            switch (kind)
            {
                case EngineKind.Azure: return L.T("solrivel.cards.engine.azure");
                case EngineKind.Anthropic: return L.T("solrivel.cards.engine.anthropic");
                case EngineKind.OpenAi: return L.T("solrivel.cards.engine.openai");
                case EngineKind.Gemini: return L.T("solrivel.cards.engine.gemini");
                default: return "";
            }
        }
        /// <summary>
        /// A trimmed title loses a trailing .rvt in any letter case, so "Tower.RVT" gives "Tower".
        /// An empty title falls back to the folder's last segment.
        /// </summary>
        public static string ProjectNameOf(string documentTitle, string folder)
        {
            string title = (documentTitle ?? "").Trim();
            if (title.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                title = title.Substring(0, title.Length - 4).TrimEnd();
            return title.Length > 0 ? title : ProjectNameOf(folder);
        }

        public static string ProjectNameOf(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return "";
            try
            {
                // Trailing separators are trimmed first, so C:\Jobs\Tower\ gives "Tower" rather
                // than "". An ArgumentException from the path API gives "".
                return Path.GetFileName(folder.TrimEnd('\\', '/')) ?? "";
            }
            catch (ArgumentException)
            {
                return "";
            }
        }

        /// <summary>
        /// Any exception from the existence check is treated as a missing folder.
        /// </summary>
        private static bool FolderExists(string folder)
        {
            try { return Directory.Exists(folder); }
            catch (Exception) { return false; }
        }

        private static void Set(PaneStateDto dto, string sentenceKey, string actionKey, string verb)
        {
            dto.SentenceHe = L.T(sentenceKey);
            dto.ActionLabelHe = L.T(actionKey);
            dto.ActionVerb = verb;
        }
        public static readonly IReadOnlyList<string> PaneExamples = new[] { "solrivel.cards.pane.example.1", "solrivel.cards.pane.example.2" };
        public static readonly IReadOnlyList<string> DesktopExamples = new[]
        {
            "solrivel.cards.pane.example.desktop.1",
            "solrivel.cards.pane.example.desktop.2",
            "solrivel.cards.pane.example.desktop.3"
        };
    }
}
