/*
 * Holds start-up settings. Script and Shots are not stored; each is true only when its file or
 * directory string is non-empty.
 */
using EvleDor.Core.Ai.Wizard;

namespace Solrivel.Desktop
{
    internal sealed class StartOptions
    {
        public string Project { get; set; } = "";

        public bool ConnectEngine { get; set; }

        public string Reason { get; set; } = "";

        public bool Script
        {
            get { return ScriptFile.Length > 0; }
        }

        public string ScriptFile { get; set; } = "";

        public string LocalRoot { get; set; } = "";

        public string ResultFile { get; set; } = "";

        public string ShotsDir { get; set; } = "";

        public bool Shots
        {
            get { return ShotsDir.Length > 0; }
        }

        public ModelIdentity Model { get; set; }

        public bool Record { get; set; }

        /// <summary>
        /// True when either a script file or a screenshot directory was given, so supplying one
        /// alone marks the run as scripted.
        /// </summary>
        public bool Scripted
        {
            get { return Script || Shots; }
        }
    }
}
