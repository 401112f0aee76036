using System;
using System.IO;

namespace EvleDor.Core.Infra;

/// <summary>
/// The support trail — loads, exceptions and errors are written here, one timestamped line
/// each. Best-effort: a logging failure never breaks anything.
/// </summary>
public static class VsLog
{
    public const String FileName = "evledor.log";

    /// <summary>Redirects the log folder (e.g. to a temp dir in tests). Null in real use ⇒ the
    /// normal folder.</summary>
    internal static String? DirOverride { get; set; }

    /// <summary>
    /// Set to an absolute path to make that folder hold the log; takes precedence over the data
    /// root. Read fresh per write so a later change takes effect.
    /// </summary>
    public const String DirEnvVar = "EVLEDOR_LOG_DIR";

    private static readonly Object Gate = new Object();

    /// <summary>
    /// Computed on every access, so changes to the override or the environment variable take effect
    /// on the next write.
    /// </summary>
    public static String Path
    {
        get { return System.IO.Path.Combine(Dir, FileName); }
    }

    private static String Dir
    {
        get
        {
            // Precedence: the test override, then the environment variable, then the data root,
            // then roaming AppData. Blank or whitespace-only values are skipped.
            String? over = DirOverride;
            if (String.IsNullOrWhiteSpace(over) == false)
                return over!;
            String? envDir = null;
            try
            {
                // A failed read, for example one denied by permissions, is treated as if the
                // variable were unset.
                envDir = Environment.GetEnvironmentVariable(DirEnvVar);
            }
            catch
            {
            }
            // A relative path is ignored, so the log never depends on the current working
            // directory.
            if (String.IsNullOrWhiteSpace(envDir) == false && System.IO.Path.IsPathRooted(envDir!.Trim()))
                return envDir.Trim();
            // Under the data root's roaming folder when one is set; otherwise the user's
            // roaming AppData.
            String? dataRoot = Ai.Frozen.StoragePaths.DataRoot;
            // Example: a data root of D:\x gives
            // D:\x\roaming\Garvavel\EvleDor\evledor.log.
            return System.IO.Path.Combine(
                dataRoot != null ? System.IO.Path.Combine(dataRoot, "roaming")
                                 : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                VsInfo.LocalAppDataFolderName);
        }
    }

    public static void Write(String line)
    {
        try
        {
            // The lock serialises writers within this process only; other processes appending to
            // the same file are not coordinated.
            lock (Gate)
            {
                String file = Path;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
                // Uses local time. A line containing newlines, such as the stack trace from
                // Exception, spans several physical lines under one timestamp.
                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
        }
        catch
        {
            // best-effort: a log failure never breaks the caller
        }
    }

    /// <summary>Full error line: type, message and stack trace.</summary>
    public static void Exception(String where, Exception ex)
    {
        Write($"EXCEPTION {where}: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
    }

    /// <summary>Type-only line: type name + HRESULT, no Message or StackTrace.</summary>
    public static void ExceptionTypeOnly(String where, Exception ex)
    {
        // Leaves out Message and StackTrace, for cases where that text must stay out of the log.
        Write($"EXCEPTION {where}: {ex.GetType().Name} hr=0x{ex.HResult:X8}");
    }
}
