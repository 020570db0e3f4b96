namespace RenvaRix.Core.Codes;

using RenvaRix.Core.Models;

/// <summary>
/// Static access point holding the most recent design output.
/// </summary>
public static class LastOutputCache
{
    /// <summary>
    /// Null until the first Set. Each Set replaces the previous output for the whole process.
    /// </summary>
    public static RebarOutput? Latest { get; private set; }
    public static void Set(RebarOutput output) => Latest = output;
}
