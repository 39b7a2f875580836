using System.Collections.Generic;

namespace ObtaRen.Core.Reuse;

/// <summary>
/// Output of a response-surface fit: the term labels, their estimated coefficients,
/// the model's R², adjusted R² and root-mean-square error, and the predicted values.
/// </summary>
public sealed record RsmFitResult(IReadOnlyList<string> TermLabels, IReadOnlyList<double> Coefficients, double RSquared, double AdjustedRSquared, double RootMeanSquareError, IReadOnlyList<double> Predicted);
