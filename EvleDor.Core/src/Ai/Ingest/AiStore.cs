using System;
using System.IO;
using EvleDor.Core.Ai.Model;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Ingest
{
    /// <summary>
    /// The project's AI store, <c>&lt;project&gt;\.garvavel\ai</c>: <c>registry.json</c> for the
    /// documents and pages read, and each document's chunks in <c>chunks\&lt;hash&gt;.json</c>.
    /// Every file is written whole through a temp file, so a crash leaves the old one or the new one.
    /// </summary>
    public sealed class AiStore
    {
        public const string FolderName = "ai";
        private const string RegistryFileName = "registry.json";
        private const string ChunksFolderName = "chunks";

        private AiStore(string folder)
        {
            Folder = folder;
        }

        /// <summary>The store's folder; the requirement store keeps its files beside the registry.</summary>
        public string Folder { get; }

        private string RegistryPath { get { return Path.Combine(Folder, RegistryFileName); } }

        /// <summary>Opens the store, creating its folders on first use.</summary>
        public static Result<AiStore> Open(string projectFolder)
        {
            if (string.IsNullOrWhiteSpace(projectFolder))
            {
                return Result<AiStore>.Failure("project.noFolder", "תיקיית הפרויקט לא נמצאה.");
            }

            try
            {
                string folder = Path.Combine(VsInfo.StoreFolderFor(projectFolder), FolderName);
                Directory.CreateDirectory(Path.Combine(folder, ChunksFolderName));
                return Result<AiStore>.Success(new AiStore(folder));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                VsLog.Exception("AiStore.Open", ex);
                return Result<AiStore>.Failure("ai.storeUnavailable", "לא הצלחתי לפתוח את מאגר ה-AI בתיקיית הפרויקט.", ex.Message);
            }
        }

        public AiRegistry LoadRegistry()
        {
            return Read<AiRegistry>(RegistryPath) ?? new AiRegistry();
        }

        /// <summary>A failed write throws; the ingest run reports it as its own failure.</summary>
        public void SaveRegistry(AiRegistry registry)
        {
            registry.UpdatedAt = DateTimeOffset.UtcNow;
            Write(RegistryPath, registry);
        }

        /// <summary>The document's chunks; an empty file for a document never chunked.</summary>
        public AiChunkFile LoadChunks(string docHash)
        {
            return Read<AiChunkFile>(ChunkPath(docHash)) ?? new AiChunkFile { DocHash = docHash ?? "" };
        }

        public Result<Unit> SaveChunks(AiChunkFile file)
        {
            try
            {
                Write(ChunkPath(file.DocHash), file);
                return Result.Success();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                VsLog.Exception("AiStore.SaveChunks", ex);
                return Result.Failure("ai.chunkWriteFailed", "לא הצלחתי לשמור את קטעי המסמך.", ex.Message);
            }
        }

        private string ChunkPath(string docHash)
        {
            return Path.Combine(Folder, ChunksFolderName, (docHash ?? "") + ".json");
        }

        /// <summary>
        /// Null for a missing file, and for one that cannot be read or parsed (logged), so a damaged
        /// file starts again from empty instead of failing every later run.
        /// </summary>
        internal static T Read<T>(string path) where T : class
        {
            try
            {
                if (!File.Exists(path)) return null;
                return MiniJson.Deserialize<T>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                VsLog.Exception("AiStore.Read", ex);
                return null;
            }
        }

        internal static void Write(string path, object value)
        {
            AtomicFile.Write(path, MiniJson.Serialize(value));
        }
    }
}
