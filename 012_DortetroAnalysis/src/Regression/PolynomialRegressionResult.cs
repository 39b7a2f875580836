/*
 * Collects the outcome of a polynomial regression run: one result entry per group plus any
 * validation warnings. The analysis type and an empty group list are set when it is constructed.
 */
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;
using System.Collections.Generic;

namespace Dortetro.Analysis.Regression;

public class PolynomialRegressionResult : IAnalysisResult
{
    public AllAnalysisTypes AnalysisType { get; set; }
    public List<PolynomialRegressionResultEntry> GroupResults { get; set; }
    public List<string> ValidationWarnings { get; set; } = [];

    public PolynomialRegressionResult()
    {
        AnalysisType = AllAnalysisTypes.PolynomialRegression;
        GroupResults = [];
    }
}
