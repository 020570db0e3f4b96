using System.Globalization;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using RenvaRix.Core.Models;
using RenvaRix.Core.Schedules;

namespace RenvaRix.Revit.Commands;

/// <summary>
/// Bar bending schedule files in the SANS 10144 columns, one collapsed row per member and bar mark:
/// the CSV of one engine output, and the branded workbook of many (the schedule and the mass summaries).
/// Both are written next to the model (or to %TEMP% for an unsaved one).
/// </summary>
public class BbsScheduleGenerator
{
    /// <summary>The schedule's columns, in the order of <see cref="Rows"/>.</summary>
    public static readonly string[] Columns =
    {
        "Member", "Bar mark", "Type and size", "No. of mbrs", "No. in each", "Total no.", "Length of each bar (mm)",
        "Shape code", "A", "B", "C", "D", "E", "Mass (kg)",
    };

    private readonly Document _doc;

    public BbsScheduleGenerator(Document doc) => _doc = doc;

    /// <summary>One row per collapsed bar mark, its cells (text and numbers) in the order of <see cref="Columns"/>.</summary>
    public static List<object[]> Rows(IList<RebarOutput> outputs) =>
        RebarOutputCollapser.Collapse(outputs).Select(r =>
        {
            int dia = (int)r.Diameter;
            // Mass is bars × length in m × bar area in m² × 7850 kg/m³. For example, 10 bars of
            // 2000 mm at 12 mm give 20 m × 1.131e-4 m² × 7850 ≈ 17.76 kg.
            double kg = r.TotalBars * r.CuttingLength / 1000.0 * Math.PI * dia * dia / 4e6 * 7850.0;
            return new object[]
            {
                r.MemberMark, r.BarMark, BendingScheduleData.BarTypeLabelFor(r.Grade, dia), r.PartitionCount, r.BarsPerMember,
                r.TotalBars, Math.Round(r.CuttingLength), r.ShapeCode,
                Math.Round(r.A), Math.Round(r.B), Math.Round(r.C), Math.Round(r.D), Math.Round(r.E), Math.Round(kg, 2),
            };
        }).ToList();

    public string ExportToCsv(RebarOutput output)
    {
        var inv = CultureInfo.InvariantCulture;
        // Invariant culture keeps the decimal point a '.', so a locale's decimal comma cannot
        // split a number across CSV fields.
        var lines = Rows(new List<RebarOutput> { output }).Select(r => string.Join(",", r.Select(v => Convert.ToString(v, inv))));
        string path = OutputPath($"RenvaRix_BBS_{output.MemberMark}", ".csv");
        File.WriteAllLines(path, lines.Prepend(string.Join(",", Columns)));
        Logger.Info($"BBS exported: {path}");
        return path;
    }

    /// <summary>
    /// The branded workbook: sheet "BBS" with the title block, the rows, each row's shape diagram (where a
    /// picture of the shape is bundled) and the total; sheet "Mass summary" with the mass by diameter and by bar type.
    /// </summary>
    public string ExportToXlsx(IList<RebarOutput> outputs)
    {
        var data = new BendingScheduleData { ProjectName = _doc.Title };
        data.Members.AddRange(outputs.Select(BendingScheduleMember.FromOutput));
        var brand = XLColor.FromHtml("#C8102E");

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("BBS");
        ws.Cell(1, 1).Value = "RenvaRix — Bar Bending Schedule (SANS 10144)";
        ws.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(14).Font.SetFontColor(brand);
        ws.Cell(2, 1).Value = "Project";
        ws.Cell(2, 2).Value = data.ProjectName;
        ws.Cell(3, 1).Value = "Date";
        ws.Cell(3, 2).Value = data.Date.ToString("yyyy-MM-dd");

        const int headerRow = 5;
        for (int c = 0; c < Columns.Length; c++) ws.Cell(headerRow, c + 1).Value = Columns[c];
        ws.Cell(headerRow, Columns.Length + 1).Value = "Shape";
        ws.Row(headerRow).Style.Font.SetBold().Font.SetFontColor(XLColor.White);
        ws.Range(headerRow, 1, headerRow, Columns.Length + 1).Style.Fill.SetBackgroundColor(brand);

        int row = headerRow;
        foreach (var cells in Rows(outputs))
        {
            row++;
            for (int c = 0; c < cells.Length; c++) ws.Cell(row, c + 1).Value = XLCellValue.FromObject(cells[c]);
            // Index 7 must remain "Shape code" in both Columns and Rows, or this cast and lookup
            // read the wrong cell.
            var diagram = ShapeDiagramLibrary.Resolve((string)cells[7]);   // the shape code
            if (diagram.Kind == ShapeDiagram.Source.PngFile)
                ws.AddPicture(diagram.PngPath).MoveTo(ws.Cell(row, Columns.Length + 1)).WithSize(60, 40);
        }
        // The label sits under "E" and the value under "Mass (kg)", because Columns.Length is the
        // 1-based index of the last column.
        ws.Cell(row + 1, Columns.Length - 1).Value = "Total";
        // This total is taken from data and not summed from the rounded row masses above, so the
        // two can differ in the last decimal.
        ws.Cell(row + 1, Columns.Length).Value = Math.Round(data.TotalMassKg, 2);
        ws.Row(row + 1).Style.Font.SetBold();
        // Sizing starts at the header row so the long title in row 1 does not widen column A.
        ws.Columns().AdjustToContents(headerRow, row + 1);

        var summary = wb.AddWorksheet("Mass summary");
        int s = 0;
        void Line(XLCellValue label, XLCellValue mass, bool bold)
        {
            s++;
            summary.Cell(s, 1).Value = label;
            summary.Cell(s, 2).Value = mass;
            summary.Row(s).Style.Font.SetBold(bold);
        }
        Line("Diameter (mm)", "Mass (kg)", true);
        // Diameters are listed largest first.
        foreach (var kv in data.MassByDiameter().OrderByDescending(kv => kv.Key)) Line(kv.Key, Math.Round(kv.Value, 2), false);
        // Skipping a row leaves a blank line between the two summary tables.
        s++;
        Line("Bar type", "Mass (kg)", true);
        foreach (var kv in data.MassByBarType()) Line(kv.Key, Math.Round(kv.Value, 2), false);
        s++;
        Line("Total", Math.Round(data.TotalMassKg, 2), true);
        summary.Columns().AdjustToContents();

        string path = OutputPath($"RenvaRix_BBS_{_doc.Title}", ".xlsx");
        wb.SaveAs(path);
        Logger.Info($"BBS workbook written: {path}");
        return path;
    }

    private string OutputPath(string name, string extension)
    {
        // An unsaved model has no path, so files go to the temp folder.
        string dir = string.IsNullOrEmpty(_doc?.PathName) ? Path.GetTempPath() : Path.GetDirectoryName(_doc.PathName)!;
        // The timestamp keeps repeated exports from overwriting each other, unless two fall within
        // the same second.
        return Path.Combine(dir, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}{extension}");
    }
}
