/*
 * Stops and starts Windows services by name, waiting up to 20 seconds for each to reach its target
 * state and rewrapping any failure in a plain Exception that names the service.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace TurnItOffNowConfig.Services
{
    internal static class ServiceManager
    {
        public static void StopService(string serviceName)
        {
            try
            {
                using var serviceController = new ServiceController(serviceName);
                // An already stopped service is left alone, so no stop request is sent and
                // shutdown /a does not run.
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    serviceController.Stop();
                    // WaitForStatus throws a timeout exception if the service is not stopped
                    // within 20 seconds; the catch below rewraps it and shutdown /a is skipped.
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    // Cancel Shutdown
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "shutdown",
                        Arguments = "/a",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // shutdown /a aborts a pending shutdown the service may have scheduled; the
                    // process is not awaited, its exit code is not checked and its handle is
                    // released at once.
                    Process.Start(startInfo)?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Only the inner message is kept; the original exception type and stack trace are
                // not attached.
                throw new Exception($"Failed to stop service '{serviceName}': {ex.Message}");
            }
        }

        public static void StartService(string serviceName)
        {
            try
            {
                using var serviceController = new ServiceController(serviceName);
                if (serviceController.Status != ServiceControllerStatus.Running)
                {
                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to start service '{serviceName}': {ex.Message}");
            }
        }
    }
}
