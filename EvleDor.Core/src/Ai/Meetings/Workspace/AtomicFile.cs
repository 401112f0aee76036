using System;
using System.IO;
using System.Text;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>
    /// Crash-safe small-file writer and tolerant reader.
    ///
    /// The write never touches the destination until the whole file exists under a sibling
    /// temporary name, so a process killed halfway can leave a stray <c>*.tmp</c> behind but
    /// never a half-written file in place. An existing file is replaced by the fully-written
    /// temporary rather than truncated. On any failure the temporary file is removed and the
    /// original is left exactly as it was. The reader never throws and tells a plain absence
    /// apart from a file that exists but cannot be read.
    /// </summary>
    internal static class AtomicFile
    {
        public static bool TryWrite(string path, string content)
        {
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Written without a byte order mark; the reader decodes as UTF-8 either way.
                File.WriteAllText(tmp, content, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    // Atomic when both files sit on the same volume, which they do here — the
                    // temporary is a sibling of the destination. The old file is discarded.
                    File.Replace(tmp, path, null);
                }
                else
                {
                    File.Move(tmp, path);
                }
                return true;
            }
            catch
            {
                // Any failure, including a failed Replace or Move, ends here with false and the
                // destination left as it was.
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch { /* best-effort cleanup; a stray *.tmp is recoverable, a torn file is not */ }
                return false;
            }
        }

        public static WorkspaceState TryRead(string path, out string text)
        {
            text = "";
            try
            {
                // Absence is reported as NotFound so callers can treat a missing file as empty,
                // unlike an unreadable one.
                if (!File.Exists(path))
                    return WorkspaceState.NotFound;
                text = File.ReadAllText(path, Encoding.UTF8);
                return WorkspaceState.Ok;
            }
            catch
            {
                return WorkspaceState.IoError;
            }
        }
    }
}
