/*
 * Writes plain-text rebar diagnostics from a read-only Revit command. With nothing selected,
 * Execute calls WriteShapeCodeAudit, which groups every rebar in the model by shape name, diameter
 * in mm and bar type name. For each group and then for each bar, it compares the modelled
 * centre-line length with a SANS cutting length, and it lists the hosts behind each group. With a
 * selection, Execute gathers the selected rebar plus rebar whose host id matches a selected
 * element, falls back to a bounding-box search when that finds none, and passes each bar to
 * DumpBar, grouped by host. DumpBar and the reflection helpers read each property defensively, so
 * a failed lookup leaves a placeholder such as "?", 0 or -1 instead of stopping the report.
 * Revit's internal feet are turned into millimetres with the factor 304.8, and every path ends by
 * writing a timestamped .txt file and showing a dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Commands
{
    /// <summary>
    /// Diagnostic: select any structural element with rebar (or one of its
    /// owner elements) and dump every bar's full state to a .txt file.
    /// Use this when a rebar at a location isn't shown or is rendered wrong.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class RebarInspectorCommand : IExternalCommand
    {
        /// <summary>
        /// Dimension letters tried as built-in parameter suffixes; this array also fixes the order
        /// in which DumpBar prints the Dimensions line.
        /// </summary>
        private static readonly string[] DimNames = { "A","B","C","D","E","F","G","H","J","K","O","R" };
        /// <summary>
        /// Built once when the type initialises. A letter whose enum name fails to parse under both
        /// prefixes is simply absent, and DumpBar then skips that letter.
        /// </summary>
        private static readonly Dictionary<string, BuiltInParameter> _dimBips = BuildDimBipMap();

        /// <summary>
        /// Builds the letter-to-parameter map by trying the two enum-name prefixes in turn, so the
        /// first prefix that parses wins.
        /// </summary>
        private static Dictionary<string, BuiltInParameter> BuildDimBipMap()
        {
            var map = new Dictionary<string, BuiltInParameter>();
            foreach (var name in DimNames)
            {
                // For "A", "REBAR_SHAPE_DIM_PARAM_A" is tried first, and "REBAR_SHAPE_DIM_A" only
                // if that name is not a BuiltInParameter member.
                foreach (var prefix in new[] { "REBAR_SHAPE_DIM_PARAM_", "REBAR_SHAPE_DIM_" })
                {
                    // Enum.TryParse returns false on an unknown name rather than throwing, so a
                    // letter with no member just leaves the map unchanged.
                    if (Enum.TryParse<BuiltInParameter>(prefix + name, out var bip))
                    {
                        map[name] = bip;
                        // Stops at the first prefix that parses, so the second prefix is never
                        // tried once the first one matches.
                        break;
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Walk every rebar in the model, derive its modelled length and its
        /// SANS 282 cutting length, and group them by shape code and
        /// diameter.  One row per group answers "does this whole project
        /// lay straight?" in a single screen: a group whose modelled and SANS
        /// lengths agree is consistent everywhere it occurs, and a group whose
        /// delta is non-zero tells you the formula and the placement disagree
        /// - without you having to find that bar.
        ///
        /// The per-bar exception list is the part that makes it actionable:
        /// six hundred bars can agree in aggregate and still hide ten that
        /// were drawn after a shape was edited.  Every bar is checked; only
        /// failures are written out.
        /// </summary>
        private static string WriteShapeCodeAudit(Document doc)
        {
            // Groups are keyed "shape|dia|grade", for example "21|16|Y16". Each key lists every
            // bar in that combination, in the order the collector returned them.
            var map = new Dictionary<string, List<Rebar>>();
            foreach (Element e in new FilteredElementCollector(doc)
                .OfCategoryId(new ElementId(BuiltInCategory.OST_Rebar))
                .WhereElementIsNotElementType())
            {
                // The category filter can return elements that are not Rebar instances; those are
                // skipped and never reach any group.
                if (!(e is Rebar b)) continue;
                // A shape that is missing or throws gives the placeholder "?". That name then
                // flows into the key and into the formula lookup below.
                string shape = "?";
                try
                {
                    Element se = doc.GetElement(b.GetShapeId());
                    shape = (se?.Name ?? "?").Trim();
                }
                catch { }
                // Here grade holds the bar type's name, not a parsed grade. It later picks the
                // steel family, based only on its first letter.
                int dia = 0;
                string grade = string.Empty;
                try
                {
                    var type = doc.GetElement(b.GetTypeId()) as RebarBarType;
                    grade = type?.Name ?? string.Empty;
                    double barD = type?.get_Parameter(
                        BuiltInParameter.REBAR_BAR_DIAMETER)?.AsDouble() ?? 0;
                    // Converts the diameter from feet to whole millimetres, so 0.0525 ft × 304.8 =
                    // 16.0 gives 16. A missing or non-positive value leaves dia at 0.
                    if (barD > 0) dia = (int)Math.Round(barD * 304.8);
                }
                catch { }
                // Bars that share a shape, a rounded diameter and a type name fall into the same
                // group.
                string key = shape + "|" + dia + "|" + grade;
                if (!map.TryGetValue(key, out var list))
                    map[key] = list = new List<Rebar>();
                list.Add(b);
            }

            var sb = new StringBuilder();
            sb.AppendLine("================================================================");
            sb.AppendLine("  RenvaRix SHAPE-CODE AUDIT (whole model)");
            // DateTime.Now is local time. The same clock stamps the output file name further down.
            sb.AppendLine($"  Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"  Document : {doc.Title}");
            sb.AppendLine($"  Groups   : {map.Count}");
            // This block only adds summary lines, so any failure here drops them and leaves the
            // rest of the report intact.
            try
            {
                int declared = new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarShape)).GetElementCount();
                // Distinct shape names taken from the first key part; a "?" shape counts as one
                // name in use.
                var inUse = new HashSet<string>();
                foreach (var kv in map)
                    inUse.Add(kv.Key.Split('|')[0]);
                sb.AppendLine($"  RebarShape families in project : {declared}");
                sb.AppendLine($"  ...of which actually in use    : {inUse.Count}");
                // Warns only when more than five shape families are unused. For example, 40
                // declared and 12 in use gives 40 > 17, which prints "28 ORPHANED".
                if (declared > inUse.Count + 5)
                    sb.AppendLine(
                        $"  ==> {declared - inUse.Count} ORPHANED shape families. " +
                        "Manage > Purge Unused will remove them.");
            }
            catch { }
            sb.AppendLine("================================================================");
            sb.AppendLine();
            sb.AppendLine("Modelled = Revit centre-line length. SANS = SANS 282 cutting length.");
            sb.AppendLine("They are SUPPOSED to differ on bent bars, by the bend deductions.");
            sb.AppendLine("A delta far larger than a few bar diameters means a wrong formula;");
            sb.AppendLine("a delta of exactly one leg means a dimension is not being read.");
            sb.AppendLine();
            // Column header; the fixed-width formats in the row AppendLine below must stay aligned
            // with these columns.
            sb.AppendLine("shape   dia  type       n      A      B      C      D      E   modelled     SANS    delta  flag");
            sb.AppendLine("-------------------------------------------------------------------------------------------------");
            // Sorted by the key string, so the order is textual rather than numeric (for example,
            // "11|..." comes before "9|...").
            foreach (var kv in map.OrderBy(k => k.Key))
            {
                string[] bits = kv.Key.Split('|');
                string shape = bits[0];
                // Re-parses the diameter from the key; a failed parse leaves 0, the same value a
                // missing diameter produced above.
                int dia = 0; int.TryParse(bits[1], out dia);
                string grade = bits.Length > 2 ? bits[2] : string.Empty;
                // The row's A–E values and modelled length come only from the first bar in the
                // group. Other bars in the group are checked one by one in the exception list.
                var sample = kv.Value[0];

                // Dimensions default to 0, so a letter the bar lacks still goes into the formula
                // as 0 mm.
                double pA = 0, pB = 0, pC = 0, pD = 0, pE = 0;
                try
                {
                    foreach (Parameter p in ((Element)sample).Parameters)
                    {
                        // Only double-valued parameters whose trimmed name is a single character
                        // count as dimensions. The match ignores case, and letters other than A–E
                        // are ignored.
                        if (p == null || p.StorageType != StorageType.Double) continue;
                        string n = p.Definition?.Name?.Trim();
                        if (string.IsNullOrEmpty(n) || n.Length != 1) continue;
                        // Feet to millimetres. If two parameters share a letter, the one
                        // enumerated last wins.
                        double v = p.AsDouble() * 304.8;
                        switch (n.ToUpperInvariant())
                        {
                            case "A": pA = v; break; case "B": pB = v; break;
                            case "C": pC = v; break; case "D": pD = v; break;
                            case "E": pE = v; break;
                        }
                    }
                }
                catch { }

                double modelled = 0;
                try
                {
                    // In the Revit API, the three false flags keep self-intersection adjustment,
                    // hooks and bend radii in the curves, and index 0 takes the first bar
                    // position. The modelled value is therefore the length of one bar, not of the
                    // whole set.
                    var curves = sample.GetCenterlineCurves(false, false, false,
                        MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                    if (curves != null)
                        foreach (var c in curves) modelled += c.Length * 304.8;
                }
                catch { }

                // A type name starting with "R" (ignoring leading spaces and case) selects R250,
                // and every other name, "?" included, selects Y450. For example, "R10" gives R250
                // and "Y16" gives Y450.
                var fam = grade.TrimStart().StartsWith("R", StringComparison.OrdinalIgnoreCase)
                    ? RenvaRix.Core.Models.SteelGrade.R250
                    : RenvaRix.Core.Models.SteelGrade.Y450;
                double sans = 0;
                string flag = "";
                // Shapes whose name starts with "86" are handled as helices. SANS is set equal to
                // the modelled length, so their delta is always 0 and they are always flagged ok.
                if (shape.StartsWith("86", StringComparison.Ordinal))
                {
                    sans = modelled;      // helix: scheduled from geometry
                    flag = "ok (helix - scheduled on geometry)";
                }
                else if (!RenvaRix.Core.ShapeCodes.ShapeCodeLibrary.IsRegistered(shape))
                {
                    // With no registered formula, sans stays 0; the row shows a negative delta
                    // equal to the modelled length.
                    flag = "CHECK no formula";
                }
                else
                {
                    try
                    {
                        // A–E and dia are passed in millimetres, with barModelLength fixed at 0.
                        sans = RenvaRix.Core.ShapeCodes.ShapeCodeLibrary
                            .ComputeCuttingLength(shape, dia, pA, pB, pC, pD, pE,
                                fam, barModelLength: 0);
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the formula becomes "CHECK" plus its type name. The
                        // non-empty flag then skips the tolerance test below.
                        flag = "CHECK " + ex.GetType().Name;
                    }
                    if (flag.Length == 0)
                    {
                        // Base tolerance for a group is 60 mm or eight diameters, whichever is
                        // larger: 16 mm gives 128 and 6 mm gives 60. A zero diameter is treated as
                        // 1, so it still yields 60.
                        double tol = Math.Max(60, 8.0 * Math.Max(1, dia));
                        try
                        {
                            // The tolerance is only widened when a reference entry exists and its
                            // Length is set; any failure keeps the base tolerance.
                            var refShape = RenvaRix.Core.Schedules.Sans282Reference.Get(shape);
                            if (refShape?.Length != null)
                            {
                                var (ob, oh, ow) =
                                    RenvaRix.Core.Schedules.Sans282Reference.Allowances(
                                        fam, dia);
                                double noA = refShape.Length(pA, pB, pC, pD, pE, dia,
                                    ob, oh, ow);
                                double noB = refShape.Length(pA, pB, pC, pD, pE, dia,
                                    ob, 0, 0);
                                // The tolerance widens to 1.1 times the gap between the reference
                                // length with all allowances and the one with oh and ow set to 0.
                                // For example, noA 1450 and noB 1300 give 165 mm.
                                tol = Math.Max(tol, Math.Abs(noA - noB) * 1.1);
                            }
                        }
                        catch { }
                        double delta = Math.Abs(sans - modelled);
                        // A result of 1 mm or less is flagged "CHECK zero" before the delta test,
                        // so a formula that returns nothing cannot pass just because the modelled
                        // length is also small.
                        if (sans <= 1) flag = "CHECK zero";
                        else if (delta > tol) flag = "CHECK";
                        else flag = "ok";
                    }
                }

                // The delta printed here is signed (SANS minus modelled), while the flag above
                // tests its absolute value.
                sb.AppendLine(
                    $"{shape,-7} {dia,3}  {grade,-9} {kv.Value.Count,-5} " +
                    $"{pA,6:F0} {pB,6:F0} {pC,6:F0} {pD,6:F0} {pE,6:F0} " +
                    $"{modelled,9:F0} {sans,8:F0} {sans - modelled,8:F0}  {flag}");
            }

            // ---- Per-bar exception list -------------------------------
            sb.AppendLine();
            sb.AppendLine("================================================================");
            sb.AppendLine("  PER-BAR EXCEPTIONS (every bar checked; only failures listed)");
            sb.AppendLine("================================================================");
            // This text states the per-bar tolerance rule; keep it in step with the tol
            // calculation inside the bar loop.
            sb.AppendLine("Tolerance: the larger of 40mm or 10 bar diameters. Bend deductions");
            sb.AppendLine("live well inside that, so anything here is a real discrepancy.");
            sb.AppendLine();
            // checkedBars counts every bar. exceptions counts every failure, even those beyond the
            // 500-line listing cap.
            int checkedBars = 0, exceptions = 0;
            var exceptionLines = new List<string>();
            // Iterates the unsorted map, so exception entries follow the dictionary's enumeration
            // order rather than the sorted order of the table.
            foreach (var kv in map)
            {
                string[] bits = kv.Key.Split('|');
                string shape = bits[0];
                int dia = 0; int.TryParse(bits[1], out dia);
                string grade = bits.Length > 2 ? bits[2] : string.Empty;
                var fam = grade.TrimStart().StartsWith("R", StringComparison.OrdinalIgnoreCase)
                    ? RenvaRix.Core.Models.SteelGrade.R250
                    : RenvaRix.Core.Models.SteelGrade.Y450;
                // Worked out once per group. Here registration is tested before the helix prefix,
                // so a helix bar is only exempt when its shape is registered.
                bool registered = RenvaRix.Core.ShapeCodes.ShapeCodeLibrary.IsRegistered(shape);
                bool helix = shape.StartsWith("86", StringComparison.Ordinal);

                foreach (var b in kv.Value)
                {
                    checkedBars++;
                    // Each bar's own dimensions are read here, unlike the table, which uses only
                    // the group's first bar.
                    double pA = 0, pB = 0, pC = 0, pD = 0, pE = 0;
                    try
                    {
                        foreach (Parameter p in ((Element)b).Parameters)
                        {
                            if (p == null || p.StorageType != StorageType.Double) continue;
                            string n = p.Definition?.Name?.Trim();
                            if (string.IsNullOrEmpty(n) || n.Length != 1) continue;
                            double v = p.AsDouble() * 304.8;
                            switch (n.ToUpperInvariant())
                            {
                                case "A": pA = v; break; case "B": pB = v; break;
                                case "C": pC = v; break; case "D": pD = v; break;
                                case "E": pE = v; break;
                            }
                        }
                    }
                    catch { }
                    // Uses the same curve options as the group table: one bar position, with hooks
                    // and bends included.
                    double modelled = 0;
                    try
                    {
                        var curves = b.GetCenterlineCurves(false, false, false,
                            MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                        if (curves != null)
                            foreach (var c in curves) modelled += c.Length * 304.8;
                    }
                    catch { }

                    string fault = null;
                    double sans = 0;
                    // An unregistered shape is a fault for every bar in its group, and sans stays
                    // 0 on the line that is printed.
                    if (!registered) fault = "no SANS formula for this shape";
                    else if (helix) fault = null; // scheduled from geometry
                    else
                    {
                        try
                        {
                            sans = RenvaRix.Core.ShapeCodes.ShapeCodeLibrary
                                .ComputeCuttingLength(shape, dia, pA, pB, pC, pD, pE,
                                    fam, barModelLength: 0);
                        }
                        catch (Exception ex) { fault = ex.GetType().Name; }
                        // Only bars whose formula call did not throw go on to the tolerance test.
                        if (fault == null)
                        {
                            // Per-bar tolerance is 40 mm or ten diameters, whichever is larger: 16
                            // mm gives 160 and 3 mm gives 40. The reference widening below can
                            // then raise it further.
                            double tol = Math.Max(40, 10 * Math.Max(1, dia));
                            try
                            {
                                var refShape = RenvaRix.Core.Schedules.Sans282Reference.Get(shape);
                                if (refShape?.Length != null)
                                {
                                    var (ob, oh, ow) = RenvaRix.Core.Schedules.Sans282Reference.Allowances(fam, dia);
                                    double noA = refShape.Length(pA, pB, pC, pD, pE, dia, ob, oh, ow);
                                    double noB = refShape.Length(pA, pB, pC, pD, pE, dia, ob, 0, 0);
                                    tol = Math.Max(tol, Math.Abs(noA - noB) * 1.1);
                                }
                            }
                            catch { }
                            // A result of 1 mm or less is a fault regardless of delta. Otherwise,
                            // for example, SANS 1820 against modelled 1600 with tol 160 prints
                            // "delta 220mm (tol 160)".
                            if (sans <= 1) fault = "computed zero";
                            else if (Math.Abs(sans - modelled) > tol)
                                fault = $"delta {(sans - modelled):F0}mm (tol {tol:F0})";
                        }
                    }

                    if (fault != null)
                    {
                        exceptions++;
                        // Beyond 500 entries the failure is still counted, but its host is not
                        // looked up and no line is kept.
                        if (exceptionLines.Count < 500)
                        {
                            // Resolve the host, so a failing bar can be traced
                            // to the element it hangs from.
                            string host = "(no host)";
                            try
                            {
                                // An invalid host id gives a null element here and keeps "(no
                                // host)"; a throw leaves the same placeholder.
                                Element he = doc.GetElement(b.GetHostId());
                                if (he != null)
                                    host = $"{he.Category?.Name ?? "?"} id {he.Id} [{he.Name}]";
                            }
                            catch { }
                            // The embedded "\n" makes each entry print as two lines: the bar
                            // itself, then its host.
                            exceptionLines.Add(
                                $"  bar {b.Id}  SC-{shape} ø{dia} {grade}  " +
                                $"A={pA:F0} B={pB:F0} C={pC:F0} D={pD:F0} E={pE:F0}  " +
                                $"modelled={modelled:F0} SANS={sans:F0}  {fault}\n" +
                                $"        host: {host}");
                        }
                    }
                }
            }
            // The summary reports every bar checked and every failure, including those beyond the
            // 500-line cap.
            sb.AppendLine($"Checked {checkedBars} bar(s). Exceptions: {exceptions}.");
            sb.AppendLine();
            if (exceptions == 0)
                sb.AppendLine("  No per-bar exceptions. Every bar reconciles with its own geometry.");
            else
            {
                foreach (var line in exceptionLines) sb.AppendLine(line);
                // Only printed when the cap actually cut entries; the overflow count is total
                // failures minus the lines kept.
                if (exceptions > exceptionLines.Count)
                    sb.AppendLine($"  ... and {exceptions - exceptionLines.Count} more (listing capped at 500).");
            }

            // ---- One representative bar per shape, by id --------------
            sb.AppendLine();
            sb.AppendLine("Representative bar ids, WITH THEIR HOSTS. An unrecognised shape is");
            sb.AppendLine("only actionable once you know which element produced it, so the host");
            sb.AppendLine("id, category and mark are reported here rather than left to be hunted.");
            sb.AppendLine("Every distinct host is listed for groups that span more than one.");
            sb.AppendLine();
            // Sorted by key like the group table, so this host list lines up with the table rows
            // above.
            foreach (var kv in map.OrderBy(k => k.Key))
            {
                sb.AppendLine($"  {kv.Key,-24} -> id {kv.Value[0].Id}  ({kv.Value.Count} bar(s))");
                // Hosts are tallied by their description text, so bars that share one host element
                // collapse into a single line with a count.
                var hosts = new Dictionary<string, int>();
                foreach (var b in kv.Value)
                {
                    string desc = "(no host)";
                    try
                    {
                        ElementId hid = b.GetHostId();
                        // A null id goes straight to "(no host)" without calling GetElement.
                        Element he = hid == null ? null : doc.GetElement(hid);
                        if (he != null)
                        {
                            string mark = string.Empty;
                            // Mark and level are each read in their own try, so a failure in
                            // either one only drops that part of the description.
                            try { mark = he.get_Parameter(
                                BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty; }
                            catch { }
                            string level = string.Empty;
                            try
                            {
                                var lvl = doc.GetElement(he.LevelId) as Level;
                                if (lvl != null) level = lvl.Name;
                            }
                            catch { }
                            // Builds a description such as "Structural Columns id 4521 mark 'C1'
                            // on Level 2 [600x600]". The mark and level parts are left out when
                            // blank.
                            desc = $"{he.Category?.Name ?? "?"} id {hid}" +
                                   (string.IsNullOrWhiteSpace(mark) ? "" : $" mark '{mark}'") +
                                   (string.IsNullOrWhiteSpace(level) ? "" : $" on {level}") +
                                   $" [{he.Name}]";
                        }
                    }
                    catch { }
                    // TryGetValue leaves already at 0 for a new description, so the first bar on a
                    // host stores a count of 1.
                    hosts.TryGetValue(desc, out int already);
                    hosts[desc] = already + 1;
                }
                // Hosts carrying the most bars are listed first within each group.
                foreach (var h in hosts.OrderByDescending(x => x.Value))
                    sb.AppendLine($"        host: {h.Key}  ({h.Value} bar(s))");
            }

            // The audit goes into a "RenvaRix BBS" folder on the Desktop. If that folder cannot be
            // created, it goes to the temp path instead.
            string outDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "RenvaRix BBS");
            try { Directory.CreateDirectory(outDir); } catch { outDir = Path.GetTempPath(); }
            string path = Path.Combine(outDir,
                $"RenvaRix_ShapeAudit_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            // This write is not guarded, so an I/O failure propagates to Execute's catch and the
            // command returns Failed.
            File.WriteAllText(path, sb.ToString());
            // Logs the path where the audit was written, together with the group count.
            Logger.Info(
                $"Shape-code audit written to {path} ({map.Count} group(s)).");
            // The path is returned so that Execute can show it in the info dialog.
            return path;
        }

        /// <summary>
        /// Revit entry point. An empty selection runs the whole-model audit; otherwise rebar is
        /// gathered from the selection, written to a per-host report, and reported through a
        /// dialog. Every path returns Succeeded except an unhandled exception, which returns
        /// Failed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData,
                              ref string message, ElementSet elements)
        {
            try
            {
                // Uses the active document; this command's ReadOnly transaction mode means nothing
                // here may change the model.
                UIDocument uiDoc = commandData.Application.ActiveUIDocument;
                Document doc = uiDoc.Document;

                // 1. Whatever is selected.
                var picks = uiDoc.Selection.GetElementIds()
                                 .Select(id => doc.GetElement(id))
                                 .Where(e => e != null)
                                 .ToList();

                // Nothing selected: audit the WHOLE model, and say so
                // plainly rather than reporting that nothing was found.
                // A per-host dump is no answer to "are the shape codes
                // wrong?" when there is no host to start from.
                if (picks.Count == 0)
                {
                    // Whole-model path: the audit runs and its file path is appended to the dialog
                    // text.
                    string auditPath = WriteShapeCodeAudit(doc);
                    NotificationDialog.ShowInfo(
                        "Rebar Inspector — whole-model audit",
                        "Nothing was selected, so every bar in the model was audited and " +
                        "grouped by shape code.\n\n" +
                        "One row per distinct shape code + diameter, with the modelled " +
                        "length, the SANS 282 cutting length, and the difference. Anything " +
                        "flagged CHECK needs looking at.\n\n" + auditPath,
                        commandData.Application.MainWindowHandle);
                    // Returns right after the audit, so none of the selection logic below runs.
                    return Result.Succeeded;
                }

                // 2. Direct rebar, plus anything selected that owns rebar.
                var bars = new List<Rebar>();
                // Every selected element that is not a Rebar is kept as a candidate host, even if
                // it owns no rebar.
                var nonRebar = new List<Element>();
                // Selected rebar is taken as it is; its own host is not expanded into sibling
                // bars.
                foreach (var e in picks)
                {
                    if (e is Rebar rb) bars.Add(rb);
                    else nonRebar.Add(e);
                }

                // For each candidate host, a full Rebar collector scan is run, so the cost grows
                // with selected elements times rebar in the model.
                foreach (var host in nonRebar)
                {
                    // Ids are compared as long values through IdValue; if reflection fails, both
                    // sides read -1.
                    long hostId = IdValue(host.Id);
                    var found = new FilteredElementCollector(doc)
                        .OfClass(typeof(Rebar))
                        .Cast<Rebar>()
                        .Where(b =>
                        {
                            // A bar whose GetHostId throws is treated as not matching instead of
                            // aborting the scan.
                            try { return IdValue(b.GetHostId()) == hostId; }
                            catch { return false; }
                        })
                        .ToList();
                    bars.AddRange(found);
                }

                // De-dupe by Id
                bars = bars.Distinct().ToList();

                // 3. SPATIAL FALLBACK.  GetHostId() returns id<=0 for some
                //    rebar (notably cover-body blocks and symmetry mirrors),
                //    so the owner query above legitimately returns nothing.
                //    Collect each selected element's bounding box and grab
                //    every rebar whose own bbox centroid sits inside it.
                //    This is the test that matters anyway - it is the union
                //    that decides whether a removal leaves a bar behind.
                bool usedSpatial = false;
                // The spatial search runs only when the host search found no bars at all and at
                // least one non-rebar element was selected.
                if (bars.Count == 0 && nonRebar.Count > 0)
                {
                    // 0.5 ft is 152.4 mm, added on every side of each host box.
                    const double Margin = 0.5;   // ~150 mm
                    foreach (var host in nonRebar)
                    {
                        // A null view gives the model bounding box; elements without one are
                        // skipped.
                        var bb = host.get_BoundingBox(null);
                        if (bb == null) continue;
                        var bbMin = bb.Min - new XYZ(Margin, Margin, Margin);
                        var bbMax = bb.Max + new XYZ(Margin, Margin, Margin);

                        var spatial = new FilteredElementCollector(doc)
                            .OfClass(typeof(Rebar))
                            .Cast<Rebar>()
                            .Where(b =>
                            {
                                try
                                {
                                    // The centroid is the midpoint of the bar's own model bounding
                                    // box, and the comparisons include the boundaries. For
                                    // example, with a host spanning X 0..2 ft, a bar centred at
                                    // 2.3 ft is inside the widened range of -0.5..2.5.
                                    var rbb = ((Element)b).get_BoundingBox(null);
                                    if (rbb == null) return false;
                                    var c = (rbb.Min + rbb.Max) * 0.5;
                                    return c.X >= bbMin.X && c.X <= bbMax.X
                                        && c.Y >= bbMin.Y && c.Y <= bbMax.Y
                                        && c.Z >= bbMin.Z && c.Z <= bbMax.Z;
                                }
                                catch { return false; }
                            })
                            .ToList();
                        // Bars found for several hosts are all added here and de-duplicated
                        // afterwards.
                        bars.AddRange(spatial);
                    }
                    bars = bars.Distinct().ToList();
                    // The note in the report is flagged only when the fallback actually produced
                    // bars.
                    if (bars.Count > 0) usedSpatial = true;
                }

                // Reached when both searches came up empty. A diagnostic file is still written and
                // the command still returns Succeeded.
                if (bars.Count == 0)
                {
                    // Empty result still produces a report - and a real
                    // diagnostic one: show what was actually selected and
                    // suggest next steps.
                    var emptySb = new StringBuilder();
                    emptySb.AppendLine("================================================================");
                    emptySb.AppendLine("  RenvaRix REBAR INSPECTOR — EMPTY RESULT");
                    emptySb.AppendLine($"  Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    emptySb.AppendLine($"  Document : {doc.Title}");
                    emptySb.AppendLine("================================================================");
                    emptySb.AppendLine();
                    emptySb.AppendLine("Inspector found NO rebar after both direct-host and spatial searches.");
                    emptySb.AppendLine();
                    emptySb.AppendLine("WHAT WAS SELECTED:");
                    foreach (var e in picks)
                    {
                        emptySb.AppendLine(
                            $"  • Id={IdValue(e.Id)}  Category={e.Category?.Name ?? "?"}  "
                            + $"Name=\"{e.Name}\"  Type={e.GetType().Name}");
                        // Each selected element's box is printed in millimetres, so it can be
                        // compared with where the rebar is expected.
                        var bb = e.get_BoundingBox(null);
                        if (bb != null)
                        {
                            emptySb.AppendLine(
                                $"    BBox: ({bb.Min.X*304.8:F0},{bb.Min.Y*304.8:F0},{bb.Min.Z*304.8:F0})mm → "
                                + $"({bb.Max.X*304.8:F0},{bb.Max.Y*304.8:F0},{bb.Max.Z*304.8:F0})mm");
                        }
                    }
                    emptySb.AppendLine();
                    emptySb.AppendLine("TOTAL REBAR IN DOCUMENT:");
                    // Counting all rebar in the document separates "this host has none" from "the
                    // model has none".
                    int totalRebar = new FilteredElementCollector(doc)
                        .OfClass(typeof(Rebar)).GetElementCount();
                    emptySb.AppendLine($"  {totalRebar} rebar element(s) found in document.");
                    emptySb.AppendLine();
                    emptySb.AppendLine("LIKELY CAUSES:");
                    emptySb.AppendLine("  1. Selected element is not a host that owns rebar.");
                    emptySb.AppendLine("     → Verify you clicked the structural element (not a 3D-view");
                    emptySb.AppendLine("       overlay, link instance, or family wrapper).");
                    emptySb.AppendLine("  2. The rebar's GetHostId() points elsewhere (e.g. a slab");
                    emptySb.AppendLine("     above/below the column).  Try selecting the slab/foundation");
                    emptySb.AppendLine("     too, or select the rebar directly.");
                    emptySb.AppendLine("  3. Element is in a linked file (RVT link); rebar in links can't");
                    emptySb.AppendLine("     be inspected from the host doc.");
                    // The empty report goes to a fixed C:\Temp folder, unlike the audit's Desktop
                    // folder. Failing to create it raises an exception, which goes to the outer
                    // catch.
                    string emptyOutDir = @"C:\Temp";
                    if (!Directory.Exists(emptyOutDir)) Directory.CreateDirectory(emptyOutDir);
                    string emptyPath = Path.Combine(
                        emptyOutDir,
                        $"RenvaRix_RebarInspect_EMPTY_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                    File.WriteAllText(emptyPath, emptySb.ToString(), Encoding.UTF8);
                    // The last argument is a summary line showing the number of elements inspected
                    // and the number of rebar in the document.
                    FileGeneratedDialog.Show(
                        "Rebar Inspector — empty result",
                        "No rebar found on the selected element. "
                        + "A diagnostic file was written so you can see exactly what "
                        + "was selected and the likely causes. Share this file if the "
                        + "column should have had rebar.",
                        emptyPath,
                        $"{picks.Count} element(s) inspected · "
                        + $"{totalRebar} rebar in document");
                    return Result.Succeeded;
                }

                // 3. Dump
                var sb = new StringBuilder();
                sb.AppendLine("================================================================");
                sb.AppendLine("  RenvaRix REBAR INSPECTOR");
                sb.AppendLine($"  Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"  Document : {doc.Title}");
                sb.AppendLine($"  Bars     : {bars.Count}");
                // Flags that the bars were matched by position, not ownership, so the reader knows
                // they may belong to neighbouring elements.
                if (usedSpatial)
                {
                    sb.AppendLine("  Note     : GetHostId() found no rebar on the selected element.");
                    sb.AppendLine("             Falling back to SPATIAL search (rebar whose bbox centroid");
                    sb.AppendLine("             sits inside the selected element's bbox + 150 mm margin).");
                }
                sb.AppendLine("================================================================");
                sb.AppendLine();
                // The report is meant to be annotated by hand; DumpBar's caller leaves an empty "#
                // " line under each bar for this.
                sb.AppendLine("INSTRUCTIONS:");
                sb.AppendLine("  Add a line under each bar starting with '#' to mark it correct/incorrect:");
                sb.AppendLine("    # OK  — bar is placed correctly");
                sb.AppendLine("    # WRONG: <reason — what should it look like instead?>");
                sb.AppendLine("  Then share this file back.");
                sb.AppendLine();

                // Groups bars by host id, with -1 when GetHostId throws or IdValue fails. GroupBy
                // keeps the order in which each host first appears.
                foreach (var group in bars.GroupBy(b =>
                {
                    try { return IdValue(b.GetHostId()); }
                    catch { return -1L; }
                }).ToList())
                {
                    Element host = null;
                    // The long key is narrowed to int for the ElementId constructor. A key of -1
                    // gives either null or a throw here, and both leave host null for the "not
                    // found" branch.
                    try { host = doc.GetElement(new ElementId((int)group.Key)); }
                    catch { }

                    sb.AppendLine("┌────────────────────────────────────────────────────────────────");
                    if (host != null)
                    {
                        sb.AppendLine($"│  HOST ELEMENT  Id={IdValue(host.Id)}");
                        sb.AppendLine($"│  Category : {host.Category?.Name ?? "?"}");
                        sb.AppendLine($"│  Name     : {host.Name}");
                        var bb = host.get_BoundingBox(null);
                        if (bb != null)
                        {
                            // Host box sizes and corners are turned into millimetres with the same
                            // factor used everywhere else.
                            double dx = (bb.Max.X - bb.Min.X) * 304.8;
                            double dy = (bb.Max.Y - bb.Min.Y) * 304.8;
                            double dz = (bb.Max.Z - bb.Min.Z) * 304.8;
                            sb.AppendLine($"│  BBox size: {dx:F1} × {dy:F1} × {dz:F1} mm  (XYZ)");
                            sb.AppendLine($"│  BBox Min : ({bb.Min.X*304.8:F1}, {bb.Min.Y*304.8:F1}, {bb.Min.Z*304.8:F1}) mm");
                            sb.AppendLine($"│  BBox Max : ({bb.Max.X*304.8:F1}, {bb.Max.Y*304.8:F1}, {bb.Max.Z*304.8:F1}) mm");
                        }
                    }
                    else
                    {
                        sb.AppendLine($"│  HOST: (not found, hostId={group.Key})");
                    }
                    sb.AppendLine("└────────────────────────────────────────────────────────────────");
                    sb.AppendLine();

                    // Bars within a host block are listed in ascending numeric id order.
                    foreach (var b in group.OrderBy(x => IdValue(x.Id)))
                    {
                        // The host passes through so that DumpBar can report the bar's first point
                        // relative to the host box.
                        DumpBar(sb, doc, b, host);
                        sb.AppendLine();
                        // Placeholder line for the user's "# OK" or "# WRONG: ..." note.
                        sb.AppendLine("    # ");
                        sb.AppendLine();
                    }
                }

                // Write
                string outDir = @"C:\Temp";
                // Same fixed folder as the empty report, and its creation is not guarded either.
                if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);
                string path = Path.Combine(
                    outDir,
                    $"RenvaRix_RebarInspect_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                // Written as UTF-8 so that the box-drawing, arrow and diameter characters survive.
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);

                FileGeneratedDialog.Show(
                    "Rebar Inspector report",
                    "Open the file, add '# OK' or '# WRONG: ...' under each bar, and share it back.",
                    path,
                    $"Inspected {bars.Count} bar(s)");

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Passing the message back lets Revit show it as well; the dialog adds the
                // exception type name.
                message = ex.Message;
                NotificationDialog.ShowError(
                    "Rebar Inspector failed",
                    ex.GetType().Name + ": " + ex.Message,
                    commandData.Application.MainWindowHandle);
                return Result.Failed;
            }
        }
        /// <summary>
        /// Appends one bar's block to sb, covering marks, shape, style, type, hooks, layout,
        /// lengths, dimensions, shape constraints, curves and position. host may be null. Most
        /// sections have their own try, so a failure in one leaves the sections that follow intact.
        /// </summary>
        internal static void DumpBar(StringBuilder sb, Document doc, Rebar b, Element host)
        {
            // Header line that starts the bar's block, showing its numeric id.
            sb.AppendLine($"BAR  Id = {IdValue(b.Id)}");

            // Mark
            string mark = b.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";
            // Parameters the bar lacks give empty strings; comments are printed only when not
            // blank.
            string schedMark = b.get_Parameter(BuiltInParameter.REBAR_SCHEDULE_MARK)?.AsString() ?? "";
            string comments = b.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
            sb.AppendLine($"  Mark         : {mark}");
            sb.AppendLine($"  Schedule Mk  : {schedMark}");
            if (!string.IsNullOrWhiteSpace(comments))
                sb.AppendLine($"  Comments     : {comments}");

            // Shape
            string shapeName = "?";
            // -1 and "?" remain when the shape element cannot be found or the lookup throws.
            long shapeId = -1;
            try
            {
                Element shapeEl = doc.GetElement(b.GetShapeId());
                if (shapeEl != null)
                {
                    shapeName = shapeEl.Name;
                    shapeId = IdValue(shapeEl.Id);
                }
            }
            catch { }
            sb.AppendLine($"  Shape        : {shapeName}  (Id={shapeId})");

            // Style
            sb.AppendLine($"  Style        : {GetRebarStyle(b)}");

            // Bar type + diameter, resolved defensively by property name.
            string barTypeName = "?";
            // The diameter is read by reflection from the first double or float property found
            // among the three names; if none exists it stays 0 and prints as Ø0.
            double barTypeDiaMm = 0;
            try
            {
                var rbType = doc.GetElement(b.GetTypeId()) as RebarBarType;
                if (rbType != null)
                {
                    barTypeName = rbType.Name;
                    barTypeDiaMm = TryGetDouble(rbType, "BarModelDiameter",
                        "BarNominalDiameter", "BarDiameter") * 304.8;
                }
            }
            catch { }
            sb.AppendLine($"  Bar Type     : {barTypeName}  (Ø{barTypeDiaMm:F0} mm)");

            try
            {
                // Ends 0 and 1 are the bar's start and end. Any failure in this block drops both
                // hook lines together.
                ElementId startId = b.GetHookTypeId(0);
                ElementId endId = b.GetHookTypeId(1);
                string startHook = "None";
                string endHook = "None";
                // An id of 0 or less (including -1 from IdValue for null) reads as no hook; a
                // valid id that resolves to nothing prints "?".
                if (startId != null && IdValue(startId) > 0)
                    startHook = doc.GetElement(startId)?.Name ?? "?";
                if (endId != null && IdValue(endId) > 0)
                    endHook = doc.GetElement(endId)?.Name ?? "?";
                var orStart = b.GetTerminationOrientation(0);
                var orEnd = b.GetTerminationOrientation(1);
                sb.AppendLine($"  Hook Start   : {startHook}  (orient: {orStart})");
                sb.AppendLine($"  Hook End     : {endHook}  (orient: {orEnd})");
            }
            catch { }

            // Layout / quantity / spacing
            int qty = 1;
            double spacingMm = 0;
            string layoutRule = "?";
            try
            {
                var acc = b.GetShapeDrivenAccessor();
                if (acc != null)
                {
                    qty = b.NumberOfBarPositions;
                    // LayoutRule may be on the accessor or on the rebar itself.
                    // Look for it on both by reflection and report its
                    // ToString().
                    var accType = acc.GetType();
                    // LayoutRule is read from the accessor first and from the rebar only when the
                    // accessor has no such property.
                    var lrProp = accType.GetProperty("LayoutRule");
                    if (lrProp != null)
                        layoutRule = lrProp.GetValue(acc)?.ToString() ?? "?";
                    else
                    {
                        var rbLrProp = b.GetType().GetProperty("LayoutRule");
                        if (rbLrProp != null)
                            layoutRule = rbLrProp.GetValue(b)?.ToString() ?? "?";
                    }

                    // ArrayLength (shape-driven runtime property)
                    double arrayLen = 0;
                    // arrayLen stays 0 when the accessor has no ArrayLength property, and the
                    // Spacing line is then omitted.
                    var alProp = accType.GetProperty("ArrayLength");
                    if (alProp != null)
                        arrayLen = Convert.ToDouble(alProp.GetValue(acc));

                    // Spacing is the array length spread over the gaps between bars. For example,
                    // 3 ft (914.4 mm) with 7 bars gives 914.4 / 6 = 152.4 mm; a single bar divides
                    // by 1.
                    spacingMm = (arrayLen * 304.8) / Math.Max(1, qty - 1);
                }
            }
            catch { }
            sb.AppendLine($"  Layout       : {layoutRule}");
            sb.AppendLine($"  Quantity     : {qty}");
            if (spacingMm > 0)
                sb.AppendLine($"  Spacing      : {spacingMm:F1} mm");

            // Bar length
            try
            {
                // Each length parameter is looked up by enum name, so names missing from this
                // Revit API just yield null and that line is skipped.
                var barLenParam = TryGetParam(b, "REBAR_ELEM_LENGTH");
                var totalLenParam = TryGetParam(b,
                    "REBAR_ELEM_TOTAL_LENGTH_PARAM", "REBAR_ELEM_TOTAL_LENGTH");
                if (barLenParam != null && barLenParam.HasValue)
                    sb.AppendLine($"  Bar Length   : {barLenParam.AsDouble() * 304.8:F1} mm");
                if (totalLenParam != null && totalLenParam.HasValue)
                    sb.AppendLine($"  Total Length : {totalLenParam.AsDouble() * 304.8:F1} mm");
            }
            catch { }

            // Standard parametric dims
            sb.Append("  Dimensions   :");
            // Counts the dimensions printed, so that an all-zero bar gets an explicit "(none ...)"
            // note.
            int n = 0;
            foreach (var name in DimNames)
            {
                // Letters with no mapped built-in parameter are skipped silently.
                if (_dimBips.TryGetValue(name, out var bip))
                {
                    try
                    {
                        var p = b.get_Parameter(bip);
                        if (p != null && p.HasValue)
                        {
                            double mm = p.AsDouble() * 304.8;
                            // Values of 0.5 mm or less in magnitude are treated as unset and left
                            // out.
                            if (Math.Abs(mm) > 0.5)
                            {
                                sb.Append($" {name}={mm:F0}");
                                n++;
                            }
                        }
                    }
                    catch { }
                }
            }
            if (n == 0) sb.Append(" (none with non-zero values)");
            sb.AppendLine();

            // Shape-defined constraint count (best effort)
            try
            {
                // The shape definition is read again here as a RebarShape, because the deep
                // inspection below needs its parameters.
                var shapeEl = doc.GetElement(b.GetShapeId()) as RebarShape;
                if (shapeEl != null)
                {
                    var def = shapeEl.GetRebarShapeDefinition();
                    if (def != null)
                    {
                        string defType = def.GetType().Name;
                        sb.AppendLine($"  Shape Defn   : {defType}");
                        // The branch is picked by the runtime type name. For arc definitions,
                        // known properties are read by reflection, with double values treated as
                        // feet and shown in mm.
                        if (defType.Contains("Arc"))
                        {
                            try
                            {
                                var t = def.GetType();
                                foreach (var propName in new[]
                                    { "Type", "ArcType", "Radius", "DefaultRadius" })
                                {
                                    var pi = t.GetProperty(propName);
                                    if (pi == null) continue;
                                    try
                                    {
                                        var val = pi.GetValue(def);
                                        if (val == null) continue;
                                        string s = val is double d
                                            ? $"{d * 304.8:F1} mm"
                                            : val.ToString();
                                        sb.AppendLine($"    {propName,-12} : {s}");
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                        else if (defType.Contains("Segments"))
                        {
                            try
                            {
                                var pi = def.GetType().GetProperty("NumberOfSegments");
                                // Prints -1 when the definition has no NumberOfSegments property.
                                int segs = pi != null ? Convert.ToInt32(pi.GetValue(def)) : -1;
                                sb.AppendLine($"    NumberOfSegments : {segs}");
                            }
                            catch { }
                        }

                        // ============================================================
                        //  DEEP SHAPE INSPECTION (segments + constraints)
                        // ============================================================
                        //  Walk EVERY segment of the shape definition and dump every
                        //  constraint's type + target parameter, plus the value of that
                        //  parameter on this bar.  This reveals exactly which parameters
                        //  Revit considers "declared dimensions" - across any shape, no
                        //  assumptions about specific shape codes baked into the file.
                        // ============================================================
                        try
                        {
                            // Only segment-based definitions get the constraint walk; arc
                            // definitions stop after the lines above.
                            if (def is RebarShapeDefinitionBySegments dbs)
                            {
                                int segCount = dbs.NumberOfSegments;
                                sb.AppendLine($"  Constraints (ALL, every segment):");
                                // idx numbers constraints continuously across all segments instead
                                // of restarting for each segment.
                                int idx = 1;
                                for (int s = 0; s < segCount; s++)
                                {
                                    var seg = dbs.GetSegment(s);
                                    if (seg == null) continue;
                                    IList<RebarShapeConstraint> cons = seg.GetConstraints();
                                    if (cons == null) continue;
                                    foreach (var c in cons)
                                    {
                                        if (c == null) continue;
                                        string type = c.GetType().Name;
                                        string targetName = "?";
                                        string targetVal = "?";
                                        long paramId = -1;
                                        try
                                        {
                                            // The constraint's parameter id is matched by Id
                                            // against the shape's parameters for a name, then
                                            // against the bar's parameters for a value.
                                            ElementId pid = c.GetParamId();
                                            if (pid != null && pid != ElementId.InvalidElementId)
                                            {
                                                // Read directly through ElementId.Value here rather
                                                // than through IdValue.
                                                paramId = pid.Value;
                                                // Find the parameter on the shape
                                                foreach (Parameter sp in shapeEl.Parameters)
                                                {
                                                    if (sp != null && sp.Id == pid)
                                                    {
                                                        targetName = sp.Definition?.Name ?? "?";
                                                        break;
                                                    }
                                                }
                                                // Find the value on this bar
                                                foreach (Parameter bp in b.Parameters)
                                                {
                                                    if (bp != null && bp.Id == pid)
                                                    {
                                                        // Double values are shown in mm; other stored types
                                                        // use Revit's display string; a parameter with no
                                                        // value is labelled as such.
                                                        if (bp.HasValue && bp.StorageType
                                                            == StorageType.Double)
                                                            targetVal = $"{bp.AsDouble() * 304.8:F1} mm";
                                                        else if (bp.HasValue)
                                                            targetVal = bp.AsValueString()
                                                                ?? "(no asValueString)";
                                                        else
                                                            targetVal = "(no value)";
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // An invalid id has no parameter to resolve, so its
                                                // value column is left blank.
                                                targetName = "(invalid id)";
                                                targetVal = "";
                                            }
                                        }
                                        catch { }
                                        sb.AppendLine($"    [{idx}] seg={s} type={type} paramId={paramId} name=\"{targetName}\" value={targetVal}");
                                        idx++;
                                    }
                                }
                                // Collect declared param ids: ONLY those referenced
                                // by LENGTH constraints (RebarShapeConstraintSegmentLength).
                                // All other constraint types (Angle, TangentLength, Radius)
                                // declare geometry constraints, not dimension parameters.
                                var declaredIds = new HashSet<ElementId>();
                                for (int s = 0; s < segCount; s++)
                                {
                                    var seg = dbs.GetSegment(s);
                                    if (seg == null) continue;
                                    IList<RebarShapeConstraint> cons = seg.GetConstraints();
                                    if (cons == null) continue;
                                    foreach (var c in cons)
                                    {
                                        if (c == null) continue;
                                        if (c is RebarShapeConstraintSegmentLength lenC)
                                        {
                                            try
                                            {
                                                ElementId pid = lenC.GetParamId();
                                                if (pid != null && pid != ElementId.InvalidElementId)
                                                    declaredIds.Add(pid);
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                // Resolve each id to its parameter name + this bar's value
                                sb.AppendLine($"  Declared dims (LENGTH constraints only): {declaredIds.Count} parameter id(s)");
                                int idn = 1;
                                // HashSet enumeration order is not sorted, so idn numbering need
                                // not follow segment order.
                                foreach (var pid in declaredIds)
                                {
                                    string nm = "?";
                                    string barVal = "?";
                                    try
                                    {
                                        foreach (Parameter sp in shapeEl.Parameters)
                                        {
                                            if (sp != null && sp.Id == pid)
                                            {
                                                nm = sp.Definition?.Name ?? "?";
                                                break;
                                            }
                                        }
                                    }
                                    catch { }
                                    try
                                    {
                                        foreach (Parameter bp in b.Parameters)
                                        {
                                            if (bp != null && bp.Id == pid)
                                            {
                                                if (bp.HasValue && bp.StorageType == StorageType.Double)
                                                    barVal = $"{bp.AsDouble() * 304.8:F1} mm";
                                                else if (bp.HasValue)
                                                    barVal = bp.AsValueString() ?? "(no asValueString)";
                                                else
                                                    barVal = "(no value)";
                                                break;
                                            }
                                        }
                                    }
                                    catch { }
                                    long pidLong = pid.Value;
                                    sb.AppendLine($"    [{idn}] paramId={pidLong}  name=\"{nm}\"  value={barVal}");
                                    idn++;
                                }
                                // ------------------------------------------------
                                //  Shape's full parameter list (single-letter only)
                                // ------------------------------------------------
                                //  List every single-letter A..Z parameter on the
                                //  RebarShape element so shape letters can be
                                //  mapped to bar geometry without external lookup.
                                sb.AppendLine($"  Shape's full single-letter parameters:");
                                int pn = 1;
                                // Lists the shape's own single-letter parameters; unlike the
                                // audit's case-insensitive match, only uppercase A–Z qualifies
                                // here.
                                foreach (Parameter sp in ((Element)shapeEl).Parameters)
                                {
                                    if (sp == null) continue;
                                    string nm;
                                    // A parameter whose definition throws is skipped instead of
                                    // ending the listing.
                                    try { nm = sp.Definition?.Name ?? string.Empty; }
                                    catch { continue; }
                                    if (nm.Length == 1
                                        && nm[0] >= 'A' && nm[0] <= 'Z')
                                    {
                                        long pid = sp.Id.Value;
                                        sb.AppendLine(
                                            $"    [{pn}] paramId={pid} name=\"{nm}\"");
                                        pn++;
                                    }
                                }
                            }
                        }
                        catch (Exception inner)
                        {
                            // A failure anywhere in the deep walk writes one error line, and the
                            // curve and position sections still run.
                            sb.AppendLine($"  Declared dims: (walk error: {inner.Message})");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures in resolving the shape or its definition; later sections still
                // run.
                sb.AppendLine($"  Shape Defn   : (error: {ex.Message})");
            }

            // Curve adapter
            IList<Curve> curves = null;
            try
            {
                // Planar curves are tried first, with hooks and bends kept and only the first bar
                // position taken. Multiplanar curves are tried only if this call throws, so this
                // path total can differ from the audit's modelled length.
                curves = b.GetCenterlineCurves(false, false, false,
                    MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            }
            catch
            {
                // Try alternate multiplanar option
                try
                {
                    curves = b.GetCenterlineCurves(false, false, false,
                        MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                } catch { }
            }

            if (curves != null)
            {
                sb.AppendLine($"  Curve segs   : {curves.Count}");
                // Don't be too verbose for huge bars; cap at 50 segments
                int maxSeg = Math.Min(curves.Count, 50);
                for (int i = 0; i < maxSeg; i++)
                {
                    var c = curves[i];
                    var p0 = c.GetEndPoint(0);
                    var p1 = c.GetEndPoint(1);
                    double len = c.Length * 304.8;
                    string cname = c.GetType().Name;
                    sb.AppendLine($"    [{i}]  {cname,-12}  " +
                        $"({p0.X*304.8:F1},{p0.Y*304.8:F1},{p0.Z*304.8:F1})mm → " +
                        $"({p1.X*304.8:F1},{p1.Y*304.8:F1},{p1.Z*304.8:F1})mm   len={len:F1}mm");
                }
                if (curves.Count > maxSeg)
                    sb.AppendLine($"    ... and {curves.Count - maxSeg} more segments truncated");

                // Total path length (sum of all segments)
                double totalLen = 0;
                // Each segment length is added under its own try, so one bad curve only drops its
                // own length from the total.
                foreach (var c in curves)
                {
                    try { totalLen += c.Length; } catch { }
                }
                sb.AppendLine($"  Path total   : {totalLen * 304.8:F1} mm (all segments summed)");
            }
            else
            {
                sb.AppendLine("  Curve segs   : (could not retrieve any curves)");
            }

            // Position relative to host
            if (host != null && curves != null && curves.Count > 0)
            {
                // The position is measured from the first curve's start to each face of the host's
                // model box. Values are negative when that point lies outside the box; for
                // example, X 1.0 ft against Min.X 0.9 ft gives X-Min 30.5.
                var hostBb = host.get_BoundingBox(null);
                if (hostBb != null)
                {
                    try
                    {
                        var firstStart = curves[0].GetEndPoint(0);
                        sb.AppendLine($"  Pos rel host : " +
                            $"X-Min={((firstStart.X - hostBb.Min.X) * 304.8):F1}  " +
                            $"X-Max={((hostBb.Max.X - firstStart.X) * 304.8):F1}  " +
                            $"Y-Min={((firstStart.Y - hostBb.Min.Y) * 304.8):F1}  " +
                            $"Y-Max={((hostBb.Max.Y - firstStart.Y) * 304.8):F1}  " +
                            $"Z-Min={((firstStart.Z - hostBb.Min.Z) * 304.8):F1}  " +
                            $"Z-Max={((hostBb.Max.Z - firstStart.Z) * 304.8):F1}  mm");
                    }
                    catch { }
                }
            }
        }

        // ==============================================================
        //  Helpers
        // ==============================================================

        private static long IdValue(ElementId id)
        {
            // Reads the numeric id by reflection, preferring Value and then IntegerValue, so it
            // works whichever of the two the ElementId type exposes. It returns -1 for null, for
            // neither property being present, or for any exception.
            if (id == null) return -1;
            try
            {
                var t = id.GetType();
                var valProp = t.GetProperty("Value");
                if (valProp != null) return Convert.ToInt64(valProp.GetValue(id));
                var intProp = t.GetProperty("IntegerValue");
                if (intProp != null) return Convert.ToInt64(intProp.GetValue(id));
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Returns the rebar style as text from a RebarStyle property or, failing that, a
        /// parameterless GetRebarStyle method; "?" when neither exists, the value is null, or
        /// reflection throws.
        /// </summary>
        private static string GetRebarStyle(Rebar b)
        {
            try
            {
                var t = b.GetType();
                // Prefer the property when available
                var prop = t.GetProperty("RebarStyle");
                if (prop != null)
                {
                    var val = prop.GetValue(b);
                    return val?.ToString() ?? "?";
                }
                var method = t.GetMethod("GetRebarStyle", Type.EmptyTypes);
                if (method != null)
                {
                    var val = method.Invoke(b, null);
                    return val?.ToString() ?? "?";
                }
            }
            catch { }
            return "?";
        }

        /// <summary>
        /// Tries each enum name in the order given and returns the first parameter the element
        /// actually has. Names that do not parse, and lookups that throw, are skipped, and null is
        /// returned when none match.
        /// </summary>
        private static Parameter TryGetParam(Element e, params string[] enumNames)
        {
            foreach (var n in enumNames)
            {
                if (Enum.TryParse<BuiltInParameter>(n, out var bip))
                {
                    try
                    {
                        var p = e.get_Parameter(bip);
                        if (p != null) return p;
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first public instance property among names whose type is double or float and
        /// whose value is non-null. Anything else, or a null obj, gives 0, which callers treat as
        /// unknown.
        /// </summary>
        private static double TryGetDouble(object obj, params string[] names)
        {
            if (obj == null) return 0;
            var t = obj.GetType();
            foreach (var n in names)
            {
                try
                {
                    var prop = t.GetProperty(n,
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Instance);
                    if (prop != null &&
                        (prop.PropertyType == typeof(double) ||
                         prop.PropertyType == typeof(float)))
                    {
                        var v = prop.GetValue(obj);
                        if (v != null) return Convert.ToDouble(v);
                    }
                }
                catch { }
            }
            return 0;
        }
    }
}
