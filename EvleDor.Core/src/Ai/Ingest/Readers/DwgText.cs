using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace EvleDor.Core.Ai.Ingest.Readers
{
    // DWG text: a private copy of the drawing is converted to DXF with accoreconsole.exe,
    // and the text is extracted from the DXF.
    public static class DwgText
    {
        public sealed class Result
        {
            public bool Ok { get; set; }
            public string Reason { get; set; } = "";
            public List<string> Lines { get; set; } = new List<string>();
        }

        // The conversion seam. When set, it replaces the accoreconsole.exe run.
        internal static Func<string, string, bool> ConvertHook;
        /// <summary>
        /// 150 MB; a larger DXF is refused before being read into memory as text.
        /// </summary>
        internal const long MaxDxfBytes = 150L * 1024 * 1024;

        private const int TimeoutMs = 120000;
        private const string AutodeskShared = "Autodesk Shared\\Components\\";

        public static string FindAccore()
        {
            string env = Environment.GetEnvironmentVariable("SOLRIVEL_ACCORECONSOLE");
            // The environment variable wins over the folder search, provided the file exists.
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
            string[] roots = { @"C:\Program Files\Autodesk", @"C:\Program Files (x86)\Autodesk", @"D:\AutoCAD2027", @"D:\Autodesk" };
            foreach (string root in roots)
            {
                if (!Directory.Exists(root)) continue;
                try
                {
                    foreach (string f in Directory.EnumerateFiles(root, "accoreconsole.exe", SearchOption.AllDirectories))
                        if (f.IndexOf("TrueView", StringComparison.OrdinalIgnoreCase) < 0) return f;
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
            return null;
        }

        public static Result Read(string dwgPath)
        {
            var res = new Result();
            // With the hook set, no accoreconsole install is needed; "hook" is only a non-null
            // marker.
            string accore = ConvertHook != null ? "hook" : FindAccore();
            if (accore == null) { res.Reason = "no-accore"; return res; }

            string work = Path.Combine(Path.GetTempPath(), "calvara-a16-dwg");
            // A random name per call, so concurrent reads in the shared work folder do not
            // collide.
            string token = "d" + Guid.NewGuid().ToString("N").Substring(0, 10);
            string copy = Path.Combine(work, token + ".dwg");
            string dxf = Path.Combine(work, token + ".dxf");
            try
            {
                Directory.CreateDirectory(work);
                // The consultant's file is copied, never opened: accoreconsole gets a path
                // it owns outright and nothing of the user's folder is ever written.
                File.Copy(dwgPath, copy, true);
                bool converted = ConvertHook != null ? ConvertHook(copy, dxf) : RunAccore(accore, copy, dxf);
                if (!converted || !File.Exists(dxf)) { res.Reason = "convert-failed"; return res; }
                // An oversized DXF still fails as "too-large" and is deleted in finally.
                if (new FileInfo(dxf).Length > MaxDxfBytes) { res.Reason = "too-large"; return res; }
                string dxfText = File.ReadAllText(dxf, new System.Text.UTF8Encoding(false));
                res.Lines = DxfText.Extract(dxfText);
                res.Ok = true;
                return res;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception)
            { res.Reason = "unreadable"; return res; }
            finally { TryDelete(copy); TryDelete(dxf); }
        }

        // Runs a script through accoreconsole.exe. Output is piped and drained (a full pipe
        // buffer would block the child), and the child's PATH has the Autodesk
        // shared-components dirs stripped.
        private static bool RunAccore(string accore, string dwgCopy, string dxfOut)
        {
            // The script sits next to the copy and shares its token, so it is as unique as the DWG
            // copy.
            string script = Path.Combine(Path.GetDirectoryName(dwgCopy), Path.GetFileNameWithoutExtension(dwgCopy) + ".scr");
            // FILEDIA 0 first: without it DXFOUT may raise a save dialog and the process
            // never exits. The script is written as UTF-8 with a byte order mark, and the DXF
            // path is quoted so a space in it is not read as Enter.
            File.WriteAllText(script, "FILEDIA\r\n0\r\nDXFOUT\r\n\"" + dxfOut + "\"\r\n16\r\nFILEDIA\r\n1\r\nQUIT\r\nY\r\n", new System.Text.UTF8Encoding(true));
            try
            {
                // The working directory is accoreconsole's own folder; the host PATH is
                // passed on without the shared-components dirs.
                var psi = new ProcessStartInfo(accore)
                {
                    Arguments = "/i \"" + dwgCopy + "\" /s \"" + script + "\"",
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(accore) ?? "",
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                psi.EnvironmentVariables["PATH"] = SanitizePath(Environment.GetEnvironmentVariable("PATH"));
                using (Process proc = Process.Start(psi))
                {
                    if (proc == null) return false;
                    // Empty handlers still drain both pipes; without reading, a chatty child could
                    // block on a full buffer.
                    proc.OutputDataReceived += (_, __) => { };
                    proc.ErrorDataReceived += (_, __) => { };
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();
                    // Two minutes; after that the child is killed and the conversion counts as
                    // failed.
                    if (!proc.WaitForExit(TimeoutMs))
                    {
                        try { proc.Kill(); } catch (Exception) { /* ignore */ }
                        return false;
                    }
                    // A non-zero exit fails the conversion even if a DXF was written.
                    return proc.ExitCode == 0;
                }
            }
            finally { TryDelete(script); }
        }

        // Drops empty entries and every Autodesk shared-components dir from a PATH value.
        internal static string SanitizePath(string host)
        {
            if (string.IsNullOrEmpty(host)) return "";
            var kept = new List<string>();
            // Split on ';', the Windows PATH separator; e.g. "C:\a;;C:\Program Files\Common
            // Files\Autodesk Shared\Components\x" becomes "C:\a".
            foreach (string dir in host.Split(';'))
                if (dir.Length > 0 && dir.IndexOf(AutodeskShared, StringComparison.OrdinalIgnoreCase) < 0) kept.Add(dir);
            return string.Join(";", kept);
        }

        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch (Exception) { /* ignore */ } }
    }
}
