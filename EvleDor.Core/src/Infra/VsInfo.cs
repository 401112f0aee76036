using System;
using System.IO;

namespace EvleDor.Core.Infra;

/// <summary>
/// Build identity: version, product name and the folder names the plugin uses.
/// </summary>
public static class VsInfo
{
    public const String Version = "0.1.0";
    public const String Product = "Garvavel AI — EvleDor";

    /// <summary>Our own ribbon tab.</summary>
    public const String OwnTab = "Garvavel AI";

    /// <summary>The project store folder, beside the model.</summary>
    public const String StoreFolderName = ".garvavel";
    /// <summary>Previous store folder name. Migrated transparently by
    /// <see cref="StoreFolderFor"/>.</summary>
    public const String LegacyStoreFolderName = ".evledor";
    public const String LocalAppDataFolderName = @"Garvavel\EvleDor";

    /// <summary>
    /// The project's store folder: <c>&lt;project&gt;\.garvavel</c>, migrated on first touch from
    /// the legacy <c>.evledor</c> when only that one exists. A failed migration falls back
    /// to the legacy folder for that call.
    /// </summary>
    public static String StoreFolderFor(String projectFolder)
    {
        String newPath = Path.Combine(projectFolder, StoreFolderName);
        String legacyPath = Path.Combine(projectFolder, LegacyStoreFolderName);
        try
        {
            // The new folder wins whenever it exists, even if the legacy one exists too; that case
            // is never merged. With no legacy folder, the new path is returned without being
            // created.
            if (Directory.Exists(newPath) || Directory.Exists(legacyPath) == false)
                return newPath;
            // Renames the folder so its contents move with it. A failure here, such as the folder
            // being in use, lands in the catch.
            Directory.Move(legacyPath, newPath);
            return newPath;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // Re-checks in case the new folder appeared during the failed move, for example one
            // made by another process. Otherwise the legacy folder is used for this call only, and
            // the move is retried next time.
            return Directory.Exists(newPath) ? newPath : legacyPath;
        }
    }
}
