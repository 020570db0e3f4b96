using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RenvaRix.Revit.Creation
{
    /// <summary>Wall-foundation web clips (continuity over the longitudinal bars)
    ///  and wall-base-edge corner starters, plus their layout helpers.</summary>
    public partial class RebarCreator
    {
        /// <summary>Place the web clips of one contiguous run as a single set starting at the run's
        ///  first along-station (one bar per station if the set layout fails), then reset the run.</summary>
        private void FlushWebClipRun(ref RebarCreator.WebClipRunContext clip, ref RebarCreator.ClipCounts counts, ref RebarCreator.PendingClipRun run)
        {
            // A runStart of -1 means no run is pending; it is set at the end of every flush.
            if (run.runStart < 0)
                return;

            // The run is inclusive of both ends: columns 3..6 give 4 clips.
            int runCount = run.runEnd - run.runStart + 1;
            // Station of the first column: webStart 0.5 ft, pitch 0.66 ft, runStart 3 gives 2.48
            // ft.
            double webPosAlongFt = clip.webStartFt + run.runStart * clip.pitchHFt;
            Rebar rebar = PlaceRunClip(webPosAlongFt, run.zOriginFt, ref clip);
            if (rebar != null)
            {
                Tag(rebar, clip.bar);
                clip.placed.Add(rebar.Id);
                // The first clip counts as one set and one kept bar before any layout is
                // attempted.
                counts.Sets++;
                counts.Kept++;
                // A set layout is only tried for more than one column and a pitch above MIN_L;
                // otherwise the single clip stands alone.
                if (runCount > 1 && clip.pitchHFt > MIN_L)
                {
                    bool layoutOk = true;
                    try
                    {
                        RebarShapeDrivenAccessor rebarShapeDrivenAccessor = rebar.GetShapeDrivenAccessor();
                        // The set has to spread in +axisDir from the first station, so the
                        // normal-side flag follows the sign of the shape normal against the axis.
                        bool leaderOutward = rebarShapeDrivenAccessor.Normal.DotProduct(clip.axisDir) >= 0.0;
                        rebarShapeDrivenAccessor.SetLayoutAsNumberWithSpacing(runCount, clip.pitchHFt, leaderOutward, true, true);
                        // The extra bars are counted only after the layout call returns without
                        // throwing.
                        counts.Kept += (runCount - 1);
                    }
                    catch (Exception ex)
                    {
                        layoutOk = false;
                        Logger.Warn("PlaceWallWebClips raked-set layout failed (" + MarkOf(clip.bar) + "): " + ex.Message);
                    }
                    if (!layoutOk)
                    {
                        // Fallback: the first column is already placed, so start at runStart+1.
                        // These bars add to Kept but not to Sets.
                        for (int i = run.runStart + 1; i <= run.runEnd; i++)
                        {
                            Rebar rebar2 = PlaceRunClip(clip.webStartFt + i * clip.pitchHFt, run.zOriginFt, ref clip);
                            if (rebar2 != null)
                            {
                                Tag(rebar2, clip.bar);
                                clip.placed.Add(rebar2.Id);
                                counts.Kept++;
                            }
                        }
                    }
                }
            }
            // The run is reset even when the first clip was not created, so a failed run is
            // dropped and never retried.
            run.runStart = run.runEnd = -1;
        }
        // ── WALL-FOUNDATION WEB CLIPS (continuity over the longitudinal bars) ──

        /// <summary>Raked wall soffit level at the given along-station, interpolated between the
        ///  start and end soffit values, FEET.</summary>
        private double WallSoffitFtAt(double alongFt, ref RebarCreator.WebClipRunContext clip)
        {
            double alongMm = alongFt / MM2FT;
            // A zero-length wall gives t = 0, which is the start soffit. t is clamped so stations
            // past either end use the end value.
            double t = ((clip.WallLengthMm > 1E-06) ? (alongMm / clip.WallLengthMm) : 0.0);
            if (t < 0.0)
                t = 0.0;
            if (t > 1.0)
                t = 1.0;
            // Both soffit values must be set, because .Value throws on a null. Worked example: V0
            // 200 mm, V1 600 mm, along 1500 of 6000 mm gives t 0.25 and 300 mm.
            double soffitMm = clip.bar.WallSoffitV0Mm.Value + (clip.bar.WallSoffitV1Mm.Value - clip.bar.WallSoffitV0Mm.Value) * t;
            return soffitMm * MM2FT;
        }

        // ── WALL-BASE-EDGE STARTERS (footing mode, outer + inner corners) ──

        /// <summary>One vertical corner starter (shape 37) at base-corner point
        ///  p0Axis + axisDir*alongFt + thickDir*signedOff, foot in outwardDir.</summary>
        private Rebar CreateCornerStarter(double alongFt, double signedOff, XYZ outwardDir, ref RebarCreator.CornerStarterFrame starter)
        {
            XYZ p = starter.p0Axis + starter.axisDir * alongFt + starter.thickDir * signedOff;
            // The starter always sits at baseZ, whatever the height of p0Axis.
            XYZ point = new XYZ(p.X, p.Y, starter.baseZ);
            Rebar rebar = null;
            if (starter.sh37 != null)
            {
                try
                {
                    rebar = Rebar.CreateFromRebarShape(_doc, starter.sh37, starter.bType, starter.host, point, XYZ.BasisZ, outwardDir);
                    if (rebar != null)
                        rebar.GetShapeDrivenAccessor().ScaleToBox(point, XYZ.BasisZ * starter.upFt, outwardDir * starter.footFt);
                }
                catch (Exception ex)
                {
                    Logger.Warn("PlaceWallBeStarter SC-37 (" + MarkOf(starter.bar) + "): " + ex.Message);
                    // Delete a bar that was created before ScaleToBox threw, so the fallback does
                    // not leave two starters.
                    if (rebar != null)
                        _doc.Delete(rebar.Id);
                    rebar = null;
                }
            }
            // Reached when there is no shape 37 or the shaped bar failed. It builds a plain
            // two-leg bar from the foot end through the corner to the top.
            if (rebar == null)
            {
                XYZ footEnd = point + outwardDir * starter.footFt;
                XYZ topEnd = point + XYZ.BasisZ * starter.upFt;
                rebar = MakeBar(starter.host, starter.bType,
                    null, new List<Curve> { Line.CreateBound(footEnd, point), Line.CreateBound(point, topEnd) }, starter.axisDir);
            }
            return rebar;
        }

        /// <summary>Distance of a point along the wall axis, measured from the wall start.</summary>
        private static double AlongAxisFt(XYZ p, ref RebarCreator.WallAxisFrame axisFrame)
        {
            // Signed: points before the start give negative values. The result is in feet only
            // when axis is a unit vector.
            return (p - axisFrame.start).DotProduct(axisFrame.axis);
        }
    }
}
