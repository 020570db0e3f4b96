/*
 * Collects column section, bar, link, load and splice choices as bindable properties, most of them
 * picker strings. ToInput turns them into a ColumnRebarInput, reading labels by prefix, by
 * substring or by the first run of digits. The IsCircular setter ties section shape to helical
 * links and the top condition, and IsHelical decides whether the helix-pitch-code picker is shown.
 * A static field carries the last chosen helix pitch code into later instances. The object-taking
 * constructor reads geometry by reflection from any object with matching property names, so it
 * does not depend on one DTO type.
 */
using System.Collections.Generic;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;

namespace RenvaRix.UI.ViewModels;

/// <summary>
/// MemberMark, ConcreteClass, Grade and the ParseConcrete, ParseGrade and MakeCover helpers used in
/// ToInput are inherited from ElementRebarViewModelBase.
/// </summary>
public class ColumnRebarViewModel : ElementRebarViewModelBase
{
    // ── Section ────────────────────────────────────────────────────────────
    public IReadOnlyList<string> SectionTypes { get; } = new[]
    {
        "Rectangular", "Circular",
    };

    private bool _isCircular;
    public bool IsCircular
    {
        get => _isCircular;
        set
        {
            // The early return stops a repeated assignment from resetting the helical and
            // top-condition choices.
            if (_isCircular == value) return;
            // After the early return, value always differs from the old state. So the first branch
            // runs exactly on rectangular to circular, and the second exactly on circular to
            // rectangular.
            bool wasRect = !_isCircular;
            _isCircular = value;
            // Circular columns: default to helical links with a straight
            // top condition. The user can still override both manually.
            if (wasRect && value)
            {
                // Backing fields are written directly, bypassing the IsHelical and TopCondition
                // setters, so their notifications are raised together below. Going back to
                // rectangular turns helical off but leaves the top condition unchanged.
                _isHelical = true;
                _topCond = "Straight (SC-20)";
            }
            // Leaving Circular: switch helical off so a rectangular
            // column doesn't silently run with helical links.
            else if (!wasRect && !value)
            {
                _isHelical = false;
            }
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowCircular)); OnPropertyChanged(nameof(ShowRect));
            OnPropertyChanged(nameof(IsHelical));
            OnPropertyChanged(nameof(ShowHelixPitchCode));
            OnPropertyChanged(nameof(TopCondition));
        }
    }

    /// <summary>
    /// The lock only drives IsTopConditionEditable. The TopCondition setter does not check it.
    /// </summary>
    private bool _isTopCondLocked;
    public bool IsTopConditionLocked
    {
        get => _isTopCondLocked;
        set
        {
            if (_isTopCondLocked == value) return;
            _isTopCondLocked = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsTopConditionEditable));
        }
    }
    public bool IsTopConditionEditable => !_isTopCondLocked;
    public bool ShowRect => !IsCircular;
    public bool ShowCircular => IsCircular;

    // ── Properties ─────────────────────────────────────────────────────────
    private double _widthMm = 400;
    public double WidthMm { get => _widthMm; set { _widthMm = value; OnPropertyChanged(); } }

    private double _depthMm = 400;
    public double DepthMm { get => _depthMm; set { _depthMm = value; OnPropertyChanged(); } }

    private double _diameterMm = 400;
    /// <summary>
    /// ToInput sends width, depth and diameter together, whatever the section type.
    /// </summary>
    public double DiameterMm { get => _diameterMm; set { _diameterMm = value; OnPropertyChanged(); } }

    private double _heightMm = 3000;
    public double HeightMm { get => _heightMm; set { _heightMm = value; OnPropertyChanged(); } }

    private int _longBarDia = 20;
    public int LongBarDia { get => _longBarDia; set { _longBarDia = value; OnPropertyChanged(); } }

    private int _linkDia = 8;
    public int LinkDia { get => _linkDia; set { _linkDia = value; OnPropertyChanged(); } }

    /// <summary>Spacing options with an explicit Auto option first.</summary>
    public System.Collections.Generic.List<string> LinkSpacingOptions { get; } = new()
    {
        "Auto (per code)", "100 mm c/c", "125 mm c/c", "150 mm c/c", "175 mm c/c",
        "200 mm c/c", "225 mm c/c", "250 mm c/c", "300 mm c/c",
    };

    /// <summary>
    /// Any label starting with "Auto" makes LinkSpacingOverrideMm return 0.
    /// </summary>
    private string _selectedLinkSpacing = "Auto (per code)";
    public string SelectedLinkSpacing
    {
        get => _selectedLinkSpacing;
        set { _selectedLinkSpacing = value; OnPropertyChanged(); }
    }

    public System.Collections.Generic.List<string> OuterLinkShapeOptions { get; } = new()
    {
        "SC-60 (closed rect)", "SC 99-60 (135° hooks)",
    };

    private string _outerLinkShape = "SC-60 (closed rect)";
    public string OuterLinkShape
    {
        get => _outerLinkShape;
        set { _outerLinkShape = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// "SC 99-60 (135° hooks)" gives "99-60". "SC-60 (closed rect)" and null give "60", because
    /// "SC-" does not match the "SC 99" prefix.
    /// </summary>
    private string ResolveOuterLinkShapeCode()
        => _outerLinkShape != null && _outerLinkShape.StartsWith("SC 99", System.StringComparison.OrdinalIgnoreCase)
            ? "99-60" : "60";

    /// <summary>
    /// Returns 0 for empty text, any Auto label, or text with no digits. Otherwise it returns the
    /// first run of digits, stopping at the first non-digit after it; for example, "125 mm c/c"
    /// gives 125.
    /// </summary>
    private double LinkSpacingOverrideMm()
    {
        if (string.IsNullOrEmpty(_selectedLinkSpacing)) return 0;
        if (_selectedLinkSpacing.StartsWith("Auto", System.StringComparison.OrdinalIgnoreCase)) return 0;
        var digits = new System.Text.StringBuilder();
        foreach (var ch in _selectedLinkSpacing)
        {
            if (char.IsDigit(ch)) digits.Append(ch);
            else if (digits.Length > 0) break;
        }
        if (digits.Length == 0) return 0;
        return double.TryParse(digits.ToString(), out var mm) ? mm : 0;
    }

    private double _nEdKN;
    public double NEdKN { get => _nEdKN; set { _nEdKN = value; OnPropertyChanged(); } }
    /// <summary>
    /// Defaults to true here, unlike the beam view-model's NominalMode.
    /// </summary>
    private bool _nominalMode = true;
    public bool NominalMode { get => _nominalMode; set { _nominalMode = value; OnPropertyChanged(); } }
    private bool _followAboveEnabled = true;
    public bool FollowAboveEnabled
    {
        get => _followAboveEnabled;
        set { _followAboveEnabled = value; OnPropertyChanged(); }
    }
    private bool _starterBarsEnabled = true;
    public bool StarterBarsEnabled
    {
        get => _starterBarsEnabled;
        set { _starterBarsEnabled = value; OnPropertyChanged(); }
    }
    private double _covNom = 35;
    public override double CoverNominalMm { get => _covNom; set { _covNom = value; OnPropertyChanged(); } }

    /// <summary>
    /// This is also written directly by the IsCircular setter.
    /// </summary>
    private bool _isHelical;
    public bool IsHelical
    {
        get => _isHelical;
        set
        {
            if (_isHelical == value) return;
            _isHelical = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowHelixPitchCode));
        }
    }

    // ── Helix pitch code (shown only when IsHelical is true) ──────────────────────
    public IReadOnlyList<string> HelixPitchCodes { get; } = new[]
    {
        "SANS 10100-1 (Cl. 4.11.4.7)",
        "SANS 51992-1 (Cl. 9.5.3)",
    };

    // Session-scoped: when the user explicitly picks a helical-pitch code,
    // remember it for the rest of this app session so the next helical column
    // opens with the same code already selected. Shared across all instances;
    // not persisted — resets on app restart.
    private static string _lastSessionHelixPitchCode;

    /// <summary>
    /// The initializer runs once for each new instance, so it reads the static last-pick value at
    /// construction time.
    /// </summary>
    private string _helixPitchCode = ResolveInitialHelixPitchCode();
    public string HelixPitchCode
    {
        get => _helixPitchCode;
        set
        {
            // Only a real change is recorded as the session pick. The initial value from
            // ResolveInitialHelixPitchCode is never stored in the static field.
            if (_helixPitchCode == value) return;
            _helixPitchCode = value;
            _lastSessionHelixPitchCode = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The picker is visible only while helical links are on.
    /// </summary>
    public bool ShowHelixPitchCode => IsHelical;

    // Fallback: derived from ActiveSettings.DesignCode when this is the
    // first helical column of the session; otherwise the last pick wins.
    private static string ResolveInitialHelixPitchCode()
    {
        // A previous pick in this process wins over the design-code default.
        if (!string.IsNullOrEmpty(_lastSessionHelixPitchCode)) return _lastSessionHelixPitchCode;
        // Every design code other than Sans51992 gets the 10100 label.
        return RenvaRix.Core.Codes.ActiveSettings.DesignCode != RenvaRix.Core.Codes.DesignCodeId.Sans51992
            ? "SANS 10100-1 (Cl. 4.11.4.7)"
            : "SANS 51992-1 (Cl. 9.5.3)";
    }

    /// <summary>
    /// Text containing "51992" maps to Sans51992; anything else, null included, maps to Sans10100.
    /// ToInput sends this as DesignCode even when IsHelical is false.
    /// </summary>
    private static RenvaRix.Core.Codes.DesignCodeId ParseHelixPitchCode(string s)
        => s != null && s.Contains("51992")
            ? RenvaRix.Core.Codes.DesignCodeId.Sans51992
            : RenvaRix.Core.Codes.DesignCodeId.Sans10100;

    /// <summary>
    /// ToInput matches these labels by prefix: "Straight" gives Straight, "End" gives EndCondition,
    /// and anything else gives Continuous.
    /// </summary>
    public IReadOnlyList<string> TopConditions { get; } = new[]
    {
        "Straight (SC-20)", "Continuous (SC-41 crank)", "End / roof (SC-37 hook)",
    };

    private string _topCond = "Continuous (SC-41 crank)";
    public string TopCondition
    {
        get => _topCond;
        set { _topCond = value; OnPropertyChanged(); }
    }

    private int _manualMainBars;
    public int ManualMainBarCount { get => _manualMainBars; set { _manualMainBars = value; OnPropertyChanged(); } }

    private int _midCountLong;
    /// <summary>
    /// MiddleBarCountLong and MiddleBarCount share _midCountLong. Each setter raises the other's
    /// name so bindings on both stay in step.
    /// </summary>
    public int MiddleBarCountLong
    {
        get => _midCountLong;
        set { _midCountLong = value; OnPropertyChanged(); OnPropertyChanged(nameof(MiddleBarCount)); }
    }

    private int _midCountShort;
    public int MiddleBarCountShort { get => _midCountShort; set { _midCountShort = value; OnPropertyChanged(); } }

    // Back-compat alias — older code still reads/writes MiddleBarCount.
    public int MiddleBarCount
    {
        get => _midCountLong;
        set { _midCountLong = value; OnPropertyChanged(); OnPropertyChanged(nameof(MiddleBarCountLong)); }
    }

    private int _midDia;
    public int MiddleBarDia { get => _midDia; set { _midDia = value; OnPropertyChanged(); } }

    private bool _innerRowEnabled;
    public bool InnerRowEnabled
    {
        get => _innerRowEnabled;
        set { _innerRowEnabled = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowInnerRowTab)); }
    }
    public bool ShowInnerRowTab => _innerRowEnabled;

    /// <summary>
    /// While InnerRowEnabled is false, ToInput sends 0 for the inner counts but keeps these fields,
    /// so turning the row back on restores them. InnerBarDiameterMm and InnerOffsetMm are sent
    /// either way.
    /// </summary>
    private int _innerBarCount = 4;
    public int InnerBarCount { get => _innerBarCount; set { _innerBarCount = value; OnPropertyChanged(); } }

    private int _innerBarDia;
    public int InnerBarDia { get => _innerBarDia; set { _innerBarDia = value; OnPropertyChanged(); } }

    private int _innerCountLong;
    public int InnerCountLong { get => _innerCountLong; set { _innerCountLong = value; OnPropertyChanged(); } }

    private int _innerCountShort;
    public int InnerCountShort { get => _innerCountShort; set { _innerCountShort = value; OnPropertyChanged(); } }

    private double _innerOffsetMm = 75;
    public double InnerOffsetMm { get => _innerOffsetMm; set { _innerOffsetMm = value; OnPropertyChanged(); } }

    private bool _hasFoundation = true;
    public bool HasFoundationBelow { get => _hasFoundation; set { _hasFoundation = value; OnPropertyChanged(); } }

    /// <summary>
    /// Returns a new array on each get. The labels must match ParseStockLength exactly.
    /// </summary>
    public static IReadOnlyList<string> StockLengthOptions =>
        new[] { "None (no splicing)", "6 m stock", "9 m stock", "13 m stock" };
    private string _stockLen = "None (no splicing)";
    public string SelectedStockLength { get => _stockLen; set { _stockLen = value; OnPropertyChanged(); } }

    // Column hint strings — sourced from CodeHints
    public string HintLongAs      => CodeHints.Get("col.longAs");
    public string HintLinks       => CodeHints.Get("col.links");
    public string HintTopCondition => CodeHints.Get("col.topCond");
    public string HintMiddleBars  => CodeHints.Get("col.middleBars");
    public string HintStockLength => CodeHints.Get("col.stock");
    public string HintFoundation  => CodeHints.Get("col.foundation");
    public string HintLaps        => CodeHints.Get("col.laps");

    /// <summary>
    /// Unmatched labels, including "None (no splicing)", give null.
    /// </summary>
    private static StockLength? ParseStockLength(string s) => s switch
    {
        "6 m stock" => StockLength.L6m,
        "9 m stock" => StockLength.L9m,
        "13 m stock" => StockLength.L13m,
        _ => (StockLength?)null,
    };

    /// <summary>
    /// Link spacing 0 means Auto, and the inner-row counts are zeroed when that row is disabled.
    /// </summary>
    public ColumnRebarInput ToInput() => new()
    {
        MemberMark        = MemberMark,
        SectionType       = IsCircular ? ColumnSectionType.Circular : ColumnSectionType.Rectangular,
        WidthMm           = WidthMm,
        DepthMm           = DepthMm,
        DiameterMm        = DiameterMm,
        ClearHeightMm     = HeightMm,
        Concrete          = ParseConcrete(ConcreteClass),
        Grade             = ParseGrade(Grade),
        Cover             = MakeCover(),
        LongBarDiameterMm = LongBarDia,
        LinkDiameterMm    = LinkDia,
        LinkSpacingMm     = LinkSpacingOverrideMm(),
        NEdKN             = NEdKN,
        NominalMode       = NominalMode,
        FollowAboveEnabled = FollowAboveEnabled,
        StarterBarsEnabled = StarterBarsEnabled,
        IsHelical         = IsHelical,
        DesignCode        = ParseHelixPitchCode(HelixPitchCode),
        TopCondition      = TopCondition.StartsWith("Straight")   ? ColumnTopCondition.Straight
            : TopCondition.StartsWith("End") ? ColumnTopCondition.EndCondition : ColumnTopCondition.Continuous,
        ManualMainBarCount = ManualMainBarCount,
        MiddleBarCountLong  = MiddleBarCountLong,
        MiddleBarCountShort = MiddleBarCountShort,
        MiddleBarDiameterMm = MiddleBarDia,
        InnerRowEnabled   = InnerRowEnabled,
        InnerBarCount     = InnerRowEnabled ? InnerBarCount     : 0,
        InnerBarDiameterMm= InnerBarDia,
        InnerCountLong    = InnerRowEnabled ? InnerCountLong    : 0,
        InnerCountShort   = InnerRowEnabled ? InnerCountShort   : 0,
        InnerOffsetMm     = InnerOffsetMm,
        StockLength       = ParseStockLength(SelectedStockLength),
        // ── Foundation / base condition + Outer link shape ──────────────────
        HasFoundationBelow = HasFoundationBelow,
        OuterLinkShapeCode = ResolveOuterLinkShapeCode(),
    };

    public ColumnRebarViewModel() { MemberMark = "C1"; }

    public ColumnRebarViewModel(object geom)
    {
        MemberMark = "C1";
        // A null geometry object leaves every default in place.
        if (geom is null) return;
        var t = geom.GetType();
        // A missing property, or a value whose type does not match, makes GetProp return default.
        // For example, a missing Mark gives null and then "C1", and a missing WidthMm gives 0,
        // which NonZero replaces with 400.
        MemberMark  = GetProp<string>(t, geom, "Mark")     ?? "C1";
        WidthMm     = NonZero(GetProp<double>(t, geom, "WidthMm"),    400);
        DepthMm     = NonZero(GetProp<double>(t, geom, "DepthMm"),    400);
        HeightMm    = NonZero(GetProp<double>(t, geom, "HeightMm"),  3000);
        // This goes through the IsCircular setter, so a circular source already turns on helical
        // links and the Straight top condition. The block below sets them again explicitly.
        IsCircular  = GetProp<bool>(t, geom, "IsCircular");
        if (IsCircular)
        {
            // The diameter is read from the source's WidthMm property.
            DiameterMm = NonZero(GetProp<double>(t, geom, "WidthMm"), 400);
            IsHelical  = true;
            TopCondition = "Straight (SC-20)";
        }
    }

    private static T? GetProp<T>(System.Type t, object obj, string name)
    {
        // When the property is missing, GetValue is skipped and null is cast to T. For a value
        // type that cast throws, and the catch returns default. Any exception from the getter or
        // the cast also returns default.
        try { return (T?)t.GetProperty(name)?.GetValue(obj); } catch { return default; }
    }
    /// <summary>
    /// Values above 0 are rounded to whole millimetres, so 399.6 becomes 400. Zero and negative
    /// values take the fallback.
    /// </summary>
    private static double NonZero(double v, double fallback) => v > 0 ? System.Math.Round(v, 0) : fallback;
}
