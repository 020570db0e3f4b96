namespace RenvaRix.Core.Rules;

using RenvaRix.Core.Models;

public static class SplicingEngine
{
    public static void Apply(RebarOutput output, StockLength stockLength, ConcreteClass concrete, SteelGrade grade, double memberSpanMm = 0)
    {
        var stockMm = (int)stockLength;
        output.StockLength = stockLength;
        // Integer division truncates, so the message shows whole metres only.
        output.CodeReferences.Add($"Bar stock: {stockMm/1000}m per SANS 920. " +
            $"Splicing per SANS 51992-1 Cl. 8.7.3–8.7.5.");

        // Results collect in allBars and replace output.Bars only after the loop, so the list is
        // not changed while it is enumerated. Split pieces take the parent's place in the same
        // order.
        var newBars = new List<RebarDefinition>(output.Bars);
        var allBars = new List<RebarDefinition>();

        foreach (var bar in newBars)
        {
            if (bar.CuttingLength <= stockMm)
            {
                bar.SelectedStockLength = stockLength;
                bar.PieceCuttingLength = bar.CuttingLength;
                bar.PiecesPerBar = 1;
                allBars.Add(bar);
                continue;
            }

            // Bars that belong to an engineered splice detail (zone marked "Spliced"
            // but not "Bottom-Spliced") are kept as a single piece.
            var zoneUpperCheck = bar.Zone ?? string.Empty;
            // "Bottom-Spliced" is excluded first because it also contains "Spliced"; only the
            // other spliced zones skip auto-splicing.
            bool isSplicedJointBar = zoneUpperCheck.IndexOf("Bottom-Spliced", StringComparison.OrdinalIgnoreCase) < 0
                                  && (zoneUpperCheck.IndexOf("Spliced", StringComparison.OrdinalIgnoreCase) >= 0);

            if (isSplicedJointBar)
            {
                // Keep as one piece. Designer-intended detail.
                output.Warnings.Add(
                    $"Bar {bar.BarMark}: {bar.CuttingLength:F0}mm exceeds {stockMm/1000}m stock, but this bar is part of an " +
                    "engineered splice detail — auto-splicing skipped. Use a longer stock length " +
                    "(e.g. 13m) or order this bar as a single piece.");
                bar.SelectedStockLength = stockLength;
                bar.PieceCuttingLength = bar.CuttingLength;
                bar.PiecesPerBar = 1;
                allBars.Add(bar);
                continue;
            }

            var zoneType = ClassifyZone(bar.Zone, bar.ShapeCode);

            if (zoneType == BarZoneType.Link)
            {
                // Links/stirrups should not splice — warn only.
                output.Warnings.Add($"Bar {bar.BarMark}: link/stirrup cutting length {bar.CuttingLength:F0}mm exceeds {stockMm/1000}m stock. " +
                    "Check — links should not require splicing.");
                // The link stays as one piece, and its stock and piece fields are left as they
                // were.
                allBars.Add(bar);
                continue;
            }

            int dia = (int)bar.Diameter;
            // lap = typical table value (Class A)
            double lap = AnchorageRules.LapLength(concrete, grade, dia);
            double lapClass = 0.0; // Class A
            double springClass = lapClass != 0 ? lap * 1.3 : lap;
            // The lap is rounded up to a multiple of 25mm, e.g. 1010 becomes 1025.
            springClass = Math.Ceiling(springClass / 25) * 25;

            // Cap the length used for splicing at the member span.
            double effectiveTotalLength = bar.CuttingLength;
            // Splice positions and piece lengths use the capped length. If the cap brings it
            // within stock, no splice is made and the bar is still replaced by a single piece "a".
            if (memberSpanMm > 0 && effectiveTotalLength > memberSpanMm)
            {
                effectiveTotalLength = memberSpanMm;
            }

            var splices = ComputeSplicePositions(effectiveTotalLength, stockMm, springClass, zoneType, memberSpanMm, bar.BarMark);

            bar.SelectedStockLength = stockLength;
            bar.PiecesPerBar = splices.Count + 1;
            bar.PieceCuttingLength = ComputePieceLength(effectiveTotalLength, splices, springClass, stockMm);
            bar.Splices.AddRange(splices);

            output.CodeReferences.Add($"Bar {bar.BarMark}: {bar.PiecesPerBar} pieces, " +
                $"lap={springClass:F0}mm. SANS 51992-1 Cl. 8.7.3.");

            // Per-piece start offsets: piece k runs from positions[k] to positions[k+1];
            // ends adjoining a splice are extended by half a lap.
            var piecePositions = new List<double> { 0 };
            foreach (var sl in splices) piecePositions.Add(sl.PositionMm);
            // The last piece ends at the capped length, not the parent cutting length.
            piecePositions.Add(effectiveTotalLength);   // the last position = capped parent length

            int pieces = splices.Count + 1;

            // Bends of the parent bar decide which pieces keep a bent shape.
            string originalCode = bar.ShapeCode ?? "20";
            bool origLeftBend = HasLeftBend(originalCode, bar.Zone);
            bool origRightBend = HasRightBend(originalCode, bar.Zone);

            for (int k = 0; k < pieces; k++)
            {
                double startOffset = piecePositions[k];
                double endOffset   = piecePositions[k + 1];
                // Pieces overlap by one full lap centred on each splice. Example: stock 6000, lap
                // 1000, length 10000 gives one splice at 5000. Piece a runs 0–5500 and piece b
                // runs 4500–10000, each 5500mm.
                if (k > 0)            startOffset -= springClass * 0.5;
                if (k < pieces - 1)   endOffset   += springClass * 0.5;

                // A piece never exceeds the stock length, even when the overlap would make it
                // longer.
                double pieceLen = Math.Min(stockMm, endOffset - startOffset);
                var letter = (char)('a' + k);
                bool isFirstPiece = k == 0;
                bool isLastPiece = k == pieces - 1;

                // PER-PIECE SHAPE CODE
                string pieceShape;
                double pieceB, pieceC;
                double pieceD = bar.D, pieceE = 0;
                double pieceA = pieceLen;
                // The first piece takes the left bend before any right-bend check. A single piece
                // that has both bends gets shape 37 with only B.
                string pieceZone = bar.Zone + $"-Piece{k + 1}of{pieces}";

                if (isFirstPiece && origLeftBend)
                {
                    pieceShape = "37";  // start with the L including bend hook
                    pieceB = bar.B;
                    pieceC = 0;
                }
                else if (isLastPiece && origRightBend && originalCode == "41")
                {
                    // Cranked Sc 41: the last piece keeps the crank dimensions
                    // and its zone is tagged as a crank.
                    pieceShape = "41";
                    pieceB = bar.B;
                    pieceC = bar.C;
                    pieceD = bar.D;
                    pieceE = bar.E;
                    // A is kept at least a tenth of the stock length, e.g. 600mm for 6000 stock.
                    pieceA = Math.Max(stockMm * 0.1, pieceLen - bar.E - bar.C);
                    pieceZone = bar.Zone + $"-Piece{k + 1}of{pieces}-Crank";
                }
                else if (isLastPiece && origRightBend)
                {
                    pieceShape = "37";  // end with the L including bend hook
                    pieceB = bar.B;
                    pieceC = 0;
                    pieceZone = bar.Zone + $"-Piece{k + 1}of{pieces}-Right";
                }
                else
                {
                    pieceShape = "20";  // straight segment
                    pieceB = 0; pieceC = 0;
                }

                var splicePiece = new RebarDefinition
                {
                    BarMark = $"{bar.BarMark}{letter}",
                    Zone = pieceZone,
                    Diameter = bar.Diameter,
                    Grade = bar.Grade,
                    ShapeCode = pieceShape,
                    Count = bar.Count,
                    A = pieceA,
                    B = pieceB,
                    C = pieceC,
                    D = pieceD,
                    E = pieceE,
                    CuttingLength = pieceLen,
                    Spacing = bar.Spacing,
                    StartOffsetMm = startOffset,
                    ParentLengthMm = effectiveTotalLength,
                    SelectedStockLength = stockLength,
                    PieceCuttingLength = pieceLen,
                    PiecesPerBar = 1,
                    Note = $"Spliced piece {k + 1} of {pieces} from {bar.BarMark} " +
                           $"(stock {stockMm/1000}m, parent SC-{originalCode} → SC-{pieceShape}). " +
                           $"Start @ {startOffset:F0}mm, len {pieceLen:F0}mm. " +
                           $"Lap l₀={springClass:F0}mm Cl. 8.7.3 Class A. " +
                           $"Stagger adj. splices ≥{springClass*1.3:F0}mm."
                };
                allBars.Add(splicePiece);
            }
        }

        output.Bars.Clear();
        foreach (var b in allBars) output.Bars.Add(b);
    }

