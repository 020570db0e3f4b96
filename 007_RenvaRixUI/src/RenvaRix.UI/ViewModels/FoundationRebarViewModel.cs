using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;

namespace RenvaRix.UI.ViewModels
{
    /// <summary>
    /// View-model for the unified Foundation rebar command. The user picks
    /// a bar diameter + spacing per face (rather than a count).
    /// </summary>
    public class FoundationRebarViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>Footer text for the active design code.</summary>
        public string FooterLabel => ElementRebarViewModelBase.FooterLabelFor(ActiveSettings.DesignCode);

        private FoundationSubtype _detectedSubtype;

        /// <summary>
        /// Parameterless constructor; defaults come from the field initializers.
        /// </summary>
        public FoundationRebarViewModel()
        {
        }

        /// <summary>
        /// Reads dimensions out of the picked geometry via reflection so
        /// the form opens pre-populated with the foundation's actual size.
        /// </summary>
        public FoundationRebarViewModel(object geom)
        {
            // These assignments run after the field initializers, so the values written here, not
            // the initializer values, are what the form opens with when built from geometry. The
            // parameterless constructor keeps the initializer values only.
            BarDiameters     = new[] { 8, 10, 12, 16, 20, 25, 32 };
            ConcreteClasses  = new[] { "C20/25", "C25/30", "C30/37", "C35/45", "C40/50", "C45/55", "C50/60" };
            SteelGrades      = new[] { "Y450", "R250" };

            SubtypeOptions   = new List<string>
            {
                "Pad foundation",
                "Strip / wall footing",
                "Pile cap",
                "Raft / mat",
            };
            // Writes the backing field so no change notification fires and the pile-cap top-mat
            // rule in SelectedSubtype does not run during construction.
            _selectedSubtype = "Pad foundation";

            PileCapTypeOptions = new List<string>
            {
                "1-pile cap", "2-pile cap", "3-pile cap",
                "4-pile cap", "5-pile cap", "6-pile cap",
            };
            _pileCapType = "4-pile cap";
            _b3Dia       = 25;
            _b3Count     = 3;

            _stripWallStarters = true;
            StripWallLayerOptions = new List<string>
            {
                "1 layer (centred)",
                "2 layers (one near each face)",
            };
            _stripWallLayerSel = "1 layer (centred)";

            StripSpliceLengthOptions = new List<string>
            {
                "6 m", "9 m", "13 m",
            };
            _stripSpliceSel = "9 m";
            _starterDia1 = 16; _starterSpc1 = 200;
            _starterDia2 = 16; _starterSpc2 = 200;

            _hasPerim      = true;
            _perimDia      = 12;
            _perimSpc      = 200;

            _mark          = "F1";
            _padLen        = 1500;
            _padWidth      = 1500;
            _padDep        = 400;
            _wallT         = 250;
            _colW          = 300;
            _colH          = 300;
            _concrete      = "C30/37";
            _grade         = "Y450";
            ExposureClasses = new[] { "XC1", "XC2", "XC3", "XC4", "XD1", "XD2", "XS1", "XS2", "XS3" };
            _exposure      = "XC1";
            _coverSidesTop = 40;
            _coverBottom   = 75;
            _btmDia = 16; _btmSpc = 200;
            _btmDia2 = 16; _btmSpc2 = 200;
            _topDia = 12; _topSpc = 200;
            _topDia2 = 12; _topSpc2 = 200;
            _genStarters = true;
            _starterDia   = 16;
            _starterCount = 4;
            _fixingDia    = 8;
            _fixingSpc    = 150;
            _nom          = true;
            // Must match an entry of StockLengthOptions exactly; this label resolves to a null
            // stock length in ParseStockLength.
            _stockLen     = "None (no splicing)";

            // Seed dimension fields from the picked geom so the form's
            // Length / Width / Thickness boxes match the real foundation
            // out of the gate - any further edit lands on top.
            try
            {
                // A null geom exits the constructor here, which is why every default above has to
                // be assigned before this block.
                var t = geom?.GetType();
                if (t == null) return;
                // A missing property, or one whose value is not a boxed double (an int or float
                // included), reads as 0. The caller treats 0 as "not supplied" and keeps the
                // default.
                double GetMm(string name)
                {
                    var p = t.GetProperty(name);
                    if (p == null) return 0;
                    var v = p.GetValue(geom);
                    return v is double d ? d : 0;
                }
                double len = GetMm("SpanXMm");
                double wid = GetMm("SpanYMm");
                double tk  = GetMm("ThicknessMm");
                // Only positive readings replace the defaults, so a zero or negative span never
                // reaches the form. The setters raise PropertyChanged, but nothing can be
                // subscribed yet.
                if (len > 0) PadLengthMm  = len;
                if (wid > 0) PadWidthMm   = wid;
                if (tk  > 0) PadDepthMm   = tk;
            }
            catch { /* keep defaults on any reflection failure */ }
        }

