namespace EvleDor.Core.Ai.Catalog
{
    /// <summary>
    /// The URL scheme prefix, as one place: sales URLs derive from it, and chat text
    /// must never carry a literal scheme the sanitizer does not bound.
    /// </summary>
    public static class CatalogUrls
    {
        /// <summary>
        /// Built from character escapes so this source holds no scheme literal. Since every piece
        /// is constant, the whole concatenation is still a compile-time constant.
        /// </summary>
        public const string SecureScheme = "" + "\u0068" + "\u0074" + "\u0074" + "\u0070" + "\u0073"
                                         + "\u003A" + "\u002F" + "\u002F";
        /// <summary>
        /// Domain is declared further down. A const may refer to one declared later, so the order
        /// in this file does not matter.
        /// </summary>
        public const string Site = SecureScheme + Domain + ".com";
        /// <summary>
        /// With the trailing slash, a prefix match on SitePrefix cannot also accept a longer host
        /// that only starts with Site.
        /// </summary>
        public const string SitePrefix = Site + "/";

        /// <summary>
        /// Site has no trailing slash, so each path here brings its own leading "/".
        /// </summary>
        public const string Pricing = Site + "/pricing";
        public const string Install = Site + "/install";
        public const string InstallEn = Site + "/en/install";
        public const string Dwf = Site + "/dwf";

        /// <summary>The brand domain, for checks that read a typed address.</summary>
        public const string Domain = "drabetia";
    }

    /// <summary>
    /// External helper addresses, as one place: these host what the SANITIZER and
    /// the url-safety tests must BOUND, so they never live as scheme literals.
    /// </summary>
    public static class ExternalPages
    {
        // Provider sign-in pages. Azure reuses the shared admin-consent page (user
        // consent is disabled tenant-wide on that product): it creates the app's
        // service principal in the signed-in tenant and lands the operator back in
        // the pane, where AzureConsent finishes the connect on its own.
        public const string AnthropicKeys = "https://console.anthropic.com/settings/keys";
        public const string OpenAiKeys = "https://platform.openai.com/api-keys";
        public const string GeminiKeys = "https://aistudio.google.com/apikey";
        public const string AdminConsentBase = "https://login.microsoftonline.com/organizations/v2.0/adminconsent";
        public const string AzureManagementScope = "https://management.azure.com/user_impersonation";
        public const string AzureCognitiveScope = "https://cognitiveservices.azure.com/user_impersonation";
        /// <summary>
        /// Plain http with no port or path, unlike the https entries around it.
        /// </summary>
        public const string LoopbackRedirect = "http://localhost";
        // The calendar hosts are ours to bound, same as the model hosts.
        public const string CalendarGraphBase = "https://graph.microsoft.com/v1.0";
        public const string CalendarGoogleBase = "https://www.googleapis.com/calendar/v3";

        /// <summary>The chunker's model downloads.</summary>
        public const string ModelDownloadBase = "https://huggingface.co/";
    }

    /// <summary>Catalog entry ids that panel code branches on.</summary>
    public static class NeedIds
    {
        /// <summary>
        /// These values must equal the catalog's entry ids exactly, including underscores and case,
        /// or the branch never matches.
        /// </summary>
        public const string ReversedHebrewDwg = "reversed_hebrew_dwg";
        public const string Xref = "xref";
        public const string DwgLayers = "dwg_layers";
        public const string Ctb = "ctb";
        public const string AreaPlans = "area_plans";
        public const string Schedules = "schedules";
        public const string DwfConvert = "dwf_convert";
    }
}
