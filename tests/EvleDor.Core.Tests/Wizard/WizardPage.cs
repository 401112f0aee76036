using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Json;
using Xunit;

namespace EvleDor.Core.Tests.Wizard
{
    /// <summary>
    /// The wizard page as the desktop hosts it: JSON envelopes into a WizardChannel, each reply
    /// matched to its request by id, the host actions it asks for recorded.
    /// </summary>
    internal sealed class WizardPage : IDisposable
    {
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _waiting =
            new ConcurrentDictionary<string, TaskCompletionSource<JsonElement>>();
        private int _next;

        public WizardPage(WizardMachine machine)
        {
            Machine = machine;
            Channel = new WizardChannel(machine, Posted, null, (verb, value) => { lock (HostActions) { HostActions.Add(verb + " " + value); } });
        }

        /// <summary>The wizard as the desktop builds it: the engines' services and the registry folders.</summary>
        public static WizardPage Over(WizardEngines engines, IAzureDoor door = null, WizardOpenOptions open = null)
        {
            return new WizardPage(new WizardMachine(engines.Setup, engines.Store, new WizardStateFile(), new SystemClock(),
                new NullWizardLog(), null, door, open, engines.Advice, engines.Keyless, new RegistryWizardFolders()));
        }

        public WizardMachine Machine { get; }
        public WizardChannel Channel { get; }
        private List<string> HostActions { get; } = new List<string>();

        /// <summary>Sends one verb and returns the view in its reply.</summary>
        public JsonElement Send(string verb, object payload = null)
        {
            string id = "r" + Interlocked.Increment(ref _next);
            return SendEnvelope(MiniJson.Serialize(new Dictionary<string, object> { ["id"] = id, ["verb"] = verb, ["payload"] = payload ?? new object() }));
        }

        /// <summary>Hands one envelope, as the page posts it, to the channel and returns the view in its reply.</summary>
        public JsonElement SendEnvelope(string envelope)
        {
            MiniJson.ParseEnvelope(envelope, out string id, out string verb, out _);
            var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiting[id] = reply;
            Channel.Handle(envelope);
            Assert.True(reply.Task.Wait(TimeSpan.FromSeconds(60)), verb + " got no reply");
            return reply.Task.Result;
        }

        /// <summary>
        /// The host actions once there are at least <paramref name="count"/>: the channel asks
        /// for them after it has posted the reply, so they may trail it a little.
        /// </summary>
        public string[] HostActionsOnce(int count)
        {
            for (int i = 0; i < 500; i++)
            {
                lock (HostActions) { if (HostActions.Count >= count) { return HostActions.ToArray(); } }
                Thread.Sleep(10);
            }
            lock (HostActions) { return HostActions.ToArray(); }
        }

        private void Posted(string json)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                // View events carry no id; only replies are waited for.
                if (!doc.RootElement.TryGetProperty("id", out JsonElement id)) { return; }
                if (_waiting.TryRemove(id.GetString(), out var reply)) { reply.SetResult(doc.RootElement.GetProperty("data").Clone()); }
            }
        }

        public void Dispose()
        {
            Channel.Dispose();
            Machine.Dispose();
        }
    }

    internal static class WizardViews
    {
        public static string Stage(this JsonElement view) => view.GetProperty("stage").GetString();

        /// <summary>Every text the view shows, for "does the screen say" checks.</summary>
        public static string Text(this JsonElement view) => view.GetRawText();
    }

    /// <summary>
    /// A fresh SOLRIVEL_DATA_ROOT in a temp folder for one test, removed afterwards.
    /// </summary>
    internal sealed class TempDataRoot : IDisposable
    {
        public TempDataRoot()
        {
            Root = Path.Combine(Path.GetTempPath(), "solrivel-wizard-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable(StoragePaths.DataRootVariable, Root);
        }

        public string Root { get; }

        /// <summary>
        /// A project folder holding one document, in the form the wizard's folder check takes:
        /// it accepts drive-letter and share-shaped rooted paths only, so off Windows the folder
        /// is given as "//tmp/...".
        /// </summary>
        public string Folder(string name)
        {
            string dir = Path.Combine(Root, "folders", name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "minutes.txt"), "Meeting minutes");
            return Path.DirectorySeparatorChar == '\\' ? dir : "/" + dir;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(StoragePaths.DataRootVariable, null);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