        /// <summary>
        /// Detected subtype. Setting it re-resolves the SelectedSubtype
        /// dropdown and refreshes every per-subtype IsX flag so the right
        /// card shows.
        /// </summary>
        public FoundationSubtype DetectedSubtype
        {
            get => _detectedSubtype;
            set
            {
                // Writes _selectedSubtype directly instead of going through SelectedSubtype, so
                // the pile-cap rule and the notifications below are repeated here. Enum values
                // without a label fall back to "Pad foundation".
                _detectedSubtype = value;
                _selectedSubtype = SubtypeToLabel(value);
                // The top mat is only ever forced on here; moving to another subtype leaves it as
                // it is.
                if (value == FoundationSubtype.PileCap) _hasTop = true;
                OnPropertyChanged(nameof(DetectedSubtype));
                OnPropertyChanged(nameof(SelectedSubtype));
                OnPropertyChanged(nameof(IsPad));
                OnPropertyChanged(nameof(IsStrip));
                OnPropertyChanged(nameof(IsNotStrip));
                OnPropertyChanged(nameof(IsPileCap));
                OnPropertyChanged(nameof(IsRaft));
                OnPropertyChanged(nameof(SubtypeLabel));
                OnPropertyChanged(nameof(HasTopReinforcement));
                OnPropertyChanged(nameof(BottomOnly));
            }
        }

        /// <summary>
        /// Dropdown SelectedItem binding. The ComboBox is bound to a
        /// friendly-name list (P8d.6) so the engineer sees "Pad
        /// foundation" rather than the underlying "PadFooting". The
        /// ViewModel maps back to FoundationSubtype via
        /// <see cref="ResolvedSubtype"/>.
        /// </summary>
        public string SelectedSubtype
        {
            get => _selectedSubtype;
            set
            {
                // Any string is accepted. Labels outside SubtypeOptions resolve to Pad through
                // LabelToSubtype, while SubtypeLabel still shows the raw text.
                _selectedSubtype = value;
                // Selecting a pile cap switches the top mat on.
                if (LabelToSubtype(value) == FoundationSubtype.PileCap)
                {
                    // Sets the field without going through HasTopReinforcement, so its stirrup
                    // reset does not run. The notifications below publish the new value.
                    _hasTop = true;
                }
                OnPropertyChanged(nameof(SelectedSubtype));
                OnPropertyChanged(nameof(IsPad));
                OnPropertyChanged(nameof(IsStrip));
                OnPropertyChanged(nameof(IsNotStrip));
                OnPropertyChanged(nameof(IsPileCap));
                OnPropertyChanged(nameof(IsRaft));
                OnPropertyChanged(nameof(SubtypeLabel));
                OnPropertyChanged(nameof(HasTopReinforcement));
                OnPropertyChanged(nameof(BottomOnly));
            }
        }

        /// <summary>
        /// Resolved <see cref="FoundationSubtype"/> derived from the
        /// dropdown label. Used wherever the adapter / engine plumbing
        /// still wants the strongly-typed enum.
        /// </summary>
        public FoundationSubtype ResolvedSubtype => LabelToSubtype(_selectedSubtype);

        /// <summary>
        /// True when the effective subtype is a Pad Foundation.
        /// </summary>
        public bool IsPad => ResolvedSubtype == FoundationSubtype.Pad;

        /// <summary>
        /// True when the effective subtype is a Strip / Wall Footing.
        /// </summary>
        public bool IsStrip => ResolvedSubtype == FoundationSubtype.Strip;

        /// <summary>True for any non-strip subtype - drives the inverse.</summary>
        public bool IsNotStrip => !IsStrip;

        /// <summary>P8d.3: True when the effective subtype is a Pile Cap.</summary>
        public bool IsPileCap => ResolvedSubtype == FoundationSubtype.PileCap;

        /// <summary>P8d.4: True when the effective subtype is a Raft / Mat foundation.</summary>
        public bool IsRaft => ResolvedSubtype == FoundationSubtype.Raft;

        /// <summary>Read-only banner string showing the effective subtype.</summary>
        public string SubtypeLabel => SelectedSubtype;

        /// <summary>
        /// P8d.6: Friendly-name dropdown options. The entries map 1:1
        /// onto the <see cref="FoundationSubtype"/> values.
        /// </summary>
        public List<string> SubtypeOptions { get; } = new List<string>
        {
            "Pad foundation",
            "Strip / wall footing",
            "Pile cap",
            "Raft / mat",
        };

