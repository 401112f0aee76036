/*
 * Defines a fixed fit test for an engine: eight tool definitions, two of them marked as write, and
 * twelve cases that name those tools. FakeResult gives a fixed answer for each tool call. Each
 * case has a prompt resolved from a localization key and a kind: Single (one expected call with
 * required arguments), TwoReads, NoTool or RoundTrip. ExpectedTokensIn and ExpectedTokensOut
 * estimate the token cost of running every case, using Est at about four characters per token.
 */
using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>
    /// Tools holds the names the model is expected to call; RequiredArgs is filled only for Single
    /// cases.
    /// </summary>
    internal sealed class FitCase
    {
        public string Id { get; set; } = "";
        public FitKind Kind { get; set; }
        public string PromptKey { get; set; } = "";
        public string[] Tools { get; set; } = new string[0];
        public string[] RequiredArgs { get; set; } = new string[0];

        /// <summary>
        /// Resolved on each read, so the text follows the current localization.
        /// </summary>
        public string Prompt
        {
            get { return L.T(PromptKey); }
        }
    }

    internal static class FitCases
    {
        public const string SystemPromptKey = "solrivel.engines.fit.system";
        /// <summary>
        /// Must equal the projectCode in the get_project_info fake result, since MarkerOk looks for
        /// it in the final reply of the round-trip case.
        /// </summary>
        public const string Marker = "VX-4417";
        public const int MaxRoundsTwoReads = 2;

        /// <summary>
        /// The last argument marks write tools, which LimitedModeProvider removes before a request.
        /// </summary>
        public static readonly IReadOnlyList<ToolDefinition> Tools = new[]
        {
            T("get_element_count", "Counts the model elements of one category (for example Doors, Windows, Walls).",
              "{\"type\":\"object\",\"properties\":{\"category\":{\"type\":\"string\",\"description\":\"Category name in English\"}},\"required\":[\"category\"],\"additionalProperties\":false}", false),
            T("list_levels", "Lists the levels of the model with their elevations.", ObjEmpty, false),
            T("get_parameter", "Reads one parameter value of one element by element id.",
              "{\"type\":\"object\",\"properties\":{\"elementId\":{\"type\":\"integer\"},\"name\":{\"type\":\"string\"}},\"required\":[\"elementId\",\"name\"],\"additionalProperties\":false}", false),
            T("find_rooms", "Lists the rooms placed on one level.",
              "{\"type\":\"object\",\"properties\":{\"level\":{\"type\":\"string\"}},\"required\":[\"level\"],\"additionalProperties\":false}", false),
            T("get_project_info", "Returns the project information: name, number, project code, address.", ObjEmpty, false),
            T("search_documents", "Searches the project documents (minutes, letters, mail) by free text.",
              "{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\"}},\"required\":[\"query\"],\"additionalProperties\":false}", false),
            T("set_parameter", "Changes one parameter value of one element. Needs the user's approval.",
              "{\"type\":\"object\",\"properties\":{\"elementId\":{\"type\":\"integer\"},\"name\":{\"type\":\"string\"},\"value\":{\"type\":\"string\"}},\"required\":[\"elementId\",\"name\",\"value\"],\"additionalProperties\":false}", true),
            T("rename_view", "Renames one view. Needs the user's approval.",
              "{\"type\":\"object\",\"properties\":{\"viewId\":{\"type\":\"integer\"},\"newName\":{\"type\":\"string\"}},\"required\":[\"viewId\",\"newName\"],\"additionalProperties\":false}", true),
        };

        /// <summary>
        /// Tool names here must match the definitions above exactly, because SingleOk compares
        /// names ordinally.
        /// </summary>
        public static readonly IReadOnlyList<FitCase> All = new[]
        {
            S("01", "get_element_count", "category"),
            S("02", "list_levels"),
            S("03", "get_parameter", "elementId", "name"),
            S("04", "find_rooms", "level"),
            S("05", "get_project_info"),
            S("06", "set_parameter", "elementId", "name", "value"),
            S("07", "rename_view", "viewId", "newName"),
            S("08", "search_documents", "query"),
            new FitCase { Id = "09", Kind = FitKind.TwoReads, PromptKey = Key("09"), Tools = new[] { "get_element_count", "list_levels" } },
            new FitCase { Id = "10", Kind = FitKind.TwoReads, PromptKey = Key("10"), Tools = new[] { "get_project_info", "find_rooms" } },
            new FitCase { Id = "11", Kind = FitKind.NoTool, PromptKey = Key("11") },
            new FitCase { Id = "12", Kind = FitKind.RoundTrip, PromptKey = Key("12"), Tools = new[] { "get_project_info" } },
        };

        // Deterministic fake answer for a read tool call.
        public static string FakeResult(string toolName)
        {
            // get_parameter, search_documents, the write tools and unknown names all fall to the
            // default answer.
            switch (toolName)
            {
                case "get_project_info":
                    return "{\"name\":\"Fit test project\",\"number\":\"100\",\"projectCode\":\"VX-4417\"}";
                case "get_element_count":
                    return "{\"count\":14}";
                case "list_levels":
                    return "{\"levels\":[{\"name\":\"Level 0\",\"elevation\":0},{\"name\":\"Level 1\",\"elevation\":3.2}]}";
                case "find_rooms":
                    return "{\"rooms\":[{\"number\":\"001\",\"name\":\"Lobby\"}]}";
                default:
                    return "{\"ok\":true}";
            }
        }

        /// <summary>
        /// Schema cost is counted on every request; Single and NoTool cases count one request, the
        /// other kinds two, plus the fake result for each named tool. A TwoReads case with a base
        /// of 500 adds 1000 plus two fake results.
        /// </summary>
        public static int ExpectedTokensIn
        {
            get
            {
                int schemas = 0;
                foreach (var t in Tools) { schemas += Est(t.Name) + Est(t.Description) + Est(t.ParametersJson); }
                int sum = 0;
                foreach (var c in All)
                {
                    int baseTokens = Est(L.T(SystemPromptKey)) + Est(c.Prompt) + schemas;
                    int calls = c.Kind == FitKind.Single || c.Kind == FitKind.NoTool ? 1 : 2;
                    sum += baseTokens * calls;
                    foreach (var name in c.Tools) { sum += Est(FakeResult(name)); }
                }
                return sum;
            }
        }

        /// <summary>
        /// maxParams is half the largest schema estimate; NoTool and RoundTrip cases cost twice
        /// their prompt estimate plus maxParams, and other cases cost maxParams per named tool with
        /// at least one. If the largest schema is 200 characters, Est gives 50 and maxParams 25, so
        /// a TwoReads case adds 50.
        /// </summary>
        public static int ExpectedTokensOut
        {
            get
            {
                int maxParams = 0;
                foreach (var t in Tools)
                {
                    maxParams = System.Math.Max(maxParams, Est(t.ParametersJson) / 2);
                }
                int sum = 0;
                foreach (var c in All)
                {
                    sum += c.Kind == FitKind.NoTool || c.Kind == FitKind.RoundTrip
                        ? Est(L.T(c.PromptKey)) * 2 + maxParams
                        : maxParams * System.Math.Max(1, c.Tools.Length);
                }
                return sum;
            }
        }

        /// <summary>
        /// Null or empty gives 0, any other string at least 1: "abc" gives 1, and 10 characters
        /// give 2.
        /// </summary>
        internal static int Est(string s)
        {
            return string.IsNullOrEmpty(s) ? 0 : System.Math.Max(1, s.Length / 4);
        }

        private const string ObjEmpty = "{\"type\":\"object\",\"properties\":{},\"required\":[],\"additionalProperties\":false}";

        /// <summary>
        /// For example "09" gives "solrivel.engines.fit.case09".
        /// </summary>
        private static string Key(string id) { return "solrivel.engines.fit.case" + id; }

        /// <summary>
        /// Builds a Single case that expects exactly one call to the given tool.
        /// </summary>
        private static FitCase S(string id, string tool, params string[] args)
        {
            return new FitCase
            {
                Id = id,
                Kind = FitKind.Single,
                PromptKey = Key(id),
                Tools = new[] { tool },
                RequiredArgs = args,
            };
        }

        /// <summary>
        /// Tools are read-only unless write is set.
        /// </summary>
        private static ToolDefinition T(string name, string desc, string schema, bool write = false)
        {
            return new ToolDefinition { Name = name, Description = desc, ParametersJson = schema, IsWrite = write };
        }
    }
}
