namespace EvleDor.Core.Ai.Config
{
    /// <summary>
    /// Mock has value 0, so an unset AiProviderKind reads as Mock.
    /// </summary>
    public enum AiProviderKind { Mock, Azure, Gemini, OpenAi, PastedKey }

    /// <summary>Outcome of saving a project into the assistant's list (panel-facing).</summary>
    public enum ProjectSaveStatus { Ok, NoFolder, DuplicateFolder, NotFound, Failed }
}
