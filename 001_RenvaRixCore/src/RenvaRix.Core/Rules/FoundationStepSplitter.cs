/*
 * Rewrites the bar list of a strip footing in place when its base profile has at least two levels
 * more than 1 mm apart. Each bar's Zone prefix picks its family. Transverse, stirrup and
 * wall-starter sets, and longitudinal and lacer runs, are each replaced by one clone per base
 * level, boxed to that level's U range and lifted to its V. Removals and additions are collected
 * first and applied after the loop, then one summary warning is appended. Bars in other zones, and
 * the input, are left untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Rules
{
    /// <summary>
    /// Stepped strip footing: when the strip base profile has more than one level, the
    /// transverse, starter, longitudinal and lacer bars are removed and re-generated per
    /// base level, each segment lifted to its level and marked with a "-s" suffix when it
    /// sits above the lowest level. Single-level strips keep the single-footing output.
    /// </summary>
    public static class FoundationStepSplitter
    {
        public static void SplitSteppedStrip(
            RebarOutput output,
            FoundationRebarInput input)
        {
            // Returns silently, changing nothing, when there is no bar list or fewer than two
            // profile levels.
            if (output?.Bars == null) return;
            var profile = input?.StripBaseProfile;
            if (profile == null || profile.Count < 2) return;

            double bedV = profile.Min(p => p.BaseVMm);
            double top = profile.Max(p => p.BaseVMm);
            // A 1 mm tolerance treats near-equal levels as flat. The same tolerance later decides
            // which segments get the "-s" mark.
            if (top <= bedV + 1.0) return; // no step — legacy single-footing output

            double stepH = top - bedV;
            // The common pad depth is the pad depth less the step height, but never below 150. For
            // example, PadDepthMm 600 with levels 0 and 300 gives 300, and PadDepthMm 400 with the
            // same levels gives 150.
            double padCommon = Math.Max(150, input.PadDepthMm - stepH);
            double cov = input.Cover.CoverNominal;   // end cover of each run (the wall starters' and lacers' placers keep it themselves)

            // Base levels, ordered along the strip.
            var levels = profile.OrderBy(p => p.UStartMm).ToList();

            // Changes are staged here because the loop walks a ToList snapshot, and output.Bars
            // must not change while the snapshot is enumerated.
            var removals = new List<RebarDefinition>();
            var additions = new List<RebarDefinition>();
            int splitCount = 0, segmentedCount = 0;

            foreach (var s in output.Bars.ToList())
            {
                // A null Zone becomes empty, matches no prefix, and so leaves the bar in place.
                string z = s.Zone ?? string.Empty;
                bool transverse = z.StartsWith("Strip-Bottom-Transverse") || z.StartsWith("Strip-Top-Transverse") || z.StartsWith("Strip-Stirrup");
                bool starters = z.StartsWith("Strip-Wall-Starters");
                bool longitudinal = z.StartsWith("Strip-Bottom-Longitudinal") || z.StartsWith("Strip-Top-Longitudinal");
                bool lacers = z.StartsWith("Strip-Wall-Lacers");

                if (transverse || starters)
                {
                    // Split at every step: independent boxes. Clone rather than mutate.
                    removals.Add(s);
                    foreach (var lvl in levels)
                    {
                        var seg = Clone(s);
                        seg.WallVBottomMm = lvl.BaseVMm;
                        seg.WallVTopMm = lvl.BaseVMm + padCommon;
                        // Starters span the full level range, while transverse sets are inset by
                        // the cover at both ends.
                        seg.WallUStartMm = starters ? lvl.UStartMm : lvl.UStartMm + cov;
                        seg.WallUEndMm = starters ? lvl.UEndMm : lvl.UEndMm - cov;
                        // The count is recomputed only when a spacing is set; otherwise the cloned
                        // count is kept. For example, a level from 0 to 2000 with cover 50 and
                        // spacing 200 gives a width of 1900 and floor(9.5) + 1 = 10 bars.
                        if (s.Spacing > 0) seg.Count = CountFor(lvl.UEndMm - lvl.UStartMm - 2 * cov, s.Spacing);
                        // Only levels higher than the lowest one get the suffix, so the bottom
                        // segment keeps the original mark.
                        if (lvl.BaseVMm > bedV + 1.0) seg.BarMark = s.BarMark + "-s";
                        additions.Add(seg);
                        splitCount++;
                    }
                }
                else if (longitudinal || lacers)
                {
                    removals.Add(s);
                    for (int i = 0; i < levels.Count; i++)
                    {
                        var lvl = levels[i];
                        // a and b are the level ends inset by the cover. The bar length A comes
                        // from them even for lacers, whose placement range stays uninset. For
                        // example, a level from 0 to 3000 with cover 50 gives A = 2900.
                        double a = lvl.UStartMm + cov;
                        double b = lvl.UEndMm - cov;

                        var seg = Clone(s);
                        seg.WallVBottomMm = lvl.BaseVMm;
                        seg.WallVTopMm = lvl.BaseVMm + padCommon;
                        seg.WallUStartMm = lacers ? lvl.UStartMm : a;
                        seg.WallUEndMm = lacers ? lvl.UEndMm : b;
                        seg.A = b - a;
                        seg.CuttingLength = seg.A;
                        if (lvl.BaseVMm > bedV + 1.0) seg.BarMark = s.BarMark + "-s";
                        additions.Add(seg);
                        segmentedCount++;
                    }
                }
                // Other strip families keep their geometry unchanged.
            }

            // When no bar matched a split family, the output gets neither changes nor a warning.
            if (removals.Count <= 0) return;

            output.Bars.RemoveAll(b => removals.Contains(b));
            output.Bars.AddRange(additions);
            output.Warnings.Add($"Stepped strip footing: {levels.Count} soffit level(s) — split into "
                + $"{splitCount} transverse/starter sub-set(s) and "
                + $"{segmentedCount} longitudinal/lacer segment(s); "
                + $"each segment reinforced as its own footing, runs lifted to their step (\"-s\").");
        }

        /// <summary>
        /// Spacing is clamped to at least 1 before dividing, and the result is at least 1; for
        /// example, a width of 0 gives 1.
        /// </summary>
        private static int CountFor(double widthMm, double spacingMm)
            => Math.Max(1, (int)Math.Floor(widthMm / Math.Max(1.0, spacingMm)) + 1);

        /// <summary>
        /// Wall U/V fields are not copied here because the caller sets them on every segment.
        /// </summary>
        private static RebarDefinition Clone(RebarDefinition s) => new RebarDefinition
        {
            BarMark = s.BarMark, Diameter = s.Diameter, Grade = s.Grade, ShapeCode = s.ShapeCode,
            Count = s.Count, A = s.A, B = s.B, C = s.C, D = s.D, E = s.E,
            DeclaredDims = s.DeclaredDims, BendRadius = s.BendRadius, CuttingLength = s.CuttingLength,
            Spacing = s.Spacing, Note = s.Note, Zone = s.Zone,
            PartitionCount = s.PartitionCount, WallBeLengthMm = s.WallBeLengthMm, LinkDiaMm = s.LinkDiaMm, HostBarDiaMm = s.HostBarDiaMm,
            LiftZBottomMm = s.LiftZBottomMm, LiftZTopMm = s.LiftZTopMm,
        };
    }
}
