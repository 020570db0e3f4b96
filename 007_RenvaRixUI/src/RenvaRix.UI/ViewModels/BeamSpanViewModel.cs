/*
 * Holds one beam span's editable geometry, bar layout, link and support choices, and ToInput packs
 * them into a BeamRebarInput for the core engine. Shape codes and stirrup kinds are carried inside
 * the display strings. ShapeCode, MiddleClipShapeCode and the stirrup mapping recover them by
 * exact match or by substring, so list texts must keep those markers. The bottom bar shape also
 * drives the hook side: its setter forces _btmHookSide and announces every dependent property.
 * Derived flags such as ShowMiddle and ShowAdditionalBottom are announced from the setters of the
 * values they read.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RenvaRix.Core.Engines;

namespace RenvaRix.UI.ViewModels;

public class BeamSpanViewModel : INotifyPropertyChanged
{
	/// <summary>
	/// Feeds both Label ("Span 2") and the member mark sent to the engine ("B2").
	/// </summary>
	private int _num = 1;

	private double _span = 6000.0;

	private double _bw = 300.0;

	private double _h = 500.0;

	public IReadOnlyList<int> BarDiaOptions { get; } = new int[7] { 8, 10, 12, 16, 20, 25, 32 };

	private int _btmDia = 16;

	private int _btmCount = 3;

	/// <summary>
	/// A spliced shape pairs with the "Both sides" hook default below, the same pairing the
	/// BottomBarShape setter enforces.
	/// </summary>
	private string _btmShape = "Spliced 2× cranked (2× SC-37, lap at support)";

	private int _topDia = 12;

	private int _topCount = 2;

	private string _topShape = "Cranked / L-bar (SC-37)";

	private bool _addBtmEnabled = false;

	private int _addBtmCount = 2;

	private int _addBtmDia = 12;

	private bool _addTopEnabled = false;

	private int _addTopCount = 2;

	private int _addTopDia = 12;

	private int _midCount = 0;

	private int _midDia = 12;

	public IReadOnlyList<string> MiddleClipShapeOptions { get; } = new string[3]
	{
		"SC-38 closing clip (3-seg ⊓)",
		"SC-85 Z-clip (4-seg)",
		"None"
	};

	private string _midClipShape = "SC-38 closing clip (3-seg ⊓)";

	private bool _intStirrups;

	private int _lkDia = 8;

	private double _lkSpc = 200.0;

	/// <summary>
	/// ToInput reads this by substring: text containing "99-60" maps to the SC99-60 link, otherwise
	/// text containing "72" maps to the U-bar with pins, and anything else, this default included,
	/// maps to SC60.
	/// </summary>
	private string _stType = "SC-60  Closed rectangular link";

	public IReadOnlyList<int> IntermediateTotalLegsOptions { get; } = new int[5] { 4, 5, 6, 7, 8 };

	private int _intTotal = 4;

	private string _leftSup = "Pinned";

	private string _rightSup = "Pinned";

	public event PropertyChangedEventHandler? PropertyChanged;

	private void OnPropertyChanged([CallerMemberName] string? n = null)
	{
		this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
	}

	public int SpanNumber
	{
		get
		{
			return _num;
		}
		set
		{
			_num = value;
			OnPropertyChanged();
			// Label is computed from _num, so its change has to be announced here by name.
			OnPropertyChanged("Label");
		}
	}

	public string Label => $"Span {_num}";

	public double SpanMm
	{
		get
		{
			return _span;
		}
		set
		{
			_span = value;
			OnPropertyChanged();
		}
	}

	public double WebWidthMm
	{
		get
		{
			return _bw;
		}
		set
		{
			_bw = value;
			OnPropertyChanged();
		}
	}

	public double TotalDepthMm
	{
		get
		{
			return _h;
		}
		set
		{
			_h = value;
			OnPropertyChanged();
			// ShowMiddle depends on depth, for example 650 mm shows the middle bars even when
			// their count is 0.
			OnPropertyChanged("ShowMiddle");
		}
	}

	public int BottomBarDia
	{
		get
		{
			return _btmDia;
		}
		set
		{
			_btmDia = value;
			OnPropertyChanged();
		}
	}

	public int BottomBarCount
	{
		get
		{
			return _btmCount;
		}
		set
		{
			_btmCount = value;
			OnPropertyChanged();
		}
	}

	public string BottomBarShape
	{
		get
		{
			return _btmShape;
		}
		set
		{
			_btmShape = value;
			OnPropertyChanged();
			// Writes the field, not BottomHookSide, because that setter refuses changes unless the
			// shape is cranked. The checks run in order, and the spliced text also contains "37".
			// It is therefore caught before the "37" branch, which keeps an existing Left or Right
			// choice and otherwise picks "Left only". A shape matching no branch keeps the
			// previous side.
			if (value == "Straight (SC-20)")
			{
				_btmHookSide = "None";
			}
			else if (value == "Bent up (SC-38)")
			{
				_btmHookSide = "Both sides";
			}
			else if (value?.StartsWith("Spliced") == true)
			{
				_btmHookSide = "Both sides";
			}
			else if (value?.Contains("37") == true && _btmHookSide != "Left only" && _btmHookSide != "Right only")
			{
				_btmHookSide = "Left only";
			}
			OnPropertyChanged("BottomHookSide");
			OnPropertyChanged("IsBottomHookEnabled");
			OnPropertyChanged("HookSideOptions");
		}
	}

	/// <summary>
	/// Only the exact cranked text enables hook editing; a spliced shape, though built from SC-37
	/// bars, does not.
	/// </summary>
	public bool IsBottomHookEnabled => _btmShape == "Cranked / L-bar (SC-37)";

	public int TopBarDia
	{
		get
		{
			return _topDia;
		}
		set
		{
			_topDia = value;
			OnPropertyChanged();
		}
	}

	public int TopBarCount
	{
		get
		{
			return _topCount;
		}
		set
		{
			_topCount = value;
			OnPropertyChanged();
		}
	}

	public string TopBarShape
	{
		get
		{
			return _topShape;
		}
		set
		{
			_topShape = value;
			OnPropertyChanged();
		}
	}

	public bool AdditionalBottomEnabled
	{
		get
		{
			return _addBtmEnabled;
		}
		set
		{
			_addBtmEnabled = value;
			OnPropertyChanged();
			OnPropertyChanged("ShowAdditionalBottom");
		}
	}

	public bool ShowAdditionalBottom => AdditionalBottomEnabled;

	public int AdditionalBottomBarCount
	{
		get
		{
			return _addBtmCount;
		}
		set
		{
			_addBtmCount = value;
			OnPropertyChanged();
		}
	}

	public int AdditionalBottomBarDia
	{
		get
		{
			return _addBtmDia;
		}
		set
		{
			_addBtmDia = value;
			OnPropertyChanged();
		}
	}

	public bool AdditionalTopEnabled
	{
		get
		{
			return _addTopEnabled;
		}
		set
		{
			_addTopEnabled = value;
			OnPropertyChanged();
			OnPropertyChanged("ShowAdditionalTop");
		}
	}

	public bool ShowAdditionalTop => AdditionalTopEnabled;

	public int AdditionalTopBarCount
	{
		get
		{
			return _addTopCount;
		}
		set
		{
			_addTopCount = value;
			OnPropertyChanged();
		}
	}

	public int AdditionalTopBarDia
	{
		get
		{
			return _addTopDia;
		}
		set
		{
			_addTopDia = value;
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// True at 600 mm depth or more, or whenever middle bars were entered, so a shallower beam with
	/// bars still shows them.
	/// </summary>
	public bool ShowMiddle => _h >= 600.0 || MiddleBarCount > 0;

	public int MiddleBarCount
	{
		get
		{
			return _midCount;
		}
		set
		{
			_midCount = value;
			OnPropertyChanged();
			OnPropertyChanged("ShowMiddle");
		}
	}

	public int MiddleBarDia
	{
		get
		{
			return _midDia;
		}
		set
		{
			_midDia = value;
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Always straight: the setter discards writes, so ToInput always sends shape code "20" for
	/// middle bars.
	/// </summary>
	public string MiddleBarShape
	{
		get
		{
			return "Straight (SC-20)";
		}
		set
		{
		}
	}

	public string MiddleClipShape
	{
		get
		{
			return _midClipShape;
		}
		set
		{
			_midClipShape = value;
			OnPropertyChanged();
			OnPropertyChanged("MiddleBarClosureClips");
		}
	}

	/// <summary>
	/// Any text other than "None", compared ignoring case, turns closure clips on, including null.
	/// </summary>
	public bool MiddleBarClosureClips => !string.Equals(_midClipShape, "None", System.StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Text containing "85" gives "85", the exact text "None" gives "None", and anything else, null
	/// included, gives "38".
	/// </summary>
	public string MiddleClipShapeCode => _midClipShape?.Contains("85") == true ? "85" : (_midClipShape == "None" ? "None" : "38");

	public IReadOnlyList<string> BottomBarShapes { get; } = new string[4] { "Straight (SC-20)", "Cranked / L-bar (SC-37)", "Bent up (SC-38)", "Spliced 2× cranked (2× SC-37, lap at support)" };

	public IReadOnlyList<string> TopBarShapes { get; } = new string[2] { "Straight (SC-20)", "Cranked / L-bar (SC-37)" };

	public IReadOnlyList<string> MiddleBarShapes { get; } = new string[1] { "Straight (SC-20)" };

	public IReadOnlyList<string> BarShapes { get; } = new string[2] { "Straight (SC-20)", "Cranked / L-bar (SC-37)" };

	public IReadOnlyList<int> BarDiameters { get; } = new int[8] { 8, 10, 12, 16, 20, 25, 32, 40 };

	public int LinkDia
	{
		get
		{
			return _lkDia;
		}
		set
		{
			_lkDia = value;
			OnPropertyChanged();
		}
	}

	public double LinkSpacingMm
	{
		get
		{
			return _lkSpc;
		}
		set
		{
			_lkSpc = value;
			OnPropertyChanged();
		}
	}

	public string StirrupType
	{
		get
		{
			return _stType;
		}
		set
		{
			_stType = value;
			OnPropertyChanged();
		}
	}

	public bool IntermediateStirrupsEnabled
	{
		get
		{
			return _intStirrups;
		}
		set
		{
			_intStirrups = value;
			OnPropertyChanged();
		}
	}

	public int IntermediateTotalLegs
	{
		get
		{
			return _intTotal;
		}
		set
		{
			_intTotal = value;
			OnPropertyChanged();
		}
	}

	public string LeftSupport
	{
		get
		{
			return _leftSup;
		}
		set
		{
			_leftSup = value;
			OnPropertyChanged();
		}
	}

	public string RightSupport
	{
		get
		{
			return _rightSup;
		}
		set
		{
			_rightSup = value;
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Returns a new array on each read. An unrecognised shape falls through to all four sides.
	/// </summary>
	public IReadOnlyList<string> HookSideOptions
	{
		get
		{
			if (_btmShape == "Cranked / L-bar (SC-37)")
			{
				return new string[2] { "Left only", "Right only" };
			}
			if (_btmShape == "Bent up (SC-38)")
			{
				return new string[1] { "Both sides" };
			}
			if (_btmShape == "Straight (SC-20)")
			{
				return new string[1] { "None" };
			}
			if (_btmShape?.StartsWith("Spliced") == true)
			{
				return new string[1] { "Both sides" };
			}
			return new string[4] { "Left only", "Right only", "Both sides", "None" };
		}
	}

	private string _btmHookSide = "Both sides";

	private string _midHookSide = "Both sides";

	public string BottomHookSide
	{
		get
		{
			return _btmHookSide;
		}
		set
		{
			// A write while the shape is not cranked is dropped and no notification is raised.
			if (IsBottomHookEnabled)
			{
				_btmHookSide = value;
				OnPropertyChanged();
			}
		}
	}

	public string TopHookSide => "Both sides";

	public string MiddleHookSide
	{
		get
		{
			return _midHookSide;
		}
		set
		{
			_midHookSide = value;
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// The spliced shape gives "37S"; any text not listed, null included, gives "20".
	/// </summary>
	public string ShapeCode(string shapeStr)
	{
		return shapeStr switch
		{
			"Cranked / L-bar (SC-37)" => "37", 
			"Hook (SC-55)" => "55", 
			"Bent up (SC-38)" => "38", 
			"Spliced 2× cranked (2× SC-37, lap at support)" => "37S", 
			_ => "20", 
		};
	}

	/// <summary>
	/// Disabled additional bars are sent as count 0 and diameter 0 even when their fields hold
	/// values. NominalMode is always true here, and the design code is read from ActiveSettings at
	/// call time.
	/// </summary>
	public BeamRebarInput ToInput()
	{
		return new BeamRebarInput
		{
			MemberMark = "B" + _num,
			SpanMm = SpanMm,
			WebWidthMm = WebWidthMm,
			TotalDepthMm = TotalDepthMm,
			LeftSupport = ParseSupport<BeamSupportLeft>(LeftSupport),
			RightSupport = ParseSupport<BeamSupportRight>(RightSupport),
			BottomBarCount = BottomBarCount,
			BottomBarDiameterMm = BottomBarDia,
			AdditionalBottomBarCount = (AdditionalBottomEnabled ? AdditionalBottomBarCount : 0),
			AdditionalBottomBarDiameterMm = (AdditionalBottomEnabled ? AdditionalBottomBarDia : 0),
			AdditionalTopBarCount = (AdditionalTopEnabled ? AdditionalTopBarCount : 0),
			AdditionalTopBarDiameterMm = (AdditionalTopEnabled ? AdditionalTopBarDia : 0),
			TopBarCount = TopBarCount,
			TopBarDiameterMm = TopBarDia,
			MiddleBarCount = MiddleBarCount,
			MiddleBarDiameterMm = MiddleBarDia,
			LinkDiameterMm = LinkDia,
			LinkSpacingMm = LinkSpacingMm,
			IntermediateStirrupsEnabled = IntermediateStirrupsEnabled,
			IntermediateTotalLegs = IntermediateTotalLegs,
			MiddleBarClosureClips = MiddleBarClosureClips,
			MiddleClipShape = MiddleClipShapeCode,
			BottomBarShapeCode = ShapeCode(BottomBarShape),
			TopBarShapeCode = ShapeCode(TopBarShape),
			MiddleBarShapeCode = ShapeCode(MiddleBarShape),
			StirrupType = ((StirrupType?.Contains("99-60") ?? false) ? global::RenvaRix.Core.Engines.StirrupType.SC99_60_ClosedLink : ((!(StirrupType?.Contains("72") ?? false)) ? global::RenvaRix.Core.Engines.StirrupType.SC60_ClosedLink : global::RenvaRix.Core.Engines.StirrupType.SC72_UBar_SC55_Pin)),
			NominalMode = true,
			Cover = new global::RenvaRix.Core.Models.CoverSpec
			{
				// Cover is fixed at 35 mm; no property of this class feeds it.
				CoverNominal = 35.0
			},
			DesignCode = global::RenvaRix.Core.Codes.ActiveSettings.DesignCode
		};
	}

	private static T ParseSupport<T>(string s) where T : struct
	{
		// Spaces become underscores and case is ignored, so "pinned" matches a member named
		// Pinned. Null or unknown text gives default(T), the enum's zero value, and a numeric
		// string is also accepted by Enum.TryParse.
		if (System.Enum.TryParse<T>(s?.Replace(" ", "_"), ignoreCase: true, out var result))
		{
			return result;
		}
		return default(T);
	}
}
