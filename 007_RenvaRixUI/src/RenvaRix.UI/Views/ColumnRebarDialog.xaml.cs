/*
 * Shows the column rebar form over the given view model, which holds all edits; the dialog itself
 * only reports OK.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.UI.Views
{
    /// <summary>Column rebar: rectangular or circular section.</summary>
    public partial class ColumnRebarDialog : Window
    {
        public ColumnRebarDialog(ColumnRebarViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();   // a value typed, then Enter
            // Assigning DialogResult ends ShowDialog with true; closing any other way leaves it
            // false.
            DialogResult = true;
        }
    }
}
