// Stand-in for the AI engine services: the four wire formats (Anthropic Messages, OpenAI
// Responses, Gemini generateContent, Azure OpenAI chat completions) and their model lists,
// each with the service's own key check and error bodies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs.Engines
{
    /// <summary>One HTTP request as the services read it; the path is below the service prefix.</summary>
    public sealed class Request
    {
        public string Method = "";
        public string Path = "";
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body = "";

        public string Header(string name)
        {
            string v;
            return Headers.TryGetValue(name, out v) ? v : "";
        }

        public string Bearer()
        {
            return TokenClaims.BearerOf(Header("Authorization"));
        }
    }

    /// <summary>One reply: a status and a JSON body.</summary>
    public sealed class Reply
    {
        public int Status = 200;
        public JsonNode Body = new JsonObject();

        public static Reply Of(int status, JsonNode body)
        {
            return new Reply { Status = status, Body = body };
        }
    }

    /// <summary>What every service stand-in answers.</summary>
    public abstract class Service
    {
        private static int _ids;

        /// <summary>The path segment the service is reached under: /anthropic, /openai, ...</summary>
        public abstract string Name { get; }
        public abstract bool KeyOk(Request r);
        public abstract Reply KeyRefused();
        /// <summary>The path below the service prefix that lists its models.</summary>
        protected abstract string ModelsPath { get; }
        public abstract Reply Models(Request r, IReadOnlyList<string> served);
        /// <summary>The chat request read into the shared shape, or null when the path is not a chat call.</summary>
        public abstract Conversation ReadChat(Request r, JsonNode body);
        public abstract Reply Write(Answer a, int tokensIn);
        public abstract Reply Busy();
        public abstract Reply Gone(string model);

        public bool IsModels(Request r) => r.Method == "GET" && r.Path == ModelsPath;

        /// <summary>
        /// The conversation of a POST to <paramref name="path"/> whose body names the model and
        /// lists tools by "name" (Anthropic, OpenAI), or null for any other call.
        /// </summary>
        protected static Conversation BodyChat(Request r, string path, JsonNode body)
        {
            if (r.Method != "POST" || r.Path != path) { return null; }
            var c = new Conversation { Model = (string)body["model"] ?? "" };
            foreach (var tool in body["tools"]?.AsArray() ?? new JsonArray()) { c.Tools.Add((string)tool["name"] ?? ""); }
            return c;
        }

        protected static string NextId(string prefix)
        {
            return prefix + Interlocked.Increment(ref _ids).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The served models after the one the query's <paramref name="cursor"/> names, as many as
        /// its <paramref name="size"/> asks for (all when it does not say).
        /// </summary>
        protected static List<string> Page(Request r, IReadOnlyList<string> served, string cursor, string size, out bool more)
        {
            string after, asked;
            int start = 0, limit;
            if (r.Query.TryGetValue(cursor, out after) && !string.IsNullOrEmpty(after))
            {
                int at = served.ToList().IndexOf(after);
                start = at < 0 ? served.Count : at + 1;
            }
            if (!r.Query.TryGetValue(size, out asked) || !int.TryParse(asked, NumberStyles.Integer, CultureInfo.InvariantCulture, out limit) || limit <= 0)
            {
                limit = served.Count;
            }
            var page = served.Skip(start).Take(limit).ToList();
            more = start + page.Count < served.Count;
            return page;
        }
    }

    /// <summary>The Messages API: x-api-key keys "sk-ant-...".</summary>
    public sealed class AnthropicService : Service
    {
        private static readonly Regex KeyShape = new Regex(@"\Ask-ant-[A-Za-z0-9_-]{20,}\z");

        public override string Name => "anthropic";
        public override bool KeyOk(Request r) => KeyShape.IsMatch(r.Header("x-api-key"));
        public override Reply KeyRefused() => Error(401, "authentication_error", "invalid x-api-key");
        public override Reply Busy() => Error(429, "rate_limit_error", "Number of requests has exceeded your rate limit.");
        public override Reply Gone(string model) => Error(404, "not_found_error", "model: " + model);
        protected override string ModelsPath => "/v1/models";

        public override Reply Models(Request r, IReadOnlyList<string> served)
        {
            bool more;
            var page = Page(r, served, "after_id", "limit", out more);
            var data = new JsonArray();
            foreach (var id in page) { data.Add(new JsonObject { ["id"] = id, ["display_name"] = id }); }
            return Reply.Of(200, new JsonObject { ["data"] = data, ["has_more"] = more, ["last_id"] = page.LastOrDefault() });
        }

        public override Conversation ReadChat(Request r, JsonNode body)
        {
            var c = BodyChat(r, "/v1/messages", body);
            if (c == null) { return null; }
            foreach (var m in body["messages"]?.AsArray() ?? new JsonArray())
            {
                string role = (string)m["role"] ?? "";
                var content = m["content"];
                if (content is JsonValue) { c.Turns.Add(new Turn { Role = role, Text = content.GetValue<string>() }); continue; }
                var said = new Turn { Role = role };
                foreach (var block in content?.AsArray() ?? new JsonArray())
                {
                    switch ((string)block["type"])
                    {
                        case "text": said.Text += (string)block["text"] ?? ""; break;
                        case "tool_use": said.Calls.Add(new KeyValuePair<string, string>((string)block["id"] ?? "", (string)block["name"] ?? "")); break;
                        case "tool_result":
                            c.Turns.Add(new Turn { Role = "tool", CallId = (string)block["tool_use_id"] ?? "", Text = Conversation.TextOf(block["content"], "text") });
                            break;
                    }
                }
                if (said.Text.Length > 0 || said.Calls.Count > 0 || role == "assistant") { c.Turns.Add(said); }
            }
            return c;
        }

        public override Reply Write(Answer a, int tokensIn)
        {
            var content = new JsonArray();
            if (a.Text.Length > 0) { content.Add(new JsonObject { ["type"] = "text", ["text"] = a.Text }); }
            foreach (var call in a.Calls)
            {
                content.Add(new JsonObject { ["type"] = "tool_use", ["id"] = NextId("toolu_stand_in_"), ["name"] = call.Name, ["input"] = call.Args });
            }
            return Reply.Of(200, new JsonObject
            {
                ["content"] = content,
                ["stop_reason"] = a.Calls.Count > 0 ? "tool_use" : "end_turn",
                ["usage"] = new JsonObject { ["input_tokens"] = tokensIn, ["output_tokens"] = Conversation.Tokens(content.ToJsonString()) },
            });
        }

        private static Reply Error(int status, string type, string message)
        {
            return Reply.Of(status, new JsonObject
            {
                ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message },
            });
        }
    }

    /// <summary>The Responses API: bearer keys "sk-..." that are not Anthropic's.</summary>
    public sealed class OpenAiService : Service
    {
        private static readonly Regex KeyShape = new Regex(@"\Ask-(?!ant-)[A-Za-z0-9_-]{20,}\z");

        public override string Name => "openai";
        public override bool KeyOk(Request r) => KeyShape.IsMatch(r.Bearer());
        public override Reply KeyRefused() => Error(401, "invalid_api_key", "invalid_request_error", "Incorrect API key provided.");
        public override Reply Busy() => Error(429, "rate_limit_exceeded", "requests", "Rate limit reached for requests.");
        public override Reply Gone(string model) => Error(404, "model_not_found", "invalid_request_error", "The model `" + model + "` does not exist or you do not have access to it.");
        protected override string ModelsPath => "/v1/models";

        public override Reply Models(Request r, IReadOnlyList<string> served)
        {
            return Reply.Of(200, new JsonObject { ["data"] = Ids(served) });
        }

        /// <summary>One {"id"} object a served model: the list OpenAI and Azure answer.</summary>
        internal static JsonArray Ids(IReadOnlyList<string> served)
        {
            var data = new JsonArray();
            foreach (var id in served) { data.Add(new JsonObject { ["id"] = id }); }
            return data;
        }

        public override Conversation ReadChat(Request r, JsonNode body)
        {
            var c = BodyChat(r, "/v1/responses", body);
            if (c == null) { return null; }
            foreach (var item in body["input"]?.AsArray() ?? new JsonArray())
            {
                string type = (string)item["type"] ?? "message";
                if (type == "function_call_output")
                {
                    c.Turns.Add(new Turn { Role = "tool", CallId = (string)item["call_id"] ?? "", Text = (string)item["output"] ?? "" });
                }
                else if (type == "function_call")
                {
                    var turn = Assistant(c);
                    turn.Calls.Add(new KeyValuePair<string, string>((string)item["call_id"] ?? "", (string)item["name"] ?? ""));
                }
                else if (type == "message")
                {
                    string role = (string)item["role"] ?? "user";
                    string text = Conversation.TextOf(item["content"], "input_text", "output_text");
                    if (role == "assistant") { Assistant(c).Text += text; }
                    else { c.Turns.Add(new Turn { Role = "user", Text = text }); }
                }
            }
            return c;
        }

        // Consecutive assistant items are one assistant turn.
        private static Turn Assistant(Conversation c)
        {
            if (c.Turns.Count > 0 && c.Turns[c.Turns.Count - 1].Role == "assistant") { return c.Turns[c.Turns.Count - 1]; }
            var turn = new Turn { Role = "assistant" };
            c.Turns.Add(turn);
            return turn;
        }

        public override Reply Write(Answer a, int tokensIn)
        {
            var output = new JsonArray();
            if (a.Text.Length > 0)
            {
                output.Add(new JsonObject
                {
                    ["type"] = "message", ["role"] = "assistant",
                    ["content"] = new JsonArray { new JsonObject { ["type"] = "output_text", ["text"] = a.Text } },
                });
            }
            foreach (var call in a.Calls)
            {
                output.Add(new JsonObject
                {
                    ["type"] = "function_call", ["call_id"] = NextId("call_stand_in_"),
                    ["name"] = call.Name, ["arguments"] = call.Args.ToJsonString(),
                });
            }
            return Reply.Of(200, new JsonObject
            {
                ["status"] = "completed",
                ["output"] = output,
                ["usage"] = new JsonObject { ["input_tokens"] = tokensIn, ["output_tokens"] = Conversation.Tokens(output.ToJsonString()) },
            });
        }

        internal static Reply Error(int status, string code, string type, string message)
        {
            return Reply.Of(status, new JsonObject
            {
                ["error"] = new JsonObject { ["message"] = message, ["type"] = type, ["param"] = null, ["code"] = code },
            });
        }
    }

    /// <summary>generateContent: x-goog-api-key keys "AIza..." (39 characters).</summary>
    public sealed class GeminiService : Service
    {
        private static readonly Regex KeyShape = new Regex(@"\AAIza[0-9A-Za-z_-]{35}\z");
        private const string ChatSuffix = ":generateContent";

        public override string Name => "gemini";
        public override bool KeyOk(Request r) => KeyShape.IsMatch(r.Header("x-goog-api-key"));

        /// <summary>Gemini turns a bad key down with 400 and the reason API_KEY_INVALID.</summary>
        public override Reply KeyRefused()
        {
            var reply = Error(400, "INVALID_ARGUMENT", "API key not valid. Please pass a valid API key.");
            reply.Body["error"]["details"] = new JsonArray
            {
                new JsonObject { ["@type"] = "type.googleapis.com/google.rpc.ErrorInfo", ["reason"] = "API_KEY_INVALID", ["domain"] = "googleapis.com" },
            };
            return reply;
        }

        public override Reply Busy() => Error(429, "RESOURCE_EXHAUSTED", "Resource has been exhausted (e.g. check quota).");
        public override Reply Gone(string model) => Error(404, "NOT_FOUND", "models/" + model + " is not found for API version v1beta.");
        protected override string ModelsPath => "/v1beta/models";

        public override Reply Models(Request r, IReadOnlyList<string> served)
        {
            bool more;
            var page = Page(r, served, "pageToken", "pageSize", out more);
            var models = new JsonArray();
            foreach (var id in page)
            {
                // Embedding models embed and nothing else; every other model generates.
                var methods = id.Contains("embedding")
                    ? new JsonArray { "embedContent" }
                    : new JsonArray { "generateContent" };
                models.Add(new JsonObject { ["name"] = "models/" + id, ["displayName"] = id, ["supportedGenerationMethods"] = methods });
            }
            var body = new JsonObject { ["models"] = models };
            if (more) { body["nextPageToken"] = page.Last(); }
            return Reply.Of(200, body);
        }

        public override Conversation ReadChat(Request r, JsonNode body)
        {
            const string prefix = "/v1beta/models/";
            if (r.Method != "POST" || !r.Path.StartsWith(prefix, StringComparison.Ordinal) || !r.Path.EndsWith(ChatSuffix, StringComparison.Ordinal)) { return null; }
            var c = new Conversation { Model = r.Path.Substring(prefix.Length, r.Path.Length - prefix.Length - ChatSuffix.Length) };
            foreach (var tool in body["tools"]?.AsArray() ?? new JsonArray())
            {
                foreach (var f in tool["functionDeclarations"]?.AsArray() ?? new JsonArray()) { c.Tools.Add((string)f["name"] ?? ""); }
            }
            foreach (var content in body["contents"]?.AsArray() ?? new JsonArray())
            {
                string role = (string)content["role"] == "model" ? "assistant" : "user";
                var said = new Turn { Role = role };
                foreach (var part in content["parts"]?.AsArray() ?? new JsonArray())
                {
                    if (part["functionResponse"] is JsonObject fr)
                    {
                        var response = fr["response"];
                        string result = (string)(response?["result"] ?? response?["error"]) ?? "";
                        c.Turns.Add(new Turn { Role = "tool", Name = (string)fr["name"] ?? "", Text = result });
                    }
                    else if (part["functionCall"] is JsonObject fc)
                    {
                        said.Calls.Add(new KeyValuePair<string, string>("", (string)fc["name"] ?? ""));
                    }
                    else if (part["text"] != null)
                    {
                        said.Text += (string)part["text"];
                    }
                }
                if (said.Text.Length > 0 || said.Calls.Count > 0) { c.Turns.Add(said); }
            }
            return c;
        }

        public override Reply Write(Answer a, int tokensIn)
        {
            var parts = new JsonArray();
            if (a.Text.Length > 0) { parts.Add(new JsonObject { ["text"] = a.Text }); }
            foreach (var call in a.Calls) { parts.Add(new JsonObject { ["functionCall"] = new JsonObject { ["name"] = call.Name, ["args"] = call.Args } }); }
            return Reply.Of(200, new JsonObject
            {
                ["candidates"] = new JsonArray
                {
                    new JsonObject { ["content"] = new JsonObject { ["parts"] = parts }, ["finishReason"] = "STOP" },
                },
                ["usageMetadata"] = new JsonObject { ["promptTokenCount"] = tokensIn, ["candidatesTokenCount"] = Conversation.Tokens(parts.ToJsonString()) },
            });
        }

        private static Reply Error(int code, string status, string message)
        {
            return Reply.Of(code, new JsonObject
            {
                ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status },
            });
        }
    }

    /// <summary>
    /// Azure OpenAI deployments: an "api-key" of 32 hex characters, or a Microsoft sign-in
    /// bearer token issued for Cognitive Services that has not expired.
    /// </summary>
    public sealed class AzureService : Service
    {
        private static readonly Regex KeyShape = new Regex(@"\A[0-9a-fA-F]{32}\z");
        private const string Audience = "https://cognitiveservices.azure.com";
        private const string DeploymentsPrefix = "/openai/deployments/";
        private const string ChatSuffix = "/chat/completions";

        public override string Name => "azure";

        public override bool KeyOk(Request r)
        {
            return KeyShape.IsMatch(r.Header("api-key")) || TokenClaims.LiveFor(TokenClaims.Read(r.Bearer()), Audience);
        }

        public override Reply KeyRefused() => Error(401, "401", "Access denied due to invalid subscription key or wrong API endpoint.");
        public override Reply Busy() => Error(429, "429", "Requests to the ChatCompletions_Create Operation have exceeded call rate limit.");
        public override Reply Gone(string model) => Error(404, "DeploymentNotFound", "The API deployment " + model + " for this resource does not exist.");
        protected override string ModelsPath => "/openai/models";

        public override Reply Models(Request r, IReadOnlyList<string> served)
        {
            return Reply.Of(200, new JsonObject { ["data"] = OpenAiService.Ids(served) });
        }

        public override Conversation ReadChat(Request r, JsonNode body)
        {
            if (r.Method != "POST" || !r.Path.StartsWith(DeploymentsPrefix, StringComparison.Ordinal) || !r.Path.EndsWith(ChatSuffix, StringComparison.Ordinal)) { return null; }
            var c = new Conversation { Model = r.Path.Substring(DeploymentsPrefix.Length, r.Path.Length - DeploymentsPrefix.Length - ChatSuffix.Length) };
            foreach (var tool in body["tools"]?.AsArray() ?? new JsonArray()) { c.Tools.Add((string)tool["function"]?["name"] ?? ""); }
            foreach (var m in body["messages"]?.AsArray() ?? new JsonArray())
            {
                string role = (string)m["role"] ?? "";
                if (role == "system") { continue; }
                var turn = new Turn { Role = role, Text = Conversation.TextOf(m["content"], "text"), CallId = (string)m["tool_call_id"] ?? "" };
                foreach (var call in m["tool_calls"]?.AsArray() ?? new JsonArray())
                {
                    turn.Calls.Add(new KeyValuePair<string, string>((string)call["id"] ?? "", (string)call["function"]?["name"] ?? ""));
                }
                c.Turns.Add(turn);
            }
            return c;
        }

        public override Reply Write(Answer a, int tokensIn)
        {
            var message = new JsonObject { ["content"] = a.Text.Length > 0 ? a.Text : null };
            if (a.Calls.Count > 0)
            {
                var calls = new JsonArray();
                foreach (var call in a.Calls)
                {
                    calls.Add(new JsonObject
                    {
                        ["id"] = NextId("call_stand_in_"),
                        ["function"] = new JsonObject { ["name"] = call.Name, ["arguments"] = call.Args.ToJsonString() },
                    });
                }
                message["tool_calls"] = calls;
            }
            return Reply.Of(200, new JsonObject
            {
                ["choices"] = new JsonArray
                {
                    new JsonObject { ["message"] = message, ["finish_reason"] = a.Calls.Count > 0 ? "tool_calls" : "stop" },
                },
                ["usage"] = new JsonObject { ["prompt_tokens"] = tokensIn, ["completion_tokens"] = Conversation.Tokens(message.ToJsonString()) },
            });
        }

        private static Reply Error(int status, string code, string message)
        {
            return Reply.Of(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
        }
    }

    /// <summary>The claims of a JWT-shaped bearer token (the payload is read, not verified).</summary>
    public static class TokenClaims
    {
        /// <summary>The token of an "Authorization: Bearer ..." header value, or "".</summary>
        public static string BearerOf(string authorization)
        {
            string auth = authorization ?? "";
            return auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : "";
        }

        /// <summary>Whether the claims are for <paramref name="audience"/> and have not expired.</summary>
        public static bool LiveFor(JsonObject claims, string audience)
        {
            return claims != null && (string)claims["aud"] == audience
                && (long?)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static JsonObject Read(string token)
        {
            var parts = (token ?? "").Split('.');
            if (parts.Length != 3) { return null; }
            try
            {
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                return JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload))) as JsonObject;
            }
            catch (Exception) { return null; }
        }
    }
}
