/*
 * Holds the settings for a batch propagation dialog and turns them into a BatchSettings for the
 * run. Both constructors first seed concrete and grade from ActiveSettings and reset cover to 0.
 * Each property setter stores its value and raises PropertyChanged under the property's own name
 * through OnPropertyChanged. While a run is going, ReportProgress feeds the progress fields.
 * ToBatchSettings then maps the display strings to core enum values, falling back to C30/37, Y450
 * or XC1 when the text is not recognised.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Engines;

namespace RenvaRix.UI.ViewModels;

public class BatchPropagationViewModel : INotifyPropertyChanged
{
	/// <summary>
	/// Entries must match the ParseConcrete cases character for character; any other text reaching
	/// ToBatchSettings becomes C30/37.
	/// </summary>
	public IReadOnlyList<string> ConcreteClasses { get; } = new string[7]
	{
		"C20/25", "C25/30", "C30/37", "C35/45", "C40/50", "C45/55", "C50/60"
	};

	/// <summary>
	/// Entries must match the ParseGrade cases exactly; unmatched text becomes Y450.
	/// </summary>
	public IReadOnlyList<string> SteelGrades { get; } = new string[3] { "Y450", "R250", "B500B" };

	/// <summary>
	/// ToBatchSettings only tests whether Mode starts with "Nominal", so any option text without
	/// that prefix selects design mode.
	/// </summary>
	public IReadOnlyList<string> ModeOptions { get; } = new string[2] { "Nominal (As,min)", "Design (requires loads)" };

	/// <summary>
	/// The concrete, grade and cover initialisers are overwritten by SeedFromProjectDefaults in
	/// both constructors; only mode and the flags keep these starting values.
	/// </summary>
	private string _concrete = "C30/37";

	private string _grade = "Y450";

	private double _cover = 35.0;

	private string _mode = "Nominal (As,min)";

	private bool _clearExisting = false;

	private bool _followAboveEnabled = true;

	private bool _starterBarsEnabled = true;

	private bool _isProcessing = false;

	private int _progressPercent = 0;

	private string _progressText = "Ready";

	public ObservableCollection<BatchElement> Elements { get; } = new ObservableCollection<BatchElement>();

	public BatchPropagationViewModel()
	{
		SeedFromProjectDefaults();
	}

	/// <summary>
	/// The argument is typed object: anything other than an IList&lt;BatchElement&gt;, null
	/// included, leaves Elements empty without an error. A matching list is copied in its own
	/// order.
	/// </summary>
	public BatchPropagationViewModel(object elements)
	{
		SeedFromProjectDefaults();
		if (elements is IList<BatchElement> list)
		{
			foreach (BatchElement element in list)
			{
				Elements.Add(element);
			}
		}
	}

	private void SeedFromProjectDefaults()
	{
		// Prefill the batch dialog with the loaded project's Project Defaults, so the
		// user sees the same concrete/grade/cover the place-time path would have used.
		ActiveSettings.LoadDefaults();
		// Fields are written directly, so no PropertyChanged is raised; this runs in the
		// constructor before any view reads the values.
		_concrete = ActiveSettings.DefaultConcrete;
		_grade    = ActiveSettings.DefaultGrade;
		// Cover 0 = "use per-type Project Defaults" in the propagation service; the user
		// only enters a number when they actually want to override.
		_cover    = 0.0;
	}

	/// <summary>
	/// Recomputed from ActiveSettings on every read, but this class never raises a change
	/// notification for it, so a bound tooltip only changes when the view reads it again.
	/// </summary>
	public string CoverDefaultsTooltip =>
		$"0 = use your per-type Project Defaults (Beam {ActiveSettings.CoverBeamMm:0}, Column {ActiveSettings.CoverColumnMm:0}, Wall {ActiveSettings.CoverWallMm:0}, Foundation {ActiveSettings.CoverFoundationMm:0}/{ActiveSettings.CoverFoundationBottomMm:0} mm). " +
		 "Enter a value to apply one cover to every element in this run.";

	public string ConcreteClass
	{
		get
		{
			return _concrete;
		}
		set
		{
			_concrete = value;
			OnPropertyChanged();
		}
	}

	public string Grade
	{
		get
		{
			return _grade;
		}
		set
		{
			_grade = value;
			OnPropertyChanged();
		}
	}

	public double CoverNominalMm
	{
		get
		{
			return _cover;
		}
		set
		{
			_cover = value;
			OnPropertyChanged();
		}
	}

	public string Mode
	{
		get
		{
			return _mode;
		}
		set
		{
			_mode = value;
			OnPropertyChanged();
		}
	}

	public bool ClearExistingBeforePropagate
	{
		get
		{
			return _clearExisting;
		}
		set
		{
			_clearExisting = value;
			OnPropertyChanged();
		}
	}

	public bool FollowAboveEnabled
	{
		get
		{
			return _followAboveEnabled;
		}
		set
		{
			_followAboveEnabled = value;
			OnPropertyChanged();
		}
	}

	public bool StarterBarsEnabled
	{
		get
		{
			return _starterBarsEnabled;
		}
		set
		{
			_starterBarsEnabled = value;
			OnPropertyChanged();
		}
	}

	public bool IsProcessing
	{
		get
		{
			return _isProcessing;
		}
		set
		{
			_isProcessing = value;
			OnPropertyChanged();
		}
	}

	public int ProgressPercent
	{
		get
		{
			return _progressPercent;
		}
		set
		{
			_progressPercent = value;
			OnPropertyChanged();
		}
	}

	public string ProgressText
	{
		get
		{
			return _progressText;
		}
		set
		{
			_progressText = value;
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// No notification is raised when Elements grows or shrinks, so a binding to this count is not
	/// refreshed by collection changes.
	/// </summary>
	public int ElementCount => Elements.Count;

	/// <summary>
	/// Integer arithmetic: current 3 of total 8 gives 300 / 8 = 37 percent. A total of 0 yields 0
	/// percent instead of dividing by zero. IsProcessing turns false once current reaches total.
	/// </summary>
	public void ReportProgress(int current, int total, string mark)
	{
		ProgressPercent = ((total > 0) ? (current * 100 / total) : 0);
		ProgressText = $"Processing {current}/{total}: {mark}";
		IsProcessing = current < total;
	}

	/// <summary>
	/// The single cover value goes to both DefaultCover and CoverOverride, so the seeded 0 reaches
	/// the service in both fields. Exposure is read from ActiveSettings at the moment this is
	/// called.
	/// </summary>
	public BatchSettings ToBatchSettings()
	{
		return new BatchSettings
		{
			NominalMode = Mode.StartsWith("Nominal"),
			DefaultConcrete = ParseConcrete(ConcreteClass),
			DefaultGrade = ParseGrade(Grade),
			Exposure = ParseExposure(ActiveSettings.DefaultExposure),
			DefaultCover = CoverNominalMm,
			CoverOverride = CoverNominalMm,
			ClearExistingBeforePropagate = ClearExistingBeforePropagate,
			FollowAboveEnabled = FollowAboveEnabled,
			StarterBarsEnabled = StarterBarsEnabled
		};
	}

	// Project's "Design exposure" setting — read fresh each time so a freshly-saved value
	// flows through without an explicit refresh hook.
	private static global::RenvaRix.Core.Models.ExposureClass ParseExposure(string s)
	{
		// A null, empty or unknown name gives XC1; Enum.TryParse also accepts a numeric string and
		// matches names case-sensitively here.
		return System.Enum.TryParse<global::RenvaRix.Core.Models.ExposureClass>(s, out global::RenvaRix.Core.Models.ExposureClass v)
			? v
			: global::RenvaRix.Core.Models.ExposureClass.XC1;
	}

	/// <summary>
	/// Matching is exact and case-sensitive, so "c30/37" or a trailing space falls to the C30/37
	/// default as well.
	/// </summary>
	private static global::RenvaRix.Core.Models.ConcreteClass ParseConcrete(string s)
	{
		return s switch
		{
			"C20/25" => global::RenvaRix.Core.Models.ConcreteClass.C20_25,
			"C25/30" => global::RenvaRix.Core.Models.ConcreteClass.C25_30,
			"C30/37" => global::RenvaRix.Core.Models.ConcreteClass.C30_37,
			"C35/45" => global::RenvaRix.Core.Models.ConcreteClass.C35_45,
			"C40/50" => global::RenvaRix.Core.Models.ConcreteClass.C40_50,
			"C45/55" => global::RenvaRix.Core.Models.ConcreteClass.C45_55,
			"C50/60" => global::RenvaRix.Core.Models.ConcreteClass.C50_60,
			_ => global::RenvaRix.Core.Models.ConcreteClass.C30_37,
		};
	}

	private static global::RenvaRix.Core.Models.SteelGrade ParseGrade(string s)
	{
		return s switch
		{
			"Y450" => global::RenvaRix.Core.Models.SteelGrade.Y450,
			"R250" => global::RenvaRix.Core.Models.SteelGrade.R250,
			"B500B" => global::RenvaRix.Core.Models.SteelGrade.B500B,
			_ => global::RenvaRix.Core.Models.SteelGrade.Y450,
		};
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// CallerMemberName fills in the calling property's name, so setters call this with no
	/// argument.
	/// </summary>
	protected void OnPropertyChanged([CallerMemberName] string? n = null)
	{
		this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
	}
}
