namespace RenvaRix.Core.Engines;

/// <summary>Column top condition.</summary>
public enum ColumnTopCondition
{
    /// <summary>
    /// Explicit numbers keep each condition's value fixed if members are reordered.
    /// </summary>
    Continuous = 0,
    EndCondition = 1,
    Straight = 2,
}

/// <summary>Column section geometry.</summary>
public enum ColumnSectionType
{
    Rectangular = 0,
    Circular = 1,
}
