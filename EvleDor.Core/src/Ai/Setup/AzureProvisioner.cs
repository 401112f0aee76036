/*
 * Sets up an Azure OpenAI account, model deployment and access for the signed-in user by calling
 * Azure Resource Manager and Microsoft Graph over REST through one ArmClient. BuildPlan runs
 * first. It fills an AzureSetupState with a reused tagged account or a new account name, checks
 * the caller's permissions, and picks a region, deployment SKU, model and capacity. Execute then
 * takes that state through provider registration, resource group, account, deployment, role
 * assignment and budget, calling AzureSetupStore.Save at several steps. It finishes with a live
 * chat call and writes the office AI config. The polling and verify loops wait through one
 * injectable delay delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Setup
{
    // הקמה אוטומטית של Azure OpenAI של המשרד, מהאפליקציה עצמה. שני שלבים:
    //  1. תכנון (BuildPlan): מוצאים אם כבר נוצר משאב של SOLRIVEL, אם יש הרשאה, ואיזה דגם
    //     פנוי באזורים שאושרו.
    //  2. ביצוע (Execute): יוצרים את המשאב והדגם עם הטוקן של הכניסה שכבר קיימת.
    public sealed class AzureProvisioner
    {
        /// <summary>
        /// Used for the account, model, usage and deployment paths; resource group, provider,
        /// permission, role and budget calls each pin their own api-version in place.
        /// </summary>
        public const string CognitiveApiVersion = "2024-10-01";
        /// <summary>
        /// BuildPlan applies this only when the state's resource group is empty, and replaces it
        /// with the group parsed from an adopted account's id.
        /// </summary>
        public const string DefaultResourceGroup = "rg-solrivel";
        /// <summary>
        /// Deployment name used when the state has none; DeploymentPath builds the deployment URL
        /// from whatever name the state holds.
        /// </summary>
        public const string DefaultDeployment = "solrivel-main";

        // מסמן נכסים המנוהלים בידי האפליקציה, כדי שלא נתפוס משאב שלא יצרנו.
        public const string ManagedTag = "vitruvius-managed";

        /// <summary>
        /// Passed to SendTo so the directory listing asks for a Graph token for this scope rather
        /// than the management scope used by Send.
        /// </summary>
        public const string GraphUsersScope = "https://graph.microsoft.com/User.ReadBasic.All";
        /// <summary>
        /// Used both in the role definition path and as part of the hashed assignment name in
        /// GrantRole, so changing it changes which assignment a rerun targets.
        /// </summary>
        public const string OpenAiUserRoleId = "5e0bd9bd-7b93-4f28-af87-19fc36ad61bd";
        /// <summary>
        /// Serves as both the error code and the key passed to L.T for the user message when
        /// PreferredModels is empty.
        /// </summary>
        public const string NoVerifiedModelCode = "solrivel.engines.setup.noVerifiedModel";

        // קיבולת רצויה לפריסה, והמינימום שמתחתיו האזור נפסל.
        internal const int DesiredCapacity = 50;
        /// <summary>
        /// PickInRegions skips any model whose usage leaves fewer than this many units, and deploys
        /// min(DesiredCapacity, left); for example, 35 units left gives capacity 35, and 120 left
        /// gives 50.
        /// </summary>
        internal const int MinimumCapacity = 10;

        // הדגמים המאומתים למנוע Azure, ואחריהם המומלצים לפי הדירוג.
        internal static IReadOnlyList<string> PreferredModels
        {
            // Rebuilds the list on every read. Verified Azure rows come first in table order, then
            // the ranked recommendations, with duplicates dropped. PickModel and PickInRegions
            // each read it separately.
            get
            {
                var names = new List<string>();
                foreach (var v in Providers.Engines.VerifiedModelsData.Current.Rows)
                    if (v.Engine == Ai.Frozen.EngineKind.Azure && !names.Contains(v.ModelId)) names.Add(v.ModelId);
                foreach (var m in Providers.Engines.RecommendedModelsData.Current.RankedFor(Ai.Frozen.EngineKind.Azure))
                    if (!names.Contains(m)) names.Add(m);
                return names;
            }
        }

        /// <summary>
        /// Built from the same transport, token source and delay as the provisioner, so every ARM
        /// and Graph call shares them.
        /// </summary>
        private readonly ArmClient _arm;
        /// <summary>
        /// Every wait in the registration, account, deployment and verify loops goes through this
        /// delegate, so replacing it controls all pauses in one place.
        /// </summary>
        private readonly Func<int, CancellationToken, Task> _delay;
        /// <summary>
        /// With the defaults, each polling loop waits up to 72 × 5000 ms = 360 s in delays alone,
        /// on top of the request time.
        /// </summary>
        private readonly int _pollMs;
        private readonly int _pollLimit;
        /// <summary>
        /// Defaults give 24 chat attempts with 15000 ms between them, about six minutes of waiting
        /// for a new role assignment to take effect.
        /// </summary>
        private readonly int _verifyDelayMs;
        private readonly int _verifyAttempts;
        /// <summary>
        /// Kept so VerifyDataPlane can build its own AzureEntraProvider on the same transport and
        /// tokens.
        /// </summary>
        private readonly IRestTransport _transport;
        private readonly ITokenSource _tokens;

        public AzureProvisioner(
            IRestTransport transport,
            ITokenSource tokens,
            Func<int, CancellationToken, Task> delay = null,
            int pollMs = 5000,
            int pollLimit = 72,
            int verifyDelayMs = 15000,
            int verifyAttempts = 24)
        {
            // A null transport or token source throws at once. A null delay falls back to
            // Task.Delay.
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
            _delay = delay ?? ((ms, ct) => Task.Delay(ms, ct));
            _arm = new ArmClient(transport, tokens, _delay, null);
            _pollMs = pollMs;
            _pollLimit = pollLimit;
            _verifyDelayMs = verifyDelayMs;
            _verifyAttempts = verifyAttempts;
        }

        public async Task<Result<List<ArmSubscription>>> ListSubscriptions(CancellationToken ct = default(CancellationToken))
        {
            // Two failure layers recur throughout: reply.Ok false means the send itself failed and
            // its error is passed through, while a non-success HTTP status goes to
            // ArmDiagnosis.Fail with a Hebrew step label.
            var reply = await _arm.Send("GET", "/subscriptions?api-version=2022-12-01", null, ct).ConfigureAwait(false);
            if (!reply.Ok) return Result<List<ArmSubscription>>.Failure(reply.ErrorCode, reply.UserMessageHe, reply.Detail);
            if (!reply.Value.IsSuccess) return ArmDiagnosis.Fail<List<ArmSubscription>>(reply.Value, "קריאת המנויים");
            List<ArmSubscription> all = ArmClient.Parse<ArmList<ArmSubscription>>(reply.Value)?.Value ?? new List<ArmSubscription>();
            // Only subscriptions whose State is "Enabled" (in any letter case) are returned; a
            // missing or unparsable list body yields an empty list.
            return Result<List<ArmSubscription>>.Success(all.Where(s => string.Equals(s.State, "Enabled", StringComparison.OrdinalIgnoreCase)).ToList());
        }

        public async Task<Result<List<string>>> ListTenants(CancellationToken ct = default(CancellationToken))
        {
            var reply = await _arm.Send("GET", "/tenants?api-version=2022-12-01", null, ct).ConfigureAwait(false);
            if (!reply.Ok) return Result<List<string>>.Failure(reply.ErrorCode, reply.UserMessageHe, reply.Detail);
            if (!reply.Value.IsSuccess) return ArmDiagnosis.Fail<List<string>>(reply.Value, "קריאת הארגונים");
            List<ArmTenant> all = ArmClient.Parse<ArmList<ArmTenant>>(reply.Value)?.Value ?? new List<ArmTenant>();
            // Tenants with an empty id are dropped from the result.
            return Result<List<string>>.Success(all.Select(t => t.TenantId).Where(t => t.Length > 0).ToList());
        }

        // ---------- תכנון ----------

        public async Task<SetupOutcome> BuildPlan(AzureSetupState state, CancellationToken ct = default(CancellationToken))
        {
            // Blank group and deployment names take the defaults, and both Existing flags are
            // cleared, so a reused state object starts each plan fresh.
            state.ResourceGroup = state.ResourceGroup.Length > 0 ? state.ResourceGroup : DefaultResourceGroup;
            state.DeploymentName = state.DeploymentName.Length > 0 ? state.DeploymentName : DefaultDeployment;
            state.ExistingAccount = false;
            state.ExistingDeployment = false;

            // A found account is adopted as is. Its name, region, endpoint and resource group
            // replace whatever the state held, and that region later limits the model search.
            var existing = await FindManagedAccount(state, ct).ConfigureAwait(false);
            if (!existing.Ok) return FromFailure(existing, state);

            if (existing.Value != null)
            {
                var acc = existing.Value;
                state.ExistingAccount = true;
                state.AccountName = acc.Name;
                state.Region = acc.Location;
                state.Endpoint = acc.Properties?.Endpoint ?? "";
                // The group is read from the account's resource id; if the id has no
                // resourceGroups segment, the current or default group stays.
                state.ResourceGroup = ResourceGroupOf(acc.Id) ?? state.ResourceGroup;

                // A successful deployment GET ends planning early with PlanReady, with no
                // permission or model check and without saving the state. Any other HTTP status
                // falls through to planning a deployment in the adopted account.
                var dep = await _arm.Send("GET", DeploymentPath(state), null, ct).ConfigureAwait(false);
                if (!dep.Ok) return FromFailure(dep, state);
                if (dep.Value.IsSuccess)
                {
                    state.ExistingDeployment = true;
                    return new SetupOutcome { Status = SetupStatus.PlanReady, State = state };
                }
            }

            // Any one missing action turns the plan into NeedsAdmin; a setup.noPermission error
            // from the check itself does the same via FromFailure.
            var missing = await MissingPermissions(state, ct).ConfigureAwait(false);
            if (!missing.Ok) return FromFailure(missing, state);
            if (missing.Value.Count > 0) return NeedsAdmin(state);

            var pick = await PickModel(state, ct).ConfigureAwait(false);
            if (!pick.Ok) return FromFailure(pick, state);
            // Returned without saving and before an account name is set, but PickInRegions has
            // already written the global region, model and capacity into the state.
            if (pick.Value == SetupStatus.NeedsGlobalConsent)
            {
                return new SetupOutcome
                {
                    Status = SetupStatus.NeedsGlobalConsent,
                    MessageHe = "באיחוד האירופי אין כרגע מכסה פנויה לדגם. אפשר להקים פריסה גלובלית, שבה העיבוד עלול להתבצע מחוץ לאיחוד. זו החלטה של המשרד.",
                    State = state,
                };
            }

            // With no account name yet, the name is derived from the subscription, so each
            // subscription always gets the same name. It is "solrivel-" plus the first 12 hex
            // characters of SHA-256, 18 characters in total.
            if (state.AccountName.Length == 0) state.AccountName = AccountNameFor(state.SubscriptionId);
            // Saving here keeps the chosen plan so a later Execute, or a retry after timeout, can
            // resume from it.
            AzureSetupStore.Save(state);
            return new SetupOutcome { Status = SetupStatus.PlanReady, State = state };
        }

        // ---------- ביצוע ----------

        public async Task<SetupOutcome> Execute(AzureSetupState state, Action<SetupStepEvent> progress = null, CancellationToken ct = default(CancellationToken))
        {
            // Reports progress only when a callback was given. Each step id is reported as
            // running, then done, failed or skipped, with an optional Hebrew note.
            void Step(string id, string titleHe, string st, string note = "")
            {
                if (progress != null) progress(new SetupStepEvent { Id = id, TitleHe = titleHe, State = st, NoteHe = note });
            }

            // Reuse path: nothing is created. The role is granted again, but a setup.noPermission
            // failure is let through so the data-plane check decides whether access works, and the
            // budget is only read, not created.
            if (state.ExistingAccount && state.ExistingDeployment)
            {
                Step("connect", "משאב קיים של המשרד נמצא", "done", state.AccountName);
                var roleReuse = await GrantRole(state, state.UserObjectId, ct).ConfigureAwait(false);
                if (!roleReuse.Ok && roleReuse.ErrorCode != "setup.noPermission")
                    return FromFailure(roleReuse, state);
                state.BudgetNoteHe = await ReadBudgetNote(state, ct).ConfigureAwait(false);
                Step("budget", "התראת תקציב", state.BudgetNoteHe.Length == 0 ? "done" : "skipped", state.BudgetNoteHe);
            }
            else
            {
                // Without a region and model from BuildPlan there is nothing to create, so
                // setup.noPlan is returned before any request.
                if (state.Region.Length == 0 || state.ModelName.Length == 0)
                    return new SetupOutcome { Status = SetupStatus.Failed, ErrorCode = "setup.noPlan", MessageHe = "אין תוכנית הקמה. חזור לשלב הקודם.", State = state };

                // Steps run in dependency order: the group holds the account, the account holds
                // the deployment and is the role's scope. Any failure reports the step as failed
                // and stops the run.
                Step("provider", "רישום שירות Azure OpenAI במנוי", "running");
                var provider = await EnsureProviderRegistered(state, ct).ConfigureAwait(false);
                if (!provider.Ok) { Step("provider", "רישום שירות Azure OpenAI במנוי", "failed", provider.UserMessageHe ?? ""); return FromFailure(provider, state); }
                Step("provider", "רישום שירות Azure OpenAI במנוי", "done");

                Step("group", "קבוצת משאבים", "running");
                // PUT on the group path creates it or updates it in place, so a rerun after a
                // partial setup passes through this step.
                var rg = await PutOk(ResourceGroupPath(state) + "?api-version=2021-04-01", MiniJson.Serialize(new Dictionary<string, object> { ["location"] = state.Region }), "יצירת קבוצת משאבים", ct).ConfigureAwait(false);
                if (!rg.Ok) { Step("group", "קבוצת משאבים", "failed", rg.UserMessageHe ?? ""); return FromFailure(rg, state); }
                Step("group", "קבוצת משאבים", "done", state.ResourceGroup);

                Step("account", "משאב Azure OpenAI של המשרד", "running");
                var account = await EnsureAccount(state, ct).ConfigureAwait(false);
                if (!account.Ok) { Step("account", "משאב Azure OpenAI של המשרד", "failed", account.UserMessageHe ?? ""); return FromFailure(account, state); }
                Step("account", "משאב Azure OpenAI של המשרד", "done", state.AccountName);
                // Saved after the account step so the endpoint that EnsureAccount wrote is kept
                // even if the deployment step fails.
                AzureSetupStore.Save(state);

                Step("deployment", "פריסת המודל", "running");
                var deploy = await EnsureDeployment(state, ct).ConfigureAwait(false);
                if (!deploy.Ok) { Step("deployment", "פריסת המודל", "failed", deploy.UserMessageHe ?? ""); return FromFailure(deploy, state); }
                Step("deployment", "פריסת המודל", "done", state.ModelName);
                AzureSetupStore.Save(state);

                Step("role", "הרשאה לחשבון שלך", "running");
                var role = await GrantRole(state, state.UserObjectId, ct).ConfigureAwait(false);
                if (!role.Ok) { Step("role", "הרשאה לחשבון שלך", "failed", role.UserMessageHe ?? ""); return FromFailure(role, state); }
                Step("role", "הרשאה לחשבון שלך", "done");

                Step("budget", "התראת תקציב", "running");
                // An empty note means the budget was created; a non-empty note marks the step
                // skipped but never stops the setup.
                state.BudgetNoteHe = await TryCreateBudget(state, ct).ConfigureAwait(false);
                Step("budget", "התראת תקציב", state.BudgetNoteHe.Length == 0 ? "done" : "skipped", state.BudgetNoteHe);
            }

            // Both paths end here, so a reused account is also proven to answer a chat from this
            // machine before the config changes.
            Step("verify", "בדיקת תשובה אמיתית מהמחשב הזה", "running", "הרשאה חדשה מגיעה עד 5 דקות.");
            var verify = await VerifyDataPlane(state, ct).ConfigureAwait(false);
            if (!verify.Ok) { Step("verify", "בדיקת תשובה אמיתית מהמחשב הזה", "failed", verify.UserMessageHe ?? ""); return FromFailure(verify, state); }
            Step("verify", "בדיקת תשובה אמיתית מהמחשב הזה", "done");

            // The existing office config is loaded or a new one made, and only the provider,
            // endpoint, deployment and demo flag are overwritten.
            AiConfig cfg = OfficeAiConfig.Load() ?? new AiConfig();
            cfg.Provider = AiProviderKind.AzureOpenAi;
            cfg.AzureEndpoint = state.Endpoint;
            cfg.AzureDeployment = state.DeploymentName;
            cfg.AzCliDemoEnabled = false;
            // A failed config write is reported as setup.configWrite even though every Azure
            // resource already exists.
            if (!OfficeAiConfig.Save(cfg))
                return new SetupOutcome { Status = SetupStatus.Failed, ErrorCode = "setup.configWrite", MessageHe = "ההקמה הצליחה אבל שמירת ההגדרה במחשב נכשלה. נסה שוב.", State = state };

            AzureSetupStore.Save(state);
            return new SetupOutcome { Status = SetupStatus.Done, State = state };
        }

        // משתמשי הספרייה (Graph /users). נקרא דף אחד בלבד; @odata.nextLink לא נקרא.
        public async Task<Result<List<DirectoryUser>>> ListDirectoryUsers(CancellationToken ct = default(CancellationToken))
        {
            // Absolute Graph URL with $select limited to id, display name and principal name, and
            // $top=100 as the page size.
            var reply = await _arm.SendTo(
                "GET",
                "https://graph.microsoft.com/v1.0/users?$select=id,displayName,userPrincipalName&$top=100",
                GraphUsersScope,
                null,
                ct).ConfigureAwait(false);
            if (!reply.Ok) return Result<List<DirectoryUser>>.Failure(reply.ErrorCode, reply.UserMessageHe, reply.Detail);
            if (!reply.Value.IsSuccess) return ArmDiagnosis.Fail<List<DirectoryUser>>(reply.Value, "קריאת רשימת העובדים");
            return Result<List<DirectoryUser>>.Success(ArmClient.Parse<GraphUserList>(reply.Value)?.Value ?? new List<DirectoryUser>());
        }

        // Cognitive Services OpenAI User, בהיקף המשאב. הצלחה או RoleAssignmentExists = יש הרשאה.
        public async Task<Result<Unit>> GrantRole(AzureSetupState state, string principalId, CancellationToken ct = default(CancellationToken))
        {
            // A principal id that is not a GUID fails with setup.badUser before any request is
            // sent.
            Guid _g;
            if (!Guid.TryParse(principalId, out _g))
                return Result<Unit>.Failure("setup.badUser", "מזהה המשתמש אינו תקין.", null);
            string scope = AccountPath(state);
            // The assignment name is the first 16 bytes of SHA-256 over scope, lowercased
            // principal and role id, so repeated grants for the same user and account PUT to the
            // same assignment name.
            string name = DeterministicGuid(scope + "|" + principalId.ToLowerInvariant() + "|" + OpenAiUserRoleId);
            // Role definition path built at subscription scope, while the assignment itself is
            // placed at the account scope.
            string role = "/subscriptions/" + state.SubscriptionId + "/providers/Microsoft.Authorization/roleDefinitions/" + OpenAiUserRoleId;
            string body = MiniJson.Serialize(new Dictionary<string, object>
            {
                ["properties"] = new Dictionary<string, object>
                {
                    ["roleDefinitionId"] = role,
                    ["principalId"] = principalId,
                    ["principalType"] = "User",
                }
            });
            var reply = await _arm.Send("PUT", scope + "/providers/Microsoft.Authorization/roleAssignments/" + name + "?api-version=2022-04-01", body, ct).ConfigureAwait(false);
            if (!reply.Ok) return Result<Unit>.Failure(reply.ErrorCode, reply.UserMessageHe, reply.Detail);
            // A success status or a RoleAssignmentExists error both count as granted; any other
            // error goes to ArmDiagnosis.
            if (reply.Value.IsSuccess || ArmDiagnosis.ErrorCode(reply.Value) == "RoleAssignmentExists") return Result.Success();
            return ArmDiagnosis.Fail<Unit>(reply.Value, "מתן הרשאה");
        }

        // ---------- עזר ----------

        private async Task<Result<ArmAccount>> FindManagedAccount(AzureSetupState state, CancellationToken ct)
        {
            // Lists every Cognitive Services account in the subscription in one request, with no
            // paging here.
            var reply = await _arm.Send("GET", "/subscriptions/" + state.SubscriptionId + "/providers/Microsoft.CognitiveServices/accounts?api-version=" + CognitiveApiVersion, null, ct).ConfigureAwait(false);
            if (!reply.Ok) return Result<ArmAccount>.Failure(reply.ErrorCode, reply.UserMessageHe, reply.Detail);
            if (!reply.Value.IsSuccess)
            {
                // An unregistered provider cannot hold accounts, so this is reported as "no
                // managed account" rather than as an error.
                if (ArmDiagnosis.ErrorCode(reply.Value) == "MissingSubscriptionRegistration")
                    return Result<ArmAccount>.Success(null); // השירות עוד לא נרשם במנוי זה.
                return ArmDiagnosis.Fail<ArmAccount>(reply.Value, "קריאת המשאבים במנוי");
            }
            List<ArmAccount> all = ArmClient.Parse<ArmList<ArmAccount>>(reply.Value)?.Value ?? new List<ArmAccount>();
            // Needs the managed tag with the exact value "true" and a Succeeded provisioning
            // state; the first match wins, and accounts still provisioning or failed are ignored.
            ArmAccount hit = all.FirstOrDefault(a => a.Tags != null && a.Tags.TryGetValue(ManagedTag, out string v) && v == "true"
                && string.Equals(a.Properties?.ProvisioningState, "Succeeded", StringComparison.OrdinalIgnoreCase));
            return Result<ArmAccount>.Success(hit);
        }

        private async Task<Result<List<string>>> MissingPermissions(AzureSetupState state, CancellationToken ct)
        {
            // Reads the caller's effective actions and not-actions on the subscription; the three
            // RequiredActions are then checked against them locally.
            var reply = await _arm.Send("GET", "/subscriptions/" + state.SubscriptionId + "/providers/Microsoft.Authorization/permissions?api-version=2022-04-01", null, ct).ConfigureAwait(false);
            if (!reply.Ok) return Result<List<string>>.Failure(reply.ErrorCode, reply.UserMessageHe, reply.Detail);
            if (!reply.Value.IsSuccess) return ArmDiagnosis.Fail<List<string>>(reply.Value, "בדיקת הרשאות");
            List<ArmPermission> perms = ArmClient.Parse<ArmList<ArmPermission>>(reply.Value)?.Value ?? new List<ArmPermission>();
            var missing = new List<string>();
            foreach (string action in RequiredActions)
                if (!Allowed(perms, action)) missing.Add(action);
            // An empty list means every required action is allowed.
            return Result<List<string>>.Success(missing);
        }

        internal static bool Allowed(IEnumerable<ArmPermission> perms, string action)
        {
            foreach (var p in perms)
            {
                if (!p.Actions.Any(a => WildcardMatch(a, action))) continue;
                if (p.NotActions.Any(a => WildcardMatch(a, action))) continue;
                return true;
            }
            return false;
        }

        // התאמת תבנית בסגנון ARM: '*' אחד מתאים לכל רצף תווים, גם ריק.
        private static bool WildcardMatch(string pattern, string action)
        {
            // Without a star the match is an exact, case-insensitive comparison.
            int star = pattern.IndexOf('*');
            if (star < 0) return string.Equals(pattern, action, StringComparison.OrdinalIgnoreCase);
            string before = pattern.Substring(0, star);
            string after = pattern.Substring(star + 1);
            // The length check stops prefix and suffix from overlapping: "ab*ba" does not match
            // "aba", since 3 < 2 + 2, even though "aba" starts with "ab" and ends with "ba". A
            // bare "*" matches everything.
            return action.Length >= before.Length + after.Length
                && action.StartsWith(before, StringComparison.OrdinalIgnoreCase)
                && action.EndsWith(after, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Searched in this order, so the first listed region with enough quota for a preferred
        /// model is chosen.
        /// </summary>
        internal static readonly string[] EuRegions =
        {
            "swedencentral", "germanywestcentral", "francecentral", "italynorth",
            "polandcentral", "spaincentral", "westeurope", "northeurope",
        };

        // קודם פריסות שהעיבוד בהן נשאר באיחוד (DataZoneStandard ואז Standard).
        // גלובלית רק כשאין מכסה באיחוד, ורק באישור המשרד.
        private async Task<Result<SetupStatus>> PickModel(AzureSetupState state, CancellationToken ct)
        {
            // An adopted account can only host deployments in its own region, so only that region
            // is searched.
            string[] regions = state.ExistingAccount ? new[] { state.Region } : EuRegions;

            IReadOnlyList<string> preferred = PreferredModels;
            if (preferred.Count == 0)
                return Result<SetupStatus>.Failure(NoVerifiedModelCode, L.T(NoVerifiedModelCode), null);
            // DataZoneStandard is tried across all regions before Standard; the first tier with
            // any hit ends the search as PlanReady.
            foreach (string sku in new[] { "DataZoneStandard", "Standard" })
            {
                Result<bool> hit = await PickInRegions(state, regions, sku, ct).ConfigureAwait(false);
                if (!hit.Ok) return Result<SetupStatus>.Failure(hit.ErrorCode, hit.UserMessageHe, hit.Detail);
                if (hit.Value) return Result<SetupStatus>.Success(SetupStatus.PlanReady);
            }

            // The global tier is searched only after both regional tiers find nothing, and its hit
            // has already been written into the state.
            Result<bool> again = await PickInRegions(state, regions, "GlobalStandard", ct).ConfigureAwait(false);
            if (!again.Ok) return Result<SetupStatus>.Failure(again.ErrorCode, again.UserMessageHe, again.Detail);
            if (!again.Value)
                return Result<SetupStatus>.Failure("setup.quota", "אין כרגע מכסה פנויה לדגם באף אזור. אפשר לבקש הגדלת מכסה ב-Azure ולנסות שוב.", null);

            // If the state already allows global processing the plan is ready; otherwise the
            // caller must ask for consent.
            return Result<SetupStatus>.Success(state.AllowGlobal ? SetupStatus.PlanReady : SetupStatus.NeedsGlobalConsent);
        }

        private async Task<Result<bool>> PickInRegions(AzureSetupState state, IEnumerable<string> regions, string sku, CancellationToken ct)
        {
            // Regions form the outer loop and models the inner one, so an earlier region with a
            // lower-ranked model wins over a later region with a better model.
            IReadOnlyList<string> preferred = PreferredModels;
            foreach (string loc in regions)
            {
                string prefix = "/subscriptions/" + state.SubscriptionId + "/providers/Microsoft.CognitiveServices/locations/" + loc;
                var models = await _arm.Send("GET", prefix + "/models?api-version=" + CognitiveApiVersion, null, ct).ConfigureAwait(false);
                if (!models.Ok) return Result<bool>.Failure(models.ErrorCode, models.UserMessageHe, models.Detail);
                // Any HTTP error other than MissingSubscriptionRegistration just skips the region;
                // after registering, the list is read once more, and a second failure also skips
                // it.
                if (!models.Value.IsSuccess)
                {
                    // missing registration => register, retry once.
                    if (ArmDiagnosis.ErrorCode(models.Value) != "MissingSubscriptionRegistration") continue;
                    var reg = await EnsureProviderRegistered(state, ct).ConfigureAwait(false);
                    if (!reg.Ok) return Result<bool>.Failure(reg.ErrorCode, reg.UserMessageHe, reg.Detail);
                    models = await _arm.Send("GET", prefix + "/models?api-version=" + CognitiveApiVersion, null, ct).ConfigureAwait(false);
                    if (!models.Ok) return Result<bool>.Failure(models.ErrorCode, models.UserMessageHe, models.Detail);
                    if (!models.Value.IsSuccess) continue;
                }
                List<ArmModelEntry> list = ArmClient.Parse<ArmList<ArmModelEntry>>(models.Value)?.Value ?? new List<ArmModelEntry>();

                List<ArmUsage> usages;
                var ur = await _arm.Send("GET", prefix + "/usages?api-version=" + CognitiveApiVersion, null, ct).ConfigureAwait(false);
                if (!ur.Ok) return Result<bool>.Failure(ur.ErrorCode, ur.UserMessageHe, ur.Detail);
                // A non-success usages reply is treated as an empty list, which leads to the
                // register-and-re-read below.
                usages = ur.Value.IsSuccess ? ArmClient.Parse<ArmList<ArmUsage>>(ur.Value)?.Value ?? new List<ArmUsage>() : new List<ArmUsage>();
                if (usages.Count == 0)
                {
                    // /usages may come back empty until registration completes.
                    // Register once and re-read rather than skipping the region.
                    var reg = await EnsureProviderRegistered(state, ct).ConfigureAwait(false);
                    if (!reg.Ok) return Result<bool>.Failure(reg.ErrorCode, reg.UserMessageHe, reg.Detail);
                    ur = await _arm.Send("GET", prefix + "/usages?api-version=" + CognitiveApiVersion, null, ct).ConfigureAwait(false);
                    if (!ur.Ok) return Result<bool>.Failure(ur.ErrorCode, ur.UserMessageHe, ur.Detail);
                    if (ur.Value.IsSuccess)
                        usages = ArmClient.Parse<ArmList<ArmUsage>>(ur.Value)?.Value ?? usages;
                }

                foreach (string name in preferred)
                {
                    // Keeps only OpenAI-kind, OpenAI-format entries with this exact name that are
                    // not near retirement, preferring the entry marked as default version.
                    ArmModelEntry entry = list
                        .Where(e => e.Model != null && e.Kind == "OpenAI" && e.Model.Format == "OpenAI" && e.Model.Name == name
                            && NotRetiring(e.Model))
                        .OrderByDescending(e => e.Model.IsDefaultVersion)
                        .FirstOrDefault();
                    // Takes the first SKU with the wanted tier name whose usage name does not end
                    // in "-finetune".
                    ArmModelSku modelSku = entry?.Model.Skus.FirstOrDefault(s => s.Name == sku && !s.UsageName.EndsWith("-finetune", StringComparison.Ordinal));
                    if (modelSku == null) continue;
                    ArmUsage usage = usages.FirstOrDefault(u => u.Name?.Value == modelSku.UsageName);
                    // Quota left is Limit minus CurrentValue, rounded down; for example, 60 − 55.5
                    // gives 4, below MinimumCapacity, so the model is skipped. A usage entry that
                    // cannot be found counts as 0.
                    int left = usage == null ? 0 : (int)Math.Floor(usage.Limit - usage.CurrentValue);
                    if (left < MinimumCapacity) continue;
                    // The region, model, version, SKU tier and capacity are written into the state
                    // here as the plan.
                    state.Region = loc;
                    state.ModelName = name;
                    state.ModelVersion = entry.Model.Version;
                    state.SkuName = sku;
                    state.Capacity = Math.Min(DesiredCapacity, left);
                    return Result<bool>.Success(true);
                }
            }
            return Result<bool>.Success(false);
        }

        private static bool NotRetiring(ArmModel model)
        {
            // תאריך פרישה חסר או לא קריא: הדגם מתקבל.
            if (DateTimeOffset.TryParse(
                    model.Deprecation?.Inference ?? "",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out DateTimeOffset retire))
            {
                // A model is kept only when its inference retirement is more than 30 days after
                // now; a date 10 days away, or already past, rejects it.
                return retire > DateTimeOffset.UtcNow.AddDays(30);
            }
            return true;
        }

        private async Task<Result<Unit>> EnsureProviderRegistered(AzureSetupState state, CancellationToken ct)
        {
            // Cheap once registered: the first GET returns Registered, so PickInRegions and
            // Execute can call this repeatedly.
            string path = "/subscriptions/" + state.SubscriptionId + "/providers/Microsoft.CognitiveServices";
            bool asked = false;
            for (int i = 0; i < _pollLimit; i++)
            {
                var reply = await _arm.Send("GET", path + "?api-version=2021-04-01", null, ct).ConfigureAwait(false);
                if (!reply.Ok) return Result<Unit>.Failure(reply.ErrorCode, reply.UserMessageHe, reply.Detail);
                if (!reply.Value.IsSuccess) return ArmDiagnosis.Fail<Unit>(reply.Value, "רישום השירות");
                string s = ArmClient.Parse<ArmProvider>(reply.Value)?.RegistrationState ?? "";
                if (string.Equals(s, "Registered", StringComparison.OrdinalIgnoreCase)) return Result.Success();
                // The register POST is sent at most once per call; later rounds only poll the
                // state.
                if (!asked)
                {
                    asked = true;
                    var post = await _arm.Send("POST", path + "/register?api-version=2021-04-01", "", ct).ConfigureAwait(false);
                    if (!post.Ok) return Result<Unit>.Failure(post.ErrorCode, post.UserMessageHe, post.Detail);
                    if (!post.Value.IsSuccess) return ArmDiagnosis.Fail<Unit>(post.Value, "רישום השירות");
                }
                await _delay(_pollMs, ct).ConfigureAwait(false);
            }
            // After _pollLimit rounds without Registered, setup.timeout is returned; a rerun
            // starts polling again and sends no second POST if the state is already Registered.
            return Result<Unit>.Failure("setup.timeout", "רישום השירות במנוי לוקח יותר מהרגיל. נסה שוב בעוד כמה דקות; ההקמה תמשיך מאותו מקום.", null);
        }

        private async Task<Result<Unit>> PutOk(string path, string body, string stepHe, CancellationToken ct)
        {
            var reply = await _arm.Send("PUT", path, body, ct).ConfigureAwait(false);
            if (!reply.Ok) return Result<Unit>.Failure(reply.ErrorCode, reply.UserMessageHe, reply.Detail);
            // Shared by simple create-or-update steps: a send failure passes through, and an HTTP
            // error is labelled with the given Hebrew step name.
            return reply.Value.IsSuccess ? Result.Success() : ArmDiagnosis.Fail<Unit>(reply.Value, stepHe);
        }

        private async Task<Result<Unit>> EnsureAccount(AzureSetupState state, CancellationToken ct)
        {
            // Any non-success probe, not only a not-found one, leads to the PUT; an account that
            // already exists skips straight to polling, which is how a rerun after a timeout
            // continues.
            string path = AccountPath(state) + "?api-version=" + CognitiveApiVersion;
            // משאב שנמחק רכות באותו שם משוחזר (restore) במקום ליצור חדש.
            var probe = await _arm.Send("GET", path, null, ct).ConfigureAwait(false);
            if (!probe.Ok) return Result<Unit>.Failure(probe.ErrorCode, probe.UserMessageHe, probe.Detail);
            if (!probe.Value.IsSuccess)
            {
                var put = await _arm.Send("PUT", path, AccountBody(state, false), ct).ConfigureAwait(false);
                if (!put.Ok) return Result<Unit>.Failure(put.ErrorCode, put.UserMessageHe, put.Detail);
                // On FlagMustBeSetForRestore the same body is sent once more with restore set; any
                // other PUT error is reported as is.
                if (!put.Value.IsSuccess && ArmDiagnosis.ErrorCode(put.Value) == "FlagMustBeSetForRestore")
                {
                    put = await _arm.Send("PUT", path, AccountBody(state, true), ct).ConfigureAwait(false);
                    if (!put.Ok) return Result<Unit>.Failure(put.ErrorCode, put.UserMessageHe, put.Detail);
                }
                if (!put.Value.IsSuccess)
                    return ArmDiagnosis.Fail<Unit>(put.Value, "יצירת משאב Azure OpenAI");
            }

            // Polls until provisioning is Succeeded or Failed. Non-success GETs and other states
            // just wait for the next round.
            for (int i = 0; i < _pollLimit; i++)
            {
                var get = await _arm.Send("GET", path, null, ct).ConfigureAwait(false);
                if (!get.Ok) return Result<Unit>.Failure(get.ErrorCode, get.UserMessageHe, get.Detail);
                if (get.Value.IsSuccess)
                {
                    ArmAccountProperties props = ArmClient.Parse<ArmAccount>(get.Value)?.Properties;
                    string state0 = props?.ProvisioningState ?? "";
                    if (string.Equals(state0, "Succeeded", StringComparison.OrdinalIgnoreCase))
                    {
                        // The account's endpoint passes through AzureEndpointPolicy before it is
                        // stored in the state; a rejected endpoint fails the step.
                        var endpoint0 = AzureEndpointPolicy.NormalizeEndpoint(props?.Endpoint);
                        if (!endpoint0.Ok) return Result<Unit>.Failure(endpoint0.ErrorCode, endpoint0.UserMessageHe, null);
                        state.Endpoint = endpoint0.Value;
                        return Result.Success();
                    }
                    if (string.Equals(state0, "Failed", StringComparison.OrdinalIgnoreCase))
                        return Result<Unit>.Failure("setup.accountFailed", "Azure לא הצליח ליצור את המשאב. נסה שוב.", null);
                }
                await _delay(_pollMs, ct).ConfigureAwait(false);
            }
            return Result<Unit>.Failure("setup.timeout", "יצירת המשאב לוקחת יותר מהרגיל. נסה שוב בעוד כמה דקות; ההקמה תמשיך מאותו מקום.", null);
        }

        /// <summary>
        /// The custom subdomain is the account name, local key auth is disabled, and the managed
        /// tag is set to "true", which is what FindManagedAccount later looks for. The restore flag
        /// is added only on the retry.
        /// </summary>
        internal static string AccountBody(AzureSetupState state, bool restore)
        {
            var p = new Dictionary<string, object>
            {
                ["customSubDomainName"] = state.AccountName,
                ["disableLocalAuth"] = true,
                ["publicNetworkAccess"] = "Enabled",
            };
            if (restore) p["restore"] = true;
            return MiniJson.Serialize(new Dictionary<string, object>
            {
                ["location"] = state.Region,
                ["kind"] = "OpenAI",
                ["sku"] = new Dictionary<string, object> { ["name"] = "S0" },
                ["tags"] = new Dictionary<string, object> { [ManagedTag] = "true" },
                ["properties"] = p,
            });
        }

        private async Task<Result<Unit>> EnsureDeployment(AzureSetupState state, CancellationToken ct)
        {
            // Same probe, PUT, then poll pattern as EnsureAccount; an existing deployment is
            // polled without being changed.
            string path = DeploymentPath(state);
            var probe = await _arm.Send("GET", path, null, ct).ConfigureAwait(false);
            if (!probe.Ok) return Result<Unit>.Failure(probe.ErrorCode, probe.UserMessageHe, probe.Detail);
            if (!probe.Value.IsSuccess)
            {
                // The deployment is built from the plan: SKU tier and capacity from PickInRegions,
                // plus model name and version.
                string body = MiniJson.Serialize(new Dictionary<string, object>
                {
                    ["sku"] = new Dictionary<string, object> { ["name"] = state.SkuName, ["capacity"] = state.Capacity },
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["model"] = new Dictionary<string, object> { ["format"] = "OpenAI", ["name"] = state.ModelName, ["version"] = state.ModelVersion },
                    },
                });
                var put = await _arm.Send("PUT", path, body, ct).ConfigureAwait(false);
                if (!put.Ok) return Result<Unit>.Failure(put.ErrorCode, put.UserMessageHe, put.Detail);
                if (!put.Value.IsSuccess) return ArmDiagnosis.Fail<Unit>(put.Value, "פריסת המודל");
            }

            for (int i = 0; i < _pollLimit; i++)
            {
                var get = await _arm.Send("GET", path, null, ct).ConfigureAwait(false);
                if (!get.Ok) return Result<Unit>.Failure(get.ErrorCode, get.UserMessageHe, get.Detail);
                if (get.Value.IsSuccess)
                {
                    string st = ArmClient.Parse<ArmDeployment>(get.Value)?.Properties?.ProvisioningState ?? "";
                    if (string.Equals(st, "Succeeded", StringComparison.OrdinalIgnoreCase)) return Result.Success();
                    if (string.Equals(st, "Failed", StringComparison.OrdinalIgnoreCase))
                        return Result<Unit>.Failure("setup.deploymentFailed", "Azure לא הצליח לפרוס את המודל. נסה שוב.", null);
                }
                await _delay(_pollMs, ct).ConfigureAwait(false);
            }
            return Result<Unit>.Failure("setup.timeout", "פריסת המודל לוקחת יותר מהרגיל. נסה שוב בעוד כמה דקות; ההקמה תמשיך מאותו מקום.", null);
        }

        // התראת תקציב חודשית בקבוצת המשאבים, בחריגה מ-80%. כשלון מחזיר הודעה, לא עוצר את ההקמה.
        private async Task<string> TryCreateBudget(AzureSetupState state, CancellationToken ct)
        {
            // Without a contact email no budget is requested; the note is returned at once.
            if (state.UserEmail.Length == 0) return "לא הוגדרה התראת תקציב: Azure סירב ליצור אותה במנוי הזה. לא תקבל התראה על חריגה בעלות, ולכן כדאי להגדיר אותה בעצמך באתר Azure.";
            // The budget's startDate is midnight UTC on day 1 of the current month; a run on the
            // 17th starts it on the 1st of that month.
            DateTime now = DateTime.UtcNow;
            string body = MiniJson.Serialize(new Dictionary<string, object>
            {
                ["properties"] = new Dictionary<string, object>
                {
                    ["category"] = "Cost",
                    ["amount"] = state.MonthlyBudgetUsd,
                    ["timeGrain"] = "Monthly",
                    ["timePeriod"] = new Dictionary<string, object>
                    {
                        ["startDate"] = new DateTime(now.Year, now.Month, 1).ToString("yyyy-MM-dd'T'00:00:00'Z'", System.Globalization.CultureInfo.InvariantCulture),
                    },
                    ["notifications"] = new Dictionary<string, object>
                    {
                        ["solrivel80"] = new Dictionary<string, object>
                        {
                            ["enabled"] = true,
                            ["operator"] = "GreaterThan",
                            ["threshold"] = 80,
                            ["contactEmails"] = new List<object> { state.UserEmail },
                        },
                    },
                },
            });
            // Uses a fixed budget name at resource group scope, so a rerun updates the same
            // budget; any transport or HTTP failure becomes the note instead of an error.
            var reply = await _arm.Send("PUT", ResourceGroupPath(state) + "/providers/Microsoft.Consumption/budgets/" + AzureSetupState.BudgetName + "?api-version=2023-11-01", body, ct).ConfigureAwait(false);
            return reply.Ok && reply.Value.IsSuccess ? "" : "לא הוגדרה התראת תקציב: Azure סירב ליצור אותה במנוי הזה. לא תקבל התראה על חריגה בעלות, ולכן כדאי להגדיר אותה בעצמך באתר Azure.";
        }

        // משאב קיים: בדיקה בלבד אם כבר הוגדרה התראת תקציב.
        private async Task<string> ReadBudgetNote(AzureSetupState state, CancellationToken ct)
        {
            // Success means a budget exists (empty note); 404 gives a "not found" note; any other
            // outcome gives a "could not check" note.
            var get = await _arm.Send("GET", ResourceGroupPath(state) + "/providers/Microsoft.Consumption/budgets/" + AzureSetupState.BudgetName + "?api-version=2023-11-01", null, ct).ConfigureAwait(false);
            if (get.Ok && get.Value.IsSuccess) return "";
            if (get.Ok && get.Value.StatusCode == 404) return "לא נמצאה התראת תקציב של SOLRIVEL במשאב הזה. ייתכן שלא תתקבל התראה על חריגה בעלות, ולכן כדאי לבקש ממנהל Azure של המשרד להגדיר אותה.";
            return "לא הצלחנו לבדוק אם מוגדרת התראת תקציב, כנראה בגלל הרשאות. כדאי לוודא זאת מול מנהל Azure של המשרד.";
        }

        private async Task<Result<Unit>> VerifyDataPlane(AzureSetupState state, CancellationToken ct)
        {
            // Uses a fresh AiConfig only for its default API version, and the endpoint and
            // deployment from the state, so the check does not depend on the saved config.
            var provider = new AzureEntraProvider(_transport, _tokens, state.Endpoint, state.DeploymentName, new AiConfig().AzureApiVersion, null, _delay);
            var ping = new List<ChatMessage> { new ChatMessage { Role = "user", Content = "ok" } };
            Result<ChatResult> last = null;
            for (int i = 0; i < _verifyAttempts; i++)
            {
                last = await provider.Chat(ping, null, ct).ConfigureAwait(false);
                if (last.Ok) return Result.Success();
                // Auth failures, and HTTP errors whose detail text contains "403" or "404", are
                // retried after _verifyDelayMs; any other error stops at once.
                bool retryable = last.ErrorCode == "ai.authFailed"
                    || (last.ErrorCode == "ai.httpError" && ((last.Detail ?? "").Contains("403") || (last.Detail ?? "").Contains("404")));
                if (!retryable) return Result<Unit>.Failure(last.ErrorCode, last.UserMessageHe, last.Detail);
                await _delay(_verifyDelayMs, ct).ConfigureAwait(false);
            }
            // After all attempts fail with retryable errors, setup.verifyPending carries the last
            // error detail.
            return Result<Unit>.Failure("setup.verifyPending", "המשאב הוקם אבל עדיין אין תשובה מהמודל מהמחשב הזה. לרוב זו הרשאה שעוד לא הגיעה, או מנהל שעוד לא הוסיף אותך. נסה שוב בעוד כמה דקות.", last?.Detail);
        }

        private static SetupOutcome FromFailure<T>(Result<T> failure, AzureSetupState state)
        {
            // A setup.noPermission error from any step becomes the NeedsAdmin outcome with the
            // prepared admin mail; other failures carry their code and texts, with nulls turned
            // into empty strings.
            if (failure.ErrorCode == "setup.noPermission") return NeedsAdmin(state);
            return new SetupOutcome { Status = SetupStatus.Failed, ErrorCode = failure.ErrorCode ?? "", MessageHe = failure.UserMessageHe ?? "", Detail = failure.Detail ?? "", State = state };
        }

        /// <summary>
        /// Builds the admin request mail from the current state, so the subscription name and user
        /// name must already be filled in.
        /// </summary>
        private static SetupOutcome NeedsAdmin(AzureSetupState state) => new SetupOutcome
        {
            Status = SetupStatus.NeedsAdmin,
            ErrorCode = "setup.noPermission",
            MessageHe = "לחשבון הזה אין הרשאה ליצור משאבים במנוי. אפשר לשלוח למנהל ה-Azure של המשרד את הבקשה המוכנה, ולחזור לכאן אחרי שיסיים.",
            AdminEmailSubjectHe = "בקשה: הקמת SOLRIVEL בחשבון ה-Azure של המשרד",
            AdminEmailBodyHe = BuildAdminEmail(state),
            State = state,
        };

        internal static string BuildAdminEmail(AzureSetupState state)
        {
            // When no user name is known, a generic Hebrew "office employee" phrase takes its
            // place.
            string who = state.UserName.Length > 0 ? state.UserName : "עובד במשרד";
            return who + " מבקש להפעיל את SOLRIVEL על Azure OpenAI של המשרד.\n\nמה צריך: הרשאת Owner על המנוי \"" + state.SubscriptionName
                + "\", חד-פעמית. לחלופין, להריץ את אפליקציית SOLRIVEL בעצמך וללחוץ \"הקמה\". זה לוקח כמה דקות.\n\n"
                + "מה נוצר: קבוצת משאבים rg-solrivel, משאב Azure OpenAI ללא מפתחות (רק כניסת Entra), פריסת מודל אחת באיחוד האירופי, והתראת תקציב. החיוב לפי שימוש, ישירות מול Microsoft.\n\n"
                + "אין Azure OpenAI בישראל, ולכן העיבוד מתבצע באיחוד האירופי.";
        }

        /// <summary>
        /// The subscription id is lowercased first, so ids that differ only in letter case give the
        /// same account name.
        /// </summary>
        internal static string AccountNameFor(string subscriptionId)
            => "solrivel-" + HexHash(subscriptionId.ToLowerInvariant()).Substring(0, 12);

        /// <summary>
        /// Lowercase two-digit hex for each of the 32 hash bytes, 64 characters in total.
        /// </summary>
        private static string HexHash(string text)
        {
            using (var h = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (byte b in h.ComputeHash(Encoding.UTF8.GetBytes(text))) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Feeds the first 16 SHA-256 bytes into the Guid byte constructor, so the same text always
        /// gives the same GUID string.
        /// </summary>
        private static string DeterministicGuid(string text)
        {
            using (var h = SHA256.Create())
            {
                byte[] first16 = new byte[16];
                Array.Copy(h.ComputeHash(Encoding.UTF8.GetBytes(text)), first16, 16);
                return new Guid(first16).ToString();
            }
        }

        /// <summary>
        /// The group and account paths carry no query; callers append their api-version themselves.
        /// </summary>
        private static string ResourceGroupPath(AzureSetupState s) => "/subscriptions/" + s.SubscriptionId + "/resourceGroups/" + s.ResourceGroup;
        private static string AccountPath(AzureSetupState s) => ResourceGroupPath(s) + "/providers/Microsoft.CognitiveServices/accounts/" + s.AccountName;
        /// <summary>
        /// Unlike the other two paths, this one already ends with the api-version query, so callers
        /// use it as is.
        /// </summary>
        private static string DeploymentPath(AzureSetupState s) => AccountPath(s) + "/deployments/" + s.DeploymentName + "?api-version=" + CognitiveApiVersion;

        /// <summary>
        /// Returns the segment after "resourceGroups" in any letter case; for example,
        /// "/subscriptions/s/resourceGroups/rg-a/providers/..." gives "rg-a". Without that segment
        /// it returns null.
        /// </summary>
        private static string ResourceGroupOf(string resourceId)
        {
            string[] parts = resourceId.Split('/');
            for (int i = 0; i + 1 < parts.Length; i++)
                if (string.Equals(parts[i], "resourceGroups", StringComparison.OrdinalIgnoreCase)) return parts[i + 1];
            return null;
        }

        /// <summary>
        /// MissingPermissions checks each of these against the caller's effective permissions.
        /// Missing any one of them sends the user to the admin path.
        /// </summary>
        private static readonly string[] RequiredActions =
        {
            "Microsoft.Resources/subscriptions/resourceGroups/write",
            "Microsoft.CognitiveServices/accounts/write",
            "Microsoft.Authorization/roleAssignments/write",
        };
    }
}
