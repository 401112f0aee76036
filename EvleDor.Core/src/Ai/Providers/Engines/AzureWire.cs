/*
 * Holds the Azure wire constants shared by the provider and the target parser, and builds request
 * paths that end in the api-version query.
 */
namespace EvleDor.Core.Ai.Providers.Engines
{
    internal static class AzureWire
    {
        public const string ApiVersion = "2025-04-01-preview";
        public const string KeyHeader = "api-key";
        public const string BearerHeader = "Authorization";
        public const string BearerPrefix = "Bearer ";
        public const string Tag = "azure";
        public const int MaxTokens = 4096;
        public const string ApiVersionQuery = "api-version=";

        /// <summary>
        /// E.g. deployment d1 and version V give
        /// /openai/deployments/d1/chat/completions?api-version=V.
        /// </summary>
        public static string ChatPath(string deployment, string apiVersion) =>
            "/openai/deployments/" + deployment + "/chat/completions?" + ApiVersionQuery + apiVersion;

        public static string ModelsPath(string apiVersion) =>
            "/openai/models?" + ApiVersionQuery + apiVersion;
    }
}
