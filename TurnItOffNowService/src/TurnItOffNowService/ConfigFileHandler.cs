/*
 * Keeps the service settings in an AES-encrypted file under the common application data folder and
 * pulls newer settings over HTTP. On first run the constructor creates a random key protected with
 * machine-scope DPAPI, and every save and load reads that key back. Each save writes a fresh IV
 * beside the ciphertext. Each successful load copies both files to backup names, which LoadConfig
 * falls back to when the main files are missing or unreadable. A static semaphore serialises saves
 * and loads across all instances in the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TurnItOffNowService
{
    public class ConfigFileHandler
    {
        /// <summary>
        /// Read once per instance from the app settings; FetchSettings appends the script path to
        /// it.
        /// </summary>
        readonly string ApiEndpoint = System.Configuration.ConfigurationManager.AppSettings["ApiEndpoint"];

        readonly string ConfigDirectory;
        readonly string ConfigFilePath ;
        readonly string BackupFilePath ;
        readonly string BackupIvFilePath ;
        readonly string IvFilePath ;
        readonly string KeyFilePath ;
        readonly EventLog _eventLog;
        const string eventSourceName = "TurnItOffNowService";
        /// <summary>
        /// Static, so every ConfigFileHandler in the process shares one gate. LoadConfig takes it
        /// synchronously and SaveConfigAsync awaits it, and the private backup helpers run while it
        /// is already held.
        /// </summary>
        static readonly SemaphoreSlim FileAccessSemaphore = new SemaphoreSlim(1, 1);
        private ConfigData _configData;

        public ConfigFileHandler()
        {
            _eventLog = new EventLog
            {
                Source = eventSourceName
            };

            // Use a centralized directory compatible with both user and system contexts
            ConfigDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TurnItOffNow");
            // The backup is encrypted with the same key; the IV it was saved with is copied
            // beside it, so it still decrypts after a later save rewrites config.iv.
            BackupFilePath = Path.Combine(ConfigDirectory, "config.backup.enc");
            BackupIvFilePath = Path.Combine(ConfigDirectory, "config.backup.iv");

            // Must run before the key check below because SaveKey writes into this folder; it does
            // nothing when the folder already exists.
            Directory.CreateDirectory(ConfigDirectory);

            ConfigFilePath = Path.Combine(ConfigDirectory, "config.enc");
            IvFilePath = Path.Combine(ConfigDirectory, "config.iv");
            KeyFilePath = Path.Combine(ConfigDirectory, "config.key");

            // The key is made once per machine. If config.key is removed, a new key is made and
            // the existing config and backup no longer decrypt, so loading ends in its catch path
            // and returns a default.
            if (!File.Exists(KeyFilePath))
            {
                SaveKey(GenerateKey());
            }
        }

        /// <summary>
        /// Performs a blocking GET of get_settings.php with the stored QR code as the query value,
        /// waiting on .Result. A non-success status is thrown and, like any other failure, is
        /// logged as a warning and returned as null. On success the block, shutdown, schedule and
        /// timestamp values come from the server, while the QR code and both messages are kept from
        /// the argument and IsLinked is forced true.
        /// </summary>
        public ConfigData FetchSettings(ConfigData configData)
        {
            try
            {
                _configData = configData;
                using (HttpClient httpClient = new HttpClient())
                {
                    HttpResponseMessage response = httpClient.GetAsync(ApiEndpoint + "/get_settings.php?qr_code=" + _configData.QrCode).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"Failed to fetch settings. Status: {response.StatusCode}");
                    }

                    string json = response.Content.ReadAsStringAsync().Result;
                    ConfigData settings = JsonConvert.DeserializeObject<ConfigData>(json);
                    if (settings != null)
                    {
                        // Empty server timestamps stay empty, and the service never saves a result
                        // whose UpdatedAt is empty.
                        return new ConfigData
                        {
                            IsLinked = true,
                            IsBlocked = settings.IsBlocked,
                            IsBlockedMessage = _configData?.IsBlockedMessage ?? string.Empty,

                            IsShutdown = settings.IsShutdown,
                            IsShutdownMessage = _configData?.IsShutdownMessage ?? string.Empty,

                            QrCode = _configData.QrCode,
                            Schedules = settings.Schedules,
                            UpdatedAt = !string.IsNullOrEmpty(settings.UpdatedAt) ? settings.UpdatedAt : string.Empty,
                            CreatedAt = !string.IsNullOrEmpty(settings.CreatedAt) ? settings.CreatedAt : string.Empty,
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry($"Error fetching settings: {ex.Message}", EventLogEntryType.Warning);
            }

            return null;
        }



        /// <summary>
        /// Null input is logged and ignored. Otherwise the object passed in is changed: UpdatedAt
        /// is overwritten with the current local time in the current culture's format, so the file
        /// records when this machine wrote it rather than the server's value. Errors are logged,
        /// not thrown, so callers cannot tell a failed save from a good one.
        /// </summary>
        public async Task SaveConfigAsync(ConfigData config)
        {
            if (config == null)
            {
                _eventLog.WriteEntry("Attempted to save a null configuration. Operation skipped.", EventLogEntryType.Information);
                return;
            }

            await FileAccessSemaphore.WaitAsync();
            try
            {
                config.UpdatedAt = DateTime.Now.ToString();

                byte[] key = LoadKey();
                string jsonText = JsonConvert.SerializeObject(config, Formatting.Indented);

                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    // A new random IV on every save, kept in its own file because decryption needs
                    // the exact IV that encrypted config.enc.
                    aes.GenerateIV();

                    File.WriteAllBytes(IvFilePath, aes.IV);

                    using (var encryptor = aes.CreateEncryptor())
                    using (var fs = new FileStream(ConfigFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var cryptoStream = new CryptoStream(fs, encryptor, CryptoStreamMode.Write))
                    using (var writer = new StreamWriter(cryptoStream))
                    {
                        await writer.WriteAsync(jsonText);
                        await writer.FlushAsync();
                        // Closing the writer also closes the crypto stream, which emits the final
                        // padded block that decryption needs.
                        writer.Close();
                        await cryptoStream.FlushAsync();
                        cryptoStream.Close();
                        fs.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry($"Failed to save configuration: {ex.Message}", EventLogEntryType.Error);
            }
            finally
            {
                FileAccessSemaphore.Release();
            }
        }

        /// <summary>
        /// Never returns null: it yields the decrypted file, else the backup, else a default. When
        /// the main files are missing, the default has IsLinked false and both timestamps set to
        /// now; after a null or failed decrypt it is a plain new ConfigData whose strings are null.
        /// </summary>
        public ConfigData LoadConfig()
        {
            FileAccessSemaphore.Wait();
            try
            {
                if (!File.Exists(ConfigFilePath) || !File.Exists(IvFilePath))
                {
                    _eventLog.WriteEntry("Configuration file or IV file not found. Attempting to load from backup...", EventLogEntryType.Information);
                    var configData = LoadBackup();
                    if (configData == null)
                    {
                        configData = new ConfigData
                        {
                            IsBlocked = false,
                            IsShutdown = false,
                            CreatedAt = DateTime.Now.ToString(),
                            UpdatedAt = DateTime.Now.ToString(),
                            IsLinked = false
                        };
                    }
                    return configData;
                }

                byte[] key = LoadKey();
                // Must be the IV that SaveConfigAsync stored with this ciphertext, since AES in
                // its default CBC mode decrypts the start of the text wrongly with any other IV.
                byte[] iv = File.ReadAllBytes(IvFilePath);

                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;

                    using (var decryptor = aes.CreateDecryptor())
                    using (var fs = new FileStream(ConfigFilePath, FileMode.Open))
                    using (var cryptoStream = new CryptoStream(fs, decryptor, CryptoStreamMode.Read))
                    using (var reader = new StreamReader(cryptoStream))
                    {
                        string jsonText = reader.ReadToEnd();
                        reader.Close();
                        fs.Close();

                        var config = JsonConvert.DeserializeObject<ConfigData>(jsonText);
                        if (config == null)
                        {
                            _eventLog.WriteEntry("Configuration deserialization returned null. Attempting to load from backup...", EventLogEntryType.Information);
                            return LoadBackup() ?? new ConfigData();
                        }

                        // A backup is only refreshed from a file that has just decrypted and
                        // parsed.
                        CreateBackup();
                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry($"Failed to load configuration: {ex.Message}. Attempting to load from backup...", EventLogEntryType.Warning);
                // Any failure, including a missing or unreadable key file, falls back to the
                // backup and then to an empty ConfigData.
                return LoadBackup() ?? new ConfigData();
            }
            finally
            {
                FileAccessSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns null when the backup or its IV is missing or unreadable; callers then supply a
        /// default.
        /// </summary>
        private ConfigData LoadBackup()
        {
            try
            {
                if (!File.Exists(BackupFilePath) || !File.Exists(BackupIvFilePath))
                {
                    _eventLog.WriteEntry("Backup or IV file not found. Skipping backup load.", EventLogEntryType.Warning);
                    return null;
                }

                // Decrypts with the current key and the IV copied by CreateBackup; if the key has
                // changed since the backup was taken, the failure is caught below.
                byte[] key = LoadKey();
                byte[] iv = File.ReadAllBytes(BackupIvFilePath);

                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;

                    using (var decryptor = aes.CreateDecryptor())
                    using (var fs = new FileStream(BackupFilePath, FileMode.Open))
                    using (var cryptoStream = new CryptoStream(fs, decryptor, CryptoStreamMode.Read))
                    using (var reader = new StreamReader(cryptoStream))
                    {
                        string jsonText = reader.ReadToEnd();
                        return JsonConvert.DeserializeObject<ConfigData>(jsonText);
                    }
                }
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry($"Failed to load backup configuration: {ex.Message}", EventLogEntryType.Warning);
            }
            return null;
        }

        private void CreateBackup()
        {
            try
            {
                // Ciphertext and IV are copied together so the backup pair matches.
                if (File.Exists(ConfigFilePath))
                {
                    File.Copy(ConfigFilePath, BackupFilePath, overwrite: true);
                    File.Copy(IvFilePath, BackupIvFilePath, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry($"Failed to create backup: {ex.Message}", EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// The default key size of Aes.Create is 256 bits, so this yields a 32-byte random key.
        /// </summary>
        private byte[] GenerateKey()
        {
            using (var aes = Aes.Create())
            {
                aes.GenerateKey();
                return aes.Key;
            }
        }

        private void SaveKey(byte[] key)
        {
            // Machine-scoped DPAPI: any account on this computer can unprotect the blob, but it
            // cannot be unprotected on another machine.
            byte[] encryptedKey = ProtectedData.Protect(key, null, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(KeyFilePath, encryptedKey);
        }

        private byte[] LoadKey()
        {
            byte[] encryptedKey = File.ReadAllBytes(KeyFilePath);
            return ProtectedData.Unprotect(encryptedKey, null, DataProtectionScope.LocalMachine);
        }
    }
}
