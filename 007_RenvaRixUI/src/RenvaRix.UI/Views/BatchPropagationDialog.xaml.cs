using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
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

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();   // a value typed, then Enter
            DialogResult = true;
        }
    }
}
