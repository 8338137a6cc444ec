/*
 * Recursively copies files between directory trees, keeping their relative paths. It also extracts
 * zip archives and rejects entries that resolve outside the target folder.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace TurnItOffNowUpdaterService.Utilities {
    public static class FileUtils {
        public static void BackupFiles(string sourceDir, string backupDir) {
            foreach (var filePath in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories)) {
                // Cutting off sourceDir plus one separator gives the relative path: with sourceDir
                // C:\A\Svc, the file C:\A\Svc\x\y.dll becomes x\y.dll. This assumes sourceDir has
                // no trailing separator.
                var relativePath = filePath.Substring(sourceDir.Length + 1);
                var backupPath = Path.Combine(backupDir, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                File.Copy(filePath, backupPath, true);
            }
        }

        /// <summary>
        /// Only copies and overwrites, so target files absent from sourceDir are left alone; a
        /// missing sourceDir throws DirectoryNotFoundException.
        /// </summary>
        public static void ReplaceFiles(string sourceDir, string targetDir) {
            foreach (var filePath in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories)) {
                var relativePath = filePath.Substring(sourceDir.Length + 1);
                var targetPath = Path.Combine(targetDir, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                File.Copy(filePath, targetPath, true);
            }
        }
        public static void ExtractZipFile(string zipFilePath, string extractPath) {
            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath)) {
                foreach (var entry in archive.Entries) {
                    var destinationPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                    // Adding the separator stops a sibling folder such as TurnItOffNowUpdate2 from
                    // passing the prefix test. An entry whose path climbs out with .. throws,
                    // though entries extracted before it stay on disk.
                    if (!destinationPath.StartsWith(Path.GetFullPath(extractPath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                        throw new IOException($"Zip entry {entry.FullName} is outside the extraction folder.");
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                    // Entries with an empty Name are directories, which the CreateDirectory call
                    // above has already created.
                    if (!string.IsNullOrEmpty(entry.Name)) {
                        entry.ExtractToFile(destinationPath, true);
                    }
                }
            }
        }
        public static void RollbackToBackup(string backupDir, string targetDir) {
            // Kein Backup-Ordner: das Update ist vor dem Backup gescheitert, nichts zurückzuspielen
            if (!Directory.Exists(backupDir)) return;
            ReplaceFiles(backupDir, targetDir);
        }
    }
}
