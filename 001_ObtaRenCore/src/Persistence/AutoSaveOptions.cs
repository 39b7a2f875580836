using System;

namespace ObtaRen.Core.Persistence;

/// <summary>
/// Auto-save settings. <see cref="Enabled"/> switches the background save off
/// altogether.
/// </summary>
public sealed class AutoSaveOptions
{
    /// <summary>
    /// When this is false, the other settings have no effect.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>How often a snapshot is taken.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>Skip the periodic save unless at least this many table cells changed since the last one.</summary>
    public int ChangeThreshold { get; set; } = 25;

    /// <summary>How long snapshots are kept.</summary>
    public TimeSpan RetentionPeriod { get; set; } = TimeSpan.FromDays(7);
}
