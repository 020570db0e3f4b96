/*
 * Holds the member-level settings (mark, concrete class, steel grade, cover, stock length) and a
 * list of per-span view-models. The geometry and bar properties are read-only mirrors of the
 * selected span, and each has a fixed fallback for when no span is selected. AddSpan subscribes to
 * every new span's PropertyChanged and re-raises the mirrored names so bindings on this object
 * refresh. AddSpan and RemoveSpan also rewrite support types where spans meet. ToInput starts from
 * the selected span's own input, then overlays the member-level fields parsed from their picker
 * strings.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;

namespace RenvaRix.UI.ViewModels;

/// <summary>
/// Beam reinforcement view-model - supports multi-span (continuous) beams.
/// Each span has its own geometry and bar specification.
/// </summary>
public class BeamRebarViewModel : System.ComponentModel.INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills n with the calling property's name, so setters can call
    /// OnPropertyChanged() with no argument.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    // Code-aware footer wording.
    public string FooterLabel => ElementRebarViewModelBase.FooterLabelFor(RenvaRix.Core.Codes.ActiveSettings.DesignCode);

    // Stock-length picker options.
    public IReadOnlyList<string> StockLengthOptions =>
        new[] { "None (no splicing)", "6 m stock", "9 m stock", "13 m stock" };
    // ── Span navigation ───────────────────────────────────────────────────
    public ObservableCollection<BeamSpanViewModel> Spans { get; } = new();

    /// <summary>
    /// The setter does no range check, so the index may point past the list; CurrentSpan is the
    /// guard.
    /// </summary>
    private int _selectedSpanIdx;
    public int SelectedSpanIndex
    {
        get => _selectedSpanIdx;
        set { _selectedSpanIdx = value; OnPropertyChanged(); OnPropertyChanged(nameof(CurrentSpan)); }
    }

    /// <summary>
    /// An out-of-range index gives null rather than throwing. For example, with 2 spans and index 2
    /// the result is null, and every delegating property then returns its fallback.
    /// </summary>
    public BeamSpanViewModel? CurrentSpan =>
        Spans.Count > 0 && _selectedSpanIdx >= 0 && _selectedSpanIdx < Spans.Count ? Spans[_selectedSpanIdx] : null;

    // ── Member-level fields ───────────────────────────────────────────────
    private string _mark = "B1"; public string MemberMark { get => _mark; set { _mark = value; OnPropertyChanged(); } }
    /// <summary>
    /// The string must match a case in ParseConcrete; any other text is sent as C30/37.
    /// </summary>
    private string _concrete = "C30/37"; public string ConcreteClass { get => _concrete; set { _concrete = value; OnPropertyChanged(); } }
    public IReadOnlyList<string> ConcreteClasses { get; } = new[]
        { "C20/25", "C25/30", "C30/37", "C35/45", "C40/50", "C45/55", "C50/60" };
    /// <summary>
    /// The string must match a case in ParseGrade; any other text is sent as Y450.
    /// </summary>
    private string _grade = "Y450"; public string Grade { get => _grade; set { _grade = value; OnPropertyChanged(); } }
    public IReadOnlyList<string> SteelGrades { get; } = new[] { "Y450", "R250", "B500B" };

    /// <summary>
    /// ToInput only sends a cover spec when this is above 0.
    /// </summary>
    private double _cover = 35; public double CoverNominalMm { get => _cover; set { _cover = value; OnPropertyChanged(); } }

    /// <summary>
    /// Must equal one of the StockLengthOptions labels. ParseStock turns "None (no splicing)" and
    /// any unknown text into null.
    /// </summary>
    private string _stockLen = "None (no splicing)";   // wire-string, not VM type
    public string SelectedStockLength { get => _stockLen; set { _stockLen = value; OnPropertyChanged(); } }

    public bool NominalMode { get; set; }

    // Read-only properties that delegate to CurrentSpan.
    public double SpanMm { get => CurrentSpan?.SpanMm ?? 6000; }
    /// <summary>
    /// Like SpanMm above, these return the selected span's value, or the literal after ?? when
    /// CurrentSpan is null.
    /// </summary>
    public double WebWidthMm { get => CurrentSpan?.WebWidthMm ?? 300; }
    public double TotalDepthMm { get => CurrentSpan?.TotalDepthMm ?? 500; }
    public int BottomBarDia { get => CurrentSpan?.BottomBarDia ?? 16; }
    public int TopBarDia { get => CurrentSpan?.TopBarDia ?? 12; }
    public int BottomBarCount { get => CurrentSpan?.BottomBarCount ?? 3; }
    public int TopBarCount { get => CurrentSpan?.TopBarCount ?? 2; }
    public int MiddleBarCount { get => CurrentSpan?.MiddleBarCount ?? 0; }
    public int MiddleBarDia { get => CurrentSpan?.MiddleBarDia ?? 12; }
    public int LinkDia { get => CurrentSpan?.LinkDia ?? 8; }
    public double LinkSpacingMm { get => CurrentSpan?.LinkSpacingMm ?? 200; }

    /// <summary>
    /// The fallback is the first StirrupOptions entry.
    /// </summary>
    public string StirrupType { get => CurrentSpan?.StirrupType ?? "SC-60  Closed rectangular link"; }
    public IReadOnlyList<string> StirrupOptions { get; } = new[]
    {
        "SC-60  Closed rectangular link",
        "SC-72 + SC-38  U-bar + SC-38 closing clip",
        "SC-99-60  Special closed link",
    };

    public bool IntermediateStirrupsEnabled => CurrentSpan?.IntermediateStirrupsEnabled ?? false;
    public int IntermediateTotalLegs => CurrentSpan?.IntermediateTotalLegs ?? 4;
    public IReadOnlyList<int> IntermediateTotalLegsOptions =>
        CurrentSpan?.IntermediateTotalLegsOptions ?? new[] { 4, 5, 6, 7, 8 };

    // Support type per end.
    public string LeftSupport { get => CurrentSpan?.LeftSupport ?? "Pinned"; }
    public string RightSupport { get => CurrentSpan?.RightSupport ?? "Pinned"; }
    /// <summary>
    /// AddSpan writes "Continuous" and RemoveSpan writes "Pinned", and both come from this list.
    /// </summary>
    public IReadOnlyList<string> SupportOptions { get; } = new[]
        { "Pinned", "Continuous", "Fixed", "Cantilever" };

    public bool ShowMiddle => CurrentSpan?.ShowMiddle ?? false;

    // Bar shapes and hook sides.
    public string BottomBarShape => CurrentSpan?.BottomBarShape ?? "Straight (SC-20)";
    public string TopBarShape    => CurrentSpan?.TopBarShape    ?? "Cranked / L-bar (SC-37)";
    public string MiddleBarShape => "Straight (SC-20)";
    public string BottomHookSide => CurrentSpan?.BottomHookSide ?? "Both sides";
    public string TopHookSide    => "Both sides";

    public bool   MiddleBarClosureClips  => CurrentSpan?.MiddleBarClosureClips  ?? true;
    public string MiddleClipShape        => CurrentSpan?.MiddleClipShape        ?? "SC-38 closing clip (3-seg ⊓)";
    public IReadOnlyList<string> MiddleClipShapeOptions => CurrentSpan?.MiddleClipShapeOptions
        ?? new[] { "SC-38 closing clip (3-seg ⊓)", "SC-85 Z-clip (4-seg)", "None" };

    public BeamRebarViewModel()
    {
        // Spans is never empty after construction, and RemoveSpan keeps at least one.
        AddSpan();   // start with one default span
    }

    /// <summary>Pre-fill from a BeamGeometryDto.</summary>
    public BeamRebarViewModel(object geom)
    {
        // Spans is empty before this call, so AddSpan applies no continuity defaults and Spans[0]
        // exists afterwards.
        AddSpan();
        // Any other object type is ignored and the default span is kept.
        if (geom is RenvaRix.Core.Models.BeamGeometryDto g)
        {
            var sp = Spans[0];
            // Non-positive values are skipped and positive ones are rounded to whole millimetres;
            // for example, 5999.6 becomes 6000.
            if (g.SpanMm    > 0) sp.SpanMm       = System.Math.Round(g.SpanMm,    0);
            if (g.WidthMm   > 0) sp.WebWidthMm   = System.Math.Round(g.WidthMm,   0);
            if (g.DepthMm   > 0) sp.TotalDepthMm = System.Math.Round(g.DepthMm,   0);
            if (!string.IsNullOrEmpty(g.Mark)) MemberMark = g.Mark;
            // A null support type from the DTO becomes "Pinned".
            sp.LeftSupport  = g.LeftSupportType  ?? "Pinned";
            sp.RightSupport = g.RightSupportType ?? "Pinned";
            // The top bar shape is set whatever the DTO holds.
            sp.TopBarShape = "Cranked / L-bar (SC-37)";
        }
    }

    public void AddSpan()
    {
        // SpanNumber is 1-based and equals the span's position when it is added.
        var sp = new BeamSpanViewModel { SpanNumber = Spans.Count + 1 };
        // Any change on any span, selected or not, re-raises the mirrored names. A change on a
        // non-selected span therefore only refreshes values that stay the same.
        sp.PropertyChanged += (_, e) =>
        {
            OnPropertyChanged(nameof(CurrentSpan));
            OnPropertyChanged(nameof(SpanMm)); OnPropertyChanged(nameof(WebWidthMm));
            OnPropertyChanged(nameof(TotalDepthMm)); OnPropertyChanged(nameof(BottomBarDia));
            OnPropertyChanged(nameof(TopBarDia)); OnPropertyChanged(nameof(BottomBarCount));
            OnPropertyChanged(nameof(TopBarCount)); OnPropertyChanged(nameof(MiddleBarCount));
            OnPropertyChanged(nameof(LinkDia)); OnPropertyChanged(nameof(LinkSpacingMm));
            OnPropertyChanged(nameof(LeftSupport)); OnPropertyChanged(nameof(RightSupport));
            OnPropertyChanged(nameof(BottomBarShape)); OnPropertyChanged(nameof(TopBarShape));
            OnPropertyChanged(nameof(BottomHookSide)); OnPropertyChanged(nameof(TopHookSide));
            OnPropertyChanged(nameof(MiddleBarClosureClips)); OnPropertyChanged(nameof(MiddleClipShape));
            OnPropertyChanged(nameof(IntermediateStirrupsEnabled));
            OnPropertyChanged(nameof(IntermediateTotalLegs));
        };

        // Auto-set continuity defaults.
        if (Spans.Count > 0)
        {
            // This runs before Spans.Add, so Spans[^1] is still the previous last span. Adding
            // span 2 makes span 1's right end and span 2's left end Continuous.
            sp.LeftSupport = "Continuous";
            Spans[^1].RightSupport = "Continuous";
        }

        Spans.Add(sp);
        // The new span becomes the selected one.
        SelectedSpanIndex = Spans.Count - 1;
        OnPropertyChanged(nameof(Spans));
    }

    /// <summary>
    /// Always removes the last span, not the selected one.
    /// </summary>
    public void RemoveSpan()
    {
        // Keeps at least one span, so Spans[^1] below always exists.
        if (Spans.Count <= 1) return;
        Spans.RemoveAt(Spans.Count - 1);
        // Selection moves to the new last span, even if an earlier span was selected.
        SelectedSpanIndex = Spans.Count - 1;
        // Last span always has pinned/simple right support.
        Spans[^1].RightSupport = "Pinned";
        OnPropertyChanged(nameof(Spans));
    }

    // ── ToInput ───────────────────────────────────────────────────────────
    public BeamRebarInput ToInput()
    {
        // Span geometry and bars come only from the selected span. With no span, a fresh
        // BeamRebarInput supplies the defaults.
        var inp = CurrentSpan?.ToInput() ?? new BeamRebarInput();
        // A blank mark keeps whatever mark the span's input already carries.
        inp.MemberMark = string.IsNullOrWhiteSpace(MemberMark) ? inp.MemberMark : MemberMark;
        inp.StockLength = ParseStock(SelectedStockLength);
        inp.Concrete = ParseConcrete(ConcreteClass);
        inp.Grade    = ParseGrade(Grade);
        // Zero or negative cover leaves inp.Cover as set by the span's input.
        if (CoverNominalMm > 0) inp.Cover = new CoverSpec { CoverNominal = CoverNominalMm };
        return inp;
    }

    /// <summary>
    /// Unmatched labels, including "None (no splicing)", give null.
    /// </summary>
    private static StockLength? ParseStock(string s) => s switch
    {
        "6 m stock" => StockLength.L6m,
        "9 m stock" => StockLength.L9m,
        "13 m stock" => StockLength.L13m,
        _ => (StockLength?)null,
    };

    /// <summary>
    /// The fallback matches the field's own default of "C30/37".
    /// </summary>
    private static ConcreteClass ParseConcrete(string s) => s switch
    {
        "C20/25" => RenvaRix.Core.Models.ConcreteClass.C20_25,
        "C25/30" => RenvaRix.Core.Models.ConcreteClass.C25_30,
        "C30/37" => RenvaRix.Core.Models.ConcreteClass.C30_37,
        "C35/45" => RenvaRix.Core.Models.ConcreteClass.C35_45,
        "C40/50" => RenvaRix.Core.Models.ConcreteClass.C40_50,
        "C45/55" => RenvaRix.Core.Models.ConcreteClass.C45_55,
        "C50/60" => RenvaRix.Core.Models.ConcreteClass.C50_60,
        _ => RenvaRix.Core.Models.ConcreteClass.C30_37,
    };

    /// <summary>
    /// The fallback matches the field's default of "Y450".
    /// </summary>
    private static SteelGrade ParseGrade(string s) => s switch
    {
        "R250" => SteelGrade.R250,
        "Y450" => SteelGrade.Y450,
        "B500B" => SteelGrade.B500B,
        _ => SteelGrade.Y450,
    };
}
