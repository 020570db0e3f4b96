using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;

namespace RenvaRix.Revit.Creation;

/// <summary>
/// Creates Revit Rebar elements from RenvaRix definitions.
/// </summary>
public partial class RebarCreator
{
    /// <summary>Per-host dimension context (Revit internal feet).</summary>
    private partial class Ctx
    {
        /// <summary>
        /// Localize a container's dims into its own frame.
        ///
        /// 1. ROTATED footing (footprint or Location angle distinctly non-cardinal):
        ///    the world AABB of a rotated footprint spans the diagonal, so Dx/Dy
        ///    and every span derived from them come out too wide. The box is
        ///    replaced by the straightened footprint around the AABB centre and
        ///    SkewAngle/SkewCenter are recorded so the placed cage can be rotated
        ///    back onto the concrete.
        /// 2. UPRIGHT footing whose AABB deviates from its measured footprint
        ///    by more than 50 mm: the AABB is not the concrete — replace Min/Max
        ///    by the measured box, no rotation.
        /// Returns true iff it rotated (Min/Max/Dx/Dy + plan flags refreshed).</summary>
        public bool TryLocalizeRotatedFooting(Element host)
        {
            // Every exit path must leave placement in the host's own
            // axis-aligned frame unless a rotation is actually applied.
            SkewAngle = 0.0;
            SkewCenter = null;

            // A wall is always axis-aligned. Skip rotation detection — work purely
            // from the world AABB.
            if (host is Wall)
                return false;

            // Prefer the measured footprint axis; fall back to the Location angle.
            double theta = 0.0;
            bool haveLoc = false;
            bool measured = false;
            double lenL = 0.0, widW = 0.0;
            double axisTheta = 0.0;
            double uMin = 0.0, uMax = 0.0, vMin = 0.0, vMax = 0.0;
            if (FootprintAxis(host, out axisTheta, out lenL, out widW, out uMin, out uMax, out vMin, out vMax))
            {
                theta = axisTheta;
                haveLoc = true;
                measured = true;
            }
            if (!haveLoc)
            {
                if (host.Location is LocationPoint lp)
                {
                    theta = lp.Rotation;
                    haveLoc = true;
                }
                else if (host.Location is LocationCurve lc && lc.Curve is Line line2)
                {
                    XYZ d = line2.GetEndPoint(1) - line2.GetEndPoint(0);
                    theta = Math.Atan2(d.Y, d.X);
                    haveLoc = true;
                }
            }
            if (!haveLoc) return false;

            // Reduce the angle to its residual against the nearest 90° multiple.
            const double quarter = Math.PI / 2.0;
            double rawTheta = theta;
            // The residual falls within ±45° of the nearest quarter turn. For example, an edge at
            // 100° leaves 10°.
            theta -= Math.Round(theta / quarter) * quarter;
            // The double modulo folds negative indices into 0..3, because Atan2 can give angles
            // down to -π. For example, a raw angle of -90° rounds to -1, which becomes 3.
            int quadrant = ((int)Math.Round(rawTheta / quarter) % 4 + 4) % 4;
            // In an odd quadrant the measured edge runs along world Y, so the length belongs to Dy
            // and the width to Dx.
            bool swapped = quadrant % 2 != 0;
            // Map the (u, v) extents onto world +X/+Y for the edge's quadrant.
            if (quadrant >= 2) { double tmpU = uMin; uMin = -uMax; uMax = -tmpU; }
            // In quadrants 1 and 2, v points against world +X or +Y, so its interval is flipped
            // the same way.
            if (quadrant == 1 || quadrant == 2) { double tmpV = vMin; vMin = -vMax; vMax = -tmpV; }

            // ── UPRIGHT footing ──────────────────────────────────────────────
            if (Math.Abs(theta) < 0.0087)
            {
                if (measured)
                {
                    double measDx = swapped ? widW : lenL;
                    double measDy = swapped ? lenL : widW;
                    double devXMm = Math.Abs(Dx - measDx) * 304.8;
                    double devYMm = Math.Abs(Dy - measDy) * 304.8;
                    // A difference above 50 mm on either plan side means the AABB is not the
                    // concrete. Smaller differences keep the AABB.
                    if (devXMm > 50.0 || devYMm > 50.0)
                    {
                        // The AABB is a phantom envelope: adopt the measured box.
                        double midX = (Min.X + Max.X) / 2.0;
                        double midY = (Min.Y + Max.Y) / 2.0;
                        double loX, hiX, loY, hiY;
                        if (swapped)
                        {
                            loX = vMin;
                            hiX = vMax;
                            loY = uMin;
                            hiY = uMax;
                        }
                        else
                        {
                            loX = uMin;
                            hiX = uMax;
                            loY = vMin;
                            hiY = vMax;
                        }
                        double zLo = Min.Z;
                        double zHi = Max.Z;
                        // The old sizes are kept only for the log line below.
                        double oldDx = Dx;
                        double oldDy = Dy;
                        Min = new XYZ(midX + loX, midY + loY, zLo);
                        Max = new XYZ(midX + hiX, midY + hiY, zHi);
                        Dx = measDx;
                        Dy = measDy;
                        // The plan flags must follow the new Dx/Dy, or span and width would still
                        // come from the phantom AABB.
                        SpansX = Dx >= Dy;
                        SpanFt = Math.Max(Dx, Dy);
                        WidthFt = Math.Min(Dx, Dy);
                        Logger.Info($"UprightFooting {host.Id}: AABB {oldDx * 304.8:F0}x{oldDy * 304.8:F0}mm is not the concrete; " +
                            $"adopted measured footprint {Dx * 304.8:F0}x{Dy * 304.8:F0}mm " +
                            $"(origin shifted {(Min.X - (midX - oldDx / 2.0)) * 304.8:F0},{(Min.Y - (midY - oldDy / 2.0)) * 304.8:F0}mm). No rotation applied.");
                    }
                }
                return false;
            }

            // ── ROTATED footing: straightened length/width ───────────────────
            double lenFt, widFt;
            if (measured)
            {
                lenFt = swapped ? widW : lenL;
                widFt = swapped ? lenL : widW;
            }
            else
            {
                // Invert the AABB of a rotated rectangle:
                //   Dx = L·|cos| + W·|sin|,  Dy = L·|sin| + W·|cos|
                double cosA = Math.Abs(Math.Cos(theta));
                double sinA = Math.Abs(Math.Sin(theta));
                // det equals cos 2θ and tends to zero near 45°. At |det| ≤ 0.02, about 0.6° from
                // 45°, the inversion is unstable, so nothing is rotated.
                double det = cosA * cosA - sinA * sinA;
                if (Math.Abs(det) <= 0.02)
                    return false;
                // For example, L=10 and W=4 at 30° give Dx≈10.66 and Dy≈8.46. Since det=0.5, this
                // recovers a length of about 10 and a width of about 4.
                lenFt = (Dx * cosA - Dy * sinA) / det;
                widFt = (Dy * cosA - Dx * sinA) / det;
            }
            // Degenerate or non-finite results leave the footing unrotated.
            if (lenFt <= MIN_L || widFt <= MIN_L ||
                double.IsNaN(lenFt) || double.IsNaN(widFt) ||
                double.IsInfinity(lenFt) || double.IsInfinity(widFt))
                return false;

            // HARD no-rotate guard: the world AABB already holds the measured
            // footprint (either side order) → the footing is not skewed.
            double tol = MIN_L * Math.Max(Dx, Dy);
            bool alreadyAligned =
                (Math.Abs(Dx - lenFt) < tol && Math.Abs(Dy - widFt) < tol) ||
                (Math.Abs(Dx - widFt) < tol && Math.Abs(Dy - lenFt) < tol);
            if (alreadyAligned)
            {
                Logger.Info($"RotatedFooting {host.Id}: edge scan reported {theta * 180.0 / Math.PI:F1}° but the world AABB " +
                    $"({Dx * 304.8:F0}x{Dy * 304.8:F0}mm) already matches the measured " +
                    $"footprint ({lenFt * 304.8:F0}x{widFt * 304.8:F0}mm) — treating as " +
                    $"axis-aligned, no straightening.");
                SkewAngle = 0.0;
                SkewCenter = null;
                return false;
            }

            double xCen = (Min.X + Max.X) / 2.0;
            double yCen = (Min.Y + Max.Y) / 2.0;
            double zMin = Min.Z;
            double zMax = Max.Z;
            // The world sizes are captured before Dx/Dy are overwritten, for the log.
            double worldDx = Dx;
            double worldDy = Dy;
            double xLo, xHi, yLo, yHi;
            if (measured)
            {
                xLo = swapped ? vMin : uMin;
                xHi = swapped ? vMax : uMax;
                yLo = swapped ? uMin : vMin;
                yHi = swapped ? uMax : vMax;
            }
            else
            {
                xLo = -lenFt / 2.0;
                xHi = lenFt / 2.0;
                yLo = -widFt / 2.0;
                yHi = widFt / 2.0;
            }
            Min = new XYZ(xCen + xLo, yCen + yLo, zMin);
            Max = new XYZ(xCen + xHi, yCen + yHi, zMax);
            Dx = lenFt;
            Dy = widFt;
            SpansX = lenFt >= widFt;
            SpanFt = Math.Max(lenFt, widFt);
            WidthFt = Math.Min(lenFt, widFt);
            SkewAngle = theta;
            // The pivot is the AABB centre at the footing bottom. The straightened box is centred
            // there too, so rotating by SkewAngle lands the cage back on the concrete.
            SkewCenter = new XYZ(xCen, yCen, zMin);
            Logger.Info($"RotatedFooting {host.Id}: localized by {(measured ? "MEASURED FOOTPRINT" : "location angle")}, " +
                $"skew={theta * 180.0 / Math.PI:F1}°, " +
                $"straightened box {lenFt * 304.8:F0}x{widFt * 304.8:F0}mm " +
                $"(world AABB was {worldDx * 304.8:F0}x{worldDy * 304.8:F0}mm).");
            return true;
        }

