/*
 * Holds the state of the wall rebar form for data binding and turns it into a WallRebarInput for
 * the engine. Each setter raises PropertyChanged for its own property, and some also raise it for
 * the read-only flags and status texts computed from their field, so bound views refresh together.
 * The wall type text decides which of three groups of bar fields ToInput copies into the shared
 * vertical and horizontal slots: retaining-wall faces, single-layer main and lacer bars, or
 * shear-wall web plus boundary-element fields. Display strings are parsed to enums only at
 * conversion time, and unknown strings fall back to defaults. The geometry constructor reads the
 * mark and dimensions by reflection from any object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;

namespace RenvaRix.UI.ViewModels
{
    /// <summary>
    /// Setters do no range checks, so zero or negative values are stored and passed through ToInput
    /// as they are.
    /// </summary>
    public class WallRebarViewModel : INotifyPropertyChanged
    {
        // ── Stock length ──
        public static IReadOnlyList<string> StockLengthOptions => new[]
        {
            "None (no splicing)", "6 m stock", "9 m stock", "13 m stock"
        };
        /// <summary>
        /// The default is the first option, which ParseStockLength maps to null, meaning no
        /// splicing.
        /// </summary>
        private string _stockLen = "None (no splicing)";
        public string SelectedStockLength { get => _stockLen; set { _stockLen = value; OnPropertyChanged(); } }
        /// <summary>
        /// Matches the exact option text, so '9 m stock' gives StockLength.L9m. 'None (no
        /// splicing)', null and any other text give null.
        /// </summary>
        private static StockLength? ParseStockLength(string s) => s switch
        {
            "6 m stock"  => StockLength.L6m,
            "9 m stock"  => StockLength.L9m,
            "13 m stock" => StockLength.L13m,
            _            => null
        };

        // ── Wall Details ──
        private string _mark = "W1"; public string MemberMark { get => _mark; set { _mark = value; OnPropertyChanged(); } }
        /// <summary>
        /// Returns early if the value is unchanged. Otherwise it also notifies the five flags
        /// computed from the type text, so the sections shown for each type switch together.
        /// </summary>
        private string _wallType = "Shear Wall"; public string WallType { get => _wallType; set { if (_wallType == value) return; _wallType = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsShearWall)); OnPropertyChanged(nameof(IsRetainingWall)); OnPropertyChanged(nameof(IsSingleLayer)); OnPropertyChanged(nameof(ShowBeSection)); OnPropertyChanged(nameof(ShowWebSection)); } }
        /// <summary>
        /// The retaining and shear flags need an exact match with the WallTypes texts. Single layer
        /// matches by a case-insensitive prefix. Text that matches none of them is handled as a
        /// shear wall by ToInput.
        /// </summary>
        public bool IsShearWall => _wallType == "Shear Wall"; public bool IsRetainingWall => _wallType == "Retaining Wall"; public bool IsSingleLayer => _wallType.StartsWith("Single Layer", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Both sections depend only on the wall type, not on HasBoundaryElements.
        /// </summary>
        public bool ShowBeSection => IsShearWall; public bool ShowWebSection => IsShearWall;
        /// <summary>
        /// Defaults are in millimetres. The geometry constructor replaces them when the source
        /// object supplies positive values.
        /// </summary>
        private double _thick = 250; public double ThicknessMm { get => _thick; set { _thick = value; OnPropertyChanged(); } }
        private double _height = 3000; public double HeightMm { get => _height; set { _height = value; OnPropertyChanged(); } }
        private double _length = 5000; public double LengthMm { get => _length; set { _length = value; OnPropertyChanged(); } }
        private int _vDia = 12; public int VertBarDia { get => _vDia; set { _vDia = value; OnPropertyChanged(); } }
        private double _vSpc = 200; public double VertSpacingMm { get => _vSpc; set { _vSpc = value; OnPropertyChanged(); } }
        private int _hDia = 10; public int HorizBarDia { get => _hDia; set { _hDia = value; OnPropertyChanged(); } }
        private double _hSpc = 200; public double HorizSpacingMm { get => _hSpc; set { _hSpc = value; OnPropertyChanged(); } }
        /// <summary>
        /// Kept as an int to match the values in WebClipSpacingOptions.
        /// </summary>
        private int _webClipSpc = 600; public int WebClipSpacingMm { get => _webClipSpc; set { _webClipSpc = value; OnPropertyChanged(); } }
        /// <summary>
        /// Retaining-wall bars are stored per face (inside or outside, main or lacer). ToInput
        /// routes each face according to RetSwapFaces.
        /// </summary>
        private int _retInsideMainDia = 16; public int RetInsideMainDia { get => _retInsideMainDia; set { _retInsideMainDia = value; OnPropertyChanged(); } }
        private double _retInsideMainSpc = 150; public double RetInsideMainSpcMm { get => _retInsideMainSpc; set { _retInsideMainSpc = value; OnPropertyChanged(); } }
        private int _retInsideLacerDia = 12; public int RetInsideLacerDia { get => _retInsideLacerDia; set { _retInsideLacerDia = value; OnPropertyChanged(); } }
        private double _retInsideLacerSpc = 200; public double RetInsideLacerSpcMm { get => _retInsideLacerSpc; set { _retInsideLacerSpc = value; OnPropertyChanged(); } }
        private int _retOutsideMainDia = 12; public int RetOutsideMainDia { get => _retOutsideMainDia; set { _retOutsideMainDia = value; OnPropertyChanged(); } }
        private double _retOutsideMainSpc = 200; public double RetOutsideMainSpcMm { get => _retOutsideMainSpc; set { _retOutsideMainSpc = value; OnPropertyChanged(); } }
        private int _retOutsideLacerDia = 10; public int RetOutsideLacerDia { get => _retOutsideLacerDia; set { _retOutsideLacerDia = value; OnPropertyChanged(); } }
        private double _retOutsideLacerSpc = 250; public double RetOutsideLacerSpcMm { get => _retOutsideLacerSpc; set { _retOutsideLacerSpc = value; OnPropertyChanged(); } }
        /// <summary>
        /// When true, ToInput sends the outside-face bars in the primary slots and the inside-face
        /// bars in the RetainingOutside slots.
        /// </summary>
        private bool _retSwap; public bool RetSwapFaces { get => _retSwap; set { _retSwap = value; OnPropertyChanged(); } }
        /// <summary>
        /// In ToInput the single-layer main bars fill the vertical slots and the lacer bars fill
        /// the horizontal slots.
        /// </summary>
        private int _slMainDia = 12; public int SlMainDia { get => _slMainDia; set { _slMainDia = value; OnPropertyChanged(); } }
        private double _slMainSpc = 200; public double SlMainSpcMm { get => _slMainSpc; set { _slMainSpc = value; OnPropertyChanged(); } }
        private int _slLacerDia = 10; public int SlLacerDia { get => _slLacerDia; set { _slLacerDia = value; OnPropertyChanged(); } }
        private double _slLacerSpc = 250; public double SlLacerSpcMm { get => _slLacerSpc; set { _slLacerSpc = value; OnPropertyChanged(); } }
        /// <summary>
        /// Also notifies HasBoundaryElements, because that flag is computed from this text.
        /// </summary>
        private string _bc = "No boundary elements"; public string BoundaryCondition { get => _bc; set { _bc = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasBoundaryElements)); } }
        /// <summary>
        /// True for any text that starts with 'With', ignoring case. Null gives false. Only the
        /// shear-wall branch of ToInput reads it.
        /// </summary>
        public bool HasBoundaryElements => _bc?.StartsWith("With", StringComparison.OrdinalIgnoreCase) ?? false;
        private double _beLen = 500; public double BeLengthMm { get => _beLen; set { _beLen = value; OnPropertyChanged(); } }
        /// <summary>
        /// Also refreshes the inner-link flag and status text, which are both computed from the bar
        /// count.
        /// </summary>
        private int _beN = 4; public int BeVerticalBars { get => _beN; set { _beN = value; OnPropertyChanged(); OnPropertyChanged(nameof(BeHasInnerLinks)); OnPropertyChanged(nameof(BeInnerLinksStatusText)); } }
        /// <summary>
        /// Four bars need only the outer link. Any count above four means the middle bars need
        /// inner links.
        /// </summary>
        public bool BeHasInnerLinks => _beN > 4;
        /// <summary>
        /// The link count is (n − 4) / 2 + 1 with integer division: 6 bars give 2, 8 give 3 and 10
        /// give 4. This text only informs the user; the engine receives the BeMultiRow flag.
        /// </summary>
        public string BeInnerLinksStatusText => BeHasInnerLinks 
            ? $"{(_beN - 4) / 2 + 1} inner SC 99-60 link(s) will be added automatically to enclose middle bars."
            : "Outer SC 99-60 link only (no inner links needed for 4 bars).";
        private int _beDia = 16; public int BeVertBarDia { get => _beDia; set { _beDia = value; OnPropertyChanged(); } }
        private int _beStDia = 10; public int BeStirrupDia { get => _beStDia; set { _beStDia = value; OnPropertyChanged(); } }
        private double _beStSpc = 100; public double BeStirrupSpacingMm { get => _beStSpc; set { _beStSpc = value; OnPropertyChanged(); } }
        /// <summary>
        /// Same value as BeHasInnerLinks, which is what ToInput sends as the multi-row flag.
        /// </summary>
        public bool BeMultiRow => BeHasInnerLinks;
        /// <summary>
        /// Stored as display text. ParseConcrete maps it to the enum.
        /// </summary>
        private string _concrete = "C30/37"; public string ConcreteClass { get => _concrete; set { _concrete = value; OnPropertyChanged(); } }
        private string _grade = "Y450"; public string Grade { get => _grade; set { _grade = value; OnPropertyChanged(); } }
        private double _cover = 35; public double CoverNominalMm { get => _cover; set { _cover = value; OnPropertyChanged(); } }
        private bool _nominal = true; public bool NominalMode { get => _nominal; set { _nominal = value; OnPropertyChanged(); } }
        /// <summary>
        /// Also refreshes StartersStatusText, which reads this flag.
        /// </summary>
        private bool _hasFdn; public bool HasFoundationBelow { get => _hasFdn; set { _hasFdn = value; OnPropertyChanged(); OnPropertyChanged(nameof(StartersStatusText)); } }
        /// <summary>
        /// TopCondition and HasWallAbove both read and write the same field. The first option must
        /// keep its 'Continuous' prefix for HasWallAbove to read true.
        /// </summary>
        public string[] TopConditionOptions { get; } = { "Continuous (SC-41 BE / SC-20 web)", "Top storey (SC-37 all main bars)" };
        private string _topCondition = "Continuous (SC-41 BE / SC-20 web)";
        public string TopCondition
        {
            get => _topCondition;
            set
            {
                if (_topCondition == value) return;
                _topCondition = value;
                // HasWallAbove and the anchorage text are both computed from this string, so they
                // are notified with it.
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasWallAbove));
                OnPropertyChanged(nameof(TopAnchorageStatusText));
            }
        }
        public bool HasWallAbove
        {
            // Any text that does not start with 'Continuous' (ignoring case) counts as top storey.
            get => _topCondition.StartsWith("Continuous", StringComparison.OrdinalIgnoreCase);
            set
            {
                // Writes back one of the two option strings, so the TopCondition selector still
                // shows a matching item.
                var v = value ? "Continuous (SC-41 BE / SC-20 web)" : "Top storey (SC-37 all main bars)";
                if (_topCondition != v)
                {
                    _topCondition = v;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(TopCondition));
                    OnPropertyChanged(nameof(TopAnchorageStatusText));
                }
            }
        }
        /// <summary>
        /// Pairs of U positions in mm. Nothing here sets it, so it stays null until assigned from
        /// outside. ToInput passes it on unchanged.
        /// </summary>
        public List<(double U0Mm, double U1Mm)> WallAboveFootprintU { get; set; }
        private List<WallLiftInput> _lifts = new();
        public List<WallLiftInput> Lifts
        {
            get => _lifts;
            set
            {
                // Null is replaced with an empty list. The list is kept by reference, so later
                // edits to its contents raise no notification.
                _lifts = value ?? new List<WallLiftInput>();
                OnPropertyChanged();
                OnPropertyChanged(nameof(LiftsDisplay));
            }
        }
        public string LiftsDisplay
        {
            get
            {
                // An empty list is shown as one continuous lift.
                if (_lifts == null || _lifts.Count == 0) return "Single continuous lift (no intervening slabs detected)";
                var lines = new List<string>();
                foreach (var l in _lifts)
                {
                    // If a lift is flagged both bottom and top, the bottom tag wins.
                    string tag = l.IsBottomLift ? " [BOTTOM]" : (l.IsTopLift ? " [TOP]" : "");
                    // Index is zero-based and shown one-based. For example, the first of three
                    // lifts from Z 0 to 3000 with HeightMm 3000 shows 'Lift 1 of 3: 0–3000 mm
                    // (3000 mm) [BOTTOM]'.
                    lines.Add($"Lift {l.Index + 1} of {_lifts.Count}: {l.ZBottomMm:F0}–{l.ZTopMm:F0} mm " +
                              $"({l.HeightMm:F0} mm){tag}");
                }
                // Newline-joined for a multi-line text display.
                return string.Join("\n", lines);
            }
        }
        public string StartersStatusText => _hasFdn ? "Foundation detected — SC-37 starter bars will be emitted from footing." : "No starter bars — wall sits on slab or no foundation below.";
        public string TopAnchorageStatusText => HasWallAbove ? "Continuing — BE bars cranked SC-41, web bars straight SC-20 (lap with lift above)." : "Top storey — BE & web bars terminate as SC-37 L-bar hooked into roof slab.";
        public IReadOnlyList<string> WallTypes { get; } = new[] { "Shear Wall", "Retaining Wall", "Single Layer (Brick Reinforced)" };
        public IReadOnlyList<string> BoundaryOptions { get; } = new[] { "No boundary elements", "With boundary elements" };
        /// <summary>
        /// Option lists for the selectors. The stored fields are not checked against them.
        /// </summary>
        public IReadOnlyList<int> BarDiameters { get; } = new[] { 8, 10, 12, 16, 20, 25, 32 };
        public IReadOnlyList<string> ConcreteClasses { get; } = new[] { "C20/25", "C25/30", "C30/37", "C35/45", "C40/50", "C45/55", "C50/60" };
        public IReadOnlyList<string> SteelGrades { get; } = new[] { "Y450", "R250", "B500B" };
        public IReadOnlyList<int> BeVerticalBarOptions { get; } = new[] { 4, 6, 8, 10 };
        public IReadOnlyList<int> WebClipSpacingOptions { get; } = new[] { 600, 800, 1000 };

        /// <summary>
        /// Reads the global design code each time it is accessed. No notification is raised when
        /// that code changes.
        /// </summary>
        public string FooterLabel => ElementRebarViewModelBase.FooterLabelFor(ActiveSettings.DesignCode);

        public WallRebarViewModel() { }
        /// <summary>
        /// Reads Mark, ThicknessMm, HeightMm and LengthMm by reflection, so any object with those
        /// public properties works.
        /// </summary>
        public WallRebarViewModel(object geom)
        {
            // A null source keeps every default.
            if (geom == null) return;
            var t = geom.GetType();
            // A null mark falls back to W1. An empty string is kept.
            MemberMark = GetProp<string>(t, geom, "Mark") ?? "W1";
            ThicknessMm = NonZero(GetProp<double>(t, geom, "ThicknessMm"), 250);
            HeightMm = NonZero(GetProp<double>(t, geom, "HeightMm"), 3000);
            LengthMm = NonZero(GetProp<double>(t, geom, "LengthMm"), 5000);
        }

        /// <summary>
        /// Fills the fields shared by all wall types first, then lets one wall-type branch fill the
        /// bar slots. Fields belonging to the other types are not set here.
        /// </summary>
        public WallRebarInput ToInput()
        {
            var input = new WallRebarInput
            {
                MemberMark = MemberMark,
                ThicknessMm = ThicknessMm,
                HeightMm = HeightMm,
                LengthMm = LengthMm,
                Concrete = ParseConcrete(ConcreteClass),
                Grade = ParseGrade(Grade),
                Cover = new CoverSpec { CoverNominal = CoverNominalMm },
                NominalMode = NominalMode,
                StockLength = ParseStockLength(SelectedStockLength),
                HasFoundationBelow = HasFoundationBelow,
                HasWallAbove = HasWallAbove,
                WallAboveFootprintU = WallAboveFootprintU,
                Lifts = Lifts ?? new List<WallLiftInput>(),
                WebClipSpacingMm = WebClipSpacingMm
            };

            // Retaining is checked first, then single layer. Everything else, including
            // unrecognised type text, goes to the shear-wall branch.
            if (IsRetainingWall)
            {
                input.WallType = RenvaRix.Core.Models.WallType.RetainingWall;
                input.BoundaryCondition = WallBoundaryCondition.None;
                
                // The primary slots get the inside face unless RetSwapFaces is set. With the
                // defaults this gives 16 @ 150 vertical and 12 @ 200 horizontal. Swapped, it gives
                // 12 @ 200 and 10 @ 250.
                input.VertBarDiaMm = RetSwapFaces ? RetOutsideMainDia : RetInsideMainDia;
                input.VertSpacingMm = RetSwapFaces ? RetOutsideMainSpcMm : RetInsideMainSpcMm;
                input.HorizBarDiaMm = RetSwapFaces ? RetOutsideLacerDia : RetInsideLacerDia;
                input.HorizSpacingMm = RetSwapFaces ? RetOutsideLacerSpcMm : RetInsideLacerSpcMm;

                // These slots take whichever face the primary slots did not, so each face is sent
                // once.
                input.RetainingOutsideMainDiaMm = RetSwapFaces ? RetInsideMainDia : RetOutsideMainDia;
                input.RetainingOutsideMainSpcMm = RetSwapFaces ? RetInsideMainSpcMm : RetOutsideMainSpcMm;
                input.RetainingOutsideLacerDiaMm = RetSwapFaces ? RetInsideLacerDia : RetOutsideLacerDia;
                input.RetainingOutsideLacerSpcMm = RetSwapFaces ? RetInsideLacerSpcMm : RetOutsideLacerSpcMm;
            }
            else if (IsSingleLayer)
            {
                input.WallType = RenvaRix.Core.Models.WallType.SingleLayer;
                input.BoundaryCondition = WallBoundaryCondition.None;

                input.VertBarDiaMm = SlMainDia;
                input.VertSpacingMm = SlMainSpcMm;
                input.HorizBarDiaMm = SlLacerDia;
                input.HorizSpacingMm = SlLacerSpcMm;
            }
            else // Shear Wall
            {
                input.WallType = RenvaRix.Core.Models.WallType.ShearWall;
                // Boundary elements apply only to shear walls. The BE fields below are sent even
                // when the condition is None.
                input.BoundaryCondition = HasBoundaryElements ? WallBoundaryCondition.WithBoundaryElements : WallBoundaryCondition.None;

                input.VertBarDiaMm = VertBarDia;
                input.VertSpacingMm = VertSpacingMm;
                input.HorizBarDiaMm = HorizBarDia;
                input.HorizSpacingMm = HorizSpacingMm;

                input.BeLengthMm = BeLengthMm;
                input.BeVerticalBars = BeVerticalBars;
                input.BeVertBarDiaMm = BeVertBarDia;
                // True only when there are more than four BE bars.
                input.BeMultiRow = BeHasInnerLinks;
                input.BeStirrupDiaMm = BeStirrupDia;
                input.BeStirrupSpacingMm = BeStirrupSpacingMm;
            }
            return input;
        }

        /// <summary>
        /// Unknown or null text maps to C30_37, the same result as 'C30/37'.
        /// </summary>
        private static RenvaRix.Core.Models.ConcreteClass ParseConcrete(string s) => s switch { "C20/25" => RenvaRix.Core.Models.ConcreteClass.C20_25, "C25/30" => RenvaRix.Core.Models.ConcreteClass.C25_30, "C35/45" => RenvaRix.Core.Models.ConcreteClass.C35_45, "C40/50" => RenvaRix.Core.Models.ConcreteClass.C40_50, "C45/55" => RenvaRix.Core.Models.ConcreteClass.C45_55, "C50/60" => RenvaRix.Core.Models.ConcreteClass.C50_60, _ => RenvaRix.Core.Models.ConcreteClass.C30_37 };
        /// <summary>
        /// Unknown or null text maps to Y450.
        /// </summary>
        private static RenvaRix.Core.Models.SteelGrade ParseGrade(string s) => s switch { "R250" => RenvaRix.Core.Models.SteelGrade.R250, "B500B" => RenvaRix.Core.Models.SteelGrade.B500B, _ => RenvaRix.Core.Models.SteelGrade.Y450 };
        /// <summary>
        /// Any exception returns default(T): null for string and 0 for double. Exceptions include a
        /// missing property, casting a null value to double, or a type mismatch.
        /// </summary>
        private static T GetProp<T>(Type t, object obj, string name) { try { return (T)t.GetProperty(name)?.GetValue(obj); } catch { return default; } }
        /// <summary>
        /// Zero, negative and NaN values give the fallback, so NonZero(0, 250) returns 250.
        /// </summary>
        private static double NonZero(double v, double fb) => v > 0 ? v : fb;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the property name when a setter calls this with no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
