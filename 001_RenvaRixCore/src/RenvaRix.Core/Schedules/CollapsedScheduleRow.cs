using System.Collections.Generic;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Schedules
{
    /// <summary>
    /// One collapsed schedule line: a unique (member × mark × shape × dims × dia × grade × radius × count)
    /// aggregate of the per-host-bar <see cref="RebarDefinition"/> rows. After collapse,
    /// every bar that shares those characteristics with another bar in the same member
    /// shows up as a single row whose <see cref="PartitionCount"/> counts how many
    /// rows contributed.
    ///
    /// Output of <see cref="RebarOutputCollapser.Collapse(System.Collections.Generic.IList{RebarOutput})"/>.
    /// </summary>
    public class CollapsedScheduleRow
    {
        public string        MemberMark      { get; set; } = string.Empty;
        public string        BarMark         { get; set; } = string.Empty;
        public string        ShapeCode       { get; set; } = string.Empty;
        public int           PartitionCount  { get; set; } = 1;
        public int           BarsPerMember   { get; set; }
        public int           TotalBars       => PartitionCount * BarsPerMember;
        public BarDiameter   Diameter        { get; set; }
        public SteelGrade    Grade           { get; set; }
        public double        CuttingLength   { get; set; }

        // ── Bar dimensions & shape metadata ──
        // All zero by default so callers that don't know the dims still build.
        public double A;
        public double B;
        public double C;
        public double D;
        public double E;
        public string DeclaredDims  { get; set; } = string.Empty;
        public double BendRadius    { get; set; }

        /// <summary>Host-bar IDs combined into this row.</summary>
        public List<long> HostIds { get; } = new List<long>();
    }
}
