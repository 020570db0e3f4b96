/*
 * A WPF dialog that shows the installed version, an update banner and a release history taken from
 * the best available manifest: the cached web copy, else the bundled copy. The constructor does
 * all loading and rendering, then either RenderManifest or RenderEmptyState fills the controls.
 * Each release becomes a ReleaseRow for binding, with null fields turned into empty lists or
 * placeholders. Show builds the dialog, sets its owner, runs it modally and warns the user if
 * anything fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using RenvaRix.Core;

namespace RenvaRix.Updates
{
    public partial class UpdatesWindow : Window
    {
        /// <summary>
        /// Set only when an update is available; OnDownload reads it, so it stays null while the
        /// banner is hidden.
        /// </summary>
        private string _downloadUrl;

        public UpdatesWindow()
        {
            try { InitializeComponent(); }
            catch (Exception ex)
            {
                Trace.WriteLine("UpdatesWindow InitializeComponent threw: " + ex);
                // Rethrown so the error reaches Show's catch, which warns the user instead of
                // opening a half-built window.
                throw;
            }

            try
            {
                InstalledLabel.Text = "Installed: v" + UpdatesService.InstalledVersion?.ToString();
            }
            catch (Exception ex)
            {
                InstalledLabel.Text = "Installed: unknown";
                Trace.WriteLine("UpdatesWindow ctor InstalledLabel: " + ex);
            }

            UpdatesManifest manifest = null;
            try { manifest = new UpdatesService().GetBestManifest(); }
            catch (Exception ex) { Trace.WriteLine("UpdatesWindow GetManifest threw: " + ex); }

            try
            {
                // A manifest with no releases counts as empty even when Latest is set, so no
                // banner appears in that case.
                if (manifest != null && manifest.Releases != null && manifest.Releases.Count > 0)
                    RenderManifest(manifest);
                else
                {
                    Trace.WriteLine("UpdatesWindow: manifest is null or empty.");
                    RenderEmptyState();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("UpdatesWindow render threw: " + ex);
                // The fallback render is guarded too, so no render failure escapes the
                // constructor.
                try { RenderEmptyState(); } catch { }
            }
        }

        private void RenderManifest(UpdatesManifest m)
        {
            // For example, Latest "2.1.0" with three releases gives "Latest release v2.1.0   •   3
            // versions"; a single release gives "1 version".
            HeaderSubtitle.Text = "Latest release v" + (m.Latest ?? "—") +
                                  "   •   " + m.Releases.Count +
                                  " version" + (m.Releases.Count == 1 ? "" : "s");

            bool available = false;
            // Compares Latest with the installed assembly version; a missing or unparsable Latest
            // yields false and hides the banner.
            try { available = new UpdatesService().IsUpdateAvailable(m); }
            catch (Exception ex) { Trace.WriteLine("IsUpdateAvailable threw: " + ex); }

            if (available)
            {
                LatestVersionRun.Text = "v" + (m.Latest ?? "—");
                UpdateBanner.Visibility = Visibility.Visible;
                _downloadUrl = m.DownloadUrl;
                // The banner can still show without a button when the manifest has no download
                // URL.
                DownloadButton.Visibility = string.IsNullOrWhiteSpace(_downloadUrl)
                                            ? Visibility.Collapsed
                                            : Visibility.Visible;
            }
            else
            {
                UpdateBanner.Visibility = Visibility.Collapsed;
                DownloadButton.Visibility = Visibility.Collapsed;
            }

            var rows = new List<ReleaseRow>();
            foreach (var r in m.Releases)
            {
                if (r == null) continue;
                // A failing row is logged and dropped, so one malformed release does not empty the
                // whole list.
                try { rows.Add(ReleaseRow.From(r)); }
                catch (Exception ex) { Trace.WriteLine("ReleaseRow.From threw: " + ex); }
            }
            ReleasesList.ItemsSource = rows;
            EmptyState.Visibility = Visibility.Collapsed;
        }

        private void RenderEmptyState()
        {
            ReleasesList.ItemsSource = null;
            EmptyState.Visibility = Visibility.Visible;
            HeaderSubtitle.Text = string.Empty;
        }

        private void OnDownload(object sender, RoutedEventArgs e)
        {
            try
            {
                Uri uri;
                // Only absolute http or https URLs are opened; any other value is ignored without
                // feedback to the user.
                if (!string.IsNullOrWhiteSpace(_downloadUrl)
                    && Uri.TryCreate(_downloadUrl, UriKind.Absolute, out uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex) { Trace.WriteLine("OnDownload threw: " + ex); }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            try { Close(); } catch { }
        }

        /// <summary>
        /// With IntPtr.Zero the dialog has no owner; otherwise the handle becomes its owner window.
        /// </summary>
        public static void Show(IntPtr revitHwnd)
        {
            UpdatesWindow win = null;
            try
            {
                win = new UpdatesWindow();
                if (revitHwnd != IntPtr.Zero)
                {
                    try { new WindowInteropHelper(win).Owner = revitHwnd; }
                    catch (Exception ex) { Trace.WriteLine("UpdatesWindow owner-parent threw: " + ex); }
                }
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("UpdatesWindow.Show fatal: " + ex);
                try
                {
                    string msg = "RenvaRix could not open the Updates window. Please try again later.";
                    // Exception details are added to the message only in DevMode.
                    if (DevMode.IsEnabled)
                        msg += "\n\n[DevMode] " + ex.GetType().Name + ": " + ex.Message;
                    MessageBox.Show(msg, "RenvaRix",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch { }
            }
            finally
            {
                // Runs after ShowDialog returns or after a failure; errors from closing here are
                // swallowed.
                try { win?.Close(); } catch { }
            }
        }

        public class ReleaseRow
        {
            public string VersionLabel { get; set; }
            public string Date { get; set; }
            public string Title { get; set; }
            public List<string> Highlights { get; set; }
            public List<string> Added { get; set; }
            public List<string> Improved { get; set; }
            public List<string> Fixed { get; set; }

            /// <summary>
            /// These flags let the item template hide empty sections.
            /// </summary>
            public bool HasHighlights => Highlights != null && Highlights.Count > 0;
            public bool HasAdded => Added != null && Added.Count > 0;
            public bool HasImproved => Improved != null && Improved.Count > 0;
            public bool HasFixed => Fixed != null && Fixed.Count > 0;

            public static ReleaseRow From(Release r)
            {
                // Null input gives null, though RenderManifest already skips null releases before
                // calling this.
                if (r == null) return null;
                return new ReleaseRow
                {
                    VersionLabel = "v" + (r.Version ?? "—"),
                    Date         = FormatDate(r.Date),
                    Title        = r.Title ?? string.Empty,
                    Highlights   = r.Highlights ?? new List<string>(),
                    Added        = r.Changes?.Added    ?? new List<string>(),
                    Improved     = r.Changes?.Improved ?? new List<string>(),
                    Fixed        = r.Changes?.Fixed    ?? new List<string>()
                };
            }

            /// <summary>
            /// Text that parses as a date is shown as day, abbreviated month name and four-digit
            /// year in invariant culture; anything else is returned unchanged.
            /// </summary>
            private static string FormatDate(string iso)
            {
                if (string.IsNullOrWhiteSpace(iso)) return string.Empty;
                try
                {
                    DateTime d;
                    if (DateTime.TryParse(iso,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal,
                        out d))
                        return d.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
                }
                catch { }
                return iso;
            }
        }
    }
}
