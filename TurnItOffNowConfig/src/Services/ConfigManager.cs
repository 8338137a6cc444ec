using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Windows.ApplicationModel.Resources;

namespace TurnItOffNowConfig.Services
{
    /// <summary>
    /// Singleton class responsible for handling the configuration settings and managing API calls.
    /// </summary>
    public sealed class ConfigManager
    {
        #region Fields

        private readonly ConfigFileHandler _configFileHandler;
        private ConfigData _configData;
        private readonly string ApiEndpoint;
        /// <summary>
        /// A single permit serializes load, save, fetch and delete, so a fetch never overwrites
        /// data while a save is writing it, and vice versa. The awaits that hold it continue off
        /// the UI thread, so a synchronous Wait there cannot block the release.
        /// </summary>
        private readonly SemaphoreSlim _configLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Lazy makes construction happen once, on first access to Instance, and is thread-safe by
        /// default.
        /// </summary>
        private static readonly Lazy<ConfigManager> _instance = new(() => new ConfigManager());
        #endregion

        #region Constructor

        /// <summary>
        /// Private constructor to prevent instantiation from outside the class.
        /// </summary>
        private ConfigManager()
        {
            var loader = new ResourceLoader();
            ApiEndpoint = loader.GetString("ApiEndpoint");
            _configFileHandler = new ConfigFileHandler();
            // Runs while the lock is free, so the constructor takes the permit without contention;
            // a missing file yields a default ConfigData instead of null.
            LoadConfig();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Singleton instance of the ConfigManager class.
        /// </summary>
        public static ConfigManager Instance => _instance.Value;
        /// <summary>
        /// Hands out the live object, so callers can change fields that the next SaveConfigAsync
        /// writes to disk.
        /// </summary>
        public ConfigData ConfigData => _configData;

        /// <summary>
        /// Property to check if the user is an admin.
        /// </summary>
        public bool IsUserAdmin
        {
            get
            {
                try
                {
                    using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                    var principal = new System.Security.Principal.WindowsPrincipal(identity);
                    return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
                catch
                {
                    throw;
                }
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Loads the configuration from the ConfigFileHandler.
        /// </summary>
        public void LoadConfig()
        {
            // Synchronous wait: calling this from code that already holds the permit deadlocks,
            // because SemaphoreSlim is not reentrant.
            _configLock.Wait();
            try
            {
                _configData = _configFileHandler.LoadConfig() ?? new ConfigData();
            }
            finally
            {
                _configLock.Release();
            }
        }

        /// <summary>
        /// Asynchronously saves the configuration using the ConfigFileHandler.
        /// </summary>
        /// <returns>Task representing the asynchronous operation.</returns>
        public async Task SaveConfigAsync()
        {
            await _configLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The file write runs on a pool thread so the UI thread is not blocked; the permit
                // stays held until it finishes.
                await Task.Run(() => _configFileHandler.SaveConfig(_configData)).ConfigureAwait(false);
            }
            finally
            {
                _configLock.Release();
            }
        }

        public string QrCode => _configData.QrCode;

        /// <summary>
        /// Asynchronously fetches settings from the server.
        /// </summary>
        public async Task FetchSettingsFromServer()
        {
            await _configLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked before any network call; the exception reaches callers, which show its
                // message.
                if (string.IsNullOrEmpty(this.ConfigData.QrCode))
                {
                    throw new InvalidOperationException("QrCode is not set. Cannot fetch settings.");
                }

                using (HttpClient client = new HttpClient())
                {
                    // The QR code is inserted into the query string as is, without URL encoding.
                    HttpResponseMessage response = await client.GetAsync($"{ApiEndpoint}/get_settings.php?qr_code={this.ConfigData.QrCode}").ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"Failed to fetch settings. Status: {response.StatusCode}");
                    }

                    string fetchedJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Source-generated context avoids reflection-based serialization; the top
                    // level must be a JSON object.
                    var deserializedData = JsonSerializer.Deserialize(fetchedJson, ConfigSerializationContext.Default.DictionaryStringJsonElement);

                    // A JSON null body leaves the stored settings untouched; the fetched values
                    // are only held in memory here, not saved.
                    if (deserializedData != null)
                    {
                        // An absent key gives false; a present value that is not a JSON boolean
                        // makes GetBoolean throw, which leaves earlier fields already changed.
                        this.ConfigData.IsBlocked = deserializedData.TryGetValue("isBlocked", out var blocked) && blocked.GetBoolean();
                        this.ConfigData.IsShutdown = deserializedData.TryGetValue("isShutdown", out var shutdown) && shutdown.GetBoolean();
                        // schedule is reparsed from its raw JSON text; an absent key resets to an
                        // empty list, while a JSON null yields null.
                        this.ConfigData.Schedules = deserializedData.TryGetValue("schedule", out var schedules)
                            ? JsonSerializer.Deserialize(schedules.ToString(), ConfigSerializationContext.Default.ListSchedule)
                            : new List<Schedule>();
                        // Missing timestamps become empty strings, so they are never null after a
                        // successful fetch.
                        this.ConfigData.UpdatedAt = deserializedData.TryGetValue("updated_at", out var updatedAt) ? updatedAt.GetString() : string.Empty;
                        this.ConfigData.CreatedAt = deserializedData.TryGetValue("created_at", out var createdAt) ? createdAt.GetString() : string.Empty;
                    }
                }
            }
            finally
            {
                _configLock.Release();
            }
        }

        /// <summary>
        /// Deletes the config file.
        /// </summary>
        public void DeleteConfigFiles()
        {
            _configLock.Wait();
            try
            {
                _configFileHandler.DeleteConfig();
            }
            finally
            {
                _configLock.Release();
            }
        }
        #endregion
    }
}
