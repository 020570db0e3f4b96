using System;
using System.Collections.Generic;
using System.Linq;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Rules
{
    /// <summary>
    /// Wall profile split in the wall-local (u, v) frame: u along the wall from its start,
    /// v the elevation, both mm. Apply cuts the web verticals, lacers and clips around each opening
    /// grown by the cover: a bar crossing it becomes the pieces outside it ("-o"), a bar inside
    /// it is dropped (no trimmer bars). SplitSteppedBase starts each vertical, lacer and clip over
    /// a raised base step cover above that step and stands the web starters on their step ("-s").
    /// SplitSlopedTop ends them cover under the sloped / arc top profile ("-t"). Neighbouring bars
    /// with the same pieces stay one set (WallUStartMm..WallUEndMm, WallVBottomMm..WallVTopMm,
    /// Count), as the wall placement reads it; a wall without openings, with one base step or with
    /// a flat top keeps its output.
    /// </summary>
    public static class WallOpeningSplitter
    {
        private enum Kind { Vertical, Lacer, Starter, Clip }

        public static void Apply(RebarOutput output, WallRebarInput input)
        {
            var openings = input?.Openings;
            if (output?.Bars == null || openings == null || openings.Count == 0) return;
            double cov = input.Cover.CoverNominal;

            int n = Split(output, input, "o", false, k => k != Kind.Starter, (kind, x, span) =>
            {
                var pieces = new List<(double Lo, double Hi)> { span };
                foreach (var o in openings)
                    if (Blocks(o, kind != Kind.Lacer, x, cov, out double a, out double b))
                        pieces = pieces.SelectMany(p => Piece(p.Lo, Math.Min(p.Hi, a)).Concat(Piece(Math.Max(p.Lo, b), p.Hi))).ToList();
                return pieces;
            });
            if (n > 0)
                output.Warnings.Add($"Wall openings: {openings.Count} opening(s) — {n} bar set(s) split around "
                    + "them (\"-o\"), bars inside an opening dropped.");
        }

        public static void SplitSteppedBase(RebarOutput output, WallRebarInput input)
        {
            var steps = input?.BaseProfile;
            if (output?.Bars == null || steps == null || steps.Count < 2) return;
            double cov = input.Cover.CoverNominal;

            WallBaseStep StepAt(double u) => steps.FirstOrDefault(p => u >= p.UStartMm && u <= p.UEndMm);
            // The wall base is the lowest step: over it the placement's own rows and columns stand.
            double low = steps.Min(p => Math.Min(p.VAtU(p.UStartMm), p.VAtU(p.UEndMm))) + 1e-6;
            int n = Split(output, input, "s", true, k => true, (kind, u, span) =>
            {
                // A lacer row (at v = u) keeps the stretches whose raised base lies cover or more below it.
                if (kind == Kind.Lacer) return Where(span, cov, x => StepAt(x) is not { } p || p.VAtU(x) <= low || p.VAtU(x) + cov <= u + 1e-6);
                var step = StepAt(u);
                if (step == null) return new() { span };
                double v = step.VAtU(u);
                if (kind == Kind.Starter) return new() { (v, v) };
                // Verticals and clips only ever start higher, cover above a raised step.
                return v <= low ? new() { span } : Piece(Math.Max(span.Lo, v + cov), span.Hi);
            });
            if (n > 0)
                output.Warnings.Add($"Stepped wall base: {steps.Count} step(s) — {n} bar set(s) split "
                    + "per step (\"-s\"), each run starting at its step's level.");
        }

        public static void SplitSlopedTop(RebarOutput output, WallRebarInput input)
        {
            var top = input?.TopProfile;
            if (output?.Bars == null || top == null || top.All(t => t.Kind == WallTopKind.Flat)) return;
            double cov = input.Cover.CoverNominal;

            WallTopSegment SegAt(double u) => top.FirstOrDefault(t => u >= t.U0Mm && u <= t.U1Mm);
            int n = Split(output, input, "t", true, k => k != Kind.Starter, (kind, u, span) =>
            {
                // A lacer row (at v = u) keeps the stretches whose top lies cover or more above it.
                if (kind == Kind.Lacer) return Where(span, cov, x => SegAt(x) is not { } t || TopAt(t, x) - cov >= u - 1e-6);
                var seg = SegAt(u);
                return seg == null ? new() { span } : Piece(span.Lo, Math.Min(span.Hi, TopAt(seg, u) - cov));
            });
            if (n > 0)
                output.Warnings.Add($"Top-follow: {n} bar set(s) cut to the {top.Count}-segment top profile "
                    + "(\"-t\"), each bar ending cover below the top over it.");
        }

        /// <summary>
        /// Re-emits each selected bar whose pieces change: every position (u of a vertical, starter
        /// or clip column, v of a lacer row, as the wall placement lays them out) gets its pieces, and
        /// neighbouring positions with the same piece form one set; a clip piece is the clip rows in it.
        /// Returns the bars split.
        /// </summary>
        private static int Split(
            RebarOutput output, WallRebarInput input, string tag, bool keepTopHook,
            Func<Kind, bool> selects,
            Func<Kind, double, (double Lo, double Hi), List<(double Lo, double Hi)>> piecesAt)
        {
            double cov = 35; // the placement lays its rows and columns from its fixed 35 mm cover, whatever the input's
            double len = input.LengthMm;
            var removals = new List<RebarDefinition>();
            var additions = new List<RebarDefinition>();

            foreach (var s in output.Bars.ToList())
            {
                string z = s.Zone ?? string.Empty;
                Kind kind;
                if (z.StartsWith("BE")) continue;
                if (z.Contains("Vertical")) kind = Kind.Vertical;
                else if (z.Contains("Lacer")) kind = Kind.Lacer;
                else if (z.Contains("Starter")) kind = Kind.Starter;
                else if (z.StartsWith("Web Clips")) kind = Kind.Clip;
                else continue;
                if (!selects(kind)) continue;

                double zb = s.LiftZBottomMm ?? 0, zt = s.LiftZTopMm ?? input.HeightMm;
                // Clip rows: the first and last row of the grid within lo..hi (none when hi < lo).
                (double Lo, double Hi) Rows((double Lo, double Hi) p) =>
                    (zb + cov + Math.Ceiling((p.Lo - zb - cov) / s.Spacing - 1e-6) * s.Spacing,
                     zb + cov + Math.Floor((p.Hi - zb - cov) / s.Spacing + 1e-6) * s.Spacing);
                List<double> pos;
                (double Lo, double Hi) span;
                if (kind == Kind.Lacer)
                {
                    // Rows from cover above the lift bottom up to cover below its top: Count of them from the bar's band.
                    pos = Enumerable.Range(0, (int)Math.Floor((zt - zb - 2 * cov) / s.Spacing + 1e-6) + 1).Select(k => zb + cov + k * s.Spacing)
                        .Where(v => v >= (s.WallVBottomMm ?? double.MinValue) - 1e-6
                                    && v <= (s.WallVTopMm ?? double.MaxValue) + 1e-6)
                        .Take(Math.Max(1, s.Count)).ToList();
                    span = (s.WallUStartMm ?? cov, s.WallUEndMm ?? len - cov);
                }
                else if (kind == Kind.Clip)
                {
                    // Columns over the web from the end zones, rows from cover above the lift bottom, within the box.
                    double w0 = s.WallBeLengthMm > 0 ? s.WallBeLengthMm : cov, web = len - 2 * w0;
                    int cols = Math.Max(1, (int)Math.Ceiling(web / s.Spacing));
                    pos = Enumerable.Range(0, cols).Select(i => cols > 1 ? w0 + i * web / (cols - 1) : w0)
                        .Where(u => u >= (s.WallUStartMm ?? double.MinValue) - 1e-6 && u <= (s.WallUEndMm ?? double.MaxValue) + 1e-6)
                        .ToList();
                    span = Rows((s.WallVBottomMm ?? zb + cov, s.WallVTopMm ?? zt - cov));
                }
                else
                {
                    int count = Math.Max(1, s.Count);
                    double u0 = s.WallUStartMm ?? (s.WallBeLengthMm > 0 ? s.WallBeLengthMm : cov);
                    double u1 = s.WallUEndMm ?? len - u0;
                    pos = Enumerable.Range(0, count).Select(i => count > 1 ? u0 + i * (u1 - u0) / (count - 1) : u0).ToList();
                    double lo = s.WallVBottomMm ?? zb + (kind == Kind.Starter ? 0 : cov);
                    span = (lo, kind == Kind.Starter ? lo : s.WallVTopMm ?? lo + s.A);
                }

                // A clip piece is the rows in it, cut from the span widened by half a row (a single row is no empty piece).
                var runs = new List<(int First, int Last, double Lo, double Hi)>();
                for (int i = 0; i < pos.Count; i++)
                    foreach (var p in kind != Kind.Clip ? piecesAt(kind, pos[i], span)
                                 : piecesAt(kind, pos[i], (span.Lo - s.Spacing / 2, span.Hi + s.Spacing / 2)).Select(Rows).Where(r => r.Hi > r.Lo - 1.0))
                    {
                        int r = runs.FindIndex(x => x.Last == i - 1 && Math.Abs(x.Lo - p.Lo) < 1.0 && Math.Abs(x.Hi - p.Hi) < 1.0);
                        if (r >= 0) runs[r] = (runs[r].First, i, runs[r].Lo, runs[r].Hi);
                        else runs.Add((i, i, p.Lo, p.Hi));
                    }
                if (runs.Count == 1 && runs[0].Last - runs[0].First == pos.Count - 1
                    && Math.Abs(runs[0].Lo - span.Lo) < 1.0 && Math.Abs(runs[0].Hi - span.Hi) < 1.0)
                    continue; // untouched

                removals.Add(s);
                for (int j = 0; j < runs.Count; j++)
                {
                    var (first, last, lo, hi) = runs[j];
                    var seg = Clone(s);
                    seg.BarMark = $"{s.BarMark}-{tag}{j + 1}";
                    seg.Count = last - first + 1;
                    if (kind == Kind.Lacer)
                    {
                        seg.WallVBottomMm = pos[first];
                        seg.WallVTopMm = pos[last];
                        if (Math.Abs(lo - span.Lo) >= 1.0 || Math.Abs(hi - span.Hi) >= 1.0)
                        {
                            // A clipped row is one bar over its stretch, cranked only at a wall end.
                            seg.WallUStartMm = lo;
                            seg.WallUEndMm = hi;
                            if (lo > cov + 1.0 && hi < len - cov - 1.0) { seg.ShapeCode = "20"; seg.B = 0; }
                            seg.A = hi - lo;
                            seg.CuttingLength = seg.A + seg.B;
                        }
                    }
                    else
                    {
                        seg.WallUStartMm = pos[first];
                        seg.WallUEndMm = pos[last];
                        seg.WallVBottomMm = lo;
                        if (kind == Kind.Vertical)
                        {
                            seg.WallVTopMm = hi;
                            if (!keepTopHook && hi < span.Hi - 1.0) { seg.ShapeCode = "20"; seg.B = 0; }
                            seg.A = hi - lo;
                            seg.CuttingLength = seg.A + seg.B;
                        }
                        else if (kind == Kind.Clip)
                        {
                            seg.WallVTopMm = hi;
                            seg.Count *= (int)Math.Round((hi - lo) / s.Spacing) + 1;
                        }
                    }
                    additions.Add(seg);
                }
            }

            output.Bars.RemoveAll(b => removals.Contains(b));
            output.Bars.AddRange(additions);
            return removals.Count;
        }

        /// <summary>The piece lo..hi, or none when it is not longer than 1 mm.</summary>
        private static List<(double Lo, double Hi)> Piece(double lo, double hi) => hi - lo > 1.0 ? new() { (lo, hi) } : new();

        /// <summary>The pieces of span, sampled at 1 mm or finer, over which ok holds within the cover either side.</summary>
        private static List<(double Lo, double Hi)> Where((double Lo, double Hi) span, double cov, Func<double, bool> ok)
        {
            int n = Math.Max(1, (int)Math.Ceiling(span.Hi - span.Lo));
            double step = (span.Hi - span.Lo) / n;
            var pieces = new List<(double Lo, double Hi)>();
            for (int i = 0, first = -1; i <= n + 1; i++)
            {
                double x = span.Lo + i * step;
                if (i <= n && ok(x - cov) && ok(x) && ok(x + cov)) { if (first < 0) first = i; }
                else if (first >= 0) { pieces.AddRange(Piece(span.Lo + first * step, span.Lo + (i - 1) * step)); first = -1; }
            }
            return pieces;
        }

        /// <summary>
        /// The stretch a..b of the bar line at x (u of a vertical or clip column, v of a lacer row) taken by the
        /// opening grown by the cover; false when the line misses it.
        /// </summary>
        private static bool Blocks(WallOpeningInput o, bool vertical, double x, double cov, out double a, out double b)
        {
            double d = x - (vertical ? o.CentreU : o.CentreV);
            double across = (vertical ? o.WidthMm : o.HeightMm) / 2;
            double along = (vertical ? o.HeightMm : o.WidthMm) / 2;
            if (o.IsCircular)
            {
                double r = o.RadiusMm + cov;
                across = o.RadiusMm;
                along = Math.Sqrt(Math.Max(0, r * r - d * d)) - cov;
            }
            double c = vertical ? o.CentreV : o.CentreU;
            a = c - along - cov;
            b = c + along + cov;
            return Math.Abs(d) < across + cov;
        }

        /// <summary>Top v of the segment at u: linear for flat / sloped, on the circle for an arc.</summary>
        private static double TopAt(WallTopSegment t, double u)
        {
            if (t.Kind == WallTopKind.Arc)
            {
                double d = u - t.CentreUMm;
                double h = Math.Sqrt(Math.Max(0, t.RadiusMm * t.RadiusMm - d * d));
                return (t.V0Mm + t.V1Mm) / 2 >= t.CentreVMm ? t.CentreVMm + h : t.CentreVMm - h;
            }
            double span = t.U1Mm - t.U0Mm;
            return Math.Abs(span) < 1e-6 ? t.V0Mm : t.V0Mm + (t.V1Mm - t.V0Mm) * (u - t.U0Mm) / span;
        }

        private static RebarDefinition Clone(RebarDefinition s) => new RebarDefinition
        {
            BarMark = s.BarMark, Diameter = s.Diameter, Grade = s.Grade, ShapeCode = s.ShapeCode,
            Count = s.Count, A = s.A, B = s.B, C = s.C, D = s.D, E = s.E,
            DeclaredDims = s.DeclaredDims, BendRadius = s.BendRadius, CuttingLength = s.CuttingLength,
            Spacing = s.Spacing, Note = s.Note, Zone = s.Zone, PartitionCount = s.PartitionCount,
            LinkDiaMm = s.LinkDiaMm, WallBeLengthMm = s.WallBeLengthMm, WallThroughSlabLapMm = s.WallThroughSlabLapMm,
            LiftZBottomMm = s.LiftZBottomMm, LiftZTopMm = s.LiftZTopMm,
            WallUStartMm = s.WallUStartMm, WallUEndMm = s.WallUEndMm,
            WallVBottomMm = s.WallVBottomMm, WallVTopMm = s.WallVTopMm,
        };
    }
}
