using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RenvaRix.Core.Rules;

namespace RenvaRix.UI.Views
{
    /// <summary>
    /// Picks which lift of a multi-lift wall to detail (or all of them) and, for all
    /// lifts, at which lift boundaries the vertical bars run through instead of
    /// stopping and lapping. A run of lifts may not be longer than the longest bar.
    /// </summary>
    public partial class WallLiftPickerDialog : Window
    {
        public class Boundary
        {
            public int Index { get; set; }
            public string Text { get; set; }
            public bool RunThrough { get; set; }
        }

        private readonly List<(int Index, double ZBottomMm, double ZTopMm, bool IsBottomLift, bool IsTopLift)> _lifts;
        private readonly List<Boundary> _boundaries = new List<Boundary>();
        private readonly double _maxRunMm;

        /// <summary>-1 = all lifts; otherwise the position of the picked lift in the list.</summary>
        public int SelectedLiftIndex { get; private set; } = -1;

        /// <summary>Boundaries (between lift b and b+1) where bars run through; null when one lift is picked.</summary>
        public HashSet<int>? RunThroughBoundaries { get; private set; }

        public WallLiftPickerDialog(
            List<(int Index, double ZBottomMm, double ZTopMm, bool IsBottomLift, bool IsTopLift)> lifts,
            string label, bool hasFoundationBelow, bool hasWallAbove,
            IEnumerable<bool> boundaryOnLevel, double maxRunMm)
        {
            InitializeComponent();
            _lifts = lifts;
            _maxRunMm = maxRunMm;
            HeaderText.Text = $"{label}: {lifts.Count} lifts";
            ContextText.Text = (hasFoundationBelow ? "Foundation below" : "No foundation below")
                             + " · " + (hasWallAbove ? "wall above" : "top storey");

            var items = new List<string> { "All lifts" };
            items.AddRange(lifts.Select((l, i) => $"Lift {i + 1}: {l.ZBottomMm:F0}–{l.ZTopMm:F0} mm"
                + (l.IsBottomLift ? " [BOTTOM]" : "") + (l.IsTopLift ? " [TOP]" : "")));
            LiftCombo.ItemsSource = items;

            var flags = boundaryOnLevel?.ToList() ?? new List<bool>();
            for (int b = 0; b < lifts.Count - 1; b++)
            {
                bool onLevel = b < flags.Count && flags[b];
                _boundaries.Add(new Boundary
                {
                    Index = b,
                    Text = $"Run bars through L{b + 1}/L{b + 2} at {lifts[b].ZTopMm:F0} mm" + (onLevel ? " (on a level)" : ""),
                    // A joint that is not on a level is a pour joint: bars run through it by default.
                    RunThrough = !onLevel && lifts[b + 1].ZTopMm - lifts[b].ZBottomMm <= maxRunMm,
                });
            }
            BoundaryList.ItemsSource = _boundaries;
            BoundaryHeader.Text = _boundaries.Count > 0 ? "Lift boundaries (all lifts only)" : "";
            LiftCombo.SelectedIndex = 0;
        }

        private void LiftCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => BoundaryList.IsEnabled = LiftCombo.SelectedIndex == 0;

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            SelectedLiftIndex = LiftCombo.SelectedIndex - 1;
            if (SelectedLiftIndex >= 0)
            {
                RunThroughBoundaries = null;
                DialogResult = true;
                return;
            }
            var runThrough = new HashSet<int>(_boundaries.Where(b => b.RunThrough).Select(b => b.Index));
            foreach (var (first, last) in LiftMergePlan.GroupRuns(_lifts.Count, runThrough))
            {
                double run = _lifts[last].ZTopMm - _lifts[first].ZBottomMm;
                if (run > _maxRunMm)
                {
                    ErrorText.Text = $"Lifts {first + 1}–{last + 1} would run {run:F0} mm, longer than the {_maxRunMm:F0} mm bar. Stop the bars at one of their boundaries.";
                    return;
                }
            }
            RunThroughBoundaries = runThrough;
            DialogResult = true;
        }
    }
}
