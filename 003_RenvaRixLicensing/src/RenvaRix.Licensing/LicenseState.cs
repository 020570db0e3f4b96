namespace RenvaRix.Licensing
{
    // Unknown comes first: a LicenseStatus that was never set is not usable.
    public enum LicenseState
    {
        Unknown,
        NotActivated,
        Trial,
        TrialExpired,
        Licensed,
        Invalid
    }
}
