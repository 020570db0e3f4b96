/*
 * Holds the licence window's display state as bindable properties whose setters raise
 * PropertyChanged so bound controls refresh. Apply is the only method that derives state: it maps
 * a LicenseStatus onto the title, colour, detail text and the three panel flags in one pass. Busy
 * and BusyText are set by callers around an operation, and NotBusy is computed from Busy.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RenvaRix.Licensing;

namespace RenvaRix.UI.ViewModels
{
    /// <summary>
    /// Data-only view-model for the licence window.
    /// </summary>
    public class LicenseViewModel : INotifyPropertyChanged
    {
        // -------------------------------------------------------------------
        // Bindable properties
        // -------------------------------------------------------------------

        /// <summary>The primary status line shown above the detail text.</summary>
        private string _statusTitle = "Checking licence…";
        /// <summary>Bound to the UI via <see cref="StatusTitle"/>.</summary>
        public string StatusTitle
        {
            get => _statusTitle;
            set { _statusTitle = value; OnPropertyChanged(nameof(StatusTitle)); }
        }

        /// <summary>Secondary descriptive line below the title.</summary>
        private string _statusDetail = string.Empty;
        public string StatusDetail
        {
            get => _statusDetail;
            set { _statusDetail = value; OnPropertyChanged(nameof(StatusDetail)); }
        }

        /// <summary>Hex colour string e.g. "#59A7FF" — bound to the status Foreground.</summary>
        private string _statusColor = "#AAAAAA";
        public string StatusColor
        {
            get => _statusColor;
            set { _statusColor = value; OnPropertyChanged(nameof(StatusColor)); }
        }

        /// <summary>The licence key the user has typed in.</summary>
        private string _keyInput = string.Empty;
        public string KeyInput
        {
            get => _keyInput;
            set { _keyInput = value; OnPropertyChanged(nameof(KeyInput)); }
        }

        /// <summary>
        /// True while an operation is in flight.
        /// </summary>
        private bool _busy;
        public bool Busy
        {
            get => _busy;
            // NotBusy has no field or setter of its own, so Busy must also announce it or
            // IsEnabled bindings on NotBusy would go stale.
            set { _busy = value; OnPropertyChanged(nameof(Busy)); OnPropertyChanged(nameof(NotBusy)); }
        }

        /// <summary>Convenience twin — simplifies XAML IsEnabled="{Binding NotBusy}".</summary>
        public bool NotBusy => !_busy;

        /// <summary>Short label shown while busy, e.g. "Activating…".</summary>
        private string _busyText = string.Empty;
        public string BusyText
        {
            get => _busyText;
            set { _busyText = value; OnPropertyChanged(nameof(BusyText)); }
        }

        // -------------------------------------------------------------------
        // Panel visibility flags
        // -------------------------------------------------------------------

        private bool _showKeyEntry;
        /// <summary>
        /// The three panel flags are set together by Apply; setting one directly does not adjust
        /// the others.
        /// </summary>
        public bool ShowKeyEntry
        {
            get => _showKeyEntry;
            set { _showKeyEntry = value; OnPropertyChanged(nameof(ShowKeyEntry)); }
        }

        private bool _showLicensedPanel;
        public bool ShowLicensedPanel
        {
            get => _showLicensedPanel;
            set { _showLicensedPanel = value; OnPropertyChanged(nameof(ShowLicensedPanel)); }
        }

        private bool _showSubscribe;
        public bool ShowSubscribe
        {
            get => _showSubscribe;
            set { _showSubscribe = value; OnPropertyChanged(nameof(ShowSubscribe)); }
        }

        // -------------------------------------------------------------------
        // Display
        // -------------------------------------------------------------------

        private string _machineId = string.Empty;
        /// <summary>
        /// Display-only; nothing in this class assigns it, so it stays empty until a caller sets
        /// it.
        /// </summary>
        public string MachineId
        {
            get => _machineId;
            set { _machineId = value; OnPropertyChanged(nameof(MachineId)); }
        }

        // -------------------------------------------------------------------
        // Status
        // -------------------------------------------------------------------

        /// <summary>Shows a licence status (null = not checked yet): title, detail, colour and panels.</summary>
        public void Apply(LicenseStatus status)
        {
            // A null status is treated as Unknown, so Apply(null) yields "Licence status unknown",
            // grey colour, empty detail, and both key entry and subscribe shown.
            var state = status?.State ?? LicenseState.Unknown;
            switch (state)
            {
                case LicenseState.Licensed:
                    StatusTitle = "Licensed";
                    StatusColor = "#4CAF50";
                    break;
                case LicenseState.Trial:
                    // status cannot be null here, because a null status maps to Unknown and never
                    // reaches this case.
                    StatusTitle = $"Trial — {status.DaysRemaining} day(s) left";
                    StatusColor = "#59A7FF";
                    break;
                case LicenseState.TrialExpired:
                    StatusTitle = "Trial expired";
                    StatusColor = "#F2A900";
                    break;
                case LicenseState.NotActivated:
                    StatusTitle = "Not activated";
                    StatusColor = "#F2A900";
                    break;
                case LicenseState.Invalid:
                    StatusTitle = "Licence not valid";
                    StatusColor = "#C8102E";
                    break;
                default:
                    StatusTitle = "Licence status unknown";
                    StatusColor = "#AAAAAA";
                    break;
            }
            // For Licensed the detail joins holder, expiry date (yyyy-MM-dd) and message; Trim
            // removes the trailing space left when the message is empty or null. Every other state
            // shows just the message, or an empty string when status or its message is null.
            StatusDetail = state == LicenseState.Licensed
                ? $"Licensed to {status.LicensedTo} until {status.ExpiryUtc:yyyy-MM-dd}. {status.Message}".Trim()
                : status?.Message ?? string.Empty;
            ShowLicensedPanel = state == LicenseState.Licensed;
            // Reads ShowLicensedPanel, so it must follow the line above; this keeps the licensed
            // panel and the key-entry panel mutually exclusive.
            ShowKeyEntry = !ShowLicensedPanel;
            // Subscribe is offered for every state except Licensed and Trial, so TrialExpired,
            // NotActivated, Invalid and Unknown show both key entry and subscribe.
            ShowSubscribe = state != LicenseState.Licensed && state != LicenseState.Trial;
        }

        // -------------------------------------------------------------------
        // INotifyPropertyChanged
        // -------------------------------------------------------------------

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills the name only when no argument is given; every setter here passes
        /// nameof explicitly, so a renamed property keeps notifying under its new name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
