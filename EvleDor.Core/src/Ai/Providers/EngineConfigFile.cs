using System;
using System.IO;
using System.Text;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Providers
{
    /// <summary>
    /// The saved engine choice at <see cref="StoragePaths.EngineFile"/>: plain JSON that never
    /// holds a key (the key has its own protected file).
    /// </summary>
    internal static class EngineConfigFile
    {
        /// <summary>
        /// Null when there is no saved engine. A file that is there but cannot be read or parsed
        /// is null too, with <paramref name="corrupt"/> set so the caller can tell it apart.
        /// </summary>
        public static EngineConfig Read(out bool corrupt)
        {
            corrupt = false;
            string path = StoragePaths.EngineFile;
            try
            {
                if (!File.Exists(path)) { return null; }
                EngineConfig config = MiniJson.Deserialize<EngineConfig>(File.ReadAllText(path, Encoding.UTF8));
                if (config == null) { corrupt = true; }
                return config;
            }
            catch (Exception)
            {
                corrupt = true;
                return null;
            }
        }

        /// <summary>Replaces the file atomically; throws on failure so the caller can roll back.</summary>
        public static void Write(EngineConfig config)
        {
            AtomicFile.Write(StoragePaths.EngineFile, MiniJson.Serialize(config));
        }
    }
}
