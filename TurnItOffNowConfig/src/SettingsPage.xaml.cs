/*
 * A WinUI settings page that shows and edits the shared config held by ConfigManager.Instance: the
 * blocked and shutdown flags, a list of schedules, and start and stop controls for the
 * TurnItOffNowService Windows service. The constructor fills the controls from the local config
 * and reads the service status and admin flag. Each navigation to the page then fetches settings
 * from a remote endpoint keyed by the config's QR code, and the returned values are applied on the
 * UI thread through DispatcherQueue. The checkbox and schedule handlers write changes back into
 * ConfigData and persist them with SaveConfigAsync. Errors are written to the event log through
 * _eventLog, and user-facing problems are shown in a ContentDialog.
 */
using CommunityToolkit.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;

using TurnItOffNowConfig.Services;
using System.Diagnostics;

namespace TurnItOffNowConfig
{
    public sealed partial class SettingsPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Event source attached to every entry this page writes through _eventLog.
        /// </summary>
        private const string eventSourceName = "TurnItOffNowConfig";
        private const string logName = "Application";
        readonly EventLog _eventLog;

        /// <summary>
        /// Base URL read from the "ApiEndpoint" resource; "/get_settings.php" is appended to it
        /// when fetching.
        /// </summary>
        readonly string ApiEndpoint;

        /// <summary>
        /// The setter raises no change notification, so UpdateServiceStatus calls OnPropertyChanged
        /// itself after assigning this.
        /// </summary>
        public string TurnItOffNowServiceStatus { get; set; } = "Unknown";
        /// <summary>
        /// Working list whose order matches ScheduleList's items one for one; it starts empty so it
        /// is not null when the config holds no schedules.
        /// </summary>
        private List<Schedule> Schedules = new List<Schedule>();

        public ConfigData _configData;

        private readonly Microsoft.Windows.ApplicationModel.Resources.ResourceLoader resLoader;


        public SettingsPage()
        {
            // Must be created before ApiEndpoint is read and before UpdateServiceStatus looks up
            // its status strings.
            resLoader = new Microsoft.Windows.ApplicationModel.Resources.ResourceLoader();
            ApiEndpoint = resLoader.GetString("ApiEndpoint");
            
            _eventLog = new EventLog
            {
                Source = eventSourceName
            };

            // Bindings resolve against this page, so IsUserAdmin, TurnItOffNowServiceStatus and
            // ConfigData are the bindable sources.
            DataContext = this;

            // Named controls such as IsBlockedCheckbox and ScheduleList are only usable after this
            // call.
            this.InitializeComponent();

            // Initial values come from the local config; FetchSettingsAsync may overwrite them
            // later with server values.
            IsBlockedCheckbox.IsChecked = ConfigManager.Instance.ConfigData.IsBlocked;
            IsShutdownCheckbox.IsChecked = ConfigManager.Instance.ConfigData.IsShutdown;
            // When the config has a list, this is the same List object, so Add and Delete change
            // ConfigData.Schedules in place.
            Schedules = ConfigManager.Instance.ConfigData.Schedules ?? Schedules;
            UpdateScheduleList();

            UpdateServiceStatus();
            AdjustUIBasedOnUserRole(); // Adjust the UI based on the user role
        }

