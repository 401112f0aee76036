/*
 * Writes bytes or UTF-8 text to a path by writing a sibling ".tmp" file first and then moving or
 * replacing it onto the target, so the target changes only after the whole content is written.
 */
using System.IO;
using System.Text;

namespace EvleDor.Core.Ai.Providers.Engines
{
    internal static class AtomicFile
    {
        public static void Write(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(path))
            {
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }

        public static void Write(string path, string text)
        {
            // Encoding without a byte order mark, so the file starts directly with the text.
            Write(path, new UTF8Encoding(false).GetBytes(text));
        }
    }
}