        /// <summary>
        /// Must match an entry of SubtypeOptions exactly, because LabelToSubtype compares whole
        /// strings.
        /// </summary>
        private string _selectedSubtype = "Pad foundation";

        // P8d.3 - Pile cap configuration
        /// <summary>
        /// P8d.3: Friendly-name list of pile-cap pile counts the engineer
        /// can pick from. Values map 1:1 onto <see cref="PileCount"/>.
        /// </summary>
        public List<string> PileCapTypeOptions { get; } = new List<string>
        {
            "1-pile cap", "2-pile cap", "3-pile cap",
            "4-pile cap", "5-pile cap", "6-pile cap",
        };

        private string _pileCapType = "4-pile cap";

        /// <summary>
        /// P8d.3: Engineer's chosen pile-cap type; parsed into
        /// <see cref="PileCount"/>.
        /// </summary>
        public string SelectedPileCapType
        {
            get => _pileCapType;
            set
            {
                // PileCount, IsThreePileCap and IsLayerSwapAllowed are all derived from this one
                // string, so each is re-announced whenever it changes.
                _pileCapType = value;
                OnPropertyChanged(nameof(SelectedPileCapType));
                OnPropertyChanged(nameof(PileCount));
                OnPropertyChanged(nameof(IsThreePileCap));
                OnPropertyChanged(nameof(IsLayerSwapAllowed));
            }
        }

        /// <summary>
        /// P8d.3: Integer pile count parsed from
        /// <see cref="SelectedPileCapType"/>.
        /// </summary>
        public int PileCount
        {
            get
            {
                // Whole-label match: "5-pile cap" gives 5. The "4-pile cap" label and any
                // unrecognised text both give 4.
                switch (_pileCapType)
                {
                    case "1-pile cap": return 1;
                    case "2-pile cap": return 2;
                    case "3-pile cap": return 3;
                    case "5-pile cap": return 5;
                    case "6-pile cap": return 6;
                    default:           return 4;     // 4-pile cap / fallback
                }
            }
        }

        /// <summary>P8d.3: True iff the engineer picked a 3-pile cap.</summary>
        public bool IsThreePileCap => _pileCapType == "3-pile cap";

        /// <summary>
        /// P8d.3: False for the 3-pile cap, true for every other pile count.
        /// </summary>
        public bool IsLayerSwapAllowed => !IsThreePileCap;

        /// <summary>
        /// Off by default and never changed by the pile-cap type; ToInput passes it to the engine
        /// whatever the pile count.
        /// </summary>
        private bool _hasB3;

        /// <summary>P8d.3: Master toggle for the 3-pile-cap diagonal B3/T3 mid-cage.</summary>
        public bool HasB3Diagonal
        {
            get => _hasB3;
            set { _hasB3 = value; OnPropertyChanged(nameof(HasB3Diagonal)); }
        }

        private int  _b3Dia = 25;
        private int  _b3Count = 3;

        /// <summary>P8d.3: Diameter (mm) of the B3/T3 diagonal mid-cage mesh.</summary>
        public int B3BarDia
        {
            get => _b3Dia;
            set { _b3Dia = value; OnPropertyChanged(nameof(B3BarDia)); }
        }

        /// <summary>P8d.3: Target per-direction bar count B3/T3 is sized for.</summary>
        public int B3BarCount
        {
            get => _b3Count;
            set { _b3Count = value; OnPropertyChanged(nameof(B3BarCount)); }
        }

        // P8d.4 - Strip / wall configuration
        private bool _stripUseStirrup;
        /// <summary>
        /// P8d.4: Choice between SC-38 "trap pair" (false) and SC-60
        /// "closed stirrup" (true) for the strip's bottom + top
        /// reinforcement.
        /// </summary>
        public bool StripUseStirrup
        {
            get => _stripUseStirrup;
            set
            {
                // No check against _hasTop is made here. Only the HasTopReinforcement setter
                // clears this flag, when the top mat is switched off.
                _stripUseStirrup = value;
                OnPropertyChanged(nameof(StripUseStirrup));
                OnPropertyChanged(nameof(StripModeLabel));
                OnPropertyChanged(nameof(StripUseStirrupInverse));
                OnPropertyChanged(nameof(TopGridVisible));
                OnPropertyChanged(nameof(B1HeaderLabel));
            }
        }

        /// <summary>
        /// True when the top reinforcement panel should be shown. Hidden
        /// for the SC-60 closed-stirrup mode where top bars are baked
        /// into the combined stirrup.
        /// </summary>
        public bool TopGridVisible => _hasTop && !_stripUseStirrup;

        /// <summary>Group header for the bottom card on the strip subtype.</summary>
        public string B1HeaderLabel => !_stripUseStirrup
            ? "BOTTOM TRANSVERSE (B1) + LACERS (B2)"
            : "B1+T1 STIRRUP (SC-60) + LACERS (B2)";

