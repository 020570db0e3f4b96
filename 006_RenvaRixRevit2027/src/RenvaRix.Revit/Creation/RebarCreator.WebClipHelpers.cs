using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;

namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        // ---------------------------------------------------------------
        // WEB-CLIP HELPERS called by PlaceWallWebClips: they copy the clip
        // state into the structs that BuildWcU85 / PosClear
        // (RebarCreator.ColumnStartersAndClipGeometry.cs) and FlushWebClipRun (RebarCreator.WebClips.cs)
        // take by ref, call them, and copy back what those change.
        // ---------------------------------------------------------------

        // One SC-85 web clip at the along-station, from its row origin. The
        // thickness correction measured on the first clip is kept for the rest.
        private Rebar CreateWebClip(double alongFt, double zOrigin, WebClipState st)
        {
            // ClipCtx is a struct, so BuildWcU85 works on this copy. Only the thickness correction
            // is written back to st; any other field it changes in c is discarded.
            ClipCtx c = ClipCtx.Of(st);
            Rebar rb = BuildWcU85(alongFt, zOrigin, ref c);
            // Storing the correction on st is what lets later clips reuse the value measured on
            // the first clip.
            st.ClipThickCorrFt = c.clipThickCorrFt;
            return rb;
        }

        // True when a clip at the along-station and height lies inside the u/v
        // box and clear of the raked soffit / top by the cover.
        private bool IsInsideRakedEnvelope(double alongFt, double midZ, WebClipState st, RakedEnvelope env)
        {
            ClipCtx c = ClipCtx.Of(st);
            var spn = new ClipSlopeSpan
            {
                LengthMm = env.LengthMm,
                UStartMm = env.UStartMm,
                UEndMm = env.UEndMm,
                VBottomMm = env.VBottomMm,
                VTopMm = env.VTopMm,
            };
            // Any change PosClear makes to c or spn is discarded; only the bool result leaves this
            // method.
            return PosClear(alongFt, midZ, ref c, ref spn);
        }

        // Places the pending run of clip columns as one set and resets the run.
        private void FlushWebClipRun(WebClipState st, RakedEnvelope env, ClipRun run)
        {
            // placed is the same List object as st.Placed, so ids added during the flush show up
            // in st.Placed without a copy-back.
            var clip = new WebClipRunContext
            {
                st = st,
                WallLengthMm = env.LengthMm,
                axisDir = st.AxisDir,
                bar = st.Bar,
                pitchHFt = st.PitchHFt,
                placed = st.Placed,
                webStartFt = st.WebStartFt,
            };
            var counts = new ClipCounts { Kept = env.Kept, Sets = env.Sets };
            var pending = new PendingClipRun { runStart = run.RunStart, runEnd = run.RunEnd, zOriginFt = run.ZOriginFt };
            FlushWebClipRun(ref clip, ref counts, ref pending);
            // Copy the counts back so env keeps its running totals across runs.
            env.Kept = counts.Kept;
            env.Sets = counts.Sets;
            // FlushWebClipRun sets both ends to -1, which marks the run as empty for the caller.
            // zOriginFt is not copied back because the flush never changes it.
            run.RunStart = pending.runStart;
            run.RunEnd = pending.runEnd;
        }

        // The clip FlushWebClipRun places at each station of a run.
        private Rebar PlaceRunClip(double alongFt, double zOrigin, ref WebClipRunContext clip)
        {
            // Only clip.st is used; the clip is built the same way as a single CreateWebClip call.
            return CreateWebClip(alongFt, zOrigin, clip.st);
        }

        // What BuildWcU85, WcSetDim, WallTopZ, WallSoffitZ and PosClear read.
        private struct ClipCtx
        {
            public XYZ p0Axis;
            public XYZ axisDir;
            public XYZ thickDir;
            public Dictionary<string, RebarShape> shapes;
            public RebarBarType bType;
            public Wall wallHost;
            public RebarDefinition bar;
            public double thickness;
            public double cv;
            public int clipBarDiaMm;
            public double clipSpanFt;
            public double clipThickOffStart;
            /// <summary>
            /// Nullable; this is the one field CreateWebClip copies back to st after building a
            /// clip.
            /// </summary>
            public double? clipThickCorrFt;
            public bool priSoffit;
            public bool priTop;

            /// <summary>
            /// This is a shallow copy: shapes, wallHost, bar and the XYZ fields refer to the same
            /// objects st holds.
            /// </summary>
            public static ClipCtx Of(WebClipState st)
            {
                return new ClipCtx
                {
                    p0Axis = st.P0Axis,
                    axisDir = st.AxisDir,
                    thickDir = st.ThickDir,
                    shapes = st.Shapes,
                    bType = st.BType,
                    wallHost = st.WallHost,
                    bar = st.Bar,
                    thickness = st.Thickness,
                    cv = st.Cv,
                    clipBarDiaMm = st.ClipBarDiaMm,
                    clipSpanFt = st.ClipSpanFt,
                    clipThickOffStart = st.ClipThickOffStart,
                    clipThickCorrFt = st.ClipThickCorrFt,
                    priSoffit = st.PriSoffit,
                    priTop = st.PriTop,
                };
            }
        }

        // The raked envelope PosClear tests against (mm): wall length, u range, v range.
        private struct ClipSlopeSpan
        {
            public double LengthMm;
            public double UStartMm;
            public double UEndMm;
            public double VBottomMm;
            public double VTopMm;
        }

        // The clip BuildWcU85 is dimensioning.
        private struct BuildWcU85Refs
        {
            public Rebar rb;
        }

        // What FlushWebClipRun and WallSoffitFtAt read about the clips being placed.
        private struct WebClipRunContext
        {
            public WebClipState st;
            public double WallLengthMm;
            public XYZ axisDir;
            public RebarDefinition bar;
            public double pitchHFt;
            public List<ElementId> placed;
            public double webStartFt;
        }

        // Clips kept and sets made so far.
        private struct ClipCounts
        {
            public int Kept;
            public int Sets;
        }

        // The pending run: first and last column, row origin.
        private struct PendingClipRun
        {
            public int runStart;
            public int runEnd;
            public double zOriginFt;
        }

        // What CreateCornerStarter reads: the wall frame, the bar and its legs.
        private struct CornerStarterFrame
        {
            public XYZ p0Axis;
            public XYZ axisDir;
            public XYZ thickDir;
            public double baseZ;
            public double upFt;
            public double footFt;
            public RebarShape sh37;
            public RebarBarType bType;
            public Element host;
            public RebarDefinition bar;
        }

        // The wall axis AlongAxisFt measures along: start point and direction.
        private struct WallAxisFrame
        {
            public XYZ start;
            public XYZ axis;
        }
    }
}
