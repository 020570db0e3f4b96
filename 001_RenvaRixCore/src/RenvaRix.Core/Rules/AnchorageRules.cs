using System;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Rules
{
    /// <summary>
    /// Bond stress, anchorage and bend rules per EN 1992-1-1.
    /// </summary>
    public static class AnchorageRules
    {
        /// <summary>
        /// Returns fbd = 2.25·η1·η2·fctd. η1 is 1.0 for good bond and 0.7 otherwise. η2 is 1.0 up
        /// to 32 mm and (132 − φ)/100 above that, e.g. φ = 40 gives 0.92.
        /// </summary>
        public static double DesignBondStress(ConcreteClass cc, bool goodBond, int barDiameter)
        {
            // Despite its name this holds the design value, because 0.7·fctm is already divided by
            // γc = 1.5.
            double fctk005 = 0.7 * MaterialProperties.Fctm(cc) / 1.5;
            double etaP1 = goodBond ? 1.0 : 0.7;
            double etaP2 = (barDiameter <= 32) ? 1.0 : (132 - barDiameter) / 100.0;
            return 2.25 * etaP1 * etaP2 * fctk005;
        }

        public static double BasicAnchorageLength(ConcreteClass cc, SteelGrade grade, int barDiameterMm, bool goodBond)
        {
            double fyd = MaterialProperties.Fyd(grade);
            double fbd = DesignBondStress(cc, goodBond, barDiameterMm);
            // lb,rqd = (φ/4)·(fyd/fbd), taking the full design yield stress as the bar stress;
            // result in mm.
            return (barDiameterMm / 4.0) * (fyd / fbd);
        }

        /// <summary>
        /// Every alpha factor defaults to 1.0, so by default the result is lb raised to the
        /// minimum.
        /// </summary>
        public static double DesignAnchorageLength(
            ConcreteClass cc, SteelGrade grade, int barDiameterMm,
            bool goodBond = true,
            double alpha1 = 1.0, double alpha2 = 1.0,
            double alpha3 = 1.0, double alpha4 = 1.0, double alpha5 = 1.0)
        {
            double lb = BasicAnchorageLength(cc, grade, barDiameterMm, goodBond);
            double product = alpha1 * alpha2 * alpha3 * alpha4 * alpha5;
            double lbCalc = product * lb;
            // Minima: 0.3·lb, ≥ 10·φ, ≥ 100 mm
            double lbMin = Math.Max(0.3 * lb, Math.Max(10 * barDiameterMm, 100.0));
            // e.g. φ = 8 gives a floor of max(0.3·lb, 80, 100), so the result is never under 100
            // mm.
            return Math.Max(lbCalc, lbMin);
        }

        public static double LapLength(
            ConcreteClass cc, SteelGrade grade, int barDiameterMm,
            double percentageLappedAtSection = 50,
            bool goodBond = true)
        {
            double lb = BasicAnchorageLength(cc, grade, barDiameterMm, goodBond);
            // α6 steps with the share of bars lapped at one section: up to 25 % gives 1.0, up to
            // 50 % (the default) gives 1.4, and anything above gives 1.5.
            double alpha6 =
                percentageLappedAtSection <= 25 ? 1.0 :
                percentageLappedAtSection <= 50 ? 1.4 :
                1.5;
            double lo = alpha6 * lb;
            // l0 minima: 0.3·α6·lb, ≥ 15·φ, ≥ 200 mm
            double lbMin = Math.Max(0.3 * alpha6 * lb, Math.Max(15 * barDiameterMm, 200.0));
            // e.g. φ = 16 gives a floor of at least 240 mm, since 15·φ beats 200.
            return Math.Max(lo, lbMin);
        }

        public static double BendEquivalentLength(int barDiameterMm)
        {
            return 5.0 * barDiameterMm;
        }

        /// <summary>
        /// Minimum straight length at hook / bend (hook straight ≥ 5·φ, min 50 mm).
        /// </summary>
        public static double MinStraightAtHook(int barDiameterMm)
        {
            return Math.Max(50.0, 5.0 * barDiameterMm);
        }

        public static double CurtailmentExtension(double effectiveDepth, int barDiameterMm)
        {
            // e.g. d = 300, φ = 32 gives 384 mm.
            return Math.Max(effectiveDepth, 12.0 * barDiameterMm);
        }

        /// <summary>
        /// Extension of tension bars beyond a support: the greatest of the effective depth d,
        /// 12·φ, or 1/16 of the clear span. Used at internal supports of continuous beams and slabs.
        /// </summary>
        public static double TopBarExtensionBeyondSupport(double effectiveDepth, int barDiameterMm, double clearSpan)
        {
            // e.g. d = 450, φ = 16, clear span 8000 gives max(450, 192, 500) = 500 mm.
            return Math.Max(effectiveDepth, Math.Max(12.0 * barDiameterMm, clearSpan / 16.0));
        }

        /// <summary>
        /// Extension of bottom bars beyond a simple support: the larger of the design
        /// anchorage length and 0.08 × span length.
        /// </summary>
        public static double BottomBarExtensionBeyondSimpleSupport(ConcreteClass cc, SteelGrade grade,
                                                                    int barDiameterMm, double spanMm)
        {
            // Uses good bond with every alpha factor at 1.0; spanMm is in mm.
            double anchorage = DesignAnchorageLength(cc, grade, barDiameterMm);
            return Math.Max(anchorage, 0.08 * spanMm);
        }
    }
}
