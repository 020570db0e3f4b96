/*
 * Shows a modal notice about a written file through the static Show. The path put into PathText is
 * what both buttons later act on, opening the file or its folder through the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace RenvaRix.UI.Views
{
    /// <summary>Tells the user a report file was written and opens it or its folder.</summary>
    public partial class FileGeneratedDialog : Window
    {
        private FileGeneratedDialog() { InitializeComponent(); }

        public static void Show(string title, string subtitle, string filePath, string eyebrow)
        {
            var d = new FileGeneratedDialog { Title = title };
            d.TitleText.Text = title;
            d.SubtitleText.Text = subtitle;
            d.PathText.Text = filePath;
            d.EyebrowText.Text = eyebrow;
            d.ShowDialog();
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
            => Process.Start(new ProcessStartInfo(PathText.Text) { UseShellExecute = true });

        /// <summary>
        /// GetDirectoryName gives null for a root path, and then the current directory is opened
        /// instead.
        /// </summary>
        private void OpenFolder_Click(object sender, RoutedEventArgs e)
            => Process.Start(new ProcessStartInfo(Path.GetDirectoryName(PathText.Text) ?? ".") { UseShellExecute = true });
    }
}
