/*
 * Builds one window for three kinds of message. The private constructor sets the title, the text,
 * the owner, and the optional details list and header. The static ShowInfo, ShowError and
 * ShowConfirm each create the window, adjust it and show it modally. ShowConfirm is the only one
 * that makes Cancel visible, relabels the buttons and returns the user's choice.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace RenvaRix.UI.Views
{
    /// <summary>
    /// Modal message box of the add-in: information, error, or a confirmation
    /// with its own button texts and accent colour.
    /// </summary>
    public partial class NotificationDialog : Window
    {
        private NotificationDialog(string title, string message, IntPtr owner, List<string> details, string detailsHeader)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
            // An owner handle of zero leaves the window unowned.
            if (owner != IntPtr.Zero) new WindowInteropHelper(this).Owner = owner;
            // The list keeps its XAML visibility when details is null or empty.
            if (details != null && details.Count > 0)
            {
                DetailsList.ItemsSource = details;
                DetailsList.Visibility = Visibility.Visible;
            }
            if (!string.IsNullOrEmpty(detailsHeader))
            {
                DetailsHeader.Text = detailsHeader;
                DetailsHeader.Visibility = Visibility.Visible;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        public static void ShowInfo(string title, string message, IntPtr owner, List<string> details = null)
            => new NotificationDialog(title, message, owner, details, null).ShowDialog();

        public static void ShowError(string title, string message, IntPtr owner)
        {
            var d = new NotificationDialog(title, message, owner, null, null);
            d.MessageText.Foreground = Brushes.Firebrick;
            d.ShowDialog();
        }

        /// <summary>True when the user presses the confirm button.</summary>
        public static bool ShowConfirm(string title, string message, IntPtr owner, string okText, string cancelText,
            List<string> details, string detailsHeader, string accentHex)
        {
            var d = new NotificationDialog(title, message, owner, details, detailsHeader);
            d.OkButton.Content = okText;
            d.CancelButton.Content = cancelText;
            d.CancelButton.Visibility = Visibility.Visible;
            if (!string.IsNullOrEmpty(accentHex))
            {
                // BrushConverter parses the text, for example a #RRGGBB hex string; text it cannot
                // parse throws before the dialog opens.
                d.OkButton.Background = (Brush)new BrushConverter().ConvertFromString(accentHex);
                d.OkButton.Foreground = Brushes.White;
            }
            // Only Ok_Click sets DialogResult true here, so any other way of closing returns
            // false.
            return d.ShowDialog() == true;
        }
    }
}
