using System;
using System.Text.RegularExpressions;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers
{
    /// <summary>
    /// Which Azure OpenAI addresses the product sends a token or key to: https, the resource's
    /// own host under an Azure OpenAI domain, nothing after the host. Deployment and API-version
    /// names go into the request path and query, so they are held to a plain allow-list too.
    /// </summary>
    public static class AzureEndpointPolicy
    {
        public const string NotAllowedCode = "ai.endpointNotAllowed";

        private static readonly string[] HostSuffixes =
        {
            ".openai.azure.com", ".cognitiveservices.azure.com", ".services.ai.azure.com",
        };

        /// <summary>One resource name label: letters, digits and inner hyphens.</summary>
        private static readonly Regex ResourceLabel = new Regex(@"\A[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?\z",
            RegexOptions.CultureInvariant);

        private static readonly Regex ApiVersionShape = new Regex(@"\A\d{4}-\d{2}-\d{2}(?:-preview)?\z",
            RegexOptions.CultureInvariant);

        private static readonly Regex DeploymentShape = new Regex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// "https://Name.openai.azure.com/" gives "https://name.openai.azure.com". A path, query,
        /// port, user part or any other host is refused.
        /// </summary>
        public static Result<string> NormalizeEndpoint(string endpoint)
        {
            string text = (endpoint ?? "").Trim();
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || uri.UserInfo.Length > 0
                || !uri.IsDefaultPort
                || uri.Query.Length > 0 || uri.Fragment.Length > 0
                || (uri.AbsolutePath != "/" && uri.AbsolutePath.Length > 0)
                || text.IndexOf('?') >= 0 || text.IndexOf('#') >= 0)
            {
                return Refused();
            }
            string host = uri.Host.ToLowerInvariant();
            foreach (string suffix in HostSuffixes)
            {
                if (!host.EndsWith(suffix, StringComparison.Ordinal)) { continue; }
                string label = host.Substring(0, host.Length - suffix.Length);
                if (!ResourceLabel.IsMatch(label)) { return Refused(); }
                return Result<string>.Success("https://" + host);
            }
            return Refused();
        }

        /// <summary>The normalized endpoint when all three parts are allowed.</summary>
        public static Result<string> Check(string endpoint, string deployment, string apiVersion)
        {
            var normalized = NormalizeEndpoint(endpoint);
            if (!normalized.Ok) { return normalized; }
            if (!IsValidDeployment(deployment) || !IsValidApiVersion(apiVersion)) { return Refused(); }
            return normalized;
        }

        /// <summary>A date, optionally "-preview": "2024-10-21", "2025-04-01-preview".</summary>
        public static bool IsValidApiVersion(string apiVersion)
        {
            return apiVersion != null && ApiVersionShape.IsMatch(apiVersion);
        }

        /// <summary>Latin letters, digits, '.', '_' and '-', starting with a letter or digit, 64 at most.</summary>
        public static bool IsValidDeployment(string deployment)
        {
            return deployment != null && DeploymentShape.IsMatch(deployment);
        }

        private static Result<string> Refused()
        {
            return Result<string>.Failure(NotAllowedCode,
                "כתובת ה-Azure OpenAI אינה תקינה — צריך כתובת https של המשאב, למשל https://שם-המשאב.openai.azure.com.");
        }
    }
}
