using System;
using System.Globalization;

namespace RenvaRix.Core.Engines
{
    /// <summary>
    /// Shape of one segment of the wall's TOP boundary.
    /// </summary>
    public enum WallTopKind
    {
        /// <summary>Single-height linear segment.</summary>
        Flat,
        /// <summary>Top v varies linearly with u.</summary>
        Sloped,
        /// <summary>Circular arc — bulging / recessed top.</summary>
        Arc,
    }

    /// <summary>
    /// One ordered segment of the wall's TOP boundary.
    /// All coordinates in mm in wall-local (u, v) frame.
    /// </summary>
    public class WallTopSegment
    {
        /// <summary>
        /// All kinds use U0..V1 as the end points. The centre and radius are read only for Arc.
        /// </summary>
        public WallTopKind Kind { get; set; }
        public double U0Mm { get; set; }
        public double V0Mm { get; set; }
        public double U1Mm { get; set; }
        public double V1Mm { get; set; }

        // ── Arc-only ─────────────────────────────────────────────────
        public double CentreUMm { get; set; }
        public double CentreVMm { get; set; }
        public double RadiusMm { get; set; }

        public override string ToString()
        {
            switch (Kind)
            {
                case WallTopKind.Arc:
                    // Arc text shows only the u span and radius. Arcs that differ only in end
                    // heights or centre print the same.
                    return string.Format(CultureInfo.InvariantCulture,
                        "top ARC u[{0:F0}..{1:F0}] r={2:F0}",
                        U0Mm, U1Mm, RadiusMm);
                // Flat and Sloped both fall through to this branch and are told apart only by the
                // printed Kind name.
                default:
                    return string.Format(CultureInfo.InvariantCulture,
                        "top {0} u[{1:F0}..{2:F0}] v[{3:F0}..{4:F0}]",
                        Kind, U0Mm, U1Mm, V0Mm, V1Mm);
            }
        }
    }
}