        /// <summary>
        /// Sends a GET request and applies only the keys "isBlocked", "isShutdown" and "schedule"
        /// that have the expected JSON kind; absent or mistyped keys leave the current values
        /// unchanged.
        /// </summary>
        public async Task FetchSettingsAsync()
        {
            try
            {
                // With no config there is no QR code to query, so no request is made.
                if (ConfigData == null) return;

                using (var client = new HttpClient())
                {
                    // call Get
                    var response = await client.GetAsync($"{ApiEndpoint}/get_settings.php?qr_code={ConfigData.QrCode}");

                    // A 404, for example, throws "Failed to fetch settings. Status: NotFound",
                    // which the catch below logs and rethrows.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"Failed to fetch settings. Status: {response.StatusCode}");
                    }

                    string json = await response.Content.ReadAsStringAsync();

                    // Deserialize the JSON response into a dictionary
                    var dict = JsonSerializer.Deserialize(json, ConfigSerializationContext.Default.DictionaryStringJsonElement);

                    // Update UI elements based on the response data
                    if (dict != null)
                    {
                        // update IsBlocked
                        if (dict.TryGetValue("isBlocked", out var isBlockedElement) && (isBlockedElement.ValueKind == JsonValueKind.True || isBlockedElement.ValueKind == JsonValueKind.False))
                        {
                            // GetBoolean is safe here because the kind was checked; a string such
                            // as "true" is skipped instead.
                            bool isBlocked = isBlockedElement.GetBoolean();
                            // The control is updated through the page's dispatcher queue rather
                            // than directly from this method.
                            DispatcherQueue.TryEnqueue(() => IsBlockedCheckbox.IsChecked = isBlocked);
                        }

                        // update IsShutdown
                        if (dict.TryGetValue("isShutdown", out var isShutdownElement) && (isShutdownElement.ValueKind == JsonValueKind.True || isShutdownElement.ValueKind == JsonValueKind.False))
                        {
                            bool isShutdown = isShutdownElement.GetBoolean();
                            DispatcherQueue.TryEnqueue(() => IsShutdownCheckbox.IsChecked = isShutdown);
                        }

                        // update schedule
                        if (dict.TryGetValue("schedule", out var scheduleElement) && scheduleElement.ValueKind == JsonValueKind.Array)
                        {
                            // The array element is turned back into text and deserialized as a
                            // list of Schedule; a null result becomes an empty list below.
                            var schedules = JsonSerializer.Deserialize(scheduleElement.ToString(), ConfigSerializationContext.Default.ListSchedule);

                            // The fetched list becomes the page's Schedules, the list shown and the
                            // one Add and Delete change and save as ConfigManager's Schedules.
                            DispatcherQueue.TryEnqueue(() =>
                            {
                                // From here, Schedules is a different object from
                                // ConfigData.Schedules until Add or Delete assigns it back.
                                Schedules = schedules ?? new List<Schedule>();
                                UpdateScheduleList();
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrown after logging; OnNavigatedTo catches and discards it.
                _eventLog.WriteEntry("Error: " + ex.Message, EventLogEntryType.Error);
                throw;
            }
        }

        private bool _isUserAdmin;

        public bool IsUserAdmin
        {
            get => _isUserAdmin;
            // Notifies on every assignment, even when the value is unchanged.
            private set
            {
                _isUserAdmin = value;
                OnPropertyChanged(nameof(IsUserAdmin));
            }
        }


        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Exposes ConfigData properties for binding
        public ConfigData ConfigData => ConfigManager.Instance.ConfigData;

        /// <summary>
        /// An async void override, so any exception escaping here would have no awaiting caller;
        /// fetch failures are already logged inside FetchSettingsAsync and are dropped here.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                base.OnNavigatedTo(e);
                // Await the asynchronous call to fetch settings
                await FetchSettingsAsync();
            }
            catch (Exception)
            {
            }
        }

    /// <summary>
    /// The service call runs on a thread-pool thread through Task.Run; on failure the status is not
    /// refreshed and the exception message is shown instead.
    /// </summary>
    private async void StartTurnItOffNowService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await Task.Run(() => ServiceManager.StartService("TurnItOffNowService"));
                UpdateServiceStatus();
            }
            catch (Exception ex)
            {
                await ShowDialog("Error", $"Error starting TurnItOffNow Service: {ex.Message}");
            }
        }

