using System.Windows;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.UI.Views
{
    /// <summary>Foundation rebar: pad, strip, pile cap or raft.</summary>
    public partial class FoundationRebarDialog : Window
    {
        public FoundationRebarDialog(FoundationRebarViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
