namespace RenvaRix.Core.Engines;

public enum WallTopKind
{
    Flat = 0,
    Slope = 1,
    Arc = 2,
}

public enum WallBoundaryCondition
{
    None = 0,
    WithBoundaryElements = 1,
}
