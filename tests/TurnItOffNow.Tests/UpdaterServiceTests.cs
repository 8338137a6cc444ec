/*
 * Runs UpdaterService inside the test process against a working folder under the fixture root.
 * TurnItOffNowService 1.0.0 is copied into that folder, registered in the fixture's services
 * folder and launched with mono-service. Each test publishes a manifest and payload.zip into the
 * folder that the fixture's server serves, runs one update check on a pool thread and waits for
 * the event-log line that ends the check. It then checks the marker files, the version in the
 * local update.xml and the service's pid from its lock file; a changed pid shows a restart.
 * Dispose stops the service and removes its lock so that the next test can launch it again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;
using TurnItOffNowUpdaterService;
using Xunit;

namespace TurnItOffNow.Tests
{
    /// <summary>
    /// The updater in a working folder laid out as the README's start command lays it out, with
    /// TurnItOffNowService installed in 'TurnItOffNow\Service', registered with the Service Control
    /// Manager stand-in and running under mono-service.
    /// </summary>
    [Collection("stand-ins")]
    public class UpdaterServiceTests : IDisposable
    {
        /// <summary>
        /// The path ServiceController builds for this exe (/tmp, the exe file name, .lock), so the
        /// tests and the updater's Status, Start and Stop read the same pid.
        /// </summary>
        const string ServiceLock = "/tmp/TurnItOffNowService.exe.lock";
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The updater's local manifest; LocalVersion reads its version back.
        /// </summary>
        static readonly string LocalUpdateXml = Path.Combine(Output, "update.xml");
        readonly StandIns standIns;
        readonly string workFolder;
        /// <summary>
        /// The constructor changes the process-wide current directory, and Dispose restores it.
        /// </summary>
        readonly string previousFolder = Directory.GetCurrentDirectory();
        readonly UpdaterService updater = new UpdaterService();

        public UpdaterServiceTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.Reset();
            // Mono's file event log numbers the entries of a log by its files, so two processes that
            // write at once can take the same number and one entry replaces the other. The updater's
            // entries go to a log of their own, apart from those of the service that it restarts.
            EventLog.CreateEventSource("TurnItOffNowUpdaterService", "TurnItOffNowUpdater");
            // Temp folders left from an earlier run are removed, so finding none afterwards shows
            // that this run cleaned up.
            foreach (string temp in new[] { "TurnItOffNowUpdate", "TurnItOffNowBackup" })
            {
                if (Directory.Exists(Path.Combine(Path.GetTempPath(), temp))) Directory.Delete(Path.Combine(Path.GetTempPath(), temp), true);
            }
            workFolder = Path.Combine(standIns.Root, "updater");
            // On Linux the backslash is part of a folder name, not a separator, so this makes one
            // folder literally named TurnItOffNow\Config, as ServiceFolder and ConfigFolder name
            // it.
            Directory.CreateDirectory(Path.Combine(workFolder, @"TurnItOffNow\Config"));
            // Relative paths resolve against workFolder from here on.
            Directory.SetCurrentDirectory(workFolder);
            // Every test starts with a local version of 1.0.0.
            new XDocument(new XElement("Manifest", new XAttribute("version", "1.0.0"))).Save(LocalUpdateXml);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousFolder);
            // The pid is 0 when no lock is left; IsRunning(0) is false, so the wait ends at once.
            int pid = ServicePid();
            if (pid > 0) Process.Start("kill", "-TERM " + pid).WaitForExit();
            StandIns.WaitFor(() => !IsRunning(pid), "TurnItOffNowService to stop");
            // The next test launches mono-service directly, so the lock file is removed here.
            File.Delete(ServiceLock);
            updater.Dispose();
        }

        string ServiceFolder => Path.Combine(workFolder, @"TurnItOffNow\Service");
        string ConfigFolder => Path.Combine(workFolder, @"TurnItOffNow\Config");

        /// <summary>
        /// 0 when the lock file is missing or holds no number.
        /// </summary>
        static int ServicePid() => File.Exists(ServiceLock) && int.TryParse(File.ReadAllText(ServiceLock).Trim(), out int pid) ? pid : 0;

        /// <summary>
        /// A pid whose stat line shows state Z has exited and counts as not running.
        /// </summary>
        static bool IsRunning(int pid) => pid > 0 && File.Exists($"/proc/{pid}/stat") && !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z ");

        /// <summary>Installs version 1.0.0 of the service and starts it, as the start command does.</summary>
        int InstallAndStartService()
        {
            Directory.CreateDirectory(ServiceFolder);
            foreach (string file in new[] { "TurnItOffNowService.exe", "TurnItOffNowService.exe.config", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(Output, file), Path.Combine(ServiceFolder, file), true);
            }
            // Marker files with the installed version: an update overwrites them and a rollback
            // brings them back.
            File.WriteAllText(Path.Combine(ServiceFolder, "version.txt"), "1.0.0");
            File.WriteAllText(Path.Combine(ConfigFolder, "settings.txt"), "1.0.0");
            string exe = Path.Combine(ServiceFolder, "TurnItOffNowService.exe");
            // Registers the service as ServiceController expects it: a file named after the
            // service that holds the exe's full path.
            File.WriteAllText(Path.Combine(standIns.State, "services", "TurnItOffNowService"), exe);
            Process.Start(new ProcessStartInfo("mono-service", $"\"-d:{ServiceFolder}\" \"{exe}\"") { UseShellExecute = false }).WaitForExit();
            // The launcher exiting is not enough; the test waits for the service's own start entry
            // before it reads the pid.
            StandIns.WaitFor(() => standIns.EventLog().Contains("TurnItOffNowService started successfully."), "TurnItOffNowService to start");
            return ServicePid();
        }

        /// <summary>Serves a manifest of the version and its payload with the given folders.</summary>
        void Publish(string version, params string[] folders)
        {
            // Each named folder gets the service exe and a marker holding the new version:
            // version.txt under Service, settings.txt under any other folder.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(standIns.Files, "payload.zip"), ZipArchiveMode.Create))
            {
                foreach (string folder in folders)
                {
                    zip.CreateEntryFromFile(Path.Combine(Output, "TurnItOffNowService.exe"), folder + "/TurnItOffNowService.exe");
                    using (var writer = new StreamWriter(zip.CreateEntry(folder + (folder == "Service" ? "/version.txt" : "/settings.txt")).Open())) writer.Write(version);
                }
            }
            // BaseUri points at the fixture's server, which serves the Files folder where
            // payload.zip was written.
            new XDocument(new XElement("Manifest", new XAttribute("version", version),
                new XElement("CheckInterval", "900"),
                new XElement("BaseUri", $"http://127.0.0.1:{StandIns.Port}/"),
                new XElement("Payload", "payload.zip"),
                new XElement("SecurityToken", "token"))).Save(Path.Combine(standIns.Files, "update.xml"));
        }

        void CheckForUpdates(string outcome)
        {
            // On a pool thread, as the timer calls it, so that its awaits do not wait for the test's thread.
            System.Threading.ThreadPool.QueueUserWorkItem(state => typeof(UpdaterService).GetMethod("CheckForUpdates", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(updater, new[] { state }));
            // Waits up to 60 seconds for the line that marks the check's outcome.
            StandIns.WaitFor(() => standIns.EventLog().Contains(outcome), outcome, 60);
        }

        static string LocalVersion() => XDocument.Load(LocalUpdateXml).Root.Attribute("version").Value;

        [Fact]
        public void StartLogsThatTheUpdaterStarted()
        {
            // The empty string[] is wrapped so that it arrives as OnStart's single parameter.
            typeof(UpdaterService).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(updater, new object[] { new string[0] });
            // The first check starts at once; with no manifest served it ends in this error.
            StandIns.WaitFor(() => standIns.EventLog().Contains("Error during update check"), "the first update check");
            typeof(UpdaterService).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(updater, null);

            Assert.Contains("TurnItOffNowUpdaterService started.", standIns.EventLog());
        }

        [Fact]
        public void NewerVersionReplacesTheFilesAndRestartsTheService()
        {
            int before = InstallAndStartService();
            Publish("1.2.0", "Service", "Config");

            CheckForUpdates("Local update.xml updated to version: 1.2.0");

            Assert.Contains("Update to version 1.2.0 completed successfully.", standIns.EventLog());
            Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(ServiceFolder, "version.txt")));
            Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(ConfigFolder, "settings.txt")));
            Assert.Equal("1.2.0", LocalVersion());
            Assert.True(IsRunning(ServicePid()));
            // A new pid shows that the service was restarted.
            Assert.NotEqual(before, ServicePid());
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "TurnItOffNowUpdate")));
        }

        [Fact]
        public void EqualVersionChangesNothing()
        {
            int before = InstallAndStartService();
            Publish("1.0.0", "Service", "Config");

            CheckForUpdates("No update available. Current version: 1.0.0. Manifest version: 1.0.0.");

            Assert.DoesNotContain("Newer version detected", standIns.EventLog());
            // Same pid: the service was not restarted.
            Assert.Equal(before, ServicePid());
            Assert.Equal("1.0.0", LocalVersion());
        }

        [Fact]
        public void FailedUpdateRestoresTheBackupAndStartsTheServiceAgain()
        {
            int before = InstallAndStartService();
            // Only the Service folder is published, and this test expects the update to fail and
            // roll back.
            Publish("2.0.0", "Service");

            CheckForUpdates("Rollback to previous version completed successfully.");

            Assert.Contains("Update failed:", standIns.EventLog());
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(ServiceFolder, "version.txt")));
            Assert.True(IsRunning(ServicePid()));
            // After the restore the service runs under a new pid, and the local version stays
            // 1.0.0.
            Assert.NotEqual(before, ServicePid());
            Assert.Equal("1.0.0", LocalVersion());
        }
    }
}
