using RenvaRix.Core.Engines;

namespace RenvaRix.UI.ViewModels
{
    /// <summary>Punching shear at a column head: spans, column and slab size.</summary>
    public class PunchingShearViewModel
    {
        public string MemberMark { get; set; } = "P1";
        public double SpanXMm { get; set; } = 6000;
        public double SpanYMm { get; set; } = 6000;
        public double ColWidthMm { get; set; } = 300;
        /// <summary>
        /// ToInput takes 50 mm off this for the effective depth, so it must exceed 50 mm; the
        /// default 250 gives 200.
        /// </summary>
        public double SlabDepthMm { get; set; } = 250;

        /// <summary>Square column; effective depth = slab depth less 50 mm (the input's own 250/200 pair); nominal demand.</summary>
        public PunchingShearInput ToInput() => new()
        {
            MemberMark       = MemberMark,
            SpanXMm          = SpanXMm,
            SpanYMm          = SpanYMm,
            ColWidthMm       = ColWidthMm,
            ColDepthMm       = ColWidthMm,
            SlabDepthMm      = SlabDepthMm,
            EffectiveDepthMm = SlabDepthMm - 50,
            NominalMode      = true,
        };
    }
}