        /// <summary>Inverse of <see cref="StripUseStirrup"/> for the strike-through.</summary>
        public bool StripUseStirrupInverse => !_stripUseStirrup;

        /// <summary>Banner label naming the active reinforcement mode pair.</summary>
        public string StripModeLabel => !_stripUseStirrup
            ? "SC-38 trap pair (separate B1 bottom + T1 top)"
            : "SC-60 closed stirrup (B1+T1 in one piece)";

        // -- Strip / wall starters + splice --
        private bool _stripWallStarters = true;
        /// <summary>
        /// True (default) emits starter bars for the wall on the strip;
        /// False omits them.
        /// </summary>
        public bool StripWallStarters
        {
            get => _stripWallStarters;
            set
            {
                _stripWallStarters = value;
                OnPropertyChanged(nameof(StripWallStarters));
                OnPropertyChanged(nameof(ShowStartersOneLayer));
                OnPropertyChanged(nameof(ShowStartersTwoLayer));
            }
        }
        /// <summary>
        /// Each visibility flag needs both the starter toggle and the matching layer count, so both
        /// setters re-announce these two.
        /// </summary>
        public bool ShowStartersOneLayer => _stripWallStarters && IsOneLayer;
        public bool ShowStartersTwoLayer => _stripWallStarters && IsTwoLayer;

        private string _stripWallLayerSel = "1 layer (centred)";
        public List<string> StripWallLayerOptions { get; } = new List<string>
        {
            "1 layer (centred)",
            "2 layers (one near each face)",
        };
        public string SelectedStripWallLayers
        {
            get => _stripWallLayerSel;
            set
            {
                _stripWallLayerSel = value;
                OnPropertyChanged(nameof(SelectedStripWallLayers));
                OnPropertyChanged(nameof(StripWallLayers));
                OnPropertyChanged(nameof(IsTwoLayer));
                OnPropertyChanged(nameof(IsOneLayer));
                OnPropertyChanged(nameof(ShowStartersOneLayer));
                OnPropertyChanged(nameof(ShowStartersTwoLayer));
            }
        }
        /// <summary>
        /// Only the leading character matters: "2 layers (one near each face)" gives 2, any other
        /// non-null label gives 1. A null selection would throw here.
        /// </summary>
        public int StripWallLayers
            => _stripWallLayerSel.StartsWith("2") ? 2 : 1;
        public bool IsTwoLayer => StripWallLayers == 2;
        public bool IsOneLayer => StripWallLayers == 1;

        private bool _stripUseSplice;
        /// <summary>
        /// Splice toggle for the strip-wall starters. Default off.
        /// </summary>
        public bool StripUseSplice
        {
            get => _stripUseSplice;
            set { _stripUseSplice = value; OnPropertyChanged(nameof(StripUseSplice)); }
        }

        private string _stripSpliceSel = "9 m";
        public List<string> StripSpliceLengthOptions { get; } = new List<string>
        {
            "6 m", "9 m", "13 m",
        };
        public string SelectedStripSpliceLength
        {
            get => _stripSpliceSel;
            set
            {
                _stripSpliceSel = value;
                OnPropertyChanged(nameof(SelectedStripSpliceLength));
                OnPropertyChanged(nameof(StripSpliceLengthMm));
            }
        }
        public int StripSpliceLengthMm
        {
            get
            {
                // Whole-label match: "6 m" gives 6000 mm, "13 m" gives 13000 mm, and "9 m" or any
                // other text gives 9000 mm.
                switch (_stripSpliceSel)
                {
                    case "6 m":  return 6000;
                    case "13 m": return 13000;
                    default:     return 9000;     // 9 m
                }
            }
        }

        private int _starterDia1 = 16;
        private double _starterSpc1 = 200;
        private int _starterDia2 = 16;
        private double _starterSpc2 = 200;
        public int StarterDiaFace1
        {
            get => _starterDia1; set { _starterDia1 = value; OnPropertyChanged(nameof(StarterDiaFace1)); }
        }
        public double StarterSpcFace1
        {
            get => _starterSpc1; set { _starterSpc1 = value; OnPropertyChanged(nameof(StarterSpcFace1)); }
        }
        public int StarterDiaFace2
        {
            get => _starterDia2; set { _starterDia2 = value; OnPropertyChanged(nameof(StarterDiaFace2)); }
        }
        public double StarterSpcFace2
        {
            get => _starterSpc2; set { _starterSpc2 = value; OnPropertyChanged(nameof(StarterSpcFace2)); }
        }

