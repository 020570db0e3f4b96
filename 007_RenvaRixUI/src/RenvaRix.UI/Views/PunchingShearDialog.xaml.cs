/*
 * Shows a PunchingShearViewModel through binding; OK sets DialogResult true, which closes the
 * window and makes ShowDialog return true.
 */
using System.Windows;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.UI.Views
{
    public partial class PunchingShearDialog : Window
    {
        public PunchingShearDialog(PunchingShearViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
