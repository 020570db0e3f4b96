using System;
using System.IO;
using System.Windows;

namespace RenvaRix.Legal
{
    /// <summary>
    /// Dark-themed acceptance dialog. Shows three "View" buttons (one per legal document, each
    /// opens LegalDocumentViewer for that file), a required checkbox, and Accept / Not Accept.
    ///
    /// Read-only mode (Help -> About): hides the checkbox + Accept button and turns Decline
    /// into a single Close button, so the user can re-read the documents without any
    /// acceptance flow.
    /// </summary>
    public partial class LegalAcceptanceWindow : Window
    {
        /// <summary>
        /// Fixed at construction. It decides whether the checkbox has any effect and which
        /// DialogResult Decline returns.
        /// </summary>
        private readonly bool _readOnly;
        private readonly LegalManifest _manifest;

        /// <param name="manifest">Version manifest driving document paths + version labels.</param>
        /// <param name="isUpdate">True when the user is re-accepting after a version bump.</param>
        /// <param name="readOnly">True for Help -> About mode (no accept flow at all).</param>
        public LegalAcceptanceWindow(LegalManifest manifest, bool isUpdate, bool readOnly = false)
        {
            InitializeComponent();
            _manifest = manifest;
            _readOnly = readOnly;

            // Read-only takes precedence over isUpdate. isUpdate only changes the wording.
            if (readOnly)
            {
                Title = "RenvaRix — About";
                // A null manifest field is concatenated as empty text instead of throwing.
                HeaderSubtitle.Text = "Disclaimer " + manifest.Disclaimer +
                                      "  •  EULA " + manifest.Eula +
                                      "  •  Privacy Policy " + manifest.PrivacyPolicy +
                                      "  •  Last updated " + manifest.LastUpdated;
                IntroText.Text = "Review the legal documents that govern your use of RenvaRix.";
                AgreeCheck.Visibility = Visibility.Collapsed;
                AcceptBtn.Visibility = Visibility.Collapsed;
                DeclineBtn.Content = "Close";
                // In DEV mode the gate was bypassed this session, and About must say so plainly.
                if (RenvaRix.Core.DevMode.IsEnabled)
                {
                    FooterHint.Text = "● DEVELOPER MODE  —  gates are bypassed.  Source: " + RenvaRix.Core.DevMode.Source;
                    FooterHint.Foreground = System.Windows.Media.Brushes.Orange;
                }
                else
                {
                    FooterHint.Text = "You accepted these terms on first launch. They remain available here for reference.";
                }
            }
            else if (isUpdate)
            {
                HeaderSubtitle.Text = "The legal terms have been updated since you last accepted them";
                IntroText.Text =
                    "Our legal terms have been updated. Please review and accept the latest versions before continuing.";
            }
        }

        private void OnViewDisclaimer(object sender, RoutedEventArgs e)
        {
            ShowDocument("Disclaimer.rtf", "Disclaimer and Terms of Use", "Version " + _manifest.Disclaimer);
        }

        private void OnViewEula(object sender, RoutedEventArgs e)
        {
            ShowDocument("EULA.rtf", "End User Licence Agreement", "Version " + _manifest.Eula);
        }

        private void OnViewPrivacy(object sender, RoutedEventArgs e)
        {
            ShowDocument("PrivacyPolicy.rtf", "Privacy Policy", "Version " + _manifest.PrivacyPolicy);
        }

        private void ShowDocument(string fileName, string title, string subtitle)
        {
            string path = Path.Combine(LegalManifest.LegalFolder, fileName);
            LegalDocumentViewer.Show(this, title, subtitle, "Last updated " + _manifest.LastUpdated, path);
        }

        private void OnAgreeChanged(object sender, RoutedEventArgs e)
        {
            // The checkbox is collapsed in read-only mode, so its events must not touch the hidden
            // Accept button.
            if (_readOnly) return;
            AcceptBtn.IsEnabled = AgreeCheck.IsChecked == true;
        }

        private void OnAccept(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult only works on a window opened with ShowDialog; otherwise it
            // throws.
            DialogResult = true;
            Close();
        }

        private void OnDecline(object sender, RoutedEventArgs e)
        {
            // Read-only mode closes with null and the accept flow closes with false. LegalGate
            // treats anything other than true as a decline.
            DialogResult = _readOnly ? (bool?)null : false;
            Close();
        }
    }
}