        // Perimeter reinforcement.
        private bool _hasPerim = true;
        private int  _perimDia = 12;
        private double _perimSpc = 200;
        /// <summary>True emits the perimeter reinforcement; False skips it.</summary>
        public bool HasPerimeterReinforcement
        {
            get => _hasPerim; set { _hasPerim = value; OnPropertyChanged(nameof(HasPerimeterReinforcement)); }
        }
        /// <summary>Diameter of the perimeter bar, mm.</summary>
        public int PerimeterBarDia
        {
            get => _perimDia; set { _perimDia = value; OnPropertyChanged(nameof(PerimeterBarDia)); }
        }
        /// <summary>Perimeter bar spacing, mm. Default 200 mm.</summary>
        public double PerimeterSpacingMm
        {
            get => _perimSpc; set { _perimSpc = value; OnPropertyChanged(nameof(PerimeterSpacingMm)); }
        }

        /// <summary>
        /// Inverse of LabelToSubtype. The labels must stay identical to the SubtypeOptions entries
        /// for a round trip to keep the subtype.
        /// </summary>
        private static string SubtypeToLabel(FoundationSubtype t)
        {
            switch (t)
            {
                case FoundationSubtype.Strip: return "Strip / wall footing";
                case FoundationSubtype.PileCap:      return "Pile cap";
                case FoundationSubtype.Raft:         return "Raft / mat";
                default:                              return "Pad foundation";
            }
        }

        /// <summary>
        /// Null or unrecognised labels resolve to Pad, so ResolvedSubtype always yields a value.
        /// </summary>
        private static FoundationSubtype LabelToSubtype(string lbl)
        {
            switch (lbl)
            {
                case "Strip / wall footing": return FoundationSubtype.Strip;
                case "Pile cap":             return FoundationSubtype.PileCap;
                case "Raft / mat":           return FoundationSubtype.Raft;
                default:                      return FoundationSubtype.Pad;
            }
        }

        // Geometry
        private string _mark = "F1";
        /// <summary>Foundation mark, e.g. "F1".</summary>
        public string MemberMark { get => _mark; set { _mark = value; OnPropertyChanged(nameof(MemberMark)); } }

        private double _padLen = 1500, _padWidth = 1500, _padDep = 400;
        /// <summary>Pad length along X, mm.</summary>
        public double PadLengthMm { get => _padLen; set { _padLen = value; OnPropertyChanged(nameof(PadLengthMm)); } }
        /// <summary>Pad width along Y, mm.</summary>
        public double PadWidthMm  { get => _padWidth;   set { _padWidth = value;   OnPropertyChanged(nameof(PadWidthMm)); } }
        /// <summary>Pad depth along Z, mm.</summary>
        public double PadDepthMm  { get => _padDep;     set { _padDep = value;     OnPropertyChanged(nameof(PadDepthMm)); } }

        private int _wallT = 250;
        /// <summary>Width of the wall sitting on the strip footing, mm.</summary>
        public int WallThicknessMm { get => _wallT; set { _wallT = value; OnPropertyChanged(nameof(WallThicknessMm)); } }

        private double _colW = 300, _colH = 300;
        /// <summary>Column width along X, mm.</summary>
        public double ColWidthMm    { get => _colW;     set { _colW = value;     OnPropertyChanged(nameof(ColWidthMm)); } }
        /// <summary>Column height along Y, mm.</summary>
        public double ColHeightMm   { get => _colH;     set { _colH = value;     OnPropertyChanged(nameof(ColHeightMm)); } }

        // Materials
        private string _concrete = "C30/37", _grade = "Y450";
        /// <summary>Concrete class label, e.g. "C30/37". Parsed inside <see cref="ToInput"/>.</summary>
        public string ConcreteClass { get => _concrete; set { _concrete = value; OnPropertyChanged(nameof(ConcreteClass)); } }
        /// <summary>Rebar steel grade label, picked from <see cref="SteelGrades"/>.</summary>
        public string Grade         { get => _grade;    set { _grade = value;    OnPropertyChanged(nameof(Grade)); } }

        /// <summary>EN 1992-1-1 Table 4.3N exposure classes the dropdown accepts.</summary>
        public IReadOnlyList<string> ExposureClasses { get; } = new[] { "XC1", "XC2", "XC3", "XC4", "XD1", "XD2", "XS1", "XS2", "XS3" };

        private string _exposure = "XC1";
        /// <summary>Selected exposure class (e.g. "XC1"). Drives <see cref="CoverNominalMm"/> via the helper static.</summary>
        public string Exposure
        {
            get => _exposure;
            set
            {
                // Picking an exposure class overwrites CoverNominalMm, replacing any cover typed
                // in by hand. A later manual edit stands until the next exposure change.
                _exposure = value;
                OnPropertyChanged(nameof(Exposure));
                CoverNominalMm = ExposureCover(value);
            }
        }

