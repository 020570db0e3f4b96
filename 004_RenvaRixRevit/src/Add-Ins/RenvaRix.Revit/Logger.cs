/*
 * Writes timestamped, level-tagged lines to two log files, a fixed one under C:\Temp and one under
 * local application data, so one unwritable location does not lose output. Either file is renamed
 * to a single .old.log archive once it grows past 5 MiB. Size is checked at class initialisation
 * and then every 512th write. File-system failures are swallowed.
 */
using System;
using System.IO;

namespace RenvaRix.Revit
{
    internal static class Logger
    {
        private static readonly string PrimaryPath = @"C:\Temp\RenvaRix_Debug.log";
        private static readonly string BackupPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenvaRix", "RebarAddin", "renvarix.log");

        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes; a file rolls only when strictly larger.
        /// </summary>
        private const long MaxLogBytes = 5L * 1024 * 1024;

        static Logger()
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(PrimaryPath)); } catch { }
            try { Directory.CreateDirectory(Path.GetDirectoryName(BackupPath)!); } catch { }
            MaybeRoll(PrimaryPath);
            MaybeRoll(BackupPath);
        }

        public static void Info(string message)  => Write("INFO ", message);
        public static void Warn(string message)  => Write("WARN ", message);
        public static void Error(string message, Exception? ex = null)
            => Write("ERROR", ex != null ? $"{message} | {ex}" : message);

        private static int _writeCount;

        private static void Write(string level, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";

            // Masking the low nine bits is zero on writes 512, 1024 and so on, keeping the
            // FileInfo probe off most writes.
            if ((++_writeCount & 0x1FF) == 0)
            {
                MaybeRoll(PrimaryPath);
                MaybeRoll(BackupPath);
            }

            try { File.AppendAllText(PrimaryPath, line + Environment.NewLine); } catch { }
            try { File.AppendAllText(BackupPath, line + Environment.NewLine); } catch { }
        }

        private static void MaybeRoll(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length <= MaxLogBytes) return;
                // C:\Temp\RenvaRix_Debug.log becomes C:\Temp\RenvaRix_Debug.old.log; any earlier
                // archive is deleted first so File.Move can succeed.
                string archive = Path.ChangeExtension(path, ".old.log");
                try { if (File.Exists(archive)) File.Delete(archive); }
                catch { }
                File.Move(path, archive);
            }
            catch { }
        }
    }
}
