namespace RenvaRix.Core.Models;

public class AxialCheckResult
{
    public double NEdKN { get; set; }
    public double NRdKN { get; set; }
    public double Utilisation { get; set; }
    public bool Passes { get; set; }
    // ── Display metadata ──
    // WHICH code gate produced NRdKN + the shown condensed formula + the numeric inputs,
    // so the UI can present the check for the active code.
    public string ClauseRef { get; set; } = "SANS 51992-1 Cl. 6.1(4)";
    public string Formula { get; set; } = "NRd = 0.8 × (fcd·Ac_net + fyd·As_prov)";
    public string InputSummary { get; set; } = string.Empty;
}
