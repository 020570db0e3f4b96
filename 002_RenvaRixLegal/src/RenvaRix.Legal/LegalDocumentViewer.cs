using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RenvaRix.Legal
{
    /// <summary>
    /// Read-only viewer window that renders a bundled .rtf file inside a WPF RichTextBox.
    /// Opened modally from LegalAcceptanceWindow's View buttons.
    ///
    /// Each instance is self-contained: title/subtitle/footer are parameters rather than
    /// hardcoded, so the same XAML serves Disclaimer / EULA / Privacy Policy and both the
    /// acceptance and read-only modes without duplicate windows.
    /// </summary>
    public partial class LegalDocumentViewer : Window
    {
        public LegalDocumentViewer(string title, string subtitle, string footerHint, string rtfPath)
        {
            InitializeComponent();
            HeaderTitle.Text = title ?? "Document";
            HeaderSubtitle.Text = subtitle ?? string.Empty;
            FooterHint.Text = footerHint ?? string.Empty;
            LoadRtf(rtfPath);
        }

        private void LoadRtf(string path)
        {
            // A missing file is shown as a message in the document area instead of throwing, so
            // the viewer still opens.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                ShowFallbackText("Document not found:\n" + (path ?? "(null)"));
                return;
            }

            try
            {
                // The file is closed once Load returns; the FlowDocument keeps its own copy of the
                // content.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    var doc = new FlowDocument();
                    var range = new TextRange(doc.ContentStart, doc.ContentEnd);
                    range.Load(fs, DataFormats.Rtf);
                    DocBox.Document = doc;
                }
            }
            catch (Exception ex)
            {
                // The fallback shows the raw file text. SafeReadAllText returns empty on failure,
                // so this path cannot throw a second time.
                ShowFallbackText(
                    "Could not render this document as rich text. Showing plain text instead.\n\n" +
                    "Reason: " + ex.Message + "\n\n" + SafeReadAllText(path));
            }
        }

        private void ShowFallbackText(string text)
        {
            var doc = new FlowDocument(new Paragraph(new Run(text ?? string.Empty)));
            DocBox.Document = doc;
        }

        private static string SafeReadAllText(string path)
        {
            try { return File.ReadAllText(path); }
            catch { return string.Empty; }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>Opens a modal viewer for the supplied document, owned by <paramref name="owner"/> if non-null.</summary>
        public static void Show(Window owner, string title, string subtitle, string footerHint, string rtfPath)
        {
            var win = new LegalDocumentViewer(title, subtitle, footerHint, rtfPath);
            // A null owner leaves the viewer unowned. ShowDialog still blocks until the viewer
            // closes.
            if (owner != null) win.Owner = owner;
            win.ShowDialog();
        }
    }
}