        /// <summary>
        /// Unlisted or null classes return 35 mm.
        /// </summary>
        private static double ExposureCover(string xc)
        {
            switch (xc)
            {
                case "XC1": return 25;
                case "XC2": return 35;
                case "XC3": return 40;
                case "XC4": return 45;
                case "XD1": return 45;
                case "XD2": return 50;
                case "XS1": return 45;
                case "XS2": return 50;
                case "XS3": return 55;
                default:    return 35;
            }
        }

        /// <summary>
        /// Starts at 40 mm and is not derived from the starting "XC1" exposure; cover is recomputed
        /// only when Exposure is set.
        /// </summary>
        private double _coverSidesTop = 40;
        /// <summary>Side / top cover, mm.</summary>
        public double CoverNominalMm { get => _coverSidesTop; set { _coverSidesTop = value; OnPropertyChanged(nameof(CoverNominalMm)); } }

        private double _coverBottom = 75;
        /// <summary>Bottom cover, mm. Defaults to 75 mm (ground-bearing).</summary>
        public double CoverBottomMm { get => _coverBottom; set { _coverBottom = value; OnPropertyChanged(nameof(CoverBottomMm)); } }

        // Bottom mat
        private int _btmDia = 16;   public int BottomBarDia { get => _btmDia; set { _btmDia = value; OnPropertyChanged(nameof(BottomBarDia)); } }
        private double _btmSpc = 200; public double BottomSpacingMm { get => _btmSpc; set { _btmSpc = value; OnPropertyChanged(nameof(BottomSpacingMm)); } }
        private int _btmDia2 = 16;  public int BottomBarDiaSecondary { get => _btmDia2; set { _btmDia2 = value; OnPropertyChanged(nameof(BottomBarDiaSecondary)); } }
        private double _btmSpc2 = 200; public double BottomSpacingSecondaryMm { get => _btmSpc2; set { _btmSpc2 = value; OnPropertyChanged(nameof(BottomSpacingSecondaryMm)); } }

        // Top mat
        private bool _hasTop;
        private bool _isLayer2;
        /// <summary>True enables the optional top reinforcement.</summary>
        public bool HasTopReinforcement
        {
            get => _hasTop;
            set
            {
                // The stirrup flag is cleared before the notifications, so bindings that read
                // StripModeLabel or TopGridVisible see the final state.
                _hasTop = value;
                // Toggling the top mat off also collapses the
                // StripUseStirrup flag - the closed stirrup is
                // meaningless without a top mat to close.
                if (!_hasTop && _stripUseStirrup)
                {
                    _stripUseStirrup = false;
                    OnPropertyChanged(nameof(StripUseStirrup));
                    OnPropertyChanged(nameof(StripUseStirrupInverse));
                    OnPropertyChanged(nameof(StripModeLabel));
                }
                OnPropertyChanged(nameof(HasTopReinforcement));
                OnPropertyChanged(nameof(BottomOnly));
                OnPropertyChanged(nameof(TopGridVisible));
            }
        }

        /// <summary>Negated twin of <see cref="HasTopReinforcement"/> for XAML binding.</summary>
        public bool BottomOnly
        {
            // Writes _hasTop directly, so the stirrup reset in HasTopReinforcement does not run
            // from here and TopGridVisible is not re-announced.
            get => !_hasTop;
            set { _hasTop = !value; OnPropertyChanged(nameof(BottomOnly)); OnPropertyChanged(nameof(HasTopReinforcement)); }
        }

        private int _topDia = 12;   public int TopBarDia { get => _topDia; set { _topDia = value; OnPropertyChanged(nameof(TopBarDia)); } }
        private double _topSpc = 200; public double TopSpacingMm { get => _topSpc; set { _topSpc = value; OnPropertyChanged(nameof(TopSpacingMm)); } }
        private int _topDia2 = 12;  public int TopBarDiaSecondary { get => _topDia2; set { _topDia2 = value; OnPropertyChanged(nameof(TopBarDiaSecondary)); } }
        private double _topSpc2 = 200; public double TopSpacingSecondaryMm { get => _topSpc2; set { _topSpc2 = value; OnPropertyChanged(nameof(TopSpacingSecondaryMm)); } }

        /// <summary>
        /// Sent to the engine as SwapPrimaryDirection.
        /// </summary>
        public bool IsLayer2
        {
            get => _isLayer2;
            set { _isLayer2 = value; OnPropertyChanged(nameof(IsLayer2)); OnPropertyChanged(nameof(LayerLabel)); }
        }
        public string LayerLabel => _isLayer2 ? "B2 / T2 (secondary direction)" : "B1 / T1 (primary direction)";

