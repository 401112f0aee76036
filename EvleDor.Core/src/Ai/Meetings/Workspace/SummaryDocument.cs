/*
 * Builds a printable HTML summary sheet and a plain-text twin from a SummaryDocumentInput that
 * holds meeting metadata, a summary, office branding and optional embedded fonts. RenderHtml
 * replaces missing input parts with empty objects and writes a style sheet whose accent, font
 * family and @font-face data come from checked input. It then writes the header, any banners, the
 * decision, task and point sections, and a footer. Section, Chips, Meta and Clock build the markup
 * for each part, and user text passes through E before it enters HTML, while the logo, family and
 * accent go in raw only after a regex check. RenderText follows the same order with the same keys
 * but writes unescaped lines, and both renderers stop after a single state line when the summary
 * is not in the Written state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>
    /// The single HTML "sheet" for printing and copying: its class is the
    /// print CSS hook, and its <footer> names the model that wrote the summary.
    /// RenderText gives the same content as plain text when no browser is available.
    /// Everything it shows comes from the input; it fetches nothing.
    /// </summary>
    public static partial class SummaryDocument
    {
        // Neutral charcoal for seats without an office brand.
        public const string NeutralAccent = "#3A3F47";

        // Cap on an inlined logo so a pasted data URI cannot bloat the sheet.
        public const int MaxLogoChars = 400000;

        /// <summary>
        /// Exactly "#" plus six hex digits; \z rather than $ so a trailing newline cannot slip
        /// through into the :root rule where the value is written unencoded.
        /// </summary>
        private static readonly Regex HexRx = new Regex(@"^#[0-9A-Fa-f]{6}\z", RegexOptions.Compiled);
        /// <summary>
        /// Only base64 PNG or JPEG data URIs match, so the value holds no quote or angle bracket
        /// and can be written into the img src attribute without encoding.
        /// </summary>
        private static readonly Regex LogoRx = new Regex(@"^data:image/(png|jpeg);base64,[A-Za-z0-9+/]+={0,2}\z", RegexOptions.Compiled);
        private static readonly Regex FamilyRx = new Regex(@"^[A-Za-z0-9 ]{1,40}\z", RegexOptions.Compiled);

        // The static part of the style sheet; the chips stay bdi-isolated LTR.
        private const string Css = @".sheet{max-width:820px;margin:0 auto;background:var(--bg);border:1px solid var(--line);border-radius:6px;padding:40px 48px}
header{border-bottom:3px solid var(--accent);padding-bottom:20px;margin-bottom:24px}
.office{display:flex;align-items:center;gap:12px;font-weight:600;font-size:17px;margin-bottom:22px}
.office img{max-height:44px;max-width:180px}
.kind{margin:0;color:var(--soft);font-size:14px;font-weight:500}
h1{margin:2px 0 14px;font-size:28px;line-height:1.3;font-weight:700}
.meta{margin:0;display:flex;flex-wrap:wrap;gap:6px 28px}
.meta div{display:flex;gap:6px;min-width:0}
.meta dt{color:var(--soft)}
.meta dt::after{content:':'}
.meta dd{margin:0;font-weight:500}
.note{margin:0 0 16px;padding:10px 14px;background:var(--tint);border:1px solid var(--line);border-radius:4px;font-size:15px}
.top{margin:0 0 8px;font-size:18px;font-weight:500}
section{margin-top:26px}
h2{margin:0 0 10px;font-size:19px;font-weight:700;padding-inline-start:10px;border-inline-start:4px solid var(--accent)}
ul{margin:0;padding:0;list-style:none}
li{padding:10px 0;border-bottom:1px solid var(--line);break-inside:avoid}
li:last-child{border-bottom:0}
.chip{display:inline-block;margin-inline-start:6px;padding:0 8px;border:1px solid var(--line);border-radius:999px;background:var(--tint);color:var(--soft);font-size:13px;line-height:1.7;font-variant-numeric:tabular-nums;white-space:nowrap}
.who{display:flex;flex-wrap:wrap;gap:4px 22px;margin-top:4px;font-size:15px;color:var(--soft)}
.who b{font-weight:600}
.who .due{color:var(--ink)}
.empty{margin:0;color:var(--soft)}
footer{margin-top:32px;padding-top:14px;border-top:1px solid var(--line);color:var(--soft);font-size:13.5px}
footer p{margin:0 0 4px}
@media (max-width:600px){body{padding:0}html{background:var(--bg)}.sheet{border:0;border-radius:0;padding:22px 18px}h1{font-size:23px}.meta{gap:4px 18px}}
@page{margin:16mm}
@media print{html{background:#fff}body{padding:0}.sheet{border:0;padding:0;max-width:none}.note,.chip{-webkit-print-color-adjust:exact;print-color-adjust:exact}}
";

        /// <summary>
        /// HTML-encodes text for element content and attributes, treating null as empty so callers
        /// need no null checks.
        /// </summary>
        private static string E(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>
        /// A malformed colour falls back to the neutral accent rather than failing: "#1a2b3c" is
        /// kept, while "#abc", "red" or null give NeutralAccent.
        /// </summary>
        public static string Accent(OfficeBrand b)
        {
            return b != null && HexRx.IsMatch(b.AccentHex ?? "") ? b.AccentHex : NeutralAccent;
        }

        /// <summary>
        /// All three checks must pass: present, at most MaxLogoChars long, and shaped as a PNG or
        /// JPEG data URI; otherwise the header simply omits the image.
        /// </summary>
        public static bool LogoUsable(OfficeBrand b)
        {
            return b != null && !string.IsNullOrEmpty(b.LogoDataUri)
                && b.LogoDataUri.Length <= MaxLogoChars && LogoRx.IsMatch(b.LogoDataUri);
        }

        /// <summary>Seconds as mm:ss, or h:mm:ss past an hour, LTR by construction.</summary>
        public static string Clock(double sec)
        {
            // Fractions are floored and negatives clamp to zero, so 75.9 gives t = 75 and "01:15",
            // and -3 gives "00:00".
            long t = (long)Math.Max(0, Math.Floor(sec));
            // Under an hour the minutes are two digits; from 3600 up the hours are unpadded, so
            // 3725 gives "1:02:05".
            if (t < 3600)
                return (t / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (t % 60).ToString("00", CultureInfo.InvariantCulture);
            return (t / 3600).ToString(CultureInfo.InvariantCulture)
                + ":" + ((t / 60) % 60).ToString("00", CultureInfo.InvariantCulture)
                + ":" + (t % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        private static string Chips(SummaryLine l)
        {
            // Unverified anchors show no chips, even when seconds are present.
            if (!l.AnchorVerified || l.AnchorSeconds == null || l.AnchorSeconds.Count == 0) return "";
            var sb = new StringBuilder();
            // "data-sec" carries the second each chip points to.
            foreach (int sec in l.AnchorSeconds.Distinct().OrderBy(x => x))
                sb.Append(" <bdi dir=\"ltr\" class=\"chip\" data-sec=\"")
                  .Append(sec.ToString(CultureInfo.InvariantCulture)).Append("\">")
                  .Append(Clock(sec)).Append("</bdi>");
            return sb.ToString();
        }

        private static void Section(StringBuilder sb, string heading, List<SummaryLine> lines,
            string emptyText, bool he, bool tasks)
        {
            // A null emptyText means the section is left out entirely when it has no lines; a
            // non-null one keeps the heading and prints that text instead.
            if (lines.Count == 0 && emptyText == null) return;
            sb.Append("<section><h2>").Append(E(heading)).Append("</h2>");
            if (lines.Count == 0)
            {
                sb.Append("<p class=\"empty\">").Append(E(emptyText)).Append("</p></section>");
                return;
            }
            sb.Append("<ul>");
            foreach (var l in lines)
            {
                // dir="auto" lets each line take its own direction from its text, so English lines
                // stay LTR inside a Hebrew sheet; the chips follow inside the same li.
                sb.Append("<li><span class=\"t\" dir=\"auto\">").Append(E(l.Text)).Append("</span>")
                  .Append(Chips(l));
                // The owner/due row is built only for the task section, and only when at least one
                // of the two fields has visible text.
                if (tasks && (!string.IsNullOrWhiteSpace(l.Owner) || !string.IsNullOrWhiteSpace(l.Due)))
                {
                    sb.Append("<div class=\"who\">");
                    if (!string.IsNullOrWhiteSpace(l.Owner))
                        sb.Append("<span><b>").Append(E(S("meetings.doc.owner", he))).Append(":</b> <span dir=\"auto\">")
                          .Append(E(l.Owner.Trim())).Append("</span></span>");
                    if (!string.IsNullOrWhiteSpace(l.Due))
                        sb.Append("<span class=\"due\"><b>").Append(E(S("meetings.doc.due", he))).Append(":</b> <span dir=\"auto\">")
                          .Append(E(l.Due.Trim())).Append("</span></span>");
                    sb.Append("</div>");
                }
                sb.Append("</li>");
            }
            sb.Append("</ul></section>");
        }

        public static string RenderHtml(SummaryDocumentInput input)
        {
            input = input ?? new SummaryDocumentInput();
            var meta = input.Meta ?? new MeetingMeta();
            var sum = input.Summary ?? new MeetingSummary();
            var brand = input.Brand ?? new OfficeBrand();
            bool he = input.Hebrew;
            // An unset or rejected family name falls back to "Heebo", which is then both the
            // @font-face name and the first body font.
            string family = FamilyRx.IsMatch(input.FontFamily ?? "") ? input.FontFamily : "Heebo";
            string accent = Accent(brand);
            string title = string.IsNullOrWhiteSpace(meta.Title) ? S("meetings.doc.untitled", he) : meta.Title.Trim();
            // Null lines and lines with blank text are dropped here, so Section and its grouping
            // below never see them.
            var lines = (sum.Lines ?? new List<SummaryLine>()).Where(l => l != null && !string.IsNullOrWhiteSpace(l.Text)).ToList();

            var sb = new StringBuilder();
            // The Hebrew flag sets both lang and the page direction; parts holding user text carry
            // their own dir attributes.
            sb.Append("<!DOCTYPE html>\n<html lang=\"").Append(he ? "he" : "en").Append("\" dir=\"")
              .Append(he ? "rtl" : "ltr").Append("\">\n<head>\n<meta charset=\"utf-8\">\n");
            sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            // The policy blocks every fetch and allows only inline style and data: images and
            // fonts, matching what the page embeds.
            sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:; font-src data:\">\n");
            sb.Append("<title>").Append(E(S("meetings.doc.title", he) + " - " + title)).Append("</title>\n<style>\n");
            // Two subsets, one per script: when both are present, each face
            // gets its own unicode-range under the same family name.
            bool split = input.FontWoff2 != null && input.FontWoff2.Length > 0
                && input.FontWoff2Latin != null && input.FontWoff2Latin.Length > 0;
            // With only the main font present this face has no unicode-range and covers all text;
            // a Latin font supplied alone is ignored, since split requires both.
            if (input.FontWoff2 != null && input.FontWoff2.Length > 0)
                sb.Append("@font-face{font-family:'").Append(family)
                  .Append("';src:url(data:font/woff2;base64,")
                  .Append(Convert.ToBase64String(input.FontWoff2))
                  .Append(") format('woff2');font-weight:100 900;font-style:normal")
                  .Append(split ? ";unicode-range:U+0590-05FF,U+200C-2010,U+20AA,U+25CC,U+FB1D-FB4F" : "")
                  .Append("}\n");
            // The Latin face is emitted only in split mode, where the ranges divide the characters
            // between the two subsets under the one family name.
            if (split)
                sb.Append("@font-face{font-family:'").Append(family)
                  .Append("';src:url(data:font/woff2;base64,")
                  .Append(Convert.ToBase64String(input.FontWoff2Latin))
                  .Append(") format('woff2');font-weight:100 900;font-style:normal")
                  .Append(";unicode-range:U+0000-00FF,U+2000-200B,U+2011-206F,U+20AC,U+2122}\n");
            // The accent is the only colour taken from input; the others are fixed values used by
            // the static Css.
            sb.Append(":root{--accent:").Append(accent)
              .Append(";--ink:#1B1D21;--soft:#5A606B;--line:#D9DCE1;--bg:#FFFFFF;--tint:#F4F5F7}\n");
            sb.Append("*{box-sizing:border-box}\nhtml{background:var(--tint)}\n");
            sb.Append("body{margin:0;padding:24px 16px;font-family:'").Append(family)
              .Append("','Segoe UI',Arial,sans-serif;font-size:16px;line-height:1.65;color:var(--ink)}\n");
            // The static rules follow the :root variables and body rule so they can use the
            // variables defined there.
            sb.Append(Css);
            sb.Append("</style>\n</head>\n<body>\n<main class=\"sheet\">\n<header>\n");
            // The office block appears when there is a usable logo or a non-blank name; the logo's
            // alt is empty.
            bool logo = LogoUsable(brand);
            if (logo || !string.IsNullOrWhiteSpace(brand.Name))
            {
                sb.Append("<div class=\"office\">");
                if (logo) sb.Append("<img alt=\"\" src=\"").Append(brand.LogoDataUri).Append("\">");
                if (!string.IsNullOrWhiteSpace(brand.Name))
                    sb.Append("<span dir=\"auto\">").Append(E(brand.Name.Trim())).Append("</span>");
                sb.Append("</div>\n");
            }
            sb.Append("<p class=\"kind\">").Append(E(S("meetings.doc.title", he))).Append("</p>\n");
            sb.Append("<h1 dir=\"auto\">").Append(E(title)).Append("</h1>\n<dl class=\"meta\">");
            // LocalStart, when given, wins over meta.StartUtc and is printed as-is with no
            // time-zone conversion.
            DateTime start = input.LocalStart.HasValue ? input.LocalStart.Value : meta.StartUtc;
            // Year 1 is the DateTime default, so an unset start time prints no date row.
            if (start.Year > 1)
                Meta(sb, S("meetings.doc.date", he), "<bdi dir=\"ltr\">" + start.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + "</bdi>");
            if (meta.DurationSec > 0)
                Meta(sb, S("meetings.doc.duration", he), "<bdi dir=\"ltr\">" + Clock(meta.DurationSec) + "</bdi>");
            if (!string.IsNullOrWhiteSpace(input.ProjectName))
                Meta(sb, S("meetings.doc.project", he), "<span dir=\"auto\">" + E(input.ProjectName.Trim()) + "</span>");
            // Blank attendee names are dropped and the rest trimmed; each is encoded before being
            // joined into the already-built HTML value.
            var atts = (meta.Attendees ?? new List<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToList();
            if (atts.Count > 0)
                Meta(sb, S("meetings.doc.attendees", he), string.Join(", ", atts.Select(a => "<span dir=\"auto\">" + E(a) + "</span>")));
            sb.Append("</dl>\n</header>\n");

            // The draft banner depends only on the transcript and shows whatever the summary state
            // is.
            if (input.Transcript != null && input.Transcript.IsDraft)
                sb.Append("<p class=\"note\">").Append(E(S("meetings.transcript.draft.banner", he))).Append("</p>\n");

            // Any state other than Written prints a single note whose key suffix comes from
            // StateWire, with no top line, sections or footer text.
            if (sum.State != SummaryState.Written)
            {
                // The state censor: one plain line, no lists, no provider name.
                sb.Append("<p class=\"note\">").Append(E(S("meetings.summary.state." + StateWire(sum.State), he))).Append("</p>\n");
            }
            else
            {
                // A written summary whose anchors were not checked gets a note above its content.
                if (!sum.AnchorsChecked)
                    sb.Append("<p class=\"note\">").Append(E(S("meetings.summary.state.anchors-not-checked", he))).Append("</p>\n");
                if (!string.IsNullOrWhiteSpace(sum.TopLine))
                    sb.Append("<p class=\"top\" dir=\"auto\">").Append(E(sum.TopLine.Trim())).Append("</p>\n");
                // Decisions and tasks always show a heading, with their empty-text line when
                // nothing matched, while points pass a null emptyText and vanish when there are
                // none.
                Section(sb, S("meetings.doc.decisions", he), lines.Where(l => l.Kind == SummaryKind.Decision).ToList(), S("meetings.summary.no-decisions", he), he, false);
                Section(sb, S("meetings.doc.tasks", he), lines.Where(l => l.Kind == SummaryKind.Task).ToList(), S("meetings.doc.no-tasks", he), he, true);
                Section(sb, S("meetings.doc.points", he), lines.Where(l => l.Kind == SummaryKind.Point).ToList(), null, he, false);
                sb.Append('\n');
            }

            sb.Append("<footer>");
            if (sum.State == SummaryState.Written)
            {
                // A blank model label picks the footer key without a placeholder instead of
                // formatting in an empty name.
                string model = (input.ModelLabel ?? "").Trim();
                sb.Append("<p dir=\"auto\">").Append(E(model.Length > 0
                    ? string.Format(CultureInfo.InvariantCulture, S("meetings.doc.footer.written", he), model)
                    : S("meetings.doc.footer.written-no-label", he))).Append("</p>");
                // A null Dropped list counts as zero, so no dropped-count line appears.
                int dropped = sum.Dropped?.Count ?? 0;
                if (dropped > 0)
                    sb.Append("<p>").Append(E(string.Format(CultureInfo.InvariantCulture,
                        S("meetings.doc.footer.dropped", he), dropped))).Append("</p>");
                if (sum.TaskFieldsRemoved > 0)
                    sb.Append("<p>").Append(E(string.Format(CultureInfo.InvariantCulture,
                        S("meetings.doc.footer.fields-removed", he), sum.TaskFieldsRemoved))).Append("</p>");
                // The check line is deliberately not styled as a warning.
                sb.Append("<p>").Append(E(S("meetings.doc.footer.check", he))).Append("</p>");
            }
            sb.Append("</footer>\n</main>\n</body>\n</html>\n");
            return sb.ToString();
        }

        private static void Meta(StringBuilder sb, string label, string valueHtml)
        {
            // The label is encoded here, but valueHtml goes in verbatim, so every caller must
            // encode user text before building it.
            sb.Append("<div><dt>").Append(E(label)).Append("</dt><dd>").Append(valueHtml).Append("</dd></div>");
        }

        /// <summary>
        /// Maps a state to the suffix of a "meetings.summary.state." key; any state not listed,
        /// Written included, maps to "unknown".
        /// </summary>
        private static string StateWire(SummaryState s)
        {
            switch (s)
            {
                case SummaryState.EmptyTranscript: return "empty-transcript";
                case SummaryState.TranscriptTooLong: return "transcript-too-long";
                case SummaryState.ProviderFailed: return "provider-failed";
                case SummaryState.ProviderTrainsOnData: return "provider-trains-on-data";
                default: return "unknown";
            }
        }

        /// <summary>Plain text for when no browser exists.</summary>
        public static string RenderText(SummaryDocumentInput input)
        {
            // Same null defaults as RenderHtml; brand, fonts, date, attendees and footer have no
            // plain-text counterpart here.
            input = input ?? new SummaryDocumentInput();
            var meta = input.Meta ?? new MeetingMeta();
            var sum = input.Summary ?? new MeetingSummary();
            bool he = input.Hebrew;
            var sb = new StringBuilder();
            sb.AppendLine(S("meetings.doc.title", he) + ": " + (string.IsNullOrWhiteSpace(meta.Title) ? S("meetings.doc.untitled", he) : meta.Title.Trim()));
            // A summary not in the Written state yields only the title line and the state line.
            if (sum.State != SummaryState.Written)
            {
                sb.AppendLine(S("meetings.summary.state." + StateWire(sum.State), he));
                return sb.ToString();
            }
            if (!sum.AnchorsChecked) sb.AppendLine(S("meetings.summary.state.anchors-not-checked", he));
            if (!string.IsNullOrWhiteSpace(sum.TopLine)) sb.AppendLine(sum.TopLine.Trim());
            // Lines are filtered the same way as in RenderHtml, so both outputs list the same
            // items.
            var lines = (sum.Lines ?? new List<SummaryLine>()).Where(l => l != null && !string.IsNullOrWhiteSpace(l.Text)).ToList();
            TextSection(sb, S("meetings.doc.decisions", he), lines.Where(l => l.Kind == SummaryKind.Decision).ToList(), S("meetings.summary.no-decisions", he), he);
            TextSection(sb, S("meetings.doc.tasks", he), lines.Where(l => l.Kind == SummaryKind.Task).ToList(), S("meetings.doc.no-tasks", he), he);
            TextSection(sb, S("meetings.doc.points", he), lines.Where(l => l.Kind == SummaryKind.Point).ToList(), null, he);
            return sb.ToString();
        }

        private static void TextSection(StringBuilder sb, string heading, List<SummaryLine> lines, string emptyText, bool he)
        {
            // Same rule as Section: a null emptyText omits an empty section, otherwise the heading
            // and that text are printed.
            if (lines.Count == 0 && emptyText == null) return;
            // A blank line before each heading separates the sections in the plain output.
            sb.AppendLine().AppendLine(heading);
            if (lines.Count == 0) { sb.AppendLine(emptyText); return; }
            foreach (var l in lines)
            {
                sb.Append("- ").Append(l.Text.Trim());
                // Unlike the HTML Section, owner and due are appended for a line of any kind, not
                // only tasks.
                if (!string.IsNullOrWhiteSpace(l.Owner)) sb.Append(" | ").Append(S("meetings.doc.owner", he)).Append(": ").Append(l.Owner.Trim());
                if (!string.IsNullOrWhiteSpace(l.Due)) sb.Append(" | ").Append(S("meetings.doc.due", he)).Append(": ").Append(l.Due.Trim());
                // Verified anchors are deduplicated, sorted and clocked as in Chips, so seconds
                // {90, 30, 90} print as " (00:30, 01:30)".
                if (l.AnchorVerified && l.AnchorSeconds != null && l.AnchorSeconds.Count > 0)
                    sb.Append(" (").Append(string.Join(", ", l.AnchorSeconds.Distinct().OrderBy(x => x).Select(a => Clock(a)))).Append(')');
                sb.AppendLine();
            }
        }
    }
}
