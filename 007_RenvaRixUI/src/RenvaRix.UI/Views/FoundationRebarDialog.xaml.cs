using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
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

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();   // a value typed, then Enter
            DialogResult = true;
        }
    }
}
