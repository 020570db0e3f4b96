using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RenvaRix.UI.Views
{
    /// <summary>
    /// Batch by Filter: ticks the levels and the categories whose elements go
    /// to the nominal batch, and its Follow above / Starter bars switches.
    /// All categories and both switches start ticked, no level does.
    /// </summary>
    public partial class BatchFilterDialog : Window
    {
        public class Choice
        {
            public string Name { get; set; }
            public bool IsChecked { get; set; }
        }

        private readonly List<Choice> _levels;
        private readonly List<Choice> _categories;

        public List<string> SelectedLevels { get; private set; } = new List<string>();
        public List<string> SelectedCategories { get; private set; } = new List<string>();
        /// <summary>The Follow above and Starter bars switches, handed to the propagation dialog.</summary>
        public bool FollowAbove => FollowAboveBox.IsChecked == true;
        public bool StarterBars => StarterBarsBox.IsChecked == true;

        public BatchFilterDialog(IEnumerable<string> levelNames, IEnumerable<string> categoryNames)
        {
            InitializeComponent();
            _levels = levelNames.Select(n => new Choice { Name = n }).ToList();
            _categories = categoryNames.Select(n => new Choice { Name = n, IsChecked = true }).ToList();
            LevelList.ItemsSource = _levels;
            CategoryList.ItemsSource = _categories;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            SelectedLevels = _levels.Where(c => c.IsChecked).Select(c => c.Name).ToList();
            SelectedCategories = _categories.Where(c => c.IsChecked).Select(c => c.Name).ToList();
            if (SelectedLevels.Count == 0 || SelectedCategories.Count == 0)
            {
                ErrorText.Text = "Tick at least one level and one category.";
                return;
            }
            DialogResult = true;
        }
    }
}
