/*
 * Keeps a single license key in a small JSON file, by default under the user's local application
 * data folder. Load returns the stored key or null. Save writes a normalised key together with an
 * activation time. Both methods log and swallow every exception, so callers only ever see null or
 * false, never a throw.
 */
using System;
using System.IO;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Licensing
{
    public static class VsLicenseStore
    {
        /// <summary>
        /// Any non-empty value replaces the default file path entirely; empty means the default
        /// location.
        /// </summary>
        public static string PathOverride { get; set; } = "";

        private sealed class LicenseData
        {
            public string Key { get; set; } = "";
            public DateTimeOffset ActivatedAt { get; set; }
        }

        private static string FilePath()
        {
            if (!string.IsNullOrEmpty(PathOverride)) return PathOverride;
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return System.IO.Path.Combine(appData, @"Garvavel\EvleDor\license.dat");
        }

        public static string Load()
        {
            try
            {
                string file = FilePath();
                if (!System.IO.File.Exists(file)) return null;
                var data = MiniJson.Deserialize<LicenseData>(System.IO.File.ReadAllText(file));
                // A missing file, unparsable content or a blank key all yield null, so callers
                // cannot tell these cases from having no license.
                return string.IsNullOrWhiteSpace(data?.Key) ? null : data.Key;
            }
            catch (Exception ex)
            {
                VsLog.Exception("VsLicenseStore.Load", ex);
                return null;
            }
        }

        public static bool Save(string key)
        {
            try
            {
                string file = FilePath();
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                // The key is stored trimmed and upper-cased, the same form IsWellFormed checks.
                // ActivatedAt is overwritten on every save. A null key throws here, so Save logs
                // and returns false.
                var data = new LicenseData { Key = key.Trim().ToUpperInvariant(), ActivatedAt = DateTimeOffset.UtcNow };
                System.IO.File.WriteAllText(file, MiniJson.Serialize(data));
                return true;
            }
            catch (Exception ex)
            {
                VsLog.Exception("VsLicenseStore.Save", ex);
                return false;
            }
        }
    }
}
