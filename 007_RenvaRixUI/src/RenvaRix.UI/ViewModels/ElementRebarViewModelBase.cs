using System.ComponentModel;
using System.Runtime.CompilerServices;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Models;

namespace RenvaRix.UI.ViewModels;

/// <summary>
/// Fields and parsing shared by the element rebar view models: mark, concrete
/// class, steel grade, cover and the code-aware footer.
/// </summary>
public abstract class ElementRebarViewModelBase : INotifyPropertyChanged
{
    private string _mark = string.Empty;
    /// <summary>
    /// The change is raised on every set, even when the value is unchanged.
    /// </summary>
    public string MemberMark { get => _mark; set { _mark = value; OnPropertyChanged(); } }

    private string _concrete = "C30/37";
    public string ConcreteClass { get => _concrete; set { _concrete = value; OnPropertyChanged(); } }

    private string _grade = "Y450";
    public string Grade { get => _grade; set { _grade = value; OnPropertyChanged(); } }

    /// <summary>Nominal cover, mm; each element view model keeps its own default.</summary>
    public abstract double CoverNominalMm { get; set; }

    /// <summary>Footer text naming the design code the dialog details to.</summary>
    public static string FooterLabelFor(DesignCodeId code)
        => "Detailed to " + CodeProviderFactory.Get(code).CodeTitle;

    /// <summary>
    /// Any text not listed, including null and unknown classes, falls back to C30/37, the same as
    /// the field's default.
    /// </summary>
    protected static ConcreteClass ParseConcrete(string s) => s switch
    {
        "C20/25" => RenvaRix.Core.Models.ConcreteClass.C20_25,
        "C25/30" => RenvaRix.Core.Models.ConcreteClass.C25_30,
        "C35/45" => RenvaRix.Core.Models.ConcreteClass.C35_45,
        "C40/50" => RenvaRix.Core.Models.ConcreteClass.C40_50,
        "C45/55" => RenvaRix.Core.Models.ConcreteClass.C45_55,
        "C50/60" => RenvaRix.Core.Models.ConcreteClass.C50_60,
        _        => RenvaRix.Core.Models.ConcreteClass.C30_37,
    };

    /// <summary>
    /// Unrecognised grade text quietly becomes Y450, the default grade, rather than raising an
    /// error.
    /// </summary>
    protected static SteelGrade ParseGrade(string s) => s switch
    {
        "R250"  => SteelGrade.R250,
        "B500B" => SteelGrade.B500B,
        _       => SteelGrade.Y450,
    };

    /// <summary>
    /// Only the nominal cover is set; every other CoverSpec member keeps its initial value.
    /// </summary>
    protected CoverSpec MakeCover() => new() { CoverNominal = CoverNominalMm };

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
