/*
 * Applies a downloaded update. It fetches the payload zip into a temp folder, extracts it and
 * backs up the installed Service and Config folders. It then stops the separate
 * TurnItOffNowService, copies the extracted Service and Config subfolders over the installed ones
 * and starts the service again. Any exception along the way triggers a restore from the backup and
 * a restart, and the method reports the outcome as a boolean instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using TurnItOffNowUpdaterService.Models;

namespace TurnItOffNowUpdaterService.Services {

public class UpdateManager {
    private const string eventSourceName = "TurnItOffNowUpdaterService";
    private const string logName = "Application";
    private readonly EventLog _eventLog;

    public UpdateManager() {
        _eventLog = new EventLog { Source = eventSourceName }; // Initialisiere _eventLog
    }
    public bool PerformUpdate(UpdateManifest manifest) {
        // Definiere Pfade
        string targetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"TurnItOffNow\Service");
        string targetConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"TurnItOffNow\Config");
        // Both temp folders have fixed names, so files left there by an earlier failed run stay in
        // place; the overwriting copies replace only files with the same name.
        string updatePath = Path.Combine(Path.GetTempPath(), "TurnItOffNowUpdate");
        string backupPath = Path.Combine(Path.GetTempPath(), "TurnItOffNowBackup");

        string zipFilePath = Path.Combine(updatePath, "update.zip");

        try {
            // Vorbereitungsschritte
            Directory.CreateDirectory(updatePath);
            Directory.CreateDirectory(backupPath);
            // The zip must contain top-level Service and Config folders, because ReplaceFiles
            // reads those subfolders of updatePath; if one is missing, the copy throws and
            // rollback follows.
            var manifestLoader = new ManifestLoader();
            // 1. Update-Datei herunterladen
            manifestLoader.DownloadUpdate(manifest.BaseUri, manifest.Payload, zipFilePath);

            // 2. Update extrahieren
            Utilities.FileUtils.ExtractZipFile(zipFilePath, updatePath);

            // 3. Backup erstellen
            Utilities.FileUtils.BackupFiles(targetPath, Path.Combine(backupPath, "Service"));
            Utilities.FileUtils.BackupFiles(targetConfigPath, Path.Combine(backupPath, "Config"));

            // 4. Dienst stoppen
            StopService("TurnItOffNowService");

            // 5. Dateien überschreiben
            Utilities.FileUtils.ReplaceFiles(Path.Combine(updatePath, "Service"), targetPath);
            Utilities.FileUtils.ReplaceFiles(Path.Combine(updatePath, "Config"), targetConfigPath);

            // 6. Dienst starten
            StartService("TurnItOffNowService");

            // Logging
            _eventLog.WriteEntry($"Update to version {manifest.Version} completed successfully.", EventLogEntryType.Information);

            // 7. Temporäre Ordner löschen
            Directory.Delete(updatePath, true);
            // The temp folders are deleted only on success; after a failure they stay for the next
            // attempt.
            Directory.Delete(backupPath, true);
            return true;
        } catch (Exception ex) {
            // Logging
            _eventLog.WriteEntry($"Update failed: {ex.Message}", EventLogEntryType.Error);

            // Rollback
            try {
                // Restores each backup subfolder that exists. A failure before the backup step
                // leaves nothing to restore, and files the update added are not removed.
                Utilities.FileUtils.RollbackToBackup(Path.Combine(backupPath, "Service"), targetPath);
                Utilities.FileUtils.RollbackToBackup(Path.Combine(backupPath, "Config"), targetConfigPath);
                // Starts the service even when the failure came before it was stopped;
                // StartService does nothing if it is already running.
                StartService("TurnItOffNowService");
                _eventLog.WriteEntry("Rollback to previous version completed successfully.", EventLogEntryType.Warning);
            } catch (Exception rollbackEx) {
                _eventLog.WriteEntry($"Rollback failed: {rollbackEx.Message}", EventLogEntryType.Error);
            }
            return false;
        }
    }

    private void StopService(string serviceName) {
        using (var service = new ServiceController(serviceName)) {
            if (service.Status == ServiceControllerStatus.Running) {
                service.Stop();
                // WaitForStatus throws a System.ServiceProcess.TimeoutException after 30 seconds,
                // and PerformUpdate treats that like any other failure.
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }
    }

    private void StartService(string serviceName) {
        using (var service = new ServiceController(serviceName)) {
            if (service.Status != ServiceControllerStatus.Running) {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
    }
}
}
