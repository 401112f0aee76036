using System;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Meetings;
using EvleDor.Core.Ai.Providers.Engines;

namespace EvleDor.Core.Ai.MeetingsShell
{
    /// <summary>
    /// The assistant's own engine lent to the meeting room for speech: when the setup wizard
    /// connected an Azure OpenAI resource with a key, the same address and key reach a
    /// transcription deployment on that resource. Nothing of it is copied into the speech
    /// settings except the deployment's name.
    /// </summary>
    public static class WizardSpeech
    {
        /// <summary>
        /// The names a transcription model is deployed under when the deployment keeps its
        /// model's name; the probe tries them in this order.
        /// </summary>
        internal static readonly string[] Deployments = { "gpt-4o-transcribe", "gpt-4o-mini-transcribe", "whisper" };

        /// <summary>What the wizard shares: the resource's address, its key and API version.</summary>
        public sealed class Link
        {
            internal Link(string resource, string key, string apiVersion)
            {
                Resource = resource;
                Key = key;
                ApiVersion = apiVersion;
            }

            /// <summary>Scheme, host and port of the resource, e.g. https://name.openai.azure.com.</summary>
            internal string Resource { get; }

            internal string Key { get; }

            internal string ApiVersion { get; }

            /// <summary>The key never reaches a log line through the link.</summary>
            public override string ToString() { return "WizardSpeech.Link"; }
        }

        /// <summary>
        /// The wizard's stored key, or null where it cannot be read: none stored, or a platform
        /// without the key protection the engine setup uses.
        /// </summary>
        public static Func<string> ReadWizardKey { get; } = () =>
        {
            byte[] blob = EngineKeyBlob.ReadFile(StoragePaths.EngineKeyFile);
            return blob == null ? null : EngineKeyBlob.TryUnprotect(blob);
        };

        /// <summary>
        /// The wizard's Azure OpenAI resource and key, or null where the wizard shares none: no
        /// engine saved, another company's engine, a Microsoft sign-in (which has no key), an
        /// address that is not https, or no key to read.
        /// </summary>
        public static Link Find(IEngineStore store, Func<string> wizardKey)
        {
            EngineConfig config = store.Load();
            if (config == null || config.Engine != Frozen.EngineKind.Azure || config.Auth == EngineAuth.MicrosoftSignIn)
                return null;

            // A pasted chat address carries a deployment path and query; only the resource is kept.
            if (!Uri.TryCreate((config.Endpoint ?? "").Trim(), UriKind.Absolute, out Uri u)
                || u.Scheme != Uri.UriSchemeHttps)
                return null;

            string key = wizardKey();
            if (string.IsNullOrWhiteSpace(key)) return null;

            string version = string.IsNullOrWhiteSpace(config.ApiVersion) ? AzureWire.ApiVersion : config.ApiVersion.Trim();
            return new Link(u.GetLeftPart(UriPartial.Authority), key.Trim(), version);
        }

        /// <summary>The transcription settings for one deployment on the wizard's resource.</summary>
        public static CloudSpeechConfig ConfigFor(Link link, string model)
        {
            return new CloudSpeechConfig
            {
                Endpoint = link.Resource + "/openai/deployments/" + Uri.EscapeDataString(model) + "/audio/transcriptions",
                ApiKey = link.Key,
                Language = SpeechSettings.HebrewTagOf(SpeechSettings.AzureOpenAi),
                ApiVersion = link.ApiVersion,
            };
        }

        /// <summary>
        /// Sends one second of silence to each usual transcription deployment in turn and names
        /// the first that answers; null when none does.
        /// </summary>
        public static async Task<string> ProbeAsync(Link link, Func<CloudSpeechConfig, ICloudSpeechClient> probeClient, CancellationToken ct)
        {
            var client = probeClient ?? (c => new AzureOpenAiTranscriptionClient(c));
            byte[] silence = WavCodec.WriteMono16(new float[16000], 16000);
            foreach (string name in Deployments)
            {
                EngineChunkResult r = await client(ConfigFor(link, name))
                    .RecognizeAsync(new CloudSpeechRequest { WavBytes = silence }, ct).ConfigureAwait(false);
                if (r.Ok) return name;
            }
            return null;
        }
    }
}
