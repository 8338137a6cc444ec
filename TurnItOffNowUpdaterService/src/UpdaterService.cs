/*
 * Runs as the updater Windows service, where a timer fires CheckForUpdates at once on start and
 * then periodically. Each check reads the installed version from update.xml beside the executable,
 * loads the remote manifest and adopts its check interval. When the manifest version is higher,
 * the check hands the manifest to UpdateManager and records the new version in update.xml only if
 * the update succeeds. Errors in a check are logged, not thrown, so the timer keeps running.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Linq;
using TurnItOffNowUpdaterService.Services;

namespace TurnItOffNowUpdaterService {
public class UpdaterService : ServiceBase {
    private Timer _updateTimer;
    /// <summary>
    /// Used until a successful check replaces the timer period, and used by ManifestLoader when the
    /// manifest gives no valid CheckInterval.
    /// </summary>
    internal const int DefaultCheckInterval = 900000; // 15 Minuten in Millisekunden
    private readonly EventLog _eventLog;
    /// <summary>
    /// Read once from the app settings when the class is first used; it is null if the ManifestUrl
    /// key is absent.
    /// </summary>
    private static readonly string _manifestUrl = System.Configuration.ConfigurationManager.AppSettings["ManifestUrl"];
    private const string eventSourceName = "TurnItOffNowUpdaterService";
    private System.ComponentModel.IContainer components;

    public UpdaterService() {
        InitializeComponent();

        // Initialisiere den EventLog
        _eventLog = new EventLog { Source = eventSourceName };
    }

    protected override void OnStart(string[] args) {
        try {
            _eventLog.WriteEntry("TurnItOffNowUpdaterService started.", EventLogEntryType.Information);

            // Timer zum Prüfen auf Updates einrichten
            _updateTimer = new Timer(CheckForUpdates, null, 0, DefaultCheckInterval);
        } catch (Exception ex) {
            _eventLog.WriteEntry($"Service failed to start: {ex.Message}", EventLogEntryType.Error);
            Stop();  // Dienst sicher stoppen, falls ein Fehler auftritt
        }
    }

    protected override void OnStop() {
        try {
            // Disposing stops further callbacks, but a check that is already running carries on.
            _updateTimer?.Dispose();
            _eventLog.WriteEntry("TurnItOffNowUpdaterService stopped.", EventLogEntryType.Information);
        } catch (Exception ex) {
            _eventLog.WriteEntry($"Service failed to stop gracefully: {ex.Message}", EventLogEntryType.Error);
        }
    }

    /// <summary>
    /// This method is async void, so an exception escaping it would be rethrown on the thread pool;
    /// that is why the whole body sits inside try/catch.
    /// </summary>
    private async void CheckForUpdates(object state) {
        try {
            // Lese die lokale Version aus der update.xml, falls vorhanden
            var localVersion = GetLocalVersionFromUpdateXml();
            var currentVersion = localVersion ?? string.Empty;

            // Lade das Manifest
            var manifestLoader = new ManifestLoader();
            var manifest = await manifestLoader.LoadManifestAsync(_manifestUrl);

            // Wenn das Manifest nicht geladen werden konnte oder ungültig ist
            if (manifest == null || string.IsNullOrEmpty(currentVersion)) {
                _eventLog.WriteEntry("Manifest could not be loaded or does not exist. Skipping update check.", EventLogEntryType.Warning);
                return;
            }

            // Das Prüfintervall aus dem Manifest übernehmen
            _updateTimer?.Change(manifest.CheckInterval, manifest.CheckInterval);

            if (IsNewerVersion(manifest.Version, currentVersion)) {
                // Update gefunden, starte den Update-Prozess
                _eventLog.WriteEntry($"Newer version detected: {manifest.Version}. Current version: {currentVersion}. Starting update.", EventLogEntryType.Information);
                var updateManager = new UpdateManager();
                // Speichere die neue Version in der update.xml, falls der Update-Prozess erfolgreich war
                if (updateManager.PerformUpdate(manifest)) {
                    SaveLocalVersionToUpdateXml(manifest.Version);
                }
            } else {
                // Kein Update verfügbar
                _eventLog.WriteEntry($"No update available. Current version: {currentVersion}. Manifest version: {manifest.Version}.", EventLogEntryType.Information);
            }
        } catch (Exception ex) {
            _eventLog.WriteEntry($"Error during update check: {ex.Message}", EventLogEntryType.Error);
        }
    }


    /// <summary>
    /// Compares dot-separated numeric parts from left to right and treats missing parts as 0. For
    /// "1.2.1" against "1.2", 1 &gt; 0 gives true; for "1.2" against "1.10", 2 &lt; 10 gives false.
    /// A null manifest version or a non-numeric part throws, and the method then returns false.
    /// </summary>
    private bool IsNewerVersion(string manifestVersion, string currentVersion) {
        try {
            var manifestParts = manifestVersion.Split('.');
            var currentParts = currentVersion.Split('.');

            for (int i = 0; i < Math.Max(manifestParts.Length, currentParts.Length); i++) {
                int manifestPart = i < manifestParts.Length ? int.Parse(manifestParts[i]) : 0;
                int currentPart = i < currentParts.Length ? int.Parse(currentParts[i]) : 0;

                if (manifestPart > currentPart) return true;
                if (manifestPart < currentPart) return false;
            }
            return false; // Versions sind gleich
        } catch {
            _eventLog.WriteEntry("Error comparing versions. Assuming no update is available.", EventLogEntryType.Warning);
            return false; // Im Fehlerfall keine Aktualisierung vornehmen
        }
    }


    /// <summary>
    /// Returns the version attribute on the root element of update.xml in the service's base
    /// directory. It returns null when the file is missing, the attribute is missing or parsing
    /// fails, and logs each case as a warning.
    /// </summary>
    private string GetLocalVersionFromUpdateXml() {
        try {
            // Update.xml liegt im Verzeichnis des Dienstes
            var updateXmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.xml");

            if (!File.Exists(updateXmlPath)) {
                _eventLog.WriteEntry("Local update.xml file not found. Using fallback version.", EventLogEntryType.Warning);
                return null; // Rückgabe, wenn die Datei nicht existiert
            }

            var doc = XDocument.Load(updateXmlPath);
            var version = doc.Root?.Attribute("version")?.Value;

            if (string.IsNullOrEmpty(version)) {
                _eventLog.WriteEntry("Version attribute missing in local update.xml. Using fallback version.", EventLogEntryType.Warning);
                return null; // Rückgabe, wenn die Version fehlt
            }

            return version;
        } catch (Exception ex) {
            _eventLog.WriteEntry($"Failed to read local update.xml: {ex.Message}. Using fallback version.", EventLogEntryType.Warning);
            return null; // Rückgabe im Fehlerfall
        }
    }


    /// <summary>
    /// Rewrites update.xml from scratch with only a Manifest root carrying the version attribute,
    /// which is the shape GetLocalVersionFromUpdateXml reads, so any other content in the file is
    /// lost. A failed save is only logged, so the next check compares against the old version
    /// again.
    /// </summary>
    private void SaveLocalVersionToUpdateXml(string version) {
        try {
            // Update-Xml liegt im Verzeichnis des Dienstes
            var updateXmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.xml");

            // Erstelle oder aktualisiere die XML-Datei mit der neuen Version
            var doc = new XDocument(
                new XElement("Manifest",
                    new XAttribute("version", version)
                )
            );

            doc.Save(updateXmlPath);
            _eventLog.WriteEntry($"Local update.xml updated to version: {version}", EventLogEntryType.Information);
        } catch (Exception ex) {
            _eventLog.WriteEntry($"Failed to save local update.xml: {ex.Message}", EventLogEntryType.Error);
        }
    }



    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        components = new System.ComponentModel.Container();
        ServiceName = eventSourceName;
    }
}
}
