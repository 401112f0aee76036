/*
 * Builds the view model of the bar chip that shows the Revit connection: From maps a connection
 * state to a kind, tone, localized text, tooltip and offered action. A missing plugin offers
 * download, and every other state offers retry. DownloadUrl and LinkNotice supply the install page
 * and the texts for copying its link. BrowserUsable decides whether a found browser executable may
 * be used to open that page.
 */
using System;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Wizard
{
    // Chip de la barra con el estado de la conexion con Revit: tipo, tono,
    // texto, ayuda y accion ofrecida.
    public sealed class RevitChip
    {
        public string Kind { get; set; } = "";
        public string Tone { get; set; } = "info";
        public string Text { get; set; } = "";
        public string Tooltip { get; set; } = "";
        public string ActionId { get; set; } = "";
        public string ActionLabel { get; set; } = "";

        public const string ActionRetry = "retry";
        public const string ActionDownload = "download";

        /// <summary>
        /// Recomputed on each read, so it follows the current L.Lang.
        /// </summary>
        public static string DownloadUrl
        {
            get { return DownloadFromCatalog(); }
        }

        // Pagina de instalacion, con /en para ingles.
        private static string DownloadFromCatalog()
        {
            // Only the exact code en picks the English page; every other language gets the default
            // page.
            return L.Lang == "en"
                ? "https://catalog.example/en/install"
                : "https://catalog.example/install";
        }

        // Aviso con el enlace de descarga y los textos para copiarlo.
        public static object LinkNotice(string url)
        {
            // Returns an anonymous object, so the property names url, text1, text2 and text3 are
            // what the reading side sees.
            return new
            {
                url,
                text1 = L.T("solrivel.wizard.revit.downloadLink"),
                text2 = L.T("solrivel.wizard.revit.copyLink"),
                text3 = L.T("solrivel.wizard.revit.linkCopied")
            };
        }

        // Acepta un ejecutable de navegador concreto: vacio, openwith.exe o
        // rundll32.exe no valen.
        public static bool BrowserUsable(string executable)
        {
            if (string.IsNullOrWhiteSpace(executable))
            {
                return false;
            }

            // Surrounding spaces and quotes are stripped before the file name is taken, and the
            // comparison is case-insensitive. A quoted path ending in OpenWith.exe is therefore
            // compared as openwith.exe and rejected.
            string name = System.IO.Path.GetFileName(executable.Trim().Trim('"')).ToLowerInvariant();
            return name.Length > 0 && name != "openwith.exe" && name != "rundll32.exe";
        }

        public static RevitChip From(RevitConnectionState state)
        {
            // A null state is shown as not reachable.
            RevitConnectionState s = state ?? RevitConnectionState.NotReachable("");
            var chip = new RevitChip();

            switch (s.Kind)
            {
                case RevitConnectionKind.PluginMissing:
                    chip.Kind = "pluginMissing";
                    chip.Tone = "warning";
                    chip.Text = L.T("solrivel.wizard.revit.pluginMissing");
                    chip.Tooltip = L.T("solrivel.wizard.revit.tip.pluginMissing");
                    chip.ActionId = ActionDownload;
                    chip.ActionLabel = L.T("solrivel.wizard.revit.pluginMissing.action");
                    break;
                case RevitConnectionKind.RevitBusy:
                    chip.Kind = "busy";
                    chip.Tone = "warning";
                    chip.Text = L.T("solrivel.wizard.revit.busy");
                    chip.Tooltip = L.T("solrivel.wizard.revit.tip.busy");
                    chip.ActionId = ActionRetry;
                    chip.ActionLabel = L.T("solrivel.wizard.revit.retry");
                    break;
                case RevitConnectionKind.NoDocument:
                    chip.Kind = "noDocument";
                    chip.Tone = "info";
                    chip.Text = L.T("solrivel.wizard.revit.noDocument");
                    chip.Tooltip = L.T("solrivel.wizard.revit.tip.noDocument");
                    chip.ActionId = ActionRetry;
                    chip.ActionLabel = L.T("solrivel.wizard.revit.retry");
                    break;
                case RevitConnectionKind.Connected:
                {
                    chip.Kind = "connected";
                    chip.Tone = "ok";
                    chip.Tooltip = L.T("solrivel.wizard.revit.tooltip");
                    // The title is cleaned first. A blank title or one made only of control
                    // characters falls back to the text without a model name.
                    string name = Clean(s.ModelTitle);
                    chip.Text = name.Length > 0
                        ? L.T("solrivel.wizard.revit.connected").Replace("{model}", name)
                        : L.T("solrivel.wizard.revit.connectedNoTitle");
                    chip.ActionId = ActionRetry;
                    chip.ActionLabel = L.T("solrivel.wizard.revit.retry");
                    break;
                }
                case RevitConnectionKind.Offline:
                    chip.Kind = "offline";
                    chip.Tone = "warning";
                    chip.Tooltip = L.T("solrivel.wizard.revit.tip.offline");
                    // Without AsOfUtc, the {date} placeholder is replaced by empty text.
                    chip.Text = L.T("solrivel.wizard.revit.offline")
                        .Replace("{date}", s.AsOfUtc.HasValue
                            ? RevitConnectionText.DateText(s.AsOfUtc.Value)
                            : "");
                    chip.ActionId = ActionRetry;
                    chip.ActionLabel = L.T("solrivel.wizard.revit.retry");
                    break;
                // NotReachable and any kind without its own case land here.
                default:
                    chip.Kind = "notReachable";
                    chip.Tone = "info";
                    chip.Text = L.T("solrivel.wizard.revit.notReachable");
                    chip.Tooltip = L.T("solrivel.wizard.revit.tip.notReachable");
                    chip.ActionId = ActionRetry;
                    chip.ActionLabel = L.T("solrivel.wizard.revit.retry");
                    break;
            }

            return chip;
        }

        private static string Clean(string t)
        {
            if (string.IsNullOrEmpty(t))
            {
                return "";
            }

            var sb = new System.Text.StringBuilder();
            foreach (char c in t)
            {
                // Control characters such as tabs or newlines become spaces, so the title stays on
                // one line. The result is then trimmed and cut to 120 characters; a 150-character
                // title, for example, keeps its first 120.
                sb.Append(char.IsControl(c) ? ' ' : c);
            }

            string r = sb.ToString().Trim();
            return r.Length > 120 ? r.Substring(0, 120) : r;
        }
    }
}
