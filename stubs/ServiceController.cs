// Stand-in for the Service Control Manager (System.ServiceProcess.ServiceController), compiled into
// TurnItOffNowUpdaterService off Windows only, where Mono's ServiceController throws
// NotImplementedException. It holds just the members that UpdateManager calls and controls services
// that run under mono-service. A service is registered, as installutil registers one with Windows,
// by a file $STUB_STATE/services/<service name> holding the full path of its exe. The service is
// Running while the pid in its mono-service lock file (/tmp/<exe file name>.lock) is alive.
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        readonly string exePath;
        readonly string lockFilePath;

        public ServiceController(string name)
        {
            string registration = Path.Combine(Environment.GetEnvironmentVariable("STUB_STATE") ?? ".", "services", name);
            if (!File.Exists(registration))
                throw new InvalidOperationException($"Service {name} was not found on computer '.'.");
            exePath = File.ReadAllText(registration).Trim();
            lockFilePath = Path.Combine("/tmp", Path.GetFileName(exePath) + ".lock");
        }

        public ServiceControllerStatus Status => IsAlive(ReadPid()) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
                throw new InvalidOperationException("An instance of the service is already running.");
            // mono-service refuses to start while the lock file of a process that died is left.
            File.Delete(lockFilePath);
            Run("mono-service", $"\"-d:{Path.GetDirectoryName(exePath)}\" \"{exePath}\"");
        }

        /// <summary>SIGTERM makes mono-service run the service's OnStop before it exits.</summary>
        public void Stop()
        {
            int pid = ReadPid();
            if (!IsAlive(pid))
                throw new InvalidOperationException("The service has not been started.");
            Run("kill", $"-TERM {pid}");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > deadline)
                    throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(200);
            }
        }

        public void Dispose() { }

        int ReadPid()
        {
            try { return int.Parse(File.ReadAllText(lockFilePath).Trim()); }
            catch (IOException) { return 0; }
            catch (FormatException) { return 0; }
        }

        // A process that has exited but is not yet reaped shows state Z in /proc/<pid>/stat.
        static bool IsAlive(int pid)
        {
            string stat = $"/proc/{pid}/stat";
            if (pid <= 0 || !File.Exists(stat)) return false;
            string text = File.ReadAllText(stat);
            return text.Substring(text.LastIndexOf(')') + 2, 1) != "Z";
        }

        static void Run(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{fileName} {arguments} exited with {process.ExitCode}.");
            }
        }
    }
}
