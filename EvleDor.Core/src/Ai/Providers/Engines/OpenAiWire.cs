namespace EvleDor.Core.Ai.Providers.Engines
{
    internal static class OpenAiWire
    {
        /// <summary>The Responses API, not Chat Completions.</summary>
        public const string BaseUrl = "https://api.openai.com";
        public const string ResponsesPath = "/v1/responses";
        public const string ModelsPath = "/v1/models";
        public const string AuthHeader = "Authorization";                              // + "Bearer <key>"
        /// <summary>Carries reasoning across the stateless store:false turns.</summary>
        public const string IncludeEncryptedReasoning = "reasoning.encrypted_content";
        public const int MaxOutputTokens = 4096;
        public const string Tag = "openai";

        /// <summary>Models-list ids that are NOT chat.</summary>
        public static readonly string[] NonChatMarkers = { "embedding", "whisper", "tts", "dall-e",
                                                            "image", "audio", "realtime", "moderation",
                                                            "transcribe", "search" };
    }
}