        /// <summary>
        /// Mirrors the start handler: it stops the service off the UI thread and then refreshes the
        /// status text.
        /// </summary>
        private async void StopTurnItOffNowService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await Task.Run(() => ServiceManager.StopService("TurnItOffNowService"));
                UpdateServiceStatus();
            }
            catch (Exception ex)
            {
                await ShowDialog("Error", $"Error stopping TurnItOffNow Service: {ex.Message}");

            }
        }

        /// <summary>
        /// Saves the whole ConfigData as it stands; the handler itself reads no control.
        /// </summary>
        private async void ApplyBlockedMessage(object sender, RoutedEventArgs e)
        {
            try
            {
                await ConfigManager.Instance.SaveConfigAsync();
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry($"Error applying blocked message: {ex.Message}", EventLogEntryType.Error);

                await ShowDialog("Error", "Failed to save blocked message.");
            }
        }

        /// <summary>
        /// Same save as ApplyBlockedMessage; only the log text and the dialog text differ.
        /// </summary>
        private async void ApplyShutdownMessage(object sender, RoutedEventArgs e)
        {
            try
            {
                await ConfigManager.Instance.SaveConfigAsync();
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry($"Error applying shutdown message: {ex.Message}", EventLogEntryType.Error);

                await ShowDialog("Error", "Failed to save shutdown message.");
            }
        }

        /// <summary>
        /// GetValueOrDefault maps an indeterminate (null) state to false; the config is saved on
        /// every call and no error is caught here.
        /// </summary>
        private async void IsBlockedCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.ConfigData.IsBlocked = IsBlockedCheckbox.IsChecked.GetValueOrDefault();
            await ConfigManager.Instance.SaveConfigAsync();
        }

        private async void IsShutdownCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.ConfigData.IsShutdown = IsShutdownCheckbox.IsChecked.GetValueOrDefault();
            await ConfigManager.Instance.SaveConfigAsync();
        }

        /// <summary>
        /// Rebuilds the items from scratch so that item i is always Schedules[i], which
        /// DeleteSchedule_Click depends on.
        /// </summary>
        private void UpdateScheduleList()
        {
            try
            {
                ScheduleList.Items.Clear();
                foreach (var schedule in Schedules)
                {
                    // Each schedule shows as its displayProperty.
                    ScheduleList.Items.Add(schedule.displayProperty);
                }
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry("Update Schedules Error: " + ex.Message, EventLogEntryType.Error);
                throw;
            }
        }

        private async void AddSchedule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Permission is checked against ConfigManager directly, not against the page's
                // cached IsUserAdmin.
                if (!ConfigManager.Instance.IsUserAdmin)
                {
                    await ShowDialog("Permission Denied", "Only administrative users can modify schedules.");
                    return;
                }

                // ShowAsync throws in WinUI 3 unless XamlRoot is set.
                var addScheduleDialog = new AddScheduleDialog { XamlRoot = this.Content.XamlRoot };
                // Only the primary button adds the dialog's Schedule; closing or cancelling
                // changes nothing.
                if (await addScheduleDialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    Schedules.Add(addScheduleDialog.Schedule);
                    UpdateScheduleList();
                    // The changed list becomes the config's and is saved for the service.
                    ConfigManager.Instance.ConfigData.Schedules = Schedules;
                    await ConfigManager.Instance.SaveConfigAsync();
                }
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry("Add Schedules Error: " + ex.Message, EventLogEntryType.Error);
                throw;
            }
        }

        private async void DeleteSchedule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ConfigManager.Instance.IsUserAdmin)
                {
                    await ShowDialog("Permission Denied", "Only administrative users can modify schedules.");
                    return;
                }

                // SelectedIndex is -1 when nothing is selected, so the click does nothing;
                // otherwise the index addresses Schedules directly.
                if (ScheduleList.SelectedIndex >= 0)
                {
                    {
                        Schedules.RemoveAt(ScheduleList.SelectedIndex);
                        UpdateScheduleList();
                        ConfigManager.Instance.ConfigData.Schedules = Schedules;
                        await ConfigManager.Instance.SaveConfigAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry("Error: " + ex.Message, EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Copies the admin flag into the bindable property; if reading it throws, the flag keeps
        /// its previous value (false on first load).
        /// </summary>
        private void AdjustUIBasedOnUserRole()
        {
            try
            {
                IsUserAdmin = ConfigManager.Instance.IsUserAdmin;
            }
            catch (Exception ex)
            { 
                _eventLog.WriteEntry("Error adjusting UI based on user role: " + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// A service status of Running, for example, looks up the resource key
        /// "ServiceStatus_Running" and puts the "ServiceStatusLabel" text in front of it.
        /// </summary>
        private void UpdateServiceStatus()
        {
            try
            {
                using (ServiceController sc = new ServiceController("TurnItOffNowService"))
                {
                    TurnItOffNowServiceStatus = resLoader.GetString("ServiceStatusLabel") + " " + resLoader.GetString($"ServiceStatus_{sc.Status}");
                }
            }
            catch
            {
                // Used when the service cannot be queried, for example when it is not installed.
                TurnItOffNowServiceStatus = $"TurnItOffNow Service: Unavailable";
            }
            // Raised on both paths so the bound text refreshes.
            OnPropertyChanged(nameof(TurnItOffNowServiceStatus));
        }

        /// <summary>
        /// The dialog is rooted in this page's XamlRoot and awaited until the user closes it.
        /// </summary>
        private async Task ShowDialog(string title, string content)
        {
            // Show message to user
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = "OK",
                XamlRoot = this.Content.XamlRoot
            };
            await dialog.ShowAsync();
        }
    }
}
