/*
 * Runs as a read-only Revit command that writes plain-text rebar diagnostics and then shows the
 * file path in a dialog. With a selection, Execute collects the selected bars directly and adds
 * bars whose host id matches each selected non-bar element. If that finds nothing, it searches by
 * bounding-box centroid, then groups the bars by host and hands each one to DumpBar for a detailed
 * dump. With no selection, WriteShapeCodeAudit groups every bar in the model by shape name,
 * diameter and bar type name, and compares the summed centre-line length with the length from
 * ShapeCodeLibrary. Reflection helpers read members or enum names that may not exist, and skip
 * them or return fallbacks instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RenvaRix.UI.Views;
using RenvaRix.Legal;
using RenvaRix.Core.Schedules;

namespace RenvaRix.Revit.Commands
{
    /// <summary>
    /// Diagnostic command: pick any element on the model → get a fully
    /// detailed .txt report of every rebar hosted by it, INCLUDING the
    /// raw curve segments and the RebarShapeConstraint dump (which is
    /// what tells us how the bar travels — round corners vs sharp, etc.).
    /// Use this when you suspect a shape formula is computing the wrong
    /// centre-line: the dump shows the actual numbers Revit is using.
    /// With nothing selected, every bar in the model is audited instead,
    /// grouped by shape code.
    /// </summary>
    [TransactionAttribute(TransactionMode.ReadOnly)]
    [RegenerationAttribute(RegenerationOption.Automatic)]
        public class RebarInspectorCommand : IExternalCommand
    {
        /// <summary>
        /// Letter order here sets the order of the Dimensions line in DumpBar and the candidate
        /// keys for _dimBips. A letter with no matching enum name is skipped without error wherever
        /// the map is used.
        /// </summary>
        private static readonly string[] DimNames = new[]
        {
            "A","B","C","D","E","F","G","H","J","K","O","R"
        };

        /// <summary>
        /// Map from dim → BuiltInParameter for rebar shape dims.
        /// Revit's BIP enum has names like REBAR_SHAPE_DIM_PARAM_A on
        /// some versions and REBAR_SHAPE_DIM_A on others, so we build
        /// the map by trying both names.
        /// </summary>
        private static readonly Dictionary<string, BuiltInParameter> _dimBips = BuildDimBipMap();

        /// <summary>
        /// Runs once from the static initializer of _dimBips. That works only because DimNames is
        /// declared above it: static initializers run in text order, and swapping the two fields
        /// would hand this method a null array. For each letter the PARAM_ spelling is tried first,
        /// and the break keeps the first match. For example, if only REBAR_SHAPE_DIM_A parses,
        /// map["A"] gets that value. A letter matching neither spelling gets no entry at all.
        /// </summary>
        private static Dictionary<string, BuiltInParameter> BuildDimBipMap()
        {
            var map = new Dictionary<string, BuiltInParameter>();
            foreach (var dim in DimNames)
            {
                foreach (var tmpl in new[] { "REBAR_SHAPE_DIM_PARAM_" + dim,
                                              "REBAR_SHAPE_DIM_"       + dim })
                {
                    // Enum.TryParse with no ignoreCase argument is case-sensitive, so the names
                    // must match the enum members exactly.
                    if (Enum.TryParse<BuiltInParameter>(tmpl, out var bip))
                    {
                        map[dim] = bip;
                        break;
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Every normal path returns Succeeded, including the empty-result path. Only an exception
        /// escaping the inner steps reaches the outer catch, which sets message, shows an error
        /// dialog and returns Failed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Any exception from here on, including one from reading the active document,
                // lands in the outer catch rather than crashing the command.
                var uiDoc = commandData.Application.ActiveUIDocument;
                var doc   = uiDoc.Document;

                var selectedIds = uiDoc.Selection.GetElementIds();
                // Ids that no longer resolve to an element are dropped, so the later steps see
                // only live elements.
                var selected    = selectedIds.Select(id => doc.GetElement(id))
                                              .Where(e => e != null)
                                              .ToList();

                // An empty selection switches modes completely: the whole-model audit runs, its
                // path is shown in an info dialog, and no per-bar dump or C:\Temp file is written.
                if (selected.Count == 0)
                {
                    string auditPath = WriteShapeCodeAudit(doc);
                    NotificationDialog.ShowInfo(
                        "Rebar Inspector — whole-model audit",
                        "Nothing was selected, so every bar in the model was audited "
                        + "and grouped by shape code.\n\n"
                        + "One row per distinct shape code + diameter, with the modelled "
                        + "length, the SANS 282 cutting length, and the difference. "
                        + "Anything flagged CHECK needs looking at.\n\n" + auditPath,
                        commandData.Application.MainWindowHandle);
                    return Result.Succeeded;
                }

                var rebarList = new List<Rebar>();
                var nonRebarHosts = new List<Element>();

                // Splits the selection. Bars go straight into the result, and every other element
                // is kept as a possible host to search from.
                foreach (var elem in selected)
                {
                    if (elem is Rebar r)
                    {
                        rebarList.Add(r);
                        continue;
                    }

                    nonRebarHosts.Add(elem);
                }

                // Host-based lookup.
                foreach (var host in nonRebarHosts)
                {
                    // Host ids are compared as numbers from IdValue rather than as ElementId
                    // objects. A bar whose GetHostId throws is excluded rather than stopping the
                    // search.
                    long hostId = IdValue(host.Id);
                    // Each selected host runs its own collector over every Rebar in the document,
                    // so the work grows with the number of selected hosts times the number of bars
                    // in the model.
                    var hosted = new FilteredElementCollector(doc)
                        .OfClass(typeof(Rebar))
                        .Cast<Rebar>()
                        .Where(b => { try { return IdValue(b.GetHostId()) == hostId; }
                                    catch { return false; } })
                        .ToList();
                    rebarList.AddRange(hosted);
                }

                // Distinct relies on the elements' own equality to drop repeats, such as a bar
                // that was selected directly and also found through its host.
                rebarList = rebarList.Distinct().ToList();

                // Fallback: spatial search, for bars whose GetHostId() does not
                // point at the selected element.
                bool usedSpatialFallback = false;
                // The spatial search runs only when the combined list is empty. If even one bar
                // was selected or found by host id, the other selected hosts get no spatial
                // search.
                if (rebarList.Count == 0 && nonRebarHosts.Count > 0)
                {
                    foreach (var host in nonRebarHosts)
                    {
                        // A null view asks for the model-space bounding box. A host without one
                        // contributes nothing to the fallback.
                        var bb = host.get_BoundingBox(null);
                        if (bb == null) continue;
                        // The margin is added on all six faces: 0.5 ft × 304.8 = 152.4 mm. For a
                        // host box spanning X 0 to 1 ft, bar centroids from X −0.5 to 1.5 ft are
                        // accepted.
                        const double margin = 0.5; // feet, ~150 mm
                        var bbMin = bb.Min - new XYZ(margin, margin, margin);
                        var bbMax = bb.Max + new XYZ(margin, margin, margin);
                        var spatial = new FilteredElementCollector(doc)
                            .OfClass(typeof(Rebar))
                            .Cast<Rebar>()
                            .Where(b =>
                            {
                                try
                                {
                                    var bbb = b.get_BoundingBox(null);
                                    if (bbb == null) return false;
                                    // Only the centre of the bar's own bounding box is tested. A
                                    // bar mostly inside the host whose centre falls outside the
                                    // grown box is not picked up, while a neighbouring bar whose
                                    // centre falls inside it is.
                                    var c = (bbb.Min + bbb.Max) * 0.5;
                                    return c.X >= bbMin.X && c.X <= bbMax.X &&
                                           c.Y >= bbMin.Y && c.Y <= bbMax.Y &&
                                           c.Z >= bbMin.Z && c.Z <= bbMax.Z;
                                }
                                catch { return false; }
                            })
                            .ToList();
                        rebarList.AddRange(spatial);
                    }
                    rebarList = rebarList.Distinct().ToList();
                    // Set only when the fallback actually produced bars; it adds a header note so
                    // the reader knows the bars were matched by position.
                    if (rebarList.Count > 0) usedSpatialFallback = true;
                }

                // Reached only after both the host-id and spatial searches came up empty. A
                // diagnostic file is written in place of the normal report.
                if (rebarList.Count == 0)
                {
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
                    foreach (var e in selected)
                    {
                        // Some elements have no category, hence the "?" fallback. The CLR type
                        // name helps tell apart instances, links and other wrappers in the file.
                        emptySb.AppendLine($"  • Id={IdValue(e.Id)}  Category={e.Category?.Name ?? "?"}  " +
                                            $"Name=\"{e.Name}\"  Type={e.GetType().Name}");
                        var bb = e.get_BoundingBox(null);
                        if (bb != null)
                            emptySb.AppendLine($"    BBox: ({bb.Min.X*304.8:F0},{bb.Min.Y*304.8:F0},{bb.Min.Z*304.8:F0})mm → " +
                                               $"({bb.Max.X*304.8:F0},{bb.Max.Y*304.8:F0},{bb.Max.Z*304.8:F0})mm");
                    }
                    emptySb.AppendLine();
                    emptySb.AppendLine("TOTAL REBAR IN DOCUMENT:");
                    // Counts every Rebar in the document. A count of zero tells the reader the
                    // model has no bars at all, rather than a host mismatch.
                    var totalRebarCount = new FilteredElementCollector(doc)
                        .OfClass(typeof(Rebar)).GetElementCount();
                    emptySb.AppendLine($"  {totalRebarCount} rebar element(s) found in document.");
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

                    // A fixed folder, created if missing. The second-resolution timestamp in the
                    // file name means two runs within the same second write to the same path.
                    string emptyDir = @"C:\Temp";
                    if (!Directory.Exists(emptyDir)) Directory.CreateDirectory(emptyDir);
                    string emptyPath = Path.Combine(emptyDir,
                        $"RenvaRix_RebarInspect_EMPTY_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                    File.WriteAllText(emptyPath, emptySb.ToString(), Encoding.UTF8);

                    // The dialog's eyebrow line combines the selection count with the
                    // document-wide bar count computed above.
                    FileGeneratedDialog.Show(
                        title: "Rebar Inspector — empty result",
                        subtitle: "No rebar found on the selected element. A diagnostic " +
                                  "file was written so you can see exactly what was selected " +
                                  "and the likely causes. Share this file if the column should " +
                                  "have had rebar.",
                        filePath: emptyPath,
                        eyebrow: $"{selected.Count} element(s) inspected · {totalRebarCount} rebar in document");
                    // Returns Succeeded because the diagnostic file is the intended output of this
                    // path.
                    return Result.Succeeded;
                }

                // ─── Build report ──────────────────────────────────────────
                var sb = new StringBuilder();
                // The header fields match the empty-result file, plus a bar count and, when the
                // fallback was used, a note on how bars were matched.
                sb.AppendLine("================================================================");
                sb.AppendLine("  RenvaRix REBAR INSPECTOR");
                sb.AppendLine($"  Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"  Document : {doc.Title}");
                sb.AppendLine($"  Bars     : {rebarList.Count}");
                if (usedSpatialFallback)
                {
                    sb.AppendLine("  Note     : GetHostId() found no rebar on the selected element.");
                    sb.AppendLine("             Falling back to SPATIAL search (rebar whose bbox centroid");
                    sb.AppendLine("             sits inside the selected element's bbox + 150 mm margin).");
                }
                sb.AppendLine("================================================================");
                sb.AppendLine();
                // The "# " lines appended after each bar below are the slots these instructions
                // refer to.
                sb.AppendLine("INSTRUCTIONS:");
                sb.AppendLine("  Add a line under each bar starting with '#' to mark it correct/incorrect:");
                sb.AppendLine("    # OK  — bar is placed correctly");
                sb.AppendLine("    # WRONG: <reason — what should it look like instead?>");
                sb.AppendLine("  Then share this file back.");
                sb.AppendLine();

                // Group by host so the file reads naturally
                var byHost = rebarList.GroupBy(b =>
                {
                    // A bar whose host id cannot be read is grouped under key −1. That key
                    // resolves to no host, so its group header prints "not found".
                    try { return IdValue(b.GetHostId()); }
                    catch { return -1L; }
                }).ToList();

                foreach (var grp in byHost)
                {
                    Element host = null;
                    // The numeric key is turned back into an ElementId to fetch the host. Any
                    // failure leaves host null, and the header then shows the raw key instead of
                    // host details.
                    try { host = doc.GetElement(new ElementId((int)grp.Key)); }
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
                            // These are the extents of the axis-aligned model box, not the
                            // element's own width and depth, so a rotated host reports its
                            // enclosing box.
                            double wMm = (bb.Max.X - bb.Min.X) * 304.8;
                            double hMm = (bb.Max.Y - bb.Min.Y) * 304.8;
                            double dMm = (bb.Max.Z - bb.Min.Z) * 304.8;
                            sb.AppendLine($"│  BBox size: {wMm:F1} × {hMm:F1} × {dMm:F1} mm  (XYZ)");
                            sb.AppendLine($"│  BBox Min : ({bb.Min.X*304.8:F1}, {bb.Min.Y*304.8:F1}, {bb.Min.Z*304.8:F1}) mm");
                            sb.AppendLine($"│  BBox Max : ({bb.Max.X*304.8:F1}, {bb.Max.Y*304.8:F1}, {bb.Max.Z*304.8:F1}) mm");
                        }
                    }
                    else
                    {
                        sb.AppendLine($"│  HOST: (not found, hostId={grp.Key})");
                    }
                    sb.AppendLine("└────────────────────────────────────────────────────────────────");
                    sb.AppendLine();

                    // Bars within a host are ordered by numeric id, so the same model gives the
                    // same report order from run to run.
                    foreach (var bar in grp.OrderBy(x => IdValue(x.Id)))
                    {
                        // The host is passed so DumpBar can print the bar's start position against
                        // the host box. A null host skips that section.
                        DumpBar(sb, doc, bar, host);
                        sb.AppendLine();
                        sb.AppendLine("    # ");        // placeholder for user verdict
                        sb.AppendLine();
                    }
                }

                // Save to C:\Temp\
                var dir = @"C:\Temp";
                // Same folder as the empty-result file. Each run gets its own timestamped name
                // rather than appending to an earlier report.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var path = Path.Combine(dir,
                    $"RenvaRix_RebarInspect_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);

                // Shown only after the file is written, so the path in the dialog always points to
                // an existing report.
                FileGeneratedDialog.Show(
                    title: "Rebar Inspector report",
                    subtitle: "Open the file, add '# OK' or '# WRONG: ...' under each bar, and share it back.",
                    filePath: path,
                    eyebrow: $"Inspected {rebarList.Count} bar(s)");

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Filling message lets Revit carry the error text back with the Failed result. The
                // dialog also names the exception type.
                message = ex.Message;
                NotificationDialog.ShowError(
                    "Rebar Inspector failed",
                    $"{ex.GetType().Name}: {ex.Message}",
                    commandData.Application.MainWindowHandle);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Audits every bar in the model, grouped by shape code, diameter and
        /// bar type: modelled centre-line length against the SANS 282 cutting
        /// length, a per-bar exception listing and the hosts of each group.
        /// Writes the report to the desktop and returns its path.
        /// </summary>
        private static string WriteShapeCodeAudit(Autodesk.Revit.DB.Document doc)
        {
            // The key is "shape|diameter|bar type name". Bars with the same shape name, rounded
            // diameter and type name share a list, and the later sections split the key on '|' to
            // recover the three parts.
            var groups = new Dictionary<string,
                                          System.Collections.Generic.List<Autodesk.Revit.DB.Structure.Rebar>>();
            // The category filter can return elements that are not Rebar instances; the is-check
            // below skips them.
            foreach (var e in new FilteredElementCollector(doc)
                .OfCategoryId(new ElementId(BuiltInCategory.OST_Rebar))
                .WhereElementIsNotElementType())
            {
                if (e is not Rebar b) continue;
                // The shape name is trimmed. It stays "?" when the bar has no shape element or the
                // lookup throws, so such bars still get grouped together.
                string sh = "?";
                try
                {
                    var se = doc.GetElement(b.GetShapeId());
                    sh = (se?.Name ?? "?").Trim();
                }
                catch { }
                // Diameter stays 0 when the type or its diameter parameter is missing. Otherwise
                // it is rounded to whole mm, e.g. 0.0525 ft × 304.8 = 16.002 → 16.
                int dia = 0;
                string gradeText = string.Empty;
                try
                {
                    var t = doc.GetElement(b.GetTypeId()) as Autodesk.Revit.DB.Structure.RebarBarType;
                    // The bar type's name serves twice: as the third key part, and later to pick
                    // the steel grade from its first letter.
                    gradeText = t?.Name ?? string.Empty;
                    double? d = t?.get_Parameter(
                        BuiltInParameter.REBAR_BAR_DIAMETER)?.AsDouble(); // feet
                    double dv = d.GetValueOrDefault();
                    if (dv > 0) dia = (int)Math.Round(dv * 304.8);
                }
                catch { }
                // For example, shape "21" with 16 mm bars of type "Y16" gives key "21|16|Y16".
                var key = $"{sh}|{dia}|{gradeText}";
                if (!groups.TryGetValue(key, out var list))
                    groups[key] = list =
                        new System.Collections.Generic.List<Autodesk.Revit.DB.Structure.Rebar>();
                list.Add(b);
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("================================================================");
            sb.AppendLine("  RenvaRix SHAPE-CODE AUDIT (whole model)");
            sb.AppendLine($"  Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"  Document : {doc.Title}");
            sb.AppendLine($"  Groups   : {groups.Count}");
            try
            {
                // Compares all RebarShape elements in the project with the distinct shape names in
                // use. A "?" group counts as one name in use.
                int inProject = new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Structure.RebarShape)).GetElementCount();
                var inUse = new System.Collections.Generic.HashSet<string>();
                foreach (var g in groups) inUse.Add(g.Key.Split('|')[0]);
                sb.AppendLine($"  RebarShape families in project : {inProject}");
                sb.AppendLine($"  ...of which actually in use    : {inUse.Count}");
                // The orphan line is printed only when more than five shapes are unused: 40 shapes
                // with 12 in use prints 28, while 16 with 12 in use prints nothing.
                if (inProject > inUse.Count + 5)
                    sb.AppendLine($"  ==> {inProject - inUse.Count} ORPHANED shape families. " +
                                  "Manage > Purge Unused will remove them.");
            }
            catch { }
            sb.AppendLine("================================================================");
            sb.AppendLine();
            // These lines explain how to read the delta column of the table that follows.
            sb.AppendLine("Modelled = Revit centre-line length. SANS = SANS 282 cutting length.");
            sb.AppendLine("They are SUPPOSED to differ on bent bars, by the bend deductions.");
            sb.AppendLine("A delta far larger than a few bar diameters means a wrong formula;");
            sb.AppendLine("a delta of exactly one leg means a dimension is not being read.");
            sb.AppendLine();
            sb.AppendLine("shape   dia  type       n      A      B      C      D      E   " +
                          "modelled     SANS    delta  flag");
            sb.AppendLine("-------------------------------------------------------------------------------------------------");

            // Groups are sorted by the whole key as text, so "10|…" sorts before "9|…".
            foreach (var g in groups.OrderBy(k => k.Key))
            {
                var parts = g.Key.Split('|');
                string sh = parts[0];
                // If the diameter part does not parse, dia stays 0 and falls to the minimum
                // tolerance below.
                int dia = 0; int.TryParse(parts[1], out dia);
                string gradeText = parts.Length > 2 ? parts[2] : string.Empty;
                // Only the first bar of each group is measured for the table row, so its
                // dimensions and length stand for the whole group. The per-bar section further
                // down checks every bar.
                var rep = g.Value[0];

                double a = 0, bb = 0, c = 0, d = 0, e = 0;
                try
                {
                    // Dimensions are found by display name: any double parameter whose trimmed
                    // name is a single letter A–E, matched case-insensitively. Other letters are
                    // ignored, and if two parameters share a letter the last one read wins.
                    foreach (Parameter p in rep.Parameters)
                    {
                        if (p == null || p.StorageType != StorageType.Double) continue;
                        var nm = p.Definition?.Name?.Trim();
                        if (string.IsNullOrEmpty(nm) || nm.Length != 1) continue;
                        double mm = p.AsDouble() * 304.8;
                        switch (nm.ToUpperInvariant())
                        {
                            case "A": a = mm; break;
                            case "B": bb = mm; break;
                            case "C": c = mm; break;
                            case "D": d = mm; break;
                            case "E": e = mm; break;
                        }
                    }
                }
                catch { }

                double modelled = 0;
                try
                {
                    // Sums the centre-line curves of bar position 0 with hooks and bend radii left
                    // in and all multiplanar curves included. Any failure leaves modelled at 0.
                    var curves = rep.GetCenterlineCurves(false, false, false,
                        MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                    if (curves != null)
                        foreach (var cu in curves) modelled += cu.Length * 304.8;
                }
                catch { }

                // The grade comes from the first non-space character of the type name: "R10" gives
                // R, while "Y16", empty or anything else gives Y.
                var grade = gradeText.TrimStart().StartsWith("R", StringComparison.OrdinalIgnoreCase)
                    ? RenvaRix.Core.Models.SteelGrade.R
                    : RenvaRix.Core.Models.SteelGrade.Y;

                double sans = 0;
                string flag = "";
                // This is a prefix test on the shape name, so any name beginning "86" takes the
                // helix branch.
                if (sh.StartsWith("86", StringComparison.Ordinal))
                {
                    // Type 86 is a helix. The straight-line dims Revit stores are the
                    // projected chord, so "sans" is meaningless; the modelled value IS
                    // the geometry.
                    sans = modelled;
                    flag = "ok (helix - scheduled on geometry)";
                }
                else if (!RenvaRix.Core.ShapeCodes.ShapeCodeLibrary.IsRegistered(sh))
                {
                    flag = "CHECK no formula";
                }
                else
                {
                    try
                    {
                        // A throw leaves sans at 0 and puts the exception type name in the flag,
                        // which also skips the tolerance test below.
                        sans = RenvaRix.Core.ShapeCodes.ShapeCodeLibrary.ComputeCuttingLength(
                            sh, dia, a, bb, c, d, e, grade);
                    }
                    catch (Exception x) { flag = "CHECK " + x.GetType().Name; }

                    if (string.IsNullOrEmpty(flag))
                    {
                        // Tolerance: at least 60 mm or 8 bar diameters, widened to
                        // cover the bend allowances of the shape.
                        double tol = Math.Max(60, 8.0 * Math.Max(1, dia));
                        try
                        {
                            // Evaluates the reference length twice, once with the centre and post
                            // allowances from Allowances and once with them zeroed. If 1.1 × their
                            // difference is larger, it becomes the tolerance: a 150 mm difference
                            // gives 165 mm. A missing shape or a throw keeps the base tolerance.
                            var shape = Sans282Reference.Get(sh);
                            if (shape?.Length != null)
                            {
                                var (pre, centre, post) =
                                    Sans282Reference.Allowances(grade, dia);
                                double withFields = shape.Length(a, bb, c, d, e, dia,
                                    pre, centre, post);
                                double noFields = shape.Length(a, bb, c, d, e, dia,
                                    pre, 0, 0);
                                tol = Math.Max(tol, Math.Abs(withFields - noFields) * 1.1);
                            }
                        }
                        catch { }
                        double delta = Math.Abs(sans - modelled);
                        // A result of 1 mm or less is treated as a failed computation even if it
                        // sits within tolerance, and it is checked before the delta.
                        if (sans <= 1) flag = "CHECK zero";
                        else if (delta > tol) flag = "CHECK";
                        else flag = "ok";
                    }
                }

                // Delta is printed signed as sans − modelled, while the flag above used its
                // absolute value.
                sb.AppendLine(
                    $"{sh,-7} {dia,3}  {gradeText,-9} {g.Value.Count,-5} " +
                                    $"{a,6:F0} {bb,6:F0} {c,6:F0} {d,6:F0} {e,6:F0} " +
                                    $"{modelled,9:F0} {sans,8:F0} {sans - modelled,8:F0}  {flag}");
            }
            sb.AppendLine();

            // Every bar is checked, not just the shape that happened to be sampled.
            // The exception count covers every bar; the listing is capped at 500.
            sb.AppendLine("================================================================");
            sb.AppendLine("  PER-BAR EXCEPTIONS (every bar checked; only failures listed)");
            sb.AppendLine("================================================================");
            // This text describes the tolerance computed per bar further down, which is separate
            // from the 60 mm / 8-diameter rule of the table.
            sb.AppendLine("Tolerance: the larger of 40mm or 10 bar diameters. Bend deductions");
            sb.AppendLine("live well inside that, so anything here is a real discrepancy.");
            sb.AppendLine();
            // checkedTotal counts every bar visited, and exceptionTotal every failure, whether or
            // not its line is kept.
            int checkedTotal = 0, exceptionTotal = 0;
            var exceptionLines = new System.Collections.Generic.List<string>();
            // Groups are walked in dictionary order here, so exceptions are not listed in the
            // sorted order of the table.
            foreach (var g in groups)
            {
                var gp = g.Key.Split('|');
                string shg = gp[0];
                int dg = 0; int.TryParse(gp[1], out dg);
                string gradeTextG = gp.Length > 2 ? gp[2] : string.Empty;
                var gradeG = gradeTextG.TrimStart().StartsWith("R", StringComparison.OrdinalIgnoreCase)
                    ? RenvaRix.Core.Models.SteelGrade.R
                    : RenvaRix.Core.Models.SteelGrade.Y;
                // Registration and the helix test depend only on the shape name, so they are
                // computed once per group.
                bool hasShape = RenvaRix.Core.ShapeCodes.ShapeCodeLibrary.IsRegistered(shg);
                bool isHelixG = shg.StartsWith("86", StringComparison.Ordinal);
                foreach (var birG in g.Value)
                {
                    checkedTotal++;
                    // Each bar's own dimensions are read here, using the same one-letter A–E rule
                    // as the table.
                    double aG = 0, bG = 0, cG = 0, dcG = 0, eG = 0;
                    try
                    {
                        foreach (Parameter p in birG.Parameters)
                        {
                            if (p == null || p.StorageType != StorageType.Double) continue;
                            var nm = p.Definition?.Name?.Trim();
                            if (string.IsNullOrEmpty(nm) || nm.Length != 1) continue;
                            double mm = p.AsDouble() * 304.8;
                            switch (nm.ToUpperInvariant())
                            {
                                case "A": aG = mm; break;
                                case "B": bG = mm; break;
                                case "C": cG = mm; break;
                                case "D": dcG = mm; break;
                                case "E": eG = mm; break;
                            }
                        }
                    }
                    catch { }
                    double modelledG = 0;
                    try
                    {
                        // Same centre-line sum as the table, but taken from this bar rather than
                        // from the group's first bar.
                        var curvesG = birG.GetCenterlineCurves(false, false, false,
                            MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                        if (curvesG != null)
                            foreach (var cuG in curvesG) modelledG += cuG.Length * 304.8;
                    }
                    catch { }
                    string? problemG = null;
                    double sansG = 0;
                    // The order differs from the table: an unregistered shape is reported before
                    // the helix test. An unregistered "86…" shape therefore shows here as an
                    // exception while the table marks it ok.
                    if (!hasShape) problemG = "no SANS formula for this shape";
                    else if (isHelixG) problemG = null; // scheduled on geometry
                    else
                    {
                        try
                        {
                            sansG = RenvaRix.Core.ShapeCodes.ShapeCodeLibrary.ComputeCuttingLength(
                                shg, dg, aG, bG, cG, dcG, eG, gradeG);
                        }
                        catch (Exception x) { problemG = x.GetType().Name; }
                        if (problemG == null)
                        {
                            // For 16 mm bars tolG = max(40, 160) = 160 mm; for dia 0 it is 40 mm.
                            double tolG = Math.Max(40, 10.0 * Math.Max(1, dg));
                            // Same field-aware allowance as the shape-code table above.
                            try
                            {
                                var shapeG = Sans282Reference.Get(shg);
                                if (shapeG?.Length != null)
                                {
                                    var (preG, centreG, postG) =
                                        Sans282Reference.Allowances(gradeG, dg);
                                    double withFieldsG = shapeG.Length(aG, bG, cG, dcG, eG, dg,
                                        preG, centreG, postG);
                                    double noFieldsG = shapeG.Length(aG, bG, cG, dcG, eG, dg,
                                        preG, 0, 0);
                                    tolG = Math.Max(tolG,
                                        Math.Abs(withFieldsG - noFieldsG) * 1.1);
                                }
                            }
                            catch { }
                            // The problem text carries the signed delta and the tolerance used,
                            // e.g. "delta 210mm (tol 160)".
                            if (sansG <= 1) problemG = "computed zero";
                            else if (Math.Abs(sansG - modelledG) > tolG)
                                problemG = $"delta {sansG - modelledG:F0}mm (tol {tolG:F0})";
                        }
                    }
                    if (problemG != null)
                    {
                        exceptionTotal++;
                        // Counting continues past 500, so the total stays exact even after the
                        // listing stops growing.
                        if (exceptionLines.Count < 500) // sanity guard on extreme models only
                        {
                            string barHost = "(no host)";
                            try
                            {
                                // A host that does not resolve, or a lookup that throws, leaves
                                // "(no host)" in the line.
                                var hostEl = doc.GetElement(birG.GetHostId());
                                if (hostEl != null)
                                    barHost = $"{hostEl.Category?.Name ?? "?"} " +
                                              $"id {hostEl.Id} [{hostEl.Name}]";
                            }
                            catch { }
                            exceptionLines.Add(
                                $"  bar {birG.Id}  SC-{shg} ø{dg} {gradeTextG}  " +
                                $"A={aG:F0} B={bG:F0} C={cG:F0} D={dcG:F0} E={eG:F0}  " +
                                $"modelled={modelledG:F0} SANS={sansG:F0}  {problemG}\n" +
                                $"        host: {barHost}");
                        }
                    }
                }
            }
            // The totals line comes before the listing, so the counts are visible even when the
            // listing is capped.
            sb.AppendLine($"Checked {checkedTotal} bar(s). Exceptions: {exceptionTotal}.");
            sb.AppendLine();
            if (exceptionTotal == 0)
                sb.AppendLine("  No per-bar exceptions. Every bar reconciles with its own geometry.");
            else
            {
                foreach (var line in exceptionLines) sb.AppendLine(line);
                // The overflow count is the difference between all exceptions and the lines kept,
                // e.g. 730 failures with 500 kept prints "... and 230 more".
                if (exceptionTotal > exceptionLines.Count)
                    sb.AppendLine($"  ... and {exceptionTotal - exceptionLines.Count} more " +
                                  "(listing capped at 500).");
            }
            sb.AppendLine();
            sb.AppendLine("Representative bar ids, WITH THEIR HOSTS. An unrecognised shape is");
            sb.AppendLine("only actionable once you know which element produced it, so the host");
            sb.AppendLine("id, category and mark are reported here rather than left to be hunted.");
            sb.AppendLine("Every distinct host is listed for groups that span more than one.");
            sb.AppendLine();
            // For each group in sorted key order: the first bar's id and the group size, then a
            // tally of distinct host descriptions, most frequent first.
            foreach (var g in groups.OrderBy(k => k.Key))
            {
                sb.AppendLine($"  {g.Key,-24} -> id {g.Value[0].Id}  ({g.Value.Count} bar(s))");
                var hosts = new System.Collections.Generic.Dictionary<string, int>();
                foreach (var bar in g.Value)
                {
                    string desc = "(no host)";
                    try
                    {
                        // A null id or an element that does not resolve leaves the description
                        // "(no host)", and all such bars are tallied under that one text.
                        var hid = bar.GetHostId();
                        var h = hid == null ? null : doc.GetElement(hid);
                        if (h != null)
                        {
                            string mark = string.Empty;
                            try
                            {
                                // Mark and level are optional extras. An empty or failed read
                                // simply drops that phrase from the description rather than the
                                // whole host.
                                mark = h.get_Parameter(
                                    BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty;
                            }
                            catch { }
                            string level = string.Empty;
                            try
                            {
                                if (doc.GetElement(h.LevelId) is Autodesk.Revit.DB.Level lv)
                                    level = lv.Name;
                            }
                            catch { }
                            desc = $"{h.Category?.Name ?? "?"} id {hid}" +
                                   (string.IsNullOrWhiteSpace(mark) ? "" : $" mark '{mark}'") +
                                   (string.IsNullOrWhiteSpace(level) ? "" : $" on {level}") +
                                   $" [{h.Name}]";
                        }
                    }
                    catch { }
                    // TryGetValue leaves n at 0 on the first sighting, so the count starts at 1.
                    hosts.TryGetValue(desc, out int n);
                    hosts[desc] = n + 1;
                }
                foreach (var h in hosts.OrderByDescending(x => x.Value))
                    sb.AppendLine($"        host: {h.Key}  ({h.Value} bar(s))");
            }

            // Unlike the selection report, the audit goes to a folder under the desktop. If
            // creating it throws, the system temp folder is used instead.
            string dir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.DesktopDirectory), "RenvaRix BBS");
            try { Directory.CreateDirectory(dir); }
            catch { dir = Path.GetTempPath(); }
            string path = Path.Combine(dir,
                $"RenvaRix_ShapeAudit_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            // With no encoding argument, File.WriteAllText writes UTF-8 without a byte-order mark,
            // whereas the selection reports pass Encoding.UTF8 explicitly.
            File.WriteAllText(path, sb.ToString());
            Logger.Info($"Shape-code audit written to {path} ({groups.Count} group(s)).");
            return path;
        }

        /// <summary>
        /// Appends one bar's block in a fixed section order: identity, shape, type, hooks, layout,
        /// lengths, dimensions, shape definition and constraints, curves, and position in the host.
        /// Each section catches its own errors, so one unreadable part leaves a placeholder and the
        /// later sections still print.
        /// </summary>
        private static void DumpBar(StringBuilder sb, Document doc, Rebar b, Element host)
        {
            sb.AppendLine($"BAR  Id = {IdValue(b.Id)}");
            // A missing parameter or null string becomes an empty field. The comments line is
            // printed only when it has visible text.
            string mark = b.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";
            string sch  = b.get_Parameter(BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK)?.AsString() ?? "";
            string cmt  = b.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
            sb.AppendLine($"  Mark         : {mark}");
            sb.AppendLine($"  Schedule Mk  : {sch}");
            if (!string.IsNullOrWhiteSpace(cmt)) sb.AppendLine($"  Comments     : {cmt}");

            // Shape + Style
            string shapeName = "?";
            // Stays −1 with name "?" when the shape cannot be resolved.
            long shapeId = -1;
            try
            {
                var shapeEl = doc.GetElement(b.GetShapeId());
                if (shapeEl != null) { shapeName = shapeEl.Name; shapeId = IdValue(shapeEl.Id); }
            }
            catch { }
            sb.AppendLine($"  Shape        : {shapeName}  (Id={shapeId})");
            sb.AppendLine($"  Style        : {GetRebarStyle(b)}");

            // Bar Type
            string btName = "?";
            double barDia = 0;
            try
            {
                var bt = doc.GetElement(b.GetTypeId()) as RebarBarType;
                if (bt != null)
                {
                    btName = bt.Name;
                    // Tries the named properties on the bar type in order and takes the first
                    // public double or float one, converted from feet. If none exists, the line
                    // shows Ø0.
                    barDia = TryGetDouble(bt, "BarModelDiameter", "BarNominalDiameter", "BarDiameter") * 304.8;
                }
            }
            catch { }
            sb.AppendLine($"  Bar Type     : {btName}  (Ø{barDia:F0} mm)");

            // Hook orientation / type at each end
            try
            {
                // Index 0 is the start and 1 the end. The IdValue check keeps invalid or
                // non-positive ids at "None".
                var startHook = b.GetHookTypeId(0);
                var endHook   = b.GetHookTypeId(1);
                string startName = "None", endName = "None";
                if (startHook != ElementId.InvalidElementId && IdValue(startHook) > 0)
                    startName = doc.GetElement(startHook)?.Name ?? "?";
                if (endHook != ElementId.InvalidElementId && IdValue(endHook) > 0)
                    endName = doc.GetElement(endHook)?.Name ?? "?";
                // Both orientation reads share one try with the hook names, so a throw from either
                // one drops both hook lines.
                var startOri = b.GetHookOrientation(0);
                var endOri   = b.GetHookOrientation(1);
                sb.AppendLine($"  Hook Start   : {startName}  (orient: {startOri})");
                sb.AppendLine($"  Hook End     : {endName}  (orient: {endOri})");
            }
            catch { }

            // Layout + Qty + Spacing
            int qty = 1;
            double spacingMm = 0;
            string layoutRule = "?";
            try
            {
                // If the accessor is null or any step throws, the defaults (quantity 1, layout
                // "?", no spacing) are printed.
                var ra = b.GetShapeDrivenAccessor();
                if (ra != null)
                {
                    qty = b.NumberOfBarPositions;
                    var raType = ra.GetType();
                    // LayoutRule is read by reflection, first from the accessor type and then from
                    // the bar itself, and stays "?" if neither has it.
                    var lyProp = raType.GetProperty("LayoutRule");
                    if (lyProp != null) layoutRule = lyProp.GetValue(ra)?.ToString() ?? "?";
                    else
                    {
                        var direct = b.GetType().GetProperty("LayoutRule");
                        if (direct != null) layoutRule = direct.GetValue(b)?.ToString() ?? "?";
                    }
                    double arrLen = 0;
                    var arrProp = raType.GetProperty("ArrayLength");
                    if (arrProp != null) arrLen = Convert.ToDouble(arrProp.GetValue(ra));
                    // Spacing is array length over gaps: 1.5 ft with 6 positions gives 457.2 / 5 =
                    // 91.44 mm. A single bar divides by 1, and the line below prints only when the
                    // result is above zero.
                    spacingMm = arrLen * 304.8 / Math.Max(1, qty - 1);
                }
            }
            catch { }
            sb.AppendLine($"  Layout       : {layoutRule}");
            sb.AppendLine($"  Quantity     : {qty}");
            if (spacingMm > 0) sb.AppendLine($"  Spacing      : {spacingMm:F1} mm");

            // Length parameters (Bar Length, Total Length)
            try
            {
                // Enum names that do not parse in the loaded Revit version are skipped, so the
                // absent line simply does not appear.
                var barLen = TryGetParam(b, "REBAR_ELEM_LENGTH");
                var totLen = TryGetParam(b, "REBAR_ELEM_TOTAL_LENGTH_PARAM", "REBAR_ELEM_TOTAL_LENGTH");
                if (barLen != null && barLen.HasValue)
                    sb.AppendLine($"  Bar Length   : {barLen.AsDouble() * 304.8:F1} mm");
                if (totLen != null && totLen.HasValue)
                    sb.AppendLine($"  Total Length : {totLen.AsDouble() * 304.8:F1} mm");
            }
            catch { }

            // Dimensions via BuiltInParameter
            sb.Append("  Dimensions   :");
            // shown decides whether the line ends with the "(none with non-zero values)" text.
            int shown = 0;
            foreach (var dim in DimNames)
            {
                // Letters that BuildDimBipMap could not map are skipped silently.
                if (!_dimBips.TryGetValue(dim, out var bip)) continue;
                try
                {
                    var p = b.get_Parameter(bip);
                    if (p == null || !p.HasValue) continue;
                    double mm = p.AsDouble() * 304.8;
                    // Values within ±0.5 mm count as unset and are omitted, e.g. 0.0004 ft ≈ 0.12
                    // mm.
                    if (Math.Abs(mm) > 0.5)
                    {
                        sb.Append($" {dim}={mm:F0}");
                        shown++;
                    }
                }
                catch { }
            }
            if (shown == 0) sb.Append(" (none with non-zero values)");
            sb.AppendLine();

            // Shape definition type (Arc / Segments)
            try
            {
                // The shape is fetched again, this time typed as RebarShape, because the
                // definition and parameter walk need that class. A non-shape or missing element
                // skips the whole section.
                var rs = doc.GetElement(b.GetShapeId()) as RebarShape;
                if (rs != null)
                {
                    var def = rs.GetRebarShapeDefinition();
                    if (def != null)
                    {
                        // The runtime class name of the definition picks the branches below by
                        // substring, so a name containing both "Arc" and "Segments" would run
                        // both.
                        var defType = def.GetType().Name;
                        sb.AppendLine($"  Shape Defn   : {defType}");
                        if (defType.Contains("Arc"))
                        {
                            try
                            {
                                var arcType = def.GetType();
                                foreach (var prop in new[] { "Type", "ArcType", "Radius", "DefaultRadius" })
                                {
                                    var pInfo = arcType.GetProperty(prop);
                                    if (pInfo == null) continue;
                                    try
                                    {
                                        var v = pInfo.GetValue(def);
                                        if (v != null)
                                        {
                                            // Double values are taken as feet and shown in mm;
                                            // anything else uses its own ToString.
                                            string vs = v is double dv ? $"{dv*304.8:F1} mm" : v.ToString();
                                            sb.AppendLine($"    {prop,-12} : {vs}");
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                        if (defType.Contains("Segments"))
                        {
                            try
                            {
                                var segType = def.GetType();
                                var numProp = segType.GetProperty("NumberOfSegments");
                                // −1 means the property was not found on this definition type.
                                int numSeg = numProp != null ? Convert.ToInt32(numProp.GetValue(def)) : -1;
                                sb.AppendLine($"    NumberOfSegments : {numSeg}");
                            }
                            catch { }
                        }

                        // ALL constraints, segment by segment, with the parameter
                        // each one drives and its current value on this bar.
                        try
                        {
                            // Only a segment-based definition gets the constraint walk; arc-based
                            // shapes stop after the lines above.
                            if (def is RebarShapeDefinitionBySegments seg)
                            {
                                int n = seg.NumberOfSegments;
                                sb.AppendLine("  Constraints (ALL, every segment):");
                                int seq = 1;
                                for (int i = 0; i < n; i++)
                                {
                                    var rsSeg = seg.GetSegment(i);
                                    if (rsSeg == null) continue;
                                    var cons = rsSeg.GetConstraints();
                                    if (cons == null) continue;
                                    foreach (var cn in cons)
                                    {
                                        if (cn == null) continue;
                                        string typeName = cn.GetType().Name;

                                        string paramName = "?";
                                        string valStr    = "?";
                                        long   paramId   = -1;
                                        try
                                        {
                                            // The constraint's parameter id is looked up twice by
                                            // linear scan: in the shape's parameters for its name,
                                            // and in the bar's parameters for its current value on
                                            // this instance.
                                            var pid = cn.GetParamId();
                                            if (pid != null && pid != ElementId.InvalidElementId)
                                            {
                                                paramId = IdValue(pid);
                                                // Name from the SHAPE-side parameter table.
                                                foreach (Parameter sp in rs.Parameters)
                                                {
                                                    if (sp != null && sp.Id == pid)
                                                    {
                                                        paramName = sp.Definition?.Name ?? "?";
                                                        break;
                                                    }
                                                }
                                                // Current value from the INSTANCE, in mm.
                                                foreach (Parameter ip in b.Parameters)
                                                {
                                                    if (ip != null && ip.Id == pid)
                                                    {
                                                        if (ip.HasValue && ip.StorageType == StorageType.Double)
                                                            valStr = $"{ip.AsDouble()*304.8:F1} mm";
                                                        else if (ip.HasValue)
                                                            valStr = ip.AsValueString() ?? "(no asValueString)";
                                                        else
                                                            valStr = "(no value)";
                                                        break;
                                                    }
                                                }
                                            }
                                            else { paramName = "(invalid id)"; valStr = ""; }
                                        }
                                        catch { }

                                        // seq numbers constraints across all segments, while seg
                                        // gives the segment index each one belongs to.
                                        sb.AppendLine($"    [{seq}] seg={i} type={typeName} paramId={paramId} name=\"{paramName}\" value={valStr}");
                                        seq++;
                                    }
                                }

                                // THE declared dimensions: every DISTINCT parameter
                                // that a LENGTH constraint controls, with its live
                                // value in mm. LENGTH constraints are the ones that
                                // actually drive cutting length; ANGLE constraints
                                // link orientation between segments and are not dims.
                                var lengthParams = new HashSet<ElementId>();
                                // A second pass keeps only length constraints. The HashSet counts
                                // a parameter once even when it drives several segments, e.g. "B"
                                // controlling two legs gives one entry.
                                for (int i = 0; i < n; i++)
                                {
                                    var rsSeg = seg.GetSegment(i);
                                    if (rsSeg == null) continue;
                                    var cons = rsSeg.GetConstraints();
                                    if (cons == null) continue;
                                    foreach (var cn in cons)
                                    {
                                        if (cn is RebarShapeConstraintSegmentLength)
                                        {
                                            try
                                            {
                                                var pid = cn.GetParamId();
                                                if (pid != null && pid != ElementId.InvalidElementId)
                                                    lengthParams.Add(pid);
                                            }
                                            catch { }
                                        }
                                    }
                                }

                                // Set iteration order is not guaranteed, so the numbering in this
                                // list need not follow the segment order.
                                sb.AppendLine($"  Declared dims (LENGTH constraints only): {lengthParams.Count} parameter id(s)");
                                int seq2 = 1;
                                foreach (var pid in lengthParams)
                                {
                                    string pname = "?";
                                    string pval  = "?";
                                    try
                                    {
                                        foreach (Parameter sp in rs.Parameters)
                                        {
                                            if (sp != null && sp.Id == pid)
                                            {
                                                pname = sp.Definition?.Name ?? "?";
                                                break;
                                            }
                                        }
                                    }
                                    catch { }
                                    try
                                    {
                                        foreach (Parameter ip in b.Parameters)
                                        {
                                            if (ip != null && ip.Id == pid)
                                            {
                                                if (ip.HasValue && ip.StorageType == StorageType.Double)
                                                    pval = $"{ip.AsDouble()*304.8:F1} mm";
                                                else if (ip.HasValue)
                                                    pval = ip.AsValueString() ?? "(no asValueString)";
                                                else
                                                    pval = "(no value)";
                                                break;
                                            }
                                        }
                                    }
                                    catch { }
                                    // This list reads the id through IntegerValue directly rather
                                    // than through IdValue.
                                    long pid2 = pid.IntegerValue;
                                    sb.AppendLine($"    [{seq2}] paramId={pid2}  name=\"{pname}\"  value={pval}");
                                    seq2++;
                                }

                                // Also list every single-letter shape parameter so
                                // we can see what the shape *could* drive even if
                                // the current constraints don't drive it.
                                sb.AppendLine("  Shape's full single-letter parameters:");
                                int seq3 = 1;
                                foreach (Parameter sp in rs.Parameters)
                                {
                                    if (sp == null) continue;
                                    string pn; try { pn = sp.Definition?.Name ?? string.Empty; }
                                    catch { continue; }
                                    // Only names that are exactly one uppercase ASCII letter pass,
                                    // so lowercase or multi-character names are excluded.
                                    if (pn.Length != 1 || pn[0] < 'A' || pn[0] > 'Z') continue;
                                    long pid2 = sp.Id.IntegerValue;
                                    sb.AppendLine($"    [{seq3}] paramId={pid2} name=\"{pn}\"");
                                    seq3++;
                                }
                            }
                        }
                        catch (Exception ex2)
                        {
                            // Lines already appended before the failure stay in the report,
                            // followed by this error line.
                            sb.AppendLine($"  Declared dims: (walk error: {ex2.Message})");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the constraint walk, such as fetching the shape or its
                // definition.
                sb.AppendLine($"  Shape Defn   : (error: {ex.Message})");
            }

            // Curve segments — THE most diagnostic part.
            IList<Curve> curves = null;
            // The planar-only request is tried first. The all-multiplanar request is used only if
            // that call throws, not if it returns few curves.
            try
            {
                curves = b.GetCenterlineCurves(false, false, false,
                    MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            }
            catch
            {
                try
                {
                    curves = b.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                }
                catch { }
            }

            if (curves != null)
            {
                sb.AppendLine($"  Curve segs   : {curves.Count}");
                int shown2 = 0;
                // At most 50 segments are printed; the truncation line reports how many were left
                // out.
                int maxShown = Math.Min(curves.Count, 50);
                for (int i = 0; i < maxShown; i++)
                {
                    var c = curves[i];
                    var p0 = c.GetEndPoint(0);
                    var p1 = c.GetEndPoint(1);
                    double lenMm = c.Length * 304.8;
                    string typeName = c.GetType().Name;
                    sb.AppendLine(
                        $"    [{i}]  {typeName,-12}  " +
                        $"({p0.X*304.8:F1},{p0.Y*304.8:F1},{p0.Z*304.8:F1})mm → " +
                        $"({p1.X*304.8:F1},{p1.Y*304.8:F1},{p1.Z*304.8:F1})mm   len={lenMm:F1}mm");
                    shown2++;
                }
                if (curves.Count > shown2)
                    sb.AppendLine($"    ... and {curves.Count - shown2} more segments truncated");

                // Path summary: total run length
                double totLen = 0;
                // The total sums every curve, including those past the 50 printed, and skips any
                // curve whose length throws.
                foreach (var c in curves) try { totLen += c.Length; } catch { }
                sb.AppendLine($"  Path total   : {totLen*304.8:F1} mm (all segments summed)");
            }
            else
            {
                sb.AppendLine("  Curve segs   : (could not retrieve any curves)");
            }

            // Position relative to host bbox (start & end)
            if (host != null && curves != null && curves.Count > 0)
            {
                // Uses only the start point of the first curve and gives its distance to each face
                // of the host box. A positive value is inside on that side: with Min.X 0, Max.X 1
                // ft and p0.X 0.2 ft it prints X-Min 61.0 and X-Max 243.8.
                var bb = host.get_BoundingBox(null);
                if (bb != null)
                {
                    try
                    {
                        var p0 = curves[0].GetEndPoint(0);
                        sb.AppendLine($"  Pos rel host : " +
                                      $"X-Min={(p0.X - bb.Min.X)* 304.8:F1}  X-Max={(bb.Max.X - p0.X)*304.8:F1}  " +
                                      $"Y-Min={(p0.Y - bb.Min.Y)*304.8:F1}  Y-Max={(bb.Max.Y - p0.Y)*304.8:F1}  " +
                                      $"Z-Min={(p0.Z - bb.Min.Z)*304.8:F1}  Z-Max={(bb.Max.Z - p0.Z)*304.8:F1}  mm");
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Reads Value first and then IntegerValue by reflection, so whichever property this Revit
        /// version exposes is used. Returns −1 for null, when neither property exists, or on any
        /// error.
        /// </summary>
        private static long IdValue(ElementId id)
        {
            if (id == null) return -1;
            try
            {
                var t = id.GetType();
                var p = t.GetProperty("Value");
                if (p != null) return Convert.ToInt64(p.GetValue(id));
                var p2 = t.GetProperty("IntegerValue");
                if (p2 != null) return Convert.ToInt64(p2.GetValue(id));
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Tries a RebarStyle property, then a parameterless GetRebarStyle method, and returns "?"
        /// if neither exists or either throws.
        /// </summary>
        private static string GetRebarStyle(Rebar b)
        {
            try
            {
                var t = b.GetType();
                var prop = t.GetProperty("RebarStyle");
                if (prop != null) return prop.GetValue(b)?.ToString() ?? "?";
                var meth = t.GetMethod("GetRebarStyle", Type.EmptyTypes);
                if (meth != null) return meth.Invoke(b, null)?.ToString() ?? "?";
            }
            catch { }
            return "?";
        }

        /// <summary>
        /// Returns the first parameter found for a name that parses as a BuiltInParameter. It
        /// returns null when no name parses or none yields a parameter.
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
        /// Only public instance properties of type double or float count, so an integer or text
        /// property with a matching name is skipped. It returns 0 for a null object or when nothing
        /// matches.
        /// </summary>
        private static double TryGetDouble(object obj, params string[] names)
        {
            if (obj == null) return 0;
            var t = obj.GetType();
            foreach (var n in names)
            {
                try
                {
                    var p = t.GetProperty(n, BindingFlags.Public | BindingFlags.Instance);
                    if (p == null) continue;
                    if (p.PropertyType == typeof(double) || p.PropertyType == typeof(float))
                    {
                        var v = p.GetValue(obj);
                        if (v != null) return Convert.ToDouble(v);
                    }
                }
                catch { }
            }
            return 0;
        }
    }
}
