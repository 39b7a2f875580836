/*
 * Defines the data passed into the measurement import dialog and the result it returns.
 */
using System;
using System.Collections.Generic;
using ObtaRen.Core.Import;

namespace ObtaRen.Desktop.Views.Dialogs;

/// <summary>
/// Reread re-parses the source with new CSV options and a string argument, producing a fresh table.
/// </summary>
public sealed record MeasurementImportRequest(
    string FileName,
    bool IsSpreadsheet,
    IReadOnlyList<string> SheetNames,
    TabularTable Table,
    IReadOnlyList<(int Index, string Name)> Targets,
    int RunCount,
    Func<CsvOptions, string, TabularTable> Reread);

/// <summary>
/// Pairs the chosen table with its import plan.
/// </summary>
public sealed record MeasurementImportChoice(TabularTable Table, MeasurementImportPlan Plan);
