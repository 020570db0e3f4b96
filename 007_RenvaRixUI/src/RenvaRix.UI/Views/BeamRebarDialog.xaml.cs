using System.Windows;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.UI.Views
{
    /// <summary>Beam rebar for one span.</summary>
    public partial class BeamRebarDialog : Window
    {
        public BeamRebarDialog(BeamRebarViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
