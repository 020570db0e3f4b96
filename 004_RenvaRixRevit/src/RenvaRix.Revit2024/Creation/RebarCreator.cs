/*
 * Turns one lift's list of bar definitions into Revit rebar elements inside a host element. The
 * host's bounding box is first turned into a cage frame (Ctx). That frame is then adjusted for
 * rotated footings, slanted or rotated columns, skew and sloped beams, pile-cap depth and lift
 * height range. Each bar goes to a Place* method chosen by its shape code, zone and mark. The
 * placed bars are stamped with partition, schedule, instance and comment parameters. Skewed and
 * sloped hosts get one rotation of every placed bar that is not in the frame's NoRotate set. Mark
 * and identity sets live on the instance, so uniqueness and caching hold across every
 * CreateFromOutput call made on the same creator.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        private readonly Document _doc;
        /// <summary>
        /// Revit's internal length unit is the foot, so 1 mm = 1/304.8 ft; multiply millimetre
        /// inputs by this, e.g. 500 mm × MM2FT ≈ 1.640 ft.
        /// </summary>
        private const double MM2FT = 1.0 / 304.8;
        /// <summary>
        /// Smallest usable segment length, about 3 mm; PlaceStirrup rejects rectangles with a side
        /// below this.
        /// </summary>
        private const double MIN_L = 0.01; // feet
        /// <summary>
        /// Either hook can be null when the document has no matching hook type; CreateFromOutput
        /// resolves them again before each run.
        /// </summary>
        private RebarHookType? _hook90, _hook135;
        private readonly Dictionary<ElementId, List<XYZ>> _columnMainPlan = new Dictionary<ElementId, List<XYZ>>();
        /// <summary>
        /// Every instance mark handed out by this creator, kept across calls so that two hosts or
        /// runs never end up with the same ALL_MODEL_MARK.
        /// </summary>
        private readonly HashSet<string> _usedInstanceMarks = new HashSet<string>();
        /// <summary>
        /// Element id strings that StampMarkParameters must leave alone because their marks were
        /// already written.
        /// </summary>
        private readonly HashSet<string> _followAboveStamped = new HashSet<string>();
        private readonly HashSet<string> _perBarMarkStamped = new HashSet<string>();
        /// <summary>
        /// Maps a host element id string to its partition identity, so
        /// BuildElementPartitionIdentity runs at most once per host per creator.
        /// </summary>
        private readonly Dictionary<string, string> _elementIdentityCache = new Dictionary<string, string>();
        private readonly HashSet<ElementId> _conformedBarTypes = new HashSet<ElementId>();
        private readonly Dictionary<string, int> _markCounters = new Dictionary<string, int>();

        public RebarCreator(Document doc)
        {
            // The constructor resolves hooks at once, so the document must already hold any hook
            // types that should be picked up.
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            ResolveHooks();
        }

        private void ResolveHooks()
        {
            // Takes the first hook type whose name contains "90", case-insensitive; the match
            // depends on collector order when several qualify.
            _hook90 = new FilteredElementCollector(_doc).OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>().FirstOrDefault(h => h.Name.IndexOf("90", StringComparison.OrdinalIgnoreCase) >= 0);
            // A type whose name contains "135" or "seismic" counts as the 135° hook.
            _hook135 = new FilteredElementCollector(_doc).OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>().FirstOrDefault(h => h.Name.IndexOf("135", StringComparison.OrdinalIgnoreCase) >= 0 || h.Name.IndexOf("seismic", StringComparison.OrdinalIgnoreCase) >= 0);

            Logger.Info($"Hooks: 90°={_hook90?.Name ?? "null"}, 135°={_hook135?.Name ?? "null"}");
        }

        /// <summary>Create Revit rebar instances in the host element for one lift.
        /// </summary>
        public IReadOnlyList<ElementId> CreateFromOutput(RebarOutput output, Element host, Transform? symBoxToHostOutlineTransform = null)
        {
            // A null view gives the model bounding box. A host without one yields an empty list
            // before anything is created.
            BoundingBoxXYZ? outline = host.get_BoundingBox(null);
            if (outline == null) return Array.Empty<ElementId>();

            // Runs on the output before any bar is read, so the later dispatch and stamping see
            // the marks this call leaves behind.
            RenvaRix.Core.Schedules.RebarOutputCollapser.UniquifyVariableMarks(output);

            // Infrastructure and hooks are ensured before the shape map is read, because placement
            // needs them.
            RebarInfrastructureProvisioner.EnsureAll(_doc);

            if (_hook90 == null || _hook135 == null)
                ResolveHooks();

            var shapes = RebarShapeRegistrar.GetShapeMap(_doc);

            // Build the cage coordinate frame from host bounding box.
            var ctx = new Ctx(outline);

            // Only outputs with a Foundation, Strip or PileCap zone on at least one bar try
            // rotated-footing localization.
            bool foundZones = System.Linq.Enumerable.Any(output.Bars, b =>
            {
                string bz = b.Zone ?? "";
                return bz.StartsWith("Foundation", System.StringComparison.OrdinalIgnoreCase) ||
                       bz.StartsWith("Strip", System.StringComparison.OrdinalIgnoreCase) || bz.StartsWith("PileCap", System.StringComparison.OrdinalIgnoreCase);
            });
            bool loc = foundZones && ctx.TryLocalizeRotatedFooting(host);
            if (!loc)
            {
                // The localizers short-circuit: the first that succeeds fixes the frame, and
                // ApplyLocationCurve runs only when every Try* fails.
                if (!ctx.TryLocalizeSlantedColumn(host) && !ctx.TryLocalizeSkewBeam(host) && !ctx.TryLocalizeRotatedColumn(host))
                    ctx.ApplyLocationCurve(host);
            }

            // Slope is applied only to structural-beam family instances, on top of whatever
            // localization already set.
            if (host is FamilyInstance fiBeam && fiBeam.StructuralType == StructuralType.Beam)
                ctx.ApplyBeamSlope(host);

            // When the output carries a host depth, the frame is clamped to it, e.g. to a pile-cap
            // top.
            if (output.HostDepthMm.HasValue)
                ctx.ClampToPileCapTop(output.HostDepthMm.Value);

            if (output.LiftZBottomMm.HasValue && output.LiftZTopMm.HasValue)
            {
                Logger.Info($"  Per-lift placement: lift index {output.LiftIndex} " +
                    $"Z={output.LiftZBottomMm:F0}–{output.LiftZTopMm:F0} mm");
                // This output-level lift range shapes the frame before the fallback Z values are
                // read below.
                ctx.ApplyLiftRange(output.LiftZBottomMm.Value, output.LiftZTopMm.Value);
            }

            var createdIds = new List<ElementId>();

            Logger.Info("════════════════════════════════════════════════════════════════");
            Logger.Info($"  PROPAGATION RUN  host={host.Name}  bars={output.Bars.Count}");
            if (ctx.HasLocationCurve)
            {
                Logger.Info($"  Beam LocationCurve: {ctx.SpanStart} → {ctx.SpanEnd}  (Span={ctx.SpanFt * 304.8:F0}mm)");
            }
            else
            {
                Logger.Info($"  Beam BBox: Min={ctx.Min} Max={ctx.Max}  (Span={ctx.SpanFt * 304.8:F0}mm) [no LocationCurve]");
            }
            Logger.Info(
                $"  Ctx resolved: SpansX={ctx.SpansX}, Dx={ctx.Dx * 304.8:F0}mm, " +
                $"Dy={ctx.Dy * 304.8:F0}mm, Dz={ctx.Dz * 304.8:F0}mm, " +
                $"Min=({ctx.Min.X * 304.8:F0},{ctx.Min.Y * 304.8:F0},{ctx.Min.Z * 304.8:F0})mm, " +
                $"Max=({ctx.Max.X * 304.8:F0},{ctx.Max.Y * 304.8:F0},{ctx.Max.Z * 304.8:F0})mm");
            Logger.Info("════════════════════════════════════════════════════════════════");
            // Logs every bar the engine emitted before placement starts, so emitted and placed
            // counts can be compared.
            foreach (var b in output.Bars)
            {
                Logger.Info($"  Engine emit: {b.BarMark} SC={b.ShapeCode} ø{(int)b.Diameter} count={b.Count}");
            }

            // CRASH-RESILIENT diagnostic log — writes BEFORE each bar placement
            // so the last line in the log (after any crash) identifies the
            // killer bar.
            string barCrashLog = $@"C:\Temp\RenvaRix_BarCrash_{DateTime.Now:yyyyMMdd_HHmmss}.log";
            // Directory creation failures are swallowed; the later appends are wrapped too, so
            // logging can never stop placement.
            try { Directory.CreateDirectory(@"C:\Temp"); } catch { }

            int idx = 0;
            // The values are taken after any output-level lift range is applied and converted to
            // mm, because ApplyLiftRange takes millimetres.
            double fallbackZFt = ctx.Min.Z * 304.8;       // fallback = element bounding-box min (mm)
            double fallbackTopFt = ctx.Max.Z * 304.8;     // fallback = element bounding-box max (mm)
            foreach (var bar in output.Bars)
            {
                // The frame is shared by every bar, so each bar resets the Z range; without this,
                // one bar's lift range would carry into the next.
                if (bar.LiftZBottomMm.HasValue && bar.LiftZTopMm.HasValue)
                    ctx.ApplyLiftRange(bar.LiftZBottomMm.Value, bar.LiftZTopMm.Value);
                else
                    ctx.ApplyLiftRange(fallbackZFt, fallbackTopFt);

                // Mark BEFORE placement attempt — if crash occurs, this line identifies the bar.
                try
                {
                    // The STARTING line is written before Dispatch, so if the process dies
                    // mid-bar, the log's last line names that bar.
                    File.AppendAllText(barCrashLog,
                        $"[{DateTime.Now:HH:mm:ss.fff}] STARTING bar #{idx} {bar.BarMark ?? "?"} | SC={bar.ShapeCode} | Zone={bar.Zone}" +
                        (bar.LiftZBottomMm.HasValue ? $" | LiftZ=[{bar.LiftZBottomMm:F0}, {bar.LiftZTopMm:F0}]" : "") + "\n");
                }
                catch { }
                // One failing bar is logged and skipped, and the loop goes on. Ids are added
                // before stamping, so a stamping failure still keeps them in the result.
                try
                {
                    var ids = Dispatch(bar, host, ctx, shapes);
                    createdIds.AddRange(ids);
                    StampMarkParameters(ids, bar, output.MemberMark, host, output.LiftIndex);
                    Logger.Info($"Bar {bar.BarMark} ({bar.ShapeCode}): placed {ids.Count}");
                    try { File.AppendAllText(barCrashLog, $"[{DateTime.Now:HH:mm:ss.fff}]   OK ({ids.Count} placed)\n"); } catch { }
                }
                catch (Exception ex) { Logger.Warn($"Bar {bar.BarMark} ({bar.ShapeCode}) FAILED: {ex.GetType().Name}: {ex.Message}"); try { File.AppendAllText(barCrashLog, $"[{DateTime.Now:HH:mm:ss.fff}]   FAILED: {ex.GetType().Name}: {ex.Message}\n"); } catch { } }
                idx++;
            }

            // Skewed members: rotate the placed bars about a vertical axis through the skew centre.
            if (ctx.SkewAngle != 0.0 && ctx.SkewCenter != null && createdIds.Count > 0)
            {
                // Bars already built in world orientation are left in place.
                try
                {
                    // When the created count equals the NoRotate count, every bar is taken as
                    // world-built and nothing rotates; otherwise NoRotate ids are filtered out.
                    var rotateIds = createdIds.Count == ctx.NoRotate.Count
                        ? new List<ElementId>()
                        : createdIds.Where(id => !ctx.NoRotate.Contains(id)).ToList();
                    if (rotateIds.Count > 0)
                    {
                        // A fresh XYZ built from SkewCenter serves as the pivot, and the axis is
                        // one foot long up BasisZ.
                        var pivot = new Autodesk.Revit.DB.XYZ(ctx.SkewCenter.X, ctx.SkewCenter.Y, ctx.SkewCenter.Z);
                        var tiltAxis = Line.CreateBound(pivot, pivot + XYZ.BasisZ);

                        ElementTransformUtils.RotateElements(_doc, rotateIds, tiltAxis, ctx.SkewAngle);
                        Logger.Info($"  Skew-beam: rotated {rotateIds.Count} bars by " +
                            $"{ctx.SkewAngle * 180 / Math.PI:F1}° onto beam axis " +
                            $"({ctx.NoRotate.Count} world-built bars left in place).");
                    }
                }
                catch (Exception ex) { Logger.Warn($"Skew-beam rotation failed: {ex.Message}"); }
            }

            // Sloped beams: tilt the placed bars about the slope axis through the slope centre.
            if (ctx.SlopeAngle != 0.0 && ctx.SlopeCenter != null && ctx.SlopeAxis != null && createdIds.Count > 0)
            {
                // The tilt uses the same NoRotate selection as the skew step.
                try
                {
                    var rotateIds = createdIds.Count == ctx.NoRotate.Count
                        ? new List<ElementId>()
                        : createdIds.Where(id => !ctx.NoRotate.Contains(id)).ToList();
                    if (rotateIds.Count > 0)
                    {
                        var pivot = ctx.SlopeCenter;
                        var line = Line.CreateBound(pivot, pivot + ctx.SlopeAxis);
                        ElementTransformUtils.RotateElements(_doc, rotateIds, line, ctx.SlopeAngle);
                        Logger.Info($"  Ramped-beam: tilted {rotateIds.Count} bars by " +
                            $"{ctx.SlopeAngle * 180 / Math.PI:F1}° onto the sloped axis " +
                            $"({ctx.NoRotate.Count} world-built bars left in place).");
                    }
                }
                catch (Exception ex) { Logger.Warn($"Ramped-beam slope tilt failed: {ex.Message}"); }
            }

            try { File.AppendAllText(barCrashLog, $"[{DateTime.Now:HH:mm:ss.fff}] ALL BARS PROCESSED. {createdIds.Count} succeeded.\n"); } catch { }
            // Returned ids include bars that were later rotated or tilted, and exclude bars whose
            // Dispatch threw.
            return createdIds;
        }

        // Stamps the host partition identity, the run-group bar mark, a unique per-instance mark
        // and a shape-code/note comment onto every placed bar.
        private void StampMarkParameters(IReadOnlyList<ElementId> ids, RebarDefinition def, string memberMark, Element host, int liftIndex = -1)
        {
            // Null or empty id lists are a no-op, so bars that placed nothing are never stamped.
            if (ids == null || ids.Count == 0) return;

            string hostElementKey = host?.Id?.ToString() ?? "0";
            string runMark = def?.BarMark ?? "?";
            // A non-negative lift index adds a 1-based suffix, e.g. mark "B1" at liftIndex 0
            // becomes "B1-L1".
            if (liftIndex >= 0) runMark = $"{runMark}-L{liftIndex + 1}";

            // Host identity is resolved once per host element and cached.
            if (!_elementIdentityCache.TryGetValue(hostElementKey, out string? baseRangedMark))
            {
                try
                {
                    // Any exception, or a blank identity, falls back to runMark. That fallback is
                    // cached for the host, so later bars on it reuse the first bar's run mark.
                    baseRangedMark = RenvaRix.Revit.Commands.GenerateBBSCommand.BuildElementPartitionIdentity(_doc, host!.Id);
                }
                catch { baseRangedMark = null; }
                if (string.IsNullOrWhiteSpace(baseRangedMark))
                    baseRangedMark = runMark;
                _elementIdentityCache[hostElementKey] = baseRangedMark!;
            }
            // The partition value gets the same 1-based lift suffix as runMark.
            string barMark = liftIndex >= 0 ? $"{baseRangedMark}-L{liftIndex + 1}" : baseRangedMark!;

            // Shape code "60" gives key "SC-60"; a null or empty shape code gives an empty key.
            string runMarkKey = def != null && !string.IsNullOrEmpty(def.ShapeCode) ? "SC-" + def.ShapeCode : string.Empty;
            string gPathComment = def?.Note ?? string.Empty;
            // Examples: SC "60" with note "top" gives "SC-60 | top"; SC "60" with no note gives
            // "SC-60"; no SC and no note gives runMark.
            string commentSuffix = runMarkKey.Length == 0
                ? (string.IsNullOrEmpty(gPathComment) ? runMark : gPathComment)
                : (gPathComment.Length == 0 ? runMarkKey : runMarkKey + " | " + gPathComment);

            for (int i = 0; i < ids.Count; i++)
            {
                var el = _doc.GetElement(ids[i]);
                if (el == null) continue;
                // Ids already stamped elsewhere keep their marks, but their loop index still
                // counts in the per-instance suffix numbering.
                if (_followAboveStamped.Contains(ids[i].ToString())) continue;
                if (_perBarMarkStamped.Contains(ids[i].ToString())) continue;
                // Several ids get 1-based suffixes ".1", ".2", …; a single id gets none, e.g.
                // "123.B1".
                string instSuffix = ids.Count > 1 ? $".{i + 1}" : string.Empty;

                string instanceRunMark = runMark;

                // The instance mark is host id, run mark, then suffix, e.g. host 123, run "B1-L2",
                // second bar gives "123.B1-L2.2".
                string instanceBoldMark = $"{hostElementKey}.{runMark}{instSuffix}";

                // Guarantee a unique instance mark across all hosts of this run.
                if (!_usedInstanceMarks.Add(instanceBoldMark))
                {
                    // On a clash, salts are tried from 2 upward ("…_2", "…_3") until HashSet.Add
                    // succeeds, so the mark is new to this creator.
                    int salt = 2;
                    do
                    {
                        instanceBoldMark = $"{hostElementKey}.{runMark}{instSuffix}_{salt++}";
                    }
                    while (!_usedInstanceMarks.Add(instanceBoldMark));
                }

                // The partition groups bars by host identity, the schedule mark holds the run
                // mark, and the model mark holds the unique instance mark.
                TrySetStringParam(el, BuiltInParameter.NUMBERING_PARTITION, barMark);
                TrySetStringParam(el, BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK, instanceRunMark);
                TrySetStringParam(el, BuiltInParameter.ALL_MODEL_MARK, instanceBoldMark);
                TrySetStringParam(el, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, commentSuffix);
            }
        }

        /// <summary>
        /// Writes a string parameter only if it exists, is writable and stores strings; other cases
        /// return quietly, and exceptions are logged, not thrown.
        /// </summary>
        private static void TrySetStringParam(Element el, BuiltInParameter bip, string value)
        {
            try
            {
                var p = el.get_Parameter(bip);
                if (p == null || p.IsReadOnly) return;
                if (p.StorageType != StorageType.String) return;
                // A null value is written as an empty string.
                p.Set(value ?? string.Empty);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Param {bip} set failed on element {el?.Id}: {ex.Message}");
            }
        }

        private IReadOnlyList<ElementId> Dispatch(RebarDefinition bar, Element host, Ctx ctx, Dictionary<string, RebarShape> shapes)
        {
            Logger.Info($"Dispatch: Mark={bar.BarMark} SC={bar.ShapeCode} Zone={bar.Zone} Count={bar.Count} A={bar.A:F0} B={bar.B:F0} D={bar.D:F0}");
            // With no bar type for this diameter and grade, the bar is skipped and an empty list
            // returned rather than thrown.
            var barType = GetBarType(bar.Diameter, bar.Grade);
            if (barType == null)
            {
                Logger.Warn($"Bar type {bar.Grade}{(int)bar.Diameter} could not be found OR created (RebarBarType.Create failed) — skipping {bar.BarMark}. Check the Revit journal for the underlying API error.");
                return Array.Empty<ElementId>();
            }

            double cover = 0.11482939632545931; // 35 mm in feet
            // Missing shape code and zone default to "20" and "" so the string tests below never
            // see null.
            string shapeCode = bar.ShapeCode ?? "20";
            string zone = bar.Zone ?? "";
            string mark = bar.BarMark ?? "";

            // Vertical hosts and walls are decided before any shape or zone test, so every bar in
            // them goes to PlaceVertical.
            if (ctx.IsVertical || host is Wall)
                return PlaceVertical(bar, barType, host, ctx, shapes, cover);
            if (ctx.IsFlat)
                return PlaceFlat(bar, barType, host, ctx, shapes, cover);

            // Clips need shape code 38 or 85 together with a clip zone or mark prefix; being
            // tested before the stirrup branch keeps SC-38 clips out of PlaceStirrup.
            bool isClip = (shapeCode == "38" || shapeCode == "85") &&
                (zone.Contains("Middle-Bar Closure") || zone.Contains("Intermediate Stirrup Leg") ||
                 mark.StartsWith("SC38C") || mark.StartsWith("SC85") || mark.StartsWith("M-CLIP") || mark.StartsWith("LIc"));

            if (shapeCode == "86" || zone == "Helix-SC86")
                return PlaceHelix(bar, barType, host, ctx, shapes, cover);
            if (isClip)
                return PlaceSC85Clip(bar, barType, host, ctx, shapes, cover);

            // Computed ahead but tested after the Diagonal branch, because
            // "Foundation-Bottom-Mat-Diagonal" also matches this Mat prefix.
            bool isMat = zone.StartsWith("Foundation-Bottom-Mat") || zone.StartsWith("Foundation-Top-Mat") ||
                         zone.StartsWith("Pad-Bottom-Mat") || zone.StartsWith("Pad-Top-Mat");

            if (zone.StartsWith("Strip-"))
                return PlaceStripFooting(bar, barType, host, ctx, shapes, cover);
            // D1/D2 foundation zones are checked before the Mat branches; their prefixes differ,
            // so they never overlap with Mat.
            if (zone.StartsWith("Foundation-Bottom-D1-") || zone.StartsWith("Foundation-Bottom-D2-") ||
                zone.StartsWith("Foundation-Top-D1-") || zone.StartsWith("Foundation-Top-D2-"))
                return PlaceFoundationRange5(bar, barType, host, ctx, shapes, cover);
            if (zone.StartsWith("Foundation-Bottom-Mat-Diagonal") || zone.StartsWith("Foundation-Top-Mat-Diagonal"))
                return PlaceFoundationMatDiagonal(bar, barType, host, ctx, shapes, cover);
            if (zone.StartsWith("PileCap-Perimeter-3Pile-"))
                return PlacePileCap3PilePerimeter(bar, barType, host, ctx, shapes, cover);
            if (isMat)
                return PlaceFoundationMat(bar, barType, host, ctx, shapes, cover);
            // A column starter needs both a mark ending in "S" and shape code 37.
            if (!string.IsNullOrEmpty(mark) && mark.EndsWith("S") && shapeCode == "37")
                return PlaceColumnStarter(bar, barType, host, ctx, shapes, cover);
            // This test comes after the 3-pile perimeter branch, so three-pile perimeters never
            // reach it.
            if (shapeCode == "60" && zone.StartsWith("PileCap-Perimeter"))
                return PlacePileCapPerimeter(bar, barType, host, ctx, shapes, cover);
            if (shapeCode == "38" && zone.Contains("Stirrup Closing Clip"))
                return PlaceClosingClip38(bar, barType, host, ctx, shapes, cover);

            // SC-38 counts as a stirrup only in a "Stirrups" zone; other SC-38 bars that pass the
            // clip tests fall through to the later branches.
            bool isStirrup38 = shapeCode == "38" && zone.Contains("Stirrups");
            bool isLink = shapeCode == "60" || shapeCode == "99-60" || shapeCode == "41";
            if (isLink || isStirrup38)
                return PlaceStirrup(bar, barType, host, ctx, shapes, cover);
            if (shapeCode == "72")
                return PlaceUBar(bar, barType, host, ctx, shapes, cover);
            if (zone.Contains("Closing Pin"))
                return PlaceClosingPin(bar, barType, host, ctx, shapes, cover);

            // Any bar matching no rule above is placed as a longitudinal bar.
            return PlaceLongBar(bar, barType, host, ctx, shapes, cover);
        }

        /// <summary>
        /// Builds one rectangular link in the plane across the span and sizes it to the cage.
        /// Placement first tries a shape-driven rebar scaled to the box, then falls back to
        /// MakeLink on four closed curves.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceStirrup(RebarDefinition bar, RebarBarType bType, Element host, Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
        {
            double width = ctx.IW(cv);
            // A positive B overrides the cage depth, e.g. B=500 gives about 1.640 ft; otherwise
            // the inner depth inside cover is used.
            double height = bar.B > 0 ? bar.B * MM2FT : ctx.ID(cv);
            double slabAbove = (bar.C > 0 ? bar.C : 0) * MM2FT;
            double slabBelow = (bar.D > 0 ? bar.D : 0) * MM2FT;
            bool integralSlab = slabAbove > 0 || slabBelow > 0;
            // With an integral slab below, the cage starts slabBelow under the covered bottom,
            // e.g. D=150 lowers it by about 0.492 ft.
            double originZ = ctx.Min.Z + cv - slabBelow;
            var origin = new XYZ(ctx.Min.X + cv, ctx.Min.Y + cv, originZ);
            if (integralSlab)
            {
                Logger.Info("PlaceStirrup: " + bar.BarMark + " integral-slab cage — " +
                    $"slabAbove={bar.C:F0}mm, slabBelow={bar.D:F0}mm, " +
                    $"cage h={height * 304.8:F0}mm (vs beam stem {ctx.ID(cv) * 304.8:F0}mm). " +
                    "Origin Z dropped by slabBelow.");
            }

            XYZ normal, p0, p1, p2, p3;
            // p0→p1 runs across the width and p1→p2 up the height; the normal lies along the span,
            // so the link stands across the member.
            if (ctx.SpansX)
            {
                p0 = origin;
                p1 = new XYZ(origin.X, origin.Y + width, origin.Z);
                p2 = new XYZ(origin.X, origin.Y + width, origin.Z + height);
                p3 = new XYZ(origin.X, origin.Y, origin.Z + height);
                normal = XYZ.BasisX;
            }
            else
            {
                p0 = origin;
                p1 = new XYZ(origin.X + width, origin.Y, origin.Z);
                p2 = new XYZ(origin.X + width, origin.Y, origin.Z + height);
                p3 = new XYZ(origin.X, origin.Y, origin.Z + height);
                normal = XYZ.BasisY;
            }

            // Sides shorter than MIN_L mean cover has eaten the section, so no link is created.
            if ((p1 - p0).GetLength() < MIN_L || (p2 - p1).GetLength() < MIN_L)
            {
                Logger.Warn("Stirrup too small for cover on " + bar.BarMark);
                return Array.Empty<ElementId>();
            }

            // The shape lookup tries the bar's own code first, then "60", then "38"; a null shape
            // skips Stage 1 and goes to MakeLink with a null shape.
            string shapeCode = bar.ShapeCode ?? "60";
            shapes.TryGetValue(shapeCode, out RebarShape? shape);
            if (shape == null) shapes.TryGetValue("60", out shape);
            if (shape == null) shapes.TryGetValue("38", out shape);
            Logger.Info("Stirrup [" + shapeCode + "] → shape:" + (shape?.Name ?? "null"));

            Rebar? rebar = null;
            if (shape != null)
            {
                try
                {
                    // xVec and yVec match the p0→p1 and p0→p3 edges, so ScaleToBox stretches the
                    // shape over the same rectangle that Closed4 would trace.
                    XYZ xVec = ctx.SpansX ? XYZ.BasisY : XYZ.BasisX;
                    XYZ yVec = XYZ.BasisZ;
                    rebar = Rebar.CreateFromRebarShape(_doc, shape, bType, host, p0, xVec, yVec);
                    if (rebar != null)
                    {
                        try
                        {
                            rebar.GetShapeDrivenAccessor().ScaleToBox(p0, xVec * width, yVec * height);
                            Logger.Info("Stirrup SC-" + shapeCode + " placed (Stage 1: shape-driven + ScaleToBox)");
                        }
                        catch (Exception scaleEx)
                        {
                            Logger.Warn("Stirrup SC-" + shapeCode + " ScaleToBox failed: " + scaleEx.Message + " " +
                                $"— deleting orphaned bar {rebar.Id} and falling back to MakeLink.");
                            // The unscaled bar is deleted before the fallback, so a failed Stage 1
                            // never leaves an extra bar in the host.
                            try { _doc.Delete(rebar.Id); } catch { }
                            rebar = null;
                        }
                    }
                }
                catch (Exception createEx)
                {
                    Logger.Warn("Stirrup CreateFromRebarShape(" + shapeCode + ") failed: " + createEx.Message);
                    // If the exception came after creation, the partly built bar is removed too.
                    if (rebar != null)
                    {
                        try { _doc.Delete(rebar.Id); } catch { }
                    }
                    rebar = null;
                }
            }

            if (rebar == null)
            {
                var curves = Closed4(p0, p1, p2, p3);
                rebar = MakeLink(host, bType, shape, curves, normal, shapeCode);
                if (rebar != null)
                    Logger.Warn("Stirrup SC-" + shapeCode + " placed (Stage 2: MakeLink fallback — may schedule as SC-52)");
            }
            if (rebar == null) return Array.Empty<ElementId>();

            // Only the one created link is distributed and tagged, and its id is returned;
            // DistSpan and Tag run after both placement stages.
            DistSpan(rebar, bar, ctx, cv, false);
            Tag(rebar, bar);
            return new[] { rebar.Id };
        }
    }
}
