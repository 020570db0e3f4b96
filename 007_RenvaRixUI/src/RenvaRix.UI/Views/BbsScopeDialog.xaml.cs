using System.Windows;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.UI.Views
{
    /// <summary>Scope of the bar bending schedule: whole model, current selection or one category.</summary>
    public partial class BbsScopeDialog : Window
    {
        public BbsScopeDialog(BbsScopeViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
