using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Ingest.Readers
{
    // DXF text: the ASCII DXF is read as group-code/value pairs, and the text of the entities that
    // carry words (TEXT, MTEXT, ATTRIB, ATTDEF, a DIMENSION's override, a MULTILEADER's content, a
    // table's cells) is collected in drawing order, block definitions included. MTEXT formatting
    // codes are removed, "\P" breaks a paragraph into lines, and \U+XXXX escapes and the %%
    // control codes become their characters. Each line is kept once, at its first appearance.
    public static class DxfText
    {
        private static readonly Regex Unicode = new Regex(@"\\[Uu]\+([0-9A-Fa-f]{4})", RegexOptions.CultureInvariant);
        private static readonly Regex Codes = new Regex(@"\\[ACcFfHhQqTtWwp][^;\\]*;|\\[LlOoKk]", RegexOptions.CultureInvariant);
        private static readonly Regex Stack = new Regex(@"\\S([^;^/#]*)[\^/#]([^;]*);", RegexOptions.CultureInvariant);

        public static List<string> Extract(string dxfText)
        {
            var lines = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            string[] raw = (dxfText ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            string entity = "";
            var mtext = new StringBuilder();
            for (int i = 0; i + 1 < raw.Length; i += 2)
            {
                if (!int.TryParse(raw[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code)) continue;
                string value = raw[i + 1];
                if (code == 0)
                {
                    entity = value.Trim();
                    continue;
                }
                switch (entity)
                {
                    case "TEXT":
                    case "ATTRIB":
                    case "ATTDEF":
                    case "ACAD_TABLE":
                        if (code == 1) Add(Clean(value), lines, seen);
                        break;
                    case "DIMENSION":
                        // "<>" stands for the measured value, which the text does not hold.
                        if (code == 1) Add(Clean(value.Replace("<>", "")), lines, seen);
                        break;
                    case "MULTILEADER":
                        if (code == 304) Add(Clean(value), lines, seen);
                        break;
                    case "MTEXT":
                        // Long MTEXT comes in 250-character pieces (code 3) before its last piece (code 1).
                        if (code == 3) mtext.Append(value);
                        else if (code == 1)
                        {
                            Add(Clean(mtext.Append(value).ToString()), lines, seen);
                            mtext.Clear();
                        }
                        break;
                }
            }
            return lines;
        }

        private static void Add(string text, List<string> lines, HashSet<string> seen)
        {
            foreach (string part in text.Split('\n'))
            {
                string line = part.Trim();
                if (line.Length > 0 && seen.Add(line)) lines.Add(line);
            }
        }

        /// <summary>One value of text with its escapes and formatting codes resolved; "\P" becomes a line break.</summary>
        internal static string Clean(string value)
        {
            string s = Unicode.Replace(value ?? "", m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString());
            s = s.Replace("\\\\", "\u0001").Replace("\\{", "\u0002").Replace("\\}", "\u0003");
            s = Stack.Replace(s, "$1/$2");
            s = Codes.Replace(s, "");
            s = s.Replace("\\P", "\n").Replace("\\N", "\n").Replace("\\~", " ").Replace("{", "").Replace("}", "");
            s = Regex.Replace(s, "%%[cC]", "\u00D8");
            s = Regex.Replace(s, "%%[dD]", "\u00B0");
            s = Regex.Replace(s, "%%[pP]", "\u00B1");
            s = Regex.Replace(s, "%%[uUoOkK]", "");
            s = s.Replace("%%%", "%");
            return s.Replace("\u0001", "\\").Replace("\u0002", "{").Replace("\u0003", "}");
        }
    }
}
