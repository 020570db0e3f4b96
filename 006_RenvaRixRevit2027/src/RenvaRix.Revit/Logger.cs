namespace RenvaRix.Revit;

// The add-in's diagnostic logger.
//
// Writes every entry to TWO locations:
//
//   Primary (legacy): C:\Temp\RenvaRix_Debug.log
//     Kept for backwards compatibility with the Diagnostic Dump and
//     support flows that point users at C:\Temp — most users are not
//     Administrators, and C:\Temp sits at a drive root that is
//     administrator-managed.
//
//   Backup (writable per-user): %LOCALAPPDATA%\SimbiRebar\RebarAddin\
//                               renvarix.log
//     Always writable by the signed-in user. If the primary write is
//     denied or the file has been removed, this file still gets the
//     same content so support always has something to collect.
//
// Both writers swallow IO exceptions; a log failure must never interrupt
// a user's Revit command. Size-capped: when either log crosses
// MaxLogBytes (5 MB) it is rolled once to `.old.log` and the live file
// starts fresh.
internal static class Logger
{
    /// <summary>
    /// The primary path is fixed at the drive root, so a write there can be denied on machines
    /// where C:\Temp is locked down; the backup file still receives every line.
    /// </summary>
    private static readonly string PrimaryPath = @"C:\Temp\RenvaRix_Debug.log";
    private static readonly string BackupPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RenvaRix", "RebarAddin", "renvarix.log");

    private const long MaxLogBytes = 5L * 1024 * 1024;  // 5 MB
    /// <summary>
    /// Only the low nine bits are read, so wrapping past int.MaxValue into negative values still
    /// triggers a check every 512 writes.
    /// </summary>
    private static int _writeCount;                      // decimates size checks

    static Logger()
    {
        // Best-effort directory creation — either may fail silently on a
        // particularly locked-down machine; the per-call try/catch below
        // plus the second writer make this safe.
        try { Directory.CreateDirectory(@"C:\Temp"); } catch { }
        try { Directory.CreateDirectory(Path.GetDirectoryName(BackupPath)!); } catch { }

        // On first load of a new session, roll any oversized log so we
        // don't grow disk use monotonically across a long-lived install.
        MaybeRoll(PrimaryPath);
        MaybeRoll(BackupPath);
    }

    public static void Info(string message) => Write("INFO ", message);
    public static void Warn(string message) => Write("WARN ", message);
    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : $"{message} | {ex}");

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";

        // Roll-check cheaply every 512 writes instead of on every append.
        if ((++_writeCount & (0x200 - 1)) == 0)
        {
            MaybeRoll(PrimaryPath);
            MaybeRoll(BackupPath);
        }

        // Each target has its own try block, so a denied primary write never skips the backup.
        try { File.AppendAllText(PrimaryPath, line + Environment.NewLine); } catch { }
        try { File.AppendAllText(BackupPath,  line + Environment.NewLine); } catch { }
    }

    private static void MaybeRoll(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // A file rolls only when it is strictly larger than 5,242,880 bytes; a missing file is
            // left alone.
            if (!fi.Exists || fi.Length <= MaxLogBytes) return;

            // Single rolled snapshot.
            var archive = Path.ChangeExtension(path, ".old.log");
            // File.Move throws when the target exists, so the old snapshot is deleted first. If
            // that delete fails, the move throws and is caught, and the live file keeps growing
            // until a later check.
            try { if (File.Exists(archive)) File.Delete(archive); } catch { }
            File.Move(path, archive);
        }
        catch { /* best effort */ }
    }
}
