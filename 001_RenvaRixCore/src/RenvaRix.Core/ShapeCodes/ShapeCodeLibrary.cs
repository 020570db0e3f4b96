using System;
using RenvaRix.Core.Models;
using RenvaRix.Core.Schedules;

namespace RenvaRix.Core.ShapeCodes
{
    /// <summary>
    /// Cutting lengths by SANS 282 shape code, as the engines and the inspector ask for them.
    /// Hands on to <see cref="Sans282Reference"/>; adds the codes its table lacks
    /// (44 diamond link, 67 circular link).
    /// </summary>
    public static class ShapeCodeLibrary
    {
        public static bool IsRegistered(string shapeCode) =>
            shapeCode == "44" || shapeCode == "67" || Sans282Reference.Has(shapeCode);

        /// <summary>
        /// Cutting length (mm, rounded up to 50) of one bar of <paramref name="shapeCode"/>.
        /// An unregistered code gives the modelled length when one is known, else A.
        /// </summary>
        public static double ComputeCuttingLength(string shapeCode, int barDia, double a, double b, double c,
                                                  double d, double e, SteelGrade grade, double barModelLength = 0)
        {
            if (shapeCode != "44" && shapeCode != "67")
                return Sans282Reference.Has(shapeCode) || barModelLength <= 0
                    ? Sans282Reference.CuttingLength(shapeCode, grade, barDia, a, b, c, d, e)
                    : barModelLength;
            if (barDia <= 0) return a;
            var (r, h, n) = Sans282Reference.Allowances(grade, barDia);
            double raw = shapeCode == "44"
                ? 4 * Math.Sqrt(a * a + b * b) + 2 * n - 1.5 * r - 3 * barDia   // diamond link through the face mid-points
                : Math.PI * (a - barDia) + 2 * h;                              // circular link, A = outside diameter, hooked ends
            return raw <= 0 ? 0 : Math.Ceiling(raw / 50.0) * 50.0;
        }
    }
}
