/*
 * Gives each test its own folder under the system temp path, named with a fresh GUID so parallel
 * tests and repeated runs never share one. The folder is created on construction and deleted with
 * its contents on Dispose.
 */
using System;
using System.IO;

namespace EvleDor.Core.Tests
{
    /// <summary>A temporary folder per test.</summary>
    public sealed class TempDir : IDisposable
    {
        /// <summary>
        /// Property initializers run before the constructor body, so Path already holds its value
        /// here.
        /// </summary>
        public TempDir() { Directory.CreateDirectory(Path); }

        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evledor-test-" + Guid.NewGuid().ToString("N"));

        public string Sub(string name)
        {
            string p = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(p);
            return p;
        }

        public void Dispose()
        {
            // An IOException, such as a file still held open, is swallowed and the folder is left
            // behind. Other exception types still propagate.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
