/*
 * Enum for whether a wall has boundary elements; None is 0, the default value.
 */
namespace RenvaRix.Core.Engines;

public enum WallBoundaryCondition
{
    None = 0,
    WithBoundaryElements = 1,
}
