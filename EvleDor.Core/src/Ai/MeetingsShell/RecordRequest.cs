using System;
using System.Globalization;
using System.IO;
using System.Text;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.MeetingsShell
{
    /// <summary>
    /// The title for the next recording, handed over through a short-lived file that the
    /// recording side reads once.
    /// </summary>
    public static class RecordRequest
    {
        /// <summary>
        /// When set, replaces the default location; the write and the take both go through
        /// FilePath, so they always agree.
        /// </summary>
        public static string? PathOverride { get; set; }

        public static string FilePath =>
            PathOverride ?? Path.Combine(StoragePaths.LocalRoot, "record-request.json");

        /// <summary>A title is read once, and an old one never.</summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Any failure is swallowed, so a recording never waits on or fails for its title. A null
        /// title is stored as empty.
        /// </summary>
        public static void Write(string? title, DateTime? utcNow = null)
        {
            try
            {
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var body = new Body
                {
                    Title = title ?? "",
                    AtUtc = (utcNow ?? DateTime.UtcNow).ToString("o", CultureInfo.InvariantCulture),
                };
                File.WriteAllText(path, MiniJson.Serialize(body), new UTF8Encoding(false));
            }
            catch (Exception) { /* an unnamed meeting is still a meeting */ }
        }

        /// <summary>
        /// Read once and deleted, whether or not it was usable. A title left behind would
        /// name the next meeting after the last one.
        /// </summary>
        public static string? Take(DateTime? utcNow = null)
        {
            var path = FilePath;
            Body? body;
            try
            {
                if (!File.Exists(path)) return null;
                body = MiniJson.Deserialize<Body>(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception) { body = null; }
            // Deleted before the title is judged, so an unreadable, stale or future-dated file is
            // gone after one call as well.
            try { File.Delete(path); } catch (Exception) { }

            if (body is null) return null;
            if (!DateTime.TryParse(body.AtUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)) return null;
            var age = (utcNow ?? DateTime.UtcNow) - at;
            // A timestamp ahead of now counts as unusable too; example: written at 10:00:00, read
            // at 10:02:01 gives null, at 10:01:59 the title.
            return age < TimeSpan.Zero || age > MaxAge ? null : body.Title ?? "";
        }

        private sealed class Body
        {
            public string Title { get; set; } = "";
            public string AtUtc { get; set; } = "";
        }
    }
}
