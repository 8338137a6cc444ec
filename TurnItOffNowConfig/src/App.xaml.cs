using Microsoft.UI.Xaml;
using System;
using System.IO;

#nullable enable

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace TurnItOffNowConfig
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held in a field so the main window stays referenced after OnLaunched returns.
        /// </summary>
        private Window? m_window;

        /// <summary>
        /// Initializes the singleton application object. This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            // Set the base directory for WinAppSDK runtime discovery
            System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            
            // Runs after the runtime base directory is set, so the runtime is located next to the
            // app binaries.
            this.InitializeComponent();
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // Window creation and activation share one try so a failure in either is logged before
            // the app exits.
            try
            {
                m_window = new MainWindow();
                m_window.Activate();
            }
            catch (Exception ex)
            {
                // Log startup failure for diagnostics
                File.WriteAllText("error.log", ex.ToString());
                // The bare throw rethrows the same exception, so startup still fails after the log
                // is written.
                throw; // Keep as is to preserve stack trace
            }
        }
    }
}
