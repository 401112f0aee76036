// Stand-in for the AI engine services: the hand start. See EngineServer.cs for the rules.
//   dotnet run --project stubs/EngineServer -- --port 8787
// serves the models below until Ctrl+C; "--model service=id" (repeatable) serves another one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Stubs.Engines
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8787;
            var models = new Dictionary<string, List<string>>
            {
                ["anthropic"] = new List<string> { "claude-sonnet-4-5", "claude-haiku-4-5" },
                ["openai"] = new List<string> { "gpt-5", "gpt-5-mini", "text-embedding-3-small" },
                ["gemini"] = new List<string> { "gemini-2.5-pro", "gemini-2.5-flash", "text-embedding-004" },
                ["azure"] = new List<string> { "solrivel-main" },
            };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port" && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int p)) { port = p; continue; }
                int eq = args[i + 1].IndexOf('=');
                if (args[i] == "--model" && eq > 0)
                {
                    string service = args[i + 1].Substring(0, eq);
                    if (!models.ContainsKey(service)) { models[service] = new List<string>(); }
                    models[service].Add(args[i + 1].Substring(eq + 1));
                    continue;
                }
                Console.Error.WriteLine("usage: EngineServer [--port N] [--model service=id]...");
                return 2;
            }
            var served = new Dictionary<string, IReadOnlyList<string>>();
            foreach (var kv in models) { served[kv.Key] = kv.Value; }
            using (var server = new EngineServer(port, served))
            {
                server.Start();
                Console.WriteLine("engine stand-in on " + server.BaseFor("<anthropic|openai|gemini|azure>"));
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}
