using RenvaRix.Core.Codes;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Engines
{
    // ── Input model ───────────────────────────────────────────────────────────

    /// <summary>All engineer-supplied inputs for a single beam design.</summary>
    public class BeamRebarInput
    {
        // ── Section ───────────────────────────────────────────────────────────

        public string MemberMark { get; set; } = "B1";

        /// <summary>Shape of the concrete section.</summary>
        public BeamSection SectionType { get; set; }

        /// <summary>True span between supports, mm.</summary>
        public double SpanMm { get; set; } = 6000;

        /// <summary>Web width b_w for rectangular; bottom flange width for T/L-beam.</summary>
        public double WebWidthMm { get; set; } = 300;

        public double TotalDepthMm { get; set; } = 500;
        public double FlangeWidthMm { get; set; } = 0;
        public double FlangeThicknessMm { get; set; } = 0;

        /// <summary>Integral slab thickness above the beam (mm).</summary>
        public double SlabAboveMm { get; set; } = 0;
        /// <summary>Integral slab thickness below the beam (mm).</summary>
        public double SlabBelowMm { get; set; } = 0;

        // ── Support conditions ────────────────────────────────────────────────

        /// <summary>Support condition at the left end.</summary>
        public BeamSupportLeft LeftSupport { get; set; }

        /// <summary>Support condition at the right end.</summary>
        public BeamSupportRight RightSupport { get; set; }

        // ── Design code ───────────────────────────────────────────────────────

        public DesignCodeId DesignCode { get; set; }

        // ── Materials & cover ─────────────────────────────────────────────────

        public ConcreteClass Concrete { get; set; } = ConcreteClass.C30_37;
        public SteelGrade Grade { get; set; } = SteelGrade.Y450;
        /// <summary>
        /// The initializer runs per instance, so each input owns its own CoverSpec with a 35 mm
        /// nominal cover, and changing one input's cover leaves the others untouched.
        /// </summary>
        public CoverSpec Cover { get; set; } = new CoverSpec { CoverNominal = 35 };

        // ── Manual bar overrides (0 = auto-design) ────────────────────────────

        public int BottomBarDiameterMm { get; set; } = 0;
        /// <summary>
        /// As with every override in this group, 0 leaves the value to auto-design. A diameter and
        /// its matching count are separate properties, so each is set on its own.
        /// </summary>
        public int BottomBarCount { get; set; } = 0;
        public int AdditionalBottomBarCount { get; set; } = 0;
        public int AdditionalBottomBarDiameterMm { get; set; } = 0;
        public int AdditionalTopBarCount { get; set; } = 0;
        public int AdditionalTopBarDiameterMm { get; set; } = 0;
        public int TopBarDiameterMm { get; set; } = 0;
        public int TopBarCount { get; set; } = 0;
        public int MiddleBarCount { get; set; } = 0;
        public int MiddleBarDiameterMm { get; set; } = 0;

        // ── Shape-code overrides for the three main-bar families, e.g.
        //   "20"                     → Straight (default)
        //   "37S"                    → column-intersecting variant of Type 37
        //   "55"                     → Type 55
        public string BottomBarShapeCode { get; set; } = "20";
        /// <summary>
        /// Top bars default to Type 55, unlike the bottom and middle families, which default to
        /// straight "20".
        /// </summary>
        public string TopBarShapeCode    { get; set; } = "55";
        public string MiddleBarShapeCode { get; set; } = "20";

        /// <summary>Convenience flag — true when a non-None clip shape code is set.</summary>
        public bool MiddleBarClosureClips
        {
            // Comparison is case-insensitive, so "none" and "NONE" also mean no clips. Any other
            // value, including an unlisted catalogue code, reads as clips enabled.
            get => !string.Equals(MiddleClipShape, "None", System.StringComparison.OrdinalIgnoreCase);
            set
            {
                // Setting true only replaces "None" with the default "38"; an existing non-None
                // code is kept. Setting false always overwrites the code with "None".
                if (value && string.Equals(MiddleClipShape, "None", System.StringComparison.OrdinalIgnoreCase))
                    MiddleClipShape = "38";
                else if (!value)
                    MiddleClipShape = "None";
            }
        }

        /// <summary>
        /// Middle-bar closure-ring shape code. Default Type 38.
        /// Accepted values: "None" (no clips) | "38" | any other catalogue code string.
        /// </summary>
        public string MiddleClipShape { get; set; } = "38";
        public int LinkDiameterMm { get; set; } = 0;
        public double LinkSpacingMm { get; set; } = 0;

        /// <summary>Whether intermediate stirrups are drawn.</summary>
        public bool IntermediateStirrupsEnabled { get; set; } = false;

        /// <summary>Internal shape of the intermediate stirrup.</summary>
        public StirrupType StirrupType { get; set; }

        /// <summary>TOTAL leg count for the intermediate stirrup.</summary>
        public int IntermediateTotalLegs { get; set; } = 4;

        // ── HK-engine demands ─────────────────────────────────────────────────

        public double MEdSaggingKNm { get; set; } = 0;
        /// <summary>
        /// Hogging and sagging demands are held separately. Both default to 0 kNm.
        /// </summary>
        public double MEdHoggingKNm { get; set; } = 0;
        public double VEdKN { get; set; } = 0;

        public bool NominalMode { get; set; } = false;

        /// <summary>
        /// True when the engine is invoked from the Batch propagation pipeline.
        /// </summary>
        public bool BatchMode { get; set; } = false;

        /// <summary>Bar stock length available for site scheduling.</summary>
        public StockLength? StockLength { get; set; } = null;
    }
}
