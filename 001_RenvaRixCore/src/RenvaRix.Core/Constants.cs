namespace RenvaRix.Core
{
    /// <summary>Unit conversions shared by the add-in (Revit's internal length unit is the foot).</summary>
    public static class Constants
    {
        public const double FeetToMm = 304.8;
    }
}
