/*
 * Holds the editable inputs of one slab reinforcement form as properties whose setters raise
 * change notifications, so a bound view stays in step. The geometry constructor can replace the
 * default mark, thickness and spans by reading an arbitrary object through reflection, swapping
 * zero, missing or oversized values for fixed fallbacks. ToInput turns the display strings into
 * core enums through private switch mappers. Each mapper sends unrecognised text to a default arm,
 * so the picker strings and the switch literals must match exactly. ToInput also fixes the slab
 * type to one-way and the width to 1000 whatever the form holds.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;

namespace RenvaRix.UI.ViewModels;

public class SlabRebarViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The active design code is read on every get and no notification is raised for this property,
    /// so a view shows the code in force when it last read the binding.
    /// </summary>
    public string FooterLabel
        => ElementRebarViewModelBase.FooterLabelFor(RenvaRix.Core.Codes.ActiveSettings.DesignCode);

    /// <summary>
    /// These initialisers are the defaults for both constructors; the geometry constructor
    /// overwrites only the mark, thickness and the two spans.
    /// </summary>
    private string _mark = "S1";
    private double _thick = 200, _spanX = 4500, _spanY = 6000;
    private string _panelType = "End span";
    private bool _hasTop = true;
    private string _topZone = "Edge (SC-55)";
    private string _edgeX = "Simply supported";
    private string _edgeY = "Continuous (restrained)";
    private string _concrete = "C25/30", _grade = "Y450";
    private double _cover = 25;
    private int _btmDia = 12, _topDia = 12, _distDia = 10;
    /// <summary>
    /// The spacings have no initialiser and so start at 0; ToInput passes whatever value they hold.
    /// </summary>
    private double _btmSpc, _topSpc;
    private bool _hasStools = false;
    private int _stoolDia = 10;
    private double _stoolSpc = 750;
    private bool _nominal = true;
    private string _stockLen = "None (no splicing)";

    public string MemberMark { get => _mark; set { _mark = value; OnPropertyChanged(); } }
    public double ThicknessMm { get => _thick; set { _thick = value; OnPropertyChanged(); } }
    public double SpanXMm { get => _spanX; set { _spanX = value; OnPropertyChanged(); } }
    public double SpanYMm { get => _spanY; set { _spanY = value; OnPropertyChanged(); } }
    /// <summary>
    /// IsEndSpan is derived from _panelType and has no setter, so this setter must raise its change
    /// as well.
    /// </summary>
    public string PanelType { get => _panelType; set { _panelType = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsEndSpan)); } }
    /// <summary>
    /// This is an exact string comparison, so "Internal span" or any other text gives false.
    /// </summary>
    public bool IsEndSpan => _panelType == "End span";
    public bool HasTopReinforcement { get => _hasTop; set { _hasTop = value; OnPropertyChanged(); } }
    public string TopZone { get => _topZone; set { _topZone = value; OnPropertyChanged(); } }
    public string EdgeX { get => _edgeX; set { _edgeX = value; OnPropertyChanged(); } }
    public string EdgeY { get => _edgeY; set { _edgeY = value; OnPropertyChanged(); } }
    public string ConcreteClass { get => _concrete; set { _concrete = value; OnPropertyChanged(); } }
    public string Grade { get => _grade; set { _grade = value; OnPropertyChanged(); } }
    public double CoverNominalMm { get => _cover; set { _cover = value; OnPropertyChanged(); } }
    public int BottomBarDia { get => _btmDia; set { _btmDia = value; OnPropertyChanged(); } }
    public int TopBarDia { get => _topDia; set { _topDia = value; OnPropertyChanged(); } }
    public int DistBarDia { get => _distDia; set { _distDia = value; OnPropertyChanged(); } }
    public double BottomSpacingMm { get => _btmSpc; set { _btmSpc = value; OnPropertyChanged(); } }
    public double TopSpacingMm { get => _topSpc; set { _topSpc = value; OnPropertyChanged(); } }
    public bool HasStools { get => _hasStools; set { _hasStools = value; OnPropertyChanged(); } }
    public int StoolDiaMm { get => _stoolDia; set { _stoolDia = value; OnPropertyChanged(); } }
    public double StoolSpacingMm { get => _stoolSpc; set { _stoolSpc = value; OnPropertyChanged(); } }
    /// <summary>
    /// This alias goes through ThicknessMm, so the change raised names ThicknessMm rather than
    /// SlabThicknessMm.
    /// </summary>
    public double SlabThicknessMm { get => ThicknessMm; set => ThicknessMm = value; }

    public bool NominalMode   { get => _nominal;  set { _nominal = value;  OnPropertyChanged(); } }
    public IReadOnlyList<string> SlabTypes     { get; } = new[] { "One-way", "Two-way", "Flat slab" };
    public IReadOnlyList<string> PanelTypes    { get; } = new[] { "End span", "Internal span" };
    /// <summary>
    /// These strings must match the ParseTopZone literals exactly, or the entry maps to Edge.
    /// </summary>
    public IReadOnlyList<string> TopZones      { get; } = new[]
    {
        "Corner ¼+¾ (SC-55)", "Edge (SC-55)", "Internal (SC-20)"
    };
    /// <summary>
    /// "Simply supported" has no arm of its own in ParseEdge and reaches Pinned through the default
    /// arm.
    /// </summary>
    public IReadOnlyList<string> EdgeOptions   { get; } = new[]
    {
        "Simply supported", "Continuous (restrained)", "Fixed / built-in", "Free edge"
    };
    public IReadOnlyList<int>    BarDiameters  { get; } = new[] { 8, 10, 12, 16, 20, 25, 32 };
    /// <summary>
    /// "C30/37" has no explicit arm in ParseConcrete and is produced by its default arm.
    /// </summary>
    public IReadOnlyList<string> ConcreteClasses { get; } = new[] { "C20/25", "C25/30", "C30/37", "C35/45", "C40/50", "C45/55", "C50/60" };
    public IReadOnlyList<string> SteelGrades     { get; } = new[] { "Y450", "R250", "B500B" };

    public SlabRebarViewModel() {}

    /// <summary>Pre-fill from a geometry object (reflection-based).</summary>
    public SlabRebarViewModel(object? geom)
    {
        // A null geometry keeps every field default.
        if (geom is null) return;
        var t = geom.GetType();
        MemberMark  = GetProp<string>(t, geom, "Mark")         ?? "S1";
        // A missing or zero ThicknessMm comes back as 0 and NonZero turns it into 200.
        ThicknessMm = NonZero(GetProp<double>(t, geom, "ThicknessMm"), 200);
        // A SpanXMm of 18000 passes NonZero, then CapSpan replaces it with 5000.
        SpanXMm     = CapSpan(NonZero(GetProp<double>(t, geom, "SpanXMm"), 4500));
        SpanYMm     = CapSpan(NonZero(GetProp<double>(t, geom, "SpanYMm"), 6000));
    }

    // ---- Stock length --------------------------------------------------------

    public static IReadOnlyList<string> StockLengthOptions => new[]
    {
        "None (no splicing)", "6 m stock", "9 m stock", "13 m stock"
    };

    /// <summary>
    /// The stock length stays as display text here and is converted only in ToInput.
    /// </summary>
    public string SelectedStockLength
    {
        get => _stockLen;
        set { _stockLen = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// "None (no splicing)" and any unlisted text give null, so no StockLength value is set on the
    /// input.
    /// </summary>
    private static StockLength? ParseStockLength(string s) => s switch
    {
        "6 m stock"  => StockLength.L6m,
        "9 m stock"  => StockLength.L9m,
        "13 m stock" => StockLength.L13m,
        _            => null,
    };

    // ---- Conversion -----------------------------------------------------------

    public SlabRebarInput ToInput() => new()
    {
        MemberMark           = MemberMark,
        SlabType             = SlabType.OneWay,
        ThicknessMm          = ThicknessMm,
        SpanXMm              = SpanXMm,
        SpanYMm              = SpanYMm,
        SlabWidthMm          = 1000,
        PanelType            = PanelType == "Internal span" ? SlabPanelType.InternalSpan : SlabPanelType.EndSpan,
        HasTopReinforcement  = HasTopReinforcement,
        TopZone              = ParseTopZone(TopZone),
        SupportLeft  = ParseEdge(EdgeX),
        SupportRight = ParseEdge(EdgeX),
        SupportTop   = ParseEdge(EdgeY),
        SupportBot   = ParseEdge(EdgeY),
        Concrete             = ParseConcrete(ConcreteClass),
        Grade                = ParseGrade(Grade),
        Cover                = new CoverSpec { CoverNominal = CoverNominalMm },
        PrincipalBarDiaMm    = BottomBarDia,
        TopBarDiaMm          = TopBarDia,
        DistributionBarDiaMm = DistBarDia,
        BottomSpacingMm      = BottomSpacingMm,
        TopSpacingMm         = TopSpacingMm,
        NominalMode          = NominalMode,
        StockLength          = ParseStockLength(SelectedStockLength),
    };

    /// <summary>
    /// The default arm covers "Edge (SC-55)" and any unrecognised text.
    /// </summary>
    private static SlabTopZone ParseTopZone(string s) => s switch
    {
        "Corner ¼+¾ (SC-55)" => SlabTopZone.CornerQuarterThreeQuarter,
        "Internal (SC-20)"   => SlabTopZone.Internal,
        _                    => SlabTopZone.Edge,    // Edge (SC-55)
    };

    /// <summary>
    /// ToInput maps EdgeX to both the left and right supports, and EdgeY to both the top and bottom
    /// supports.
    /// </summary>
    private static SupportType ParseEdge(string s) => s switch
    {
        "Continuous (restrained)" => SupportType.Continuous,
        "Fixed / built-in"        => SupportType.Fixed,
        "Free edge"               => SupportType.Free,
        _                         => SupportType.Pinned,
    };

    /// <summary>
    /// Any text not listed, including "C30/37", falls to C30_37.
    /// </summary>
    private static ConcreteClass ParseConcrete(string s) => s switch
    {
        "C20/25" => RenvaRix.Core.Models.ConcreteClass.C20_25,
        "C25/30" => RenvaRix.Core.Models.ConcreteClass.C25_30,
        "C35/45" => RenvaRix.Core.Models.ConcreteClass.C35_45,
        "C40/50" => RenvaRix.Core.Models.ConcreteClass.C40_50,
        "C45/55" => RenvaRix.Core.Models.ConcreteClass.C45_55,
        "C50/60" => RenvaRix.Core.Models.ConcreteClass.C50_60,
        _        => RenvaRix.Core.Models.ConcreteClass.C30_37,
    };

    /// <summary>
    /// "Y450" and any unrecognised text map to Y450.
    /// </summary>
    private static SteelGrade ParseGrade(string s) => s switch
    {
        "R250"  => SteelGrade.R250,
        "B500B" => SteelGrade.B500B,
        _       => SteelGrade.Y450,
    };

    /// <summary>
    /// A missing property makes GetProperty return null, and ?. then yields null. A throwing getter
    /// or a failed cast is caught and gives default. For example, an int property holding 200 read
    /// as double throws on unboxing and comes back as 0.
    /// </summary>
    private static T? GetProp<T>(System.Type t, object obj, string name)
    {
        try { return (T?)t.GetProperty(name)?.GetValue(obj); } catch { return default; }
    }
    /// <summary>
    /// Zero and negative values are both replaced; for example, -5 with fallback 200 gives 200.
    /// </summary>
    private static double NonZero(double v, double fallback) => v > 0 ? v : fallback;
    /// <summary>
    /// Spans above 15000 become 5000 rather than being clamped to 15000; exactly 15000 is kept.
    /// </summary>
    private static double CapSpan(double v) => v > 15000 ? 5000 : v;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills n with the calling property's name, so setters can call this without
    /// arguments.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
