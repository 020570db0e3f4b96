/*
 * Shows the beam rebar form over the given view model and closes with a true result on OK.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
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

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();   // a value typed, then Enter
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
