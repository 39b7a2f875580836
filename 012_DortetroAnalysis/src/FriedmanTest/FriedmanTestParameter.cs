/*
 * Holds the inputs and settings for one Friedman run: column names and value arrays in long
 * format, optional wide-format columns, significance level, post-hoc method, rounding and output
 * options. The ReadOnly and Browsable attributes hide or lock properties in a property grid, and
 * WizardSlot ties column names to wizard slots. FriedmanTestManager reads WideDataColumns first
 * and falls back to NumericVector, ConditionData and BlockData only when that list is empty.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Recoding;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using Dortetro.Preferences;

namespace Dortetro.Analysis.FriedmanTest
{
    public class FriedmanTestParameter : ObservableObject, IPresentationOptionsSource, IAnalysisParameter
    {
        [ReadOnly(true)]
        [Browsable(false)]
        public string TableName { get; set; }

        [Browsable(false)]
        public uint RoundTo { get; set; }

        [ReadOnly(true)]
        [Browsable(false)]
        [Display(Name = "Werte")]
        [WizardSlot(WizardSlot.Y)]
        public string NumericColumnName { get; set; }

        /// <summary>
        /// Each value pairs with the ConditionData and BlockData entries at the same index, so the
        /// three arrays need equal lengths.
        /// </summary>
        [Browsable(false)]
        public double[] NumericVector { get; set; }

        [ReadOnly(true)]
        [Browsable(false)]
        [Display(Name = "Bedingung")]
        [WizardSlot(WizardSlot.X)]
        public string ConditionColumnName { get; set; }

        [Browsable(false)]
        public string[] ConditionData { get; set; }

        [Browsable(false)]
        public CategoryRecoding CategoryRecoding { get; set; }

        [ReadOnly(true)]
        [Browsable(false)]
        [Display(Name = "Subjekt")]
        [WizardSlot(WizardSlot.Group)]
        public string BlockColumnName { get; set; }

        /// <summary>
        /// Values that share a block label form one row of the matrix.
        /// </summary>
        [Browsable(false)]
        public string[] BlockData { get; set; }

        public FriedmanTestOutputOptions OutputOptions { get; set; } = new();

        [ReadOnly(true)]
        [Browsable(false)]
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.FriedmanTest;

        [Browsable(false)]
        public List<string> ColumnReferences { get; set; } = new();

        /// <summary>
        /// Alpha is compared with each pair's adjusted p-value (raw for Nemenyi) using
        /// less-or-equal.
        /// </summary>
        [Display(Name = "Alpha")]
        public double Alpha { get; set; } = 0.05;

        /// <summary>
        /// The choice takes effect only with three or more conditions.
        /// </summary>
        [Category("Test")]
        [Display(Name = "Post-Hoc-Methode")]
        [Description("Conover (Holm-korrigiert) — empfohlen; Nemenyi (Critical Difference) — klassisch; Wilcoxon (Bonferroni) — direkt; None — Omnibus-Ergebnis ohne Paarvergleich.")]
        public FriedmanPostHocMethod PostHocMethod { get; set; } = FriedmanPostHocMethod.Conover;

        /// <summary>
        /// k Bedingungen als Double-Arrays (je Bedingung eine Spalte, je Block eine Zeile).
        /// Bei gesetztem Parameter hat dieses Wide-Format Vorrang vor NumericVector/Condition/Block.
        /// </summary>
        [Browsable(false)]
        public List<double[]> WideDataColumns { get; set; } = new();

        /// <summary>
        /// Only the first k names are used, as condition labels for the wide columns in order.
        /// </summary>
        [Browsable(false)]
        [WizardSlot(WizardSlot.Y)]
        public List<string> WideDataColumnNames { get; set; } = new();

        /// <summary>
        /// Returns the same OutputOptions instance, not a copy.
        /// </summary>
        public IPresentationOptions ExportOptions()
        {
            return OutputOptions;
        }

        /// <summary>
        /// Options of any other type are ignored, and the current OutputOptions stay in place.
        /// </summary>
        public void ImportOptions(IPresentationOptions options)
        {
            if (options is FriedmanTestOutputOptions friedmanOptions)
            {
                OutputOptions = friedmanOptions;
            }
        }

        public FriedmanTestParameter() { }

        /// <summary>
        /// RoundTo takes the preferred decimal places; with a null service, or through the
        /// parameterless constructor, it stays 0.
        /// </summary>
        public FriedmanTestParameter(PreferencesService preferencesService)
        {
            if (preferencesService != null)
            {
                RoundTo = (uint)preferencesService.Current.DecimalPlaces;
            }
        }
    }
}
