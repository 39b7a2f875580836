using Dortetro.Main.Interfaces;
using Dortetro.Analysis.Enums;

namespace Dortetro.Analysis.Diagnostics;

/// <summary>
/// ApplyAction may be passed null, so the action must handle it.
/// </summary>
public sealed record NonParametricAlternative(
    AllAnalysisTypes AlternativeAnalysisType,
    string UserVisibleName,
    Action<IAnalysisParameter?> ApplyAction);
