using System;
using System.Linq;
using System.Text;

namespace EvleDor.Core.Ai.Meetings.Import
{
    // Turns the bytes of a caption or transcript file into text: UTF-8 or
    // UTF-16 with or without a BOM, or legacy single-byte Hebrew (Windows-1255).
    public static class TextDecoder
    {
        /// <summary>
        /// Outputs are empty strings whenever the result is false.
        /// </summary>
        public static bool TryDecode(byte[] b, out string text, out string encoding)
        {
            text = "";
            encoding = "";
            // A UTF-32 BOM is checked first because its first two bytes also match the UTF-16LE
            // BOM.
            if (b.Length >= 4 && (b[0] == 0xFF && b[1] == 0xFE && b[2] == 0 && b[3] == 0
                || b[0] == 0 && b[1] == 0 && b[2] == 0xFE && b[3] == 0xFF))
                return false;   // UTF-32 is not a text encoding this app reads

            // All decoders here throw on invalid bytes, so a bad sequence rejects that reading
            // rather than inserting replacement characters.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                return Strict(new UTF8Encoding(false, true), b, 3, "utf-8-bom",
                    out text, out encoding);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
                return Strict(new UnicodeEncoding(false, false, true), b, 2, "utf-16le",
                    out text, out encoding);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
                return Strict(new UnicodeEncoding(true, false, true), b, 2, "utf-16be",
                    out text, out encoding);

            // No BOM: within the first 4 KiB, NULs only at odd offsets (and enough
            // of them) mean UTF-16LE, only at even offsets UTF-16BE.
            int onEven = 0, onOdd = 0;
            // Only the first 4096 bytes are sampled for NULs.
            int zw = Math.Min(b.Length, 4096);
            for (int i = 0; i < zw; i++)
                if (b[i] == 0)
                { if ((i & 1) == 0) onEven++; else onOdd++; }
            // More than one eighth of the sample must be NULs; e.g. over 512 NULs in 4096 bytes,
            // all at odd offsets.
            if (onOdd > zw / 8 && onEven == 0)
                return Strict(new UnicodeEncoding(false, false, true), b, 0, "utf-16le",
                    out text, out encoding);
            if (onEven > zw / 8 && onOdd == 0)
                return Strict(new UnicodeEncoding(true, false, true), b, 0, "utf-16be",
                    out text, out encoding);

            // Any other NULs never belong to a single-byte codepage: the file is
            // UTF-16 read in either byte order, or it is not accepted at all.
            if (onEven + onOdd > 0)
                return TryUtf16WithoutBom(b, out text, out encoding);

            // UTF-8 wins only when the bytes form complete sequences.
            if (Strict(new UTF8Encoding(false, true), b, 0, "utf-8", out text, out encoding))
                return true;

            // Windows-1255: the Israeli default for plain-text exports that
            // predate UTF-8. Its high half holds Hebrew letters, niqqud,
            // punctuation and currency; an ISO-8859-1 reading of the same file
            // is wrong about every one of them.
            if (LooksLikeWindows1255(b))
            { text = Windows1255(b); encoding = "windows-1255"; return true; }

            // Last resort: UTF-16 without a BOM. If that fails too, the encoding
            // is reported as unsupported rather than inventing text (SRS 8.8).
            return TryUtf16WithoutBom(b, out text, out encoding);
        }

        /// <summary>Windows-1255 when Hebrew letters, in runs of two or more,
        /// make up at least 60% of the judged high bytes.</summary>
        internal static bool LooksLikeWindows1255(byte[] b)
        {
            // goodRuns counts Hebrew letters in runs of two or more; suspRuns counts lone letters
            // and other high bytes that weigh against.
            int goodRuns = 0, suspRuns = 0;
            int i = 0;
            while (i < b.Length)
            {
                byte v = b[i];
                // ASCII bytes are neutral and do not count either way.
                if (v < 0x80) { i++; continue; }
                if (v >= 0xE0 && v <= 0xFA)
                {
                    // A whole run is judged together; niqqud may follow its first
                    // letter. A lone letter may be another text's accent byte.
                    int e = i;
                    // Bytes in 0xC0–0xD3 continue a run only after its first byte, so a run never
                    // starts with one.
                    while (e < b.Length && ((b[e] >= 0xE0 && b[e] <= 0xFA)
                        || (b[e] >= 0xC0 && b[e] <= 0xD3 && e > i)))
                        e++;
                    int letters = 0;
                    for (int k = i; k < e; k++) if (b[k] >= 0xE0) letters++;
                    if (letters >= 2) goodRuns += letters; else suspRuns += letters;
                    i = e;
                    continue;
                }
                // These excluded bytes are not counted against the file, so they neither help nor
                // hurt.
                if (v >= 0xA0 && v != 0xA0 && v != 0xA4 && v != 0xAA && v != 0xBA
                    && v != 0xFD && v != 0xFE && !(v >= 0xD4 && v <= 0xD8))
                { suspRuns++; i++; continue; }          // assigned-but-not-Hebrew
                i++;
            }
            // At least two good letters, and good letters at least 60% of judged bytes; e.g. 6
            // good and 4 suspect passes, 5 and 4 does not.
            return goodRuns >= 2 && !(goodRuns * 10 < (goodRuns + suspRuns) * 6);
        }

