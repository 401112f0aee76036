/*
 * Tracks a free trial counted in units. Load reads the used count and first-use time from a JSON
 * file. Each ConsumeUnit call increments the count in memory, rewrites the file and returns what
 * remains. The remaining allowance is derived from FreeUnits and clamped at zero. Read and write
 * errors are logged and swallowed, so a failed load starts from zero and a failed save still
 * counts the unit in memory.
 */
using System;
using System.IO;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Licensing
{
    public sealed class VsTrialStore
    {
        public const int FreeUnits = 10;

        public static string PathOverride { get; set; } = "";

        private sealed class TrialData
        {
            public int UnitsUsed { get; set; }
            public DateTimeOffset FirstUseAt { get; set; }
        }

        private static string FilePath()
        {
            if (!string.IsNullOrEmpty(PathOverride)) return PathOverride;
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return System.IO.Path.Combine(appData, @"Garvavel\EvleDor\trial.dat");
        }

        public int UnitsUsed { get; private set; }
        /// <summary>
        /// With FreeUnits 10 and 12 units used, this gives 0 rather than -2, and Exhausted is then
        /// true.
        /// </summary>
        public int UnitsRemaining => Math.Max(0, FreeUnits - UnitsUsed);
        public bool Exhausted => UnitsRemaining <= 0;

        /// <summary>
        /// Null only when no data was loaded; a loaded file always supplies a value.
        /// </summary>
        private readonly DateTimeOffset? _firstUseAt;

        private VsTrialStore(int unitsUsed, DateTimeOffset? firstUseAt)
        {
            UnitsUsed = unitsUsed;
            _firstUseAt = firstUseAt;
        }

        public static VsTrialStore Load()
        {
            try
            {
                string file = FilePath();
                if (System.IO.File.Exists(file))
                {
                    var data = MiniJson.Deserialize<TrialData>(System.IO.File.ReadAllText(file));
                    if (data != null)
                        return new VsTrialStore(data.UnitsUsed, data.FirstUseAt);
                }
            }
            catch (Exception ex)
            {
                VsLog.Exception("VsTrialStore.Load", ex);
            }
            // Reached on a missing file, null data or any exception, giving a fresh trial with
            // nothing used.
            return new VsTrialStore(0, null);
        }

        public int ConsumeUnit()
        {
            // The count rises before the write, so it stays raised for this instance even if
            // saving fails.
            UnitsUsed++;
            try
            {
                string file = FilePath();
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                var data = new TrialData
                {
                    UnitsUsed = UnitsUsed,
                    FirstUseAt = _firstUseAt ?? DateTimeOffset.UtcNow
                };
                System.IO.File.WriteAllText(file, MiniJson.Serialize(data));
            }
            catch (Exception ex)
            {
                VsLog.Exception("VsTrialStore.ConsumeUnit", ex);
            }
            return UnitsRemaining;
        }
    }
}
