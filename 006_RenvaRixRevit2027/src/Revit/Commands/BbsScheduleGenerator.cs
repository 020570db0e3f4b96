using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using RenvaRix.Core.Models;
using RenvaRix.Core.Schedules;

namespace RenvaRix.Revit.Commands;

/// <summary>
/// Bar bending schedule of one engine output as CSV, one collapsed row per bar mark,
/// written next to the model (or to %TEMP% for an unsaved one).
/// </summary>
public class BbsScheduleGenerator
{
    private readonly Document _doc;

    public BbsScheduleGenerator(Document doc) => _doc = doc;

    public string ExportToCsv(RebarOutput output)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder("Member,Bar mark,Type,Shape code,No. of bars,Cutting length (mm),A,B,C,D,E,Mass (kg)\n");
        foreach (var r in RebarOutputCollapser.Collapse(new List<RebarOutput> { output }))
        {
            int dia = (int)r.Diameter;
            double kg = r.TotalBars * r.CuttingLength / 1000.0 * Math.PI * dia * dia / 4e6 * 7850.0;
            sb.AppendLine(string.Join(",", r.MemberMark, r.BarMark, BendingScheduleData.BarTypeLabelFor(r.Grade, dia), r.ShapeCode,
                r.TotalBars.ToString(inv), r.CuttingLength.ToString("F0", inv), r.A.ToString("F0", inv), r.B.ToString("F0", inv),
                r.C.ToString("F0", inv), r.D.ToString("F0", inv), r.E.ToString("F0", inv), kg.ToString("F2", inv)));
        }
        string dir = string.IsNullOrEmpty(_doc?.PathName) ? Path.GetTempPath() : Path.GetDirectoryName(_doc.PathName)!;
        string path = Path.Combine(dir, $"RenvaRix_BBS_{output.MemberMark}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        File.WriteAllText(path, sb.ToString());
        Logger.Info($"BBS exported: {path}");
        return path;
    }
}
