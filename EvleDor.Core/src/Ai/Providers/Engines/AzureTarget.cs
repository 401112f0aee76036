/*
 * Splits a user-entered Azure endpoint into host endpoint, deployment name and API version. It
 * accepts either a bare resource URL or a full chat-completions URL with an api-version query.
 * Every failure yields engine.config_corrupt. The final triple must pass
 * AzureEndpointPolicy.Check, whose normalized endpoint is what gets returned. IsAzureEndpoint does
 * the same stripping without the strict checks and only asks whether the remaining host
 * normalizes.
 */
using System;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers.Engines
{
    internal sealed class AzureTargetInfo
    {
        public string Endpoint { get; set; } = "";
        public string Deployment { get; set; } = "";
        public string ApiVersion { get; set; } = AzureWire.ApiVersion;
    }

    internal static class AzureTarget
    {
        private const string DeploymentsPath = "/openai/deployments/";
        private const string ChatSuffix = "/chat/completions";

        public static Result<AzureTargetInfo> Resolve(string endpoint, string deployment)
            => Resolve(endpoint, deployment, null);
        public static Result<AzureTargetInfo> Resolve(string endpoint, string deployment, string explicitApiVersion)
        {
            string ep = (endpoint ?? "").Trim();
            string dep = (deployment ?? "").Trim();
            string version = AzureWire.ApiVersion;
            string asked = (explicitApiVersion ?? "").Trim();
            if (asked.Length > 0 && !AzureEndpointPolicy.IsValidApiVersion(asked)) return Bad();

            // Only a query beginning with api-version= is accepted. Everything after that prefix,
            // including any later parameter, is checked as the version text.
            int queryAt = ep.IndexOf('?');
            if (queryAt >= 0)
            {
                string query = ep.Substring(queryAt + 1);
                ep = ep.Substring(0, queryAt);
                if (!query.StartsWith(AzureWire.ApiVersionQuery, StringComparison.Ordinal)) return Bad();
                string from = query.Substring(AzureWire.ApiVersionQuery.Length);
                if (!AzureEndpointPolicy.IsValidApiVersion(from)) return Bad();
                version = from;
            }

            int pathAt = ep.IndexOf(DeploymentsPath, StringComparison.OrdinalIgnoreCase);
            if (pathAt >= 0)
            {
                string rest = ep.Substring(pathAt + DeploymentsPath.Length).TrimEnd('/');
                ep = ep.Substring(0, pathAt);
                if (!rest.EndsWith(ChatSuffix, StringComparison.OrdinalIgnoreCase)) return Bad();
                string derived = rest.Substring(0, rest.Length - ChatSuffix.Length);
                if (dep.Length == 0) dep = derived;
                else if (!string.Equals(dep, derived, StringComparison.Ordinal)) return Bad();
            }

            // An explicit version overrides one taken from the query, after both were validated.
            if (asked.Length > 0) version = asked;

            var check = AzureEndpointPolicy.Check(ep, dep, version);
            if (!check.Ok) return Result<AzureTargetInfo>.Failure("engine.config_corrupt");
            return Result<AzureTargetInfo>.Success(new AzureTargetInfo
            {
                Endpoint = check.Value,
                Deployment = dep,
                ApiVersion = version
            });
        }

        public static Result<AzureTargetInfo> Resolve(EngineConfig config)
            => Resolve(config?.Endpoint, config?.Deployment, config?.ApiVersion);

        /// <summary>
        /// A blank endpoint is never Azure. Any query or deployments path is dropped before the
        /// host test, so their contents are not validated here.
        /// </summary>
        public static bool IsAzureEndpoint(string endpoint)
        {
            string ep = (endpoint ?? "").Trim();
            if (ep.Length == 0) return false;
            int queryAt = ep.IndexOf('?');
            if (queryAt >= 0) ep = ep.Substring(0, queryAt);
            int pathAt = ep.IndexOf(DeploymentsPath, StringComparison.OrdinalIgnoreCase);
            if (pathAt >= 0) ep = ep.Substring(0, pathAt);
            return AzureEndpointPolicy.NormalizeEndpoint(ep).Ok;
        }

        private static Result<AzureTargetInfo> Bad() => Result<AzureTargetInfo>.Failure("engine.config_corrupt");
    }
}
