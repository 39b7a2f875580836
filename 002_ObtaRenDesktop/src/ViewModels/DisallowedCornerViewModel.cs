/*
 * Holds an editable, forbidden combination of factor levels plus an optional corner size in
 * percent. Terms are created with the shared factor supplier and change callback. Collection
 * changes and per-term property changes re-raise IsComplete so bindings refresh. ToExpression
 * writes the terms as a "not … and …" line, appending the size to low/high levels, and TryLoad
 * rebuilds the terms from such a line. The constructor seeds two empty terms, and loading pads
 * back to two.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.Constraints;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// A disallowed combination for the <b>disallowed corner</b> preset — a monomial the design
/// must avoid: one conjunction of <c>factor = level</c> terms
/// (<c>not Temperature = 180 and Catalyst = K10</c>). Two or more terms; every factor at
/// most once.
/// </summary>
public sealed partial class DisallowedCornerViewModel : ObservableObject
{
    /// <summary>
    /// Splits a sized level into its bare text and number: "high 25%" gives "high" and "25", and
    /// "low 12,5 %" gives "low" and "12,5". Whitespace is required before the number.
    /// </summary>
    private static readonly Regex SizePattern =
        new(@"^(.*?)\s+(\d+(?:[.,]\d+)?)\s*%$", RegexOptions.Compiled);

    private readonly Func<IReadOnlyList<FactorRowViewModel>> _factors;
    private readonly Action _changed;

    // Size of the forbidden corner in percent; 0 means a single point.
    [ObservableProperty]
    private double _cornerSharePercent;

    public ObservableCollection<CornerTermViewModel> Terms { get; } = new();

    public DisallowedCornerViewModel(Func<IReadOnlyList<FactorRowViewModel>> factors, Action changed)
    {
        _factors = factors;
        _changed = changed;
        Terms.CollectionChanged += OnTermsChanged;
        AddTerm();
        AddTerm();
    }

    /// <summary>
    /// Formats with the current culture; zero or any negative share falls back to the single-point
    /// label.
    /// </summary>
    public string CornerSizeText => CornerSharePercent > 0
        ? string.Format(CultureInfo.CurrentCulture, Loc.T("Constraint.CornerSize"), CornerSharePercent)
        : Loc.T("Constraint.CornerSizePoint");

    public bool CanRemoveTerm => Terms.Count > 2;

    /// <summary>
    /// The Distinct count equals Terms.Count only when no factor repeats; the comparison is
    /// ordinal, so names differing only in case count as different.
    /// </summary>
    public bool IsComplete =>
        Terms.Count >= 2 &&
        Terms.All(t => t.IsComplete) &&
        Terms.Select(t => t.Factor).Distinct(StringComparer.Ordinal).Count() == Terms.Count;

    [RelayCommand]
    private void AddTerm()
    {
        var term = new CornerTermViewModel(_factors, _changed);
        term.PropertyChanged += OnTermPropertyChanged;
        Terms.Add(term);
    }

    [RelayCommand]
    private void RemoveTerm(CornerTermViewModel term)
    {
        // The command can still run when the button should be disabled, so this keeps at least two
        // terms.
        if (!CanRemoveTerm)
            return;
        // Unsubscribe first so a removed term no longer re-raises IsComplete.
        term.PropertyChanged -= OnTermPropertyChanged;
        Terms.Remove(term);
    }

    /// <summary>Relabel the factors after a factor name change.</summary>
    public void RefreshFactors()
    {
        foreach (var term in Terms)
            term.RefreshFactors();
    }

    /// <summary>The constraint text, or empty when the corner is incomplete.</summary>
    public string ToExpression() => IsComplete
        ? $"{ConstraintParser.NotKeyword} {string.Join($" {ConstraintParser.AndKeyword} ", Terms.Select(t => $"{t.Factor} = {WithSize(t.Level)}"))}"
        : string.Empty;

    /// <summary>A range end carries the corner size, the way the parser writes it back.</summary>
    private string WithSize(string level) =>
        CornerSharePercent > 0 && IsRangeEnd(level)
            ? ConstraintParser.FormatLevel(level, CornerSharePercent)
            : level;

    /// <summary>
    /// Only exact, case-sensitive matches of the parser's low/high keywords take the size suffix.
    /// </summary>
    private static bool IsRangeEnd(string level) =>
        string.Equals(level, ConstraintParser.LowKeyword, StringComparison.Ordinal) ||
        string.Equals(level, ConstraintParser.HighKeyword, StringComparison.Ordinal);

    /// <summary>Set the corner from a constraint-text line the user entered; false when it is not a corner.</summary>
    public bool TryLoad(string expression)
    {
        var factors = _factors();
        var parsed = ParseTerms(expression);
        // With fewer than two parsed terms the current terms stay untouched and the result is
        // false.
        if (parsed.Count < 2)
            return false;

        // Each removal fires OnTermsChanged, so the owner is notified once per cleared term.
        while (Terms.Count > 0)
        {
            Terms[0].PropertyChanged -= OnTermPropertyChanged;
            Terms.RemoveAt(0);
        }

        // A line without any percentage loads as a point corner. When several levels carry one,
        // the last parsed wins.
        CornerSharePercent = 0;

        foreach (var (name, level) in parsed)
        {
            // Factor names match case-insensitively against the trimmed name; unknown factors are
            // dropped silently.
            var factor = factors.FirstOrDefault(f => string.Equals(f.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
            if (factor is null)
                continue;

            var bare = level;
            var sizeMatch = SizePattern.Match(level);
            if (sizeMatch.Success)
            {
                bare = sizeMatch.Groups[1].Value.Trim();
                if (double.TryParse(sizeMatch.Groups[2].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
                    CornerSharePercent = percent;
            }

            var termVm = new CornerTermViewModel(_factors, _changed) { Factor = factor.Name };
            // A level not among the factor's levels drops the whole term. The new term was never
            // subscribed, so it is simply discarded.
            var matchedLevel = CornerTermViewModel.LevelsOf(factor).FirstOrDefault(l => string.Equals(l, bare, StringComparison.OrdinalIgnoreCase));
            if (matchedLevel is null)
                continue;

            termVm.Level = matchedLevel;
            termVm.PropertyChanged += OnTermPropertyChanged;
            Terms.Add(termVm);
        }

        // Padding with empty terms keeps two rows in the editor but leaves IsComplete false.
        while (Terms.Count < 2)
            AddTerm();

        return IsComplete;
    }

    private static List<(string Name, string Level)> ParseTerms(string expression)
    {
        var result = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(expression))
            return result;
        var trimmed = expression.Trim();
        // Everything up to the first space is skipped unchecked: "not A = low and B = 2" leaves "A
        // = low and B = 2".
        var space = trimmed.IndexOf(' ');
        if (space < 0)
            return result;
        var body = trimmed[(space + 1)..];
        // Splits on whole-word "and"/"und" in any case, or on "&", eating surrounding spaces.
        foreach (var part in Regex.Split(body, @"\s*(?:\b(?:und|and)\b|&)\s*", RegexOptions.IgnoreCase))
        {
            var eq = part.IndexOf('=');
            // Parts with no '=', or with '=' first or last, are ignored.
            if (eq > 0 && eq < part.Length - 1)
                result.Add((part[..eq].Trim(), part[(eq + 1)..].Trim()));
        }
        return result;
    }

    private void OnTermsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A count change can flip both CanRemoveTerm and IsComplete.
        OnPropertyChanged(nameof(CanRemoveTerm));
        OnPropertyChanged(nameof(IsComplete));
        _changed();
    }

    private void OnTermPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsComplete is re-raised here; the owner callback is not invoked from this handler.
        OnPropertyChanged(nameof(IsComplete));
    }

    partial void OnCornerSharePercentChanged(double value)
    {
        // The size label depends on the share, and the expression changes with it.
        OnPropertyChanged(nameof(CornerSizeText));
        _changed();
    }
}