        /// <summary>
        /// Measures the footprint of the host's largest solid along the direction of
        /// its longest horizontal straight edge. The extents are returned relative to
        /// the host bounding-box centre, in that edge's (u, v) frame.</summary>
        private static bool FootprintAxis(Element host, out double theta, out double lenL, out double widW,
            out double uMinC, out double uMaxC, out double vMinC, out double vMaxC)
        {
            theta = 0.0;
            lenL = 0.0;
            widW = 0.0;
            uMinC = uMaxC = vMinC = vMaxC = 0.0;
            try
            {
                Options opt = new Options { ComputeReferences = false };
                GeometryElement geo = host.get_Geometry(opt);
                if (geo == null)
                    return false;

                List<Solid> solids = new List<Solid>();
                CollectSolids(geo, solids);
                Solid best = null;
                double bestVol = 0.0;
                foreach (Solid sol in solids)
                {
                    // Only the largest solid by volume is measured. A zero-volume solid is never
                    // picked, and the first of equal volumes wins.
                    if (sol.Volume > bestVol)
                    {
                        best = sol;
                        bestVol = sol.Volume;
                    }
                }
                if (best == null)
                    return false;

                double longest = 0.0;
                XYZ longestDir = null;
                List<XYZ> points = new List<XYZ>();
                foreach (Edge edge in best.Edges)
                {
                    Curve crv = edge.AsCurve();
                    points.Add(crv.GetEndPoint(0));
                    points.Add(crv.GetEndPoint(1));
                    if (crv is Line)
                    {
                        XYZ dir = crv.GetEndPoint(1) - crv.GetEndPoint(0);
                        // Only horizontal straight edges can set the axis. Sloped edges are
                        // skipped within a 1e-6 ft Z tolerance.
                        if (!(Math.Abs(dir.Z) > 1e-6))
                        {
                            double len = dir.GetLength();
                            if (len > longest)
                            {
                                longest = len;
                                longestDir = dir;
                            }
                        }
                    }
                }
                if (longestDir == null || longest < MIN_L)
                    return false;

                // Atan2 yields an angle in (-π, π]. The quadrant folding in the caller depends on
                // this range.
                theta = Math.Atan2(longestDir.Y, longestDir.X);
                XYZ uDir = new XYZ(Math.Cos(theta), Math.Sin(theta), 0.0);
                XYZ vDir = new XYZ(-Math.Sin(theta), Math.Cos(theta), 0.0);
                double uLo = double.MaxValue;
                double uHi = double.MinValue;
                double vLo = double.MaxValue;
                double vHi = double.MinValue;
                foreach (XYZ pt in points)
                {
                    // Points are projected in plan only, so Z plays no part in the extents.
                    double pu = pt.X * uDir.X + pt.Y * uDir.Y;
                    double pv = pt.X * vDir.X + pt.Y * vDir.Y;
                    if (pu < uLo) uLo = pu;
                    if (pu > uHi) uHi = pu;
                    if (pv < vLo) vLo = pv;
                    if (pv > vHi) vHi = pv;
                }
                lenL = uHi - uLo;
                widW = vHi - vLo;
                if (lenL < MIN_L || widW < MIN_L)
                    return false;

                // Expressing the extents relative to the bounding-box centre lets the caller add
                // them to its own AABB midpoint. Without a box, they are centred on zero.
                BoundingBoxXYZ bb = host.get_BoundingBox(null);
                if (bb != null)
                {
                    double bx = (bb.Min.X + bb.Max.X) / 2.0;
                    double by = (bb.Min.Y + bb.Max.Y) / 2.0;
                    double cu = bx * uDir.X + by * uDir.Y;
                    double cv = bx * vDir.X + by * vDir.Y;
                    uMinC = uLo - cu;
                    uMaxC = uHi - cu;
                    vMinC = vLo - cv;
                    vMaxC = vHi - cv;
                }
                else
                {
                    uMinC = -lenL / 2.0;
                    uMaxC = lenL / 2.0;
                    vMinC = -widW / 2.0;
                    vMaxC = widW / 2.0;
                }
                return true;
            }
            catch
            {
                // Any geometry failure counts as "not measured", and the caller falls back to the
                // Location angle.
                return false;
            }
        }

