/*
 * Holds an editable copy of the project defaults for a settings form. The constructor copies the
 * static ActiveSettings values into its own properties, and the form edits those properties. Apply
 * copies them back, so edits reach ActiveSettings only when Apply runs. Between load and Apply,
 * the design code is carried as a display title: CodeProviderFactory turns the id into a title on
 * load, and ActiveSettings.Parse turns it back on Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RenvaRix.Core.Codes;

namespace RenvaRix.UI.ViewModels
{
    /// <summary>
    /// Project defaults: the design code and the default covers and materials.
    /// <see cref="Apply"/> writes them into <see cref="ActiveSettings"/> and saves
    /// the defaults; the command stores the design code in the document.
    /// </summary>
    public class SettingsViewModel
    {
        public SettingsViewModel(Document doc)
        {
            // A null document gives an empty title instead of throwing.
            ProjectTitle = doc?.Title ?? string.Empty;
            // Must run before the copies below, which read ActiveSettings and so pick up whatever
            // it loaded.
            ActiveSettings.LoadDefaults();
            // Stores the title, not the id, so the value matches an entry of DesignCodes, which
            // Apply turns back into an id.
            SelectedDesignCode  = CodeProviderFactory.Get(ActiveSettings.DesignCode).CodeTitle;
            CoverBeamMm         = ActiveSettings.CoverBeamMm;
            CoverColumnMm       = ActiveSettings.CoverColumnMm;
            CoverSlabMm         = ActiveSettings.CoverSlabMm;
            CoverWallMm         = ActiveSettings.CoverWallMm;
            CoverFoundationMm   = ActiveSettings.CoverFoundationMm;
            CoverFoundationBottomMm = ActiveSettings.CoverFoundationBottomMm;
            DefaultConcrete     = ActiveSettings.DefaultConcrete;
            DefaultGrade        = ActiveSettings.DefaultGrade;
            DefaultExposure     = ActiveSettings.DefaultExposure;
        }

        public string ProjectTitle { get; }

        /// <summary>One title per design code the project store keeps (not the stub providers BS 8666 and ACI 318);
        /// <see cref="ActiveSettings.Parse"/> maps it back.</summary>
        public IReadOnlyList<string> DesignCodes { get; } = new[]
        {
            DesignCodeId.Sans51992, DesignCodeId.Sans10100, DesignCodeId.Eurocode2,
        }.Select(id => CodeProviderFactory.Get(id).CodeTitle).ToArray();

        /// <summary>
        /// The Default* properties are plain strings, so a value outside these lists is stored as
        /// it is.
        /// </summary>
        public IReadOnlyList<string> ConcreteClasses { get; } = new[] { "C20/25", "C25/30", "C30/37", "C35/45", "C40/50", "C45/55", "C50/60" };
        public IReadOnlyList<string> SteelGrades { get; } = new[] { "Y450", "R250", "B500B" };
        public IReadOnlyList<string> ExposureClasses { get; } = new[] { "XC1", "XC2", "XC3", "XC4", "XD1", "XD2", "XS1", "XS2", "XS3" };

        public string SelectedDesignCode { get; set; }
        public double CoverBeamMm { get; set; }
        public double CoverColumnMm { get; set; }
        public double CoverSlabMm { get; set; }
        public double CoverWallMm { get; set; }
        public double CoverFoundationMm { get; set; }
        public double CoverFoundationBottomMm { get; set; }
        public string DefaultConcrete { get; set; }
        public string DefaultGrade { get; set; }
        public string DefaultExposure { get; set; }

        public void Apply()
        {
            ActiveSettings.DesignCode       = ActiveSettings.Parse(SelectedDesignCode);
            ActiveSettings.CoverBeamMm      = CoverBeamMm;
            ActiveSettings.CoverColumnMm    = CoverColumnMm;
            ActiveSettings.CoverSlabMm      = CoverSlabMm;
            ActiveSettings.CoverWallMm      = CoverWallMm;
            ActiveSettings.CoverFoundationMm = CoverFoundationMm;
            ActiveSettings.CoverFoundationBottomMm = CoverFoundationBottomMm;
            ActiveSettings.DefaultConcrete  = DefaultConcrete;
            ActiveSettings.DefaultGrade     = DefaultGrade;
            ActiveSettings.DefaultExposure  = DefaultExposure;
            // Called after every field is written, so the saved defaults include all of this
            // form's values.
            ActiveSettings.SaveDefaults();
        }
    }
}
