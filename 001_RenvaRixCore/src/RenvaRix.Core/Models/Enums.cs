namespace RenvaRix.Core.Models
{
    /// <summary>Steel reinforcement grades.</summary>
    public enum SteelGrade
    {
        R250,
        Y450,
        B500B
    }

    /// <summary>Support conditions for beams.</summary>
    public enum SupportType
    {
        Pinned,
        Fixed,
        Continuous,
        Cantilever,
        Free
    }

    /// <summary>Stock rebar lengths in mm.</summary>
    public enum StockLength
    {
        /// <summary>
        /// Each value is the length in millimetres, so a cast gives the length directly:
        /// (int)StockLength.L9m is 9000.
        /// </summary>
        L6m = 6000,
        L9m = 9000,
        L13m = 13000
    }

    public enum WallType
    {
        ShearWall,
        RetainingWall,
        SingleLayer
    }
}
