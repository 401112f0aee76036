using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.MeetingsShell;

/// <summary>
/// What the meeting room needs to reach the cloud itself. The KEY is a secret and
/// lives apart from everything the page sees — the page gets a flag saying whether
/// one is set, nothing more.
/// </summary>
public sealed class SpeechSettings
{
    public const string Google = "google";

    public const string AzureSpeech = "azure-speech";

    public const string AzureOpenAi = "azure-openai";

    /// <summary>The assistant's own engine — borrowed at record time, never stored.</summary>
    public const string Wizard = "wizard";

    /// <summary>
    /// The wizard is left out of this list on purpose: it can be chosen, but it is not a provider
    /// the store keeps a key for. IsProvider accepts it separately.
    /// </summary>
    public static readonly IReadOnlyList<string> ProviderIds = new[] { Google, AzureSpeech, AzureOpenAi };

    public string Provider { get; set; } = "";

    public string Endpoint { get; set; } = "";

    public string Language { get; set; } = "";

    public string Model { get; set; } = "";

    public string ApiVersion { get; set; } = "";

    public static bool IsProvider(string? id)
    {
        // Null and unknown ids are rejected, which is how Load clears a provider it does not
        // recognise.
        return id is not null && (id == Wizard || ProviderIds.Contains(id));
    }

    /// <summary>The engine a stored provider id names. Unknown ids fall back to Azure OpenAI.</summary>
    public static Meetings.CloudSpeechProvider ProviderOf(string id)
    {
        if (id == Google)
        {
            return Meetings.CloudSpeechProvider.Google;
        }

        // The wizard id, and any id that passed no check, map to Azure OpenAI here.
        return id == AzureSpeech ? Meetings.CloudSpeechProvider.AzureSpeech : Meetings.CloudSpeechProvider.AzureOpenAi;
    }

    /// <summary>The provider's own name.</summary>
    public static string NameOf(string id)
    {
        if (id == Google)
        {
            return "Google Cloud Speech-to-Text";
        }

        if (id == AzureSpeech)
        {
            return "Azure AI Speech";
        }

        // The wizard shares the Azure OpenAI name, because it borrows that engine. Any other id
        // gets "".
        return id == AzureOpenAi || id == Wizard ? "Azure OpenAI" : "";
    }

    public static string HebrewTagOf(string id)
    {
        // Google takes the older "iw" tag for Hebrew, while the other providers take "he". The tag
        // is used only when the language setting is blank.
        return id == Google ? "iw-IL" : "he-IL";
    }

    public static bool IsHttpsUrl(string? s)
    {
        // Only absolute https addresses with a host pass. Surrounding spaces are trimmed first,
        // and null counts as "".
        return Uri.TryCreate((s ?? "").Trim(), UriKind.Absolute, out var u)
            && u.Scheme == Uri.UriSchemeHttps && u.Host.Length > 0;
    }
}

/// <summary>
/// On-disk settings for the cloud speech path: the address and model live in one
/// small file (they are not secret), and the KEY is stored with DPAPI, user scope,
/// next to the file. <see cref="ReadKey"/> is for building an engine and its caller
/// puts it into no log line, message or screen.
/// </summary>
public sealed class SpeechSettingsStore
{
    /// <summary>
    /// This entropy is bound into the protected key. Changing it makes an already stored key
    /// unreadable, and ReadKey then returns null.
    /// </summary>
    private const string Entropy = "solrivel.shell.speech.v1";

    private readonly string _dir;

    private readonly object _lock = new();

    public SpeechSettingsStore(string dir)
    {
        _dir = dir;
    }

