namespace Solrivel.Recorder.Core
{
    /// <summary>
    /// One captured picture: BGRA bytes, top-down rows, stride Width * 4. A class, not a struct,
    /// because its identity means something: a grabber may hand back the same instance when
    /// nothing changed, and the watches compare references.
    /// </summary>
    internal sealed class Frame
    {
        public int Width;
        public int Height;
        public byte[] Bgra;
    }
}