        // Starters + fixings
        private bool _genStarters = true;
        /// <summary>True emits starter bars + fixing stirrups alongside the main bottom + top grids.</summary>
        public bool GenerateStarters  { get => _genStarters; set { _genStarters = value; OnPropertyChanged(nameof(GenerateStarters)); } }

        private bool _matchColBars;
        /// <summary>Match-column-bars toggle passed to the engine.</summary>
        public bool MatchColumnBars
        {
            get => _matchColBars;
            set { _matchColBars = value; OnPropertyChanged(nameof(MatchColumnBars)); }
        }
        private int _starterDia = 16;           public int StarterBarDia { get => _starterDia; set { _starterDia = value; OnPropertyChanged(nameof(StarterBarDia)); } }
        // Middle-layer starter diameter. Defaults to 0.
        private int _midStarterDia;
        /// <summary>
        /// 0 is passed to the engine unchanged.
        /// </summary>
        public int MiddleStarterDia { get => _midStarterDia; set { _midStarterDia = value; OnPropertyChanged(nameof(MiddleStarterDia)); } }
        private int _starterCount = 4;          public int StarterBarCount { get => _starterCount; set { _starterCount = value; OnPropertyChanged(nameof(StarterBarCount)); } }
        private int _midCountLong;
        private int _midCountShort;

        /// <summary>
        /// Optional LONG-side bar count for the middle starter layer.
        /// 0 (default) = automatic.
        /// </summary>
        public int MiddleBarCountLong
        {
            get => _midCountLong;
            set { _midCountLong = value; OnPropertyChanged(nameof(MiddleBarCountLong)); }
        }

        /// <summary>
        /// Same as <see cref="MiddleBarCountLong"/> but for the SHORT
        /// side. 0 (default) = automatic.
        /// </summary>
        public int MiddleBarCountShort
        {
            get => _midCountShort;
            set { _midCountShort = value; OnPropertyChanged(nameof(MiddleBarCountShort)); }
        }

        private bool _colAboveCirc;
        /// <summary>True when the column resting on the foundation is circular.</summary>
        public bool ColumnAboveIsCircular
        {
            get => _colAboveCirc;
            set { _colAboveCirc = value; OnPropertyChanged(nameof(ColumnAboveIsCircular)); }
        }

        private int _fixingDia = 8;              public int FixingStirrupDia { get => _fixingDia; set { _fixingDia = value; OnPropertyChanged(nameof(FixingStirrupDia)); } }
        private double _fixingSpc = 150;         public double FixingStirrupSpacingMm { get => _fixingSpc; set { _fixingSpc = value; OnPropertyChanged(nameof(FixingStirrupSpacingMm)); } }

        // Standard / detailing
        private bool _nom = true;
        /// <summary>Nominal-mode detailing toggle.</summary>
        public bool NominalMode { get => _nom; set { _nom = value; OnPropertyChanged(nameof(NominalMode)); } }

        private string _stockLen = "None (no splicing)";
        /// <summary>User-selected stock length for bar splicing. Bound via <see cref="StockLengthOptions"/>; the None entry means no stock length.</summary>
        public string SelectedStockLength { get => _stockLen; set { _stockLen = value; OnPropertyChanged(nameof(SelectedStockLength)); } }

        /// <summary>UI options for stock length.</summary>
        public IReadOnlyList<string> StockLengthOptions => new[]
        {
            "None (no splicing)",
            "6 m stock",
            "9 m stock",
            "13 m stock",
        };

        /// <summary>Reinforcement diameters the engineer can pick (mm). Bound into every BarDia combo box.</summary>
        public IReadOnlyList<int> BarDiameters { get; } = new[] { 8, 10, 12, 16, 20, 25, 32 };

        /// <summary>Concrete class options.</summary>
        public IReadOnlyList<string> ConcreteClasses { get; } = new[]
        {
            "C20/25", "C25/30", "C30/37", "C35/45",
            "C40/50", "C45/55", "C50/60",
        };

        /// <summary>Steel grade options.</summary>
        public IReadOnlyList<string> SteelGrades { get; } = new[] { "Y450", "R250" };

        /// <summary>Resolves the dropdown selection to a stock-length enum value. Null means the engineer picked "None".</summary>
        private static StockLength? ParseStockLength(string s)
        {
            // Labels must match StockLengthOptions exactly; "None (no splicing)", null and any
            // other text give null.
            switch (s)
            {
                case "6 m stock":  return StockLength.L6m;
                case "9 m stock":  return StockLength.L9m;
                case "13 m stock": return StockLength.L13m;
                default:            return null;
            }
        }

