using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Linq;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;

namespace RenvaRix.Revit.Creation
{
    // ----------------------------------------------------------------
    // RebarCreator — parametric per-row placement helpers
    //   Helix + wall variants.
    // ----------------------------------------------------------------
    public partial class RebarCreator
    {
        // ================================================================
        // GEOMETRY HELPERS
        // ================================================================
        private IList<Curve> BuildLong(
            RebarDefinition bar, XYZ s, XYZ sv, double lenFt,
            bool isTop, bool isRight)
        {
            XYZ e = s + sv * lenFt;
            // A zero or too-short length returns null rather than an empty list.
            if ((e - s).GetLength() < MIN_L) return null;

            var crv = new List<Curve>();

            switch (bar.ShapeCode)
            {
                // ------------------------------------------------------------
                // SC-37 CrankedStraightBar — body plus one crank leg at the
                // right or left end, turned down for top bars and up for
                // bottom bars.  Leg length = B (mm); without B, the crank
                // leg from BendRadiusRules.
                // ------------------------------------------------------------
                case "37":
                    {
                        // B is used only when positive. Zero or negative falls back to the leg
                        // length from the crank rule table for this diameter and grade.
                        double B_mm = (bar.B > 0)
                            ? bar.B
                            : BendRadiusRules.CrankLegMm((int)bar.Diameter, bar.Grade, "crank");
                        double h_ft  = B_mm * MM2FT;                 // crank leg

                        // Top bars crank downward and bottom bars upward, so both legs turn into
                        // the member.
                        XYZ crankDir = isTop ? (-XYZ.BasisZ) : XYZ.BasisZ;

                        if (isRight)
                        {
                            crv.Add(Line.CreateBound(s, e));                          // body
                            crv.Add(Line.CreateBound(e, e + crankDir * h_ft));        // crank leg
                        }
                        else
                        {
                            // On the left the body is drawn from e to s, so the chain stays
                            // end-to-start connected and the crank leg starts where the body ends.
                            crv.Add(Line.CreateBound(e, s));                          // body
                            crv.Add(Line.CreateBound(s, s + crankDir * h_ft));        // crank leg
                        }
                        break;
                    }
                // ------------------------------------------------------------
                // SC-55 Hairpin — body plus one 90° leg of length B at the
                // right or left end.
                // ------------------------------------------------------------
                case "55":
                    {
                        double B_mm = (bar.B > 0)
                            ? bar.B
                            : BendRadiusRules.CrankLegMm((int)bar.Diameter, bar.Grade, "90hook");
                        double h = B_mm * MM2FT;
                        XYZ hookDir = isTop ? (-XYZ.BasisZ) : XYZ.BasisZ;
                        if (isRight)
                        {
                            crv.Add(Line.CreateBound(s,   e));           // body
                            crv.Add(Line.CreateBound(e,   e + hookDir*h));    // 90°
                        }
                        else
                        {
                            crv.Add(Line.CreateBound(e,   s));
                            crv.Add(Line.CreateBound(s,   s + hookDir*h));
                        }
                        break;
                    }
                // ------------------------------------------------------------
                // SC-38 BentUpBar — leg at both ends
                // ------------------------------------------------------------
                case "38":
                    {
                        double B_mm = (bar.B > 0)
                            ? bar.B
                            : BendRadiusRules.CrankLegMm((int)bar.Diameter, bar.Grade, "bentup");
                        double B = B_mm * MM2FT;
                        XYZ bcDir  = isTop ? (-XYZ.BasisZ) : XYZ.BasisZ;
                        XYZ mid    = s + bcDir * B;
                        XYZ midEnd = e + bcDir * B;
                        // The first leg is drawn toward s, so the three lines form one connected
                        // chain: leg, body, leg.
                        crv.Add(Line.CreateBound(mid,   s));
                        crv.Add(Line.CreateBound(s,     e));
                        crv.Add(Line.CreateBound(e,     midEnd));
                        break;
                    }
                // ------------------------------------------------------------
                // Any other shape code — one straight segment, no bend
                // ------------------------------------------------------------
                default:
                    crv.Add(Line.CreateBound(s, e));
                    break;
            }
            return crv;
        }

