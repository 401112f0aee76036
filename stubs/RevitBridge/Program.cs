// STAND-IN for the Revit MCP bridge exe (solrivel-mcp.exe) and the Revit add-in behind it.
// Revit is a CAD host and is not rebuilt here: this program plays both over a folder it is given
// (REVIT_BRIDGE_FOLDER, or the first argument). It speaks the newline-delimited JSON-RPC of
// McpClient (initialize, notifications/initialized, tools/call) on stdin/stdout, with the tools
// McpRevitTools calls.
//
// Plain rules over the folder:
// - Revit is running while the folder exists; its open model is the folder's first *.rvt file
//   (title and model key = the file name without extension, a cloud model when the key starts
//   with "cloud-"); no *.rvt = Revit without a document.
// - The links are the folder's *.dwg and *.dxf files, read as UTF-8 text. A Hebrew word that
//   starts with a final letter (ך ם ן ף ץ) was stored reversed: the link is broken_hebrew. A link
//   with a backup beside it (<file>.bak) is fixed; one that is not UTF-8 is unreadable; the rest
//   are clean.
// - Fixing keeps a backup (<file>.bak) and rewrites each reversed run of Hebrew in logical order.
// - Licence server stand-in: never licensed. A fresh trial holds 10 uses, counted in
//   <folder>/.bridge-trial; a fix costs one use per DWG file it rewrites (DXF is free) and a run
//   the trial cannot cover is refused whole ({"error":"license"}), nothing written.
// - Every tool call adds a line to <folder>/bridge.log, which vitruvius_read_log tails.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RevitBridge
{
    public static class Program
    {
        private const int FreshTrialUses = 10;
        private static readonly Regex HebrewRun = new Regex("[\u05D0-\u05EA]+(?:[ ]+[\u05D0-\u05EA]+)*");
        private static readonly Regex HebrewWord = new Regex("[\u05D0-\u05EA]+");
        private const string FinalLetters = "\u05DA\u05DD\u05DF\u05E3\u05E5";
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        private static string _folder = "";

        public static int Main(string[] args)
        {
            _folder = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("REVIT_BRIDGE_FOLDER") ?? "";
            var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            string line;
            while ((line = stdin.ReadLine()) != null)
            {
                JsonObject message;
                try { message = JsonNode.Parse(line) as JsonObject; }
                catch (Exception) { continue; }
                // Notifications carry no id and get no reply.
                if (message == null || message["id"] == null) continue;
                JsonObject reply = Answer((string)message["method"], message["params"] as JsonObject);
                reply["jsonrpc"] = "2.0";
                reply["id"] = message["id"].DeepClone();
                stdout.WriteLine(reply.ToJsonString());
            }
            return 0;
        }

        private static JsonObject Answer(string method, JsonObject parameters)
        {
            // The handshake agrees to the protocol version the client asks for and offers tools.
            if (method == "initialize")
            {
                return new JsonObject
                {
                    ["result"] = new JsonObject
                    {
                        ["protocolVersion"] = parameters?["protocolVersion"]?.DeepClone(),
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    }
                };
            }
            if (method != "tools/call")
                return new JsonObject { ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found" } };

            string tool = (string)parameters?["name"] ?? "";
            JsonObject arguments = parameters?["arguments"] as JsonObject ?? new JsonObject();
            JsonObject result;
            string text;
            switch (tool)
            {
                case "vitruvius_status": result = Status(); break;
                case "vitruvius_scan_links": result = Running() ? Scan() : Error("no_active_document"); break;
                case "vitruvius_fix_text": result = Running() ? Fix(arguments) : Error("no_active_document"); break;
                case "vitruvius_license_status": result = License(); break;
                case "vitruvius_read_log": result = null; break;
                default: result = Error("unknown_tool"); break;
            }
            bool isError = result?["error"] != null;
            Log(tool + (isError ? " error " + (string)result["error"] : " ok"));
            // The log is plain text; every other answer is a JSON envelope.
            text = result == null ? ReadLog((int?)arguments["lines"] ?? 80) : result.ToJsonString();
            return new JsonObject
            {
                ["result"] = new JsonObject
                {
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                    ["isError"] = isError,
                }
            };
        }

        private static bool Running() => _folder.Length > 0 && Directory.Exists(_folder);

        private static JsonObject Error(string code) => new JsonObject { ["error"] = code };

        private static JsonObject Status()
        {
            // Revit closed: the bridge answers without a live add-in and without a heartbeat.
            if (!Running()) return new JsonObject { ["live"] = false };
            string model = Directory.GetFiles(_folder, "*.rvt").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            string key = model == null ? "" : Path.GetFileNameWithoutExtension(model);
            return new JsonObject
            {
                ["live"] = true,
                ["heartbeat"] = new JsonObject { ["pid"] = Environment.ProcessId },
                ["status"] = new JsonObject
                {
                    ["hasActiveDocument"] = model != null,
                    ["documentTitle"] = key,
                    ["caps"] = new JsonArray("scan_status", "fix_outcome_v2", "pricing"),
                    ["modelKey"] = key,
                    ["cloud"] = key.StartsWith("cloud-", StringComparison.Ordinal),
                }
            };
        }

        private static List<string> Links()
        {
            return Directory.GetFiles(_folder)
                .Where(f => f.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal).ToList();
        }

        private static bool IsDwg(string path) => path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase);

        /// <summary>The link's text, or null when it is not UTF-8.</summary>
        private static string Read(string path)
        {
            try { return Utf8.GetString(File.ReadAllBytes(path)); }
            catch (Exception) { return null; }
        }

        private static bool Reversed(string text)
            => HebrewWord.Matches(text).Any(m => m.Length > 1 && FinalLetters.IndexOf(m.Value[0]) >= 0);

        private static string StatusOf(string path)
        {
            string text = Read(path);
            if (text == null) return "unreadable";
            if (Reversed(text)) return "broken_hebrew";
            return File.Exists(path + ".bak") ? "fixed" : "clean";
        }

        private static JsonObject Scan()
        {
            var links = new JsonArray();
            foreach (string path in Links())
            {
                string status = StatusOf(path);
                links.Add(new JsonObject
                {
                    ["name"] = Path.GetFileName(path),
                    ["sourcePath"] = path,
                    ["format"] = IsDwg(path) ? "Dwg" : "Dxf",
                    ["readable"] = status != "unreadable",
                    ["fixed"] = status == "fixed",
                    ["status"] = status,
                });
            }
            return new JsonObject { ["links"] = links };
        }

        private static JsonObject Fix(JsonObject arguments)
        {
            List<string> links = Links();
            List<string> asked = (arguments["paths"] as JsonArray)?.Select(p => (string)p).ToList()
                ?? links.Where(l => StatusOf(l) == "broken_hebrew").ToList();
            var todo = new List<string>();
            var failed = new List<string>();
            foreach (string p in asked)
            {
                string link = links.FirstOrDefault(l => string.Equals(l, p, StringComparison.OrdinalIgnoreCase));
                if (link == null || StatusOf(link) == "unreadable") failed.Add(p);
                else if (StatusOf(link) == "broken_hebrew") todo.Add(link);
            }

            int cost = todo.Count(IsDwg);
            int left = TrialLeft();
            if (cost > left) return Error("license");

            foreach (string link in todo)
            {
                string text = Read(link);
                File.Copy(link, link + ".bak", true);
                string fixedText = string.Join("\n", text.Split('\n')
                    .Select(l => Reversed(l) ? HebrewRun.Replace(l, m => new string(m.Value.Reverse().ToArray())) : l));
                File.WriteAllText(link, fixedText, new UTF8Encoding(false));
            }
            if (cost > 0) File.WriteAllText(TrialFile(), (left - cost).ToString());

            return new JsonObject
            {
                ["requested"] = asked.Count,
                ["fixed"] = todo.Count,
                ["failed"] = failed.Count,
                ["backupSaved"] = todo.Count > 0,
                ["firstFailedFile"] = failed.FirstOrDefault() ?? "",
                ["trialUsesConsumed"] = cost,
            };
        }

        private static string TrialFile() => Path.Combine(_folder, ".bridge-trial");

        private static int TrialLeft()
        {
            try { return File.Exists(TrialFile()) ? Math.Max(0, int.Parse(File.ReadAllText(TrialFile()).Trim())) : FreshTrialUses; }
            catch (Exception) { return 0; }
        }

        private static JsonObject License()
        {
            int left = Running() ? TrialLeft() : 0;
            return new JsonObject
            {
                ["licensed"] = false,
                ["state"] = left > 0 ? "trial" : "trial_exhausted",
                ["trialUsesLeft"] = left,
            };
        }

        private static string LogFile() => Path.Combine(_folder, "bridge.log");

        private static void Log(string entry)
        {
            if (!Running()) return;
            try { File.AppendAllText(LogFile(), DateTime.UtcNow.ToString("o") + " " + entry + "\n"); }
            catch (IOException) { /* two bridges may write at once; a lost line is no fault */ }
        }

        private static string ReadLog(int lines)
        {
            string[] all = Running() && File.Exists(LogFile()) ? File.ReadAllLines(LogFile()) : new string[0];
            return string.Join("\n", all.Skip(Math.Max(0, all.Length - lines)));
        }
    }
}
