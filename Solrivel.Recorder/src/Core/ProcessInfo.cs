using System;
using System.Diagnostics;

namespace Solrivel.Recorder.Core
{
    internal static class ProcessInfo
    {
        /// <summary>
        /// When the process started, in UTC ticks, so that a pid handed on to a new process is
        /// told apart from the old one. 0 when the process is gone or cannot be read.
        /// </summary>
        public static long StartKey(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid)) return p.StartTime.ToUniversalTime().Ticks;
            }
            catch (Exception) { return 0; }
        }
    }
}
