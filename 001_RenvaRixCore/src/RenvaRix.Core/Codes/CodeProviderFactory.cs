/*
 * Maps a design-code choice, given either as a DesignCodeId or as a name string, to a newly built
 * ICodeProvider. Anything it does not recognise falls back to SANS 51992.
 */
namespace RenvaRix.Core.Codes;

using RenvaRix.Core.Codes.Sans51992;
using RenvaRix.Core.Codes.Sans10100;
using RenvaRix.Core.Codes.Bs8666;
using RenvaRix.Core.Codes.Eurocode2;
using RenvaRix.Core.Codes.Aci318;

public static class CodeProviderFactory
{
    /// <summary>
    /// DesignCodeId.Default (-1) and any undefined cast value reach the discard arm and get SANS
    /// 51992. A new instance is created on each call.
    /// </summary>
    public static ICodeProvider Get(DesignCodeId id) => id switch
    {
        DesignCodeId.Sans51992 => new Sans51992Provider(),
        DesignCodeId.Sans10100 => new Sans10100Provider(),
        DesignCodeId.Bs8666 => new Bs8666Provider(),
        DesignCodeId.Eurocode2 => new Eurocode2Provider(),
        DesignCodeId.Aci318 => new Aci318Provider(),
        _ => new Sans51992Provider(),
    };

    /// <summary>
    /// Names must match exactly, with case. Of the providers' own CodeName strings, only the two
    /// SANS names are keys; the others, and null, fall back to SANS 51992.
    /// </summary>
    public static ICodeProvider Get(string name) => name switch
    {
        "SANS 51992-1" => Get(DesignCodeId.Sans51992),
        "SANS 10100-1" => Get(DesignCodeId.Sans10100),
        "BS 8666"      => Get(DesignCodeId.Bs8666),
        "EC2"          => Get(DesignCodeId.Eurocode2),
        "ACI 318"      => Get(DesignCodeId.Aci318),
        _              => Get(DesignCodeId.Sans51992),
    };
}
