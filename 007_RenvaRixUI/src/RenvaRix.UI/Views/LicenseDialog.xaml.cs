/*
 * Opens a modal licence window whose view model is filled from LicenseManager.Instance when it is
 * built. Each button passes its licence call to Run. Run executes the call on a pool thread, shows
 * a busy text meanwhile, and applies the returned status to the view model.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using RenvaRix.Licensing;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.UI.Views
{
    /// <summary>Licence window: status, activate a key, start the trial, deactivate, machine id.</summary>
    public partial class LicenseDialog : Window
    {
        private readonly LicenseViewModel _vm = new LicenseViewModel();

        private LicenseDialog()
        {
            InitializeComponent();
            DataContext = _vm;
            _vm.MachineId = LicenseManager.Instance.GetFingerprint();
            _vm.Apply(LicenseManager.Instance.Current);
        }

        public static void Show(IntPtr owner)
        {
            var d = new LicenseDialog();
            if (owner != IntPtr.Zero) new WindowInteropHelper(d).Owner = owner;
            d.ShowDialog();
        }

        /// <summary>
        /// The await returns to the UI thread, so Apply and the Busy reset run there; finally
        /// clears Busy even when op throws.
        /// </summary>
        private async void Run(string busyText, Func<LicenseStatus> op)
        {
            _vm.BusyText = busyText;
            _vm.Busy = true;
            try { _vm.Apply(await Task.Run(op)); }
            finally { _vm.Busy = false; }
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
            => Run("Activating…", () => LicenseManager.Instance.Activate(_vm.KeyInput));

        private void Trial_Click(object sender, RoutedEventArgs e)
            => Run("Starting trial…", () => LicenseManager.Instance.StartTrial());

        /// <summary>
        /// Deactivate returns nothing here, so the status is read from Current afterwards.
        /// </summary>
        private void Deactivate_Click(object sender, RoutedEventArgs e)
            => Run("Deactivating…", () => { LicenseManager.Instance.Deactivate(); return LicenseManager.Instance.Current; });
    }
}
