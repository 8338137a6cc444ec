/*
 * Builds the app's main window and chooses its first page. The constructor creates the resource
 * loader and event log, loads the XAML, wraps MainFrame in a navigation controller, sets the icon,
 * size, position and versioned title, then calls InitializeApp. InitializeApp reads the config
 * held by Services.ConfigManager.Instance. If it is linked, the window shows the settings page and
 * enables its nav item. Otherwise it shows QRCodeGeneratorPage and waits for that page's linking
 * event. Failures are written to the Application event log under this app's source, and most
 * helpers rethrow after logging.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.Storage;
using WinRT.Interop;

namespace TurnItOffNowConfig;

public sealed partial class MainWindow : Window
{
  // Aggiungi le dichiarazioni necessarie per il metodo nativo
  [DllImport("user32.dll", SetLastError = true)]
  private static extern nint SendMessage(nint hWnd, int Msg, int wParam, nint lParam);

  [DllImport("user32.dll", SetLastError = true)]
  private static extern nint LoadImage(nint hInstance, string lpFileName, int uType, int cxDesired, int cyDesired, uint fuLoad);

  /// <summary>
  /// Win32 values: WM_SETICON takes ICON_SMALL or ICON_BIG as wParam, and LR_LOADFROMFILE with
  /// IMAGE_ICON makes LoadImage read an icon from a file path.
  /// </summary>
  private const int WM_SETICON = 0x80;
  private const int ICON_SMALL = 0;
  private const int ICON_BIG = 1;
  private const uint LR_LOADFROMFILE = 0x00000010;
  private const int IMAGE_ICON = 1;

  private bool _isLinked = false;
  /// <summary>
  /// Machine-wide location under the common application data folder, in a TurnItOffNow subfolder.
  /// </summary>
  private readonly string configFilePath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "TurnItOffNow",
    "config.json"
  );

  // Create an EventLog instance and assign its source.
  private readonly EventLog? _eventLog;
  private const string eventSourceName = "TurnItOffNowConfig";
  private const string logName = "Application";

  // Resource Loader
  readonly ResourceLoader resLoader;

  ConfigData configData;
  private readonly Version _ver; // application version

  private readonly Controllers.NavigationController _navigationController;

  public MainWindow()
  {
    try
    {
      resLoader = new ResourceLoader();
      // The event log is set up before InitializeComponent so that failures in the later steps can
      // be logged by the catch below.
      _eventLog = new EventLog();
      _eventLog.Source = eventSourceName;

      this.InitializeComponent();
      _ver = Application.Current.GetType().Assembly.GetName().Version!;

      // MainFrame exists only after InitializeComponent, so the controller must be built after it.
      _navigationController = new Controllers.NavigationController(MainFrame);

      SetWindowIcon("TurnItOffNowConfig.Resources.Logo.ico");
      // Size must be set before centering, because CenterWindowOnScreen reads appWindow.Size.
      SetWindowSize(600, 800); // Set desired size
      CenterWindowOnScreen(); // Center the window
      Title = resLoader.GetString("AppTitle") + $" {_ver.Major}.{_ver.Minor}.{_ver.Build}"; // app title
      InitializeApp(); // Initialize app
    }
    catch (Exception ex)
    {
      _eventLog!.WriteEntry("Init MainWindow Error: " + ex.Message, EventLogEntryType.Error);
      // Rethrowing makes the window construction fail after the error is logged.
      throw;
    }
  }

  /// <summary>
  /// This is async void and is not awaited by the constructor, so its exceptions are handled only
  /// by its own catch.
  /// </summary>
  private async void InitializeApp()
  {
    try
    {
      // The handler below changes this same object before calling SaveConfigAsync.
      var configData = Services.ConfigManager.Instance.ConfigData;

      if (configData.IsLinked)
      {
        // App is linked, navigate to SettingsPage
        await _navigationController.NavigateToSettingsPage();
        // TryEnqueue posts the enable onto the window's dispatcher queue rather than setting it
        // inline.
        DispatcherQueue.TryEnqueue(() =>
        {
          SettingsNavItem.IsEnabled = true;
        });
      }
      else
      {
        // Not linked, navigate to QRCodeGeneratorPage
        MainFrame.Navigate(typeof(QRCodeGeneratorPage));

        // After Navigate, Content is the page instance it created; if the cast yields null, no
        // linking handler is attached and the window stays on that page.
        var qrCodePage = MainFrame.Content as QRCodeGeneratorPage;
        if (qrCodePage != null)
        {
          // Order in the handler: set the flag, save it, enable the nav item, then navigate, so
          // the settings page opens only after the save has completed.
          qrCodePage.OnLinkingCompleted += async () =>
          {
            // Update the IsLinked flag
            configData.IsLinked = true;

            // Save the configuration asynchronously
            await Services.ConfigManager.Instance.SaveConfigAsync();

            DispatcherQueue.TryEnqueue(() =>
            {
              SettingsNavItem.IsEnabled = true;
            });

            await _navigationController.NavigateToSettingsPage();
          };
        }
      }
    }
    catch (Exception ex)
    {
      _eventLog!.WriteEntry("Init Main App Error: " + ex.Message, EventLogEntryType.Error);
    }
  }

  private void SetWindowSize(int width, int height)
  {
    try
    {
      // A null AppWindow leaves the size unchanged.
      var appWindow = GetAppWindowForCurrentWindow();
      if (appWindow != null)
      {
        appWindow.Resize(new Windows.Graphics.SizeInt32 { Width = width, Height = height });
      }
    }
    catch (Exception ex)
    {
      _eventLog!.WriteEntry("Set WindowSize Error: " + ex.Message, EventLogEntryType.Error);
      throw;
    }
  }

  private void CenterWindowOnScreen()
  {
    try
    {
      var appWindow = GetAppWindowForCurrentWindow();
      if (appWindow != null)
      {
        // DisplayAreaFallback.Primary uses the primary display when the window is on no display.
        // Example: a 1920x1040 work area and a 600x800 window give X = 660 and Y = 120.
        var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
        var centeredPosition = new Windows.Graphics.PointInt32
        {
          X = (displayArea.WorkArea.Width - appWindow.Size.Width) / 2,
          Y = (displayArea.WorkArea.Height - appWindow.Size.Height) / 2
        };

        appWindow.Move(centeredPosition);
      }
    }
    catch (Exception ex)
    {
      _eventLog!.WriteEntry("Error Set Window Centered: " + ex.Message, EventLogEntryType.Error);
      throw;
    }
  }

  private AppWindow GetAppWindowForCurrentWindow()
  {
    try
    {
      // Chain from the WinUI Window to its HWND, then to a WindowId, then to the AppWindow that
      // exposes Resize and Move.
      nint hwnd = WindowNative.GetWindowHandle(this);
      var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
      return AppWindow.GetFromWindowId(windowId);
    }
    catch (Exception ex)
    {
      _eventLog!.WriteEntry("Get App Window For Current Wnd Error: " + ex.Message, EventLogEntryType.Error);
      throw;
    }
  }

  // This method will be called when the app loads, typically in the constructor or OnLoaded
  private async Task<ConfigData> LoadConfigAsync()
  {
    try
    {
      var configHandler = new ConfigFileHandler();
      // LoadConfig runs on a thread-pool thread; on any failure a fresh ConfigData with default
      // values (IsLinked false) is returned.
      return await Task.Run(() => { return configHandler.LoadConfig(); });
    }
    catch (Exception ex)
    {
      _eventLog!.WriteEntry("Error loading config: " + ex.Message, EventLogEntryType.Error);
      return new ConfigData();
    }
  }

  private async Task EnableSettingsPageAsync()
  {
    try
    {
      // Only the enqueue is inside the try, so the dialog appears only if TryEnqueue itself
      // throws.
      DispatcherQueue.TryEnqueue(() =>
      {
        SettingsNavItem.IsEnabled = true;
      });
    }
    catch (Exception)
    {
      await ShowErrorDialog(resLoader.GetString("CommonDialogHeaderErr"), resLoader.GetString("DialogMsgErrFetchSett"));
    }
  }

  private async void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
  {
    // Items whose Tag is neither "QRCodePage" nor "SettingsPage" cause no navigation.
    if (args.SelectedItemContainer.Tag.ToString() == "QRCodePage")
    {
      try
      {
        await _navigationController.NavigateToQRCodePage();
      }
      catch (Exception ex)
      {
        _eventLog!.WriteEntry("Error navigating to QRCodePage: " + ex.Message, EventLogEntryType.Error);
        await ShowErrorDialog("Navigation Error", ex.Message);
      }
    }
    else if (args.SelectedItemContainer.Tag.ToString() == "SettingsPage")
    {
      try
      {
        await _navigationController.NavigateToSettingsPage();
      }
      catch (Exception ex)
      {
        _eventLog!.WriteEntry("Error navigating to SettingsPage: " + ex.Message, EventLogEntryType.Error);
        await ShowErrorDialog(resLoader.GetString("CommonDialogHeaderErrNavigation"), ex.Message);
      }
    }
  }

  private bool IsUserAdmin()
  {
    try
    {
      WindowsIdentity identity = WindowsIdentity.GetCurrent();
      WindowsPrincipal principal = new WindowsPrincipal(identity);
      // True only when the current token is in the built-in Administrators role.
      return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
    catch (Exception ex)
    {
      _eventLog!.WriteEntry("Check IsAdmin Error: " + ex.Message, EventLogEntryType.Error);
      throw;
    }
  }

  private void SetWindowIcon(string resourceName)
  {
    // Ottieni l'handle (HWND) della finestra corrente
    var hWnd = WindowNative.GetWindowHandle(this);

    // Carica l'icona dalla risorsa incorporata
    using (Stream iconStream = this.GetType().Assembly.GetManifestResourceStream(resourceName)!)
    {
      // Stops with a named error when the embedded resource name is not in the assembly.
      if (iconStream == null)
      {
        throw new InvalidOperationException($"Failed to find embedded icon: {resourceName}");
      }

      // Crea un file temporaneo per il path dell'icona
      string iconPath = Path.Combine(Path.GetTempPath(), "AppIcon.ico");
      // FileMode.Create overwrites any AppIcon.ico already in the temp folder, so each launch
      // writes a fresh copy.
      using (var fileStream = new FileStream(iconPath, FileMode.Create, FileAccess.Write))
      {
        iconStream.CopyTo(fileStream);
      }

      // Carica l'icona tramite LoadImage dalla libreria Windows
      var hIcon = LoadImage(IntPtr.Zero, iconPath, IMAGE_ICON, 0, 0, LR_LOADFROMFILE);

      // LoadImage returns zero on failure; with cx and cy of 0 and LR_LOADFROMFILE, the icon loads
      // at its stored size.
      if (hIcon == IntPtr.Zero)
      {
        throw new InvalidOperationException($"Failed to load icon: {iconPath}");
      }

      // Imposta l'icona per la finestra
      SendMessage(hWnd, WM_SETICON, ICON_SMALL, hIcon);
      // The same handle serves as both the small (title bar) and large (Alt+Tab) icon.
      SendMessage(hWnd, WM_SETICON, ICON_BIG, hIcon);
    }
  }

  private async Task ShowErrorDialog(string title, string message)
  {
    var dialog = new ContentDialog
    {
      Title = title,
      Content = message,
      CloseButtonText = "OK"
    };

    // A WinUI 3 ContentDialog needs a XamlRoot before ShowAsync, so the dialog borrows the window
    // content's XamlRoot.
    dialog.XamlRoot = this.Content.XamlRoot;
    await dialog.ShowAsync();
  }
}
