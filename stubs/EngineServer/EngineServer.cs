// Stand-in for the AI engine services the providers and model listings call: Anthropic,
// OpenAI (Responses), Gemini and Azure OpenAI, each under its own path on one local HTTP
// server bound to 127.0.0.1 (http://127.0.0.1:PORT/anthropic, /openai, /gemini, /azure).
// Every reply follows plain rules over the request:
//  - a key of the wrong shape for the service gets that service's refusal;
//  - the model lists are the models the server was started with;
//  - a chat for a model (or Azure deployment) not among them gets the service's "not found";
//  - a chat whose last user text holds "[busy]" gets the service's 429 the first time that
//    exact request arrives, and an answer when it is sent again;
//  - any other chat is answered by the rules in Conversation.cs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Stubs.Engines
{
    public sealed class EngineServer : IDisposable
    {
        private const string BusyMarker = "[busy]";

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Service> _services = new Dictionary<string, Service>(StringComparer.Ordinal);
        private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _models;
        private readonly ConcurrentDictionary<string, bool> _busySeen = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        private readonly int _port;

        /// <param name="models">Per service name (anthropic, openai, gemini, azure): the model
        /// ids it serves; for azure, the deployment names.</param>
        public EngineServer(int port, IReadOnlyDictionary<string, IReadOnlyList<string>> models)
        {
            _port = port;
            _models = models;
            foreach (Service s in new Service[] { new AnthropicService(), new OpenAiService(), new GeminiService(), new AzureService() })
            {
                _services.Add(s.Name, s);
            }
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        /// <summary>Where one service is reached: "http://127.0.0.1:PORT/openai".</summary>
        public string BaseFor(string service)
        {
            return "http://127.0.0.1:" + _port + "/" + service;
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Loop);
        }

        public void Dispose()
        {
            // Close alone: after a Stop, Close would take the port up again to release it.
            try { _listener.Close(); }
            catch (ObjectDisposedException) { }
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Reply reply;
            try { reply = Answer(Read(context.Request)); }
            catch (Exception ex) { reply = Reply.Of(500, new JsonObject { ["error"] = new JsonObject { ["message"] = ex.GetType().Name } }); }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body.ToJsonString());
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        private static KeyValuePair<string, Request> Read(HttpListenerRequest http)
        {
            string path = http.Url.AbsolutePath;
            int slash = path.IndexOf('/', 1);
            string service = slash < 0 ? path.Trim('/') : path.Substring(1, slash - 1);
            var r = new Request { Method = http.HttpMethod, Path = slash < 0 ? "" : path.Substring(slash) };
            foreach (string key in http.QueryString.AllKeys)
            {
                if (key != null) { r.Query[key] = http.QueryString[key]; }
            }
            foreach (string key in http.Headers.AllKeys) { r.Headers[key] = http.Headers[key]; }
            using (var reader = new StreamReader(http.InputStream, Encoding.UTF8)) { r.Body = reader.ReadToEnd(); }
            return new KeyValuePair<string, Request>(service, r);
        }

        private Reply Answer(KeyValuePair<string, Request> call)
        {
            Service service;
            if (!_services.TryGetValue(call.Key, out service)) { return NotFound(); }
            Request r = call.Value;
            if (!service.KeyOk(r)) { return service.KeyRefused(); }
            IReadOnlyList<string> served;
            if (!_models.TryGetValue(service.Name, out served)) { served = new string[0]; }
            if (service.IsModels(r)) { return service.Models(r, served); }

            JsonNode body;
            try { body = r.Body.Length == 0 ? new JsonObject() : JsonNode.Parse(r.Body); }
            catch (System.Text.Json.JsonException) { return Reply.Of(400, new JsonObject { ["error"] = new JsonObject { ["message"] = "bad JSON" } }); }
            Conversation chat = service.ReadChat(r, body);
            if (chat == null) { return NotFound(); }
            if (!Contains(served, chat.Model)) { return service.Gone(chat.Model); }
            if (chat.LastUserText().Contains(BusyMarker) && _busySeen.TryAdd(service.Name + "\n" + r.Body, true)) { return service.Busy(); }
            return service.Write(chat.Reply(), Conversation.Tokens(r.Body));
        }

        private static bool Contains(IReadOnlyList<string> served, string model)
        {
            foreach (string id in served) { if (id == model) { return true; } }
            return false;
        }

        private static Reply NotFound()
        {
            return Reply.Of(404, new JsonObject { ["error"] = new JsonObject { ["code"] = "404", ["message"] = "Resource not found" } });
        }
    }
}
