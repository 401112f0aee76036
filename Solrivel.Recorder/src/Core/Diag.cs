using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Solrivel.Recorder.Core
{
    /// <summary>
    /// Short diagnostic tokens for events and the timeline: never a message, a path or a title.
    /// </summary>
    internal static class Diag
    {
        public const int MaxLength = 64;

        /// <summary>The exception's type name, with its HRESULT for a COM or Win32 failure.</summary>
        public static string Of(Exception ex)
        {
            string name = ex.GetType().Name;
            return ex is ExternalException ? name + ":0x" + ex.HResult.ToString("X8") : name;
        }

        /// <summary>
        /// Free text (a reason, a device id) as a token: letters, digits and . : _ - kept, any
        /// other run of characters made one '-', at most <see cref="MaxLength"/> characters.
        /// </summary>
        public static string Code(string text)
        {
            if (text == null) return null;
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                if (sb.Length >= MaxLength) break;
                bool keep = c < 128 && (char.IsLetterOrDigit(c) || c == '.' || c == ':' || c == '_' || c == '-');
                if (keep) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            return sb.ToString().TrimEnd('-');
        }
    }
}
