/*
 * Groups the user-facing text of a prediction workbook into one immutable record, with a shared
 * default instance that callers can copy with changes.
 */
namespace ObtaRen.Core.Export
{
    /// <summary>Worksheet names and user-facing labels embedded in the prediction workbook.</summary>
    public sealed record WorkbookLabels
    {
        public string SheetName { get; init; } = "Prediction";
        public string Title { get; init; } = "Prediction from the DoE model";
        public string Factor { get; init; } = "Factor";
        public string Range { get; init; } = "Range";
        public string Input { get; init; } = "Setting";
        public string Coded { get; init; } = "coded";
        public string Term { get; init; } = "Term";
        public string Value { get; init; } = "Term value";
        public string Coefficient { get; init; } = "Coefficient";
        public string Contribution { get; init; } = "Contribution";
        public string FittedScale { get; init; } = "Sum (fitted scale)";
        public string Prediction { get; init; } = "Prediction";
        public string PerContrast { get; init; } = "per contrast";
        public string MixtureRange { get; init; } = "proportion";
        /// <summary>
        /// The quoted 'Setting' repeats the default of Input as literal text, so setting Input
        /// alone leaves this note naming the old column.
        /// </summary>
        public string Note { get; init; } = "Change the settings in the 'Setting' column — every formula recalculates. Values outside the factor ranges extrapolate beyond the experimental region.";

        /// <summary>
        /// Created once and shared; because every property is init-only, callers customise through
        /// a with expression, for example Default with { SheetName = "Run 2" }, which keeps every
        /// other default.
        /// </summary>
        public static WorkbookLabels Default { get; } = new();
    }
}
