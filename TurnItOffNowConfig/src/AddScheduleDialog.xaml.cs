/*
 * Collects a day and on/off times from the dialog's pickers and, when the primary-button click
 * handler runs, packs them into a Schedule that callers read afterwards.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

#nullable enable

namespace TurnItOffNowConfig
{
    /// <summary>
    /// Dialog for adding a new schedule
    /// </summary>
    public sealed partial class AddScheduleDialog : ContentDialog
    {
        /// <summary>
        /// Stays null until the click handler runs.
        /// </summary>
        public Schedule? Schedule { get; private set; }

        public AddScheduleDialog()
        {
            this.InitializeComponent();
        }
        private void ContentDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // The appname is left empty; day is null when no ComboBoxItem is selected; times use
            // TimeSpan's default format, such as "08:30:00".
            this.Schedule = new Schedule
            {
                appname = "",
                day = (DayOfWeekCombo.SelectedItem as ComboBoxItem)?.Content?.ToString(),
                onTime = OnTimePicker.Time.ToString(),
                offTime = OffTimePicker.Time.ToString()
            };
        }
    }
}