        /// <summary>Marshals every ViewModel field into a primitive <see cref="FoundationRebarInput"/> DTO consumed by the engine.</summary>
        public FoundationRebarInput ToInput()
        {
            // Builds a snapshot from the current values. DesignCode is read from ActiveSettings at
            // call time, not stored on the view-model. ColHeightMm feeds ColDepthMm, and the int
            // wall thickness is widened to double.
            return new FoundationRebarInput
            {
                MemberMark                  = MemberMark,
                PadLengthMm                 = PadLengthMm,
                PadWidthMm                  = PadWidthMm,
                PadDepthMm                  = PadDepthMm,
                ColWidthMm                  = ColWidthMm,
                ColDepthMm                  = ColHeightMm,
                Concrete                    = ParseC(ConcreteClass),
                Grade                       = ParseGrade(Grade),
                Cover = new CoverSpec
                {
                    CoverNominal            = CoverNominalMm,
                    CoverBottom             = CoverBottomMm,
                },
                BottomBarDiaMm              = BottomBarDia,
                BottomSpacingMm             = BottomSpacingMm,
                BottomBarDiaSecondaryMm     = BottomBarDiaSecondary,
                BottomSpacingSecondaryMm    = BottomSpacingSecondaryMm,
                HasTopReinforcement         = HasTopReinforcement,
                TopBarDiaMm                 = TopBarDia,
                TopSpacingMm                = TopSpacingMm,
                TopBarDiaSecondaryMm        = TopBarDiaSecondary,
                TopSpacingSecondaryMm       = TopSpacingSecondaryMm,
                StarterBarDiaMm             = StarterBarDia,
                MiddleStarterDiaMm          = MiddleStarterDia,
                StarterBarCount             = StarterBarCount,
                MiddleBarCountLong          = MiddleBarCountLong,
                MiddleBarCountShort         = MiddleBarCountShort,
                ColumnAboveIsCircular       = ColumnAboveIsCircular,
                FixingStirrupDiaMm          = FixingStirrupDia,
                FixingStirrupSpacingMm      = FixingStirrupSpacingMm,
                GenerateStarters            = GenerateStarters,
                MatchColumnBars             = MatchColumnBars,
                SwapPrimaryDirection        = IsLayer2,
                NominalMode                 = NominalMode,
                StockLength                 = ParseStockLength(SelectedStockLength),
                DesignCode                  = ActiveSettings.DesignCode,
                // P8d.1 - resolved friendly-name pick
                Subtype                     = ResolvedSubtype,
                // P8d.3 - pile-cap pile count from the dropdown
                PileCount                   = PileCount,
                // Perimeter reinforcement
                HasPerimeterReinforcement   = HasPerimeterReinforcement,
                PerimeterBarDiaMm           = PerimeterBarDia,
                PerimeterSpacingMm          = PerimeterSpacingMm,
                // P8d.3 - B3 / T3 diagonal mid-cage
                HasB3Diagonal               = HasB3Diagonal,
                B3BarDiaMm                  = B3BarDia,
                B3BarCount                  = B3BarCount,
                // P8d.4 - strip-only config
                StripUseStirrup             = StripUseStirrup,
                StripWallStarters           = StripWallStarters,
                StripWallLayers             = StripWallLayers,
                StripUseSplice              = StripUseSplice,
                StripSpliceLengthMm         = StripSpliceLengthMm,
                StarterDiaFace1Mm           = StarterDiaFace1,
                StarterSpcFace1Mm           = StarterSpcFace1,
                StarterDiaFace2Mm           = StarterDiaFace2,
                StarterSpcFace2Mm           = StarterSpcFace2,
                WallThicknessMm             = (double)WallThicknessMm,
            };
        }

        /// <summary>
        /// Only "R250" maps to R250. Every other value, null included, becomes Y450.
        /// </summary>
        private static SteelGrade ParseGrade(string s) => s switch
        {
            "R250"  => SteelGrade.R250,
            _       => SteelGrade.Y450,
        };

        /// <summary>
        /// "C30/37" has no case of its own and comes from the default, which also catches null and
        /// unlisted labels.
        /// </summary>
        private static ConcreteClass ParseC(string s)
        {
            switch (s)
            {
                case "C20/25": return RenvaRix.Core.Models.ConcreteClass.C20_25;
                case "C25/30": return RenvaRix.Core.Models.ConcreteClass.C25_30;
                case "C35/45": return RenvaRix.Core.Models.ConcreteClass.C35_45;
                case "C40/50": return RenvaRix.Core.Models.ConcreteClass.C40_50;
                case "C45/55": return RenvaRix.Core.Models.ConcreteClass.C45_55;
                case "C50/60": return RenvaRix.Core.Models.ConcreteClass.C50_60;
                default:        return RenvaRix.Core.Models.ConcreteClass.C30_37;
            }
        }
    }
}
