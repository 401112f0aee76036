/*
 * Keeps three JSON files beside the AI store's registry: the admitted requirements, the operator's
 * questions and the usage ledger. Open reuses an AiStore that is already open, while
 * OpenForProject opens one first. Each Load returns an empty file object when AiStore.Read gives
 * null, that is, when the file is missing or cannot be read or parsed. Each Save catches nothing,
 * so any exception from AiStore.Write reaches the caller.
 */
using System;
using System.IO;
using EvleDor.Core.Ai.Extract;
using EvleDor.Core.Ai.Metering;
using EvleDor.Core.Ai.Questions;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Ingest
{
    /// <summary>
    /// What extraction keeps beside the AI store's registry: the admitted requirements, the
    /// operator's questions and the usage ledger. A failed save throws, so nothing that follows a
    /// save (a spent trial unit) happens without it.
    /// </summary>
    public sealed class AiRequirementStore
    {
        private const string RequirementsFileName = "requirements.json";
        private const string QuestionsFileName = "questions.json";
        private const string LedgerFileName = "usage-ledger.json";

        /// <summary>
        /// The AiStore's folder, so these files share a folder with registry.json.
        /// </summary>
        private readonly string _folder;

        private AiRequirementStore(string folder)
        {
            _folder = folder;
        }

        public static Result<AiRequirementStore> Open(AiStore store)
        {
            return Result<AiRequirementStore>.Success(new AiRequirementStore(store.Folder));
        }

        public static Result<AiRequirementStore> OpenForProject(string projectFolder)
        {
            Result<AiStore> store = AiStore.Open(projectFolder);
            // Passes on AiStore.Open's error code, message and detail unchanged; a blank project
            // folder, for example, arrives here as "project.noFolder".
            if (!store.Ok) return Result<AiRequirementStore>.Failure(store.ErrorCode, store.UserMessageHe, store.Detail);
            return Open(store.Value);
        }

        public RequirementFile LoadRequirements()
        {
            return AiStore.Read<RequirementFile>(PathOf(RequirementsFileName)) ?? new RequirementFile();
        }

        public void SaveRequirements(RequirementFile file)
        {
            AiStore.Write(PathOf(RequirementsFileName), file);
        }

        public QuestionFile LoadQuestions()
        {
            return AiStore.Read<QuestionFile>(PathOf(QuestionsFileName)) ?? new QuestionFile();
        }

        public void SaveQuestions(QuestionFile file)
        {
            AiStore.Write(PathOf(QuestionsFileName), file);
        }

        public UsageLedgerFile LoadLedger()
        {
            return AiStore.Read<UsageLedgerFile>(PathOf(LedgerFileName)) ?? new UsageLedgerFile();
        }

        public void SaveLedger(UsageLedgerFile file)
        {
            AiStore.Write(PathOf(LedgerFileName), file);
        }

        private string PathOf(string fileName)
        {
            return Path.Combine(_folder, fileName);
        }
    }
}
