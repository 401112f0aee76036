using System;
using System.Collections.Generic;
using System.IO;

namespace EvleDor.Core.Ai.Wizard
{
    /// <summary>
    /// Read-only look at a project folder, used to give the wizard's model names a
    /// little context.
    ///
    /// Never opens or changes a file: it only enumerates names, attributes and
    /// timestamps, and it never follows links out of the folder. A blank path or a walk
    /// that fails outright is <c>null</c> ("could not look"); a folder that cannot be
    /// listed is skipped, so a missing folder gives an empty glance.
    /// </summary>
    public static class FolderGlance
    {
        /// <summary>
        /// Caps on how much of the folder is walked.
        /// </summary>
        public const int MaxEntries = 5000;
        /// <summary>
        /// Depth counts folder levels below the root: the root is depth 0, and a folder at depth 6
        /// is still listed but its subfolders are not pushed.
        /// </summary>
        public const int MaxDepth = 6;

        static readonly string[] DocumentExtensions =
        {
            ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt",
            ".dwg", ".dxf", ".dwf", ".skp", ".3dm", ".rtf", ".odt",
        };

        /// <summary>
        /// <c>Documents</c> counts only the documents extension set.
        /// Returns <c>null</c> when the path is blank or the walk fails outright.
        /// Stops with <c>Truncated</c> set once more than <see cref="MaxEntries"/>
        /// entries have been seen.
        /// </summary>
        public static FolderGlanceResult Scan(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return null;

            var glance = new FolderGlanceResult();
            var entries = 0;

            try
            {
                // An explicit stack instead of recursion, so a deep tree cannot overflow the call
                // stack; folders are walked depth-first, newest pushed first.
                var stack = new Stack<(string dir, int depth)>();
                stack.Push((folder, 0));

                while (stack.Count > 0)
                {
                    var (dir, depth) = stack.Pop();

                    IEnumerable<string> children;
                    // Enumeration is lazy, so an error raised while iterating rather than here
                    // escapes to the outer catch and turns the whole glance into null.
                    try { children = Directory.EnumerateFileSystemEntries(dir); }
                    catch (Exception) { continue; } // an unreadable subfolder is skipped, not fatal

                    foreach (var child in children)
                    {
                        // Every entry counts toward the cap, folders and skipped names included,
                        // so with 5000 entries the 5001st returns a partial glance.
                        if (++entries > MaxEntries)
                        {
                            glance.Truncated = true;
                            return glance;
                        }

                        try
                        {
                            var attributes = File.GetAttributes(child);
                            if ((attributes & FileAttributes.Directory) != 0)
                            {
                                // Never descend into a link out of the folder.
                                if (depth < MaxDepth && (attributes & FileAttributes.ReparsePoint) == 0)
                                    stack.Push((child, depth + 1));
                                continue;
                            }

                            var name = Path.GetFileName(child);

                            // Office lock stubs (~$name) and hidden dot files are not
                            // project files.
                            if (name.StartsWith("~$", StringComparison.Ordinal) ||
                                name.StartsWith(".", StringComparison.Ordinal))
                                continue;

                            // Lowercased so ".PDF" and ".pdf" match; a name with no extension
                            // yields "" and is never counted.
                            var extension = Path.GetExtension(name).ToLowerInvariant();
                            if (Array.IndexOf(DocumentExtensions, extension) < 0) continue;

                            glance.Documents++;

                            // Strict ">" keeps the FIRST of equal-stamp files in enumeration
                            // order.
                            var written = File.GetLastWriteTimeUtc(child);
                            // LatestUtc starts at its default, so the first document always
                            // replaces it; a folder with no documents leaves LatestName unset.
                            if (written > glance.LatestUtc)
                            {
                                glance.LatestUtc = written;
                                glance.LatestName = name;
                            }
                        }
                        catch (Exception)
                        {
                            // An entry that vanishes or cannot be stat'ed mid-walk is skipped.
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Only reached when something outside the per-entry and per-folder catches throws,
                // such as a failure mid-enumeration.
                return null;
            }

            return glance;
        }
    }
}
