using System.IO;

namespace Solrivel.Recorder.Screen
{
    /// The real file system behind the encoder's segment bookkeeping.
    internal sealed class RealSegmentFiles : ISegmentFiles
    {
        /// <summary>
        /// Thin pass-throughs to System.IO, so segment bookkeeping can be tested against a fake
        /// file system.
        /// </summary>
        public bool Exists(string path) { return File.Exists(path); }

        public long Length(string path) { return new FileInfo(path).Length; }

        public void Delete(string path) { File.Delete(path); }
    }
}
