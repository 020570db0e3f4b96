/*
 * Places reinforcement for wall boundary elements and wall webs in a Revit model, as part of the
 * partial RebarCreator class. Each placer receives the wall's local frame: an origin on the axis,
 * a unit axis direction, a thickness direction, the wall length and the thickness. It works out
 * positions in feet, creates Rebar elements through shape-driven or free-form creation, tags each
 * one and returns the new element ids. Where it can, it turns the first bar into a set with
 * SetLayoutAsNumberWithSpacing, and it creates copies one by one only when that fails. Web clips
 * share a WebClipState struct passed by ref to helper methods and run in one of three modes: raked
 * envelope, capture box or whole web. MaxStarterFootFt measures how far a foundation's bounding
 * box reaches across the wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using RebarModel = RenvaRix.Core.Models.RebarDefinition;
namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        /// <summary>
        /// Places the vertical bars of one boundary element, at the left or right end given by
        /// isLeftEnd, on both wall faces. Each face gets perEnd bars spaced along the axis. The bar
        /// form follows ShapeCode: "41" is built from three curves, "37" comes from the dictionary
        /// shape with a hook, and anything else, or any failure, becomes a straight bar. Each face
        /// returns one id when the set layout succeeds, and otherwise one id per bar.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceWallBeVertical(RebarModel bar, RebarBarType bType,
            Wall wallHost, Ctx ctx,
            Dictionary<string, RebarShape> shapes, double cv,
            XYZ axisDir, XYZ thickDir, double axisLen, double thickness,
            XYZ p0Axis, bool isLeftEnd)
        {
            // Boundary element length along the wall: explicit value, else 30 % of the wall capped by 2 × thickness / 1.97 ft.
            double beLenFt = bar.WallBeLengthMm > 0
                ? bar.WallBeLengthMm * MM2FT
                : Math.Min(axisLen * 0.30, Math.Max(2 * thickness, 1.97));
            // Link diameter is LinkDiaMm when given; otherwise it is 0.625 × the diameter cast to
            // int, capped at 10 mm, and then 5 mm is added. Example: a 12 mm bar gives 7.5 + 5 =
            // 12.5 mm; a 20 mm bar gives 10 + 5 = 15 mm.
            double linkDiaFt = ((bar.LinkDiaMm > 0 ? bar.LinkDiaMm : Math.Min((int)bar.Diameter * 0.625, 10)) + 5) * MM2FT;

            // At least 4 bars in total, so the split below leaves at least 2 per face.
            int totalCount = Math.Max(4, bar.Count);

            // Each face gets half of the total count, spread over the boundary element length.
            int perEnd = Math.Max(2, totalCount / 2);
            // The end margin is the cover alone; the link diameter is added separately in
            // firstOffsetFt.
            double endMarginFt = cv;                                   // from concrete cover
            // Room for bar centres inside the boundary element, after cover plus link at both
            // ends, never below 0.1 ft. Example: beLen 2.0, cv 0.13, link 0.05 gives 2.0 − 0.36 =
            // 1.64 ft.
            double usableLenFt = Math.Max(0.1, beLenFt - 2 * (cv + linkDiaFt));
            // Bars span the usable length end to end. Example: perEnd 3 over 1.64 ft gives 0.82 ft
            // spacing.
            double spacingFtAlongAxis = perEnd > 1 ? usableLenFt / (perEnd - 1) : 0;

            // Position of BE block along axis: LEFT = cover + link, RIGHT = L - (cover + link + usable)
            double firstOffsetFt = endMarginFt + linkDiaFt;
            // At the right end the block is shifted so its last bar sits cover plus link in from
            // axisLen.
            double firstFtAlongAxis = isLeftEnd ? firstOffsetFt : axisLen - firstOffsetFt - usableLenFt;

            // Default height: from the context's minimum Z plus cover, up A mm, or 3450 mm when A
            // is not set.
            double zBottomFt = ctx.Min.Z + cv;
            double zTopFt = zBottomFt + (bar.A > 0 ? bar.A : 3450) * MM2FT;
            // Heights from the capture box when both limits are set.
            if (bar.WallVBottomMm.HasValue && bar.WallVTopMm.HasValue)
            {
                // Capture-box limits are read as absolute Z values in mm, not as offsets from
                // ctx.Min.Z.
                zBottomFt = bar.WallVBottomMm.Value * MM2FT;
                zTopFt = bar.WallVTopMm.Value * MM2FT;
            }
            // Clamp zTop to wall top + small overhang
            try
            {
                // A null box or any exception leaves zTopFt unchanged.
                var wallBbox = wallHost.get_BoundingBox(null);
                if (wallBbox != null)
                {
                    // Allows the bars to stand up to 0.5 ft above the wall's bounding box.
                    double maxZFt = wallBbox.Max.Z + 0.5;
                    if (zTopFt > maxZFt) { zTopFt = maxZFt; }
                }
            }
            catch { }

            // shape can stay null here; only the "37" branch needs it, and MakeBar receives it as
            // it is.
            string code = bar.ShapeCode ?? "41";
            shapes.TryGetValue(code, out var shape);

            var result = new List<ElementId>();
            // Face 0 lies on the negative thickDir side and face 1 on the positive side.
            for (int face = 0; face < 2; face++)
            {
                bool firstFace = face == 0;
                // Bars sit a cover plus one link diameter in from each face.
                double faceOffsetFt = thickness / 2 - cv;
                // Example: thickness 0.66, cv 0.13, link 0.05 gives faceOffset 0.20, so yOff is
                // −0.15 for face 0 and +0.15 for face 1.
                double yOff = firstFace ? -(faceOffsetFt - linkDiaFt) : faceOffsetFt - linkDiaFt;
                bool layoutApplied = false;
                for (int i = 0; i < perEnd; i++)
                {
                    // Once the set has been laid out, the remaining iterations for this face would
                    // only add duplicates.
                    if (layoutApplied) break;     // SetLayoutAsNumberWithSpacing placed all copies
                    double posFt = firstFtAlongAxis + i * spacingFtAlongAxis;
                    // pBody keeps p0Axis's Z; only its X and Y are reused for pBottom and pTop.
                    XYZ pBody = p0Axis + axisDir * posFt + thickDir * yOff;
                    XYZ pBottom = new XYZ(pBody.X, pBody.Y, zBottomFt);
                    XYZ pTop = new XYZ(pBody.X, pBody.Y, zTopFt);

                    Autodesk.Revit.DB.Structure.Rebar rb = null;

                    // The SC-41 path does not depend on the dictionary lookup, so it runs even
                    // when "41" is missing from shapes.
                    if (code == "41")
                    {
                        // SC-41 via CreateFromCurves: vertical leg, cranked leg toward the wall centre, vertical leg.
                        try
                        {
                            // Points from the bar's face toward the wall centre: a negative yOff
                            // gives +thickDir. If yOff is 0, Math.Sign gives 0 and cTerm becomes a
                            // zero vector.
                            XYZ cTerm = (-Math.Sign(yOff)) * thickDir;

                            // Leg lengths in mm use defaults A 3000, B 184, C 400 and D 130 when
                            // the values are not set.
                            double legFt = (bar.A > 0 ? bar.A : 3000.0) * MM2FT;
                            double bMm = bar.B > 0 ? bar.B : 184.0;
                            double dMm = bar.D > 0 ? bar.D : 130.0;
                            double yFt = (bar.C > 0 ? bar.C : 400.0) * MM2FT;
                            // Treats B as the sloped crank length and D as its sideways offset, so
                            // the vertical rise is √(B² − D²). With the defaults, √(184² − 130²) ≈
                            // 130.2 mm. Max(0, …) keeps the root real when D exceeds B, which
                            // makes the crank flat.
                            double xFt = Math.Sqrt(Math.Max(0, bMm * bMm - dMm * dMm)) * MM2FT;
                            double dFt = dMm * MM2FT;

                            // The bar is built up from pBottom by its own leg lengths, so zTopFt
                            // does not limit SC-41.
                            XYZ pStart = pBottom;
                            XYZ pLegTop = pStart + XYZ.BasisZ * legFt;
                            XYZ pCrank = pLegTop + XYZ.BasisZ * xFt + cTerm * dFt;
                            XYZ pEnd = pCrank + XYZ.BasisZ * yFt;

                            // The plane normal must be perpendicular to both the vertical legs and
                            // the crank offset. BasisY is used when cTerm is zero and the cross
                            // product vanishes.
                            XYZ normal41 = cTerm.CrossProduct(XYZ.BasisZ);
                            if (normal41.GetLength() < 1e-3) normal41 = XYZ.BasisY;
                            else normal41 = normal41.Normalize();

                            var pts41 = new List<Curve>
                            {
                                Line.CreateBound(pStart, pLegTop),
                                Line.CreateBound(pLegTop, pCrank),
                                Line.CreateBound(pCrank, pEnd),
                            };

                            rb = MakeBarFreeForm(wallHost, bType, pts41, normal41,
                                "41", shapes);

                            // A generated shape named "Rebar Shape..." is renamed to 41 (or 41-n when taken).
                            if (rb != null)
                            {
                                try
                                {
                                    // Only shapes whose name starts with "Rebar Shape" are
                                    // touched, so a shape that already has a proper name keeps it.
                                    // A failure anywhere in this check is logged, and the bar
                                    // already created is kept.
                                    ElementId shapeId41 = rb.GetShapeId();
                                    RebarShape shapeEl41 = _doc.GetElement(shapeId41) as RebarShape;
                                    if (shapeEl41 != null && shapeEl41.Name.StartsWith("Rebar Shape"))
                                    {
                                        bool renamed = false;
                                        try { shapeEl41.Name = "41"; renamed = true; } catch { }
                                        if (!renamed)
                                        {
                                            // Tries 41-1 through 41-199 and stops at the first
                                            // name that is accepted; if every attempt throws, the
                                            // name stays as it was.
                                            for (int n41 = 1; n41 < 200; n41++)
                                            {
                                                try { shapeEl41.Name = $"41-{n41}"; break; }
                                                catch { }
                                            }
                                        }
                                    }
                                }
                                catch (Exception exRen) { Logger.Warn($"SC-41 BE-V shape check ({MarkOf(bar)}): {exRen.Message}"); }
                            }
                        }
                        catch (Exception exCreate)
                        {
                            // Any creation error clears rb so the straight-bar fallback below
                            // still places a bar.
                            Logger.Warn($"PlaceWallBeVertical SC-41 curve-based ({MarkOf(bar)}): {exCreate.Message}");
                            rb = null;
                        }
                    }
                    else if (shape != null && code == "37")
                    {
                        // SC-37 from the top of the vertical leg, hook toward the wall centre.
                        try
                        {
                            // Same inward direction as in SC-41, used as the hook direction.
                            XYZ cTerm = (-Math.Sign(yOff)) * thickDir;
                            XYZ anchor = pTop;                   // top of vertical leg
                            XYZ normal = XYZ.BasisZ.Negate();    // SC-37 bends downward from top
                            XYZ hookDir = cTerm;
                            // The shape is anchored at the top of the bar. Its x vector points
                            // down and its y vector points toward the wall centre.
                            rb = Rebar.CreateFromRebarShape(_doc, shape, bType, wallHost, anchor, normal, hookDir);
                            if (rb != null)
                            {
                                // Scales the shape into a box that is the full vertical height
                                // down from the anchor and B mm wide toward the centre (200 mm
                                // when B is not set).
                                double hxFt = (bar.B > 0 ? bar.B : 200) * MM2FT;
                                double yLenFt = zTopFt - zBottomFt;
                                rb.GetShapeDrivenAccessor().ScaleToBox(
                                    anchor, normal * yLenFt, hookDir * hxFt);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn($"PlaceWallBeVertical SC-37 ({MarkOf(bar)}): {ex.Message}");
                            rb = null;
                        }
                    }

                    // Reached for codes other than 41 and 37, when "37" is missing from the
                    // dictionary, or when either shaped attempt failed.
                    if (rb == null) // fall back to straight bar if shape creation failed
                    {
                        rb = MakeBar(wallHost, bType, shape, new List<Curve> { Line.CreateBound(pBottom, pTop) }, axisDir);
                    }
                    if (rb != null)
                    {
                        // Every bar that exists is tagged and returned, including a bar whose set
                        // layout later fails.
                        Tag(rb, bar);
                        result.Add(rb.Id);
                        // The first bar is laid out as a set covering the whole column.
                        if (i == 0 && perEnd > 1 && spacingFtAlongAxis > MIN_L)
                        {
                            try
                            {
                                // The set grows on the side the shape's normal points to, so the
                                // flag is true when that normal faces +axisDir. Bars then run from
                                // the first position toward the higher axis positions, which is
                                // where the later positions lie. The layout is only tried when the
                                // spacing exceeds MIN_L.
                                RebarShapeDrivenAccessor acc = rb.GetShapeDrivenAccessor();
                                bool arrangement = acc.Normal.DotProduct(axisDir) >= 0;
                                acc.SetLayoutAsNumberWithSpacing(perEnd, spacingFtAlongAxis, arrangement, true, true);
                                layoutApplied = true;
                            }
                            catch (Exception exLay)
                            {
                                // layoutApplied stays false, so the loop goes on and creates the
                                // remaining bars one by one.
                                Logger.Warn($"PlaceWallBeVertical set layout failed ({MarkOf(bar)}): {exLay.Message}");
                            }
                        }
                    }
                }
            }
            // With sets, the count is the number of elements per face, not the number of bars.
            Logger.Info($"PlaceWallBeVertical: {MarkOf(bar)} placed {result.Count} at {(isLeftEnd ? "LEFT" : "RIGHT")} end (set per face where possible)");

            return result;
        }

        /// <summary>
        /// Places one boundary-element link at one end of the wall. It is a shape-driven bar, "60"
        /// by default, scaled to A along the axis and B across the thickness, then laid out as a
        /// set stacked up the wall height. It returns an empty array when no shape is available or
        /// creation fails, and a single id otherwise.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceWallBeLink(RebarModel bar, RebarBarType bType,
            Wall wallHost, Ctx ctx,
            Dictionary<string, RebarShape> shapes, double cv,
            XYZ axisDir, XYZ thickDir, double axisLen, double thickness,
            XYZ p0Axis, bool isLeftEnd)
        {
            // One shape-driven link, laid out as a set of bars stacked up the wall height.
            double aFt = (bar.A > 0 ? bar.A : 430) * MM2FT;       // long leg along wall
            // B = leg across the thickness. Default fills the thickness span.
            double bFt = bar.B > 0 ? bar.B * MM2FT
                : Math.Max(0.1, thickness - 2 * cv);
            // StartOffsetMm moves the link away from its own wall end: to the right at the left
            // end and to the left at the right end.
            double startOffFt = bar.StartOffsetMm * MM2FT;
            // Example at the right end: axisLen 10, cv 0.13, A 1.41, offset 0 gives 10 − 0.13 −
            // 1.41 = 8.46 ft.
            double alongStart = isLeftEnd
                ? cv + startOffFt                       // left end: starts at cv from the left end
                : axisLen - cv - aFt - startOffFt;      // right end: ends at cv from the right end
            // The link starts at cover in from the negative thickDir face and spans toward the
            // positive face.
            double yOff = -(thickness / 2) + cv;      // inner face
            // Bottom is the capture-box value as an absolute Z, or else the context's minimum plus
            // cover.
            double zBotFt = bar.WallVBottomMm.HasValue
                ? bar.WallVBottomMm.Value * MM2FT
                : ctx.Min.Z + cv;
            // The final term replaces p0Axis's Z with zBotFt.
            XYZ pathAnchor = p0Axis + axisDir * alongStart + thickDir * yOff
                           + new XYZ(0, 0, zBotFt - p0Axis.Z);

            string code = bar.ShapeCode ?? "60";
            shapes.TryGetValue(code, out var shape);
            // Falls back only when the requested code is not already "60". If "60" is missing too,
            // shape stays null and the method returns empty.
            if (shape == null && code != "60")
            {
                Logger.Warn($"PlaceWallBeLink: shape '{code}' not found, falling back to '60'");
                shapes.TryGetValue("60", out shape);
                code = "60";
            }

            Autodesk.Revit.DB.Structure.Rebar rb = null;
            if (shape != null)
            {
                try
                {
                    // Origin is the bottom inner corner, with the x vector along the axis and the
                    // y vector across the thickness, matching the ScaleToBox box that follows.
                    rb = Rebar.CreateFromRebarShape(_doc, shape, bType, wallHost,
                        pathAnchor, axisDir, thickDir);
                    if (rb != null)
                    {
                        rb.GetShapeDrivenAccessor().ScaleToBox(pathAnchor, axisDir * aFt, thickDir * bFt);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"PlaceWallBeLink SC-{code} ({MarkOf(bar)}): {ex.Message}");
                    rb = null;
                }
            }
            if (rb == null)
                return System.Array.Empty<ElementId>();

            // Default vertical pitch is 0.49 ft, about 149 mm.
            double spacingFt = bar.Spacing > 0 ? bar.Spacing * MM2FT : 0.49;
            int distN = Math.Max(1, bar.Count);
            // Constrain the count so the set fits within the wall height.
            double zTop = bar.WallVTopMm.HasValue ? bar.WallVTopMm.Value * MM2FT : ctx.Max.Z - cv;
            double availFt = Math.Max(0.001, zTop - zBotFt);
            // Shrink distN if geometry doesn't fit at requested spacing
            while (distN > 1 && (distN - 1) * spacingFt > availFt + 0.001) distN--;
            // No try block here, so a layout exception leaves this method after the bar was
            // already created and is not tagged.
            rb.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(distN, spacingFt, /*arrangement*/ true, /*movable*/ true, true);
            Tag(rb, bar);
            Logger.Info($"PlaceWallBeLink: {MarkOf(bar)} SC-{code} placed 1 distribution of {distN} at {(isLeftEnd ? "LEFT" : "RIGHT")} end");
            return new[] { rb.Id };
        }

        /// <summary>
        /// BE XT (cross-tie) in a boundary element.
        /// Count = number of cross-ties, Spacing = vertical spacing between them.
        /// Each cross-tie is one SC-85 shape spanning the wall thickness at the BE middle.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceWallBeCrossTie(RebarModel bar, RebarBarType bType,
            Wall wallHost, Ctx ctx,
            Dictionary<string, RebarShape> shapes, double cv,
            XYZ axisDir, XYZ thickDir, double axisLen, double thickness,
            XYZ p0Axis, bool isLeftEnd)
        {
            // At least one cross-tie is attempted.
            int xtCount = Math.Max(1, bar.Count);
            // 0.3280839895… ft equals 100 mm at 304.8 mm per foot.
            double xtSpacingFt = bar.Spacing > 0 ? bar.Spacing * MM2FT : 0.32808398950131235; // 100 mm

            // Vertical band of repeats.
            double zBotFt = bar.WallVBottomMm.HasValue
                ? bar.WallVBottomMm.Value * MM2FT - cv
                : ctx.Min.Z;
            // Cover is subtracted from a capture-box bottom because the loop adds it back. As a
            // result, the first tie lands exactly on the box bottom, or at cover above ctx.Min.Z
            // when no box is set.
            double zTopFt = bar.WallVTopMm.HasValue ? bar.WallVTopMm.Value * MM2FT : ctx.Max.Z;

            // Along axis: centre of the boundary element.
            double beLenFt = bar.WallBeLengthMm > 0 ? bar.WallBeLengthMm * MM2FT
                : Math.Min(axisLen * 0.3, Math.Max(2 * thickness, 1.97));
            // Example: a left-end boundary element of 1.97 ft has its centre at 0.985 ft from the
            // wall start.
            double beCentreAlongFt = isLeftEnd ? beLenFt / 2 : axisLen - beLenFt / 2;

            // The diameter is cast to int, with 10 mm used when it is zero or less.
            double cDiaMm = (int)bar.Diameter > 0 ? (int)bar.Diameter : 10; // bar diameter
            double cDiaFt = cDiaMm * MM2FT;
            // Hook leg is 10 diameters but at least 75 mm: 10 mm gives 100 mm, and 6 mm gives 75
            // mm.
            double hookLenFt = Math.Max(10.0 * cDiaMm, 75.0) * MM2FT;
            // Centre-to-centre span between the two faces inside the cover.
            double spanFt = Math.Max(0.1, thickness - 2 * cv - cDiaFt);      // across the thickness
            double thickOffStart = -(thickness / 2) + cv + cDiaFt / 2;        // from the inner face
            double cLegFt = hookLenFt;
            double legSign = -1.0;
            // The origin sits half a leg past the centre and the legs point back along −axis, so
            // the tie covers [centre − c/2, centre + c/2] and is centred on the boundary element.
            double bodyAxisPos = beCentreAlongFt + cLegFt / 2;

            var placed = new List<ElementId>();
            // Each cross-tie is its own element; no set layout is used here.
            for (int i = 0; i < xtCount; i++)
            {
                // Stops at the first tie that would rise above zTop less cover, so fewer than
                // xtCount may be placed.
                double zFt = zBotFt + cv + i * xtSpacingFt;
                if (zFt > zTopFt - cv) break; // out of the BE band — stop

                RebarShape sh85;
                shapes.TryGetValue("85", out sh85);
                Autodesk.Revit.DB.Structure.Rebar rb = null;
                if (sh85 != null)
                {
                    try
                    {
                        XYZ pAxis = p0Axis + axisDir * bodyAxisPos;
                        XYZ origin = new XYZ(pAxis.X, pAxis.Y, zFt) + thickDir * thickOffStart;
                        XYZ legDir = axisDir * legSign;
                        // The x vector runs across the thickness and the y vector along −axis,
                        // matching the ScaleToBox box.
                        rb = Autodesk.Revit.DB.Structure.Rebar.CreateFromRebarShape(
                            _doc, sh85, bType, wallHost, origin, thickDir, legDir);
                        if (rb != null)
                        {
                            rb.GetShapeDrivenAccessor().ScaleToBox(origin, thickDir * spanFt, legDir * cLegFt);
                            // Only the first tie is measured. The log compares its bounding-box
                            // midpoint along the axis, in mm, with the boundary-element centre.
                            if (i == 0)
                            {
                                try
                                {
                                    BoundingBoxXYZ tmp85 = rb.get_BoundingBox(null);
                                    if (tmp85 != null)
                                    {
                                        double min85Along = (tmp85.Min - p0Axis).DotProduct(axisDir) * 304.8;
                                        double max85Along = (tmp85.Max - p0Axis).DotProduct(axisDir) * 304.8;
                                        double minAlong85 = Math.Min(min85Along, max85Along);
                                        double maxAlong85 = Math.Max(min85Along, max85Along);
                                        Logger.Info(string.Concat(
                                            "  BE-XT diag ",
                                            isLeftEnd ? "LEFT" : "RIGHT",
                                            ": ",
                                            string.Format("beCentreAlongFt={0:F0}mm, ", beCentreAlongFt * 304.8),
                                            string.Format("bodyAxisPos={0:F0}mm, ", bodyAxisPos * 304.8),
                                            string.Format("cLegFt={0:F0}mm, ", cLegFt * 304.8),
                                            string.Format("placed bbox along=[{0:F0}, {1:F0}]mm, ", minAlong85, maxAlong85),
                                            string.Format("midpoint={0:F0}mm ", (minAlong85 + maxAlong85) / 2),
                                            string.Format("(target C-mid={0:F0}mm)", beCentreAlongFt * 304.8)));
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Warnings are logged only at the first position; later failures are
                        // skipped without a message.
                        if (i == 0)
                            Logger.Warn($"BE-XT CreateFromRebarShape('85') failed ({MarkOf(bar)}): {ex.Message}");
                        rb = null;
                    }
                }
                if (rb == null)
                {
                    if (i == 0)
                        Logger.Warn($"PlaceWallBeCrossTie {MarkOf(bar)}: SC-85 placement failed " + string.Format("at first position (zClip={0:F0}mm)", zFt * 304.8));
                }
                else
                {
                    Tag(rb, bar);
                    placed.Add(rb.Id);
                }
            }
            // Logs both the number placed and xtCount, so a band that is too short or a failed
            // shape shows up as a shortfall.
            Logger.Info($"PlaceWallBeCrossTie: {MarkOf(bar)} placed {placed.Count} cross-ties at {(isLeftEnd ? "LEFT" : "RIGHT")} BE middle (expected {xtCount})");
            return placed;
        }

        /// <summary>
        /// Wall web clips: SC-85 clips across the wall thickness, repeated along the web
        /// and up the wall height. With soffit/top lines set the clips are kept inside the
        /// raked envelope; with a capture box they are limited to the box; otherwise they
        /// fill the web row by row.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceWallWebClips(RebarModel bar, RebarBarType bType,
            Wall wallHost, Ctx ctx,
            Dictionary<string, RebarShape> shapes, double cv,
            XYZ axisDir, XYZ thickDir, double axisLen, double thickness,
            XYZ p0Axis)
        {
            // All clip parameters travel in s, and helpers receive it by ref. Because WebClipState
            // is a struct, changes made by a helper persist only through that ref.
            WebClipState s = default;
            WebClipRun run = default;
            s.P0Axis = p0Axis;
            s.AxisDir = axisDir;
            s.Shapes = shapes;
            s.ThickDir = thickDir;
            s.BType = bType;
            s.WallHost = wallHost;
            s.Bar = bar;
            s.Thickness = thickness;
            s.Cv = cv;

            // One spacing serves two purposes: it sets the column count along the web and the
            // vertical pitch between rows. The default is 0.65 ft.
            double spacingFt = s.Bar.Spacing > 0 ? s.Bar.Spacing * MM2FT : 0.65;
            double beLenFt = s.Bar.WallBeLengthMm > 0 ? s.Bar.WallBeLengthMm * MM2FT : 0;
            // The web starts after the boundary-element length when one is given, otherwise after
            // the cover, and it ends the same distance from the far end.
            s.WebStartFt = beLenFt > 0 ? beLenFt : s.Cv;
            double webEndFt = axisLen - s.WebStartFt;
            double webLenFt = Math.Max(0.1, webEndFt - s.WebStartFt);
            double maxHeightFt = Math.Max(0.1, ctx.Max.Z - ctx.Min.Z - 2 * s.Cv);

            // Example: web length 8 ft at 0.65 ft spacing gives ceil(12.3) = 13 columns.
            int nAlong = Math.Max(1, (int)Math.Ceiling(webLenFt / spacingFt));
            // Rows are the requested count divided among the columns, at least 1. Example: Count
            // 40 with 13 columns gives 3 rows.
            int nRows = Math.Max(1, Math.Max(1, s.Bar.Count) / nAlong);
            // The pitch stretches so the first and last columns land on the web ends. Example: 8 /
            // 12 ≈ 0.667 ft.
            s.PitchHFt = nAlong > 1 ? webLenFt / (nAlong - 1) : 0;

            s.ClipBarDiaMm = (int)s.Bar.Diameter > 0 ? (int)s.Bar.Diameter : 10;
            double clipDiaFt = s.ClipBarDiaMm * MM2FT;
            double hookLenFt = Math.Max(10.0 * s.ClipBarDiaMm, 75.0) * MM2FT;
            s.ClipSpanFt = Math.Max(0.1, s.Thickness - 2 * s.Cv - clipDiaFt);
            s.ClipThickOffStart = -(s.Thickness / 2) + s.Cv + clipDiaFt / 2;
            s.Placed = new List<ElementId>();
            // Starting half a hook below min + cover puts row 0's clip midpoint at ctx.Min.Z +
            // cover.
            double zFirstOriginFt = ctx.Min.Z + s.Cv - hookLenFt / 2;
            s.ClipThickCorrFt = null;

            // Each line counts only when both of its end values are set.
            s.PriSoffit = s.Bar.WallSoffitV0Mm.HasValue && s.Bar.WallSoffitV1Mm.HasValue;
            s.PriTop = s.Bar.WallTopV0Mm.HasValue && s.Bar.WallTopV1Mm.HasValue;

            WebClipEnvelope env;
            // Raked mode takes priority over the capture box and returns without reaching it.
            if (s.PriSoffit || s.PriTop)
            {
                // Raked envelope: clips are grouped into runs of consecutive kept columns.
                env.LengthMm = axisLen / MM2FT;
                // Missing limits become infinities so they do not constrain the envelope test.
                env.UStartMm = s.Bar.WallUStartMm ?? double.NegativeInfinity;
                env.UEndMm = s.Bar.WallUEndMm ?? double.PositiveInfinity;
                env.VBottomMm = s.Bar.WallVBottomMm ?? double.NegativeInfinity;
                env.VTopMm = s.Bar.WallVTopMm ?? double.PositiveInfinity;
                // Enough rows to cover the full height plus 2. Example: 10 ft at 0.65 ft gives 15
                // + 2 = 17. The height check below ends the loop earlier.
                int rowsPri = Math.Max(nRows, (int)Math.Floor(maxHeightFt / spacingFt) + 2);
                env.Kept = 0;
                int dropped = 0;
                env.Sets = 0;
                for (int row = 0; row < rowsPri; row++)
                {
                    run.ZOriginFt = zFirstOriginFt + row * spacingFt;
                    // Rows rise with each iteration, so the first row whose hook would pass the
                    // top less cover ends the loop.
                    if (run.ZOriginFt + hookLenFt > ctx.Max.Z - s.Cv) break;
                    double zMidFt = run.ZOriginFt + hookLenFt / 2;
                    // −1 means no run is open in this row yet.
                    run.RunStart = -1;
                    run.RunEnd = -1;
                    for (int col = 0; col < nAlong; col++)
                    {
                        double uFt = s.WebStartFt + col * s.PitchHFt;
                        // Each column is tested at the vertical midpoint of its clip.
                        if (IsInsideRakedEnvelope(uFt, zMidFt, ref s, ref env))
                        {
                            if (run.RunStart < 0) run.RunStart = col;
                            run.RunEnd = col;
                        }
                        else
                        {
                            dropped++;
                            // A dropped column closes any open run by handing it to FlushClipRun.
                            FlushClipRun(ref s, ref env, ref run);
                        }
                    }
                    // Closes the run still open at the end of the row.
                    FlushClipRun(ref s, ref env, ref run);
                }
                Logger.Info("PlaceWallWebClips: " + MarkOf(s.Bar) + " raked-envelope PRIORITY (set-grouped) — "
                    + string.Format("kept {0} clip(s) in {1} set(s), dropped {2} ", env.Kept, env.Sets, dropped)
                    + string.Format("(soffit={0}, top={1}).", s.PriSoffit, s.PriTop));
                // Kept and Sets are read back from env for the log, and the ids come from
                // s.Placed.
                return s.Placed;
            }

            // The box mode starts when a U start or a V bottom is given; other missing limits
            // become infinities.
            if (s.Bar.WallUStartMm.HasValue || s.Bar.WallVBottomMm.HasValue)
            {
                // Capture box: only the columns and rows inside the box, each row as one set.
                double uStartFt = s.Bar.WallUStartMm.HasValue ? s.Bar.WallUStartMm.Value * MM2FT : double.NegativeInfinity;
                double uEndFt = s.Bar.WallUEndMm.HasValue ? s.Bar.WallUEndMm.Value * MM2FT : double.PositiveInfinity;
                double vBottomFt = s.Bar.WallVBottomMm.HasValue ? s.Bar.WallVBottomMm.Value * MM2FT : double.NegativeInfinity;
                double vTopFt = s.Bar.WallVTopMm.HasValue ? s.Bar.WallVTopMm.Value * MM2FT : double.PositiveInfinity;
                // Rows at full pitch from cover up, floor + 1. The row checks below skip rows
                // outside the box.
                int rowsBox = Math.Max(1, (int)Math.Floor(maxHeightFt / spacingFt) + 1);
                int colFirst, colLast;
                if (s.PitchHFt > MIN_L)
                {
                    // The 1e-6 tolerance keeps columns that lie exactly on a box edge. Example:
                    // web start 1, pitch 0.667, box u 3 to 5 gives (2 / 0.667 = 3) to (4 / 0.667 =
                    // 6), so columns 3 to 6.
                    colFirst = (int)Math.Max(0, Math.Ceiling((uStartFt - s.WebStartFt) / s.PitchHFt - 1e-06));
                    colLast = (int)Math.Min(nAlong - 1, Math.Floor((uEndFt - s.WebStartFt) / s.PitchHFt + 1e-06));
                }
                else
                {
                    colFirst = 0;
                    // With no usable pitch there is a single column at the web start, kept only
                    // when it lies inside the u range.
                    colLast = s.WebStartFt >= uStartFt - 1e-06 && s.WebStartFt <= uEndFt + 1e-06 ? 0 : -1;
                }
                if (colLast < colFirst)
                {
                    Logger.Info("PlaceWallWebClips: " + MarkOf(s.Bar) + " box has no columns — skipped");
                    return s.Placed;
                }
                int colsPerRow = colLast - colFirst + 1;
                double uFirstFt = s.WebStartFt + colFirst * s.PitchHFt;
                for (int row = 0; row < rowsBox; row++)
                {
                    // Rows outside the v range are skipped with continue, because later rows may
                    // still fall inside.
                    double zMidFt = ctx.Min.Z + s.Cv + row * spacingFt;
                    if (zMidFt < vBottomFt - 1e-06 || zMidFt > vTopFt + 1e-06) continue;
                    double zOriginFt = zMidFt - hookLenFt / 2;
                    if (zOriginFt + hookLenFt > ctx.Max.Z - s.Cv) continue;

                    // The clip at the box's first column is the base of the row's set.
                    Autodesk.Revit.DB.Structure.Rebar rb = PlaceWebClip(uFirstFt, zOriginFt, ref s);
                    if (rb == null) continue;
                    Tag(rb, s.Bar);
                    s.Placed.Add(rb.Id);
                    // Starts true so a single-column row never takes the one-by-one fallback.
                    bool setApplied = true;
                    if (colsPerRow > 1 && s.PitchHFt > MIN_L)
                    {
                        try
                        {
                            RebarShapeDrivenAccessor acc = rb.GetShapeDrivenAccessor();
                            bool arrangement = acc.Normal.DotProduct(s.AxisDir) >= 0;
                            acc.SetLayoutAsNumberWithSpacing(colsPerRow, s.PitchHFt, arrangement, true, true);
                        }
                        catch (Exception ex)
                        {
                            setApplied = false;
                            Logger.Warn("PlaceWallWebClips box set layout failed (" + MarkOf(s.Bar) + "): " + ex.Message);
                        }
                    }
                    if (!setApplied)
                    {
                        // The fallback places the remaining columns of the row one by one.
                        for (int col = colFirst + 1; col <= colLast; col++)
                        {
                            Autodesk.Revit.DB.Structure.Rebar extra = PlaceWebClip(s.WebStartFt + col * s.PitchHFt, zOriginFt, ref s);
                            if (extra != null)
                            {
                                Tag(extra, s.Bar);
                                s.Placed.Add(extra.Id);
                            }
                        }
                    }
                }
                Logger.Info(string.Format("PlaceWallWebClips: {0} box u[{1}..{2}] ", MarkOf(s.Bar), s.Bar.WallUStartMm, s.Bar.WallUEndMm)
                    + string.Format("v[{0}..{1}] placed {2} ", s.Bar.WallVBottomMm, s.Bar.WallVTopMm, s.Placed.Count)
                    + string.Format("({0} cols/row as sets)", colsPerRow));
                return s.Placed;
            }

            // Whole web: one set per row along the wall.
            s.LengthMmClip = axisLen / MM2FT;
            // Uses nRows from Count, not the full height, so rows end once Count / nAlong rows are
            // placed or the top is reached.
            for (int row = 0; row < nRows; row++)
            {
                double zOriginFt = zFirstOriginFt + row * spacingFt;
                // Ends the loop when a clip's hook would pass the top less cover.
                if (zOriginFt + hookLenFt > ctx.Max.Z - s.Cv) break;

                Autodesk.Revit.DB.Structure.Rebar rb = PlaceWebClip(s.WebStartFt, zOriginFt, ref s);
                if (rb == null)
                {
                    // Only the first row's failure is logged; the loop then tries the next row.
                    if (row == 0)
                        Logger.Warn("WC " + MarkOf(s.Bar) + ": SC-85 placement failed at first position " + string.Format("(zOrigin={0:F0}mm)", zOriginFt * 304.8));
                    continue;
                }
                Tag(rb, s.Bar);
                s.Placed.Add(rb.Id);
                bool layoutApplied = true;
                // Each row becomes one set of nAlong clips starting at the web start.
                if (nAlong > 1 && s.PitchHFt > MIN_L)
                {
                    try
                    {
                        RebarShapeDrivenAccessor acc = rb.GetShapeDrivenAccessor();
                        bool arrangement = acc.Normal.DotProduct(s.AxisDir) >= 0;
                        acc.SetLayoutAsNumberWithSpacing(nAlong, s.PitchHFt, arrangement, true, true);
                    }
                    catch (Exception exLay)
                    {
                        layoutApplied = false;
                        Logger.Warn("PlaceWallWebClips set layout failed (" + MarkOf(s.Bar) + "): " + exLay.Message);
                    }
                }
                if (!layoutApplied)
                {
                    // On a layout failure the remaining columns are created one by one.
                    for (int col = 1; col < nAlong; col++)
                    {
                        Autodesk.Revit.DB.Structure.Rebar extra = PlaceWebClip(s.WebStartFt + col * s.PitchHFt, zOriginFt, ref s);
                        if (extra != null)
                        {
                            Tag(extra, s.Bar);
                            s.Placed.Add(extra.Id);
                        }
                    }
                }
            }
            Logger.Info(string.Format("PlaceWallWebClips: {0} placed {1} elements ", MarkOf(s.Bar), s.Placed.Count)
                + string.Format("({0} rows × {1} along as sets)", nRows, nAlong));
            return s.Placed;
        }

        /// <summary>
        /// Largest reach of the foundation footprint across the wall thickness, less cover
        /// and the bar's lateral offset; unbounded when there is no foundation.
        /// </summary>
        private double MaxStarterFootFt(Element fdn, XYZ centreOnAxis, XYZ thickDir, double lateralOffFt, double coverFt)
        {
            // With no foundation or no bounding box, the reach is not limited.
            if (fdn == null)
                return double.PositiveInfinity;
            BoundingBoxXYZ bbox = fdn.get_BoundingBox(null);
            if (bbox == null)
                return double.PositiveInfinity;

            // Projects the four bottom corners of the box onto thickDir from the centre and keeps
            // the largest distance. The result is reduced by the cover and the absolute lateral
            // offset and floored at 0. Example: reach 1.5, cover 0.25, offset 0.2 gives 1.05 ft.
            double maxReachFt = 0;
            XYZ min = bbox.Min;
            XYZ max = bbox.Max;
            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    XYZ corner = new XYZ(ix == 0 ? min.X : max.X, iy == 0 ? min.Y : max.Y, min.Z);
                    double reachFt = Math.Abs((corner - centreOnAxis).DotProduct(thickDir));
                    if (reachFt > maxReachFt) maxReachFt = reachFt;
                }
            }
            return Math.Max(0, maxReachFt - coverFt - Math.Abs(lateralOffFt));
        }

        /// <summary>
        /// Shared context for web-clip placement. The frame, host, bar data and clip geometry are
        /// filled in by PlaceWallWebClips, and Placed collects the ids. A helper's changes persist
        /// only when the struct is passed by ref.
        /// </summary>
        private struct WebClipState
        {
            public XYZ P0Axis;
            public XYZ AxisDir;
            public XYZ ThickDir;
            public Dictionary<string, RebarShape> Shapes;
            public RebarBarType BType;
            public Wall WallHost;
            public RebarModel Bar;
            public double Thickness;
            public double Cv;
            public double WebStartFt;
            public double PitchHFt;
            public double ClipBarDiaMm;
            public double ClipSpanFt;
            public double ClipThickOffStart;
            public List<ElementId> Placed;
            /// <summary>
            /// Starts as null for each call to PlaceWallWebClips.
            /// </summary>
            public double? ClipThickCorrFt;
            public bool PriSoffit;
            public bool PriTop;
            /// <summary>
            /// Set only in whole-web mode, as the wall length converted back to mm.
            /// </summary>
            public double LengthMmClip;
        }

        /// <summary>
        /// Raked-mode limits in mm, with infinities where no limit is set, plus Kept and Sets
        /// counters that are reported after the rows are processed.
        /// </summary>
        private struct WebClipEnvelope
        {
            public double LengthMm;
            public double UStartMm;
            public double UEndMm;
            public double VBottomMm;
            public double VTopMm;
            public int Kept;
            public int Sets;
        }

        /// <summary>
        /// The current row's origin Z and the first and last column indices of the open run of kept
        /// columns; −1 means no run is open.
        /// </summary>
        private struct WebClipRun
        {
            public double ZOriginFt;
            public int RunStart;
            public int RunEnd;
        }
    }
}
