using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RenvaRix.Core.Models;
using RenvaRix.Core.Schedules;
using RenvaRix.UI.ViewModels;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Commands;

/// <summary>
/// "Generate BBS" — SANS 10144 bar bending schedule of the rebar in a chosen scope (whole model, current
/// selection or one category): a Revit schedule view of the model's rebar and a branded Excel workbook.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class GenerateBBSCommand : IExternalCommand
{
    public const string ScheduleName = "RenvaRix BBS";
    private const double FtToMm = 304.8;

    /// <summary>
    /// Numbering partition of the rebar placed in one host: the host's Mark, or
    /// "&lt;Category&gt;-&lt;Id&gt;" when it has none. Empty when the host is not in the model.
    /// </summary>
    public static string BuildElementPartitionIdentity(Document doc, ElementId hostId)
    {
        var host = doc.GetElement(hostId);
        if (host == null) return string.Empty;
        var mark = host.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
        // With no Mark, the identity is the category and id, for example "Structural
        // Foundations-12345".
        return string.IsNullOrWhiteSpace(mark) ? $"{host.Category?.Name ?? "Element"}-{hostId}" : mark;
    }

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;
            var selection = uiDoc.Selection.GetElementIds();
            var vm = BuildScope(doc, selection);
            if (new BbsScopeDialog(vm).ShowDialog() != true) return Result.Cancelled;

            var bars = CollectRebar(doc, vm.ScopeMode, selection, vm.SelectedCategory?.Name);
            // An empty scope stops here, before the schedule is created or a file is written.
            if (bars.Count == 0)
            {
                NotificationDialog.ShowInfo("Generate BBS", "There is no rebar in the chosen scope.",
                    commandData.Application.MainWindowHandle);
                return Result.Cancelled;
            }
            string path = GenerateSchedules(doc, bars);
            FileGeneratedDialog.Show("Bar bending schedule",
                $"SANS 10144 schedule with the mass by diameter and by bar type. The Revit schedule \"{ScheduleName}\" lists the model's rebar.",
                path, $"{bars.Count} rebar set(s)");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Error("Generate BBS command failed", ex);
            message = ex.Message;
            NotificationDialog.ShowError("Generate BBS failed",
                $"{ex.GetType().Name}: {ex.Message}",
                commandData.Application.MainWindowHandle);
            return Result.Failed;
        }
    }

    /// <summary>The scope choices: how many selected elements host rebar, and the hosts' categories with their counts.</summary>
    public static BbsScopeViewModel BuildScope(Document doc, ICollection<ElementId> selection)
    {
        // Hosts are counted once each. Ids that do not resolve, and hosts without a category, are
        // dropped, so the counts are of hosts, not of bars.
        var hosts = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>()
            .Select(b => b.GetHostId()).Distinct().Select(doc.GetElement).Where(h => h?.Category != null).ToList();
        // Counts only selected elements that host rebar.
        int selected = hosts.Count(h => selection.Contains(h.Id));
        var vm = new BbsScopeViewModel { HasCurrentSelection = selected > 0, CurrentSelectionCount = selected };
        foreach (var category in hosts.GroupBy(h => h.Category.Name).OrderBy(g => g.Key))
            vm.Categories.Add(new BbsScopeCategoryItem { Name = category.Key, ElementCount = category.Count() });
        return vm;
    }

    /// <summary>The rebar in scope: all of it, that hosted by the selected elements, or that hosted by elements of one category.</summary>
    public static List<Rebar> CollectRebar(Document doc, BbsScopeMode scope, ICollection<ElementId> selection, string categoryName)
    {
        var bars = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>();
        return scope switch
        {
            BbsScopeMode.CurrentSelection => bars.Where(b => selection.Contains(b.GetHostId())).ToList(),
            BbsScopeMode.SingleCategory => bars.Where(b => doc.GetElement(b.GetHostId())?.Category?.Name == categoryName).ToList(),
            _ => bars.ToList(),
        };
    }

    /// <summary>Creates the Revit rebar schedule (once per model) and writes the workbook of <paramref name="bars"/>; returns its path.</summary>
    public static string GenerateSchedules(Document doc, IList<Rebar> bars)
    {
        using (var t = new Transaction(doc, "RenvaRix BBS"))
        {
            t.Start();
            // The schedule is created only when no schedule has this exact name. An existing one
            // keeps its fields as they are.
            if (!new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Any(v => v.Name == ScheduleName))
            {
                var schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Rebar));
                schedule.Name = ScheduleName;
                // The fields are added in this order, which becomes the column order.
                foreach (var p in new[] { BuiltInParameter.NUMBER_PARTITION_PARAM, BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK,
                             BuiltInParameter.REBAR_BAR_DIAMETER, BuiltInParameter.REBAR_SHAPE, BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS,
                             BuiltInParameter.REBAR_ELEM_LENGTH, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS })
                    schedule.Definition.AddField(ScheduleFieldType.Instance, new ElementId(p));
            }
            // Committed before the export, so the schedule remains even if the export throws.
            t.Commit();
        }
        return new BbsScheduleGenerator(doc).ExportToXlsx(OutputsFromRebar(doc, bars));
    }

    /// <summary>
    /// The placed rebar as engine outputs, one per host and partition (lift): the member is the partition that
    /// RebarCreator stamped (else the host's identity); one bar definition per mark, shape, size and length, read
    /// from the schedule mark, the "SC-xx | role" comment (else the shape's name), the bar type and the centre line.
    /// </summary>
    public static List<RebarOutput> OutputsFromRebar(Document doc, IEnumerable<Rebar> bars)
    {
        var outputs = new List<RebarOutput>();
        // The key is host id plus partition. The same partition on two hosts gives two outputs
        // with the same MemberMark.
        foreach (var member in bars.GroupBy(b => (b.GetHostId().Value, Partition(doc, b))))
        {
            var output = new RebarOutput { MemberMark = member.Key.Item2 };
            foreach (var same in member.Select(b => Definition(doc, b))
                         .GroupBy(d => (d.BarMark, d.ShapeCode, d.Diameter, d.Grade, d.CuttingLength, d.A, d.B, d.C, d.D, d.E)))
            {
                var def = same.First();
                def.Count = same.Sum(d => d.Count);
                output.Bars.Add(def);
            }
            outputs.Add(output);
        }
        return outputs;
    }

    /// <summary>
    /// A missing or empty partition falls back to the host's identity.
    /// </summary>
    private static string Partition(Document doc, Rebar bar) =>
        bar.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM)?.AsString() is { Length: > 0 } partition
            ? partition
            : BuildElementPartitionIdentity(doc, bar.GetHostId());

    private static RebarDefinition Definition(Document doc, Rebar bar)
    {
        var type = (RebarBarType)doc.GetElement(bar.GetTypeId());
        string comment = bar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
        // A comment of "SC-21 | link" gives "21". Without the SC- prefix the shape's name is used,
        // and "" when there is no shape.
        string code = comment.StartsWith("SC-") ? comment.Split('|')[0].Trim().Substring(3) : doc.GetElement(bar.GetShapeId())?.Name ?? "";
        // Each segment is rounded to mm before summing: 1.0 ft + 2.0 ft gives 305 + 610 = 915.
        // Only the first five segments fill A–E; any others count only in the length.
        var segments = bar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0)
            .Select(c => Math.Round(c.Length * FtToMm)).ToList();
        double Segment(int i) => i < segments.Count ? segments[i] : 0;
        return new RebarDefinition
        {
            BarMark = bar.get_Parameter(BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK)?.AsString() ?? "",
            ShapeCode = code,
            Diameter = (BarDiameter)(int)Math.Round(type.BarNominalDiameter * FtToMm),
            Grade = type.Name.StartsWith("R") ? SteelGrade.R250 : type.Name.StartsWith("B") ? SteelGrade.B500B : SteelGrade.Y450,
            Count = bar.Quantity,
            CuttingLength = segments.Sum(),
            A = Segment(0), B = Segment(1), C = Segment(2), D = Segment(3), E = Segment(4),
            DeclaredDims = SansShapeMetadata.GetDeclaredDims(code) ?? "",
        };
    }
}
