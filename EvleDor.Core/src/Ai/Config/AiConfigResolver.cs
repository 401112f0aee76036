using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Config {
    /// <summary>One command / chat turn's patch to the office AI settings. Null = keep the current value.</summary>
    public sealed class AiConfigUpdate {
        public string Provider { get; set; }
        public string AzureEndpoint { get; set; }
        public string AzureDeployment { get; set; }
        public string AzureStrongDeployment { get; set; }
        public string AzureApiVersion { get; set; }
        public string GeminiKey { get; set; }
        public string GeminiModel { get; set; }
        public string OpenAiKey { get; set; }
        public string OpenAiModel { get; set; }
        public string OpenAiOrg { get; set; }
        public string PastedVendor { get; set; }
        public string PastedKey { get; set; }
        public string PastedModel { get; set; }
        public double? MonthlyCapIls { get; set; }
    }
    /// <summary>Layering result: the effective config plus the project folders that still need an admin grant.</summary>
    public sealed class ResolvedAiConfig {
        public AiConfig Config { get; set; } = new AiConfig();
        /// <summary>Project-named folders that are NOT in the office grant list — shown to an admin to grant.</summary>
        public System.Collections.Generic.List<string> PendingFolders { get; set; } = new System.Collections.Generic.List<string>();
    }
    /// <summary>
    /// Pure rules for the AI configuration model.
    ///  • <b>Providers &amp; credentials are office-only.</b> The effective config is a copy of the office config; an
    ///    endpoint, key or model set in a project config is simply ignored — no error, no load failure.
    ///  • <b>The search set is the project's folders:</b> the project's <see cref="AiConfig.DocumentFolders"/>,
    ///    normalized, de-duplicated (case-insensitive), with at most <see cref="MaxProjectFolders"/> entries considered.
    ///  • <b>Project folders need an office grant.</b> A <c>DocumentFolders</c> entry whose normalized form is not in
    ///    the granted set is NOT active; it goes to <c>PendingFolders</c> for an admin to grant.
    /// </summary>
    public static class AiConfigResolver {
        public const int MaxProjectFolders = 200;

        /// <summary>An aiConfig with the provider / endpoints / models / keys removed (project-scope defaults).</summary>
        public static AiConfig StripToProjectScope(AiConfig c) {
            var s = new AiConfig();
            if (c == null) return s;
            s.SchemaVersion = c.SchemaVersion;
            s.UpdatedAt = c.UpdatedAt;
            if (c.DocumentFolders != null) s.DocumentFolders = new System.Collections.Generic.List<string>(c.DocumentFolders);
            return s;
        }

        public static ResolvedAiConfig Resolve(AiConfig projectConfig, AiConfig officeConfig,
            System.Collections.Generic.IEnumerable<string> grantedFolders) {
            // Credentials come only from the office config; the clone keeps the caller's office
            // object untouched by the changes below.
            var r = new ResolvedAiConfig { Config = officeConfig?.Clone() ?? new AiConfig() };
            // The office folder list is discarded outright: active folders are only project
            // entries that pass the grant check.
            r.Config.DocumentFolders = new System.Collections.Generic.List<string>();

            // Grants are normalized the same way as project entries so the two forms compare; a
            // relative or bare-drive grant normalizes to null and is dropped.
            var granted = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (grantedFolders != null)
                foreach (var f in grantedFolders) { var n = NormalizeFolder(f); if (n != null) granted.Add(n); }

            var added = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            int considered = 0;
            if (projectConfig?.DocumentFolders != null)
                foreach (var raw in projectConfig.DocumentFolders) {
                    // Counts every entry, blank ones and duplicates included, so a list of 300
                    // stops after its first 200 raw items whatever they hold.
                    if (++considered > MaxProjectFolders) break;
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    var norm = NormalizeFolder(raw);
                    if (norm != null && granted.Contains(norm)) {
                        if (added.Add(norm)) r.Config.DocumentFolders.Add(norm);          // approved → active
                    } else if (added.Add(raw.Trim())) {
                        r.PendingFolders.Add(raw.Trim());                                 // not granted → pending a grant
                    }
                }
            return r;
        }

        /// <summary>Apply one turn's <see cref="AiConfigUpdate"/> to an office <see cref="AiConfig"/> in memory (the
        /// caller persists it). A non-empty endpoint is checked by the endpoint policy; a bad endpoint, deployment or
        /// API version is a failed result and leaves <paramref name="office"/> unchanged.</summary>
        public static EvleDor.Core.Contracts.Result<EvleDor.Core.Contracts.Unit> ApplyUpdate(AiConfig office, AiConfigUpdate update) {
            if (office == null || update == null) return EvleDor.Core.Contracts.Result.Failure("ai.noConfig", "לא הוגדרו הגדרות AI.");
            string endpoint = null;
            // Null keeps the current endpoint; whitespace-only clears it to ""; anything else must
            // pass the endpoint policy and is stored in its normalized form.
            if (update.AzureEndpoint != null) {
                var ep = update.AzureEndpoint.Trim();
                if (ep.Length > 0) {
                    var check = Ai.Providers.AzureEndpointPolicy.NormalizeEndpoint(ep);
                    if (!check.Ok) return EvleDor.Core.Contracts.Result.Failure(check.ErrorCode, check.UserMessageHe);
                    endpoint = check.Value;
                } else endpoint = ""; // explicit clear
            }
            // Deployment / API-version names are path+query segments on the apiUrl — allow-list them, same
            // defense-in-depth as the endpoint check.
            var deployment = update.AzureDeployment?.Trim();
            if (!string.IsNullOrEmpty(deployment) && !Ai.Providers.AzureEndpointPolicy.IsValidDeployment(deployment))
                return EvleDor.Core.Contracts.Result.Failure("ai.endpointNotAllowed", "שם הפריסה (deployment) של Azure אינו תקין — אותיות לטיניות, ספרות ו- . _ - בלבד.");
            var strongDeployment = update.AzureStrongDeployment?.Trim();
            if (!string.IsNullOrEmpty(strongDeployment) && !Ai.Providers.AzureEndpointPolicy.IsValidDeployment(strongDeployment))
                return EvleDor.Core.Contracts.Result.Failure("ai.endpointNotAllowed", "שם הפריסה (deployment) של Azure אינו תקין — אותיות לטיניות, ספרות ו- . _ - בלבד.");
            var apiVersion = update.AzureApiVersion?.Trim();
            if (!string.IsNullOrEmpty(apiVersion) && !Ai.Providers.AzureEndpointPolicy.IsValidApiVersion(apiVersion))
                return EvleDor.Core.Contracts.Result.Failure("ai.endpointNotAllowed", "גרסת ה-API של Azure אינה תקינה (למשל 2024-10-21).");
            // An unknown or numeric-but-undefined provider name is silently ignored rather than
            // failing the update.
            if (!string.IsNullOrEmpty(update.Provider) &&
                System.Enum.TryParse(update.Provider, true, out AiProviderKind pk) && System.Enum.IsDefined(typeof(AiProviderKind), pk)) office.Provider = pk;
            if (endpoint != null) office.AzureEndpoint = endpoint;
            // A blank deployment clears it, but a blank API version, model or key keeps the
            // current value; an empty key therefore cannot remove a saved key.
            if (deployment != null) office.AzureDeployment = deployment;
            if (strongDeployment != null) office.AzureStrongDeployment = strongDeployment;
            if (!string.IsNullOrEmpty(apiVersion)) office.AzureApiVersion = apiVersion;
            if (!string.IsNullOrEmpty(update.GeminiModel)) office.GeminiModel = update.GeminiModel.Trim();
            if (!string.IsNullOrEmpty(update.OpenAiModel)) office.OpenAiModel = update.OpenAiModel.Trim();
            if (update.OpenAiOrg != null) office.OpenAiOrg = update.OpenAiOrg.Trim();
            if (update.PastedVendor != null) office.PastedVendor = update.PastedVendor.Trim();
            if (update.PastedModel != null) office.PastedModel = update.PastedModel.Trim();
            // NaN, infinity and negative caps all become 0; e.g. -5 stores 0, 150.5 stores 150.5.
            if (update.MonthlyCapIls.HasValue) { var c = update.MonthlyCapIls.Value; office.MonthlyCapIls = double.IsNaN(c) || double.IsInfinity(c) || c < 0 ? 0 : c; }
            if (!string.IsNullOrEmpty(update.GeminiKey)) office.GeminiKey = update.GeminiKey.Trim();
            if (!string.IsNullOrEmpty(update.OpenAiKey)) office.OpenAiKey = update.OpenAiKey.Trim();
            if (!string.IsNullOrEmpty(update.PastedKey)) office.PastedKey = update.PastedKey.Trim();
            return EvleDor.Core.Contracts.Result.Success();
        }

        /// <summary>Sync the monthly cap from the (effective, office) config onto the usage ledger's displayed cap.</summary>
        public static void ApplyCap(EvleDor.Core.Ai.Metering.UsageLedgerFile ledger, AiConfig effective) {
            // No-op when either side is null, so the ledger keeps its previous cap.
            if (ledger == null || effective == null) return;
            ledger.MonthlyCapIls = effective.MonthlyCapIls;
        }

        /// <summary>True iff <paramref name="path"/> is a fully-qualified local path — drive-qualified with a
        /// separator after the colon (<c>C:\…</c> or <c>C:/…</c>) or a UNC share (<c>\\server\share\…</c>). A bare
        /// name (<c>C:Projects</c>) has no separator and so resolves relative to its drive's current directory at
        /// scan time; <c>Path.GetFullPath</c> resolves it silently with no error — this guard rejects it instead.</summary>
        public static bool IsFullyQualified(string path) {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var p = path.Trim();
            // Only a letter, a colon and a separator count; "C:Projects" and "C:" fail here and so
            // never normalize.
            if (p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/')) return true;
            // Requires at least one character after the two leading backslashes; the long-path and
            // device prefixes are rejected, so those paths never become grant or search entries.
            if (p.Length > 2 && p.StartsWith("\\\\", System.StringComparison.Ordinal)
                && !p.StartsWith("\\\\?\\", System.StringComparison.Ordinal)    // long-path prefix
                && !p.StartsWith("\\\\.\\", System.StringComparison.Ordinal)) return true; // device namespace
            return false;
        }

        /// <summary>Normalize a folder path for comparison: full path, trailing separators removed, drive root kept.</summary>
        public static string NormalizeFolder(string folder) {
            if (!IsFullyQualified(folder)) return null; // relative or bare-qualified ("C:Projects") → don't guess
            try {
                // GetFullPath also collapses "." and ".." segments, so "C:\a\..\b" and "C:\b"
                // compare equal.
                var full = System.IO.Path.GetFullPath(folder.Trim()).TrimEnd('\\', '/');
                // Trimming "C:\" leaves "C:", which would mean the drive's current directory; the
                // separator is put back.
                if (full.Length == 2 && full[1] == ':') full += "\\";    // keep "C:\" as the drive root
                return full.Length == 0 ? null : full;
            } catch { return null; }
        }
    }
}
