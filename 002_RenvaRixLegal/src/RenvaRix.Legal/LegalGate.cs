using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using RenvaRix.Core;

namespace RenvaRix.Legal
{
    /// <summary>
    /// Startup legal gate: ensures the current user has accepted the current versions of
    /// Disclaimer + EULA + Privacy Policy before the add-in enables any functionality. The
    /// gate is re-presented in update mode whenever the bundled Versions.json no longer
    /// matches what this user last accepted, so bumping a document version on disk forces
    /// re-acceptance on the user's next launch.
    /// </summary>
    public static class LegalGate
    {
        /// <summary>
        /// Process-wide flag. Once set, later calls skip the manifest and the disk entirely. It is
        /// set only on approval, so a decline or a load failure runs the full check again on the
        /// next call.
        /// </summary>
        private static bool _sessionApproved;

        /// <summary>
        /// Returns true if the user has already accepted the current legal set, the gate is
        /// bypassed via DEV mode, or the user accepts it now in the acceptance dialog. Returns
        /// false if the user declined / the manifest failed to load (caller should fail closed).
        /// </summary>
        /// <param name="revitHwnd">Optional HWND of the host Revit process, so modal dialogs
        /// parent cleanly to its window instead of floating free.</param>
        public static bool EnsureAccepted(IntPtr revitHwnd = default)
        {
            if (_sessionApproved) return true;

            if (DevMode.IsEnabled)
            {
                // DEV mode approves the session without writing an acceptance record.
                _sessionApproved = true;
                return true;
            }

            LegalManifest manifest;
            try
            {
                manifest = LegalManifest.Load();
            }
            catch (Exception ex)
            {
                // A missing/corrupt manifest is itself a distribution bug -- fail closed with
                // a clear message rather than silently enabling a legally unprotected add-in.
                MessageBox.Show(
                    "RenvaRix could not load its legal documents and cannot start.\n\n" + ex.Message,
                    "RenvaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            var existing = AcceptanceRecord.LoadOrNull();
            if (existing != null && existing.MatchesManifest(manifest))
            {
                _sessionApproved = true;
                return true;
            }

            // Any existing record, even one that merely fails to match, switches the dialog to
            // update wording.
            var isUpdate = existing != null;
            var display = new LegalAcceptanceWindow(manifest, isUpdate);
            ParentToRevit(display, revitHwnd);
            bool? result = display.ShowDialog();
            // A decline writes nothing, so the previous record stays on disk unchanged.
            if (result != true) return false;

            // The new record takes over the existing History list, and the prior snapshot is
            // appended below. History therefore stays oldest first: after a third acceptance it
            // holds the first and the second.
            var record = new AcceptanceRecord
            {
                UserId = Environment.UserName + "@" + Environment.MachineName,
                AcceptedAt = DateTime.UtcNow,
                AcceptedVersions = new Dictionary<string, string>
                {
                    ["disclaimer"] = manifest.Disclaimer,
                    ["eula"] = manifest.Eula,
                    ["privacyPolicy"] = manifest.PrivacyPolicy
                },
                AddinVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
                MachineName = Environment.MachineName,
                IpAddress = AcceptanceRecord.GetLocalIpAddress(),
                History = existing?.History ?? new List<AcceptanceRecord>()
            };
            // The snapshot leaves out History, so nesting never goes deeper than one level.
            if (existing != null)
            {
                // Snapshot the prior acceptance before overwriting so the audit trail of
                // earlier acceptances survives.
                var prior = new AcceptanceRecord
                {
                    UserId = existing.UserId,
                    AcceptedAt = existing.AcceptedAt,
                    AcceptedVersions = existing.AcceptedVersions,
                    AddinVersion = existing.AddinVersion,
                    MachineName = existing.MachineName,
                    IpAddress = existing.IpAddress
                };
                record.History.Add(prior);
            }
            // Save errors are not caught here. They propagate and leave the session unapproved.
            record.Save();

            _sessionApproved = true;
            return true;
        }

        /// <summary>
        /// Shows the read-only About dialog (Help -> About) with the document viewer buttons.
        /// No acceptance is recorded; the user is not re-prompted.
        /// </summary>
        public static void ShowAboutDialog(IntPtr revitHwnd = default)
        {
            // Manifest load failures are not caught here and reach the caller.
            var manifest = LegalManifest.Load();
            var dlg = new LegalAcceptanceWindow(manifest, false, readOnly: true);
            ParentToRevit(dlg, revitHwnd);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Parents a dialog's Owner to Revit's main window handle so it stays on top of the
        /// host window. Does nothing when no handle is passed.
        /// </summary>
        private static void ParentToRevit(Window dlg, IntPtr revitHwnd)
        {
            if (revitHwnd == IntPtr.Zero) return;
            try
            {
                // Owner must be set before ShowDialog for the native parent to take effect.
                var helper = new WindowInteropHelper(dlg);
                helper.Owner = revitHwnd;
            }
            catch
            {
                // Best-effort; a floating dialog is acceptable if parenting fails.
            }
        }
    }
}
