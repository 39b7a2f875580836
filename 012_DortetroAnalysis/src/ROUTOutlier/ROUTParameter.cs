/*
 * Holds the settings for a ROUTOutlier analysis as an IAnalysisParameter: the source table and
 * column references, the optional group column and data columns named for the wizard, the values
 * read from them, rounding, and the Alpha and Q thresholds, with a PropertyChanged event for bound
 * views.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.ROUTOutlier
{
    public class ROUTParameter:IAnalysisParameter
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Called with no argument, CallerMemberName fills in the calling member's name.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.ROUTOutlier;

        public string TableName { get; set; }
        public List<string> ColumnReferences { get; set; }

        [WizardSlot(WizardSlot.Group)]
        public string? GroupColumnName { get; set; }

        [WizardSlot(WizardSlot.Y)]
        public ReadOnlyCollection<string> DataColumnNames { get; set; }

        /// <summary>
        /// Defaults to 4; being uint, it cannot be negative.
        /// </summary>
        public uint RoundTo { get; set; } = 4;

        public List<string>? GroupColumn { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add columns without creating it
        /// first.
        /// </summary>
        public List<List<double>> DataColumns { get; set; } = [];

        public double Alpha { get; set; } = 0.05;

        /// <summary>
        /// Labelled "FDR (Q)" through Display; defaults to 0.01.
        /// </summary>
        [Display(Name = "FDR (Q)")]
        public double Q { get; set; } = 0.01;
    }
}
