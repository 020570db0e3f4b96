using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace RenvaRix.Revit;

// Referenced by name from each rebar PushButtonData. Revit calls this on
// its own cadence to decide whether a command is enabled on the ribbon --
// so expiry greys the buttons out automatically, and renewal restores them.
public class LicenseAvailability : IExternalCommandAvailability
{
    /// <summary>
    /// Ignores the document and selection. The answer comes solely from LicenseGate.CanUse, so
    /// DevMode always enables the buttons.
    /// </summary>
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        => LicenseGate.CanUse;
}
