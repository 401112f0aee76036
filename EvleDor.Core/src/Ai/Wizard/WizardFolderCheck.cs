using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace EvleDor.Core.Ai.Wizard
{
    /// <summary>
    /// Shape and disk checks for the wizard's folder fields: blank, relative and
    /// drive-only paths are refused, network shares pass.
    /// </summary>
    public static class WizardFolderCheck
    {
        /// <summary>
        /// Exists and readable — one shallow listing. Blank → Empty; the caller
        /// decides whether blank is fatal.
        /// </summary>
        public static FolderCheck Check(string path)
        {
            string clean = Clean(path);
            if (clean.Length == 0)
                return FolderCheck.Empty;
            if (Shape(clean) == FolderCheck.Incomplete)
                return FolderCheck.Incomplete;
            try
            {
                // Reached only for UNC or drive-letter shapes, but checked again before touching
                // the disk.
                if (!Path.IsPathRooted(clean))
                    return FolderCheck.NotFound;
                if (!Directory.Exists(clean))
                    return FolderCheck.NotFound;
                // Directory.Exists can be true for a folder that cannot be listed; starting the
                // listing raises the access error.
                using (IEnumerator<string> listing = Directory.EnumerateFileSystemEntries(clean).GetEnumerator())
                {
                    listing.MoveNext();            // first directory listing proves read access
                }
                return FolderCheck.Ok;
            }
            catch (UnauthorizedAccessException)
            {
                return FolderCheck.NoAccess;
            }
            catch (SecurityException)
            {
                return FolderCheck.NoAccess;
            }
            catch (Exception)
            {
                return FolderCheck.NotFound;       // deleted under the user, vanished share — treated as not found
            }
        }

        /// <summary>
        /// Judges what was typed without touching the disk: a rooted path without
        /// a drive, a bare drive letter or a drive-relative path is Incomplete, a
        /// bare drive root is DriveRoot, UNC paths pass through.
        /// </summary>
        public static FolderCheck Shape(string path)
        {
            string clean = Clean(path);
            if (clean.Length == 0)
                return FolderCheck.Empty;
            // Network shares skip the drive checks and go straight to the disk check.
            if (clean.StartsWith("\\\\", StringComparison.Ordinal) || clean.StartsWith("//", StringComparison.Ordinal))
                return FolderCheck.Ok;
            // "\\projects" is rooted on the current drive, so which folder it means is unclear.
            if (clean[0] == '\\' || clean[0] == '/')
                return FolderCheck.Incomplete;
            if (clean.Length >= 2 && clean[1] == ':')
            {
                if (clean.Length == 2)
                    return FolderCheck.Incomplete;   // "C:" alone is drive-current, never a checkout root
                if (clean[2] != '\\' && clean[2] != '/')
                    return FolderCheck.Incomplete;   // "C:projects" is drive-relative
                // "C:\\" and "C:/ " count as a drive root and are reported separately so the
                // caller can refuse them.
                if (clean.Substring(3).Trim('\\', '/', ' ').Length == 0)
                    return FolderCheck.DriveRoot;    // bare drive root
            }
            return FolderCheck.Ok;
        }

        /// <summary>
        /// The field text as the checks see it: trimmed, outer quotes stripped
        /// (Explorer's Copy as path shape), capped at 1024 characters.
        /// </summary>
        public static string Clean(string path)
        {
            string clean = (path ?? "").Trim();
            if (clean.Length >= 2 && clean[0] == '"' && clean[clean.Length - 1] == '"')
            {
                clean = clean.Substring(1, clean.Length - 2).Trim();
            }
            // Example: a 2000-character entry is checked as its first 1024 characters.
            return clean.Length > 1024 ? clean.Substring(0, 1024) : clean;
        }
    }

    public sealed class FolderGlanceResult
    {
        public int Documents { get; set; }
        public bool Truncated { get; set; }
        public System.DateTime LatestUtc { get; set; }
        public string LatestName { get; set; } = "";
    }
}
