/*
 * Downloads the update manifest XML over HTTP and maps its root version attribute and its
 * CheckInterval, BaseUri, Payload and SecurityToken elements into an UpdateManifest. It also
 * downloads the payload file to disk on its own. LoadManifestAsync and LoadManifest share
 * DownloadManifestAsync and differ only in awaiting it or blocking on it. Failures are rethrown as
 * a plain Exception whose message carries the inner message, and download failures are also
 * written to the event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using TurnItOffNowUpdaterService.Models;

namespace TurnItOffNowUpdaterService.Services {

public class ManifestLoader {
    private readonly EventLog _eventLog;
    private const string eventSourceName = "TurnItOffNowUpdaterService";
    private const string logName = "Application";

    public ManifestLoader() {
        _eventLog = new EventLog { Source = eventSourceName }; // Initialisiere _eventLog
    }
    public async Task<UpdateManifest> LoadManifestAsync(string manifestUrl) {
        try {
            // Manifest herunterladen und XML parsen
            var xmlContent = await DownloadManifestAsync(manifestUrl);
            // Missing elements become null rather than errors, so only malformed XML throws here.
            // CheckInterval falls back to UpdaterService.DefaultCheckInterval when it is absent or
            // not a number; otherwise a value of 60 becomes 60000.
            var xdoc = XDocument.Parse(xmlContent);

            // Manifest in ein C#-Objekt konvertieren
            var manifest = new UpdateManifest {
                Version = xdoc.Root?.Attribute("version")?.Value,
                CheckInterval = int.TryParse(xdoc.Root?.Element("CheckInterval")?.Value, out int interval) ? interval * 1000 : UpdaterService.DefaultCheckInterval, // Zeit in ms
                BaseUri = xdoc.Root?.Element("BaseUri")?.Value,
                Payload = xdoc.Root?.Element("Payload")?.Value,
                SecurityToken = xdoc.Root?.Element("SecurityToken")?.Value
            };

            return manifest;
        } catch (Exception ex) {
            throw new Exception($"Failed to load or parse the update manifest: {ex.Message} {ex.InnerException?.Message}");
        }
    }
    /// <summary>
    /// Blocks on the asynchronous download through Result, so a download failure arrives wrapped in
    /// an AggregateException, and its message and inner message go into the rethrown text.
    /// </summary>
    public UpdateManifest LoadManifest(string manifestUrl) {
        try {
            // Manifest herunterladen und XML parsen
            var xmlContent = DownloadManifestAsync(manifestUrl).Result;
            var xdoc = XDocument.Parse(xmlContent);

            // Manifest in ein C#-Objekt konvertieren
            var manifest = new UpdateManifest {
                Version = xdoc.Root?.Attribute("version")?.Value,
                CheckInterval = int.TryParse(xdoc.Root?.Element("CheckInterval")?.Value, out int interval) ? interval * 1000 : UpdaterService.DefaultCheckInterval, // Zeit in ms
                BaseUri = xdoc.Root?.Element("BaseUri")?.Value,
                Payload = xdoc.Root?.Element("Payload")?.Value,
                SecurityToken = xdoc.Root?.Element("SecurityToken")?.Value
            };

            return manifest;
        } catch (Exception ex) {
            throw new Exception($"Failed to load or parse the update manifest: {ex.Message} {ex.InnerException?.Message}");
        }
    }



    /// <summary>
    /// A new HttpClient is created and disposed on each call. A non-success status throws from
    /// EnsureSuccessStatusCode before the body is read.
    /// </summary>
    private async Task<string> DownloadManifestAsync(string url) {
        try {
            using (var client = new HttpClient()) {
                _eventLog.WriteEntry($"Begin HTTPClient", EventLogEntryType.Information);
                var response = await client.GetAsync(url);
                _eventLog.WriteEntry($"HTTPClient completed", EventLogEntryType.Information);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        } catch (Exception ex) {
            _eventLog.WriteEntry($"{ex.Message} {ex.InnerException?.Message ?? "NoInner"}", EventLogEntryType.Information);
            throw new Exception($"Failed to download the update manifest from {url}: {ex.Message}");
        }
    }

    /// <summary>
    /// Joins baseUri and payloadFileName with Path.Combine and blocks until the whole response body
    /// is written to localFilePath.
    /// </summary>
    public void DownloadUpdate(string baseUri, string payloadFileName, string localFilePath) {
        try {
            var fileUrl = Path.Combine(baseUri, payloadFileName);

            using (var client = new HttpClient()) {
                var response = client.GetAsync(fileUrl).Result;
                response.EnsureSuccessStatusCode();

                // FileMode.Create truncates any existing file at localFilePath, and FileShare.None
                // keeps other readers out until the copy completes.
                using (var fileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    response.Content.CopyToAsync(fileStream).Wait();
                }
            }
        } catch (Exception ex) {
            throw new Exception($"Failed to download update payload: {ex.Message}");
        }
    }

}
}
