namespace RenvaRix.Core.Engines;

/// <summary>Reinforcing link shapes.</summary>
public enum ClipShapeCode
{
    /// <summary>Closed link (rectangular)</summary>
    SC60_Closed = 0,
    /// <summary>Tie (open) link</summary>
    SC85_Tie = 1,
}
