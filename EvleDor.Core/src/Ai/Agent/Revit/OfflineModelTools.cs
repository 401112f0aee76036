/*
 * Builds agent tools that answer questions from a saved model snapshot and from .rvt files in a
 * project folder. Create wraps each tool in an AgentTool whose Run delegate calls Answer,
 * TableAnswer or FileInfoAnswer. Each of these puts a snapshot header first and then joins cleaned
 * fields with " | " into one row per item. AppendLines caps the rows by count and by total
 * characters and reports how many were left out, and AppendPartial adds a note when the source
 * lists that section as cut. Read failures become Failure results and cancellation is rethrown,
 * while the file info tool reports every problem as successful text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Infra;
using EvleDor.Core.Infra.Strings;

namespace EvleDor.Core.Ai.Agent.Revit
{
    /// <summary>
    /// Snapshot questions for the Agent: rooms, areas, levels, sheets, schedules and the project file.
    /// The plugin returns all rows. The local copy only formats the table and cuts very long output.
    /// </summary>
    public static class OfflineModelTools
    {
        /// <summary>
        /// Tool names sent in each ToolDefinition. The schedule table schema's description names
        /// model_schedules literally, so renaming Schedules also means editing that text.
        /// </summary>
        public const string Rooms = "model_rooms";
        public const string Areas = "model_areas";
        public const string Levels = "model_levels";
        public const string Sheets = "model_sheets";
        public const string Schedules = "model_schedules";
        public const string ScheduleTable = "model_schedule_table";
        public const string FileInfo = "model_file_info";

        /// <summary>
        /// Limits used by AppendLines: at most 150 rows, and a row is skipped when the whole
        /// builder, header included, would pass 14000 characters.
        /// </summary>
        public const int MaxLines = 150;
        public const int MaxChars = 14000;

        /// <summary>
        /// Parameter schema for tools that take no arguments; additionalProperties false means the
        /// schema allows no argument at all.
        /// </summary>
        private const string NoArgs = "{\"type\":\"object\",\"properties\":{},\"required\":[],\"additionalProperties\":false}";

        /// <summary>Model snapshot tools for the chat. Empty when there is no tool set or no offline source.</summary>
        public static List<AgentTool> For(CompositeRevitTools composite, Func<string> projectFolder = null)
        {
            var tools = new List<AgentTool>();
            // A null tool set yields an empty list rather than an exception, unlike Create.
            if (composite == null) return tools;
            var offline = composite.Offline;
            if (offline != null)
                tools.AddRange(Create(offline, projectFolder));
            return tools;
        }

        public static List<AgentTool> Create(IOfflineModelSource source, Func<string> projectFolder = null)
        {
            if (source == null) throw new ArgumentNullException("source");
            var tools = new List<AgentTool>();
            // Only a source that also implements IOfflineModelData gets the five list tools and
            // the schedule table tool; any other source can at most get the file info tool.
            var data = source as IOfflineModelData;
            if (data != null)
            {
                // The argument JSON is ignored. The read task is started inside the lambda and
                // handed to Answer, which awaits it within its try block.
                tools.Add(Tool(Rooms, "solrivel.cards.model.offlineRoomsDescription", NoArgs,
                    (_, ct) => Answer(source, "rooms", "solrivel.cards.tools.snapshot.cols.rooms", data.Rooms(ct), RoomLines)));
                tools.Add(Tool(Areas, "solrivel.cards.model.offlineAreasDescription", NoArgs,
                    (_, ct) => Answer(source, "areas", "solrivel.cards.tools.snapshot.cols.areas", data.Areas(ct), AreaLines)));
                tools.Add(Tool(Levels, "solrivel.cards.model.offlineLevelsDescription", NoArgs,
                    (_, ct) => Answer(source, "levels", "solrivel.cards.tools.snapshot.cols.levels", data.Levels(ct), LevelLines)));
                tools.Add(Tool(Sheets, "solrivel.cards.model.offlineSheetsDescription", NoArgs,
                    (_, ct) => Answer(source, "sheets", "solrivel.cards.tools.snapshot.cols.sheets", data.Sheets(ct), SheetLines)));
                tools.Add(Tool(Schedules, "solrivel.cards.model.offlineSchedulesDescription", NoArgs,
                    (_, ct) => Answer(source, "schedules", "solrivel.cards.tools.snapshot.cols.schedules", data.Schedules(ct), ScheduleLines)));
                // The parsed name is passed to ScheduleTable as it comes from ParseString, with no
                // check of its own here.
                tools.Add(Tool(ScheduleTable, "solrivel.cards.model.offlineScheduleTableDescription",
                    "{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\",\"description\":\"The schedule name, exactly as listed by model_schedules.\"}},\"required\":[\"name\"],\"additionalProperties\":false}",
                    async (json, ct) => await TableAnswer(source, data, SolrivelTools.ParseString(json, "name"), ct).ConfigureAwait(false)));
            }
            // The file info tool depends only on the folder delegate, not on the snapshot source.
            if (projectFolder != null)
                tools.Add(Tool(FileInfo, "solrivel.cards.model.fileInfoDescription",
                    "{\"type\":\"object\",\"properties\":{\"file_name\":{\"type\":\"string\",\"description\":\"The name of a .rvt file in the project folder. Optional when there is only one.\"}},\"required\":[],\"additionalProperties\":false}",
                    (json, _) => Task.FromResult(FileInfoAnswer(projectFolder, SolrivelTools.ParseString(json, "file_name")))));
            return tools;
        }

        private static AgentTool Tool(string name, string descKey, string schema,
            Func<string, CancellationToken, Task<Core.Contracts.Result<string>>> run)
        {
            // A missing description key gives an empty description. Results are marked Untrusted
            // because they carry text taken from the model file.
            return new AgentTool
            {
                Definition = new ToolDefinition { Name = name, Description = SolrivelStrings.Find(descKey, false) ?? "", ParametersJson = schema },
                ResultTrust = Ai.Frozen.TrustLevel.Untrusted,
                SourceName = "solrivel.cards.source.modelSnapshot",
                IsRevitTool = true,
                Run = run
            };
        }

        private static async Task<Core.Contracts.Result<string>> Answer<T>(IOfflineModelSource source, string section, string colsKey,
            Task<Core.Contracts.Result<IReadOnlyList<T>>> read, Func<IReadOnlyList<T>, IEnumerable<string>> lines)
        {
            try
            {
                // Awaiting here lets a faulted read land in the catch below and become the generic
                // failure.
                var result = await read.ConfigureAwait(false);
                // The source's own error code and message are kept; "offline.failed" and the
                // no-data text are used only when they are null.
                if (!result.Ok)
                    return Core.Contracts.Result<string>.Failure(result.ErrorCode ?? "offline.failed",
                        result.UserMessageHe ?? L.T("solrivel.cards.tools.revit.noOfflineData"), result.ErrorCode);
                var sb = new StringBuilder();
                sb.Append(Header(source));
                // A null list is treated the same as an empty one.
                var rows = result.Value ?? new T[0];
                // An empty result shows the header and the empty message but no column heading,
                // and it still gets the partial note.
                if (rows.Count == 0)
                {
                    sb.Append('\n').Append(L.T("solrivel.cards.tools.snapshot.empty"));
                    AppendPartial(sb, source, section);
                    return Core.Contracts.Result<string>.Success(sb.ToString());
                }
                // The localized column heading comes first, so the row fields must stay in the
                // order that heading names.
                sb.Append('\n').Append(L.T(colsKey));
                AppendLines(sb, lines(rows));
                AppendPartial(sb, source, section);
                return Core.Contracts.Result<string>.Success(sb.ToString());
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                return Core.Contracts.Result<string>.Failure("offline.failed", L.T("solrivel.cards.tools.revit.noOfflineData"), "offline.failed");
            }
        }

        private static async Task<Core.Contracts.Result<string>> TableAnswer(IOfflineModelSource source, IOfflineModelData data, string name, CancellationToken ct)
        {
            try
            {
                var result = await data.ScheduleTable(name, ct).ConfigureAwait(false);
                // Unlike Answer, a successful result with a null table is also treated as a
                // failure.
                if (!result.Ok || result.Value == null)
                    return Core.Contracts.Result<string>.Failure(result.ErrorCode ?? "offline.failed",
                        result.UserMessageHe ?? L.T("solrivel.cards.tools.revit.noOfflineData"), result.ErrorCode);
                var table = result.Value;
                var sb = new StringBuilder();
                // Header first, then the schedule's own name on its own line.
                sb.Append(Header(source)).Append('\n').Append(One(table.Name));
                // The column line is left out when the table has no columns, so the first row
                // directly follows the name.
                if (table.Columns.Count > 0)
                    sb.Append('\n').Append(string.Join(" | ", table.Columns.Select(One)));
                // Each cell goes through One, so a pipe inside a cell cannot be mistaken for a
                // column break.
                var lines = table.Rows.Select(row => string.Join(" | ", row.Select(One)));
                AppendLines(sb, lines);
                // {shown} is the number of rows received, not the number AppendLines kept, and
                // {total} is "?" because the real total is not known here.
                if (table.Truncated)
                    sb.Append('\n').Append(L.T("solrivel.cards.tools.snapshot.scheduleCut")
                        .Replace("{shown}", table.Rows.Count.ToString(CultureInfo.InvariantCulture)).Replace("{total}", "?"));
                // Schedule tables share the "schedules" section name with the schedule list for
                // the partial note.
                AppendPartial(sb, source, "schedules");
                return Core.Contracts.Result<string>.Success(sb.ToString());
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                return Core.Contracts.Result<string>.Failure("offline.failed", L.T("solrivel.cards.tools.revit.noOfflineData"), "offline.failed");
            }
        }

        /// <summary>"Snapshot from &lt;date&gt;" with a question mark when there is no saved time.</summary>
        public static string Header(IOfflineModelSource source)
        {
            var asOf = source.AsOfUtc;
            // With no saved time the date shows as "?" instead of the header being dropped.
            return L.T("solrivel.cards.tools.snapshot.from").Replace("{date}", asOf.HasValue ? RevitConnectionText.DateText(asOf.Value) : "?");
        }

        private static void AppendPartial(StringBuilder sb, IOfflineModelSource source, string section)
        {
            // Sources that do not implement IOfflineSnapshotInfo never get the partial note;
            // section names must match exactly and by case.
            var info = source as IOfflineSnapshotInfo;
            if (info != null && info.TruncatedSections.Any(x => string.Equals(x, section, StringComparison.Ordinal)))
                sb.Append('\n').Append(L.T("solrivel.cards.tools.snapshot.partial"));
        }

        private static void AppendLines(StringBuilder sb, IEnumerable<string> lines)
        {
            // Every line is enumerated even after the caps are reached, so total counts them all.
            int shown = 0, total = 0;
            foreach (var line in lines)
            {
                total++;
                // The +1 counts the newline. Because this is continue rather than break, a long
                // line can be skipped while a later, shorter one still fits. Example: 180 short
                // rows give 150 shown and a note with n=30.
                if (shown >= MaxLines || sb.Length + line.Length + 1 > MaxChars) continue;
                sb.Append('\n').Append(line);
                shown++;
            }
            if (total > shown)
                sb.Append('\n').Append(L.T("solrivel.cards.tools.snapshot.more").Replace("{n}", (total - shown).ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Area, perimeter and volume prefer the formatted text and fall back to the raw number
        /// with a metric unit.
        /// </summary>
        private static IEnumerable<string> RoomLines(IReadOnlyList<OfflineRoom> rooms)
            => rooms.Select(r => string.Join(" | ", One(r.Number), One(r.Name), One(r.Level),
                Value(r.AreaText, r.Area, "m2"), Value(r.PerimeterText, r.Perimeter, "m"), Value(r.VolumeText, r.Volume, "m3")));

        private static IEnumerable<string> AreaLines(IReadOnlyList<OfflineArea> areas)
            => areas.Select(a => string.Join(" | ", One(a.Scheme), One(a.Number), One(a.Name), Value(a.AreaText, a.Area, "m2")));

        /// <summary>
        /// A level without an elevation still gets its row, with an empty second column.
        /// </summary>
        private static IEnumerable<string> LevelLines(IReadOnlyList<OfflineLevel> levels)
            => levels.Select(l => One(l.Name) + " | " + (l.Elevation.HasValue ? Num(l.Elevation.Value) : ""));

        private static IEnumerable<string> SheetLines(IReadOnlyList<OfflineSheet> sheets)
            => sheets.Select(s => One(s.Number) + " | " + One(s.Name));

        private static IEnumerable<string> ScheduleLines(IReadOnlyList<OfflineScheduleInfo> list)
            => list.Select(s => One(s.Name) + " | " + s.RowCount.ToString(CultureInfo.InvariantCulture));

        /// <summary>The formatted string when there is one, otherwise the raw number with its unit.</summary>
        private static string Value(string text, double? raw, string unit)
        {
            // Example: text "" and raw 12.5 with "m2" gives "12.5 m2"; null text and null raw give
            // "".
            var t = One(text);
            if (t.Length > 0) return t;
            return raw.HasValue ? Num(raw.Value) + " " + unit : "";
        }

        /// <summary>
        /// At most four decimals with invariant digits, e.g. 3.14159 gives "3.1416" and 2.0 gives
        /// "2".
        /// </summary>
        private static string Num(double d) => d.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Line breaks become spaces and pipes become slashes, so "A|B\nC" turns into "A/B C"
        /// before CleanValue and Trim, keeping one item per row and the columns intact.
        /// </summary>
        private static string One(string value) => CardText.CleanValue((value ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('|', '/')).Trim();

        /// <summary>Version, worksharing and central file for a project file. Safe when there is no folder or no matching file.</summary>
        private static Core.Contracts.Result<string> FileInfoAnswer(Func<string> projectFolder, string fileName)
        {
            try
            {
                string folder = null;
                // An exception from the folder delegate is swallowed and treated as having no
                // folder.
                try { folder = projectFolder(); } catch (Exception) { }
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    return Core.Contracts.Result<string>.Success(L.T("solrivel.cards.tools.noProjectFolder"));
                // Only the top folder, so backup and worksharing sub folders are not listed.
                var files = new List<string>();
                // The listing stops at 200 files so a crowded folder cannot make the scan
                // unbounded.
                foreach (var f in Directory.EnumerateFiles(folder, "*.rvt", SearchOption.TopDirectoryOnly))
                {
                    files.Add(f);
                    if (files.Count >= 200) break;
                }
                // The name is matched against the file name only, ignoring case. With no name
                // given, a single file in the folder is picked on its own.
                var want = (fileName ?? "").Trim();
                string path = null;
                if (want.Length > 0)
                    path = files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), want, StringComparison.OrdinalIgnoreCase));
                else if (files.Count == 1)
                    path = files[0];
                // With no match, the tool returns the sorted file names so the caller can ask
                // again with one of them, or the none text when there are no files.
                if (path == null)
                    return Core.Contracts.Result<string>.Success(files.Count == 0 ? L.T("solrivel.cards.tools.fileInfo.none")
                        : string.Join("\n", files.Select(f => One(Path.GetFileName(f))).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));
                return Core.Contracts.Result<string>.Success(FileInfoText(RvtBasicFileInfo.Read(path)));
            }
            catch (Exception) { return Core.Contracts.Result<string>.Success(L.T("solrivel.cards.tools.fileInfo.none")); }
        }

        /// <summary>The text the tool returns: version, worksharing, modification date and central file. A question mark when the version or date could not be read.</summary>
        public static string FileInfoText(RvtFileInfo info)
        {
            if (info == null) return L.T("solrivel.cards.tools.fileInfo.none");
            // Worksharing has three states; null shows the unknown wording.
            var ws = info.Worksharing == true ? L.T("solrivel.cards.tools.fileInfo.wsOn")
                : (info.Worksharing == false ? L.T("solrivel.cards.tools.fileInfo.wsOff") : L.T("solrivel.cards.tools.fileInfo.wsUnknown"));
            string date = info.LastSaveUtc.HasValue ? RevitConnectionText.DateText(info.LastSaveUtc.Value) : "?";
            // An empty version shows as "?", and the version text is cleaned by One like every
            // other field.
            string text = L.T("solrivel.cards.tools.fileInfo.line").Replace("{version}", info.RevitVersion.Length > 0 ? One(info.RevitVersion) : "?").Replace("{ws}", ws).Replace("{date}", date);
            // The central line is added only when CentralName finds a path to show.
            if (info.CentralName.Length > 0)
                text += "\n" + L.T("solrivel.cards.tools.fileInfo.central").Replace("{name}", One(info.CentralName));
            return text;
        }
    }
}
