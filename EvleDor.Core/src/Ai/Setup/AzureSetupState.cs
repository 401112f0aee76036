/*
 * Holds the Azure setup state that is persisted as JSON, along with the per-step screen event and
 * the run outcome types. AzureSetupStore chooses the file path: the override if set, otherwise a
 * "local" folder under the data root, otherwise local application data. Load and Save log
 * exceptions instead of throwing. As a result, Load returns a fresh default state when the file is
 * missing, unreadable or unparseable.
 */
using System;

using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Setup
{
    public sealed class AzureSetupState
    {
        /// <summary>
        /// Starts at 1 on a new state, and a loaded file sets it from its own content.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;

        public string SubscriptionId { get; set; } = "";
        public string SubscriptionName { get; set; } = "";
        public string TenantId { get; set; } = "";

        /// <summary>מזהה בעל החשבון.</summary>
        public string UserObjectId { get; set; } = "";

        public string UserName { get; set; } = "";
        public string UserEmail { get; set; } = "";

        public string Region { get; set; } = "";

        public string ModelName { get; set; } = "";
        public string ModelVersion { get; set; } = "";
        public string SkuName { get; set; } = "";
        public int Capacity { get; set; }

        /// <summary>תקרה חודשית בדולרים.</summary>
        public int MonthlyBudgetUsd { get; set; } = 20;

        /// <summary>שם ה-Budget קבוע בקוד.</summary>
        public static string BudgetName { get { return "solrivel-monthly"; } }

        public string ResourceGroup { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string DeploymentName { get; set; } = "";
        public string Endpoint { get; set; } = "";
        public bool ExistingAccount { get; set; }
        public bool ExistingDeployment { get; set; }

        public bool AllowGlobal { get; set; }

        public string BudgetNoteHe { get; set; } = "";

        /// <summary>
        /// Save stamps this field with the current UTC time, so callers do not set it themselves.
        /// </summary>
        public DateTimeOffset UpdatedAt { get; set; }
    }

    /// <summary>
    /// שלב אחד מן המסך — מצב מפורש במקום מאגר של טקסט חופשי.
    /// </summary>
    public sealed class SetupStepEvent
    {
        public string Id { get; set; } = "";
        public string TitleHe { get; set; } = "";

        /// <summary>
        /// Stored as a string, so the allowed step states are whatever the producer and the screen
        /// agree on.
        /// </summary>
        public string State { get; set; } = "";
        public string NoteHe { get; set; } = "";
    }

    /// <summary>
    /// תוצאת ריצה.
    /// </summary>
    public sealed class SetupOutcome
    {
        public SetupStatus Status { get; set; }
        public string ErrorCode { get; set; } = "";
        public string MessageHe { get; set; } = "";
        public string Detail { get; set; } = "";
        public AzureSetupState State { get; set; } = new AzureSetupState();

        /// <summary>
        /// ניסוח הודעה לאדמין.
        /// </summary>
        public string AdminEmailSubjectHe { get; set; } = "";
        public string AdminEmailBodyHe { get; set; } = "";
    }

    public static class AzureSetupStore
    {
        /// <summary>
        /// Combined with the fixed subfolder in FilePath, and ignored when PathOverride is set.
        /// </summary>
        public const string FileName = "solrivel-azure-setup.json";

        /// <summary>
        /// נתיב חלופי לקובץ המצב.
        /// </summary>
        public static string PathOverride { get; set; } = "";

        /// <summary>
        /// PathOverride is returned as given, with no file name appended. Callers must pass a full
        /// file path.
        /// </summary>
        public static string FilePath()
        {
            if (!string.IsNullOrEmpty(PathOverride))
            {
                return PathOverride;
            }

            // Example: a data root of "D:\data" gives "D:\data\local\" followed by the fixed
            // subfolder and FileName. A null root uses the local application data folder instead.
            string root = Frozen.StoragePaths.DataRoot;
            return System.IO.Path.Combine(
                root != null
                    ? System.IO.Path.Combine(root, "local")
                    : System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                @"Garvavel\EvleDor", FileName);
        }

        public static AzureSetupState Load()
        {
            try
            {
                string path = FilePath();
                if (System.IO.File.Exists(path))
                {
                    // A file that deserializes to null also yields a default state.
                    return MiniJson.Deserialize<AzureSetupState>(System.IO.File.ReadAllText(path)) ?? new AzureSetupState();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and then falls through to a new default state, so callers
                // never see an exception from Load.
                Infra.VsLog.Exception("AzureSetupStore.Load", ex);
            }

            return new AzureSetupState();
        }

        public static void Save(AzureSetupState state)
        {
            try
            {
                string path = FilePath();
                // Creates the folder chain first, because WriteAllText fails if the directory does
                // not exist.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // The timestamp is set on the caller's object before writing, so it changes even
                // if the write then fails and is only logged.
                state.UpdatedAt = DateTimeOffset.UtcNow;
                System.IO.File.WriteAllText(path, MiniJson.Serialize(state));
            }
            catch (Exception ex)
            {
                Infra.VsLog.Exception("AzureSetupStore.Save", ex);
            }
        }
    }
}
