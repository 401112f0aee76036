using System;
using System.IO;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Wizard
{
    /// <summary>
    /// Where the wizard writes what its buttons did, so a test can read it back.
    /// </summary>
    public interface IWizardLog
    {
        /// <summary>
        /// Implementations must not throw, since log writes happen inside button handlers.
        /// </summary>
        void Write(string line);
    }

    /// <summary>Default in a release: nothing.</summary>
    public sealed class NullWizardLog : IWizardLog
    {
        public void Write(string line) { }
    }

    /// <summary>
    /// Appends to the local test log file, only while <c>SOLRIVEL_TEST_LOG=1</c>.
    /// One line per write, opened and closed each time. Swallows every write failure.
    /// </summary>
    public sealed class TestLogWizardLog : IWizardLog
    {
        /// <summary>
        /// Read on every call, so setting or clearing the variable takes effect without a restart;
        /// any value other than exactly "1" disables it.
        /// </summary>
        public static bool Enabled =>
            Environment.GetEnvironmentVariable("SOLRIVEL_TEST_LOG") == "1";

        public void Write(string line)
        {
            try
            {
                if (!Enabled) return;  // The switch is checked at call time.
                // Serializes writers within this process so concurrent lines do not interleave;
                // other processes are not covered.
                lock (Gate)
                {
                    // Recreated each time in case the folder was deleted between writes.
                    Directory.CreateDirectory(StoragePaths.LocalRoot);
                    File.AppendAllText(
                        StoragePaths.TestLogFile,
                        DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine);
                }
            }
            catch (Exception) { /* a failed log write is never a failed button */ }
        }

        static readonly object Gate = new object();
    }

    /// <summary>
    /// The log lines the wizard writes — the one place their shape is decided.
    /// Names, codes and counts only; an error logs its type name, never its message.
    /// </summary>
    public static class WizardLogLine
    {
        /// <summary>
        /// Values are joined verbatim, so a value containing spaces or "=" makes the line ambiguous
        /// to parse.
        /// </summary>
        public static string Stage(string wire, string engine) => "wizard stage=" + wire + " engine=" + engine;
        public static string Check(string code) => "wizard check code=" + code;
        public static string Models(int count, bool proposed) => "wizard models count=" + count + " proposed=" + (proposed ? "true" : "false");
        public static string Fit(int passed, int total, string mode) => "wizard fit passed=" + passed + " total=" + total + " mode=" + mode;
        public static string Save(bool ok) => "wizard save ok=" + (ok ? "true" : "false");
        /// <summary>
        /// Only the type name is logged, never the message, which could carry a key or a path.
        /// </summary>
        public static string Error(string op, Exception ex) => "wizard error op=" + op + " type=" + ex.GetType().Name;
    }
}
