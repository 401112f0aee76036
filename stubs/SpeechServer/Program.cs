// Stand-in for the cloud speech-to-text services (see SpeechServer.cs): the hand start, for
// pointing the speech settings' endpoint at it. Prints its https://127.0.0.1:PORT base.
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Solrivel.Stubs.Speech
{
    /// <summary>Runs the speech stand-in on its own: <c>--port N</c> (default a free one), until stopped.</summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            int port = 0;
            int at = Array.IndexOf(args, "--port");
            if (at >= 0 && at + 1 < args.Length) port = int.Parse(args[at + 1], CultureInfo.InvariantCulture);
            await using var server = await SpeechServer.StartAsync(port);
            Console.WriteLine(server.BaseUrl);
            await server.WaitForShutdownAsync();
        }
    }
}