        // ================================================================
        // HELIX PLACEMENT (SC-86)
        // ================================================================
        // One SC-86 spiral per piece, centred on the host bounding box in
        // plan.  Each piece is created at its base corner, scaled to the
        // helix diameter and Z extent (ScaleToBoxFor3D where available),
        // then given Height, Pitch and zero finishing turns.
        private IReadOnlyList<ElementId> PlaceHelix(
            RebarDefinition bar, RebarBarType bType, Element host,
            Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
        {
            var created = new List<ElementId>();
            // A missing or null SC-86 shape yields an empty list; the BBS row itself is
            // unaffected.
            if (!shapes.TryGetValue("86", out var shape) || shape == null)
            {
                Logger.Warn($"  Helix SC-86 placement skipped — " +
                            "template has no shape named '86'.  BBS entry " +
                            "recorded but no geometry placed.");
                return created;
            }

            // ---- column wide footprint ----
            double cxWide  = (ctx.Min.X + ctx.Max.X) * 0.5;
            double cyWide  = (ctx.Min.Y + ctx.Max.Y) * 0.5;

            // ---- helix dims from BBS row (mm) ------------
            double helixDiamFt   = bar.A * MM2FT;                 // Col. A
            double helixRadiusFt = helixDiamFt * 0.5;
            double pitchFt       = bar.B * MM2FT;                 // Col. B — helix pitch
            // The base of the first piece is the host bottom plus cover plus the row's start
            // offset.
            double liftFt        = ctx.Min.Z + cv + bar.StartOffsetMm * MM2FT;
            double zExtFt        = bar.D * MM2FT;                 // Col. D — spiral Z height
            double strideFt      = bar.E * MM2FT;                 // Col. E — stagger between stacked pieces

            // ---- guard against degenerate geometry -----------------------
            int count = Math.Max(1, bar.Count);
            // Any of these guards returns an empty list before anything is created. A pitch below
            // 1e-3 ft is about 0.3 mm.
            if (zExtFt < MIN_L || pitchFt < 1e-3 || helixRadiusFt < MIN_L)
            {
                Logger.Warn($"  Helix {bar.BarMark}: degenerate geometry " +
                            $"(Zextent={bar.D:F0}mm, pitch={bar.B:F0}mm, " +
                            $"radius={bar.A*0.5:F0}mm) — skipped.");
                return created;
            }

            Logger.Info(
                $"  Helix {bar.BarMark} ×{count}: " +
                $"centre=({cxWide*304.8:F0},{cyWide*304.8:F0}), " +
                $"helix ø={bar.A:F0}mm, pitch={bar.B:F0}mm, " +
                $"each piece Z extent={bar.D:F0}mm, stride={bar.E:F0}mm, " +
                $"base Z above lift={bar.StartOffsetMm:F0}mm.");

            XYZ dirVec   = XYZ.BasisX;

            for (int k = 0; k < count; k++)
            {
                // Pieces stack by stride E, not by height D. Example: with E = 1000 mm, piece k =
                // 2 starts 2000 mm above the lift. E = 0 puts every piece at the same Z.
                double baseZFt = liftFt + k * strideFt;

                // The shape is placed by its box corner, so the origin is the plan centre minus
                // the radius in X and Y. Example: A = 600 mm puts the corner 300 mm below and left
                // of the box centre.
                var origin = new XYZ(cxWide - helixRadiusFt,
                                     cyWide - helixRadiusFt,
                                     baseZFt);
                XYZ offsetDir = XYZ.BasisY;

                Rebar spiral = null;
                try
                {
                    spiral = Rebar.CreateFromRebarShape(
                        _doc, shape, bType, host,
                        origin,                // base corner of the helix box
                        dirVec,                // x direction (1, 0, 0)
                        offsetDir);            // y direction (0, 1, 0)
                }
                catch (Exception ex)
                {
                    Logger.Warn(
                        $"    Piece {k+1}/{count} ({bar.BarMark}): " +
                        $"Rebar.CreateFromRebarShape failed: " +
                        $"{ex.GetType().Name}: {ex.Message}");
                    // A failed piece is skipped, not retried. The summary then reports fewer
                    // placed than count.
                    continue;
                }

                if (spiral == null)
                {
                    Logger.Warn(
                        $"    Piece {k+1}/{count} ({bar.BarMark}): " +
                        $"Rebar.CreateFromRebarShape returned null.");
                    continue;
                }

                // Scale the spiral to the helix box via the shape-driven
                // accessor's ScaleToBoxFor3D method, if available.
                bool scaleApplied = false;
                try
                {
                    var acc = spiral.GetShapeDrivenAccessor();
                    // The method is looked up by reflection with an exact four-parameter signature
                    // (XYZ, XYZ, XYZ, double). A null result is not an error: it leaves
                    // scaleApplied false, so the Rebar-level lookup below is tried next.
                    var mi  = acc.GetType().GetMethod(
                        "ScaleToBoxFor3D",
                        new Type[] { typeof(XYZ), typeof(XYZ), typeof(XYZ), typeof(double) });
                    if (mi != null)
                    {
                        mi.Invoke(acc, new object[] {
                            origin,
                            dirVec * helixDiamFt,
                            offsetDir * helixDiamFt,
                            zExtFt });
                        scaleApplied = true;
                    }
                }
                catch (Exception exBox)
                {
                    Logger.Warn(
                        $"    Piece {k+1}/{count}: " +
                        $"ScaleToBoxFor3D failed via accessor: " +
                        $"{exBox.GetType().Name}: {exBox.Message}. " +
                        $"Trying Rebar.ScaleToBoxFor3D fallback.");
                }

                // Fallback: the same method on the Rebar itself.  If both
                // fail, the spiral still exists with Height etc. set below.
                if (!scaleApplied)
                {
                    try
                    {
                        var mi = spiral.GetType().GetMethod(
                            "ScaleToBoxFor3D",
                            new Type[] { typeof(XYZ), typeof(XYZ), typeof(XYZ), typeof(double) });
                        if (mi != null)
                        {
                            mi.Invoke(spiral, new object[] {
                                origin,
                                dirVec * helixDiamFt,
                                offsetDir * helixDiamFt,
                                zExtFt });
                            scaleApplied = true;
                        }
                    }
                    catch (Exception exBox2)
                    {
                        Logger.Warn(
                            $"    Piece {k+1}/{count}: " +
                            $"ScaleToBoxFor3D fallback also failed: " +
                            $"{exBox2.GetType().Name}: {exBox2.Message}");
                    }
                }

                // Set the helix height + pitch from the BBS row.
                SetSpiralProp(spiral, "Height",              zExtFt);
                SetSpiralProp(spiral, "Pitch",               pitchFt);
                // Zero finishing turns goes through the int branch of SetSpiralProp when the
                // property is int-typed. A missing property only logs a warning; it does not stop
                // the piece from being placed.
                SetSpiralProp(spiral, "BaseFinishingTurns",  0);   // close the base circle
                SetSpiralProp(spiral, "TopFinishingTurns",   0);   // close the top circle

                // Mark each piece as <BarMark>.<n>; a failed write is ignored.
                try
                {
                    // The mark is 1-based, so the first piece of "H1" becomes "H1.1".
                    var p = spiral.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    if (p != null && !p.IsReadOnly)
                        p.Set($"{bar.BarMark}.{k + 1}");
                }
                catch { }

                created.Add(spiral.Id);
                Logger.Info(
                    $"    Piece {k+1}/{count} ({bar.BarMark}) placed at " +
                    $"Z={baseZFt*304.8:F0}mm, height={bar.D:F0}mm.");
            }

            // ---- summary log --------------------------------------------
            Logger.Info(
                $"  Helix {bar.BarMark}: " +
                $"{created.Count}/{count} pieces placed.");
            return created;
        }

        // Set a numeric property on a helix bar, first on the shape-driven
        // accessor, then on the Rebar itself.  Integer-typed properties
        // (turns) get the value cast to int; others get the double.
        private static void SetSpiralProp(Rebar rebar, string propName, double value)
        {
            // The value starts as a boxed double. A property typed int receives the value
            // truncated toward zero, so 2.7 turns becomes 2; other property types receive the
            // double unchanged.
            object typed = value; // Height/Pitch default to double

            // 1) Try the shape-driven accessor property with the right type
            try
            {
                var acc = rebar.GetShapeDrivenAccessor();
                var pi  = acc.GetType().GetProperty(propName);
                if (pi != null && pi.CanWrite)
                {
                    Type t = pi.PropertyType;
                    if (t == typeof(int))
                        typed = (int)value;
                    else if (t == typeof(double))
                        typed = value;
                    // Other types are left as the double.
                    pi.SetValue(acc, typed);
                    return;
                }
            }
            catch { /* fall through */ }

            // 2) Try the same property directly on Rebar
            try
            {
                var pi = rebar.GetType().GetProperty(propName);
                if (pi != null && pi.CanWrite)
                {
                    Type t = pi.PropertyType;
                    if (t == typeof(int))
                        typed = (int)value;
                    else if (t == typeof(double))
                        typed = value;
                    pi.SetValue(rebar, typed);
                    return;
                }
            }
            catch { /* fall through */ }

            // 3) Neither found — warn only.
            Logger.Warn($"    SetSpiralProp('{propName}'): property not found " +
                        $"on accessor or Rebar — value not applied.");
        }

        // ================================================================
        // PlaceWallVertical ─ DISPATCHER for every wall rebar type
        // ================================================================
        // Explicit WallSeg U/V coordinates      → PlaceWallSegment; otherwise
        // by BarMark:
        //   V1, V2, V-CENTRE, V-INS, V-OUT       → PlaceWallWebVertical
        //   *-RAKE                               → PlaceWallRakingHoriz
        //   H1, H2, H-CENTRE, H-INS, H-OUT       → PlaceWallWebLacer
        //   BE-V-L/R                             → PlaceWallBeVertical
        //   BE-ST-L/R, -IL with -L- / -R-        → PlaceWallBeLink
        //   BE-XT-L/R                            → PlaceWallBeCrossTie
        //   WC                                   → PlaceWallWebClips
        //   V-START-F1/F2, V-START-CENTRE,
        //   V-START-INSIDE/OUTSIDE               → PlaceWallWebStarter
        //   BE-START-L/R                         → PlaceWallBeStarter
        private IReadOnlyList<ElementId> PlaceWallVertical(
            RebarDefinition bar, RebarBarType bType,
            Wall wallHost, Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
        {
            // A null mark becomes empty, so it matches no prefix and ends in the unknown-mark
            // warning.
            string mark = bar.BarMark   ?? "";
            string sc   = bar.ShapeCode  ?? "20";
            string zone = bar.Zone       ?? "";
            Logger.Info($"PlaceWallVertical: Mark={mark} SC={sc} Zone={zone} Count={bar.Count} A={bar.A:F0} B={bar.B:F0}");

            // ---- Resolve wall axis frame once ----
            XYZ  axisDir, thickDir, p0Axis;
            double axisLen, thickness;
            if (!ResolveWallFrame(wallHost, ctx, out axisDir, out thickDir,
                                  out axisLen, out thickness, out p0Axis))
            {
                Logger.Warn($"PlaceWallVertical: could not resolve wall frame for " +
                            $"{wallHost.Id} — falling back to legacy PlaceVertical");
                // An unresolved frame returns an empty list, and no wall bar of any mark is placed
                // for this host.
                return Array.Empty<ElementId>();
            }

            // ---- Explicit wall-coordinate segment: WALL_SEG_U0/V0/U1/V1 ----
            // All 4 fields must be set; otherwise fall through to mark-based dispatch.
            if (bar.WallSegU0Mm.HasValue && bar.WallSegV0Mm.HasValue &&
                bar.WallSegU1Mm.HasValue && bar.WallSegV1Mm.HasValue)
            {
                return PlaceWallSegment(bar, bType, wallHost, shapes, cv,
                                        axisDir, thickDir, thickness, p0Axis);
            }

            // ---- V1 : Vertical bar Face 1 (V1S starters excluded) ----
            if (mark.StartsWith("V1") && !mark.StartsWith("V1S") && !mark.StartsWith("V-") &&
                !mark.StartsWith("V1-S"))
                return PlaceWallWebVertical(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis,
                                            isFace1: true);
            // ---- V2 : Vertical bar Face 2 (V2S starters excluded) ----
            if (mark.StartsWith("V2") && !mark.StartsWith("V2S"))
                return PlaceWallWebVertical(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis,
                                            isFace1: false);
            // ---- Rake bars ----
            if (mark.EndsWith("-RAKE"))
                return PlaceWallRakingHoriz(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis);

            // ---- H1 / H1S : Horizontal bar Face 1 ----
            if (mark.StartsWith("H1"))
                return PlaceWallWebLacer(bar, bType, wallHost, ctx, shapes, cv,
                                         axisDir, thickDir, axisLen, thickness, p0Axis,
                                         isFace1: true);
            // ---- H2 / H2S : Horizontal bar Face 2 ----
            if (mark.StartsWith("H2"))
                return PlaceWallWebLacer(bar, bType, wallHost, ctx, shapes, cv,
                                         axisDir, thickDir, axisLen, thickness, p0Axis,
                                         isFace1: false);

            // ---- Boundary element V-bars ----
            if (mark.StartsWith("BE-V-L"))
                return PlaceWallBeVertical(bar, bType, wallHost, ctx, shapes, cv,
                                           axisDir, thickDir, axisLen, thickness, p0Axis,
                                           isLeft: true);
            if (mark.StartsWith("BE-V-R"))
                return PlaceWallBeVertical(bar, bType, wallHost, ctx, shapes, cv,
                                           axisDir, thickDir, axisLen, thickness, p0Axis,
                                           isLeft: false);

            // ---- Boundary element links (BE-ST-L/R, -IL-*) ----
            if (mark.StartsWith("BE-ST-L") || (mark.Contains("-IL") && mark.Contains("-L-")))
                return PlaceWallBeLink(bar, bType, wallHost, ctx, shapes, cv,
                                       axisDir, thickDir, axisLen, thickness, p0Axis,
                                       isLeft: true);
            if (mark.StartsWith("BE-ST-R") || (mark.Contains("-IL") && mark.Contains("-R-")))
                return PlaceWallBeLink(bar, bType, wallHost, ctx, shapes, cv,
                                       axisDir, thickDir, axisLen, thickness, p0Axis,
                                       isLeft: false);

            // ---- BE-XT-L/R — boundary element cross-tie ----
            if (mark.StartsWith("BE-XT-L"))
                return PlaceWallBeCrossTie(bar, bType, wallHost, ctx, shapes, cv,
                                           axisDir, thickDir, axisLen, thickness, p0Axis,
                                           isLeft: true);
            if (mark.StartsWith("BE-XT-R"))
                return PlaceWallBeCrossTie(bar, bType, wallHost, ctx, shapes, cv,
                                           axisDir, thickDir, axisLen, thickness, p0Axis,
                                           isLeft: false);

            // ---- WC — wall-web containment clips ----
            if (mark.StartsWith("WC"))
                return PlaceWallWebClips(bar, bType, wallHost, ctx, shapes, cv,
                                         axisDir, thickDir, axisLen, thickness, p0Axis);

            // ---- V-START-F1/F2 — wall-web starter ----
            if (mark.StartsWith("V-START-F1"))
                return PlaceWallWebStarter(bar, bType, wallHost, ctx, shapes, cv,
                                           axisDir, thickDir, axisLen, thickness, p0Axis,
                                           isFace1: true);
            if (mark.StartsWith("V-START-F2"))
                return PlaceWallWebStarter(bar, bType, wallHost, ctx, shapes, cv,
                                           axisDir, thickDir, axisLen, thickness, p0Axis,
                                           isFace1: false);

            // ---- BE-START-L/R — boundary element U-start ----
            if (mark.StartsWith("BE-START-L"))
                return PlaceWallBeStarter(bar, bType, wallHost, ctx, shapes, cv,
                                          axisDir, thickDir, axisLen, thickness, p0Axis,
                                          isLeft: true);
            if (mark.StartsWith("BE-START-R"))
                return PlaceWallBeStarter(bar, bType, wallHost, ctx, shapes, cv,
                                          axisDir, thickDir, axisLen, thickness, p0Axis,
                                          isLeft: false);

            // ---- Wall-Column junction centre blocks ----
            if (mark.StartsWith("V-CENTRE"))
                return PlaceWallWebVertical(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis,
                                            isFace1: true);   // inside-centre face
            if (mark.StartsWith("H-CENTRE"))
                return PlaceWallWebLacer(bar, bType, wallHost, ctx, shapes, cv,
                                         axisDir, thickDir, axisLen, thickness, p0Axis,
                                         isFace1: true);
            // This test sits after V-START-F1/F2. A mark like "V-START-CENTRE" is not caught by
            // the "V-CENTRE" prefix test, since the prefixes differ.
            if (mark.StartsWith("V-START-CENTRE"))
                return PlaceWallWebStarter(bar, bType, wallHost, ctx, shapes, cv,
                                           axisDir, thickDir, axisLen, thickness, p0Axis,
                                           isFace1: true);

            // ---- Standard H / V (defensive fallback) ----
            if (mark.StartsWith("V-INS"))
                return PlaceWallWebVertical(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis,
                                            isFace1: true);
            if (mark.StartsWith("V-OUT"))
                return PlaceWallWebVertical(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis,
                                            isFace1: false);
            if (mark.StartsWith("H-INS"))
                return PlaceWallWebLacer(bar, bType, wallHost, ctx, shapes, cv,
                                         axisDir, thickDir, axisLen, thickness, p0Axis,
                                         isFace1: true);
            if (mark.StartsWith("H-OUT"))
                return PlaceWallWebLacer(bar, bType, wallHost, ctx, shapes, cv,
                                         axisDir, thickDir, axisLen, thickness, p0Axis,
                                         isFace1: false);
            if (mark.StartsWith("V-START-INSIDE"))
                return PlaceWallWebStarter(bar, bType, wallHost, ctx, shapes, cv,
                                           axisDir, thickDir, axisLen, thickness, p0Axis,
                                           isFace1: true);
            if (mark.StartsWith("V-START-OUTSIDE"))
                return PlaceWallWebStarter(bar, bType, wallHost, ctx, shapes, cv,
                                           axisDir, thickDir, axisLen, thickness, p0Axis,
                                           isFace1: false);

            Logger.Warn($"PlaceWallVertical: unknown bar mark '{mark}' SC={sc} — skipping");
            return Array.Empty<ElementId>();
        }

        /// <summary>
        /// Resolve the wall's centreline axis (XY) and perpendicular thickness
        /// direction from its LocationCurve.  For walls without a Line
        /// location, derive an axis from the bbox longest edge in plan.
        /// Returns false when the location line is shorter than MIN_L.
        /// </summary>
        private bool ResolveWallFrame(Wall wallHost, Ctx ctx,
                                      out XYZ axisDir, out XYZ thickDir,
                                      out double axisLen, out double thickness,
                                      out XYZ p0Axis)
        {
            // Every out parameter gets a value before any return. The early false return then
            // leaves BasisX / 0 defaults, which the caller does not use.
            axisDir = thickDir = p0Axis = XYZ.BasisX;
            axisLen = thickness = 0.0;

            // Try the wall's real LocationCurve first.
            var loc = wallHost.Location as LocationCurve;
            Line wallLine = loc?.Curve as Line;
            if (wallLine != null)
            {
                XYZ p0 = wallLine.GetEndPoint(0);
                XYZ p1 = wallLine.GetEndPoint(1);
                XYZ diff = p1 - p0;
                double L = diff.GetLength();
                if (L < MIN_L) return false;

                axisDir  = diff.Normalize();
                // Thickness direction = perpendicular to axis in plan,
                // right-hand rule via cross(Z, axis).
                thickDir = XYZ.BasisZ.CrossProduct(axisDir).Normalize();
                axisLen  = L;

                // Wall width from the wall-type (ft) — fallback to bbox thickness.
                thickness = wallHost.WallType?.Width ?? Math.Min(ctx.Dx, ctx.Dy);

                // p0 in XY shifted to wall bbox Z.
                p0Axis = new XYZ(p0.X, p0.Y, ctx.Min.Z);
                return true;
            }

            // Fallback: wall without a Line LocationCurve.  The longer of
            // Dx/Dy is the axis, the other the thickness.
            if (ctx.Dx >= ctx.Dy)
            {
                axisDir  = XYZ.BasisX;  thickDir = XYZ.BasisY;
                axisLen  = ctx.Dx;      thickness = ctx.Dy;
            }
            else
            {
                axisDir  = XYZ.BasisY;  thickDir = XYZ.BasisX;
                axisLen  = ctx.Dy;      thickness = ctx.Dx;
            }
            p0Axis = new XYZ(ctx.Min.X, ctx.Min.Y, ctx.Min.Z);

            Logger.Warn($"ResolveWallFrame: wall {wallHost.Id} has no Line " +
                        $"LocationCurve — using bbox fallback (axisLen={axisLen*304.8:F0}mm)");
            return true;
        }

        // Placement for explicit-coord SC-20 segment bars.  (u, v)
        // coordinates come straight from bar.WallSeg* — no auto-
        // distribution along the wall.
        //
        // u = along axisDir from p0Axis (mm → ft)
        // v = absolute Z (mm → ft)
        // Face: 1 = -t/2 + cover, 2 = +t/2 - cover, otherwise centreline
        private IReadOnlyList<ElementId> PlaceWallSegment(
            RebarDefinition bar, RebarBarType bType,
            Wall wallHost, Dictionary<string, RebarShape> shapes, double cv,
            XYZ axisDir, XYZ thickDir, double thickness, XYZ p0Axis)
        {
            // Offset perpendicular to wall (depth axis).
            double halfT = thickness / 2.0 - cv;
            double sFace = bar.WallSegFace == 1 ? -halfT
                         : bar.WallSegFace == 2 ? +halfT
                         : 0.0;

            // Endpoints in 3D world coords.
            XYZ p0 = p0Axis + axisDir * (bar.WallSegU0Mm.Value * MM2FT)
                            + thickDir * sFace;
            XYZ p1 = p0Axis + axisDir * (bar.WallSegU1Mm.Value * MM2FT)
                            + thickDir * sFace;
            // The bottom takes its XY from u0 and the top from u1, so the bar can lean along the
            // wall. v is absolute model Z, not an offset from the wall base.
            XYZ bot = new XYZ(p0.X, p0.Y, bar.WallSegV0Mm.Value * MM2FT);
            XYZ top = new XYZ(p1.X, p1.Y, bar.WallSegV1Mm.Value * MM2FT);

            var ids = new List<ElementId>();
            // The length test is the 3D distance between the two ends. Equal u and equal v give
            // zero length, and nothing is placed.
            if (bot.DistanceTo(top) < MIN_L)
            {
                Logger.Warn($"PlaceWallSegment: {MarkOf(bar)} degenerate (len<{MIN_L:F3}ft) — skipped");
                return ids;
            }

            shapes.TryGetValue("20", out var sc20);
            var crv = new List<Curve> { Line.CreateBound(bot, top) };
            // thickDir is passed as the bar normal, so the segment bar's plane contains the wall
            // axis and Z.
            var b = MakeBar(wallHost, bType, sc20, crv, thickDir);
            if (b != null) { Tag(b, bar); ids.Add(b.Id); }

            Logger.Info($"PlaceWallSegment: {MarkOf(bar)} SC20 face={bar.WallSegFace} " +
                        $"u[{bar.WallSegU0Mm:F0}->{bar.WallSegU1Mm:F0}] " +
                        $"v[{bar.WallSegV0Mm:F0}->{bar.WallSegV1Mm:F0}] (placed={ids.Count})");
            return ids;
        }

        /// <summary>
        /// Vertical web bars (V1 / V2, V-CENTRE, V-INS / V-OUT).  Bars run
        /// from cover above the wall base for A mm, capped 0.5 ft above the
        /// wall's bounding box unless the bar laps through the slab.  SC-37
        /// rows are created from the shape bar by bar; all others as one bar
        /// laid out as a set.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceWallWebVertical(
            RebarDefinition bar, RebarBarType bType,
            Wall wallHost, Ctx ctx, Dictionary<string, RebarShape> shapes, double cv,
            XYZ axisDir, XYZ thickDir, double axisLen, double thickness, XYZ p0Axis,
            bool isFace1)
        {
            double halfT = thickness / 2.0 - cv;
            string markW = bar.BarMark ?? "";
            bool isCentreBlock = markW.StartsWith("V-CENTRE") || markW.StartsWith("V-START-CENTRE");

            // Face bars move further inward by the link diameter plus 5 mm, for example a 10 mm
            // link gives 15 mm. Centre blocks and rows without LinkDiaMm keep the plain cover
            // offset.
            double linkOffMm = (!isCentreBlock && bar.LinkDiaMm > 0.0)
                ? (bar.LinkDiaMm + 5.0) * MM2FT
                : 0.0;
            halfT -= linkOffMm;

            // Per-bar offset perpendicular to wall (depth).
            double sFace = isCentreBlock ? 0.0
                          : (isFace1 ? -halfT : +halfT);

            double v0 = ctx.Min.Z + cv;          // start: cover above wall base
            double v1 = v0 + bar.A * MM2FT;      // end: bar length A
            try
            {
                var bbox = wallHost.get_BoundingBox(null);
                if (bbox != null)
                {
                    // Bars may end at most 0.5 ft above the wall top.
                    double caps = bbox.Max.Z + 0.5;
                    if (v1 > caps && bar.WallThroughSlabLapMm <= 0.0)
                        v1 = caps;
                }
            }
            catch { /* bbox unavailable, keep the uncapped length */ }

        // Boundary-element zone: when bar.WallBeLengthMm is set, the bars
        // stay out of the first / last BeLength along the wall.
        double beLenFt = bar.WallBeLengthMm > 0 ? bar.WallBeLengthMm * MM2FT : 0;
        bool hasBeZone = beLenFt > 0;

        int n = Math.Max(1, bar.Count);

        double baseU  = cv;
        // The distribution is symmetric: the same margin (cover, or the BE length) is left at both
        // ends. Example: a 5000 mm wall, 50 mm cover and n = 5 give a span of 4900 mm and a
        // spacing of 1225 mm.
        double startU = hasBeZone ? beLenFt : baseU;
        double endU   = axisLen - startU;
        // A wall shorter than twice the margin still gets a 0.1 ft span, so the spacing never goes
        // negative or to zero for n > 1.
        double spanU  = Math.Max(0.1, endU - startU);  // floor at small positive
        double spacing = n > 1 ? spanU / (n - 1) : 0;
        // Explicit U limits replace both the cover margin and the BE zone.
        if (bar.WallUStartMm.HasValue && bar.WallUEndMm.HasValue)
        {
            startU  = bar.WallUStartMm.Value * MM2FT;
            endU    = bar.WallUEndMm.Value * MM2FT;
            spanU   = Math.Max(0.1, endU - startU);
            spacing = n > 1 ? spanU / (n - 1) : 0;
        }

        // Explicit vertical limits (mm) override the computed span.
        if (bar.WallVBottomMm.HasValue && bar.WallVTopMm.HasValue)
        {
            v0 = bar.WallVBottomMm.Value * MM2FT;
            v1 = bar.WallVTopMm.Value * MM2FT;
        }

        var ids    = new List<ElementId>();
        shapes.TryGetValue(bar.ShapeCode ?? "20", out var sc20x);
        bool isCrank = (bar.ShapeCode ?? "20") == "37";

        if (!isCrank)
        {
            // One straight bar at the first position, laid out as a set.
            XYZ pFirst = p0Axis + axisDir * startU + thickDir * sFace;
            XYZ pBot = new XYZ(pFirst.X, pFirst.Y, v0);
            XYZ pTop = new XYZ(pFirst.X, pFirst.Y, v1);

            var crv = new List<Curve> { Line.CreateBound(pBot, pTop) };
            var b = MakeBar(wallHost, bType, sc20x, crv, axisDir);
            if (b != null)
            {
                Tag(b, bar);
                bool layoutSet = true;
                // A single bar, or a spacing at or below MIN_L, is left as one bar without a set
                // layout.
                if (n > 1 && spacing > MIN_L)
                {
                    try
                    {
                        // The three flags place bars on the normal side and include both the first
                        // and last bar. With n bars the set therefore spans (n-1)·spacing, which
                        // reaches endU.
                        b.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(n, spacing, true, true, true);
                    }
                    catch (Exception ex)
                    {
                        layoutSet = false;
                        Logger.Warn($"PlaceWallWebVertical: {MarkOf(bar)} set layout failed, placing bars individually: {ex.Message}");
                    }
                }
                ids.Add(b.Id);

                // Layout failed: place the remaining bars one by one.
                if (!layoutSet)
                {
                    // Starts at 1 because the first bar already exists at startU.
                    for (int i = 1; i < n; i++)
                    {
                        XYZ pAt = p0Axis + axisDir * (startU + i * spacing) + thickDir * sFace;
                        var crvI = new List<Curve> {
                            Line.CreateBound(new XYZ(pAt.X, pAt.Y, v0), new XYZ(pAt.X, pAt.Y, v1)) };
                        var bi = MakeBar(wallHost, bType, sc20x, crvI, axisDir);
                        if (bi != null) { Tag(bi, bar); ids.Add(bi.Id); }
                    }
                }
            }

            Logger.Info($"PlaceWallWebVertical: {MarkOf(bar)} placed as set " +
                        $"(nBars={n}, face={(isFace1 ? "F1" : "F2")})");
            return ids;
        }

        // SC-37: each bar is created from the shape at its top point and
        // scaled to the bar height and crank leg (B, or 200 mm), the crank
        // turned towards the wall centre.  The first bar is laid out as a
        // set when its normal runs along the wall axis.
        bool layoutDone = false;
        for (int i = 0; i < n; i++)
        {
            // Once the first bar carries the layout for all n positions, the loop stops. This
            // prevents duplicate bars at positions 2..n.
            if (layoutDone) break;

            double u  = startU + i * spacing;
            XYZ pAt  = p0Axis + axisDir * u + thickDir * sFace;
            XYZ pBot = new XYZ(pAt.X, pAt.Y, v0);
            XYZ pTop = new XYZ(pAt.X, pAt.Y, v1);

            Rebar b = null;
            if (isCrank && sc20x != null)
            {
                try
                {
                    XYZ origin  = pTop;
                    // The crank leg points toward the wall centre. A bar on face 1 (sFace < 0)
                    // gets +thickDir, and a bar on face 2 gets -thickDir. A centre block (sFace =
                    // 0) has no inward side, so its leg runs along the wall axis.
                    XYZ legDir  = Math.Abs(sFace) < 1e-6
                        ? axisDir
                        : thickDir * -Math.Sign(sFace);
                    XYZ downDir = -XYZ.BasisZ;
                    b = Rebar.CreateFromRebarShape(_doc, sc20x, bType, wallHost, origin, downDir, legDir);
                    if (b != null)
                    {
                        // Without a positive B the crank leg defaults to 200 mm.
                        double legFt    = (bar.B > 0 ? bar.B : 200.0) * MM2FT;
                        double heightFt = v1 - v0;
                        // The box origin is the bar top. The x extent runs downward over the full
                        // bar height, and the y extent is the crank leg. Example: v0 = 0.2 ft, v1
                        // = 10.2 ft and B = 0 give a 10 ft drop and a 200 mm leg.
                        b.GetShapeDrivenAccessor().ScaleToBox(origin, downDir * heightFt, legDir * legFt);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"PlaceWallWebVertical SC-37 ({MarkOf(bar)}): {ex.Message}");
                }
            }

            // Falls back to a straight bar when the shape is missing, when creation threw, or when
            // it returned null. The bar is then still placed at this position.
            if (b == null)
                b = MakeBar(wallHost, bType, sc20x, new List<Curve> { Line.CreateBound(pBot, pTop) }, axisDir);

            if (b != null)
            {
                Tag(b, bar);
                ids.Add(b.Id);
                if (i == 0 && n > 1 && spacing > MIN_L)
                {
                    try
                    {
                        var acc = b.GetShapeDrivenAccessor();
                        // The layout is applied only when the shape's normal lies within 60° of
                        // the wall axis (|dot| > 0.5). The sign of the dot product chooses which
                        // side of the normal the bars go on. Otherwise every bar is created one by
                        // one in this loop.
                        double along = acc.Normal.DotProduct(axisDir);
                        if (Math.Abs(along) > 0.5)
                        {
                            acc.SetLayoutAsNumberWithSpacing(n, spacing, along >= 0, true, true);
                            layoutDone = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"PlaceWallWebVertical SC-37 set layout failed ({MarkOf(bar)}): {ex.Message}");
                    }
                }
            }
        }

        Logger.Info($"PlaceWallWebVertical: {MarkOf(bar)} placed {ids.Count}/{n} along axis " +
                    $"(face={(isFace1 ? "F1" : "F2")})");
        return ids;
    }
    }
}
