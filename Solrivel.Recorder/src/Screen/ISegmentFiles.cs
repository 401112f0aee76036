namespace Solrivel.Recorder.Screen
{
    /// The file operations the encoder's segment bookkeeping needs, so they can be faked.
    internal interface ISegmentFiles
    {
        bool Exists(string path);
        long Length(string path);
        void Delete(string path);
    }
}
