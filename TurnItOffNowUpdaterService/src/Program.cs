/*
 * Registers the updater for installer tools as an automatically starting Windows service under
 * LocalSystem. At process start it makes sure the event log source exists, then hands control to
 * the service dispatcher.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using TurnItOffNowUpdaterService;

/// <summary>
/// RunInstaller(true) lets installer tools such as InstallUtil find this class, and the ServiceName
/// here matches the one UpdaterService sets.
/// </summary>
[RunInstaller(true)]
public class ProjectInstaller : System.Configuration.Install.Installer
{
    public ProjectInstaller()
    {
        var serviceInstaller = new ServiceInstaller
        {
            ServiceName = "TurnItOffNowUpdaterService",
            DisplayName = "Turn It Off Now Updater Service",
            Description = "This Service fetch the Updates for TurnItOffNow",
            StartType = ServiceStartMode.Automatic
        };

        var processInstaller = new ServiceProcessInstaller
        {
            Account = ServiceAccount.LocalSystem
        };

        Installers.Add(serviceInstaller);
        Installers.Add(processInstaller);
    }
}

namespace TurnItOffNowUpdaterService
{
    static class Program
    {
        static void Main()
        {
            // Every other class writes entries under this source name, so the source must exist
            // before the service starts.
            if (!System.Diagnostics.EventLog.SourceExists("TurnItOffNowUpdaterService"))
            {
                System.Diagnostics.EventLog.CreateEventSource("TurnItOffNowUpdaterService", "Application");
                Console.WriteLine("Event Source 'TurnItOffNowUpdaterService' created in the 'Application' log.");
            }
            ServiceBase.Run(new ServiceBase[]
            {
                new UpdaterService()
            });
        }
    }
}
