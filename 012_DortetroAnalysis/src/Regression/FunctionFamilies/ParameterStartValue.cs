using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Output.References;
using System.Text.Json.Serialization;

namespace Dortetro.Analysis.Regression.FunctionFamilies
{
    public partial class ParameterStartValue : ObservableObject
    {
        [ObservableProperty]
        private bool _useManualStartValue;

        [ObservableProperty]
        private double _manualValue;

        // Constrained-regression state (split-by=constrained)
        [ObservableProperty]
        private bool _isConstantPerGroup;

        [ObservableProperty]
        private bool _isFixed;

        [ObservableProperty]
        private bool _hasLowerBound;

        /// <summary>
        /// NaN marks an unset bound; the Has* flags decide whether the bound is applied.
        /// </summary>
        [ObservableProperty]
        private double _lowerBound = double.NaN;

        [ObservableProperty]
        private bool _hasUpperBound;

        [ObservableProperty]
        private double _upperBound = double.NaN;

        [ObservableProperty]
        private bool _useLogScale;

        public string ParameterName { get; set; }
        public Dictionary<string, double> PerGroupValues { get; set; } = new();

        /// <summary>
        /// Optional value-reference holder: lets a NLR run read its start
        /// value from a column, another run, or an expression instead of the
        /// hard-coded <see cref="ManualValue"/>.
        ///
        /// Resolution priority (see <see cref="EffectiveManualValue"/>):
        /// 1. ManualValueBinding.Resolved when the binding is set and resolves
        /// 2. ManualValue otherwise — keeps existing workbooks unchanged
        /// </summary>
        public BindableValue<double> ManualValueBinding { get; set; }

        /// <summary>
        /// Returns the start value the NLR actually uses, preferring a resolved
        /// <see cref="ManualValueBinding"/> over the hard-coded
        /// <see cref="ManualValue"/>. Falls back to ManualValue when the binding
        /// is null, empty, or failed to resolve — so NLR still runs cleanly if
        /// a referenced column or expression is unavailable.
        /// </summary>
        [JsonIgnore]
        public double EffectiveManualValue
        {
            get
            {
                // The binding is read once into a local so that every check below sees the same
                // instance.
                var binding = ManualValueBinding;
                if (binding is null) return ManualValue;
                // A binding without a reference behaves as if none were set.
                if (!binding.Reference.HasValue) return ManualValue;
                // A failed resolution falls back to ManualValue rather than passing a stale or
                // default Resolved value.
                if (binding.LastResolutionError is not null) return ManualValue;
                return binding.Resolved;
            }
        }
    }
}
