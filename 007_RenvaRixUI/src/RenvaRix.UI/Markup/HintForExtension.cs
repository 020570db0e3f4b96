using System;
using System.Windows.Markup;

namespace RenvaRix.UI.Markup
{
    /// <summary>
    /// XAML markup: <c>{local:HintFor Concept=wall.post_tensioning}</c>
    /// → returns the hint text for the given concept.
    /// </summary>
    public class HintForExtension : MarkupExtension
    {
        public string Concept { get; set; }
        public HintForExtension() { }
        public HintForExtension(string concept) { Concept = concept; }
        /// <summary>
        /// A null or empty Concept returns an empty string without calling CodeHints. The result is
        /// a plain string, not a binding.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
            => string.IsNullOrEmpty(Concept)
                ? string.Empty
                : RenvaRix.Core.Codes.CodeHints.Get(Concept);
    }
}
