using System.Collections.Generic;
using System.Linq;
using RenvaRix.Core.Models;

namespace RenvaRix.UI.ViewModels
{
    /// <summary>
    /// Read-only summary of one designed element: its bars, totals and warnings.
    /// </summary>
    public class RebarSummaryViewModel
    {
        public RebarSummaryViewModel(RebarOutput output)
        {
            MemberMark = output.MemberMark;
            ActiveCode = output.ActiveCode;
            Bars = output.Bars;
            Warnings = output.Warnings;
        }

        public string MemberMark { get; }
        public string ActiveCode { get; }
        public IReadOnlyList<RebarDefinition> Bars { get; }
        public IReadOnlyList<string> Warnings { get; }
        public bool HasWarnings => Warnings.Count > 0;

        public int TotalBars => Bars.Sum(b => b.Count);
        public double TotalMassKg => Bars.Sum(b => b.TotalMass);
    }
}
