/*
 * Builds a read-only summary of one designed element from a RebarOutput. The constructor copies
 * the mark, code, bars, warnings and volume, works out the provided ratio, and then formats the
 * metrics text. Bar totals and density are recomputed from the bar list on each read. The metrics
 * string is built only once, so Describe depends on ConcreteVolumeM3 and ReinfPctProvided being
 * set before it runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenvaRix.Core.Models;

namespace RenvaRix.UI.ViewModels
{
    /// <summary>
    /// Read-only summary of one designed element: its bars, totals and warnings, and at the bottom its density and
    /// As/Ac against the code limits (from the metadata the engine and HostMetricsHelper.StampHostMetrics stamp).
    /// </summary>
    public class RebarSummaryViewModel
    {
        public RebarSummaryViewModel(RebarOutput output)
        {
            MemberMark = output.MemberMark;
            ActiveCode = output.ActiveCode;
            Bars = output.Bars;
            Warnings = output.Warnings;
            ConcreteVolumeM3 = output.ConcreteVolumeM3;
            // This is the ratio in percent: As 1256 mm² over Ac 90000 mm² gives about 1.40 %. With
            // no gross area it stays 0, and Describe prints the not-applicable line.
            if (output.GrossAcMm2 > 0) ReinfPctProvided = output.LongAsMm2 / output.GrossAcMm2 * 100;
            Metrics = Describe(output);
        }

        public string MemberMark { get; }
        public string ActiveCode { get; }
        public IReadOnlyList<RebarDefinition> Bars { get; }
        public IReadOnlyList<string> Warnings { get; }
        public bool HasWarnings => Warnings.Count > 0;

        public int TotalBars => Bars.Sum(b => b.Count);
        public double TotalMassKg => Bars.Sum(b => b.TotalMass);

        public double ConcreteVolumeM3 { get; }
        /// <summary>
        /// A volume of 0.001 m³ or less counts as unavailable and gives a density of 0, so nothing
        /// is divided by a near-zero volume.
        /// </summary>
        public double DensityKgM3 => ConcreteVolumeM3 > 0.001 ? TotalMassKg / ConcreteVolumeM3 : 0;
        public double ReinfPctProvided { get; }

        /// <summary>Density and As/Ac, worded as the Density report words them.</summary>
        public string Metrics { get; }

        private string Describe(RebarOutput o)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Concrete volume:   {ConcreteVolumeM3:F2} m³");
            sb.AppendLine(ConcreteVolumeM3 > 0.001 ? $"Reinforcement density:   {DensityKgM3:F0} kg/m³"
                : "Reinforcement density:   — (concrete volume unavailable)");
            if (o.GrossAcMm2 <= 0) return sb.Append("Reinforcement ratio: — (cross-section not applicable)").ToString();
            sb.AppendLine("Reinforcement ratio:");
            sb.AppendLine($"    Provided  : {ReinfPctProvided:F2} %  (As/Ac)");
            if (o.MinAsPctRequired > 0) sb.AppendLine($"    Code min  : {o.MinAsPctRequired:F2} %");
            if (o.MaxAsPctAllowed > 0) sb.AppendLine($"    Code max  : {o.MaxAsPctAllowed:F2} %");
            // The below-minimum test is checked first, and the above-maximum test is skipped when
            // no positive maximum is stamped.
            sb.Append("    Status    : ").Append(ReinfPctProvided < o.MinAsPctRequired ? "FAIL — below code minimum"
                : o.MaxAsPctAllowed > 0 && ReinfPctProvided > o.MaxAsPctAllowed ? "FAIL — above code maximum" : "OK — within code limits");
            if (!string.IsNullOrEmpty(o.AsPctClauseRef)) sb.Append($"\n    Reference : {o.AsPctClauseRef}");
            return sb.ToString();
        }
    }
}
