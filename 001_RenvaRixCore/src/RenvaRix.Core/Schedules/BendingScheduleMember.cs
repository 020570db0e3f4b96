/*
 * Builds the per-member lines of the bar bending schedule: FromOutput turns each bar definition of
 * an engine output into one BendingScheduleRow, and the member's subtotals are summed from those
 * rows. Count, cutting length and mass come straight from the bar; the bar-type label is looked up
 * by grade and whole-mm diameter.
 */
using System.Collections.Generic;
using System.Linq;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Schedules
{
    /// <summary>One line of the bar bending schedule: one bar mark of one member.</summary>
    public class BendingScheduleRow
    {
        public string BarMark { get; set; } = string.Empty;
        public string ShapeCode { get; set; } = string.Empty;
        /// <summary>
        /// Filled from the bar's diameter cast to int, so a fractional diameter is truncated, e.g.
        /// 12.7 becomes 12.
        /// </summary>
        public int DiameterMm { get; set; }
        public SteelGrade Grade { get; set; }
        public string BarTypeLabel { get; set; } = string.Empty;
        public int Count { get; set; }
        public double CuttingLength { get; set; }
        public double TotalMassKg { get; set; }
    }

    /// <summary>One member (host element) of the schedule with its rows.</summary>
    public class BendingScheduleMember
    {
        public string MemberMark { get; set; } = string.Empty;
        public List<BendingScheduleRow> Rows { get; } = new List<BendingScheduleRow>();
        /// <summary>
        /// Both subtotals are summed again on every read, so rows added later count; a member with
        /// no rows gives 0.
        /// </summary>
        public double SubtotalMassKg => Rows.Sum(r => r.TotalMassKg);
        public int SubtotalBarCount => Rows.Sum(r => r.Count);

        /// <summary>The member's rows from an engine output, one per bar definition.</summary>
        public static BendingScheduleMember FromOutput(RebarOutput output)
        {
            var m = new BendingScheduleMember { MemberMark = output.MemberMark };
            // One row per bar definition, with no merging: two bars with the same mark give two
            // rows.
            foreach (var bar in output.Bars)
                m.Rows.Add(new BendingScheduleRow
                {
                    BarMark = bar.BarMark,
                    ShapeCode = bar.ShapeCode,
                    DiameterMm = (int)bar.Diameter,
                    Grade = bar.Grade,
                    BarTypeLabel = BendingScheduleData.BarTypeLabelFor(bar.Grade, (int)bar.Diameter),
                    Count = bar.Count,
                    CuttingLength = bar.CuttingLength,
                    TotalMassKg = bar.TotalMass,
                });
            return m;
        }
    }
}
