/*
 * Backs the bar bending schedule scope dialog, where ScopeMode is the one stored choice. Three
 * boolean properties expose ScopeMode to radio buttons. The caller fills Categories with
 * BbsScopeCategoryItem entries, and each entry labels itself with its element count. Change
 * notices cascade: the ScopeMode setter announces the booleans and CategoryListEnabled, and
 * OnPropertyChanged adds SummaryText whenever one of its four inputs changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RenvaRix.UI.ViewModels;

/// <summary>One entry in the schedule-scope category picker.</summary>
public class BbsScopeCategoryItem : INotifyPropertyChanged
{
	public string Name { get; set; } = string.Empty;

	/// <summary>Number of elements in this category.</summary>
	public int ElementCount { get; set; }

	/// <summary>
	/// Name "Beams" with ElementCount 12 shows "Beams  (12)"; a count of 0 or less shows the name
	/// alone. Neither setter raises a notification, so changes after binding are not announced.
	/// </summary>
	public string DisplayLabel => ElementCount > 0 ? $"{Name}  ({ElementCount})" : Name;

	public event PropertyChangedEventHandler? PropertyChanged;

	protected void OnPropertyChanged([CallerMemberName] string? n = null)
		=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>
/// View model for the Create Bar Bending Schedule scope picker — lets the user choose
/// schedule scope (whole model / current selection / single category) from a flat
/// radio + category list.
/// </summary>
public class BbsScopeViewModel : INotifyPropertyChanged
{
	public ObservableCollection<BbsScopeCategoryItem> Categories { get; } = new();

	private BbsScopeMode _scopeMode = BbsScopeMode.WholeModel;
	public BbsScopeMode ScopeMode
	{
		get => _scopeMode;
		// Raising ScopeMode here also makes OnPropertyChanged announce SummaryText.
		set { _scopeMode = value; OnPropertyChanged(); OnPropertyChanged(nameof(ScopeIsWholeModel)); OnPropertyChanged(nameof(ScopeIsCurrentSelection)); OnPropertyChanged(nameof(ScopeIsSingleCategory)); OnPropertyChanged(nameof(CategoryListEnabled)); }
	}

	public bool ScopeIsWholeModel
	{
		get => _scopeMode == BbsScopeMode.WholeModel;
		// A false write is ignored: when another radio button is checked, this one is set false,
		// and acting on that would overwrite the mode just chosen.
		set { if (value) ScopeMode = BbsScopeMode.WholeModel; }
	}

	public bool ScopeIsCurrentSelection
	{
		get => _scopeMode == BbsScopeMode.CurrentSelection;
		set { if (value) ScopeMode = BbsScopeMode.CurrentSelection; }
	}

	public bool ScopeIsSingleCategory
	{
		get => _scopeMode == BbsScopeMode.SingleCategory;
		set { if (value) ScopeMode = BbsScopeMode.SingleCategory; }
	}

	private bool _hasCurrentSelection;
	public bool HasCurrentSelection
	{
		get => _hasCurrentSelection;
		// For example, a count of 1 shows "1 element" and a count of 3 shows "3 elements". The
		// count is ignored when HasCurrentSelection is false.
		set { _hasCurrentSelection = value; OnPropertyChanged(); OnPropertyChanged(nameof(CurrentSelectionLabel)); }
	}

	private int _currentSelectionCount;
	public int CurrentSelectionCount
	{
		get => _currentSelectionCount;
		set { _currentSelectionCount = value; OnPropertyChanged(); OnPropertyChanged(nameof(CurrentSelectionLabel)); }
	}

	public string CurrentSelectionLabel =>
		HasCurrentSelection ? $"Current selection  ({CurrentSelectionCount} element{(CurrentSelectionCount == 1 ? "" : "s")})"
							: "Current selection  (no eligible elements selected)";

	private BbsScopeCategoryItem? _selectedCategory;
	public BbsScopeCategoryItem? SelectedCategory
	{
		get => _selectedCategory;
		// This setter names SelectedCategory, which OnPropertyChanged extends with a SummaryText
		// notice, since the summary names the chosen category.
		set { _selectedCategory = value; OnPropertyChanged(); }
	}

	public bool CategoryListEnabled => ScopeMode == BbsScopeMode.SingleCategory;

	/// <summary>Human-readable summary of what'll be scheduled — surface it on the dialog
	/// so the user sees context without having to watch the resulting row count.</summary>
	public string SummaryText
	{
		get
		{
			// Any value outside the three known modes gives an empty summary.
			switch (_scopeMode)
			{
				case BbsScopeMode.WholeModel:
					return "All reinforcement in the model will be included.";
				case BbsScopeMode.CurrentSelection:
					return HasCurrentSelection
						? $"Schedule will include reinforcement on the {CurrentSelectionCount} currently selected element(s)."
						: "Select one or more reinforced elements in Revit, then re-open this dialog.";
				case BbsScopeMode.SingleCategory:
					return SelectedCategory is null
						? "Pick a category from the list."
						: $"Schedule will include all reinforcement on {SelectedCategory.Name}.";
				default:
					return string.Empty;
			}
		}
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	protected void OnPropertyChanged([CallerMemberName] string? n = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
		// Only these four names trigger the extra notice; the SummaryText notice itself is raised
		// directly and so cannot recurse.
		if (n == nameof(ScopeMode) || n == nameof(SelectedCategory) || n == nameof(HasCurrentSelection) || n == nameof(CurrentSelectionCount))
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SummaryText)));
	}
}