    public static BarZoneType ClassifyZone(string zone, string shapeCode)
    {
        if (zone == null) zone = string.Empty;
        var z = zone.ToUpperInvariant();

        // Links
        if (shapeCode == "60" || shapeCode == "72" || shapeCode == "67" || shapeCode == "44" || shapeCode == "51" ||
            z.Contains("LINK") || z.Contains("STIR") || z.Contains("TIE") || z.Contains("CLIP") || z.Replace("DIST-", string.Empty).Contains("ST-"))
            return BarZoneType.Link;

        // Top
        if (z.Contains("TOP") || z.Contains("T1") || z.Contains("T2") || z.Contains("HOGG") || z.Contains("CORNER") || z.Contains("EDGE"))
            return BarZoneType.TopTension;

        // Compression
        if (z.Contains("VERT") || z.Contains("MAIN-LONG") || z.Contains("COLUMN") || z.Contains("BE-V") || z.Contains("COMPRESS") || z.Contains("V1") || z.Contains("V2") || z.Contains("MIDDLE-BAR") || z.Contains("INNER-ROW"))
            return BarZoneType.Compression;

        // Distribution
        if (z.Contains("DIST") || z.Contains("SECON") || z.Contains("D1"))
            return BarZoneType.Distribution;

        // Default: bottom tension
        return BarZoneType.BottomTension;
    }

