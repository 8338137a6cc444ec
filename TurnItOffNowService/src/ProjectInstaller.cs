using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

/// <summary>
/// Runs under installutil; adding the service installer before the process installer is the order
/// used here, and the process installer supplies the LocalSystem account the service needs for
/// session and shutdown control.
/// </summary>
[RunInstaller(true)]
public class ProjectInstaller : Installer
{
    public ProjectInstaller()
    {
        var serviceProcessInstaller = new ServiceProcessInstaller
        {
            Account = ServiceAccount.LocalSystem // Set this to match your service account
        };

        var serviceInstaller = new ServiceInstaller
        {
            ServiceName = "TurnItOffNowService", // The name of your service
            DisplayName = "Turn It Off Now Update Service", // Display name in service manager
            Description = "ParentalControl Service. This Service fetch the Settings from the Mobile App and enforce the Rules to the Computer", // Optional
            StartType = ServiceStartMode.Automatic // Start type for the service
        };

        Installers.Add(serviceInstaller);
        Installers.Add(serviceProcessInstaller);
    }
}
