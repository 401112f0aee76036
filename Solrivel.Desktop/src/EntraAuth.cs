using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Setup;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace Solrivel.Desktop
{
    /// <summary>
    /// The one Microsoft sign-in:
    ///
    ///   1. One multi-organization app registration. Its redirect URI is plain
    ///      `http://localhost`, which the token endpoint accepts with any port
    ///      (RFC 8252). The client id is the compiled constant below.
    ///
    ///   2. MSAL owns the redirect listener and the browser launch. Nothing here
    ///      listens for anything.
    ///
    ///   3. The sign-in token cache, holding the signed-in account and its refresh
    ///      tokens, is DPAPI-protected with CurrentUser scope and a fixed entropy
    ///      under LocalAppData. The AI calls request their own resource audiences
    ///      with AcquireTokenSilent on this one account.
    /// </summary>
    public sealed class EntraAuth
    {
        // Public client registration; no client secret.
        // The redirect is plain http://localhost — the port is ignored (MS loopback guidance).
        private const string ClientIdConstant = "00000000-0000-0000-0000-000000000000";
        private const string RedirectUri = "http://localhost";

        /// <summary>Failure code when the sign-in needs IT's one-time consent.</summary>
        public const string BlockedCode = "auth.blocked";

        /// <summary>The user closed the sign-in before the browser finished — a decline, not a fault.</summary>
        public const string CancelledCode = "auth.cancelled";

        /// <summary>
        /// A silent acquisition found no usable signed-in account. The stable code
        /// lets the UI offer "כניסה דרך Microsoft".
        /// </summary>
        public const string NeedsSignInCode = "auth.needsSignIn";
        private const string NeedsSignInHe =
            "צריך להיכנס שוב ל-Microsoft. פתח את SOLRIVEL ולחץ כניסה.";

        private readonly IPublicClientApplication _app;
        private readonly string _cacheFile;
        private IAccount _account;

        /// <summary>
        /// No secret exists — a desktop application is a public client that MUST NOT
        /// hold one (OAuth 2.0 for Native Apps, RFC 8252 §8.5). The client id is the
        /// only identifier sent to Microsoft.
        /// </summary>
        public string ClientId { get; }

        public bool IsConfigured
        {
            get { return _app != null; }
        }

        /// <summary>
        /// The tenant a sign-in is pinned to, or empty for the app's own audience.
        /// A pin becomes WithTenantId on every acquisition.
        /// </summary>
        public string TenantId { get; set; } = "";

        public string UserName
        {
            get { return _account?.Username ?? ""; }
        }

        /// <summary>
        /// Build the public client over the resolved client id, with the encrypted
        /// token cache wired in.
        /// </summary>
        public EntraAuth()
        {
            string localApp = System.IO.Path.Combine(StoragePaths.LocalBase, "EvleDor");
            _cacheFile = System.IO.Path.Combine(localApp, "solrivel-signin.bin");
            ClientId = ResolveClientId(localApp);
            // An empty client id leaves _app null, and every public method then returns an
            // "ai.authNotConfigured" failure or does nothing.
            if (ClientId.Length == 0) return;

            // Multiple-organization authority: work or school accounts from any tenant, no
            // personal accounts; TenantId can narrow a single call.
            _app = PublicClientApplicationBuilder
                .Create(ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs)
                .WithRedirectUri(RedirectUri)
                .Build();
            // MSAL calls these around every cache access, so each read reloads the file and each
            // write persists it, keeping separate processes in step.
            _app.UserTokenCache.SetBeforeAccess(LoadCache);
            _app.UserTokenCache.SetAfterAccess(SaveCache);
        }

        /// <summary>
        /// The app registration's public client id: the compiled constant.
        /// </summary>
        internal static string ResolveClientId(string dir)
        {
            return ClientIdConstant;
        }

        /// <summary>Silently restore the signed-in account from the encrypted session, if there is one.</summary>
        public async Task<bool> TryRestore()
        {
            if (_app == null) return false;
            var acct = await _app.GetAccountsAsync().ConfigureAwait(false);
            // Only the first cached account is used; with several cached, which one is picked
            // follows MSAL's enumeration order.
            _account = System.Linq.Enumerable.FirstOrDefault(acct);
            return _account != null;
        }

        /// <summary>
        /// Sign in through Microsoft. MSAL runs the authorization-code + PKCE dance
        /// itself — system browser, local http://localhost redirect, loopback listener —
        /// and returns the result in process when that redirect lands.
        /// </summary>
        /// <param name="window">The foreground window, so MSAL's browser pop-up parents onto it instead of floating topmost.</param>
        public async Task<Result<string>> SignIn(IntPtr window, CancellationToken ct)
        {
            if (_app == null)
                return Result<string>.Failure("ai.authNotConfigured",
                    "הכניסה ל-Microsoft עוד לא הוגדרה בגרסה הזו של SOLRIVEL.");

            try
            {
                // ARM is the primary scope and Cognitive Services is consented in the same prompt,
                // so later silent calls for either resource can succeed without another pop-up.
                AcquireTokenInteractiveParameterBuilder builder = _app.AcquireTokenInteractive(ArmConsent)
                                    .WithExtraScopesToConsent(CognitiveConsent)
                                    .WithUseEmbeddedWebView(false)
                                    .WithPrompt(Prompt.SelectAccount)
                                    .WithParentActivityOrWindow(window);
                // An empty TenantId means no pin; the multi-organization authority applies.
                if (TenantId.Length > 0) builder = builder.WithTenantId(TenantId);
                AuthenticationResult result = await builder.ExecuteAsync(ct).ConfigureAwait(false);
                _account = result.Account;
                UserObjectId = result.UniqueId ?? "";
                return Result<string>.Success(result.Account?.Username ?? "");
            }
            catch (MsalException ex)
            {
                VsLog.Write("solrivel.signIn failed: " + ex.ErrorCode);
                // Classified by the same function as the token path, so a pop-up the user
                // shut reads the same on either leg.
                AzureSignInStatus status = AzureDoorText.ClassifySignIn(ex.ErrorCode + " " + ex.Message);
                // Only cancel and blocked get their own codes; every other MSAL failure is
                // reported as "auth.signIn".
                string code =
                    status == AzureSignInStatus.Cancelled ? CancelledCode :
                    status == AzureSignInStatus.Blocked ? BlockedCode : "auth.signIn";
                return Result<string>.Failure(code,
                    ArmDiagnosis.ExplainSignIn(ex.ErrorCode + " " + ex.Message));
            }
            catch (OperationCanceledException)
            {
                // Cancellation through the token reads as a user cancel with an empty message,
                // like a closed pop-up.
                return Result<string>.Failure(CancelledCode, "");
            }
        }

        /// <summary>"ניתוק" — clear the MSAL sign-in cache; the next AI action asks to connect again.</summary>
        public async Task SignOut()
        {
            if (_app == null) return;
            var acct = await _app.GetAccountsAsync().ConfigureAwait(false);
            // Removes every cached account, not just the current one, so no account remains for
            // TryRestore.
            foreach (IAccount a in acct) await _app.RemoveAsync(a).ConfigureAwait(false);
            _account = null;
            // A new account must never inherit the previous account's oid.
            UserObjectId = "";
        }

        /// <summary>
        /// Get an access token silently (refresh-token exchange). Never falls back to
        /// an interactive pop-up: UI_REQUIRED surfaces a "needsSignIn" error the UI turns
        /// into an offer to connect.
        /// The scope must therefore have been consented to by an interactive sign-in
        /// already.
        /// </summary>
        public async Task<Result<string>> GetSilent(string scope, bool forceRefresh, CancellationToken ct)
        {
            if (_app == null)
                return Result<string>.Failure("ai.authNotConfigured",
                    "שכבת ה-AI עדיין לא הוגדרה — הפעל את אשף ההתחברות של Microsoft כדי לחבר את הארגון.");
            bool blank = _account == null;
            // An account in memory is used as is; otherwise the cache is consulted once before
            // reporting that sign-in is needed.
            if (blank) blank = !await TryRestore().ConfigureAwait(false);
            if (blank)
                return Result<string>.Failure(NeedsSignInCode, NeedsSignInHe);
            try
            {
                AcquireTokenSilentParameterBuilder silent = _app
                    .AcquireTokenSilent(new[] { scope }, _account)
                    .WithForceRefresh(forceRefresh);
                if (TenantId.Length > 0) silent = silent.WithTenantId(TenantId);
                AuthenticationResult r = await silent.ExecuteAsync(ct).ConfigureAwait(false);
                // Keep the oid on every refresh, whichever token this acquisition was for.
                if (!string.IsNullOrEmpty(r.UniqueId)) UserObjectId = r.UniqueId;
                // Set only on success; a failed call leaves the previous expiry in place.
                ExpiresOn = r.ExpiresOn;
                return Result<string>.Success(r.AccessToken);
            }
            catch (MsalUiRequiredException ex)
            {
                VsLog.Write("solrivel.token uiRequired: " + ex.ErrorCode);
                return Result<string>.Failure(NeedsSignInCode, NeedsSignInHe);
            }
            catch (MsalException ex)
            {
                VsLog.Write("solrivel.token failed: " + ex.ErrorCode);
                return Result<string>.Failure("auth.token", ArmDiagnosis.ExplainSignIn(ex.ErrorCode + " " + ex.Message));
            }
        }

        /// <summary>
        /// Ask interactively for consent to a single resource scope, on the signed-in
        /// account when there is one.
        /// </summary>
        public async Task<Result<Unit>> ConsentTo(string scope, IntPtr window, CancellationToken ct)
        {
            if (_app == null)
                return Result<Unit>.Failure("ai.authNotConfigured",
                    "שכבת ה-AI עדיין לא הוגדרה — הפעל את אשף ההתחברות של Microsoft כדי לחבר את הארגון.");
            try
            {
                AcquireTokenInteractiveParameterBuilder builder = _app.AcquireTokenInteractive(new[] { scope })
                    .WithUseEmbeddedWebView(false)
                    .WithParentActivityOrWindow(window);
                // Without a signed-in account the user picks one in the browser, and _account is
                // not updated from this result.
                if (_account != null) builder = builder.WithAccount(_account);
                if (TenantId.Length > 0) builder = builder.WithTenantId(TenantId);
                await builder.ExecuteAsync(ct).ConfigureAwait(false);
                return Result.Success();
            }
            catch (MsalException ex)
            {
                VsLog.Write("solrivel.consent failed: " + ex.ErrorCode);
                return Result<Unit>.Failure("auth.signIn", ArmDiagnosis.ExplainSignIn(ex.ErrorCode + " " + ex.Message));
            }
        }

        /// <summary>When the most recent access token expires (UTC).</summary>
        public DateTimeOffset ExpiresOn { get; private set; }

        /// <summary>
        /// The sign-in identity's object id.
        /// Empty until a sign-in has completed in this process.
        /// </summary>
        public string UserObjectId { get; private set; } = "";

        // The sign-in asks for ARM and, as an extra consent, Cognitive Services.
        private static readonly string[] CognitiveConsent =
        {
            "https://cognitiveservices.azure.com/user_impersonation"
        };

        private static readonly string[] ArmConsent =
        {
            "https://management.azure.com/user_impersonation"
        };

        /// <summary>
        /// Changing this entropy string makes every existing cache file unreadable, which signs
        /// every user out.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SOLRIVEL.signin.v1");

        private void LoadCache(TokenCacheNotificationArgs args)
        {
            WithFileLock(() =>
            {
                try
                {
                    // No file is the normal first-run state, not an error.
                    if (!File.Exists(_cacheFile)) return;
                    byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(_cacheFile), Entropy, DataProtectionScope.CurrentUser);
                    args.TokenCache.DeserializeMsalV3(data);
                }
                catch (Exception ex) when (ex is CryptographicException || ex is IOException || ex is MsalClientException)
                {
                    // DPAPI/format mismatch or unusable cache is the "signed out" state.
                    VsLog.Write("solrivel.cache unreadable: " + ex.GetType().Name);
                }
            });
        }

        private void SaveCache(TokenCacheNotificationArgs args)
        {
            // Read-only accesses skip the write, so the file is rewritten only when tokens
            // actually changed.
            if (!args.HasStateChanged) return;
            WithFileLock(() =>
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_cacheFile));
                    byte[] data = ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), Entropy, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(_cacheFile, data);
                }
                catch (Exception ex) when (ex is CryptographicException || ex is IOException)
                {
                    // Log it and let the next sign-in rewrite it.
                    VsLog.Write("solrivel.cache save failed: " + ex.GetType().Name);
                }
            });
        }

        // A named session-wide mutex keeps two processes from racing over the cache file.
        // On a failed lock the action is skipped.
        private static void WithFileLock(Action action)
        {
            // Local\ scopes the mutex to the current logon session, matching the per-user file.
            using (Mutex m = new Mutex(false, "Local\\SolrivelSignInCache"))
            {
                bool locked = false;
                try
                {
                    // An abandoned mutex still grants ownership, so the action runs and the mutex
                    // is released. A 10 second timeout skips the load or save instead, and MSAL
                    // goes on with its in-memory cache.
                    try { locked = m.WaitOne(TimeSpan.FromSeconds(10)); }
                    catch (AbandonedMutexException) { locked = true; }
                    if (locked) action();
                }
                finally
                {
                    // Released only when acquired; releasing an unowned mutex throws.
                    if (locked) m.ReleaseMutex();
                }
            }
        }

    }

    /// <summary>
    /// A token source backed by the already-signed-in MSAL session. The foundation and the
    /// clients depend on the ITokenSource contract, not on MSAL.
    /// </summary>
    public sealed class EntraTokenSource : ITokenSource
    {
        private readonly EntraAuth _auth;

        public EntraTokenSource(EntraAuth auth)
        {
            _auth = auth;
        }

        public Task<Result<string>> GetToken(string scope, bool forceRefresh = false, CancellationToken ct = default)
        {
            return _auth.GetSilent(scope, forceRefresh, ct);
        }
    }
}
