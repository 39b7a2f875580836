/*
 * View models for the table importer and for comparing candidate designs. DerivedColumnVm wraps a
 * detected column profile, describes its values, restricts the roles the user may choose and
 * returns a copy of the profile carrying the chosen role. DesignEvaluationVariant holds one
 * candidate design's metrics, its FDS and prediction-variance curves, and the design itself so the
 * candidate can be applied. PvPanel groups the candidates' curves for one factor.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Design;
using ObtaRen.Core.Import;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>One column of the file importer: role picker + a look at the detected values.</summary>
public sealed partial class DerivedColumnVm : ObservableObject
{
    public DerivedColumnVm(TableColumnProfile profile)
    {
        // The role starts as the one detected in the profile; later choices change only the
        // observable Role, not Profile.
        Profile = profile;
        _role = profile.Role;
    }

    internal TableColumnProfile Profile { get; }

    public string Name => Profile.Name;

    public string Look
    {
        get
        {
            CultureInfo ci = CultureInfo.CurrentCulture;
            // The checks run in order: empty, then constant, then either a numeric range or a
            // level list. Only a numeric, freely varying column shows min and max; every other
            // column lists at most its first six levels.
            if (Profile.IsEmpty)
                return Loc.T("Data.Derive.Empty");
            if (Profile.IsConstant)
                return Loc.T("Data.Derive.Constant");
            string main = Profile.IsNumeric && Profile.IsFreeVarying
                ? string.Format(ci, Loc.T("Data.Derive.Numeric"), Profile.DistinctValues, Profile.Min.ToString("0.###", ci), Profile.Max.ToString("0.###", ci))
                : string.Format(ci, Loc.T("Data.Derive.Levels"), Profile.DistinctValues, string.Join(", ", Profile.Levels.Take(6)));
            // The missing count is appended after a middle dot only when the column has missing
            // values.
            return Profile.MissingCount > 0 ? main + " · " + string.Format(ci, Loc.T("Data.Derive.Missing"), Profile.MissingCount) : main;
        }
    }

    /// <summary>
    /// Empty or constant columns are offered only the Empty role, so they cannot be chosen as a
    /// factor or a response.
    /// </summary>
    public IReadOnlyList<TableColumnRole> Roles => Profile.IsEmpty || Profile.IsConstant
        ? [TableColumnRole.Empty]
        : [TableColumnRole.Empty, TableColumnRole.Factor, TableColumnRole.Response];

    /// <summary>
    /// The with-expression gives a copy of the profile with the current Role and leaves Profile
    /// itself unchanged.
    /// </summary>
    internal TableColumnProfile Resolved => Profile with { Role = Role };

    [ObservableProperty] private TableColumnRole _role;
}

/// <summary>One candidate design with its key efficiency metrics.
/// Carries its design so a variant can be applied.</summary>
public sealed partial class DesignEvaluationVariant : ObservableObject
{
    public string Label { get; init; } = string.Empty;
    public string ColorHex { get; init; } = "#1E66C0";

    public Avalonia.Media.IBrush SwatchBrush
    {
        get
        {
            // A color string that cannot be parsed falls back to SteelBlue instead of throwing. A
            // new brush is created on every read.
            try
            {
                return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(ColorHex), 1d);
            }
            catch (Exception)
            {
                return Avalonia.Media.Brushes.SteelBlue;
            }
        }
    }

    public int Runs { get; init; }
    public double DEfficiency { get; init; }
    public double AEfficiency { get; init; }
    public double GEfficiency { get; init; }
    public int LackOfFitDf { get; init; }
    public int PureErrorDf { get; init; }
    public DesignMatrix? Design { get; init; }
    public DesignKind Kind { get; init; }
    /// <summary>
    /// A variant can only be applied when it carries its design.
    /// </summary>
    public bool CanApply => Design is not null;

    [ObservableProperty] private bool _isVisible = true;

    public double[] FdsFraction { get; init; } = [];
    public double[] FdsSpv { get; init; } = [];
    public IReadOnlyList<(string Factor, double[] X, double[] Y)> PvProfiles { get; init; } = [];

    /// <summary>
    /// A-efficiency is not part of this summary. Example: 12 runs, D 87.46, G 70.0, LOF 4, PE 3
    /// give "12 · D 87.5% · G 70.0% · LOF 4 · PE 3".
    /// </summary>
    public string MetricsSummary => $"{Runs} · D {DEfficiency:0.0}% · G {GEfficiency:0.0}% · LOF {LackOfFitDf} · PE {PureErrorDf}";

    /// <summary>The candidate as its FDS curve, in its own color.</summary>
    public LineSeries FdsSeries() => new(Label, FdsFraction, FdsSpv, ColorHex);
}

/// <summary>One prediction-profile panel per factor: the candidates' curve stack.</summary>
public sealed record PvPanel(string Factor, IReadOnlyList<LineSeries> Series);
