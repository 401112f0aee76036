// Stand-in for the AI engine services: the reply rules shared by the four wire formats.
// A request is read into one plain conversation, and the answer follows from it alone:
//  - tools on offer and the last user text names one or more of them: each named tool is
//    called, with the JSON object written right after its name as arguments ({} when none);
//  - tool results since the last user text: a text reply listing them;
//  - a last user text that opens with a JSON schema: the object StructuredReply.cs builds;
//  - a meeting prompt: the reply the rules in MeetingRules.cs give;
//  - otherwise a text reply quoting the last user text.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Engines
{
    /// <summary>One message of a request, whatever service sent it.</summary>
    public sealed class Turn
    {
        /// <summary>user | assistant | tool.</summary>
        public string Role = "";
        public string Text = "";
        /// <summary>The calls an assistant turn made: id and tool name.</summary>
        public List<KeyValuePair<string, string>> Calls = new List<KeyValuePair<string, string>>();
        /// <summary>For a tool turn: the call it answers, and the tool name when the wire gives it.</summary>
        public string CallId = "";
        public string Name = "";
    }

    /// <summary>A tool call the stand-in answers with.</summary>
    public sealed class Call
    {
        public string Name = "";
        public JsonObject Args = new JsonObject();
    }

    /// <summary>What the stand-in says back: text, or calls.</summary>
    public sealed class Answer
    {
        public string Text = "";
        public List<Call> Calls = new List<Call>();
    }

    /// <summary>A chat request read into one shape.</summary>
    public sealed class Conversation
    {
        public string Model = "";
        public List<string> Tools = new List<string>();
        public List<Turn> Turns = new List<Turn>();

        /// <summary>The user text the conversation last ended on, or "".</summary>
        public string LastUserText()
        {
            for (int i = Turns.Count - 1; i >= 0; i--)
            {
                if (Turns[i].Role == "user") { return Turns[i].Text; }
            }
            return "";
        }

        public Answer Reply()
        {
            var answer = new Answer();
            var results = new List<string>();
            for (int i = Turns.Count - 1; i >= 0 && Turns[i].Role != "user"; i--)
            {
                if (Turns[i].Role == "tool") { results.Insert(0, NameOf(Turns[i]) + ": " + Turns[i].Text); }
            }
            if (results.Count > 0)
            {
                answer.Text = "Tool results: " + string.Join("; ", results);
                return answer;
            }
            string text = LastUserText();
            string structured = StructuredReply.For(text);
            if (structured != null)
            {
                answer.Text = structured;
                return answer;
            }
            foreach (var call in NamedTools(text)) { answer.Calls.Add(call); }
            if (answer.Calls.Count == 0) { answer.Text = MeetingRules.Answer(this) ?? "You wrote: " + text; }
            return answer;
        }

        // A tool result names its tool directly, or through the call it answers.
        private string NameOf(Turn tool)
        {
            if (tool.Name.Length > 0) { return tool.Name; }
            foreach (var t in Turns)
            {
                foreach (var c in t.Calls) { if (c.Key == tool.CallId) { return c.Value; } }
            }
            return tool.CallId;
        }

        /// <summary>The offered tools the text names as a whole word, in the order they appear.</summary>
        private List<Call> NamedTools(string text)
        {
            var found = new SortedList<int, Call>();
            foreach (var tool in Tools)
            {
                int at = WordAt(text, tool);
                if (at < 0 || found.ContainsKey(at)) { continue; }
                found.Add(at, new Call { Name = tool, Args = ArgsAfter(text, at + tool.Length) });
            }
            return new List<Call>(found.Values);
        }

        private static int WordAt(string text, string word)
        {
            if (word.Length == 0) { return -1; }
            for (int at = text.IndexOf(word, StringComparison.Ordinal); at >= 0; at = text.IndexOf(word, at + 1, StringComparison.Ordinal))
            {
                bool before = at == 0 || !IsWordChar(text[at - 1]);
                int end = at + word.Length;
                bool after = end == text.Length || !IsWordChar(text[end]);
                if (before && after) { return at; }
            }
            return -1;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }

        /// <summary>The JSON object starting right after the name (spaces allowed), or {}.</summary>
        private static JsonObject ArgsAfter(string text, int from)
        {
            int end;
            return ObjectAt(text, from, out end) ?? new JsonObject();
        }

        /// <summary>
        /// The JSON object starting at <paramref name="from"/> (spaces allowed before it), or null;
        /// <paramref name="end"/> is the index just past it.
        /// </summary>
        public static JsonObject ObjectAt(string text, int from, out int end)
        {
            end = from;
            int i = from;
            while (i < text.Length && text[i] == ' ') { i++; }
            if (i >= text.Length || text[i] != '{') { return null; }
            int depth = 0;
            bool inString = false;
            for (int j = i; j < text.Length; j++)
            {
                char c = text[j];
                if (inString)
                {
                    if (c == '\\') { j++; }
                    else if (c == '"') { inString = false; }
                    continue;
                }
                if (c == '"') { inString = true; }
                else if (c == '{') { depth++; }
                else if (c == '}' && --depth == 0)
                {
                    end = j + 1;
                    try { return JsonNode.Parse(text.Substring(i, j - i + 1)) as JsonObject; }
                    catch (System.Text.Json.JsonException) { return null; }
                }
            }
            return null;
        }

        /// <summary>A rough token count: four characters a token, at least one.</summary>
        public static int Tokens(string text)
        {
            return Math.Max(1, (text ?? "").Length / 4);
        }

        /// <summary>The text of a content value that is a string or an array of text blocks.</summary>
        public static string TextOf(JsonNode content, params string[] textTypes)
        {
            if (content == null) { return ""; }
            if (content is JsonValue) { return content.GetValue<string>(); }
            var sb = new StringBuilder();
            foreach (var block in content.AsArray())
            {
                string type = (string)block?["type"] ?? "";
                if (Array.IndexOf(textTypes, type) >= 0) { sb.Append((string)block["text"] ?? ""); }
            }
            return sb.ToString();
        }
    }
}
