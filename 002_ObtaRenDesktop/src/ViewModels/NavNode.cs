using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// One node of the left stage list: a stage or one of its substeps, with optional children.
/// </summary>
public sealed partial class NavNode : ObservableObject
{
    private readonly string _titleKey;

    public NavNode(string titleKey, WizardArea? area, int? subStep, bool isStage,
        System.Collections.Generic.IReadOnlyList<NavNode>? children = null)
    {
        _titleKey = titleKey;
        Area = area;
        SubStep = subStep;
        IsStage = isStage;
        // A missing child list becomes an empty collection, so Children is never null.
        Children = new ObservableCollection<NavNode>(children ?? Array.Empty<NavNode>());

        // Re-read the title when the language changes.
        Loc.SubscribeWeak(this, x => x.OnPropertyChanged(nameof(Title)));
    }

    /// <summary>
    /// The title is looked up on every read, so a language switch shows up once Title is re-raised.
    /// </summary>
    public string Title => Loc.T(_titleKey);
    public WizardArea? Area { get; }
    public int? SubStep { get; }
    public bool IsStage { get; }
    public ObservableCollection<NavNode> Children { get; }

    /// <summary>"✓" done, "○" not done — stages only; other nodes return "›".</summary>
    public string StatusGlyph => IsStage
        ? (IsDone ? "✓" : "○")
        : "›";

    /// <summary>
    /// Changing IsDone re-raises StatusGlyph; substeps keep "›" whatever IsDone holds.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusGlyph))]
    private bool _isDone;
}
