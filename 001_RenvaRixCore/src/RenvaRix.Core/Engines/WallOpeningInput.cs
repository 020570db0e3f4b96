using System;
using System.Globalization;

namespace RenvaRix.Core.Engines
{
    /// <summary>
    /// Single wall opening, unit-agnostic. Rectangular openings use the
    /// u/v extents; circular ones use the centre and radius. All values in mm.
    /// </summary>
    public class WallOpeningInput
    {
        public double U0Mm { get; set; }
        public double U1Mm { get; set; }
        public double V0Mm { get; set; }
        public double V1Mm { get; set; }

        /// <summary>True if the opening is a circular hole.</summary>
        public bool IsCircular { get; set; }
        public double CentreUMm { get; set; }
        public double CentreVMm { get; set; }
        public double RadiusMm { get; set; }

        /// <summary>
        /// These use the rectangle extents even for circular openings, not RadiusMm. Unset extents
        /// therefore give 0.
        /// </summary>
        public double WidthMm => U1Mm - U0Mm;
        public double HeightMm => V1Mm - V0Mm;

        /// <summary>
        /// A rectangle's centre is the midpoint of its extents, e.g. U0=1000 and U1=1600 give 1300.
        /// </summary>
        public double CentreU => IsCircular ? CentreUMm : 0.5 * (U0Mm + U1Mm);
        public double CentreV => IsCircular ? CentreVMm : 0.5 * (V0Mm + V1Mm);

        /// <summary>
        /// Source identifier of the opening, used to correlate it back to
        /// the element it came from.
        /// </summary>
        public string Source { get; set; } = string.Empty;

        /// <summary>
        /// Invariant culture keeps the numeric text the same on every machine locale.
        /// </summary>
        public override string ToString()
        {
            if (!IsCircular)
                return string.Format(CultureInfo.InvariantCulture,
                    "{0}: rect u[{1:F0}..{2:F0}] x v[{3:F0}..{4:F0}] ({5:F0}x{6:F0} mm)",
                    Source, U0Mm, U1Mm, V0Mm, V1Mm,
                    WidthMm, HeightMm);
            // A circle is labelled by its diameter, so a RadiusMm of 150 prints as Ø300.
            return string.Format(CultureInfo.InvariantCulture,
                "{0}: circle Ø{1:F0} @ (u={2:F0}, v={3:F0}) mm",
                Source, 2.0 * RadiusMm, CentreUMm, CentreVMm);
        }
    }
}
