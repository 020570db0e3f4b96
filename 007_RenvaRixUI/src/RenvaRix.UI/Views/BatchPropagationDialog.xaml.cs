using System.Windows;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.UI.Views
{
    /// <summary>Batch run settings: materials, cover, mode and the switches of the run.</summary>
    public partial class BatchPropagationDialog : Window
    {
        public BatchPropagationDialog(BatchPropagationViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
