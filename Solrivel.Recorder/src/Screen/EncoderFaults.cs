using System.Collections.Generic;

namespace Solrivel.Recorder.Screen
{
    /// <summary>
    /// /big plan 2(13): a test seam for the first-sample fallback. The hammer
    /// finding was that a GPU-video-processor session (6116×2948) can open fine
    /// and then refuse its FIRST WriteSample, leaving a file with no 'moov' and
    /// nothing for the retry to replace. Testing that through real MF means
    /// constructing such an encoder on demand, which no machine here does, so
    /// the recovery was untested by construction. Production MF carries no hook.
    /// </summary>
    internal sealed class EncoderFaults
    {
        /// <summary>
        /// Each flag forces one failure on one encoder path; all default to false, so an instance
        /// with nothing set only records attempts.
        /// </summary>
        public bool SoftwareOpenFails, SoftwareRejectsFirstSample;
        public bool HardwareOpenFails, HardwareRejectsFirstSample;
        /// <summary>
        /// Every Open and Sample call appends here in call order, so a test can assert the exact
        /// fallback sequence.
        /// </summary>
        public readonly List<string> Attempts = new List<string>();

        internal void Open(bool hardware)
        {
            Attempts.Add(hardware ? "open hardware" : "open software");
            // Fails before the sink writer is created, so the caller sees the same COMException
            // type a real open failure would raise.
            if (hardware ? HardwareOpenFails : SoftwareOpenFails)
                throw new System.Runtime.InteropServices.COMException("forced", unchecked((int)0xC00D36B4));
        }

        internal void Sample(bool hardware, bool first)
        {
            Attempts.Add(hardware ? "sample hardware" : "sample software");
            // Only the first sample of a writer can be refused; later samples always pass,
            // matching the one-time fallback being tested.
            if (first && (hardware ? HardwareRejectsFirstSample : SoftwareRejectsFirstSample))
                throw new System.Runtime.InteropServices.COMException("forced", unchecked((int)0xC00D36B4));
        }
    }
}
