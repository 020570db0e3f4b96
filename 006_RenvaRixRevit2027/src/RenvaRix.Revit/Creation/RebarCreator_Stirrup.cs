using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;

namespace RenvaRix.Revit.Creation;

// Placement of closing clips, pins, SC-85 clips, links and longitudinal bars.

public partial class RebarCreator
{
    // ============================================================
    // PlaceClosingClip38 - one SC-38 U-clip (hairpin) across the host width
    // ============================================================
    // SC-38 geometry (vertex-based):
    //   V0 = leg bottom, V1 = leg top, V2 = far leg top, V3 = far leg bottom
    //   Legs of length A (or B) hang from the top cover line; the clip
    //   spans the inner width IW(cv).
    //   Spanning X direction: clip lies in the YZ plane
    //   Spanning Y direction: clip lies in the XZ plane
    // ============================================================

    private IReadOnlyList<ElementId> PlaceClosingClip38(
        RebarDefinition bar,
        RebarBarType bType,
        Element host,
        Ctx ctx,
        Dictionary<string, RebarShape> shapes,
        double cv)
    {
        double iw = ctx.IW(cv);
        // The integer value of Diameter is read as millimetres.
        double d = (int)bar.Diameter * MM2FT;
        // Leg length uses A, then B, then the larger of 4d and 0.164 ft. For d = 12 mm, 4d is
        // about 0.157 ft, so 0.164 ft wins.
        double legA = bar.A > 0 ? bar.A * MM2FT : (bar.B > 0 ? bar.B * MM2FT : Math.Max(0.164, 4.0 * d));
        double z = ctx.Max.Z - cv;

        XYZ v0, v1, v2, v3, dir;
        if (ctx.SpansX)
        {
            // All four vertices share this X, so the clip sits in one YZ plane at the start of the
            // span. The legs are at Min.Y+cv and that plus iw.
            double yL = ctx.Min.X + cv;
            double yTL = ctx.Min.Y + cv;
            double yTR = ctx.Min.Y + cv + iw;
            v0 = new XYZ(yL, yTL, z - legA);
            v1 = new XYZ(yL, yTL, z);
            v2 = new XYZ(yL, yTR, z);
            v3 = new XYZ(yL, yTR, z - legA);
            dir = XYZ.BasisX;
        }
        else
        {
            double xL = ctx.Min.Y + cv;
            double xTL = ctx.Min.X + cv;
            double xTR = ctx.Min.X + cv + iw;
            v0 = new XYZ(xTL, xL, z - legA);
            v1 = new XYZ(xTL, xL, z);
            v2 = new XYZ(xTR, xL, z);
            v3 = new XYZ(xTR, xL, z - legA);
            dir = XYZ.BasisY;
        }

        shapes.TryGetValue("38", out RebarShape? shape38);
        Logger.Info("Closing clip [38 hairpin] → shape:" + (shape38?.Name ?? "null"));

        // STAGE 1: shape-driven - use the loaded shape 38, scaled to the clip box
        // (width across the member, legs pointing downward).
        Rebar? r38 = null;
        if (shape38 is not null)
        {
            try
            {
                // CreateFromRebarShape(doc, shape, type, host, origin, xVec, yVec)
                // origin = top of the first leg; x = across the width; y = downward
                XYZ normal38 = XYZ.BasisZ * -1;
                XYZ cageShapeStart38 = v1;
                XYZ longDir38 = ctx.SpansX ? XYZ.BasisY : XYZ.BasisX;  // along IW (perpendicular to bar axis)
                r38 = Rebar.CreateFromRebarShape(_doc, shape38, bType, host, cageShapeStart38, longDir38, normal38);
                if (r38 != null)
                {
                    // The box is iw across the member and legA downward, from the top of the first
                    // leg.
                    r38.GetShapeDrivenAccessor().ScaleToBox(cageShapeStart38, longDir38 * iw, normal38 * legA);
                    Logger.Info("Closing clip SC-38 placed (Stage 1: shape-driven, flipped + ScaleToBox)");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Closing clip CreateFromRebarShape(38) failed: {ex.Message}");
                // If CreateFromRebarShape succeeded but ScaleToBox threw, the half-made bar is
                // deleted here. Otherwise Stage 2 would add a second clip beside it.
                if (r38 != null) { try { _doc.Delete(r38.Id); } catch { } }
                r38 = null;
            }
        }

        // STAGE 2: MakeLink fallback - manually construct the 3-segment polyline
        if (r38 == null)
        {
            var curves = new List<Curve>()
            {
                Line.CreateBound(v0, v1),     // first leg
                Line.CreateBound(v1, v2),     // across the width
                Line.CreateBound(v2, v3),     // second leg
            };
            r38 = MakeLink(host, bType, shape38!, curves, dir, "38");
            if (r38 != null) Logger.Warn("Closing clip SC-38 placed (Stage 2: MakeLink fallback)");
        }

        // An empty list means neither stage produced a clip.
        if (r38 == null) return System.Array.Empty<ElementId>();
        DistSpan(r38, bar, ctx, cv, flipNormal: true);
        Tag(r38, bar);
        return new[] { r38.Id };
    }

    // ============================================================
    // PlaceClosingPin - one straight pin (SC-20) across the host width
    // ============================================================
    // Straight pin geometry (single line at the top cover level):
    //   Spanning X direction: pin runs along Y across the inner width
    //   Spanning Y direction: pin runs along X across the inner width
    // ============================================================

    private IReadOnlyList<ElementId> PlaceClosingPin(
        RebarDefinition bar,
        RebarBarType bType,
        Element host,
        Ctx ctx,
        Dictionary<string, RebarShape> shapes,
        double cv)
    {
        double iw = ctx.IW(cv);
        double z = ctx.Max.Z - cv;

        XYZ p0, p1, dir;
        if (ctx.SpansX)
        {
            p0 = new XYZ(ctx.Min.X + cv, ctx.Min.Y + cv, z);
            p1 = new XYZ(ctx.Min.X + cv, ctx.Min.Y + cv + iw, z);
            dir = XYZ.BasisX; // bend plane = YZ
        }
        else
        {
            p0 = new XYZ(ctx.Min.X + cv, ctx.Min.Y + cv, z);
            p1 = new XYZ(ctx.Min.X + cv + iw, ctx.Min.Y + cv, z);
            dir = XYZ.BasisY; // bend plane = XZ
        }

        shapes.TryGetValue("20", out RebarShape? shape20);
        var curves = new List<Curve>() { Line.CreateBound(p0, p1) };
        var rb = MakeBar(host, bType, shape20, curves, dir);
        if (rb == null) return System.Array.Empty<ElementId>();

        DistSpan(rb, bar, ctx, cv, flipNormal: false);
        Tag(rb, bar);
        return new[] { rb.Id };
    }

    // ============================================================
    // PlaceSC85Clip - one clip set distributed along the member
    // ============================================================
    // SC-85: 4-segment polyline (leg, top, leg, tail) built with MakeBar,
    //        then assigned to shape "85" or the auto-shape renamed to "85".
    //        Intermediate stirrup legs hang from the top; other clips sit at
    //        the row height given by the note.
    // Other codes: 3-segment link (two legs joined across the width) built
    //        with MakeLink and the shape of that code.
    // Count and spacing come from the bar, else from the stirrup run.

    private IReadOnlyList<ElementId> PlaceSC85Clip(
        RebarDefinition bar,
        RebarBarType bType,
        Element host,
        Ctx ctx,
        Dictionary<string, RebarShape> shapes,
        double cv)
    {
        double d = (int)bar.Diameter * MM2FT;
        double iw = ctx.IW(cv);
        double id = ctx.ID(cv);

        // A null zone counts as empty, so the clip is not intermediate.
        bool isIntermediateStirrup = (bar.Zone ?? string.Empty).Contains("Intermediate Stirrup Leg");
        bool isAdditionalBottomClip = isIntermediateStirrup && bar.ShapeCode == "85";
        double additionalBottomZOffset = isIntermediateStirrup && bar.ShapeCode == "72" && bar.C > 0
            ? bar.C * MM2FT
            : 0.0;
        // Leg length priority: an intermediate SC-85 uses C, an intermediate clip of another code
        // uses B, and both fall back to the full inner depth. Any other clip uses A, else the
        // larger of 4d and 0.164 ft.
        double legLen = isIntermediateStirrup
            ? (isAdditionalBottomClip
                ? (bar.C > 0 ? bar.C * MM2FT : id)
                : (bar.B > 0 ? bar.B * MM2FT : id))
            : (bar.A > 0 ? bar.A * MM2FT : Math.Max(4.0 * d, 0.164));
        double tailLen = bar.C > 0 ? bar.C * MM2FT : 0.0;
        double zEdge = ctx.Min.Z + cv + d / 2.0;
        double legZor = ctx.Max.Z - cv - d / 2.0;
        // Intermediate clips hang from the top bar line, with 72-code clips raised by C. Other
        // clips interpolate between the bottom and top bar lines using the note fraction: 0 gives
        // zEdge, 1 gives legZor and 0.5 the mid-height.
        double z = isIntermediateStirrup
            ? ctx.Max.Z - cv - d / 2.0 + additionalBottomZOffset
            : zEdge + ParseRowFrac(bar.Note) * (legZor - zEdge);
        // A null shape code is treated as "38".
        string sc = (bar.ShapeCode ?? "38").Trim();
        bool isSC85 = sc == "85";

        // Both the width and the leg length must exceed MIN_L, or no clip is made.
        if (iw < MIN_L || legLen < MIN_L)
        {
            Logger.Warn($"SC-{sc} clip {bar.BarMark}: degenerate, skip");
            return System.Array.Empty<ElementId>();
        }

        double stirRunFt = ctx.IS(cv);                              // stirrup run
        // The default spacing is 0.4 ft when the bar gives none.
        double stirSpacingFt = bar.Spacing > 0 ? bar.Spacing * MM2FT : 0.4;
        int stirCountFt = bar.Count > 0 ? bar.Count : Math.Max(1, (int)(stirRunFt / stirSpacingFt) + 1);
        while (stirCountFt > 1 && (stirCountFt - 1) * stirSpacingFt > stirRunFt + 0.001) stirCountFt--;

        // Shape key: the clip's own shape code.
        shapes.TryGetValue(sc, out RebarShape? stirCornerShape);

        // ===================================================================
        // SC-85: 4-segment polyline via MakeBar, then shape "85" assigned.
        // ===================================================================
        if (isSC85)
        {
            XYZ p0, p1, p2, p3, p4, dir85;
            if (isIntermediateStirrup)
            {
                // Intermediate SC-85 dimensions: A is the outer leg, B the offset between the
                // legs, C the inner leg (default the inner depth) and D the tail (default the
                // larger of 10d and 0.476 ft).
                double hookLegLenA = bar.A > 0 ? bar.A * MM2FT : Math.Max(4.0 * d, 0.328);
                double hookAnchorU = bar.B > 0 ? bar.B * MM2FT : Math.Max(4.0 * d, 0.246);
                double hookLegLenU = bar.C > 0 ? bar.C * MM2FT : id;
                double hookDepthU = bar.D > 0 ? bar.D * MM2FT : Math.Max(10.0 * d, 0.476);
                double zHookTop = z;
                double zHookBot = zHookTop - hookLegLenU;
                double zBotPt = zHookTop - hookLegLenA;
                if (ctx.SpansX)
                {
                    double xAnchor = ctx.Min.X + cv;
                    // The inner leg sits at mid-width. The outer leg and the tail both step back
                    // toward the Min side.
                    double yInner = ctx.Min.Y + cv + iw / 2.0;
                    double yOuter = yInner - hookAnchorU;
                    p0 = new XYZ(xAnchor, yOuter, zBotPt);                 // outer leg bottom
                    p1 = new XYZ(xAnchor, yOuter, zHookTop);               // outer leg top
                    p2 = new XYZ(xAnchor, yInner, zHookTop);               // inner leg top
                    p3 = new XYZ(xAnchor, yInner, zHookBot);               // inner leg bottom
                    p4 = new XYZ(xAnchor, yInner - hookDepthU, zHookBot);  // tail end
                    dir85 = XYZ.BasisX; // clip lies in the YZ plane
                }
                else
                {
                    double yAnchor = ctx.Min.Y + cv;
                    double xInner = ctx.Min.X + cv + iw / 2.0;
                    double xOuter = xInner - hookAnchorU;
                    p0 = new XYZ(xOuter, yAnchor, zBotPt);    // same convention as the X branch
                    p1 = new XYZ(xOuter, yAnchor, zHookTop);
                    p2 = new XYZ(xInner, yAnchor, zHookTop);
                    p3 = new XYZ(xInner, yAnchor, zHookBot);
                    p4 = new XYZ(xInner - hookDepthU, yAnchor, zHookBot);
                    dir85 = XYZ.BasisY; // clip lies in the XZ plane
                }
            }
            else if (ctx.SpansX)
            {
                double xAnchor = ctx.Min.X + cv;
                double yL = ctx.Min.Y + cv;
                double yR = yL + iw;
                p0 = new XYZ(xAnchor, yL, z - legLen);           // left leg bottom
                p1 = new XYZ(xAnchor, yL, z);                    // left leg top
                p2 = new XYZ(xAnchor, yR, z);                    // right leg top
                p3 = new XYZ(xAnchor, yR, z - legLen);           // right leg bottom
                p4 = new XYZ(xAnchor, yR - tailLen, z - legLen); // tail end
                dir85 = XYZ.BasisX; // clip lies in the YZ plane
            }
            else
            {
                double yValue = ctx.Min.Y + cv;
                double xL = ctx.Min.X + cv;
                double xR = xL + iw;
                p0 = new XYZ(xL, yValue, z - legLen);
                p1 = new XYZ(xL, yValue, z);
                p2 = new XYZ(xR, yValue, z);
                p3 = new XYZ(xR, yValue, z - legLen);
                p4 = new XYZ(xR - tailLen, yValue, z - legLen);
                dir85 = XYZ.BasisY;
            }

            var curves85 = new List<Curve>()
            {
                Line.CreateBound(p0, p1),
                Line.CreateBound(p1, p2),
                Line.CreateBound(p2, p3),
                Line.CreateBound(p3, p4),
            };
            // The bar is built with no shape so the four segments decide the geometry. Its shape
            // is fixed up only afterwards, by SetShape or by renaming the auto-shape.
            var r85 = MakeBar(host, bType, null, curves85, dir85);
            if (r85 == null)
            {
                Logger.Warn($"SC-85 clip {bar.BarMark}: MakeBar returned null");
                return System.Array.Empty<ElementId>();
            }
            // A layout is applied only for more than one bar with a usable spacing. If it fails,
            // the failure is logged and a single clip is kept.
            if (stirCountFt > 1 && stirSpacingFt > MIN_L)
            {
                try { r85.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(stirCountFt, stirSpacingFt, true, true, true); }
                catch (Exception ex) { Logger.Warn($"SC-85 SetLayoutAsNumberWithSpacing failed: {ex.Message}"); }
            }
            Tag(r85, bar);

            shapes.TryGetValue("85", out RebarShape? shapeSC85);
            bool shapeAssigned85 = false;
            if (shapeSC85 is not null)
            {
                try
                {
                    if (r85.GetShapeId() != shapeSC85.Id)
                    {
                        // SetShape is looked up by reflection, so a missing method leaves
                        // setShapeMi85 null and the code falls through to the rename step. Success
                        // is confirmed by reading the shape id back, not by the call returning.
                        var setShapeMi85 = r85.GetType().GetMethod("SetShape", new[] { typeof(ElementId) });
                        if (setShapeMi85 != null)
                        {
                            setShapeMi85.Invoke(r85, new object[] { shapeSC85.Id });
                            shapeAssigned85 = r85.GetShapeId() == shapeSC85.Id;
                            if (shapeAssigned85) Logger.Info($"SC-85: reassigned shape to SA template '85' (id={shapeSC85.Id})");
                        }
                    }
                    else shapeAssigned85 = true;
                }
                catch (Exception ex) { Logger.Warn($"SC-85: SetShape reflection failed: {ex.Message}"); }
            }
            if (!shapeAssigned85)
            {
                try
                {
                    var curId85 = r85.GetShapeId();
                    var curShape85 = _doc.GetElement(curId85) as RebarShape;
                    if (curShape85 is not null && curShape85.Name.StartsWith("Rebar Shape"))
                    {
                        string desired = "85";
                        try { curShape85.Name = desired; Logger.Info($"SC-85: renamed auto-shape to '{desired}'"); }
                        catch
                        {
                            for (int ax = 2; ax < 100; ax++)
                            {
                                try { curShape85.Name = $"85-{ax}"; Logger.Info($"SC-85: renamed auto-shape to '85-{ax}' (template '85' already exists)"); break; }
                                catch { continue; }
                            }
                        }
                    }
                }
                catch (Exception ex) { Logger.Warn($"SC-85: auto-shape rename failed: {ex.Message}"); }
            }
            // 304.8 converts feet to millimetres for the log only.
            Logger.Info($"PlaceSC85Clip: {bar.BarMark} sc=85 cnt={stirCountFt} spacing={stirSpacingFt * 304.8:F0}mm (4-seg alternating Z/Y + MakeBar path)");
            return new[] { r85.Id };
        }

        // ===================================================================
        // Other shape codes: 3-segment link (two legs joined across the width),
        // shape looked up by the clip's code.
        // ===================================================================
        XYZ v0, v1, v2, v3, xDir85;
        if (ctx.SpansX)
        {
            double yL = ctx.Min.X + cv;
            double yT = ctx.Min.Y + cv;
            double yB = yT + iw;
            v0 = new XYZ(yL, yT, z - legLen);
            v1 = new XYZ(yL, yT, z);
            v2 = new XYZ(yL, yB, z);
            v3 = new XYZ(yL, yB, z - legLen);
            xDir85 = XYZ.BasisX;  // bend plane = YZ
        }
        else
        {
            double xL = ctx.Min.Y + cv;
            double xT = ctx.Min.X + cv;
            double xB = xT + iw;
            v0 = new XYZ(xT, xL, z - legLen);
            v1 = new XYZ(xT, xL, z);
            v2 = new XYZ(xB, xL, z);
            v3 = new XYZ(xB, xL, z - legLen);
            xDir85 = XYZ.BasisY;  // bend plane = XZ
        }

        var linkCurves = new List<Curve>()
        {
            Line.CreateBound(v0, v1),
            Line.CreateBound(v1, v2),
            Line.CreateBound(v2, v3),
        };
        var rLink = MakeLink(host, bType, stirCornerShape!, linkCurves, xDir85, sc);
        if (rLink == null) return System.Array.Empty<ElementId>();

        if (stirCountFt > 1 && stirSpacingFt > MIN_L)
        {
            // Unlike the SC-85 path, this layout call is not wrapped, so an exception here reaches
            // the caller after the link exists.
            rLink.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(stirCountFt, stirSpacingFt, true, true, true);
            Logger.Info($"PlaceSC85Clip: {bar.BarMark} sc={sc} cnt={stirCountFt} spacing={stirSpacingFt*304.8:F0}mm normalSide=true (MakeLink path)");
        }

        Tag(rLink, bar);
        return new[] { rLink.Id };
    }

    // ============================================================
    // PlaceLongBar - one longitudinal bar set along the host span
    // ============================================================
    // The zone decides the level (top / bottom / side / additional) and
    // where the run starts; straight bars use MakeBar with the bar's shape,
    // hooked (multi-segment) bars use MakeBarFreeForm.
    // ============================================================

    private IReadOnlyList<ElementId> PlaceLongBar(
        RebarDefinition bar,
        RebarBarType bType,
        Element host,
        Ctx ctx,
        Dictionary<string, RebarShape> shapes,
        double cv)
    {
        string zone = bar.Zone ?? "";

        // These flags can overlap. For z, top or continuous wins first, then mid, else bottom, and
        // the two -Additional zones then override z.
        bool isTop = zone.Contains("Top")
            && !zone.Contains("Continuous");
        bool isMid = zone.Contains("Middle") || zone.Contains("Side") || zone.Contains("mid");
        bool isRight = zone.Contains("Right");
        // "Cont" also matches "Continuous", so a Top Continuous zone lands here rather than in
        // isTop.
        bool isCont = zone.Contains("Continuous") || zone.Contains("Cont");
        bool isBotAdd = zone == "Bottom-Additional";
        bool isTopAdd = zone == "Top-Additional";

        double d = (int)bar.Diameter * MM2FT;

        // Bar length: the interior run, or A when given (clamped to the interior).
        double interior = ctx.IS(cv);
        // A given A is clamped so the bar never exceeds the interior run.
        double overrun = bar.A > 0 ? Math.Min(bar.A * MM2FT, interior) : interior;
        // Bar centre lines sit inside the cover and the link bar plus a 5 mm gap.
        // centerOff is measured from the bottom, centerOffTop from the top.
        double linkClr = bar.LinkDiaMm > 0 ? (bar.LinkDiaMm + 5.0) * MM2FT : 0;
        double centerOff = ctx.Min.Z + cv + linkClr + d * 0.5;
        double centerOffTop = ctx.Max.Z - cv - linkClr - d * 0.5;

        // explicit hook deltas (ft): D lowers the bottom line, C raises the top line
        double dTop = (bar.C > 0 ? bar.C : 0) * MM2FT;
        double dBot = (bar.D > 0 ? bar.D : 0) * MM2FT;
        if (dBot > 0) centerOff -= dBot;   // hook leg extends downward
        if (dTop > 0) centerOffTop += dTop; // hook leg extends upward away from member surface

        // Side bars: Spacing/1000 is the height fraction between the bottom and
        // top bar lines; mid-depth by default.
        double midZ = bar.Spacing > 0 && bar.Spacing < 999 ? bar.Spacing / 1000.0 : 0.5;

        double z = (isTop || isCont)
            ? centerOffTop
            : (isMid ? centerOff + midZ * (centerOffTop - centerOff) : centerOff);

        // bottom-additional rides on top of bottom-main: lift by host bar dia
        if (isBotAdd)
        {
            double hostD = bar.HostBarDiaMm > 0 ? bar.HostBarDiaMm * MM2FT : d;
            // The bar's centre is one host-bar diameter above the bottom-main centre line.
            z = centerOff + hostD;      // sits on top of bottom-main bar
        }
        if (isTopAdd)
        {
            double hostD = bar.HostBarDiaMm > 0 ? bar.HostBarDiaMm * MM2FT : d;
            z = centerOffTop - hostD;   // sits below top-main bar
        }

        // The first bar line sits at the low side of the width, and the layout spreads bars from
        // there.
        double centerW = ctx.SpansX ? (ctx.Min.Y + cv + linkClr + d * 0.5) : (ctx.Min.X + cv + linkClr + d * 0.5);

        // Spliced right bars end at the right support
        bool isSplicedRight = !isTop && isRight && zone.Contains("Spliced");

        bool isPiece = zone.Contains("Piece");
        double span1 = ctx.SpansX ? ctx.Min.X + cv : ctx.Min.Y + cv;
        // This is the absolute Max coordinate, so right pieces start at Max - cv - pieceLen.
        double spanLen = ctx.SpansX ? ctx.Max.X : ctx.Max.Y;
        double run;

        if (isPiece)
        {
            // Piece: own length and start offset; length clamped to the interior run
            double pieceLen = bar.ParentLengthMm > 0 ? bar.ParentLengthMm * MM2FT : overrun;
            double start;
            // A continuous piece is centred on the full SpanFt measured from Min, not on the
            // interior run.
            if (isCont) start = (ctx.SpansX ? ctx.Min.X : ctx.Min.Y) + (ctx.SpanFt - pieceLen) / 2.0;
            else if (isRight) start = spanLen - cv - pieceLen;
            else start = span1;
            // StartOffsetMm shifts the start after the zone rule. The length is then cut so the
            // piece still ends at span1 + interior.
            run = start + bar.StartOffsetMm * MM2FT;
            double pieceMax = span1 + interior - run;
            if (overrun > pieceMax) overrun = pieceMax;
        }
        else
        if (isCont)
        {
            run = (ctx.SpansX ? ctx.Min.X : ctx.Min.Y) + (ctx.SpanFt - overrun) / 2.0;
        }
        else if (isTop && isRight)
        {
            // Right bars end one cover inside the Max face.
            run = (ctx.SpansX ? ctx.Max.X : ctx.Max.Y) - cv - overrun;
        }
        else if (isSplicedRight)
        {
            run = (ctx.SpansX ? ctx.Max.X : ctx.Max.Y) - cv - overrun;
        }
        else if (isBotAdd || isTopAdd)
        {
            // Partial-length: centered on the interior run
            run = span1 + (interior - overrun) / 2.0;
        }
        else
        {
            run = span1;
        }

        XYZ start2;
        XYZ tangent;
        if (ctx.SpansX)
        {
            start2 = new XYZ(run, centerW, z);
            tangent = XYZ.BasisX;
        }
        else
        {
            start2 = new XYZ(centerW, run, z);
            tangent = XYZ.BasisY;
        }

        shapes.TryGetValue(bar.ShapeCode, out RebarShape? shape);
        // A shape code missing from the loaded shapes falls back to the straight shape "20".
        if (shape == null) shapes.TryGetValue("20", out shape); // fallback

        var curves = BuildLong(bar, start2, tangent, overrun, isTop, isRight);
        if (curves == null || curves.Count == 0) return Array.Empty<ElementId>();

        // Hooked (multi-segment) bars go through MakeBarFreeForm;
        // straight bars use the selected shape.
        XYZ segNormal = ctx.SpansX ? XYZ.BasisY : XYZ.BasisX;
        // Any hook segment sends the bar to MakeBarFreeForm. Only a single straight curve uses
        // MakeBar with the looked-up shape.
        Rebar? rebar = curves.Count > 1
            ? MakeBarFreeForm(host, bType, curves, segNormal, bar.ShapeCode, shapes)
            : MakeBar(host, bType, shape, curves, segNormal);
        if (rebar == null) return Array.Empty<ElementId>();

        // Layout: side bars = 2 bars one inner width apart; rest = even spacing
        if (isMid)
        {
            // Side bars are two bars whose centres are IW - 2·linkClr - d apart. For example, 300
            // - 30 - 20 = 250 mm.
            double iw = Math.Max(MIN_L, ctx.IW(cv) - (2 * linkClr) - d);
            if (iw > MIN_L)
                rebar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(2, iw, true, true, true);
        }
        else if (bar.Count > 1)
        {
            // With Count 3, the 250 mm width gives 125 mm. If the width collapses to MIN_L, the
            // layout is skipped and one bar remains.
            double iw = Math.Max(MIN_L, ctx.IW(cv) - (2 * linkClr) - d) / Math.Max(1, bar.Count - 1);
            if (iw > MIN_L) rebar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(bar.Count, iw, true, true, true);
        }

        Tag(rebar, bar);
        return new[] { rebar.Id };
    }

    private IList<Curve>? BuildLong(RebarDefinition bar, XYZ s, XYZ sv, double lenFt,
                                     bool isTop, bool isRight)
    {
        XYZ e = s + sv * lenFt;
        // Null makes the caller return no bars when the run is shorter than MIN_L.
        if ((e - s).GetLength() < MIN_L) return null;

        // Per-shape geometry as multi-segment curves (vertex driven).
        // Hook leg: explicit B, otherwise the bend rule's crank leg.
        var segs = new List<Curve>();
        string sc = bar.ShapeCode;
        // The hook leg is the explicit B, else the crank leg from BendRadiusRules for that shape's
        // bend kind. Straight codes get 0.
        double hookR = sc switch
        {
            "37" when bar.B > 0  => bar.B * MM2FT,
            "37"                 => BendRadiusRules.CrankLegMm((int)bar.Diameter, bar.Grade, "crank") * MM2FT,
            "55" when bar.B > 0  => bar.B * MM2FT,
            "55"                 => BendRadiusRules.CrankLegMm((int)bar.Diameter, bar.Grade, "90hook")  * MM2FT,
            "38" when bar.B > 0  => bar.B * MM2FT,
            "38"                 => BendRadiusRules.CrankLegMm((int)bar.Diameter, bar.Grade, "bentup")  * MM2FT,
            _                    => 0,
        };
        if (sc is "37" or "55")
        {
            // Top bars hook downward and all others upward, so the hooks point into the member.
            XYZ dirD = isTop ? -XYZ.BasisZ : XYZ.BasisZ;
            if (isRight)
            {
                // Right end: main run s→e, hook leg at e.
                segs.Add(Line.CreateBound(s, e));
                segs.Add(Line.CreateBound(e, e + dirD * hookR));
            }
            else
            {
                // Left end: main run e→s, hook leg at s.
                segs.Add(Line.CreateBound(e, s));
                segs.Add(Line.CreateBound(s, s + dirD * hookR));
            }
        }
        else if (sc is "38")
        {
            // Hook legs at both ends.
            XYZ dirD = isTop ? -XYZ.BasisZ : XYZ.BasisZ;
            XYZ hookS = s + dirD * hookR;
            XYZ hookE = e + dirD * hookR;
            // The chain runs hookS, s, e, hookE, so all three segments connect in order.
            segs.Add(Line.CreateBound(hookS, s));
            segs.Add(Line.CreateBound(s, e));
            segs.Add(Line.CreateBound(e, hookE));
        }
        else
        {
            segs.Add(Line.CreateBound(s, e));
        }
        return segs;
    }
}
