/*
 * Static lookups for bar bending with no shared state. Internal radius and bend-diameter
 * multiplier depend only on whether the grade is R250. Bend and hook allowances come from fixed
 * per-diameter tables. Minimum extensions are chosen by a bend-type string. CrankLegMm is the only
 * method that calls the others: it takes MinExtensionMm and passes the result through RoundUp5.
 */
using System;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Rules
{
    /// <summary>
    /// Bend radius, allowance and extension rules.
    /// </summary>
    public static class BendRadiusRules
    {
        public static double MinInternalRadiusMm(int diaMm, SteelGrade grade)
        {
            // R250 gets a multiplier of 2 and every other grade gets 3; for example, a 12 mm bar
            // of any other grade gives 36 mm.
            int multiplier = grade == SteelGrade.R250 ? 2 : 3;
            return diaMm * multiplier;
        }

        public static double BendAllowanceMm(int diaMm, SteelGrade grade)
        {
            // Both tables match the diameter exactly, so an unlisted diameter such as 14 falls to
            // the default row. The non-R250 table has no 6 or 8 mm rows, so those sizes get its
            // default of 150.
            if (grade == SteelGrade.R250)
            {
                switch (diaMm)
                {
                    case 6:  return 100;
                    case 8:  return 100;
                    case 10: return 100;
                    case 12: return 120;
                    case 16: return 130;
                    case 20: return 150;
                    case 25: return 180;
                    case 32: return 200;
                    case 40: return 240;
                    default: return 130;
                }
            }

            switch (diaMm)
            {
                case 10: return 130;
                case 12: return 130;
                case 16: return 150;
                case 20: return 170;
                case 25: return 190;
                case 32: return 220;
                case 40: return 250;
                default: return 150;
            }
        }

        public static double HookAllowanceMm(int diaMm, SteelGrade grade)
        {
            // Lookup works the same way as BendAllowanceMm: an exact diameter match for the grade
            // branch, otherwise that branch's default.
            if (grade == SteelGrade.R250)
            {
                switch (diaMm)
                {
                    case 6:  return 100;
                    case 8:  return 100;
                    case 10: return 140;
                    case 12: return 170;
                    case 16: return 190;
                    case 20: return 210;
                    case 25: return 240;
                    case 32: return 290;
                    case 40: return 360;
                    default: return 190;
                }
            }

            switch (diaMm)
            {
                case 10: return 180;
                case 12: return 210;
                case 16: return 240;
                case 20: return 280;
                case 25: return 340;
                case 32: return 400;
                case 40: return 480;
                default: return 280;
            }
        }

        /// <summary>
        /// Minimum extension for the given <paramref name="bendType"/> string.
        /// </summary>
        public static double MinExtensionMm(int diaMm, string bendType)
        {
            // The switch is an exact, case-sensitive match on the string. A null or unrecognised
            // bendType takes the default branch, which gives the same result as "180hook". For
            // example, 16 mm with "90hook" gives max(192, 150) = 192.
            switch (bendType)
            {
                case "90hook":  return Math.Max(12.0 * diaMm, 150);
                case "180hook": return Math.Max(4.0 * diaMm, 60);
                case "crank":   return Math.Max(12.0 * diaMm, 150);
                case "bentup":  return Math.Max(10.0 * diaMm, 100);
                default:        return Math.Max(4.0 * diaMm, 60);    // openEnd
            }
        }

        public static double RoundUp5(double v)
        {
            // Rounds up to the next multiple of 5 and leaves exact multiples unchanged; for
            // example, 192 becomes 38.4, ceils to 39 and gives 195.
            return Math.Ceiling(v / 5.0) * 5.0;
        }

        public static double CrankLegMm(int diaMm, SteelGrade grade, string bendType)
        {
            // For example, a 16 mm "crank" gives an extension of 192, which rounds up to 195.
            return RoundUp5(MinExtensionMm(diaMm, bendType));
        }

        public static int BendDiameterMultiplier(int diaMm, SteelGrade grade)
        {
            return grade == SteelGrade.R250 ? 4 : 6;
        }
    }
}
