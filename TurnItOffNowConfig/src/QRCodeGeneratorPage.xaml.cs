using System;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.Resources;
using QRCoder;
using TurnItOffNowConfig.Services;
using Windows.Storage.Streams;

#nullable enable

namespace TurnItOffNowConfig
{
    /// <summary>
    /// Shows the pairing code as a QR code for the phone app, and asks the settings API every few
    /// seconds whether it answers for that code, which it does once the phone has paired.
    /// </summary>
    public sealed partial class QRCodeGeneratorPage : Page
    {
        private const string eventSourceName = "TurnItOffNowConfig";
        private readonly EventLog _eventLog;
        private readonly ResourceLoader resLoader;
        private readonly DispatcherQueueTimer _linkingTimer;
        private bool _isCheckingLink;

        /// <summary>
        /// Raised once, when the settings API first answers for the pairing code.
        /// </summary>
        public event Action? OnLinkingCompleted;

        public QRCodeGeneratorPage()
        {
            resLoader = new ResourceLoader();
            _eventLog = new EventLog
            {
                Source = eventSourceName
            };

            this.InitializeComponent();

            InstructionsText.Text = resLoader.GetString("QRCodePageInstructions");
            _linkingTimer = DispatcherQueue.CreateTimer();
            _linkingTimer.Interval = TimeSpan.FromSeconds(5);
            _linkingTimer.Tick += LinkingTimer_Tick;
            // Loaded, not OnNavigatedTo, so that XamlRoot is set for an error dialog.
            Loaded += QRCodeGeneratorPage_Loaded;
            Unloaded += (sender, e) => _linkingTimer.Stop();
        }

        private async void QRCodeGeneratorPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var configData = ConfigManager.Instance.ConfigData;
                if (string.IsNullOrEmpty(configData.QrCode))
                {
                    // Hex digits only, so the code goes into the query string as it stands.
                    configData.QrCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    await ConfigManager.Instance.SaveConfigAsync();
                }

                QrCodeText.Text = configData.QrCode;
                QrCodeImage.Source = await CreateQrCodeImageAsync(configData.QrCode);
                _linkingTimer.Start();
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry("QR Code Error: " + ex.Message, EventLogEntryType.Error);
                await ShowErrorDialog(resLoader.GetString("CommonDialogHeaderErr"), ex.Message);
            }
        }

        private async void LinkingTimer_Tick(DispatcherQueueTimer sender, object args)
        {
            // A slow request must not overlap the next tick's.
            if (_isCheckingLink) return;
            _isCheckingLink = true;
            try
            {
                await ConfigManager.Instance.FetchSettingsFromServer();
                _linkingTimer.Stop();
                OnLinkingCompleted?.Invoke();
            }
            catch (Exception)
            {
                // Not paired yet: the server does not answer for the code. Asked again at the next tick.
            }
            finally
            {
                _isCheckingLink = false;
            }
        }

        private static async Task<BitmapImage> CreateQrCodeImageAsync(string text)
        {
            using var generator = new QRCodeGenerator();
            using QRCodeData qrCodeData = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
            byte[] png = new PngByteQRCode(qrCodeData).GetGraphic(20);

            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(png.AsBuffer());
            stream.Seek(0);
            var image = new BitmapImage();
            await image.SetSourceAsync(stream);
            return image;
        }

        private async Task ShowErrorDialog(string title, string message)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = this.Content.XamlRoot
            };
            await dialog.ShowAsync();
        }
    }
}
