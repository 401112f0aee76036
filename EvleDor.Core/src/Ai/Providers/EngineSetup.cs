/*
 * Drives the engine setup wizard: guessing which engine a key belongs to, checking a key live,
 * listing and ranking models, pricing and running the fit test, and building transparency text
 * keys. CheckKey and ListModels each reach the provider through a fresh ModelListing over the
 * shared transport and hooks. ListModels filters non-Azure listings through ModelRecommender and
 * moves models found in the verified source to the front. RecommendModel chains ListModels into
 * PickDefault. Key verdicts come back as successful results carrying a "key." code; a missing
 * engine or key, a failed probe and a missing REST transport come back as failures.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Providers
{
    /// <summary>
    /// The engine wizard's logic: key-shape guess, the live key check (a model
    /// listing), live model recommendation, and the default pick. The offered rows
    /// come from provider metadata.
    /// </summary>
    public sealed class EngineSetup : IEngineSetup, IModelRecommendations
    {
        private readonly IHttpTransport _transport;
        private readonly EngineHooks _hooks;
        /// <summary>
        /// Null becomes EmptyVerifiedModels.Instance in the constructor, so the Find calls below
        /// always receive a non-null source.
        /// </summary>
        private readonly IVerifiedModelsSource _verified;
        /// <summary>
        /// May stay null; the Recommended property then reads RecommendedModelsData.Current on each
        /// access.
        /// </summary>
        private readonly RecommendedModelsTable _recommended;

        /// <summary>
        /// Production entry point: passing nulls selects EngineHooks.Default,
        /// EmptyVerifiedModels.Instance and the current recommendations table.
        /// </summary>
        public EngineSetup(IHttpTransport transport)
            : this(transport, null, null, null)
        {
        }

        internal EngineSetup(IHttpTransport transport, EngineHooks hooks, IVerifiedModelsSource verified, RecommendedModelsTable recommended = null)
        {
            _transport = transport;
            _hooks = hooks ?? EngineHooks.Default;
            _verified = verified ?? EmptyVerifiedModels.Instance;
            _recommended = recommended;
        }

        /// <summary>The injected recommendations table; null falls back to
        /// <see cref="RecommendedModelsData.Current"/>.</summary>
        private RecommendedModelsTable Recommended
        {
            get { return _recommended ?? RecommendedModelsData.Current; }
        }

        public IReadOnlyList<ModelInfo> ChatAndTools(EngineKind engine, IReadOnlyList<ModelInfo> offered)
        {
            return ModelRecommender.ChatAndTools(offered, Recommended);
        }

        public ModelInfo PickDefault(EngineKind engine, IReadOnlyList<ModelInfo> offered)
        {
            return ModelRecommender.PickDefault(engine, offered, Recommended);
        }

        public async Task<Result<ModelInfo>> RecommendModel(EngineConfig config, string apiKey, System.Threading.CancellationToken ct)
        {
            // Any listing failure passes its error code and detail through unchanged.
            Result<IReadOnlyList<ModelInfo>> list = await ListModels(config, apiKey, ct).ConfigureAwait(false);
            if (!list.Ok)
            {
                return Result<ModelInfo>.Failure(list.ErrorCode, "", list.Detail);
            }

            ModelInfo pick = PickDefault(config.Engine, list.Value);
            // A null pick, for example from an empty listing, becomes the failure engine.no_model
            // rather than a success holding null.
            return pick == null ? Result<ModelInfo>.Failure("engine.no_model", "", null) : Result<ModelInfo>.Success(pick);
        }

        public EngineKind GuessEngine(string apiKey)
        {
            return KeyShape.Guess(apiKey);
        }

        public EngineKind GuessEngine(string apiKey, string endpoint)
        {
            return KeyShape.Guess(apiKey, endpoint);
        }

        /// <summary>
        /// Runs the cheap Probe request first and fetches the full listing only when a specific
        /// model id must be confirmed.
        /// </summary>
        public async Task<Result<string>> CheckKey(EngineConfig config, string apiKey, System.Threading.CancellationToken ct)
        {
            if (config == null || config.Engine == EngineKind.None)
            {
                return Result<string>.Failure("engine.no_engine", "", null);
            }

            string key = (apiKey ?? "").Trim();
            if (key.Length == 0)
            {
                return Result<string>.Failure("engine.no_key", "", null);
            }

            // Azure skips the shape guess. For other engines a key shaped like another engine's
            // returns key.wrong_engine with no network call, e.g. engine OpenAi with a key guessed
            // as Anthropic; a None guess falls through to the probe.
            if (config.Engine != EngineKind.Azure)
            {
                EngineKind guessed = KeyShape.Guess(key);
                if (guessed != EngineKind.None && guessed != config.Engine)
                {
                    return Result<string>.Success("key.wrong_engine");
                }
            }

            ModelListing listing = new ModelListing(_transport, _hooks);
            Result<HttpReply> raw = await listing.Probe(config, key, ct).ConfigureAwait(false);
            // No reply at all is a failure, because it says nothing about the key.
            if (!raw.Ok)
            {
                return Result<string>.Failure(raw.ErrorCode, "", raw.Detail);
            }

            HttpReply reply = raw.Value;
            if (!reply.IsSuccess)
            {
                // A non-success HTTP reply is classified per engine and mapped to a key code,
                // returned as Success since it is a verdict on the key.
                return Result<string>.Success(
                    KeyShape.ToKeyCode(ModelListing.Classify(config.Engine, reply)));
            }

            // Key verdict is in — the specific-model check is permitted to fail after.
            bool wantsModel = config.Engine != EngineKind.Azure
                && !string.IsNullOrWhiteSpace(config.ModelId);
            // Azure, or an empty ModelId, is settled by the probe alone; Azure selects its model
            // through Deployment, not ModelId.
            if (!wantsModel)
            {
                return Result<string>.Success("key.valid");
            }

            Result<List<ModelInfo>> listed = await listing.All(config, key, ct).ConfigureAwait(false);
            if (!listed.Ok)
            {
                // A missing REST transport is an ENVIRONMENT limit, not a property of the key.
                if (listed.ErrorCode == "engine.no_rest_transport")
                {
                    return Result<string>.Failure(listed.ErrorCode, "", listed.Detail);
                }
                // Any other listing error becomes a key code through ToKeyCode.
                return Result<string>.Success(KeyShape.ToKeyCode(listed.ErrorCode));
            }

            foreach (ModelInfo model in listed.Value)
            {
                // Ordinal and case-sensitive against the trimmed ModelId: " m-1 " matches a listed
                // "m-1", but "M-1" does not.
                if (string.Equals(
                    model.Id, config.ModelId.Trim(), StringComparison.Ordinal))
                {
                    return Result<string>.Success("key.valid");
                }
            }
            // The key works, but the requested model is absent from the listing.
            return Result<string>.Success("key.model_unavailable");
        }

        public async Task<Result<IReadOnlyList<ModelInfo>>> ListModels(EngineConfig config, string apiKey, System.Threading.CancellationToken ct)
        {
            if (config == null || config.Engine == EngineKind.None)
            {
                return Result<IReadOnlyList<ModelInfo>>.Failure("engine.no_engine", "", null);
            }

            string key = (apiKey ?? "").Trim();
            if (key.Length == 0)
            {
                return Result<IReadOnlyList<ModelInfo>>.Failure("engine.no_key", "", null);
            }

            ModelListing listing = new ModelListing(_transport, _hooks);
            Result<List<ModelInfo>> listed = await listing.All(config, key, ct).ConfigureAwait(false);
            if (!listed.Ok)
            {
                return Result<IReadOnlyList<ModelInfo>>.Failure(listed.ErrorCode, "", listed.Detail);
            }

            List<ModelInfo> verified = new List<ModelInfo>();
            List<ModelInfo> rest = new List<ModelInfo>();
            // Azure listings pass through unfiltered; other engines keep only what ChatAndTools
            // returns.
            IReadOnlyList<ModelInfo> candidates = config.Engine == EngineKind.Azure
                ? listed.Value
                : ModelRecommender.ChatAndTools(listed.Value, Recommended);
            foreach (ModelInfo model in candidates)
            {
                VerifiedModelRow row = VerifiedModelsTable.Find(_verified, config.Engine, model.Id);
                if (row != null)
                {
                    // Marks the listed ModelInfo instance itself, so the returned objects carry
                    // the verified row's retirement date and prices.
                    model.Verified = true;
                    model.RetirementDate = row.RetirementDate;
                    model.PriceInPerM = row.PriceInPerM;
                    model.PriceOutPerM = row.PriceOutPerM;
                    verified.Add(model);
                }
                else
                {
                    rest.Add(model);
                }
            }

            // Verified models come first, then the rest, each group keeping candidate order:
            // candidates A, B, C with only B verified yield B, A, C.
            verified.AddRange(rest);
            return Result<IReadOnlyList<ModelInfo>>.Success(verified);
        }

        /// <summary>
        /// Returns 0 for a null config or a model absent from the verified source; otherwise prices
        /// FitCases' expected token counts at the row's per-million rates, and a null cost also
        /// reads as 0.
        /// </summary>
        public double EstimateFitCostUsd(EngineConfig config)
        {
            if (config == null)
            {
                return 0d;
            }
            string model = ModelOf(config);
            VerifiedModelRow price = VerifiedModelsTable.Find(_verified, config.Engine, model);
            if (price == null)
            {
                return 0d;
            }
            return CostMeter.Cost(
                price.PriceInPerM,
                price.PriceOutPerM,
                FitCases.ExpectedTokensIn,
                FitCases.ExpectedTokensOut,
                0).GetValueOrDefault();
        }

        public Task<Result<FitResult>> RunFitTest(EngineConfig config, string apiKey, Action<int> onCaseDone, System.Threading.CancellationToken ct)
        {
            if (config == null)
            {
                return Task.FromResult(Result<FitResult>.Failure("engine.no_engine", "", null));
            }

            // Copies the caller's settings with Mode forced to Full, so the test provider runs in
            // full mode whatever the saved mode, and the caller's config is never modified.
            EngineConfig chatCopy = new EngineConfig
            {
                Engine = config.Engine,
                ModelId = config.ModelId,
                Endpoint = config.Endpoint,
                Deployment = config.Deployment,
                ApiVersion = config.ApiVersion,
                Mode = EngineMode.Full,
                GeminiPaidTick = config.GeminiPaidTick,
                Auth = config.Auth,
            };
            Result<IToolChatProvider> built = EngineProviders.Create(chatCopy, apiKey, _transport, _hooks, null);
            if (!built.Ok)
            {
                return Task.FromResult(Result<FitResult>.Failure(built.ErrorCode, "", built.Detail));
            }

            string model = ModelOf(config);
            // The verified row may be null when the model is unknown; it is passed to FitRunner as
            // is.
            return FitRunner.Run(
                built.Value,
                VerifiedModelsTable.Find(_verified, config.Engine, model),
                onCaseDone,
                ct);
        }

        public EngineTransparency Transparency(EngineKind engine)
        {
            string tag = TransparencyTag(engine);
            // For example OpenAi gives "solrivel.engines.transparency.openai.where"; any unlisted
            // engine uses the "none" keys.
            string root = "solrivel.engines.transparency." + tag + ".";
            // The engine name is translated here through L.T, while the four other fields hold
            // only keys for the caller to look up.
            return new EngineTransparency
            {
                EngineNameHe = L.T("solrivel.engines.name." + tag),
                WhereKey = root + "where",
                WhatKey = root + "what",
                ImprovesKey = root + "improves",
                WhoPaysKey = root + "whopays",
            };
        }

        /// <summary>
        /// Every engine without its own case, EngineKind.None included, maps to "none".
        /// </summary>
        internal static string TransparencyTag(EngineKind engine)
        {
            switch (engine)
            {
                case EngineKind.Anthropic: return "anthropic";
                case EngineKind.OpenAi: return "openai";
                case EngineKind.Gemini: return "gemini";
                case EngineKind.Azure: return "azure";
                default: return "none";
            }
        }

        private static string ModelOf(EngineConfig c)
        {
            // Azure names its model by deployment, so Deployment is the id used for verified-model
            // lookups.
            return c.Engine == EngineKind.Azure ? c.Deployment : c.ModelId;
        }
    }
}