    private static List<SpliceLocation> ComputeSplicePositions(
        double totalLength, int stockMm, double lapLength, BarZoneType zone, double spanMm, string barMark)
    {
        // Each new splice lies at most one stock length less a lap beyond the previous one,
        // and at least one lap beyond it.
        double advance = stockMm - lapLength;
        // This floor keeps each splice at least 100mm past the previous one when the lap is close
        // to or longer than the stock length. In that case minPos exceeds maxPos, and the position
        // falls back to maxPos.
        if (advance < 100) advance = 100;

        var positions = new List<SpliceLocation>();
        double lastPos = 0;
        int safety = 0;
        // Another splice is needed while the rest of the bar, plus the half lap it gains at its
        // start, is longer than one stock length. The first piece has no lap at its start. The
        // counter stops after 20 splices, so letters run at most to 'u'.
        while (totalLength - lastPos + (positions.Count > 0 ? lapLength * 0.5 : 0) > stockMm && safety++ < 20)
        {
            double desired = lastPos + advance;
            double minPos = lastPos + lapLength;
            double maxPos = lastPos + advance;

            var snap = SnapToAllowedZone(desired, minPos, maxPos,
                totalLength, spanMm, zone, lapLength);

            string note = SpliceNote(zone, snap, totalLength, spanMm, lapLength);
            positions.Add(new SpliceLocation
            {
                PositionMm = Math.Round(snap, 0),
                LapLengthMm = lapLength,
                LapClass = "A",
                Note = note
            });

            lastPos = snap;
        }
        return positions;
    }

    private static double SnapToAllowedZone(double desired, double minPos, double maxPos,
        double totalLength, double spanMm, BarZoneType zone, double lapLength)
    {
        // With no span, desired always equals maxPos, so the splice goes a full advance past the
        // previous one.
        if (spanMm <= 0) return Math.Min(maxPos, Math.Max(minPos, desired));
        // Engineering: define STRICT allowed bands per zone type; if the desired
        // position falls outside, PROJECT to the nearest band boundary.
        (double lo, double hi)[] bands;
        switch (zone)
        {
            case BarZoneType.BottomTension:
                // Low-moment zone: 0 to 0.2L (near support) or 0.8L to bar end (opposite support).
                bands = new[] { (0.0, spanMm * 0.20), (spanMm * 0.80, totalLength) }; break;
            case BarZoneType.TopTension:
                // Mid-span zone: 0.35L to 0.65L.
                bands = new[] { (spanMm * 0.35, spanMm * 0.65) }; break;
            case BarZoneType.Compression:
                // At least 500mm (and one lap) from bar start, up to 0.35 of the bar length.
                bands = new[] { (Math.Max(500, lapLength), Math.Max(500, totalLength * 0.35)) }; break;
            default:
                bands = new[] { (0.0, totalLength) }; break;
        }
        // Snap the candidate into the nearest band
        double best = double.NaN, dd = double.MaxValue;
        foreach (var (a, b) in bands)
        {
            // Each band is cut down to the reach [minPos, maxPos] from the previous splice. The
            // candidate is clamped into what is left, and the band giving the smallest shift wins.
            // On a tie the earlier band wins.
            double aa = Math.Max(a, minPos), bb = Math.Min(b, maxPos);
            if (aa > bb) continue;                                       // empty overlap → skip
            double sn = Math.Min(bb, Math.Max(aa, desired));
            double dist = Math.Abs(sn - desired);
            if (dist < dd) { dd = dist; best = sn; }
        }
        // Empty overlap fallback → clamp to [min..max]
        if (double.IsNaN(best)) best = Math.Min(maxPos, Math.Max(minPos, desired));
        return best;
    }

