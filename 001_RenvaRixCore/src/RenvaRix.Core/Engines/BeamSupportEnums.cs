namespace RenvaRix.Core.Engines;

/// <summary>Left support condition for a beam.</summary>
public enum BeamSupportLeft
{
    /// <summary>
    /// Left and right enums share members and numbers, so a cast between them keeps the meaning.
    /// </summary>
    Pinned       = 0,
    Fixed        = 1,
    Continuous   = 2,
}

/// <summary>Right support condition for a beam.</summary>
public enum BeamSupportRight
{
    Pinned       = 0,
    Fixed        = 1,
    Continuous   = 2,
}