        private static void CollectSolids(GeometryElement ge, List<Solid> outList)
        {
            foreach (GeometryObject obj in ge)
            {
                if (obj is Solid sol)
                {
                    // Solids without faces are skipped so they cannot be picked as the host body.
                    if (sol.Faces.Size > 0)
                        outList.Add(sol);
                }
                else if (obj is GeometryInstance gi)
                {
                    // GetInstanceGeometry returns family geometry already placed in model
                    // coordinates, matching the host bounding box.
                    CollectSolids(gi.GetInstanceGeometry(), outList);
                }
            }
        }

        /// <summary>Restricts the Z band to the given lift range (mm) and refreshes the orientation flags.</summary>
        public void ApplyLiftRange(double liftZBottomMm, double liftZTopMm)
        {
            double zBot = liftZBottomMm * MM2FT;
            double zTop = liftZTopMm * MM2FT;
            // Once vertical, a host stays vertical after the lift clamp. Otherwise a short lift
            // could flip it to a slab.
            bool wasVertical = IsVertical;
            Min = new XYZ(Min.X, Min.Y, zBot);
            Max = new XYZ(Max.X, Max.Y, zTop);
            Dz = zTop - zBot;
            DepthFt = Dz;
            double planMax = Math.Max(Dx, Dy);
            double planMin = Math.Min(Dx, Dy);
            if (wasVertical)
            {
                IsVertical = true;
                IsFlat = false;
                return;
            }
            // A host is vertical when its depth exceeds 1.5× the larger plan side. It is flat when
            // the depth is under 0.5 ft (152.4 mm) and under 30% of the smaller side.
            IsVertical = Dz > planMax * 1.5;
            IsFlat = Dz < 0.5 && Dz < planMin * 0.3;
        }

