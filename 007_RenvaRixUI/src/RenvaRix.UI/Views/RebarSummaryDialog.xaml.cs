using System.Windows;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.UI.Views
{
    /// <summary>Bars placed for one element, with totals and warnings.</summary>
    public partial class RebarSummaryDialog : Window
    {
        public RebarSummaryDialog(RebarSummaryViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