        /// <summary>A BOM-less body is judged before it is trusted: of the two
        /// byte orders, a reading is kept only if it is mostly Hebrew letters and
        /// ordinary characters.</summary>
        private static bool TryUtf16WithoutBom(byte[] b, out string text, out string encoding)
        {
            text = "";
            encoding = "";
            // An odd length cannot be UTF-16, and under four bytes is too little to judge.
            if (b.Length < 4 || (b.Length & 1) != 0) return false;

            string best = null;
            string bestName = "";
            double bestScore = 0;
            // Both orders are tried; little-endian wins a tie because only a strictly higher score
            // replaces it.
            foreach (bool be in new[] { false, true })
            {
                // A strict decoder: an unpaired surrogate means this byte order
                // is wrong.
                string decoded;
                try { decoded = new UnicodeEncoding(be, false, true).GetString(b); }
                catch (ArgumentException) { continue; }

                int letters = 0, good = 0;
                foreach (char ch in decoded)
                {
                    if (HebrewLanguageData.IsHebrewLetter(ch)) { letters++; good++; continue; }
                    if ((ch >= ' ' && ch < 127) || ch == '\n' || ch == '\r'
                        || ch == '\t' || (ch >= 160 && ch <= 255)
                        || HebrewLanguageData.IsHebrewMark(ch)
                        || (ch >= 8192 && ch <= 8303)) // punctuation block
                        good++;
                    // Everything else counts AGAINST.
                }
                // decoded is non-empty here, since b holds at least four bytes.
                double score = (double)good / decoded.Length;

                // Needs at least two Hebrew letters, 95% acceptable characters, and Hebrew letters
                // in at least a tenth of all characters.
                if (letters >= 2 && score >= 0.95 && letters * 10 >= decoded.Length
                    && score > bestScore)
                {
                    best = decoded;
                    bestName = be ? "utf-16be" : "utf-16le";
                    bestScore = score;
                }
            }
            if (best == null) return false;
            text = best; encoding = bestName;
            return true;
        }

        private static bool Strict(Encoding enc, byte[] b, int skip, string name,
            out string text, out string encoding)
        {
            try
            {
                // skip drops the BOM bytes so the BOM never appears in the text.
                text = enc.GetString(b, skip, b.Length - skip);
                encoding = name;
                return true;
            }
            catch (ArgumentException)
            { text = ""; encoding = ""; return false; }
        }

        /// <summary>
        /// Never fails: every byte maps to some character, with U+FFFD for unassigned ones.
        /// </summary>
        public static string Windows1255(byte[] b)
        {
            var sb = new StringBuilder(b.Length);
            foreach (byte x in b)
                sb.Append(Map(x));
            return sb.ToString();
        }

        /// <summary>Byte to character for windows-1255.</summary>
        private static char Map(byte x)
        {
            if (x < 0x80) return (char)x;
            if (x < 0xA0) return (char)High80[x - 0x80];
            if (x == 0xA4) return '\u20AA';   // NEW SHEQEL SIGN
            if (x == 0xAA) return '\u00D7';   // MULTIPLICATION SIGN
            if (x == 0xBA) return '\u00F7';   // DIVISION SIGN
            // Other bytes 0xA0–0xBF map to the same code point, as in ISO-8859-1.
            if (x < 0xC0) return (char)x;
            // Example: 0xC0 maps to 1456 (U+05B0), 0xD3 to 1475.
            if (x <= 0xD3) return (char)(1456 + (x - 0xC0));   // niqqud
            if (x <= 0xD8) return (char)(1520 + (x - 0xD4));   // Yiddish digraphs, geresh, gershayim
            // Example: 0xE0 maps to 1488 (U+05D0), 0xFA to 1514 (U+05EA).
            if (x >= 0xE0 && x <= 0xFA) return (char)(1488 + (x - 0xE0));
            if (x == 0xFD) return '\u200E';
            if (x == 0xFE) return '\u200F';
            // Reached for 0xD9–0xDF, 0xFB, 0xFC and 0xFF.
            return '\uFFFD';
        }

        // Windows-1255 high half, 0x80–0x9F.
        private static readonly ushort[] High80 = {
            0x20AC, 0xFFFD, 0x201A, 0x0192, 0x201E, 0x2026, 0x2020, 0x2021,
            0x02C6, 0x2030, 0xFFFD, 0x2039, 0xFFFD, 0xFFFD, 0xFFFD, 0xFFFD,
            0xFFFD, 0x2018, 0x2019, 0x201C, 0x201D, 0x2022, 0x2013, 0x2014,
            0x02DC, 0x2122, 0xFFFD, 0x203A, 0xFFFD, 0xFFFD, 0xFFFD, 0xFFFD
        };
    }
}
