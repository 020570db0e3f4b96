namespace RenvaRix.Core.Models;

public enum BarDiameter
{
    /// <summary>
    /// Each value equals the diameter in millimetres, so casting to int gives φ directly.
    /// </summary>
    D6  = 6,
    D8  = 8,
    D10 = 10,
    D12 = 12,
    D16 = 16,
    D20 = 20,
    D25 = 25,
    D32 = 32,
    D40 = 40,
}

/// <summary>
/// Numbered by declaration order, so inserting a class renumbers the ones after it. Each name gives
/// cylinder/cube strength; SANS 10100-1 reads the cube figure.
/// </summary>
public enum ConcreteClass
{
    /// <summary>20/25</summary>
    C20_25,
    /// <summary>25/30</summary>
    C25_30,
    /// <summary>30/37</summary>
    C30_37,
    /// <summary>35/45</summary>
    C35_45,
    /// <summary>40/50</summary>
    C40_50,
    /// <summary>45/55</summary>
    C45_55,
    /// <summary>50/60</summary>
    C50_60,
}

public enum BeamSection
{
    Rectangular,
    TBeam,
    LBeam,
}

public enum SlabType
{
    OneWay,
    TwoWay,
    FlatSlab,
}

public enum FoundationSubtype
{
    Unknown,
    Pad,
    Strip,
    PileCap,
    Raft,
}

/// <summary>Element kind discriminator.</summary>
public enum ElementKind
{
    /// <summary>
    /// Unknown is zero, so an unset field reads as Unknown. PunchingShear counts as an element kind
    /// of its own.
    /// </summary>
    Unknown = 0,
    Beam = 1,
    Column = 2,
    Slab = 3,
    Wall = 4,
    Foundation = 5,
    PunchingShear = 6,
}

/// <summary>Environmental exposure class.</summary>
public enum ExposureClass
{
    /// <summary>XC1 — Dry or permanently wet (no chloride, no freeze/thaw).</summary>
    XC1,
    /// <summary>XC2 — Wet, rarely dry.</summary>
    XC2,
    /// <summary>XC3 — Moderate humidity.</summary>
    XC3,
    /// <summary>XC4 — Cyclic wet and dry.</summary>
    XC4,
    /// <summary>XD1 — Chlorides other than from sea water, moderate humidity.</summary>
    XD1,
    /// <summary>XD2 — Chlorides other than from sea water, wet, rarely dry.</summary>
    XD2,
    /// <summary>XS1 — Airborne salt (coastal but above high-water).</summary>
    XS1,
    /// <summary>XS2 — Permanently submerged (in seawater).</summary>
    XS2,
    /// <summary>XS3 — Tidal / splash zone.</summary>
    XS3,
}
