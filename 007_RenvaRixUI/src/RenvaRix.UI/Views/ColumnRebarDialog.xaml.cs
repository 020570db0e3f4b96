using System.Windows;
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

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
