using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TurnItOffNow.Tests
{
    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }

    /// <summary>
    /// The stand-ins of stubs/ as the README's start command brings them up: the settings API and
    /// update server on 127.0.0.1:18481 (the address in this project's App.config), the shutdown
    /// script first on PATH, the session table in STUB_STATE and the event log written to files.
    /// The README's test command puts the WTS library on LD_LIBRARY_PATH.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public const int Port = 18481;
        public static readonly string ConfigDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TurnItOffNow");

        public readonly string Stubs;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "turnitoffnow-tests-" + Guid.NewGuid().ToString("N"));
        public string State => Path.Combine(Root, "state");
        public string EventLogFolder => Path.Combine(Root, "eventlog");
        public string Answers => Path.Combine(Root, "api");
        public string Files => Path.Combine(Root, "files");
        readonly Process server;

        public StandIns()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            Stubs = Path.Combine(dir, "stubs");

            Environment.SetEnvironmentVariable("STUB_STATE", State);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Reset();

            server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Stubs, "settings_api.py")}\" {Port} \"{Answers}\" \"{Files}\"") { UseShellExecute = false });
            WaitFor(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } }, "the stand-in server to listen");
        }

        /// <summary>Empties the stand-ins' state, the event log and the service's config folder.</summary>
        public void Reset()
        {
            foreach (string folder in new[] { State, EventLogFolder, Answers, Files, ConfigDirectory })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            foreach (string folder in new[] { Path.Combine(State, "services"), EventLogFolder, Answers, Files }) Directory.CreateDirectory(folder);
        }

        public string EventLog() =>
            string.Join("\n", Directory.GetFiles(EventLogFolder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));

        public string StateFile(string name) =>
            File.Exists(Path.Combine(State, name)) ? File.ReadAllText(Path.Combine(State, name)) : "";

        /// <summary>What the settings API answers for a pairing code (the phone's side).</summary>
        public void Answer(string qrCode, string json) => File.WriteAllText(Path.Combine(Answers, qrCode + ".json"), json);

        /// <summary>Writes the session table: a line a session "id state logon-time station".</summary>
        public void Sessions(params string[] lines) => File.WriteAllLines(Path.Combine(State, "sessions"), lines);

        public static long UnixTime(DateTime time) => new DateTimeOffset(time).ToUnixTimeSeconds();

        /// <summary>
        /// Writes config.enc as the config app writes it after pairing: System.Text.Json property
        /// names, no timestamps, encrypted with the DPAPI-protected key that the service made.
        /// </summary>
        public static void WriteConfigAsTheAppDoes(string json)
        {
            byte[] key = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(ConfigDirectory, "config.key")), null, DataProtectionScope.LocalMachine);
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                File.WriteAllBytes(Path.Combine(ConfigDirectory, "config.iv"), aes.IV);
                byte[] plain = Encoding.UTF8.GetBytes(json);
                File.WriteAllBytes(Path.Combine(ConfigDirectory, "config.enc"), aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>A copy of sleep under a name that only the calling test uses.</summary>
        public Process StartProcessNamed(string name)
        {
            string path = Path.Combine(Root, "bin", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy("/bin/sleep", path, true);
            return Process.Start(new ProcessStartInfo(path, "600") { UseShellExecute = false });
        }

        public void Dispose()
        {
            if (!server.HasExited) server.Kill();
            Directory.Delete(Root, true);
        }
    }
}
