using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RenvaRix.Revit.Selection;

/// <summary>
/// Lift boundaries of a multi-lift element against the model's levels.
/// </summary>
public static class LiftBoundaryUtil
{
    /// <summary>A level this close (mm) to a boundary counts as on it.</summary>
    private const double ToleranceMm = 5.0;

    /// <summary>
    /// One flag per boundary b (between lift b and lift b+1, lifts bottom-up, Z in mm):
    /// true when a Level lies at that joint, i.e. between the top of lift b and the
    /// bottom of lift b+1 (±5 mm).
    /// </summary>
    public static List<bool> BoundaryOnLevelFlags(Document doc, List<(double ZBottomMm, double ZTopMm)> lifts)
    {
        // Level elevations are in feet and converted to mm, so they compare directly with the lift
        // Z values.
        var levelsMm = new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .Select(l => l.Elevation * Core.Constants.FeetToMm)
            .ToList();

        var flags = new List<bool>();
        // Gives lifts.Count - 1 flags. With fewer than two lifts the list is empty.
        for (int b = 0; b + 1 < lifts.Count; b++)
        {
            // Min and Max make the window work whether the joint is a gap or an overlap. For
            // example, a top of 3000 and a next bottom of 3020 accept levels from 2995 to 3025.
            double lo = Math.Min(lifts[b].ZTopMm, lifts[b + 1].ZBottomMm) - ToleranceMm;
            double hi = Math.Max(lifts[b].ZTopMm, lifts[b + 1].ZBottomMm) + ToleranceMm;
            flags.Add(levelsMm.Any(z => z >= lo && z <= hi));
        }
        return flags;
    }
}
