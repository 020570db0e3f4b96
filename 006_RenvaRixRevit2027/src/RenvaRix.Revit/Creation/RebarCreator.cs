/*
 * Turns a calculator's RebarOutput into Revit Rebar elements inside one host element.
 * CreateFromOutput first localizes a Ctx around the host's bounding box through a chain of
 * localizers, then applies a depth clamp and a lift Z-range. It then loops over the bars: it sets
 * each bar's Z-range, sends the bar to a placer chosen by shape code, zone and mark, and stamps
 * mark parameters on the new elements. Last, it rotates the created bars for skew or slope. The
 * stirrup and U-bar placers try shape-driven creation with ScaleToBox first and fall back to
 * curve-built links. Mark and identity sets live on the instance, so uniqueness holds across every
 * call made on one creator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;

namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        /// <summary>
        /// Document used by every collector, creation, deletion, parameter write and rotation in
        /// this class; the constructor rejects null.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Feet per millimetre, because Revit internal lengths are in feet. For example, 35 mm *
        /// MM2FT ≈ 0.1148 ft. Log lines convert back inline with * 304.8.
        /// </summary>
        private const double MM2FT = 1.0 / 304.8;
        /// <summary>
        /// Smallest stirrup leg length accepted, in feet (0.01 ft ≈ 3 mm); PlaceStirrup returns
        /// nothing when a leg is shorter.
        /// </summary>
        private const double MIN_L = 0.01;
        /// <summary>
        /// Hook types found by a name substring; each stays null when no hook type name matches,
        /// and CreateFromOutput retries the lookup then.
        /// </summary>
        private RebarHookType _hook90, _hook135;

        /// <summary>
        /// Hooks are resolved once here, so every later placement call can read them without
        /// querying the document again.
        /// </summary>
        public RebarCreator(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            ResolveHooks();
        }

        /// <summary>
        /// Each query takes the first RebarHookType in collector order whose name contains the
        /// text, ignoring case. The 90° match looks for "90"; the 135° match accepts "135" or
        /// "seismic". A name containing both "90" and "135" can fill both fields.
        /// </summary>
        private void ResolveHooks()
        {
            _hook90 = new FilteredElementCollector(_doc).OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>().FirstOrDefault(h => h.Name.IndexOf("90", StringComparison.OrdinalIgnoreCase) >= 0);
            _hook135 = new FilteredElementCollector(_doc).OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>().FirstOrDefault(h => h.Name.IndexOf("135", StringComparison.OrdinalIgnoreCase) >= 0
                    || h.Name.IndexOf("seismic", StringComparison.OrdinalIgnoreCase) >= 0);
            // Logs "null" for a hook that was not found, so a missing hook type shows in the log
            // before placement starts.
            Logger.Info("Hooks: 90°=" + (_hook90?.Name ?? "null") + ", 135°=" + (_hook135?.Name ?? "null"));
        }

        /// <summary>
        /// Per-column mapping of placed Revit main bar → its plan position (mm).
        /// </summary>
        private readonly Dictionary<ElementId, List<XYZ>> _columnMainPlan
            = new Dictionary<ElementId, List<XYZ>>();

        /// <summary>
        /// Instance marks already issued by this creator. Add returning false signals a clash, and
        /// StampMarkParameters then appends _2, _3 and so on. The set lives as long as the
        /// instance, so marks stay unique across several CreateFromOutput calls.
        /// </summary>
        private readonly HashSet<string> _usedInstanceMarks = new HashSet<string>();
        // Element ids already stamped by an earlier pass; StampMarkParameters skips them.
        private readonly HashSet<string> _followAboveStamped = new HashSet<string>();

        /// <summary>
        /// Element id strings that StampMarkParameters skips, in the same way as
        /// _followAboveStamped.
        /// </summary>
        private readonly HashSet<string> _perBarMarkStamped = new HashSet<string>();
        /// <summary>
        /// Maps a host id string to its partition identity, so BuildElementPartitionIdentity runs
        /// at most once per host for this creator.
        /// </summary>
        private readonly Dictionary<string, string> _elementIdentityCache = new Dictionary<string, string>();

        /// Bar types whose hooks have already been conformed in this session.
        private readonly HashSet<ElementId> _conformedBarTypes = new HashSet<ElementId>();

        /// Per-base-mark running counter for instance marks.
        private readonly Dictionary<string, int> _markCounters = new Dictionary<string, int>();

        /// <summary>
        /// Returns the ids of every Rebar created, in bar order, including bars whose later
        /// rotation failed. It returns an empty array when the host has no bounding box. One bar
        /// failing does not stop the others unless the failure is one of the exception types
        /// rethrown in the loop.
        /// </summary>
        public IReadOnlyList<ElementId> CreateFromOutput(
            RebarOutput output, Element host, Transform a = null /* legacy ignored */)
        {
            // Passing a null view asks for the model bounding box; every placer's Min/Max/Dx/Dy/Dz
            // derives from it.
            var bbox = host.get_BoundingBox(null);
            // Exit before any document changes, so a host with no geometry leaves the model
            // untouched.
            if (bbox == null) return Array.Empty<ElementId>();

            // Marks are made unique on the output before any bar is placed, so Dispatch logs and
            // the stamped marks all use the final values.
            RenvaRix.Core.Schedules.RebarOutputCollapser.UniquifyVariableMarks(output);

            // Project-level rebar prerequisites are ensured before shapes are read or any bar is
            // created.
            RebarInfrastructureProvisioner.EnsureAll(_doc);

            // Make sure hooks are resolved
            if (_hook90 == null || _hook135 == null) ResolveHooks();

            // Shape map keyed by shape code text such as "60" or "72"; placers look up their code
            // here and try fallbacks when it is missing.
            var shapes = RebarShapeRegistrar.GetShapeMap(_doc);
            // The context starts as the world-aligned host bounding box; the localizers below may
            // re-express it along the host's own axis.
            var ctx = new Ctx(bbox);

            // Foundation-type runs try the rotated-footing frame first and fall
            // back to the same axis localizers as every other host.
            var foundationHost = output.Bars.Any(b =>
            {
                // A null zone counts as empty, so it never marks the run as a foundation.
                var z = b.Zone ?? "";
                return z.StartsWith("Foundation", StringComparison.OrdinalIgnoreCase)
                    || z.StartsWith("Strip",      StringComparison.OrdinalIgnoreCase)
                    || z.StartsWith("PileCap",    StringComparison.OrdinalIgnoreCase);
            });
            if (foundationHost)
            {
                // Foundation runs try the rotated-footing frame first; only when it declines does
                // the run fall through to the same axis chain other hosts use.
                var foundationLocalized = ctx.TryLocalizeRotatedFooting(host);
                if (!foundationLocalized)
                {
                    // Short-circuit order: the first localizer that returns true wins, and
                    // ApplyLocationCurve runs only when none of the three applied.
                    if (!ctx.TryLocalizeSlantedColumn(host)
                     && !ctx.TryLocalizeSkewBeam(host)
                     && !ctx.TryLocalizeRotatedColumn(host))
                        ctx.ApplyLocationCurve(host);
                }
            }
            else
            {
                // Localize the bbox onto the host's actual axis so every
                // downstream placer reads the localized Min/Max/Dx/Dy/Dz.
                //
                // Order:
                //   1. TryLocalizeSlantedColumn
                //   2. TryLocalizeSkewBeam
                //   3. TryLocalizeRotatedColumn
                //   4. ApplyLocationCurve fallback for everything else.
                var deckHost = host as FamilyInstance;
                // Only a FamilyInstance whose StructuralType is Beam gets the extra slope step
                // below; a beam placed as another host type does not.
                var isStructuralBeam = deckHost != null
                    && deckHost.StructuralType == StructuralType.Beam;
                // Same short-circuit chain as the foundation fallback; the first true result stops
                // the chain.
                if (!ctx.TryLocalizeSlantedColumn(host)
                    && !ctx.TryLocalizeSkewBeam(host)
                    && !ctx.TryLocalizeRotatedColumn(host))
                    ctx.ApplyLocationCurve(host);

                // Structural-beam hosts additionally get the beam slope applied.
                if (isStructuralBeam) ctx.ApplyBeamSlope(host);
            }

            // If the upstream calculator stamped the physical host depth,
            // clamp the placement range to it. No-op when HostDepthMm is null.
            if (output.HostDepthMm.HasValue)
                ctx.ClampToPileCapTop(output.HostDepthMm.Value);

            // Apply the per-lift Z-range AFTER every host-geometry localizer
            // has run, so none of them can overwrite it. Bars that carry
            // their own LiftZBottomMm / LiftZTopMm override it per bar below;
            // bars with null bounds keep this range.
            if (output.LiftZBottomMm.HasValue && output.LiftZTopMm.HasValue)
            {
                // Logs the run-level lift bounds in whole millimetres before they are applied to
                // the context.
                Logger.Info($"  Per-lift placement: lift index {output.LiftIndex} " +
                            $"Z={output.LiftZBottomMm:F0}–{output.LiftZTopMm:F0} mm");
                // Applied after the localizers and the depth clamp, so neither can overwrite this
                // Z-range.
                ctx.ApplyLiftRange(output.LiftZBottomMm.Value, output.LiftZTopMm.Value);
            }

            // Collects ids from every bar in order; the skew and slope rotations and the return
            // value all use this list.
            var created = new List<ElementId>();

            Logger.Info("════════════════════════════════════════════════════════════════");
            Logger.Info($"  PROPAGATION RUN  host={host.Name}  bars={output.Bars.Count}");
            // Logs the span from the location curve when one was found, otherwise from the
            // bounding box, with feet converted to mm.
            if (ctx.HasLocationCurve)
                Logger.Info($"  Beam LocationCurve: {ctx.SpanStart} → {ctx.SpanEnd}  (Span={ctx.SpanFt*304.8:F0}mm)");
            else
                Logger.Info($"  Beam BBox: Min={ctx.Min} Max={ctx.Max}  (Span={ctx.SpanFt*304.8:F0}mm) [no LocationCurve]");
            // Logs the context every placer will read, converted to millimetres, so a bad
            // placement can be traced back to the localized box.
            Logger.Info($"  Ctx resolved: SpansX={ctx.SpansX}, Dx={ctx.Dx*304.8:F0}mm, " +
                        $"Dy={ctx.Dy*304.8:F0}mm, Dz={ctx.Dz*304.8:F0}mm, " +
                        $"Min=({ctx.Min.X*304.8:F0},{ctx.Min.Y*304.8:F0},{ctx.Min.Z*304.8:F0})mm, " +
                        $"Max=({ctx.Max.X*304.8:F0},{ctx.Max.Y*304.8:F0},{ctx.Max.Z*304.8:F0})mm");
            Logger.Info("════════════════════════════════════════════════════════════════");
            // One line per bar as received, logged before any placement, so the log shows what was
            // requested even when placement fails partway.
            foreach (var bb in output.Bars)
                Logger.Info($"  Engine emit: {bb.BarMark} SC={bb.ShapeCode} ø{(int)bb.Diameter} count={bb.Count}");

            // Per-bar progress log appended to disk so the failing bar can be
            // identified afterwards. Per-run unique log path so stale logs
            // from previous runs are never mistaken for the current one.
            var crashLog = $@"C:\Temp\RenvaRix_BarCrash_{System.DateTime.Now:yyyyMMdd_HHmmss}.log";
            // Directory creation failure is ignored; every later append has its own try, so
            // logging can never stop placement.
            try { System.IO.Directory.CreateDirectory(@"C:\Temp"); } catch { }

            // Used only to number bars in the progress log.
            int barIndex = 0;
            // Captured after the run-level lift range was applied, so bars without their own
            // bounds return to that range instead of inheriting the previous bar's per-bar range.
            // For example, Min.Z = 3 ft gives 914.4 mm.
            var hostMinZms = ctx.Min.Z * 304.8;
            var hostMaxZms = ctx.Max.Z * 304.8;
            foreach (var bar in output.Bars)
            {
                // Every bar resets the Z-range before it is dispatched; without the else branch,
                // one bar's lift bounds would leak into the next.
                if (bar.LiftZBottomMm.HasValue && bar.LiftZTopMm.HasValue)
                    ctx.ApplyLiftRange(bar.LiftZBottomMm.Value, bar.LiftZTopMm.Value);
                else
                    ctx.ApplyLiftRange(hostMinZms, hostMaxZms);
                // The STARTING line is written before Dispatch, so a bar that brings the process
                // down is the last one named in the log.
                try
                {
                    System.IO.File.AppendAllText(crashLog,
                        $"[{System.DateTime.Now:HH:mm:ss.fff}] STARTING bar #{barIndex} " +
                        $"{bar.BarMark ?? "?"} | SC={bar.ShapeCode} | Zone={bar.Zone}" +
                        (bar.LiftZBottomMm.HasValue ? $" | LiftZ=[{bar.LiftZBottomMm:F0}, {bar.LiftZTopMm:F0}]" : "") + "\n");
                }
                catch { /* log path may be unavailable; never block placement */ }
                // Per-bar isolation: a bar that throws is logged and skipped, and the loop moves
                // on to the next bar.
                try
                {
                    // Ids are added to created before stamping, so they stay in the result even if
                    // stamping throws afterwards.
                    var barIds = Dispatch(bar, host, ctx, shapes);
                    created.AddRange(barIds);
                    // Stamp Mark parameters on the just-placed Rebar(s)
                    // so the BBS generator can read them downstream.
                    StampMarkParameters(barIds, bar, output.MemberMark, host, output.LiftIndex);
                    // Logs how many elements this bar produced; zero means the placer chose to
                    // skip the bar rather than throw.
                    Logger.Info($"Bar {bar.BarMark} ({bar.ShapeCode}): placed {barIds.Count}");
                    try
                    {
                        System.IO.File.AppendAllText(crashLog,
                            $"[{System.DateTime.Now:HH:mm:ss.fff}]   OK ({barIds.Count} placed)\n");
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    // Logs the exception type and message, so a skipped bar is visible without a
                    // debugger.
                    Logger.Warn($"Bar {bar.BarMark} ({bar.ShapeCode}) FAILED: {ex.GetType().Name}: {ex.Message}");
                    try
                    {
                        System.IO.File.AppendAllText(crashLog,
                            $"[{System.DateTime.Now:HH:mm:ss.fff}]   FAILED: {ex.GetType().Name}: {ex.Message}\n");
                    }
                    catch { }
                    
                    // These three exception types are rethrown and abort the whole run, including
                    // the rotation steps. Every other exception is absorbed here.
                    if (ex is System.AccessViolationException or System.OverflowException or System.Runtime.InteropServices.SEHException)
                        throw;
                }
                // Advanced on success and on absorbed failure alike, so log numbering matches the
                // position in output.Bars.
                barIndex++;
            }

            // Skew-beam post-rotation: if the beam axis has an XY component,
            // rotate the world-built bars onto it about the skew centre.
            // Bars listed in ctx.NoRotate are left in place.
            if (ctx.SkewAngle != 0.0 && ctx.SkewCenter != null && created.Count > 0)
            {
                try
                {
                    // Ids in ctx.NoRotate stay where they were built. When created and NoRotate
                    // have equal counts, the list is left empty and nothing is rotated.
                    var rotateIds = created.Count == ctx.NoRotate.Count
                        ? new List<ElementId>()
                        : created.Where(id => !ctx.NoRotate.Contains(id)).ToList();
                    if (rotateIds.Count > 0)
                    {
                        // A copy of the skew centre; the rotation axis is a vertical unit line
                        // through it.
                        var rc  = ctx.SkewCenter;
                        var pos = new XYZ(rc.X, rc.Y, rc.Z);
                        var axisLine = Line.CreateBound(pos, pos + XYZ.BasisZ);
                        // Rotates all selected bars in one call about the vertical axis by
                        // SkewAngle, which is in radians.
                        ElementTransformUtils.RotateElements(
                            _doc, rotateIds, axisLine, ctx.SkewAngle);
                        // Radians are converted for the log: 0.5236 rad * 180 / π prints as 30.0°.
                        Logger.Info($"  Skew-beam: rotated {rotateIds.Count} bars by {ctx.SkewAngle * 180.0 / System.Math.PI:F1}° onto beam axis "
                            + $"({ctx.NoRotate.Count} world-built bars left in place).");
                    }
                }
                catch (Exception ex)
                {
                    // A failed rotation leaves the bars in their world-built position, and they
                    // are still returned.
                    Logger.Warn("Skew-beam rotation failed: " + ex.Message);
                }
            }

            // Ramped-beam slope rotation: the world-built bars are rotated
            // about the slope centre onto the sloped axis. Same exclusion
            // logic as the skew branch above. Flat runs carry SlopeAngle = 0
            // and skip this entirely.
            if (ctx.SlopeAngle != 0.0 && ctx.SlopeCenter != null
                && ctx.SlopeAxis != null && created.Count > 0)
            {
                try
                {
                    // Same exclusion rule as the skew branch; ids in NoRotate are not tilted.
                    var rotateIds = created.Count == ctx.NoRotate.Count
                        ? new List<ElementId>()
                        : created.Where(id => !ctx.NoRotate.Contains(id)).ToList();
                    if (rotateIds.Count > 0)
                    {
                        var rc  = ctx.SlopeCenter;
                        var pos = new XYZ(rc.X, rc.Y, rc.Z);
                        // The tilt axis runs through the slope centre along SlopeAxis, unlike the
                        // vertical skew axis.
                        var axisLine = Line.CreateBound(pos, pos + ctx.SlopeAxis);
                        // Runs after the skew rotation, so a bar that is both skewed and sloped
                        // gets the skew turn first.
                        ElementTransformUtils.RotateElements(
                            _doc, rotateIds, axisLine, ctx.SlopeAngle);
                        Logger.Info($"  Ramped-beam: tilted {rotateIds.Count} bars by {ctx.SlopeAngle * 180.0 / System.Math.PI:F1}° onto the sloped axis "
                            + $"({ctx.NoRotate.Count} world-built bars left in place).");
                    }
                }
                catch (Exception ex)
                {
                    // A failed tilt leaves the bars flat but keeps them in the result.
                    Logger.Warn("Ramped-beam slope tilt failed: " + ex.Message);
                }
            }

            // Written even when some bars failed; the count shows only the elements created.
            try { System.IO.File.AppendAllText(crashLog,
                $"[{System.DateTime.Now:HH:mm:ss.fff}] ALL BARS PROCESSED. {created.Count} succeeded.\n"); }
            catch { }

            // The list includes bars whose rotation failed, because rotation failure is only
            // logged.
            return created;
        }

        /// <summary>
        /// Stamp mark parameters on every just-placed Rebar so the BBS
        /// generator can read them. If the element has been deleted or the
        /// parameter is read-only, the stamp is skipped silently.
        /// </summary>
        private void StampMarkParameters(IReadOnlyList<ElementId> ids,
            RenvaRix.Core.Models.RebarDefinition def, string memberMark, Element host, int liftIndex = -1)
        {
            // Null or empty ids stamp nothing; the identity cache is not filled in that case.
            if (ids == null || ids.Count == 0) return;
            // A missing host or id gives host key "0", so instance marks still get a prefix.
            var hostId = host?.Id?.ToString() ?? "0";
            // The lift index is zero-based: liftIndex 0 gives "-L1" and 1 gives "-L2". Negative
            // means no lift.
            var baseBarMark = def?.BarMark ?? "?";
            // Stamp lift index if provided (e.g. SC-20 → SC-20-L2)
            if (liftIndex >= 0) baseBarMark = $"{baseBarMark}-L{liftIndex + 1}";
            var barMark = baseBarMark;
            // On a cache miss, the identity is built once for the host and reused for every later
            // bar on that host.
            if (!_elementIdentityCache.TryGetValue(hostId, out var identityBase))
            {
                try
                {
                    // Any exception is turned into null, so a failed lookup falls back instead of
                    // stopping the stamp.
                    identityBase = RenvaRix.Revit.Commands.GenerateBBSCommand.BuildElementPartitionIdentity(
                        _doc, host.Id);
                }
                catch
                {
                    identityBase = null;
                }
                // The fallback is the bar mark of the first bar stamped for this host, and that
                // value stays cached for the host's later bars too.
                if (string.IsNullOrWhiteSpace(identityBase))
                    identityBase = barMark;
                _elementIdentityCache[hostId] = identityBase!;
            }
            // Per-lift partition identity — each lift's rebars get a distinct
            // element identity.
            var elementIdentity = liftIndex >= 0 ? $"{identityBase}-L{liftIndex + 1}" : identityBase;

            // Grouping key: shape code plus role.
            var shapeTypeMark = def != null && !string.IsNullOrEmpty(def.ShapeCode)
                ? $"SC-{def.ShapeCode}"
                : string.Empty;
            // Role comes from the definition's Note; a null definition gives empty shape and role
            // parts.
            var roleTypeMark = def?.Note ?? string.Empty;
            // ShapeCode "60" with Note "Top" gives "SC-60 | Top"; "60" with no note gives "SC-60";
            // with no shape code and no note, the bar mark is used.
            var typeMark = shapeTypeMark.Length == 0
                ? (string.IsNullOrEmpty(roleTypeMark) ? barMark : roleTypeMark)
                : (roleTypeMark.Length == 0 ? shapeTypeMark : shapeTypeMark + " | " + roleTypeMark);
            // The loop index i sets the suffix, so mark order follows the order of ids returned by
            // the placer.
            for (int i = 0; i < ids.Count; i++)
            {
                // Deleted or missing elements are skipped and consume no instance mark.
                var el = _doc.GetElement(ids[i]);
                if (el == null) continue;
                // Elements already stamped by an earlier pass keep their values and are not
                // overwritten.
                if (_followAboveStamped.Contains(ids[i].ToString())) continue;
                if (_perBarMarkStamped.Contains(ids[i].ToString())) continue;

                // A suffix is added only when one definition produced several elements: ".1",
                // ".2", and so on.
                string suffix = ids.Count > 1 ? $".{i+1}" : string.Empty;
                // For example, host "12345", bar mark "B1-L2", second of three ids gives
                // "12345.B1-L2.2".
                var provisionalInstanceMark = hostId + "." + barMark + suffix;
                // On a clash the candidates are "…_2", "…_3", and so on until Add succeeds; the
                // winning mark is reserved by that same Add.
                if (!_usedInstanceMarks.Add(provisionalInstanceMark))
                {
                    var uniqueIter = 2;
                    string uniqueMark;
                    do
                    {
                        uniqueMark = $"{provisionalInstanceMark}_{uniqueIter++}";
                    }
                    while (!_usedInstanceMarks.Add(uniqueMark));
                    provisionalInstanceMark = uniqueMark;
                }

                // Element identity — per lift, unique per Revit element.
                TrySetStringParam(el, (BuiltInParameter)(-1154614), elementIdentity);
                // Receives the bar mark, including any lift suffix; like the other writes, it is
                // skipped on elements that lack the parameter.
                TrySetStringParam(el, (BuiltInParameter)(-1017032), barMark);
                // The instance mark is unique within this creator, because it was reserved in
                // _usedInstanceMarks above.
                TrySetStringParam(el, BuiltInParameter.ALL_MODEL_MARK, provisionalInstanceMark);
                // Comments carry the grouping key built from shape code and role.
                TrySetStringParam(el, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, typeMark);
            }
        }

        /// <summary>
        /// Writes only when the parameter exists, is writable and stores a string; a null value is
        /// written as empty. Exceptions are logged and never thrown.
        /// </summary>
        private static void TrySetStringParam(Element el, BuiltInParameter bip, string value)
        {
            try
            {
                var p = el.get_Parameter(bip);
                if (p == null || p.IsReadOnly) return;
                if (p.StorageType != StorageType.String) return;
                p.Set(value ?? string.Empty);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Param {bip} set failed on element {el?.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Rules are tested in order and the first match wins, so moving a check changes which
        /// placer a bar reaches. A bar type that cannot be resolved skips the bar with a warning.
        /// </summary>
        private IReadOnlyList<ElementId> Dispatch(RebarDefinition bar, Element host,
            Ctx ctx, Dictionary<string, RebarShape> shapes)
        {
            Logger.Info($"Dispatch: Mark={bar.BarMark} SC={bar.ShapeCode} Zone={bar.Zone} Count={bar.Count} A={bar.A:F0} B={bar.B:F0} D={bar.D:F0}");
            // Looks up or creates the bar type by diameter and grade; null means neither worked.
            var bType = GetBarType(bar.Diameter, bar.Grade);
            if (bType == null) { Logger.Warn($"Bar type {bar.Grade}{(int)bar.Diameter} could not be found OR created (RebarBarType.Create failed) — skipping {bar.BarMark}. Check the Revit journal for the underlying API error."); return Array.Empty<ElementId>(); }

            // Cover is 35 mm for every placer, whatever the host or zone.
            double cv = 35.0 * MM2FT; // fixed 35 mm cover
            // A null shape code is treated as "20".
            string sc = bar.ShapeCode ?? "20";
            string zone = bar.Zone ?? "";
            string mark = bar.BarMark ?? "";

            // Vertical contexts and walls are taken first, so none of the zone or shape rules
            // below ever applies to them.
            if (ctx.IsVertical || host is Wall)
                return PlaceVertical(bar, bType, host, ctx, shapes, cv);
            // Flat contexts go to PlaceFlat before any shape-code test.
            if (ctx.IsFlat)
                return PlaceFlat(bar, bType, host, ctx, shapes, cv);

            // SC 38 or 85 counts as a beam clip only with one of these zone texts or mark
            // prefixes; plain SC 38 falls through to the later rules.
            bool isBeamStirrup = (sc == "38" || sc == "85") &&
                                 (zone.Contains("Middle-Bar Closure") || 
                                  zone.Contains("Intermediate Stirrup Leg") ||
                                  mark.StartsWith("SC38C") ||
                                  mark.StartsWith("SC85") ||
                                  mark.StartsWith("M-CLIP") ||
                                  mark.StartsWith("LIc"));
                                  
            // Helix is tested before the clip check, so an SC 86 bar or a "Helix-SC86" zone never
            // reaches the clip placer.
            if (sc == "86" || zone == "Helix-SC86")
                return PlaceHelix(bar, bType, host, ctx, shapes, cv);

            if (isBeamStirrup)
                return PlaceSC85Clip(bar, bType, host, ctx, shapes, cv);

            // Computed here but tested after the Strip, D1/D2, Diagonal and 3-pile checks; a
            // "Foundation-Bottom-Mat-Diagonal" zone therefore reaches the diagonal placer, not the
            // plain mat.
            bool isFoundationMat = zone.StartsWith("Foundation-Bottom-Mat") || zone.StartsWith("Foundation-Top-Mat") || zone.StartsWith("Pad-Bottom-Mat") || zone.StartsWith("Pad-Top-Mat");
            // Strip footings win over every foundation pattern below.
            if (zone.StartsWith("Strip-"))
                return PlaceStripFooting(bar, bType, host, ctx, shapes, cv);
            // D1/D2 zones are matched by prefix before any mat check.
            if (zone.StartsWith("Foundation-Bottom-D1-") || zone.StartsWith("Foundation-Bottom-D2-") || zone.StartsWith("Foundation-Top-D1-") || zone.StartsWith("Foundation-Top-D2-"))
                return PlaceFoundationRange5(bar, bType, host, ctx, shapes, cv);
            if (zone.StartsWith("Foundation-Bottom-Mat-Diagonal") || zone.StartsWith("Foundation-Top-Mat-Diagonal"))
                return PlaceFoundationMatDiagonal(bar, bType, host, ctx, shapes, cv);
            // The 3-pile perimeter is tested before the general SC 60 perimeter rule below.
            if (zone.StartsWith("PileCap-Perimeter-3Pile-"))
                return PlacePileCap3PilePerimeter(bar, bType, host, ctx, shapes, cv);
            if (isFoundationMat)
                return PlaceFoundationMat(bar, bType, host, ctx, shapes, cv);

            // A starter needs SC 37 and a mark ending in "S", such as "C1S".
            bool isStarter = !string.IsNullOrEmpty(mark) && mark.EndsWith("S") && sc == "37";
            if (isStarter)
                return PlaceColumnStarter(bar, bType, host, ctx, shapes, cv);

            // SC 60 in a pile-cap perimeter zone is caught here, before the generic SC 60 stirrup
            // rule.
            bool isPileMarkOff = sc == "60" && zone.StartsWith("PileCap-Perimeter");
            if (isPileMarkOff)
                return PlacePileCapPerimeter(bar, bType, host, ctx, shapes, cv);

            // A zone containing "Stirrup Closing Clip" is matched before the broader "Stirrups"
            // test on the next SC 38 rule.
            bool isClosuresClip = sc == "38" && zone.Contains("Stirrup Closing Clip");
            if (isClosuresClip) 
                return PlaceClosingClip38(bar, bType, host, ctx, shapes, cv);

            bool isBeamClose38 = sc == "38" && zone.Contains("Stirrups");
            // SC 60, 99-60 and 41 are treated as closed stirrups in any zone that reached this
            // point.
            bool isStirrupClose = (sc == "60" || sc == "99-60" || sc == "41");
            
            if (isStirrupClose || isBeamClose38)
                return PlaceStirrup(bar, bType, host, ctx, shapes, cv);

            // SC-72 U-bars.
            if (sc == "72")
                return PlaceUBar(bar, bType, host, ctx, shapes, cv);

            // Closing pins are tagged "Closing Pin" in the zone.
            if (zone.Contains("Closing Pin"))
                return PlaceClosingPin(bar, bType, host, ctx, shapes, cv);

            // Anything not matched above is placed as a longitudinal bar.
            return PlaceLongBar(bar, bType, host, ctx, shapes, cv);
        }

        // ─────────────────────────────────────────────────────────────────────
        private IReadOnlyList<ElementId> PlaceStirrup(RebarDefinition bar, RebarBarType bType,
            Element host, Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
        {
            // Inner width between covers; this becomes the stirrup's horizontal leg.
            double iw = ctx.IW(cv);

            // bar.B is the engine's stirrup-cage height when emitted;
            // otherwise ID(cv) gives the inner depth.
            double slabAbove = bar.C > 0 ? bar.C * MM2FT : 0;
            // C and D are slab depths in mm above and below; zero or negative means none.
            double slabBelow = bar.D > 0 ? bar.D * MM2FT : 0;
            // Cage height in feet: B = 500 mm gives about 1.640 ft. Without B, the inner depth
            // between covers is used.
            double id = bar.B > 0 ? bar.B * MM2FT : ctx.ID(cv);

            bool integralSlab = slabAbove > 0 || slabBelow > 0;

            // The origin drops by the slab below. For example, Min.Z 10 ft, cover 0.1148 ft and D
            // 150 mm (0.492 ft) give originZ ≈ 9.623 ft.
            double originZ = ctx.Min.Z + cv - slabBelow;
            var p0 = new XYZ(ctx.Min.X + cv, ctx.Min.Y + cv, originZ);

            if (integralSlab)
                Logger.Info($"PlaceStirrup: {bar.BarMark} integral-slab cage — " +
                            $"slabAbove={bar.C:F0}mm, slabBelow={bar.D:F0}mm, " +
                            $"cage h={id*304.8:F0}mm (vs beam stem {ctx.ID(cv)*304.8:F0}mm). " +
                            $"Origin Z dropped by slabBelow.");

            XYZ uAxis, vBot, vRight, vTop, vLeft;
            // For an X-spanning beam the tie lies in the YZ plane, width along Y; otherwise it
            // lies in XZ, width along X.
            if (ctx.SpansX)
            {
                var p1 = p0;
                var p2 = new XYZ(p0.X, p0.Y + iw, p0.Z);
                var p3 = new XYZ(p0.X, p0.Y + iw, p0.Z + id);
                var p4 = new XYZ(p0.X, p0.Y,      p0.Z + id);
                // Profile plane = YZ (perpendicular to X-spanning beam).
                uAxis = XYZ.BasisX; vBot = p1; vRight = p2; vTop = p3; vLeft = p4;
            }
            else
            {
                var p1 = p0;
                var p2 = new XYZ(p0.X + iw, p0.Y,      p0.Z);
                var p3 = new XYZ(p0.X + iw, p0.Y,      p0.Z + id);
                var p4 = new XYZ(p0.X,      p0.Y,      p0.Z + id);
                // Profile plane = XZ (perpendicular to Y-spanning beam).
                uAxis = XYZ.BasisY; vBot = p1; vRight = p2; vTop = p3; vLeft = p4;
            }

            // Rejects a tie with a bottom or side leg shorter than MIN_L, and places nothing.
            if ((vRight - vBot).GetLength() < MIN_L || (vTop - vRight).GetLength() < MIN_L)
            {
                Logger.Warn("Stirrup too small for cover on " + bar.BarMark);
                return Array.Empty<ElementId>();
            }

            // Shape lookup order: the bar's own code, then "60", then "38"; it stays null only
            // when all three are missing.
            string code = bar.ShapeCode ?? "60";
            shapes.TryGetValue(code, out var shape);
            if (shape == null) shapes.TryGetValue("60", out shape);
            if (shape == null) shapes.TryGetValue("38", out shape);
            Logger.Info("Stirrup [" + code + "] → shape:" + (shape?.Name ?? "null"));

            Rebar rebar = null;
            if (shape != null)
            {
                try
                {
                    // Normal runs across the beam and hand is vertical; ScaleToBox below uses the
                    // same two directions for width and height.
                    XYZ normal = ctx.SpansX ? XYZ.BasisY : XYZ.BasisX;
                    XYZ hand = XYZ.BasisZ;
                    // Placed at the bottom corner vBot; the shape is then stretched to the cage
                    // box.
                    rebar = Rebar.CreateFromRebarShape(_doc, shape, bType, host, vBot,
                        normal, hand);

                    // Stage 1: shape-driven + ScaleToBox. If ScaleToBox fails
                    // the orphaned bar is deleted and Stage 2 takes over.
                    if (rebar != null)
                    {
                        try
                        {
                            // Box from vBot: iw along the normal by id upward. For example, iw 0.9
                            // ft by id 1.64 ft.
                            rebar.GetShapeDrivenAccessor().ScaleToBox(vBot, normal * iw, hand * id);
                            Logger.Info("Stirrup SC-" + code + " placed (Stage 1: shape-driven + ScaleToBox)");
                        }
                        catch (Exception scaleEx)
                        {
                            Logger.Warn($"Stirrup SC-{code} ScaleToBox failed: {scaleEx.Message} " +
                                        $"— deleting orphaned bar {rebar.Id} and falling back to MakeLink.");
                            // The unscaled bar is deleted so that the Stage 2 bar does not sit
                            // beside a wrongly sized one.
                            try { _doc.Delete(rebar.Id); } catch { }
                            rebar = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Stirrup CreateFromRebarShape(" + code + ") failed: " + ex.Message);
                    // If creation threw after a bar existed, the bar is removed before the
                    // fallback runs.
                    if (rebar != null) { try { _doc.Delete(rebar.Id); } catch { } }
                    rebar = null;
                }
            }

            // STAGE 2 FALLBACK — a closed rectangular tie built from curves.
            if (rebar == null)
            {
                // Four points in order: bottom, right, top, left, closing back to bottom.
                var legacyCurves = Closed4(vBot, vRight, vTop, vLeft);

                // The shape passed may be null here; MakeLink receives the code string alongside
                // it.
                rebar = MakeLink(host, bType, shape, legacyCurves, uAxis, code);
                if (rebar != null)
                    Logger.Warn("Stirrup SC-" + code + " placed (Stage 2: MakeLink fallback — may schedule as SC-52)");
            }

            // Both stages failed, so no id is returned and nothing is stamped.
            if (rebar == null) return Array.Empty<ElementId>();
            // Spreads the single placed tie along the span before it is tagged.
            DistSpan(rebar, bar, ctx, cv, false);
            Tag(rebar, bar);
            return new[] { rebar.Id };
        }

        /// <summary>
        /// Same two-stage pattern as PlaceStirrup, but with an open U and only shape "72".
        /// </summary>
        private IReadOnlyList<ElementId> PlaceUBar(RebarDefinition bar, RebarBarType bType,
            Element host, Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
        {
            // SC-72 U-bar: two vertical limbs joined by a horizontal mouth.
            //   B = limb length when emitted (otherwise ID(cv))
            //   D = drop of the origin below the cover line
            //   A = narrower mouth width for intermediate closures
            double iw = ctx.IW(cv);

            // Intermediate closures use the engine's narrower mouth (A),
            // centred in the inner width; end closures use the full inner width.
            var zoneS = bar.Zone ?? string.Empty;
            // The same zone test is made twice: this flag decides the limb length, and
            // middleHookCase below decides mouth width and offset.
            bool isIntermediateClosure = zoneS.Contains("Intermediate Stirrup Leg");

            // D drops the origin below the cover line; zero leaves it on the cover line.
            double hookAnchor = bar.D > 0 ? bar.D * MM2FT : 0;
            // B is used only for intermediate closures or when D is set. For example, B = 400 with
            // D = 0 on an end closure still gives ID(cv).
            double limbLength = bar.B > 0 && (isIntermediateClosure || bar.D > 0)
                ? bar.B * MM2FT
                : ctx.ID(cv);

            bool middleHookCase = zoneS.Contains("Intermediate Stirrup Leg");
            double mouthWidth = middleHookCase && bar.A > 0 ? bar.A * MM2FT : iw;
            // Centres a narrower mouth: iw 1.0 ft and A 200 mm (0.656 ft) give an offset of 0.172
            // ft on each side.
            double mouthOffset = middleHookCase
                ? (iw - mouthWidth) * 0.5
                : 0.0;

            // Bottom cover corner of the box, dropped by hookAnchor.
            var origin = new XYZ(
                ctx.Min.X + cv,
                ctx.Min.Y + cv,
                ctx.Min.Z + cv - hookAnchor);

            XYZ pEnd, pHook, pMouth, pFar, uAxis;
            if (ctx.SpansX)
            {
                // For X-spanning beams this is a Y coordinate; the U opens across Y.
                double x0 = origin.Y + mouthOffset;
                pEnd   = new XYZ(origin.X, x0, origin.Z + limbLength);
                pHook  = new XYZ(origin.X, x0, origin.Z);
                pMouth = new XYZ(origin.X, x0 + mouthWidth , origin.Z);
                pFar   = new XYZ(origin.X, x0 + mouthWidth , origin.Z + limbLength);
                uAxis = XYZ.BasisX;
            }
            else
            {
                double x0 = origin.X + mouthOffset;
                pEnd   = new XYZ(x0,      origin.Y, origin.Z + limbLength);
                pHook  = new XYZ(x0,      origin.Y, origin.Z);
                pMouth = new XYZ(x0 + mouthWidth, origin.Y, origin.Z);
                pFar   = new XYZ(x0 + mouthWidth, origin.Y, origin.Z + limbLength);
                uAxis = XYZ.BasisY;
            }

            // No fallback code: if "72" is missing, Stage 2 receives a null shape.
            shapes.TryGetValue("72", out var shape);
            Logger.Info("U-Bar [72] → shape:" + (shape?.Name ?? "null") + (middleHookCase ? $" (intermediate, mouth={mouthWidth*304.8:F0}mm)" : ""));

            Rebar rebar = null;
            if (shape != null)
            {
                try
                {
                    // Sense runs across the beam and hand is vertical, matching the width and
                    // height passed to ScaleToBox.
                    XYZ sense = ctx.SpansX ? XYZ.BasisY : XYZ.BasisX;
                    XYZ hand  = XYZ.BasisZ;
                    rebar = Rebar.CreateFromRebarShape(_doc, shape, bType, host,
                        pHook, sense, hand);
                    if (rebar != null)
                    {
                        // Unlike PlaceStirrup, a ScaleToBox failure lands in the outer catch,
                        // which deletes the bar before the fallback.
                        rebar.GetShapeDrivenAccessor().ScaleToBox(
                            pHook, sense * mouthWidth, hand * limbLength);
                        Logger.Info("U-Bar SC-72 placed (Stage 1: shape-driven + ScaleToBox)");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("U-Bar CreateFromRebarShape(72) failed: " + ex.Message);
                    // Deletion errors are ignored; rebar is reset so Stage 2 runs.
                    if (rebar != null) { try { _doc.Delete(rebar.Id); } catch { } }
                    rebar = null;
                }
            }

            if (rebar == null)
            {
                // Three open legs: down the first limb, across the mouth, up the far limb.
                var curves = new List<Autodesk.Revit.DB.Curve>
                {
                    Autodesk.Revit.DB.Line.CreateBound(pEnd,   pHook),
                    Autodesk.Revit.DB.Line.CreateBound(pHook,  pMouth),
                    Autodesk.Revit.DB.Line.CreateBound(pMouth, pFar),
                };
                // Built in the plane normal to the span axis uAxis.
                rebar = MakeLink(host, bType, shape, curves, uAxis, "72");
                if (rebar != null) Logger.Warn("U-Bar SC-72 placed (Stage 2: MakeLink fallback)");
            }

            // No bar from either stage gives an empty result, with no distribution and no tag.
            if (rebar == null) return Array.Empty<ElementId>();
            // Distributes the single U along the span, then tags it and returns its id.
            DistSpan(rebar, bar, ctx, cv, false);
            Tag(rebar, bar);
            return new[] { rebar.Id };
        }
    }
}
