/*
 * Places four kinds of wall reinforcement as Revit Rebar elements: boundary-element links,
 * boundary-element cross-ties, web clips and web starters. Every placer works in the wall's own
 * frame: a base point on the axis (p0Axis), a direction along the wall (axisDir), a direction
 * across it (thickDir), and feet measured from that base point. A bar is built from a loaded rebar
 * shape and scaled into a box. Where possible it is then spread into a set with
 * SetLayoutAsNumberWithSpacing. If the set layout fails, bars are created one by one instead. Each
 * placer returns the element ids it created and logs counts, so a row that cannot be placed yields
 * an empty list rather than an exception.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using RenvaRix.Core.Models;

namespace RenvaRix.Revit.Creation
{
    /// <summary>
    /// Creates real Revit reinforcement (Rebar elements) from a list of
    /// <see cref="RenvaRix.Core.Models.RebarDefinition"/> rows.
    /// </summary>
    public partial class RebarCreator
    {
        // ---------------------------------------------------------------
        // CREATE BE-LINK — link at one end zone of a structural wall
        //   * shape from the row (SC-60 when missing or not loaded),
        //     scaled to depth A along the wall and width B across it
        //   * distributed upward as one set; the count is trimmed so the
        //     set fits between the bottom and top levels
        // ---------------------------------------------------------------
        private IReadOnlyList<ElementId> PlaceWallBeLink(RebarDefinition bar, RebarBarType bType, Wall wallHost,
                                          Ctx ctx,
                                          Dictionary<string, RebarShape> shapes,
                                          double cv,
                                          XYZ axisDir, XYZ thickDir,
                                          double axisLen, double thickness,
                                          XYZ p0Axis, bool isLeftEnd)
        {
            // The depth along the wall defaults to 430 mm when the row gives no A.
            double a   = (bar.A > 0 ? bar.A : 430) * MM2FT;   // hook depth
            // The width across the wall defaults to the clear thickness inside both covers, but
            // never drops below 0.1 ft. For example, a 200 mm wall with 40 mm cover gives 120 mm.
            double b   = bar.B > 0 ? bar.B * MM2FT : Math.Max(0.1, thickness - 2.0 * cv);
            double off = bar.StartOffsetMm * MM2FT;

            // The left link starts at cover plus offset from the wall start. The right link is
            // placed so that its far edge, at depth a, stops cover plus offset short of the wall
            // end. Example: a 3000 mm wall with 40 mm cover, a = 430 and no offset gives a right
            // origin of 2530 mm, so the link spans 2530 to 2960 mm.
            double zFix = isLeftEnd ? (cv + off) : (axisLen - cv - a - off);
            // Moves the origin from the wall axis to the cover line on the negative thickDir face,
            // so that width b spans inward across the wall.
            double zOff = -thickness / 2.0 + cv;
            // WallVBottomMm is an absolute height. Without it, the set starts one cover above the
            // bottom of the bounding box in ctx.
            double bottomZ = bar.WallVBottomMm.HasValue ? bar.WallVBottomMm.Value * MM2FT : ctx.Min.Z + cv;

            // The Z of p0Axis is replaced by bottomZ, so the origin keeps its plan position but
            // sits at the start height of the set.
            var hostOrigin = p0Axis + axisDir * zFix + thickDir * zOff + new XYZ(0, 0, bottomZ - p0Axis.Z);

            // An unknown shape code falls back to "60" with a warning. If "60" is also not loaded,
            // shape stays null and nothing is created.
            string shapeCode = bar.ShapeCode ?? "60";
            RebarShape shape;
            shapes.TryGetValue(shapeCode, out shape);
            if (shape == null && shapeCode != "60")
            {
                Logger.Warn("PlaceWallBeLink: shape '" + shapeCode + "' not found, falling back to '60'");
                shapes.TryGetValue("60", out shape);
                shapeCode = "60";
            }

            Rebar link = null;
            if (shape != null)
            {
                try
                {
                    // The link is created in the plane spanned by axisDir and thickDir, then
                    // stretched to the a by b box. A failure in either step deletes the half-made
                    // element, so no unscaled bar is left behind.
                    link = Rebar.CreateFromRebarShape(_doc, shape, bType, wallHost, hostOrigin, axisDir, thickDir);
                    if (link != null)
                        link.GetShapeDrivenAccessor().ScaleToBox(hostOrigin, axisDir * a, thickDir * b);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"PlaceWallBeLink SC-{shapeCode} ({MarkOf(bar)}): {ex.Message}");
                    if (link != null) { try { _doc.Delete(link.Id); } catch { } }
                    link = null;
                }
            }
            // No shape, or a failed creation, yields an empty list. Callers get no ids, not null.
            if (link == null) return Array.Empty<ElementId>();

            // The default pitch is 0.49 ft, about 150 mm.
            double spacing = bar.Spacing > 0 ? bar.Spacing * MM2FT : 0.49;
            int count = Math.Max(1, bar.Count);
            double topZ = bar.WallVTopMm.HasValue ? bar.WallVTopMm.Value * MM2FT : ctx.Max.Z - cv;
            double span = Math.Max(0.001, topZ - bottomZ);
            // The count is reduced until the set fits in the vertical span. Example: 20 bars at
            // 150 mm over a 2000 mm span need 2850 mm. The loop stops at 14 bars, which need 1950
            // mm. One bar is always kept.
            while (count > 1 && (count - 1) * spacing > span + 0.001)
                count--;

            // A single distributed element replaces count separate links. Both the first and last
            // bars are included.
            link.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(count, spacing, true, true, true);
            Tag(link, bar);
            Logger.Info($"PlaceWallBeLink: {MarkOf(bar)} SC-{shapeCode} placed 1 distribution of {count} at {(isLeftEnd ? "LEFT" : "RIGHT")} end");
            return new[] { link.Id };
        }

        // ---------------------------------------------------------------
        // CREATE BE CROSS-TIE — SC-85 ties across the wall thickness in the
        // middle of an end zone, one element per level
        // ---------------------------------------------------------------
        private IReadOnlyList<ElementId> PlaceWallBeCrossTie(RebarDefinition bar, RebarBarType bType, Wall wallHost,
                                          Ctx ctx,
                                          Dictionary<string, RebarShape> shapes,
                                          double cv,
                                          XYZ axisDir, XYZ thickDir,
                                          double axisLen, double thickness,
                                          XYZ p0Axis, bool isLeftEnd)
        {
            // The default pitch is 100 mm. Each tie becomes its own element, so count is also the
            // maximum number of loop passes.
            int count = Math.Max(1, bar.Count);
            double spacing = bar.Spacing > 0 ? bar.Spacing * MM2FT : 100 * MM2FT;
            double bottomZ = bar.WallVBottomMm.HasValue ? bar.WallVBottomMm.Value * MM2FT - cv : ctx.Min.Z;
            double topZ = bar.WallVTopMm.HasValue ? bar.WallVTopMm.Value * MM2FT : ctx.Max.Z;
            // If the row gives no boundary-element length, it uses twice the thickness with a
            // floor of 1.97 ft (about 600 mm), capped at 30% of the wall length. Example: a 200 mm
            // wall that is 10 ft long gives 1.97 ft.
            double beLenFt = bar.WallBeLengthMm > 0
                ? bar.WallBeLengthMm * MM2FT
                : Math.Min(axisLen * 0.3, Math.Max(2.0 * thickness, 1.97));
            double beCentreFt = isLeftEnd ? beLenFt / 2.0 : axisLen - beLenFt / 2.0;
            double diaMm = (int)bar.Diameter > 0 ? (int)bar.Diameter : 10;
            double diaFt = diaMm * MM2FT;
            // Each leg is ten bar diameters long, but at least 75 mm. A 12 mm bar gives 120 mm
            // legs.
            double legFt = Math.Max(10.0 * diaMm, 75.0) * MM2FT;
            // The span is the distance between bar centre lines across the wall: thickness less
            // both covers and one bar diameter.
            double spanFt = Math.Max(0.1, thickness - 2.0 * cv - diaFt);
            // Puts the bar centre line half a diameter inside the cover on the negative thickDir
            // face.
            double thickOff = -(thickness / 2.0) + cv + diaFt / 2.0;
            // The legs run in -axisDir from the origin. Starting the body half a leg past the
            // boundary-element centre therefore centres the tie's legs on that centre.
            double bodyAxisPos = beCentreFt + legFt / 2.0;
            var placed = new List<ElementId>();

            for (int t = 0; t < count; t++)
            {
                double z = bottomZ + cv + t * spacing;
                // Levels above top minus cover end the loop early. Fewer ties than count can then
                // be placed, and the final log shows both numbers.
                if (z > topZ - cv) break;

                RebarShape sh85;
                shapes.TryGetValue("85", out sh85);
                Rebar tie = null;
                if (sh85 != null)
                {
                    try
                    {
                        XYZ onAxis = p0Axis + axisDir * bodyAxisPos;
                        XYZ origin = new XYZ(onAxis.X, onAxis.Y, z) + thickDir * thickOff;
                        XYZ legDir = axisDir.Negate();
                        // The tie body runs across the wall along thickDir, and its legs point
                        // back along the wall.
                        tie = Rebar.CreateFromRebarShape(_doc, sh85, bType, wallHost, origin, thickDir, legDir);
                        if (tie != null)
                        {
                            tie.GetShapeDrivenAccessor().ScaleToBox(origin, thickDir * spanFt, legDir * legFt);
                            // The first tie only is checked, to log how far its bounding box
                            // reaches along the axis in mm (304.8 mm per ft) against the intended
                            // centre. Any error in this check is ignored.
                            if (t == 0)
                            {
                                try
                                {
                                    BoundingBoxXYZ bbox = tie.get_BoundingBox(null);
                                    if (bbox != null)
                                    {
                                        double minAlong = (bbox.Min - p0Axis).DotProduct(axisDir) * 304.8;
                                        double maxAlong = (bbox.Max - p0Axis).DotProduct(axisDir) * 304.8;
                                        double lo = Math.Min(minAlong, maxAlong);
                                        double hi = Math.Max(minAlong, maxAlong);
                                        Logger.Info($"  BE-XT diag {(isLeftEnd ? "LEFT" : "RIGHT")}: " +
                                                    $"beCentreAlongFt={beCentreFt * 304.8:F0}mm, " +
                                                    $"bodyAxisPos={bodyAxisPos * 304.8:F0}mm, " +
                                                    $"cLegFt={legFt * 304.8:F0}mm, " +
                                                    $"placed bbox along=[{lo:F0}, {hi:F0}]mm, " +
                                                    $"midpoint={(lo + hi) / 2.0:F0}mm " +
                                                    $"(target C-mid={beCentreFt * 304.8:F0}mm)");
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Warnings are limited to the first level so that one bad configuration
                        // does not flood the log.
                        if (t == 0)
                            Logger.Warn("BE-XT CreateFromRebarShape('85') failed (" + MarkOf(bar) + "): " + ex.Message);
                        if (tie != null) { try { _doc.Delete(tie.Id); } catch { } }
                        tie = null;
                    }
                }

                // A missing SC-85 shape and a failed creation both end here. Neither gives a
                // fallback bar.
                if (tie == null)
                {
                    if (t == 0)
                        Logger.Warn($"PlaceWallBeCrossTie {MarkOf(bar)}: SC-85 placement failed " +
                                    $"at first position (zClip={z * 304.8:F0}mm)");
                }
                else
                {
                    Tag(tie, bar);
                    placed.Add(tie.Id);
                }
            }

            Logger.Info($"PlaceWallBeCrossTie: {MarkOf(bar)} placed {placed.Count} cross-ties at {(isLeftEnd ? "LEFT" : "RIGHT")} BE middle (expected {count})");
            return placed;
        }

        // State shared by the web-clip helpers.
        private sealed class WebClipState
        {
            /// <summary>
            /// These fields carry the wall frame, inputs and derived clip geometry into
            /// CreateWebClip, IsInsideRakedEnvelope and FlushWebClipRun. Placed collects every
            /// created id, whichever layout mode runs.
            /// </summary>
            public XYZ P0Axis;
            public XYZ AxisDir;
            public XYZ ThickDir;
            public Dictionary<string, RebarShape> Shapes;
            public RebarBarType BType;
            public Wall WallHost;
            public RebarDefinition Bar;
            public double Thickness;
            public double Cv;
            /// <summary>
            /// WebStartFt is the along-axis position of the first clip column. PitchHFt is the
            /// spacing between columns, which is zero when there is a single column.
            /// </summary>
            public double WebStartFt;
            public double PitchHFt;
            public int ClipBarDiaMm;
            /// <summary>
            /// ClipSpanFt and ClipThickOffStart follow the same rules as the cross-tie span and
            /// offset in PlaceWallBeCrossTie.
            /// </summary>
            public double ClipSpanFt;
            public double ClipThickOffStart;
            public double? ClipThickCorrFt;
            /// <summary>
            /// These flags are true only when both soffit bounds, or both top bounds, are given.
            /// Either one selects the raked-envelope mode.
            /// </summary>
            public bool PriSoffit;
            public bool PriTop;
            public double LmmClip;
            public List<ElementId> Placed;
        }

        // Raked (soffit / top) envelope of the wall and the clips kept in it.
        private sealed class RakedEnvelope
        {
            /// <summary>
            /// Bounds are in mm. A missing u or v bound is stored as infinity, so that side never
            /// limits.
            /// </summary>
            public double LengthMm;
            public double UStartMm;
            public double UEndMm;
            public double VBottomMm;
            public double VTopMm;
            /// <summary>
            /// Both counters start at zero and are read only in the log after all rows are
            /// processed.
            /// </summary>
            public int Kept;
            public int Sets;
        }

        // A run of neighbouring clip columns in one row.
        private sealed class ClipRun
        {
            /// <summary>
            /// RunStart and RunEnd are column indices. -1 means no run is open in the current row.
            /// </summary>
            public double ZOriginFt;
            public int RunStart;
            public int RunEnd;
        }

        // ---------------------------------------------------------------
        // CREATE WEB CLIPS — SC-85 clips across the wall web between the
        // end zones: in rows, inside a u/v box, or inside a raked envelope
        // ---------------------------------------------------------------
        private IReadOnlyList<ElementId> PlaceWallWebClips(RebarDefinition bar, RebarBarType bType, Wall wallHost,
                                          Ctx ctx,
                                          Dictionary<string, RebarShape> shapes,
                                          double cv,
                                          XYZ axisDir, XYZ thickDir,
                                          double axisLen, double thickness,
                                          XYZ p0Axis)
        {
            var st = new WebClipState
            {
                P0Axis = p0Axis,
                AxisDir = axisDir,
                Shapes = shapes,
                ThickDir = thickDir,
                BType = bType,
                WallHost = wallHost,
                Bar = bar,
                Thickness = thickness,
                Cv = cv,
            };

            // The default pitch is 0.65 ft, about 200 mm. It is used both along the wall and
            // between rows.
            double spacing = bar.Spacing > 0 ? bar.Spacing * MM2FT : 0.65;
            double beLenFt = bar.WallBeLengthMm > 0 ? bar.WallBeLengthMm * MM2FT : 0;
            // The web runs between the two boundary elements. Without a boundary-element length,
            // it runs between the covers at both ends.
            st.WebStartFt = beLenFt > 0 ? beLenFt : cv;
            double webEndFt = axisLen - st.WebStartFt;
            double webLenFt = Math.Max(0.1, webEndFt - st.WebStartFt);
            double clearHeightFt = Math.Max(0.1, ctx.Max.Z - ctx.Min.Z - 2.0 * cv);
            // Columns are counted by rounding up, and the pitch is then spread over the whole web.
            // The first and last columns therefore land on the web ends. Example: a 6000 mm web at
            // 200 mm gives 30 columns at about 206.9 mm.
            int nAlong = Math.Max(1, (int)Math.Ceiling(webLenFt / spacing));
            // The row count comes from integer division of bar.Count by the column count, with at
            // least one row. With 30 columns, a count of 90 gives 3 rows, and 100 also gives 3.
            int nRows = Math.Max(1, Math.Max(1, bar.Count) / nAlong);
            st.PitchHFt = nAlong > 1 ? webLenFt / (nAlong - 1) : 0;
            st.ClipBarDiaMm = (int)bar.Diameter > 0 ? (int)bar.Diameter : 10;
            double diaFt = st.ClipBarDiaMm * MM2FT;
            // The leg length uses the same rule as the boundary-element cross-ties.
            double legFt = Math.Max(10.0 * st.ClipBarDiaMm, 75.0) * MM2FT;
            st.ClipSpanFt = Math.Max(0.1, thickness - 2.0 * cv - diaFt);
            st.ClipThickOffStart = -(thickness / 2.0) + cv + diaFt / 2.0;
            st.Placed = new List<ElementId>();
            // Starting half a leg below cover centres the first row's legs on the cover line.
            double zStart = ctx.Min.Z + cv - legFt / 2.0;
            st.ClipThickCorrFt = null;
            st.PriSoffit = bar.WallSoffitV0Mm.HasValue && bar.WallSoffitV1Mm.HasValue;
            st.PriTop = bar.WallTopV0Mm.HasValue && bar.WallTopV1Mm.HasValue;

            // Raked envelope: clips grouped into sets per run of columns inside it.
            if (st.PriSoffit || st.PriTop)
            {
                var env = new RakedEnvelope
                {
                    LengthMm = axisLen / MM2FT,
                    UStartMm = bar.WallUStartMm ?? double.NegativeInfinity,
                    UEndMm = bar.WallUEndMm ?? double.PositiveInfinity,
                    VBottomMm = bar.WallVBottomMm ?? double.NegativeInfinity,
                    VTopMm = bar.WallVTopMm ?? double.PositiveInfinity,
                    Kept = 0,
                    Sets = 0,
                };
                int nRowsPri = Math.Max(nRows, (int)Math.Floor(clearHeightFt / spacing) + 2);
                int dropped = 0;
                var run = new ClipRun();
                for (int row = 0; row < nRowsPri; row++)
                {
                    run.ZOriginFt = zStart + row * spacing;
                    if (run.ZOriginFt + legFt > ctx.Max.Z - cv) break;
                    // The envelope test uses the middle of the legs, not the origin.
                    double midZ = run.ZOriginFt + legFt / 2.0;
                    run.RunStart = -1;
                    run.RunEnd = -1;
                    for (int col = 0; col < nAlong; col++)
                    {
                        double alongFt = st.WebStartFt + col * st.PitchHFt;
                        // Consecutive inside columns extend the open run. An outside column counts
                        // as dropped and flushes whatever run was open.
                        if (IsInsideRakedEnvelope(alongFt, midZ, st, env))
                        {
                            if (run.RunStart < 0) run.RunStart = col;
                            run.RunEnd = col;
                        }
                        else
                        {
                            dropped++;
                            FlushWebClipRun(st, env, run);
                        }
                    }
                    // This final flush closes a run that reaches the last column of the row. The
                    // same ClipRun object is reused for every row.
                    FlushWebClipRun(st, env, run);
                }
                Logger.Info($"PlaceWallWebClips: {MarkOf(bar)} raked-envelope PRIORITY (set-grouped) — " +
                            $"kept {env.Kept} clip(s) in {env.Sets} set(s), dropped {dropped} " +
                            $"(soffit={st.PriSoffit}, top={st.PriTop}).");
                return st.Placed;
            }

            // Box limited by u/v bounds: one set per row over the columns inside the box.
            if (bar.WallUStartMm.HasValue || bar.WallVBottomMm.HasValue)
            {
                // In this mode u and v are converted to feet, and open sides become infinities.
                double uStartFt = bar.WallUStartMm.HasValue ? bar.WallUStartMm.Value * MM2FT : double.NegativeInfinity;
                double uEndFt = bar.WallUEndMm.HasValue ? bar.WallUEndMm.Value * MM2FT : double.PositiveInfinity;
                double vBottomFt = bar.WallVBottomMm.HasValue ? bar.WallVBottomMm.Value * MM2FT : double.NegativeInfinity;
                double vTopFt = bar.WallVTopMm.HasValue ? bar.WallVTopMm.Value * MM2FT : double.PositiveInfinity;
                // This mode allows one row more than floor(clear height / pitch). Rows outside the
                // v bounds are skipped rather than ending the loop.
                int nBoxRows = Math.Max(1, (int)Math.Floor(clearHeightFt / spacing) + 1);
                int firstCol, lastCol;
                if (st.PitchHFt > MIN_L)
                {
                    // Columns are mapped to the u range with a 1e-06 tolerance, so a column
                    // exactly on a bound is kept. Example: web start 600 mm, pitch 200 mm and u
                    // from 1000 to 2100 mm give columns 2 to 7, which is 6 columns.
                    firstCol = Math.Max(0, (int)Math.Ceiling((uStartFt - st.WebStartFt) / st.PitchHFt - 1e-06));
                    lastCol = Math.Min(nAlong - 1, (int)Math.Floor((uEndFt - st.WebStartFt) / st.PitchHFt + 1e-06));
                }
                else
                {
                    // When the pitch is too small to divide, the single column at WebStartFt is
                    // used only if it lies within the u range.
                    firstCol = 0;
                    lastCol = st.WebStartFt >= uStartFt - 1e-06 && st.WebStartFt <= uEndFt + 1e-06 ? 0 : -1;
                }
                if (lastCol < firstCol)
                {
                    Logger.Info("PlaceWallWebClips: " + MarkOf(bar) + " box has no columns — skipped");
                    return st.Placed;
                }

                int nCols = lastCol - firstCol + 1;
                double firstAlongFt = st.WebStartFt + firstCol * st.PitchHFt;
                for (int row = 0; row < nBoxRows; row++)
                {
                    // Each row is centred on rowZ. Unlike the plain mode, the legs straddle this
                    // height instead of starting from zStart.
                    double rowZ = ctx.Min.Z + cv + row * spacing;
                    if (rowZ < vBottomFt - 1e-06 || rowZ > vTopFt + 1e-06) continue;
                    double zOrigin = rowZ - legFt / 2.0;
                    if (zOrigin + legFt > ctx.Max.Z - cv) continue;

                    Rebar first = CreateWebClip(firstAlongFt, zOrigin, st);
                    // If the first clip of a row cannot be created, the whole row is skipped,
                    // since the set is built from that clip.
                    if (first == null) continue;
                    Tag(first, bar);
                    st.Placed.Add(first.Id);

                    bool asSet = true;
                    if (nCols > 1 && st.PitchHFt > MIN_L)
                    {
                        try
                        {
                            RebarShapeDrivenAccessor acc = first.GetShapeDrivenAccessor();
                            // The set must grow in +axisDir from the first column. Bars go on the
                            // shape's normal side only when that normal points along axisDir, and
                            // on the opposite side otherwise.
                            bool barsOnNormalSide = acc.Normal.DotProduct(axisDir) >= 0;
                            acc.SetLayoutAsNumberWithSpacing(nCols, st.PitchHFt, barsOnNormalSide, true, true);
                        }
                        catch (Exception ex)
                        {
                            asSet = false;
                            Logger.Warn("PlaceWallWebClips box set layout failed (" + MarkOf(bar) + "): " + ex.Message);
                        }
                    }
                    // If the set layout fails, the first clip stays as a single bar. The remaining
                    // columns of the row are then created as separate clips.
                    if (!asSet)
                    {
                        for (int col = firstCol + 1; col <= lastCol; col++)
                        {
                            Rebar clip = CreateWebClip(st.WebStartFt + col * st.PitchHFt, zOrigin, st);
                            if (clip != null)
                            {
                                Tag(clip, bar);
                                st.Placed.Add(clip.Id);
                            }
                        }
                    }
                }
                Logger.Info($"PlaceWallWebClips: {MarkOf(bar)} box u[{bar.WallUStartMm}..{bar.WallUEndMm}] " +
                            $"v[{bar.WallVBottomMm}..{bar.WallVTopMm}] placed {st.Placed.Count} " +
                            $"({nCols} cols/row as sets)");
                return st.Placed;
            }

            // Plain rows over the whole web: one set per row.
            st.LmmClip = axisLen / MM2FT;
            for (int row = 0; row < nRows; row++)
            {
                double zOrigin = zStart + row * spacing;
                // Rows whose legs would pass the top cover end the loop, so fewer than nRows rows
                // can be placed.
                if (zOrigin + legFt > ctx.Max.Z - cv) break;

                Rebar first = CreateWebClip(st.WebStartFt, zOrigin, st);
                if (first == null)
                {
                    // The warning is given only for the first row. Later failed rows are skipped
                    // without a message.
                    if (row == 0)
                        Logger.Warn($"WC {MarkOf(bar)}: SC-85 placement failed at first position " +
                                    $"(zOrigin={zOrigin * 304.8:F0}mm)");
                    continue;
                }
                Tag(first, bar);
                st.Placed.Add(first.Id);

                bool asSet = true;
                // This is the same set-or-fallback step as the box mode, but it spans every column
                // of the web.
                if (nAlong > 1 && st.PitchHFt > MIN_L)
                {
                    try
                    {
                        RebarShapeDrivenAccessor acc = first.GetShapeDrivenAccessor();
                        bool barsOnNormalSide = acc.Normal.DotProduct(axisDir) >= 0;
                        acc.SetLayoutAsNumberWithSpacing(nAlong, st.PitchHFt, barsOnNormalSide, true, true);
                    }
                    catch (Exception ex)
                    {
                        asSet = false;
                        Logger.Warn("PlaceWallWebClips set layout failed (" + MarkOf(bar) + "): " + ex.Message);
                    }
                }
                if (!asSet)
                {
                    for (int col = 1; col < nAlong; col++)
                    {
                        Rebar clip = CreateWebClip(st.WebStartFt + col * st.PitchHFt, zOrigin, st);
                        if (clip != null)
                        {
                            Tag(clip, bar);
                            st.Placed.Add(clip.Id);
                        }
                    }
                }
            }
            Logger.Info($"PlaceWallWebClips: {MarkOf(bar)} placed {st.Placed.Count} elements " +
                        $"({nRows} rows × {nAlong} along as sets)");
            return st.Placed;
        }

        // Largest starter foot (ft) that stays inside the foundation's plan
        // footprint, measured across the wall from the bar position.
        private double MaxStarterFootFt(Element fdn, XYZ centreOnAxis, XYZ thickDir, double lateralOffFt, double coverFt)
        {
            // A missing foundation, or one without a bounding box, gives infinity, so the caller
            // does no clamping.
            if (fdn == null) return double.PositiveInfinity;
            BoundingBoxXYZ bbox = fdn.get_BoundingBox(null);
            if (bbox == null) return double.PositiveInfinity;

            double maxReach = 0;
            XYZ min = bbox.Min;
            XYZ max = bbox.Max;
            // The bounding box is aligned to the world axes. All four of its bottom plan corners
            // are tested, so a skewed wall still finds its widest reach.
            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    var corner = new XYZ(ix == 0 ? min.X : max.X, iy == 0 ? min.Y : max.Y, min.Z);
                    // Each corner is projected across the wall from the run centre. The sign is
                    // flipped for a negative offset, so the reach is measured on the side the foot
                    // points to. A zero offset measures toward +thickDir.
                    double reach = (corner - centreOnAxis).DotProduct(thickDir) * (lateralOffFt < 0 ? -1.0 : 1.0);
                    if (reach > maxReach) maxReach = reach;
                }
            }
            // The foot starts at the bar, which lies the offset's distance from the axis, and must
            // stay one cover inside the edge. Example: a 500 mm reach, 50 mm cover and 60 mm
            // offset give 390 mm. The result is never negative.
            return Math.Max(0, maxReach - coverFt - Math.Abs(lateralOffFt));
        }

        // ---------------------------------------------------------------
        // CREATE WEB STARTER — SC-37 L-bars standing on the foundation, foot
        // pointing outward; the foot is clamped to the footing width
        // ---------------------------------------------------------------
        private IReadOnlyList<ElementId> PlaceWallWebStarter(RebarDefinition bar, RebarBarType bType, Wall wallHost,
                                          Ctx ctx,
                                          Dictionary<string, RebarShape> shapes,
                                          double cv,
                                          XYZ axisDir, XYZ thickDir,
                                          double axisLen, double thickness,
                                          XYZ p0Axis, bool isFace1)
        {
            RebarShape sh37;
            int nStarters = Math.Max(1, bar.Count);
            // The foot defaults to 400 mm and the upstand to 600 mm.
            double footMm = bar.A > 0 ? bar.A : 400;
            double upMm = bar.B > 0 ? bar.B : 600;
            double footFt = footMm * MM2FT;
            double upFt = upMm * MM2FT;
            double faceOff = thickness / 2.0 - cv;
            // A bar mark starting with "V-START-CENTRE" puts the starter on the wall axis.
            // Otherwise the bar goes on the face chosen by isFace1.
            bool isCentre = (bar.BarMark ?? "").StartsWith("V-START-CENTRE");
            // Face starters are pulled inward by the link diameter plus 5 mm, so they sit inside
            // the links.
            double linkAllowance = !isCentre && bar.LinkDiaMm > 0 ? (bar.LinkDiaMm + 5) * MM2FT : 0;
            faceOff -= linkAllowance;
            double signedOff = isCentre ? 0 : isFace1 ? -faceOff : faceOff;
            // The foot points away from the axis toward the starter's own face. A centre starter
            // points toward +thickDir.
            XYZ outwardDir = isCentre ? thickDir : Math.Sign(signedOff) * thickDir;

            double beLenFt = bar.WallBeLengthMm > 0 ? bar.WallBeLengthMm * MM2FT : 0;
            double startFt = beLenFt > 0 ? beLenFt : cv;
            double endFt = axisLen - startFt;
            // Explicit u bounds replace the web range only when both are given.
            if (bar.WallUStartMm.HasValue && bar.WallUEndMm.HasValue)
            {
                startFt = bar.WallUStartMm.Value * MM2FT;
                endFt = bar.WallUEndMm.Value * MM2FT;
            }
            double runFt = Math.Max(0.1, endFt - startFt);
            // Starters are spread over the full run, both ends included. Example: 3000 mm with 16
            // starters gives a 200 mm pitch.
            double pitchFt = nStarters > 1 ? runFt / (nStarters - 1) : 0;

            shapes.TryGetValue("37", out sh37);
            Element fdn = FindFoundationBelowWall(wallHost);
            // The foot cover is the wall cover but at least 40 mm.
            double footCoverFt = Math.Max(cv, 40.0 * MM2FT);
            XYZ runCentre = p0Axis + axisDir * (0.5 * (startFt + endFt));
            double maxFootFt = MaxStarterFootFt(fdn, runCentre, thickDir, signedOff, footCoverFt);
            Logger.Info($"PlaceWallWebStarter: {MarkOf(bar)} foot-clamp check — foot={footMm:F0}mm, " +
                        $"maxFoot={(double.IsInfinity(maxFootFt) ? -1.0 : maxFootFt / MM2FT):F0}mm, " +
                        $"fdn={(fdn != null ? "found" : "NONE")}.");
            // Clamping also writes the new foot into bar.A. It recomputes bar.CuttingLength as
            // foot plus upstand, rounded up to 25 mm. Example: 320 + 600 = 920 gives 925. The row
            // therefore changes for code that reads it later.
            if (footFt > maxFootFt + 1e-06)
            {
                double clampedMm = Math.Max(0, maxFootFt) / MM2FT;
                Logger.Info($"PlaceWallWebStarter: {MarkOf(bar)} foot clamped {footMm:F0}→{clampedMm:F0}mm.");
                if (clampedMm < 75)
                {
                    Logger.Warn($"PlaceWallWebStarter: {MarkOf(bar)} clamped foot {clampedMm:F0}mm < 75mm — " +
                                $"strip footing too narrow for full starter foot anchorage.");
                }
                footFt = Math.Max(0, maxFootFt);
                footMm = clampedMm;
                bar.A = clampedMm;
                bar.CuttingLength = Math.Ceiling((clampedMm + (bar.B > 0 ? bar.B : upMm)) / 25.0) * 25.0;
            }

            var placed = new List<ElementId>();
            double wallBottomZ = bar.WallVBottomMm.HasValue ? bar.WallVBottomMm.Value * MM2FT : ctx.Min.Z;
            double steppedSoffitFt = SteppedStarterSegmentSoffitFt(fdn, bar);
            // The base is lowered by a drop worked out from the foundation. The upstand grows by
            // the same amount, so the top of the bar stays where it was.
            double footDropFt = WallStarterFootDropFt(fdn, wallBottomZ, bar.WallVBottomMm.HasValue, steppedSoffitFt);
            double baseZ = wallBottomZ - footDropFt;
            upFt = upFt + footDropFt;
            // The starters are hosted in the foundation when one is found, otherwise in the wall.
            Element host = fdn != null ? fdn : wallHost;

            // This local function builds one starter at a given along-axis position, with its
            // corner at baseZ on the chosen face.
            Rebar CreateWebStarter(double alongFt)
            {
                XYZ onFace = p0Axis + axisDir * alongFt + thickDir * signedOff;
                XYZ corner = new XYZ(onFace.X, onFace.Y, baseZ);
                Rebar starter = null;
                if (sh37 != null)
                {
                    try
                    {
                        // The SC-37 shape is laid with its first direction up and its second
                        // outward, then scaled to the upstand and foot. A failure deletes the
                        // partial bar.
                        starter = Rebar.CreateFromRebarShape(_doc, sh37, bType, host, corner, XYZ.BasisZ, outwardDir);
                        if (starter != null)
                            starter.GetShapeDrivenAccessor().ScaleToBox(corner, XYZ.BasisZ * upFt, outwardDir * footFt);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("PlaceWallWebStarter SC-37 (" + MarkOf(bar) + "): " + ex.Message);
                        if (starter != null) { try { _doc.Delete(starter.Id); } catch { } }
                        starter = null;
                    }
                }
                if (starter == null)
                {
                    // When SC-37 is missing or fails, an L of two lines is built instead: foot end
                    // to corner, then corner to top.
                    XYZ footEnd = corner + outwardDir * footFt;
                    XYZ topEnd = corner + XYZ.BasisZ * upFt;
                    starter = MakeBar(host, bType, null, new List<Curve>
                    {
                        Line.CreateBound(footEnd, corner),
                        Line.CreateBound(corner, topEnd),
                    }, axisDir);
                }
                return starter;
            }

            Rebar firstBar = CreateWebStarter(startFt);
            // If the first starter fails, nothing else is placed and an empty list is returned.
            if (firstBar != null)
            {
                Tag(firstBar, bar);
                placed.Add(firstBar.Id);
                bool asSet = true;
                // The same set-or-fallback pattern as the web clips is used here. The set grows in
                // +axisDir from startFt, with the side picked by the sign of the normal against
                // axisDir.
                if (nStarters > 1 && pitchFt > MIN_L)
                {
                    try
                    {
                        RebarShapeDrivenAccessor acc = firstBar.GetShapeDrivenAccessor();
                        bool barsOnNormalSide = acc.Normal.DotProduct(axisDir) >= 0;
                        acc.SetLayoutAsNumberWithSpacing(nStarters, pitchFt, barsOnNormalSide, true, true);
                    }
                    catch (Exception ex)
                    {
                        asSet = false;
                        Logger.Warn("PlaceWallWebStarter set layout failed (" + MarkOf(bar) + "): " + ex.Message);
                    }
                }
                if (!asSet)
                {
                    for (int k = 1; k < nStarters; k++)
                    {
                        Rebar next = CreateWebStarter(startFt + k * pitchFt);
                        if (next != null)
                        {
                            Tag(next, bar);
                            placed.Add(next.Id);
                        }
                    }
                }
            }

            Logger.Info($"PlaceWallWebStarter: {MarkOf(bar)} placed {placed.Count} as set " +
                        $"(nStarters={nStarters}, face={(isFace1 ? "F1" : "F2")}, foot outward)");
            return placed;
        }
    }
}
