using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using TurnItOffNowConfig;
using TurnItOffNowConfig.Services;


namespace TurnItOffNowConfig.Controllers
{
    public class NavigationController
    {
        private readonly Frame _frame;
        private readonly ResourceLoader resLoader;

        public NavigationController(Frame frame)
        {
            _frame = frame;
            resLoader = new ResourceLoader();
        }

        /// <summary>
        /// Navigates to the QR Code page and performs necessary actions.
        /// </summary>
        public async Task NavigateToQRCodePage()
        {
            // Nothing is awaited, so the method completes synchronously despite its async
            // signature.
            _frame.Navigate(typeof(QRCodeGeneratorPage));
        }

        /// <summary>
        /// Navigates to the Settings page and performs necessary actions.
        /// </summary>
        public async Task NavigateToSettingsPage()
        {
            try
            {
                // Navigation happens only after a successful fetch, so SettingsPage sees the
                // server values; any failure, including a missing QR code, shows a dialog and
                // stays on the current page.
                await ConfigManager.Instance.FetchSettingsFromServer();
                _frame.Navigate(typeof(SettingsPage));
            }
            catch(Exception ex)
            {
                await ShowErrorDialog(resLoader.GetString("CommonDialogHeaderErr"), ex.Message);
            }
        }

        /// <summary>
        /// Shows an error dialog with the specified title and message.
        /// </summary>
        private async Task ShowErrorDialog(string title, string message)
        {
            // XamlRoot must be set in WinUI 3 or ShowAsync throws; only one ContentDialog can be
            // open at a time.
            ContentDialog dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = _frame.XamlRoot
            };
            await dialog.ShowAsync();
        }
    }
}
