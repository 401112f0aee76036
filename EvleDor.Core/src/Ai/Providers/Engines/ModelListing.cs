/*
 * Lists and probes the models an account can reach for each supported engine by sending REST GET
 * requests through the transport. Probe sends one light request and returns the raw reply without
 * classifying it. All pages through each engine's list, drops entries not usable for tool chat,
 * and maps non-success replies to error codes through the engine's error rules. Base URLs come
 * from the hooks first and fall back to built-in hosts, and every request goes through Get, which
 * turns transport exceptions into a reply instead of throwing. Before returning, All drops or
 * scrubs anything that echoes the API key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>
    /// The per-engine Probe/All REST calls.
    /// </summary>
    internal sealed class ModelListing
    {
        /// <summary>
        /// Upper bound on pages fetched by the paged engines. With 100 entries per page, a list
        /// stops growing after 2000 entries, and whatever was collected is still returned as
        /// success.
        /// </summary>
        private const int MaxPages = 20;
        /// <summary>
        /// Capability names checked by CapabilitiesSayNo; a single explicit false on any of them
        /// excludes the model.
        /// </summary>
        private static readonly string[] CapabilityFlags =
        {
            "chat_completion", "chat", "function_calling", "tool_calling", "tools", "tool_use"
        };

        private readonly IHttpTransport _transport;
        private readonly EngineHooks _hooks;

        public ModelListing(IHttpTransport transport, EngineHooks hooks) { _transport = transport; _hooks = hooks; }

        /// <summary>
        /// A hook-supplied base wins over the default. Trailing slashes are trimmed so that
        /// appending a path such as "/v1/models" never yields a double slash.
        /// </summary>
        private string Base(EngineKind e, string def)
        {
            return (_hooks.BaseUrlFor?.Invoke(e) ?? def).TrimEnd('/');
        }

        /// <summary>Azure base for this call, or null when the config has no usable target.</summary>
        private string AzureBase(EngineConfig config)
        {
            // A hook base is used as it is, without AzureTarget resolution, so it works even when
            // the config itself cannot be resolved.
            var probed = _hooks.BaseUrlFor?.Invoke(EngineKind.Azure);
            if (probed != null) { return probed.TrimEnd('/'); }
            var target = AzureTarget.Resolve(config);
            return target.Ok ? target.Value.Endpoint : null;
        }

        /// <summary>
        /// Sends one cheap authenticated request per engine, with limit=1 or pageSize=1 where the
        /// API takes it, and returns the raw reply; the caller judges the status, for example
        /// through Classify.
        /// </summary>
        public Task<Result<HttpReply>> Probe(EngineConfig config, string key, CancellationToken ct)
        {
            switch (config.Engine)
            {
                case EngineKind.Anthropic:
                    return Get(Base(config.Engine, "https://api.anthropic.com") + "/v1/models?limit=1",
                               AnthropicHeaders(key), ct);
                case EngineKind.OpenAi:
                    return Get(Base(config.Engine, "https://api.openai.com") + "/v1/models",
                               OpenAiHeaders(key), ct);
                case EngineKind.Gemini:
                    return Get(Base(config.Engine, "https://generativelanguage.googleapis.com") + "/v1beta/models?pageSize=1",
                               GeminiHeaders(key), ct);
                case EngineKind.Azure:   // GET {endpoint}{ModelsPath}
                {
                    var endpoint = AzureBase(config);
                    // With no hook base and an unresolvable config there is nothing to call, so
                    // the failure is reported without sending a request.
                    if (endpoint == null) { return Task.FromResult(Result<HttpReply>.Failure("engine.config_corrupt", "", null)); }
                    // Resolved again only for the API version. When resolution fails, which can
                    // happen when the endpoint came from a hook, a fixed fallback version is used.
                    var probeTarget = AzureTarget.Resolve(config);
                    return Get(endpoint + AzureWire.ModelsPath(
                                    probeTarget.Ok ? probeTarget.Value.ApiVersion : "2025-04-01-preview"),
                               AzureHeaders(key), ct);
                }
                // Any other engine kind has no listing endpoint.
                default:
                    return Task.FromResult(Result<HttpReply>.Failure("engine.no_engine", "", null));
            }
        }

        /// <summary>
        /// Collects the models for the configured engine. The first failed request ends the call
        /// with its mapped error, so results from earlier pages are discarded.
        /// </summary>
        public async Task<Result<List<ModelInfo>>> All(EngineConfig config, string key, CancellationToken ct)
        {
            var list = new List<ModelInfo>();
            switch (config.Engine)
            {
                case EngineKind.Anthropic:
                    // Cursor paging: each next page starts after the last id of the previous one,
                    // and that id is URL-escaped.
                    string? after = null;
                    for (int page = 0; page < MaxPages; page++)
                    {
                        string url = Base(config.Engine, "https://api.anthropic.com")
                            + "/v1/models?limit=100" + (after != null ? "&after_id=" + Uri.EscapeDataString(after) : "");
                        var reply = await Get(url, AnthropicHeaders(key), ct).ConfigureAwait(false);
                        // A transport-level failure, such as a missing REST transport, keeps its
                        // own error code.
                        if (!reply.Ok) { return Fail(reply); }
                        if (!reply.Value.IsSuccess)
                        {
                            // A non-success status is classified by the engine's error rules, and
                            // the detail is built with the key scrubbed out.
                            return Fail(AnthropicErrors.Classify(reply.Value), config, reply.Value, key);
                        }
                        var body = reply.Value.Body;
                        foreach (var m in JsonSlice.Items(JsonSlice.Member(body, "data")))
                        {
                            var id = JsonSlice.Str(m, "id");
                            if (string.IsNullOrEmpty(id) || CapabilitiesSayNo(m)) { continue; }
                            list.Add(new ModelInfo { Id = id, DisplayName = JsonSlice.Str(m, "display_name") ?? "" });
                        }
                        // Paging continues only when has_more is exactly true and a non-empty
                        // last_id follows; a missing or false has_more, or an empty last_id, ends
                        // the loop.
                        if (JsonSlice.Bool(body, "has_more") != true) { break; }
                        after = JsonSlice.Str(body, "last_id");
                        if (string.IsNullOrEmpty(after)) { break; }
                    }
                    break;

                case EngineKind.OpenAi:
                {
                    // The OpenAI list comes back in one request, without paging.
                    var reply = await Get(Base(config.Engine, "https://api.openai.com") + "/v1/models",
                                          OpenAiHeaders(key), ct).ConfigureAwait(false);
                    if (!reply.Ok) { return Fail(reply); }
                    if (!reply.Value.IsSuccess)
                    {
                        return Fail(OpenAiErrors.Classify(reply.Value), config, reply.Value, key);
                    }
                    foreach (var m in JsonSlice.Items(JsonSlice.Member(reply.Value.Body, "data")))
                    {
                        var id = JsonSlice.Str(m, "id");
                        // Ids are filtered by name first, case-insensitively. For example, an id
                        // containing "embedding" or "tts" is skipped even if it reports no
                        // capabilities.
                        if (string.IsNullOrEmpty(id) || IsNonChat(id) || CapabilitiesSayNo(m)) { continue; }
                        list.Add(new ModelInfo { Id = id, DisplayName = id });
                    }
                    break;
                }

                case EngineKind.Gemini:
                    // Token paging: each reply's nextPageToken is sent back as pageToken until one
                    // comes back empty or missing.
                    string? token = null;
                    for (int page = 0; page < MaxPages; page++)
                    {
                        string url = Base(config.Engine, "https://generativelanguage.googleapis.com")
                            + "/v1beta/models?pageSize=100" + (token != null ? "&pageToken=" + Uri.EscapeDataString(token) : "");
                        var reply = await Get(url, GeminiHeaders(key), ct).ConfigureAwait(false);
                        if (!reply.Ok) { return Fail(reply); }
                        if (!reply.Value.IsSuccess)
                        {
                            return Fail(GeminiErrors.Classify(reply.Value), config, reply.Value, key);
                        }
                        var body = reply.Value.Body;
                        foreach (var m in JsonSlice.Items(JsonSlice.Member(body, "models")))
                        {
                            // Only models whose supportedGenerationMethods include
                            // "generateContent" are kept.
                            bool generate = false;
                            foreach (var s in JsonSlice.Items(JsonSlice.Member(m, "supportedGenerationMethods")))
                            {
                                if (JsonSlice.DecodeString(s) == "generateContent") { generate = true; break; }
                            }
                            if (!generate || CapabilitiesSayNo(m)) { continue; }
                            // The id is the model name after StripPrefix; an entry whose stripped
                            // name is empty is skipped.
                            var name = GeminiToolProvider.StripPrefix(JsonSlice.Str(m, "name"));
                            if (name.Length == 0) { continue; }
                            list.Add(new ModelInfo { Id = name, DisplayName = JsonSlice.Str(m, "displayName") ?? "" });
                        }
                        token = JsonSlice.Str(body, "nextPageToken");
                        if (string.IsNullOrEmpty(token)) { break; }
                    }
                    break;

                case EngineKind.Azure:
                    // Azure lists nothing over REST. The configured deployment is the only model,
                    // and a blank one is an error.
                    if (string.IsNullOrWhiteSpace(config.Deployment))
                    {
                        return Result<List<ModelInfo>>.Failure("engine.no_model", "", null);
                    }
                    list.Add(new ModelInfo { Id = config.Deployment, DisplayName = config.Deployment });
                    break;

                default:
                    return Result<List<ModelInfo>>.Failure("engine.no_engine", "", null);
            }

            // This final pass runs over every engine's results. An entry whose Id KeyScrub would
            // change is dropped entirely, while display names are kept in scrubbed form.
            var safe = new List<ModelInfo>(list.Count);
            foreach (var m in list)
            {
                if (KeyScrub.Scrub(m.Id, key) != m.Id) { continue; }   // drops an entry that carries the key
                m.DisplayName = KeyScrub.Scrub(m.DisplayName, key);
                safe.Add(m);
            }
            return Result<List<ModelInfo>>.Success(safe);
        }

        /// <summary>
        /// Returns true only when "capabilities" is a JSON object and at least one listed flag is
        /// explicitly false. Absent flags, a non-object value and a missing member all keep the
        /// model; for example, {"chat":true,"tools":false} is excluded.
        /// </summary>
        internal static bool CapabilitiesSayNo(string modelJson)
        {
            var caps = JsonSlice.Member(modelJson, "capabilities");
            if (caps == null || !JsonSlice.IsObject(caps)) { return false; }
            foreach (var flag in CapabilityFlags)
            {
                if (JsonSlice.Bool(caps, flag) == false) { return true; }   // only an explicit false
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive substring match against OpenAiWire.NonChatMarkers; any single hit marks
        /// the id as non-chat.
        /// </summary>
        internal static bool IsNonChat(string id)
        {
            foreach (var marker in OpenAiWire.NonChatMarkers)
            {
                if (id.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Passes a transport-level failure through with its original code and detail.
        /// </summary>
        private static Result<List<ModelInfo>> Fail(Result<HttpReply> r)
        {
            return Result<List<ModelInfo>>.Failure(r.ErrorCode, "", r.Detail);
        }

        /// <summary>
        /// Maps a classified HTTP failure to a provider error code and attaches detail tagged with
        /// the engine name, with the key scrubbed out.
        /// </summary>
        private static Result<List<ModelInfo>> Fail(ProviderStopReason reason, EngineConfig cfg, HttpReply reply, string key)
        {
            return Result<List<ModelInfo>>.Failure(
                ProviderErrorCodes.For(reason), "", KeyScrub.SafeDetail(Tag(cfg.Engine), reply, key));
        }

        /// <summary>
        /// Short engine name used to tag error detail; unknown kinds become "none".
        /// </summary>
        internal static string Tag(EngineKind e)
        {
            switch (e)
            {
                case EngineKind.Gemini: return "gemini";
                case EngineKind.OpenAi: return "openai";
                case EngineKind.Anthropic: return "anthropic";
                case EngineKind.Azure: return "azure";
                default: return "none";
            }
        }

        /// <summary>
        /// Picks the error rules for an engine; Azure and any other kind use the OpenAI rules.
        /// </summary>
        internal static ProviderStopReason Classify(EngineKind e, HttpReply r)
        {
            switch (e)
            {
                case EngineKind.Gemini: return GeminiErrors.Classify(r);
                case EngineKind.Anthropic: return AnthropicErrors.Classify(r);
                default: return OpenAiErrors.Classify(r);
            }
        }

        private async Task<Result<HttpReply>> Get(string url, IReadOnlyDictionary<string, string> headers, CancellationToken ct)
        {
            // Listing needs a transport that also implements IRestTransport; otherwise every call
            // fails with engine.no_rest_transport.
            var rest = _transport as IRestTransport;
            if (rest == null) { return Result<HttpReply>.Failure("engine.no_rest_transport", "", null); }
            HttpReply reply;
            // Cancellation requested through ct propagates. Any other exception, including a
            // cancellation not caused by ct, becomes a synthetic reply with status 0 and an empty
            // body, so the caller gets a reply rather than an exception.
            try { reply = await rest.Send("GET", url, null, headers, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { reply = new HttpReply(0, "", true); }
            return Result<HttpReply>.Success(reply);
        }

        /// <summary>
        /// Each engine authenticates with its own header, and the key is sent unchanged in it.
        /// </summary>
        private static IReadOnlyDictionary<string, string> AnthropicHeaders(string key)
        {
            return new Dictionary<string, string> { ["x-api-key"] = key, ["anthropic-version"] = "2026-10-21" };
        }

        private static IReadOnlyDictionary<string, string> OpenAiHeaders(string key)
        {
            return new Dictionary<string, string> { [OpenAiWire.AuthHeader] = "Bearer " + key };
        }

        private static IReadOnlyDictionary<string, string> GeminiHeaders(string key)
        {
            return new Dictionary<string, string> { ["x-goog-api-key"] = key };
        }

        private static IReadOnlyDictionary<string, string> AzureHeaders(string key)
        {
            return new Dictionary<string, string> { ["api-key"] = key };
        }
    }
}
