using System;
using System.Globalization;

namespace RenvaRix.Core.Engines
{
    /// <summary>
    /// One piecewise-linear segment of the wall base, in wall-local
    /// (u, v) millimetre coordinates.
    /// </summary>
    public class WallBaseStep
    {
        public double UStartMm { get; set; }
        public double UEndMm { get; set; }
        /// <summary>Flat-step v-value.</summary>
        public double BaseVMm { get; set; }

        /// <summary>Slope's START v (mm).</summary>
        public double V0Mm { get; set; }
        /// <summary>Slope's END v (mm).</summary>
        public double V1Mm { get; set; }

        /// <summary>True when |V1 − V0| &gt; 1 mm.</summary>
        public bool IsSloped => Math.Abs(V1Mm - V0Mm) > 1.0;

        /// <summary>Base-profile height at u.</summary>
        public double VAtU(double u)
        {
            // Within the 1 mm tolerance the step counts as flat and BaseVMm is returned, not V0Mm
            // or V1Mm. Near-flat steps therefore need BaseVMm set.
            if (!IsSloped) return BaseVMm;
            double span = UEndMm - UStartMm;
            // A zero-length sloped step would divide by zero, so it returns its start height.
            if (Math.Abs(span) < 1e-6) return V0Mm;
            double t = (u - UStartMm) / span;
            // Clamping keeps u outside the step at the end heights, with no extrapolation. For
            // example, with u 0..1000 and v 0..200, u=500 gives 100 and u=1500 gives 200.
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            return V0Mm + (V1Mm - V0Mm) * t;
        }

        public override string ToString()
        {
            if (!IsSloped)
                return string.Format(CultureInfo.InvariantCulture,
                    "base u[{0:F0}..{1:F0}] v={2:F0}",
                    UStartMm, UEndMm, BaseVMm);
            return string.Format(CultureInfo.InvariantCulture,
                "base SLOPE u[{0:F0}..{1:F0}] v[{2:F0}..{3:F0}]",
                UStartMm, UEndMm, V0Mm, V1Mm);
        }
    }
}
