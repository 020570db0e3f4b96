/*
 * Enumerations for slab panel position, top-reinforcement zone, link shape and link pattern. Each
 * member has an explicit integer, so its numeric value stays fixed even if the members are
 * reordered.
 */
namespace RenvaRix.Core.Engines;

/// <summary>Slab panel type.</summary>
public enum SlabPanelType
{
    EndSpan = 0,
    InternalSpan = 1,
}

/// <summary>Top reinforcement zone.</summary>
public enum SlabTopZone
{
    CornerQuarterThreeQuarter = 0,
    Edge = 1,
    Internal = 2,
}

/// <summary>Link shape.</summary>
public enum StirrupType
{
    SC60_ClosedLink = 0,
    SC72_UBar_SC55_Pin = 1,
    SC99_60_ClosedLink = 2,
}

/// <summary>Link pattern.</summary>
public enum LinkPattern
{
    SingleRectangle = 0,
    DiamondInner = 1,
    CrossLinks = 2,
    Auto = 3,
}
