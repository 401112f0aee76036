/*
 * Fence wraps each Latin run, starting with a letter and ending in a letter or digit, between
 * right-to-left marks.
 */
using System.Text.RegularExpressions;

namespace Solrivel.DesktopSetup.Logic
{
    public static class Bidi
    {
        public const char Rlm = '\u200F';

        private static readonly Regex LatinRun = new Regex("[A-Za-z](?:[A-Za-z0-9 \u00A0.\\-]*[A-Za-z0-9])?");

        public static string Fence(string text)
        {
            return LatinRun.Replace(text, m => Rlm + m.Value + Rlm);
        }
    }
}
