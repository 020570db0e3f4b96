/*
 * Edits a SettingsViewModel bound as the DataContext. On OK it pushes a focused text box's pending
 * text into the view model, then calls Apply, then closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.UI.Views
{
    /// <summary>Project defaults; Save writes them into ActiveSettings.</summary>
    public partial class SettingsDialog : Window
    {
        private readonly SettingsViewModel _vm;

        public SettingsDialog(SettingsViewModel vm)
        {
            InitializeComponent();
            DataContext = _vm = vm;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();   // a value typed, then Enter
            // Apply comes after that flush so the value typed last is included; a TextBox binding
            // updates its source on lost focus unless told otherwise.
            _vm.Apply();
            DialogResult = true;
        }
    }
}
