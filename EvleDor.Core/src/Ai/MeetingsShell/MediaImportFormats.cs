/*
 * Decides whether a path may be imported by matching its lowercased extension against a fixed
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvleDor.Core.Ai.MeetingsShell
{
    /// <summary>
    /// Import picks files by extension, not by mime type.
    /// </summary>
    public static class MediaImportFormats
    {
        public static readonly IReadOnlyList<string> Extensions =
            new[] { ".m4a", ".mp4", ".mp3", ".wav", ".wma", ".aac", ".mov" };

        public static bool IsSupported(string path)
        {
            // "Talk.MP3" passes as ".mp3"; null, a path with no extension, or any path the check
            // throws on gives false.
            try { return path != null && Extensions.Contains(Path.GetExtension(path).ToLowerInvariant()); }
            catch (Exception) { return false; }
        }
    }
}
