using System.IO;
using System.Threading.Tasks;

namespace EvleDor.Core.Infra
{
    /// <summary>
    /// Whether a folder can be reached right now. A network share that went away can hold a plain
    /// Directory.Exists for a long time, so the check runs aside and is given up after the
    /// timeout: a share that does not answer in time counts as unreachable.
    /// </summary>
    public static class ShareProbe
    {
        public static bool IsReachable(string path, int timeoutMs)
        {
            Task<bool> probe = Task.Run(() => Directory.Exists(path));
            return probe.Wait(timeoutMs) && probe.Result;
        }
    }
}
