using System;
using System.IO;
using System.Text;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Wizard
{
    /// <summary>Where the intro wizard left off. One file in LocalRoot.</summary>
    public sealed class WizardState
    {
        /// <summary>
        /// Load rejects any version other than 1, so a bump discards older files instead of
        /// misreading them.
        /// </summary>
        public int V { get; set; } = 1;
        public string Step { get; set; } = "engine";
        /// <summary>Wave-2 page wire: paste_key | checking | choose_engine |
        /// azure | azure_endpoint | azure_deployment | key_failed | pick_model |
        /// transparency | fit_running | fit_result | save_failed | connected |
        /// folders. Restart opens the page itself, never a kind+step guess.</summary>
        public string Stage { get; set; } = "paste_key";
        public string Engine { get; set; } = "none"; // none | azure | anthropic | openai | gemini
        public string ModelId { get; set; } = "";
        public int FitPassed { get; set; }
        public int FitTotal { get; set; }
        public string LastCode { get; set; } = "";
        public string FitMode { get; set; } = ""; // "" | full | limited
        public string OfficeFolder { get; set; } = "";
        public string StartedUtc { get; set; } = "";
        public string UpdatedUtc { get; set; } = "";
        /// <summary>TOP-LEVEL: the user picked their OWN model
        /// from the OFFERED list and we only VERIFIED it. The only signal that
        /// may ask a compound engine question (Gemini paid tick); wire never
        /// decides that. Persisted, preserved by every save.</summary>
        public bool ManualModel { get; set; }
        /// <summary>Int49: the Folders step is part of first run. True once the
        /// user has picked or created a folder (or was never in the wizard);
        /// an unfinished wizard is resumed instead of silently entering Chat.</summary>
        public bool FoldersDone { get; set; }
        /// <summary>
        /// This is a shallow copy. All fields are strings, ints or bools, so the clone shares no
        /// mutable state.
        /// </summary>
        public WizardState Clone() { return (WizardState)MemberwiseClone(); }
    }

    /// <summary>Versioned JSON state at Core.Ai.Frozen.StoragePaths.WizardStateFile.
    /// Missing/corrupt -> start the wizard over; every failure is quiet.</summary>
    public sealed class WizardStateFile
    {
        public static string Path { get { return StoragePaths.WizardStateFile; } }

        public WizardState Load()
        {
            try
            {
                string p = Path;
                // A missing file returns null, which callers treat as "no saved progress".
                if (!File.Exists(p)) return null;
                WizardState s = MiniJson.Deserialize<WizardState>(File.ReadAllText(p, Encoding.UTF8));
                // A null result or a version mismatch gives the same null as a missing file.
                if (s == null || s.V != 1) return null;
                WizardStage ignored;
                // A stage code that TryParse does not know makes the whole file count as absent.
                // Restart never opens an unknown page.
                return WizardWire.TryParse(s.Stage, out ignored) ? s : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Writes a temp file beside the state file and swaps it in
        /// (replace when one exists, move otherwise). False on any failure.</summary>
        public bool Save(WizardState state)
        {
            try
            {
                string p = Path;
                // The folder is created first because the first save may come before LocalRoot
                // exists.
                Directory.CreateDirectory(StoragePaths.LocalRoot);
                string tmp = p + ".tmp";
                // UTF-8 without a byte-order mark is written. Load reads it back as UTF-8.
                File.WriteAllText(tmp, MiniJson.Serialize(state), new UTF8Encoding(false));
                // File.Replace requires an existing target, so the first save moves the temp file
                // instead. A failure leaves the temp file behind and returns false.
                if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p);
                return true;
            }
            catch (Exception) { return false; }
        }

        public void Delete()
        {
            // Any delete error is swallowed, so a state file that cannot be removed simply stays.
            try { if (File.Exists(Path)) File.Delete(Path); }
            catch (Exception) { }
        }
    }
}
