using System;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers
{
    /// <summary>
    /// The secret store for the chosen engine. The key file sits at
    /// <see cref="StoragePaths.EngineKeyFile"/> and is protected through
    /// <see cref="EngineKeyBlob"/>. Every failure mode — file absent, unprotect
    /// failure — reads as "not configured", so a copied install just asks for its key
    /// instead of crashing. Save is key-then-config, so a torn write surfaces as
    /// missing-config, never as a config pointing at no key.
    /// A MicrosoftSignIn config carries no key: Save removes any stale one,
    /// CreateProvider speaks the gateway wire with tokens from the signed-in session.
    /// `_tokens` is the test seam for that path; production passes null and
    /// <see cref="EngineSignIn.Current"/> is asked lazily per provider creation.
    /// </summary>
    public sealed class EngineStore : IEngineStore
    {
        private readonly IHttpTransport _transport;
        private readonly EngineHooks _hooks;
        private readonly byte[] _entropy;
        private readonly ITokenSource _tokens; // null = ask the signed-in session lazily

        public EngineStore(IHttpTransport transport) : this(transport, null, null, null)
        {
        }

        /// <param name="entropy">Test seam — the entropy handed to the key protection.
        /// Production passes null.</param>
        internal EngineStore(IHttpTransport transport, EngineHooks hooks, byte[] entropy = null, ITokenSource tokens = null)
        {
            _transport = transport;
            _hooks = hooks ?? EngineHooks.Default;
            _entropy = entropy;
            _tokens = tokens;
        }

        public EngineConfig Load()
        {
            bool corrupt;
            return EngineConfigFile.Read(out corrupt);
        }

        public Result<Unit> Save(EngineConfig config, string apiKey)
        {
            if (config == null)
            {
                return Fail("engine.no_engine");
            }
            if (config.Mode == EngineMode.NotFit)
            {
                return Fail("engine.not_fit");
            }

            // The sign-in path is taken before the key checks, because that mode must arrive with
            // an empty key.
            if (config.Auth == EngineAuth.MicrosoftSignIn)
            {
                return SaveSignIn(config, apiKey);
            }
            if (config.Auth != EngineAuth.ApiKey)
            {
                return Fail("engine.config_corrupt");
            }

            // A whitespace-only key counts as no key; the trimmed value is what gets protected.
            string trimmed = (apiKey ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return Fail("engine.no_key");
            }
            if (config.Engine == EngineKind.None)
            {
                return Fail("engine.no_engine");
            }
            if (config.Engine == EngineKind.Azure)
            {
                if (string.IsNullOrWhiteSpace(config.Deployment))
                {
                    return Fail("engine.no_model");
                }
                // An Azure config must name a deployment and resolve to a target; other engines
                // need only a model id.
                if (!AzureTarget.Resolve(config).Ok)
                {
                    return Fail("engine.config_corrupt");
                }
            }
            else if (string.IsNullOrWhiteSpace(config.ModelId))
            {
                return Fail("engine.no_model");
            }

            // Without key protection on this platform nothing is written, so a key is never stored
            // unprotected.
            if (!EngineKeyBlob.Supported)
            {
                return Fail("engine.key_unreadable");
            }

            // Track which files actually landed so the catch removes only what this call wrote; a
            // throw from Protect leaves neither flag set and nothing is deleted.
            bool keyWritten = false;
            bool configWritten = false;
            try
            {
                // Key before config: if the config write fails, the key is rolled back, and a
                // reader that finds no config reports "not configured" rather than a config with
                // no key.
                byte[] protectedBlob = EngineKeyBlob.Protect(trimmed, _entropy);
                EngineKeyBlob.WriteFile(StoragePaths.EngineKeyFile, protectedBlob);
                keyWritten = true;
                EngineConfigFile.Write(config);
                configWritten = true;
                return Result.Success();
            }
            catch (Exception ex)
            {
                if (keyWritten)
                {
                    TryDelete(StoragePaths.EngineKeyFile);
                }
                if (configWritten)
                {
                    TryDelete(StoragePaths.EngineFile);
                }
                // Leftover temp files are removed whatever stage failed, since the flags only
                // cover the final files.
                TryDelete(StoragePaths.EngineKeyFile + ".tmp");
                TryDelete(StoragePaths.EngineFile + ".tmp");
                // Only the exception type name travels as detail; the message is dropped.
                return Result<Unit>.Failure("engine.save_failed", "", ex.GetType().Name);
            }
        }

        /// <summary>
        /// The sign-in engine stores NO key — a stale key file is removed; the
        /// provider borrows tokens from the signed-in session on every call. An API key
        /// has no place here (the caller's bug), and neither does a non-Azure engine.
        /// </summary>
        private Result<Unit> SaveSignIn(EngineConfig config, string apiKey)
        {
            if (config.Engine == EngineKind.None)
            {
                return Fail("engine.no_engine");
            }
            if (config.Engine != EngineKind.Azure)
            {
                return Fail("engine.config_corrupt");
            }
            // A non-empty key here is rejected rather than ignored, so a key is never silently
            // dropped.
            if ((apiKey ?? "").Trim().Length != 0)
            {
                return Fail("engine.config_corrupt");
            }
            if (string.IsNullOrWhiteSpace(config.Deployment))
            {
                return Fail("engine.no_model");
            }
            if (!AzureTarget.Resolve(config).Ok)
            {
                return Fail("engine.config_corrupt");
            }

            try
            {
                EngineConfigFile.Write(config);
            }
            catch (Exception ex)
            {
                TryDelete(StoragePaths.EngineFile + ".tmp");
                return Result<Unit>.Failure("engine.save_failed", "", ex.GetType().Name);
            }

            // Config first, key after: a stale key may survive a failure here.
            TryDelete(StoragePaths.EngineKeyFile);
            return Result.Success();
        }

        public Result<Unit> Clear()
        {
            try
            {
                // Rethrow so a locked or undeletable file reports save_failed instead of a false
                // success; key goes first, so a stop between the two leaves a config with no key,
                // which reads as key_unreadable.
                TryDelete(StoragePaths.EngineKeyFile, true);
                TryDelete(StoragePaths.EngineFile, true);
                return Result.Success();
            }
            catch (Exception ex)
            {
                return Result<Unit>.Failure("engine.save_failed", "", ex.GetType().Name);
            }
        }

        public Result<IToolChatProvider> CreateProvider()
        {
            bool corrupt;
            EngineConfig config = EngineConfigFile.Read(out corrupt);
            // A present but unreadable config is reported apart from an absent one, so the caller
            // can tell "broken" from "never set up".
            if (corrupt)
            {
                return Result<IToolChatProvider>.Failure("engine.config_corrupt", "", null);
            }
            if (config == null)
            {
                return Result<IToolChatProvider>.Failure("engine.not_connected", "", null);
            }
            // NotFit or None should be unreachable after Save, so meeting them here means the file
            // was changed outside Save.
            if (config.Mode == EngineMode.NotFit
                || config.Engine == EngineKind.None)
            {
                return Result<IToolChatProvider>.Failure("engine.config_corrupt", "", null);
            }

            if (config.Auth == EngineAuth.MicrosoftSignIn)
            {
                // No key is read here; the injected token source wins, otherwise the signed-in
                // session is asked at each creation.
                return EngineProviders.Create(
                    config, "", _transport, _hooks, _tokens ?? EngineSignIn.Current);
            }

            byte[] blob = EngineKeyBlob.ReadFile(StoragePaths.EngineKeyFile);
            string key = blob == null ? null : EngineKeyBlob.TryUnprotect(blob, _entropy);
            // An absent file and a failed unprotect both end as key_unreadable, so a copied
            // install asks for its key again.
            if (string.IsNullOrEmpty(key))
            {
                return Result<IToolChatProvider>.Failure("engine.key_unreadable", "", null);
            }

            return EngineProviders.Create(config, key, _transport, _hooks);
        }

        /// <summary>
        /// The engine's DRAWING-review model: the SAME endpoint and credential the text
        /// provider uses, with DrawingModelId in the Model slot. One read of the engine
        /// config — never two snapshots — and an empty DrawingModelId is an Error
        /// (engine.no_model): it does not borrow the text model.
        /// </summary>
        public Result<IToolChatProvider> CreateDrawingProvider()
        {
            bool corrupt;
            EngineConfig config = EngineConfigFile.Read(out corrupt);
            if (corrupt)
            {
                return Result<IToolChatProvider>.Failure("engine.config_corrupt", "", null);
            }
            if (config == null)
            {
                return Result<IToolChatProvider>.Failure("engine.not_connected", "", null);
            }
            // Whitespace-only counts as empty, so the text model is never borrowed as a fallback.
            string drawingModel = (config.DrawingModelId ?? "").Trim();
            if (drawingModel.Length == 0)
            {
                return Result<IToolChatProvider>.Failure("engine.no_model", "", null);
            }

            // Overwrites only this in-memory copy; the slot matches how each engine names its
            // model.
            if (config.Engine == EngineKind.Azure)
            {
                config.Deployment = drawingModel;
            }
            else
            {
                config.ModelId = drawingModel;
            }

            if (config.Auth == EngineAuth.MicrosoftSignIn)
            {
                return EngineProviders.Create(
                    config, "", _transport, _hooks, _tokens ?? EngineSignIn.Current);
            }

            byte[] blob = EngineKeyBlob.ReadFile(StoragePaths.EngineKeyFile);
            string key = blob == null ? null : EngineKeyBlob.TryUnprotect(blob, _entropy);
            if (string.IsNullOrEmpty(key))
            {
                return Result<IToolChatProvider>.Failure("engine.key_unreadable", "", null);
            }

            return EngineProviders.Create(config, key, _transport, _hooks);
        }

        /// <summary>
        /// Persist the chosen drawing model (empty = cleared) through the same
        /// key-free config write Save uses.
        /// </summary>
        public Result<Unit> SetDrawingModel(string modelId)
        {
            bool corrupt;
            EngineConfig config = EngineConfigFile.Read(out corrupt);
            if (corrupt)
            {
                return Fail("engine.config_corrupt");
            }
            if (config == null)
            {
                return Fail("engine.not_connected");
            }

            // An empty or null id clears the drawing model; the key file is not touched.
            config.DrawingModelId = (modelId ?? "").Trim();
            try
            {
                EngineConfigFile.Write(config);
                return Result.Success();
            }
            catch (Exception ex)
            {
                TryDelete(StoragePaths.EngineFile + ".tmp");
                return Result<Unit>.Failure("engine.save_failed", "", ex.GetType().Name);
            }
        }

        private static Result<Unit> Fail(string code)
        {
            return Result<Unit>.Failure(code, "", null);
        }

        /// <summary>
        /// Missing files are skipped; other errors are swallowed unless rethrow is set.
        /// </summary>
        private static void TryDelete(string path, bool rethrow = false)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch (Exception)
            {
                if (rethrow)
                {
                    throw;
                }
            }
        }
    }
}
