/*
 * Registers the two event sources the service writes to in the Application log, then hands the
 * service to the Service Control Manager.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace TurnItOffNowService
{
    static class Program
    {
        static void Main()
        {
            // Ensure the event source exists
            if (!EventLog.SourceExists("TurnItOffNowService"))
            {
                // Creating a source needs administrative rights, which the LocalSystem account set
                // by the installer has.
                EventLog.CreateEventSource("TurnItOffNowService", "Application");
            }

            if (!EventLog.SourceExists("TurnItOffNowConfig"))
            {
                EventLog.CreateEventSource("TurnItOffNowConfig", "Application");
            }

            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new TurnItOffNowService()
            };

            ServiceBase.Run(ServicesToRun);
        }
    }
}