        /// <summary>Keeps only the top cap depth (mm) of a host that is much deeper than the cap.</summary>
        public void ClampToPileCapTop(double capDepthMm)
        {
            if (capDepthMm <= 0.0)
                return;
            // The host is clamped only when it is more than 200 mm deeper than the cap. For
            // example, with a 600 mm cap, hosts up to 800 mm stay whole.
            if (Dz * 304.8 <= capDepthMm + 200.0)
                return;
            double capFt = capDepthMm * MM2FT;
            // The top stays fixed and only the bottom moves up to the cap depth.
            Min = new XYZ(Min.X, Min.Y, Max.Z - capFt);
            Dz = capFt;
            DepthFt = Dz;
            double planMin = Math.Min(Dx, Dy);
            IsVertical = false;
            IsFlat = Dz < 0.5 && Dz < planMin * 0.3;
        }

        /// <summary>Inner width after cover on both sides.</summary>
        public double IW(double cv)
        {
            // The 0.08 ft floor (about 24 mm) keeps the result positive when the cover exceeds
            // half the width.
            return Math.Max(0.08, WidthFt - 2.0 * cv);
        }

        /// <summary>Inner depth after cover on both sides.</summary>
        public double ID(double cv)
        {
            // The same 0.08 ft floor applies when the cover consumes the depth.
            return Math.Max(0.08, DepthFt - 2.0 * cv);
        }

        /// <summary>Inner span after cover on both sides.</summary>
        public double IS(double cv)
        {
            // The span uses a 0.1 ft floor (30.48 mm).
            return Math.Max(0.1, SpanFt - 2.0 * cv);
        }
    }
}