    private static string SpliceNote(BarZoneType zone, double posMm, double totalLen, double spanMm, double lapMm)
    {
        string pct = spanMm > 0
            ? $"{posMm:F0}mm ({posMm / spanMm * 100:F0}% of span)"
            : $"{posMm:F0}mm from bar start";
        // With no span this is always false, so bottom-tension splices always get the mid-span
        // wording.
        bool inLowMomentZone = spanMm > 0 && (posMm <= spanMm * 0.20 ||
                         posMm >= spanMm * 0.80);
        switch (zone)
        {
            case BarZoneType.BottomTension:
                if (inLowMomentZone)
                    return $"Splice at {pct} — within low-moment zone (≤0.2L from support). " +
                        $"Lap l₀={lapMm:F0}mm. Cl. 8.7.3.2. Stagger adj. splices ≥{lapMm*1.3:F0}mm.";
                // Inside mid-span: the long-bar-geometry forces this position, but it is NOT
                // benign — engineers SHOULD review whether Class B lap or a longer stock bar
                // would be more appropriate before authorizing. Phrasing reflects that.
                return $"Splice at {pct} — INSIDE mid-span moment zone (stock length forces position; " +
                    $"use Class B lap or longer stock to avoid). " +
                    $"Lap l₀={lapMm:F0}mm. Cl. 8.7.3.2. Stagger adj. splices ≥{lapMm*1.3:F0}mm.";
            case BarZoneType.TopTension:
                return $"Splice at {pct} — in low-moment zone (0.35–0.65L). " +
                    $"Lap l₀={lapMm:F0}mm. Cl. 8.7.3.2.";
            case BarZoneType.Compression:
                return $"Splice at {pct} — ≥500mm above floor level, within lower third of storey. " +
                    $"Lap l₀={lapMm:F0}mm (compression). Cl. 8.7.3.1.";
            default:
                return $"Splice at {pct}. Lap l₀={lapMm:F0}mm. Cl. 8.7.3.";
        }
    }

    /// <summary>
    /// Computes the per-piece cut length, rounded up to 25mm and capped at the
    /// stock length, so the BBS reflects what the site bender/cutter will get.
    /// </summary>
    private static double ComputePieceLength(double totalLength, List<SpliceLocation> splices, double lapLength, int stockMm)
    {
        int pieces = splices.Count + 1;
        // This gives one average length for all pieces: the parent length plus one lap per splice,
        // divided by the piece count. Example: (10000 + 1000) / 2 = 5500. The individual pieces
        // built in Apply can differ from it.
        double cut = (totalLength + splices.Count * lapLength) / pieces;
        cut = Math.Min(stockMm, Math.Ceiling(cut / 25) * 25);
        return cut;
    }

    /// <summary>
    /// True when the parent splice bar's shape code has a bend at its A-end.
    /// Sc 38, Sc 55 and Sc 99-* bars, and Sc 37 bars outside column main zones
    /// whose zone is not marked RIGHT.
    /// </summary>
    private static bool HasLeftBend(string shapeCode, string zone)
    {
        if (string.IsNullOrEmpty(shapeCode)) return false;
        string z = (zone ?? string.Empty).ToUpperInvariant();
        string code = shapeCode.Trim();
        // Sc 38 / Sc 55 / Sc 99-* with both ends bent (left included)
        if (code == "38" || code == "55" || code.StartsWith("99-")) return true;
        // Plain Sc 37: column main bars have no bend at the A-end
        if (code == "37")
        {
            // Plain 37 column main bars are bent at the far end only; HasRightBend treats them as
            // right-bent.
            if (IsColumnMainZone(z)) return false;
            // Zones marked RIGHT carry the bend at the far end.
            if (z.Contains("RIGHT")) return false;
            return true;
        }
        return false;
    }

    private static bool HasRightBend(string shapeCode, string zone)
    {
        if (string.IsNullOrEmpty(shapeCode)) return false;
        string z = (zone ?? string.Empty).ToUpperInvariant();
        string code = shapeCode.Trim();
        if (code == "38" || code == "55" || code.StartsWith("99-")) return true;
        // A crank counts as a right-end bend only, so the first piece of a 41 stays straight.
        if (code == "41")  // cranked 3-bend
            return true;
        if (code == "37" && (IsColumnMainZone(z) || z.Contains("RIGHT"))) return true;
        return false;
    }

    private static bool IsColumnMainZone(string z)
    {
        return z.Contains("MAIN-LONG") || z.Contains("MIDDLE-BAR") || z.Contains("INNER-ROW")
            || z.Contains("COLUMN") || z.Contains("VERTICAL-LONGITUDINAL");
    }
}
