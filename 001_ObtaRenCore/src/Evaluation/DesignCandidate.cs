/*
 * Immutable value record grouping a label key, detail text, design matrix and model kind.
 */
using ObtaRen.Core.Design;
using ObtaRen.Core.Models;

namespace ObtaRen.Core.Evaluation;

public sealed record DesignCandidate(
    string LabelKey,
    string Detail,
    DesignMatrix Design,
    RsmModelKind ModelKind);