    public SpeechSettings Load()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(SettingsFile))
                {
                    return new SpeechSettings();
                }

                var s = MiniJson.Deserialize<SpeechSettings>(File.ReadAllText(SettingsFile, Encoding.UTF8)) ?? new SpeechSettings();
                // A stored provider that is no longer known is blanked, so the cloud path is
                // skipped and the local model serves.
                if (!SpeechSettings.IsProvider(s.Provider))
                {
                    s.Provider = "";
                }

                return s;
            }
            catch (Exception)
            {
                return new SpeechSettings();
            }
        }
    }

    /// <summary>
    /// Decrypting the key is the only way to learn whether one is set; an undecryptable or blank
    /// key counts as none.
    /// </summary>
    public bool HasKey => ReadKey() is not null;

    /// <summary>The cloud key, or null — for the cloud engine only, never the page.</summary>
    public string? ReadKey()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(KeyFile))
                {
                    return null;
                }

                var raw = Infra.UserDpapi.TryUnprotectString(File.ReadAllText(KeyFile, Encoding.ASCII).Trim(), Entropy);
                // A key that decrypts to whitespace is treated as absent.
                return string.IsNullOrWhiteSpace(raw) ? null : raw;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>Saves settings; a non-empty key replaces the stored one (a blank key keeps
    /// it, except when the provider is cleared, which removes it).</summary>
    public bool Save(SpeechSettings s, string? newKey)
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                // Clearing the provider deletes the key even when a new key is sent with it; that
                // new key is dropped.
                if (s.Provider.Length == 0)
                {
                    // "None" removes the key — otherwise a working secret would stay
                    // behind that nothing shows.
                    if (File.Exists(KeyFile))
                    {
                        File.Delete(KeyFile);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(newKey))
                {
                    WriteAtomic(KeyFile, Infra.UserDpapi.ProtectString(newKey.Trim(), Entropy), Encoding.ASCII);
                }

                // The settings file is written after the key. If the key write throws, the
                // settings stay as they were and false is returned.
                WriteAtomic(SettingsFile, MiniJson.Serialize(s), new UTF8Encoding(false));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    private string SettingsFile => Path.Combine(_dir, "speech.json");

    private string KeyFile => Path.Combine(_dir, "speech.key");

    private string GlossaryFile => Path.Combine(_dir, "meeting-terms.txt");

    // ── The correct-spellings list ────────────────────────────
    //
    // One term per line — project names, people, spellings. Plain text, never a secret.

    /// <summary>The terms as the file stands, exactly as the screen wrote them.</summary>
    public string GlossaryText()
    {
        lock (_lock)
        {
            try
            {
                return File.Exists(GlossaryFile) ? File.ReadAllText(GlossaryFile, Encoding.UTF8) : "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    /// <summary>Saves the list as the screen sends it. A failure says so (the caller shows it);
    /// the call never throws.</summary>
    public bool SaveGlossary(string? text)
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                // The saved file is the cleaned term list joined by "\n", not the raw text. A
                // later GlossaryText call returns the cleaned form.
                WriteAtomic(GlossaryFile, string.Join("\n", SpeechSettingsStore.Terms(text)), new UTF8Encoding(false));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>One term per line, trimmed, blanks, over-long lines and duplicates dropped,
    /// capped at 500. Order kept.</summary>
    public static List<string> Terms(string? text)
    {
        return (text ?? "")
            .Split('\n')
            .Select(line => line.Trim().Trim('\r'))
            .Where(line => line.Length > 0 && line.Length <= 60)
            .Distinct(StringComparer.Ordinal)
            .Take(500)
            .ToList();
    }

    private static void WriteAtomic(string path, string text, Encoding enc)
    {
        // The text is fully written to the temp file before the target is touched. A failed write
        // leaves the old file whole, though a leftover .tmp may stay behind.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, enc);
        // The old file is deleted before the move, because File.Move on .NET Standard 2.0 will not
        // overwrite. A crash between the two steps leaves only the .tmp file.
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        File.Move(tmp, path);
    }
}

/// <summary>
/// Which engines the live and summary parts use right now — chosen at record time.
/// The cloud engine is used only when a provider and a key are set (or the assistant's
/// own engine is chosen); otherwise the local model serves, when one is installed.
/// </summary>
public sealed class ShellEngines : IShellEngines
{
    private readonly SpeechSettingsStore _speech;

    private readonly Frozen.IEngineStore _store;

    private readonly string _helperExe;

    private readonly Meetings.LocalModelInstaller? _local;

    private readonly Func<string?> _wizardKey;

    private readonly Func<Meetings.CloudSpeechConfig, Meetings.ICloudSpeechClient>? _probeClient;

    /// <summary>helperExe locates the model catalogue next to the recording helper;
    /// an unreadable catalogue leaves the model unavailable rather than broken.</summary>
    public ShellEngines(SpeechSettingsStore speech, Frozen.IEngineStore store, string? helperExe = null, string? modelsRoot = null, Func<string?>? wizardKey = null, Func<Meetings.CloudSpeechConfig, Meetings.ICloudSpeechClient>? probeClient = null)
    {
        _speech = speech;
        _store = store;
        // With no wizard-key source given, the default reader is used.
        _wizardKey = wizardKey ?? WizardSpeech.ReadWizardKey;
        _probeClient = probeClient;
        _helperExe = helperExe ?? "";
        string? dir = null;
        try
        {
            // A malformed helper path leaves the directory null, so there is no catalogue and the
            // local model is unavailable.
            dir = _helperExe.Length > 0 ? Path.GetDirectoryName(_helperExe) : null;
        }
        catch (Exception)
        {
            dir = null;
        }

        var catalog = dir is null ? null : Meetings.LocalModelCatalog.Load(Path.Combine(dir, "local-engine.json"));
        _local = catalog is null ? null : new Meetings.LocalModelInstaller(catalog, modelsRoot ?? Meetings.LocalModelInstaller.DefaultModelsRoot);
    }

    public Meetings.LocalModelState LocalModel =>
        _local is not null && File.Exists(_helperExe) ? _local.State : Meetings.LocalModelState.Unavailable;

    /// <summary>What its download will take — zero where nothing can be installed.</summary>
    public long LocalModelBytes => _local?.Catalog.SizeBytes ?? 0;

    /// <summary>The model's own name, who made it and its licence, as the catalogue says them.
    /// Empty where no catalogue is here.</summary>
    public string LocalModelCredit
    {
        get
        {
            var c = _local?.Catalog;
            if (c is null)
            {
                return "";
            }

            var parts = new List<string>();
            // Blank parts are skipped so no dangling separators appear: a name and licence with no
            // attribution give "name · licence".
            foreach (var part in new[] { c.Name, c.Attribution, c.Licence })
            {
                if (!string.IsNullOrWhiteSpace(part))
                {
                    parts.Add(part.Trim());
                }
            }

            return string.Join(" · ", parts);
        }
    }

    public Task<Meetings.LocalDownloadResult> DownloadLocalModelAsync(IProgress<int> progress, CancellationToken ct) =>
        _local is not null
            ? _local.DownloadAsync(progress, ct)
            : Task.FromResult(Meetings.LocalDownloadResult.BadFile);

    /// <summary>
    /// The cloud always wins when it is fully set. The local model is tried only when the cloud
    /// path gives null.
    /// </summary>
    public SpeechEngineChoice? CreateSpeech() => CreateCloud() ?? CreateLocal();

    /// <summary>The installed local model as the live part, or null where none can be built.</summary>
    private SpeechEngineChoice? CreateLocal()
    {
        var engine = _local?.CreateEngine(_helperExe);
        if (engine is null)
        {
            return null;
        }

        // The '!' holds because engine is non-null only when _local was.
        double maxChunk = _local!.Catalog.MaxChunkSec;
        return new SpeechEngineChoice
        {
            Engine = engine,
            Cloud = false,
            MaxChunkSec = maxChunk > 0 ? maxChunk : default(double?),
        };
    }

    /// <summary>The wizard's engine as a service name — "Azure OpenAI" — or "" where the
    /// wizard shares none.</summary>
    public string WizardServiceName => WizardSpeech.Find(_store, _wizardKey) is null
        ? "" : SpeechSettings.NameOf(SpeechSettings.Wizard);

    /// <summary>The wizard's engine checked with a probe. Null = the wizard shares nothing
    /// that could be checked; otherwise the probe's answer.</summary>
    public async Task<string?> ProbeWizardSpeechAsync(CancellationToken ct)
    {
        var link = WizardSpeech.Find(_store, _wizardKey);
        if (link is null)
        {
            return null;
        }

        return await WizardSpeech.ProbeAsync(link, _probeClient, ct).ConfigureAwait(false);
    }

    /// <summary>The assistant's own engine as the live part: the wizard's address and key,
    /// the chosen model as the deployment name, borrowed here and never stored. No key, or
    /// no model chosen yet: nothing.</summary>
    private SpeechEngineChoice? CreateWizard(SpeechSettings s)
    {
        var link = WizardSpeech.Find(_store, _wizardKey);
        // The wizard needs a model, because the model is used as the deployment name. A blank
        // model gives null, and CreateSpeech then tries the local model.
        if (link is null || s.Model.Trim().Length == 0)
        {
            return null;
        }

        var config = WizardSpeech.ConfigFor(link, s.Model.Trim());
        return new SpeechEngineChoice
        {
            Engine = new Meetings.CloudTranscriptionEngine(new Meetings.AzureOpenAiTranscriptionClient(config), () => true, SpeechSettings.NameOf(SpeechSettings.Wizard), config.Language),
            Cloud = true,
            MaxChunkSec = Meetings.Workspace.MeetingFlow.ChunkSecFor(Meetings.CloudSpeechProvider.AzureOpenAi),
        };
    }

    /// <summary>The cloud engine a provider whose settings and key are complete would use as
    /// the live part, the assistant's own engine when that is chosen, or null while the
    /// local model should serve.</summary>
    private SpeechEngineChoice? CreateCloud()
    {
        var stored = _speech.Load();
        // The wizard is checked before the endpoint and key tests: it uses the wizard's own
        // address and key, not the stored ones.
        if (stored.Provider == SpeechSettings.Wizard)
        {
            return CreateWizard(stored);
        }

        // A provider with a non-https or blank endpoint is treated as not set up, and no key is
        // read.
        if (stored.Provider.Length == 0
            || !SpeechSettings.IsHttpsUrl(stored.Endpoint))
        {
            return null;
        }

        var key = _speech.ReadKey();
        if (key is null)
        {
            return null;
        }

        var config = new Meetings.CloudSpeechConfig
        {
            Endpoint = stored.Endpoint.Trim(),
            ApiKey = key,
            Language = stored.Language.Trim().Length > 0
                ? stored.Language.Trim()
                : SpeechSettings.HebrewTagOf(stored.Provider),
            Model = stored.Model.Trim().Length > 0 ? stored.Model.Trim() : null,
            ApiVersion = stored.ApiVersion.Trim().Length > 0 ? stored.ApiVersion.Trim() : null,
        };
        var isLive = SpeechSettings.ProviderOf(stored.Provider);
        Meetings.ICloudSpeechClient client = isLive switch
        {
            Meetings.CloudSpeechProvider.AzureSpeech => new Meetings.AzureSpeechClient(config),
            Meetings.CloudSpeechProvider.Google => new Meetings.GoogleSpeechClient(config),
            _ => new Meetings.AzureOpenAiTranscriptionClient(config),
        };
        return new SpeechEngineChoice
        {
            Engine = new Meetings.CloudTranscriptionEngine(client, () => true, SpeechSettings.NameOf(stored.Provider), config.Language),
            Cloud = true,
            MaxChunkSec = Meetings.Workspace.MeetingFlow.ChunkSecFor(isLive),
        };
    }

    /// <summary>
    /// The engine setup's own provider and deployment — never a copy here. Null if the
    /// shared store cannot be read or yields no provider.
    /// </summary>
    public SummaryEngineChoice? CreateSummary()
    {
        try
        {
            var s = _store.Load();
            if (s is null)
            {
                return null;
            }

            var result = _store.CreateProvider();
            if (!result.Ok || result.Value is null)
            {
                return null;
            }

            // The label prefers the model id and falls back to the deployment name; it may still
            // be "" when both are empty.
            var label = s.ModelId.Length > 0 ? s.ModelId : s.Deployment;
            return new SummaryEngineChoice
            {
                Provider = new Meetings.EngineChatAdapter(result.Value, label),
                Label = label,
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The glossary the summarising part sees beside what was heard, in the file's order.</summary>
    public IReadOnlyList<string> Glossary() => SpeechSettingsStore.Terms(_speech.GlossaryText());
}
