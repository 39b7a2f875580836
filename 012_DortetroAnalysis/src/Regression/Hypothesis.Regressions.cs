/*
 * Builds nonlinear least-squares models from a text formula, for one curve or for several groups
 * fitted together, and derives their start values from the data. The formula is parsed into an
 * AutoDiff term and compiled with the parameters first and the input after them. The Function and
 * Gradient delegates therefore fill their argument arrays in that same order. For a global fit,
 * each non-shared parameter in the formula is rewritten as a sum of per-group copies times 0/1
 * group indicators, and GetInputMatrixForGlobal supplies rows of x followed by those indicators.
 * GetStartValues2D turns one rule per parameter into a number, and GetGlobalRegressionModel joins
 * the rewrite, start values, input matrix and Learn.
 */
using AutoDiff;
using MathNet.Numerics.Statistics;
using Dortetro.Analysis.Regression.FunctionFamilies;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dortetro.Analysis.Regression
{
    public static class RegressionUtils
    {

        /// <summary>
        /// Returns a model whose Function is the formula value at one input x, with bound penalties
        /// and the ridge term added into that value, and whose Gradient matches it term by term.
        /// startValues is cloned, so writing fixed values into the start vector leaves the caller's
        /// array unchanged.
        /// </summary>
        public static NonlinearLeastSquares GetNonlinearLeastSquaresModel(
            string functionExpression,
            double[] startValues,
            string[] parameterNames,
            string inputName = "x",
            int maxIterations = 100500,
            double tolerance = 1e-12,
            IList<ParameterStartValue>? constraints = null,
            string regularization = "None",
            double regularizationLambda = 0.0)
        {
            var (term, varDict) = MathExpressionParser.ParseExpression(functionExpression);

            // This order fixes the argument layout of compiled: parameters in parameterNames
            // order, then the input. Both delegates below build args the same way. Every parameter
            // name and inputName must be a key of varDict.
            var variableList = new List<Variable>();
            foreach (var name in parameterNames)
            {
                variableList.Add(varDict[name]);
            }
            variableList.Add(varDict[inputName]);

            var compiled = term.Compile(variableList.ToArray());
            int paramN = parameterNames.Length;

            // Constraints apply only when there is exactly one per parameter. A null list or any
            // other count turns off fixing, bounds and the fixed start-value override.
            bool hasConstraints = constraints != null && constraints.Count == paramN;
            var isFixed = new bool[paramN];
            var fixedVal = new double[paramN];
            var hasLo = new bool[paramN];
            var hasHi = new bool[paramN];
            var loBound = new double[paramN];
            var hiBound = new double[paramN];
            double[] sv = (double[])startValues.Clone();

            if (hasConstraints)
            {
                for (int i = 0; i < paramN; i++)
                {
                    var c = constraints![i];
                    isFixed[i] = c.IsFixed;
                    fixedVal[i] = c.ManualValue;
                    // A bound counts only when it is enabled and not NaN. A missing bound becomes
                    // an infinity, so the range checks below can never trigger for it.
                    hasLo[i] = c.HasLowerBound && !double.IsNaN(c.LowerBound);
                    hasHi[i] = c.HasUpperBound && !double.IsNaN(c.UpperBound);
                    loBound[i] = hasLo[i] ? c.LowerBound : double.NegativeInfinity;
                    hiBound[i] = hasHi[i] ? c.UpperBound : double.PositiveInfinity;
                    if (isFixed[i])
                        sv[i] = fixedVal[i];
                }
            }

            return new NonlinearLeastSquares
            {
                NumberOfParameters = paramN,
                StartValues = sv,
                Function = (w, x) =>
                {
                    // A fixed parameter always takes its manual value here, so whatever the
                    // optimizer holds in w for it has no effect on the formula.
                    var args = new double[paramN + 1];
                    for (int i = 0; i < paramN; i++)
                        args[i] = hasConstraints && isFixed[i] ? fixedVal[i] : w[i];
                    args[paramN] = x[0];
                    double r = compiled.Evaluate(args);
                    if (hasConstraints)
                    {
                        for (int i = 0; i < paramN; i++)
                        {
                            if (isFixed[i]) continue;
                            // Outside a bound, 1e6 times the squared distance is added to the
                            // predicted value. Example: lower bound 0 and w = -0.01 give d = 0.01
                            // and add 100. Inside the bounds nothing is added.
                            if (hasLo[i] && w[i] < loBound[i])
                            {
                                double d = loBound[i] - w[i];
                                r += 1e6 * d * d;
                            }
                            if (hasHi[i] && w[i] > hiBound[i])
                            {
                                double d = w[i] - hiBound[i];
                                r += 1e6 * d * d;
                            }
                        }
                    }
                    // The ridge term is added only for the exact string "Ridge" with a positive
                    // lambda. It adds lambda·w² for each free parameter to every point's value.
                    if (regularization == "Ridge" && regularizationLambda > 0)
                    {
                        for (int i = 0; i < paramN; i++)
                        {
                            if (hasConstraints && isFixed[i]) continue;
                            r += regularizationLambda * w[i] * w[i];
                        }
                    }
                    return r;
                },
                Gradient = (w, x, r) =>
                {
                    var args = new double[paramN + 1];
                    for (int i = 0; i < paramN; i++)
                        args[i] = hasConstraints && isFixed[i] ? fixedVal[i] : w[i];
                    args[paramN] = x[0];
                    // Differentiate returns partials for all compiled variables. Only the first
                    // paramN entries, the parameters, are read; the input's entry at index paramN
                    // is ignored.
                    var (grads, _) = CompiledTerm.Differentiate(compiled, args);
                    for (int i = 0; i < paramN; i++)
                    {
                        if (hasConstraints && isFixed[i])
                        {
                            // A zero partial keeps a fixed parameter from receiving any gradient
                            // step.
                            r[i] = 0.0;
                            continue;
                        }
                        double g = grads[i];
                        // A NaN or infinite partial is replaced by 0, so this parameter passes no
                        // non-finite value into the step.
                        r[i] = double.IsFinite(g) ? g : 0.0;
                        if (hasConstraints)
                        {
                            if (hasLo[i] && w[i] < loBound[i])
                                r[i] += -2e6 * (loBound[i] - w[i]);
                            if (hasHi[i] && w[i] > hiBound[i])
                                r[i] += 2e6 * (w[i] - hiBound[i]);
                        }
                    }
                    if (regularization == "Ridge" && regularizationLambda > 0)
                    {
                        for (int i = 0; i < paramN; i++)
                        {
                            if (hasConstraints && isFixed[i]) continue;
                            // This is the derivative of the ridge term lambda·w².
                            r[i] += 2.0 * regularizationLambda * w[i];
                        }
                    }
                },
                MaxIterations = maxIterations,
                Tolerance = tolerance
            };
        }


        /// <summary>
        /// Multiplies each fitted coefficient by the magnitude of its start value, floored at 1e-8.
        /// Example: start −250 and coefficient 0.8 give 200, and a start of 0 multiplies by 1e-8.
        /// The start value's sign is not applied. startValues needs at least as many entries as
        /// Coefficients.
        /// </summary>
        public static void UnscaleCoefficients(NonlinearRegression regression, double[] startValues)
        {
            for (int i = 0; i < regression.Coefficients.Length; i++)
            {
                double s = Math.Max(Math.Abs(startValues[i]), 1e-8);
                regression.Coefficients[i] *= s;
            }
        }

        /// <summary>
        /// Variant without constraints or regularization. AutoDiffCompiled takes parameter values
        /// followed by input values in one array, and Derivatives[i] gives the partial for
        /// parameter i. startValues is passed through without a copy.
        /// </summary>
        public static NonlinearLeastSquares GetNonlinearLeastSquaresModel2(
            string functionExpression,
            double[] startValues,
            string[] parameterNames,
            string inputName = "x",
            int maxIterations = 100500,
            double tolerance = 1e-12)
        {
            var model = new AutoDiffCompiled(functionExpression, parameterNames, inputName);

            return new NonlinearLeastSquares
            {
                NumberOfParameters = parameterNames.Length,
                StartValues = startValues,
                Function = (w, x) => model.Evaluate(w.Concat(x).ToArray())
                ,
                Gradient = (w, x, r) =>
                {
                    var allArgs = w.Concat(x).ToArray();
                    for (int i = 0; i < parameterNames.Length; i++)
                        r[i] = model.Derivatives[i](allArgs);
                },
                MaxIterations = maxIterations,
                Tolerance = tolerance
            };
        }

        /// <summary>
        /// Returns one start value per rule, in rule order, so rules must follow parameter order.
        /// Rules built on Enumerable Min or Max (YMin, YMax, XMin, XMax, XAtYMid) throw on an empty
        /// array. The median rules give NaN on empty input.
        /// </summary>
        public static double[] GetStartValues2D(double[] xVals, double[] yVals, List<RegressionStartValueRules> rules, System.Collections.ObjectModel.ObservableCollection<ParameterStartValue> parameterStartValues)
        {
            var startValueRules = new List<double>();
            foreach (var rule in rules)
            {
                switch (rule)
                {
                    case RegressionStartValueRules.None:
                        {
                            startValueRules.Add(1.0);
                            break;
                        }
                    case RegressionStartValueRules.SlopeSign:
                        {
                            double slopeSign = 1.0;
                            // The sign is −1 only when y at the largest x is below y at the
                            // smallest x; on tied x the first occurrence is used. Example: x=[0,5]
                            // and y=[3,1] give −1, while equal y values keep +1.
                            if (xVals.Length > 0 && yVals.Length > 0)
                            {
                                int xMinIndex = ArgMin(xVals);
                                int xMaxIndex = ArgMax(xVals);
                                if (xMinIndex >= 0 && xMaxIndex >= 0 && xMinIndex < yVals.Length && xMaxIndex < yVals.Length && (yVals[xMaxIndex] - yVals[xMinIndex]) < 0)
                                {
                                    slopeSign = -1.0;
                                }
                            }
                            startValueRules.Add(slopeSign);
                            break;
                        }
                    case RegressionStartValueRules.YMin:
                        {
                            startValueRules.Add(yVals.Min());
                            break;
                        }
                    case RegressionStartValueRules.YMax:
                        {
                            startValueRules.Add(yVals.Max());
                            break;
                        }
                    case RegressionStartValueRules.XMin:
                        {
                            startValueRules.Add(xVals.Min());
                            break;
                        }
                    case RegressionStartValueRules.XMax:
                        {
                            startValueRules.Add(xVals.Max());
                            break;
                        }
                    case RegressionStartValueRules.YMedian:
                        {
                            startValueRules.Add(ComputeMedian(yVals));
                            break;
                        }
                    case RegressionStartValueRules.XMedian:
                        {
                            startValueRules.Add(ComputeMedian(xVals));
                            break;
                        }
                    case RegressionStartValueRules.XAtYMid:
                        {
                            var targetY = (yVals.Min() + yVals.Max())/ 2;
                            var minY = yVals.Min();
                            var maxY = yVals.Max();

                            var indMinY = Array.IndexOf(yVals, yVals.Min());
                            var indMaxY = Array.IndexOf(yVals, yVals.Max());

                            // After this scan, minY is the largest y below the midpoint, with ties
                            // going to the larger x. maxY is the smallest y at or above the
                            // midpoint, with ties going to the smaller x. Both start from the
                            // global extremes and only move toward the midpoint.
                            for (int i = 0; i < yVals.Count(); i++)
                            {
                                // Value is less than target
                                if (yVals[i] < targetY && yVals[i] >= minY)
                                {
                                    if (yVals[i] != minY)
                                    {
                                        indMinY = i;
                                    }
                                    else
                                    {
                                        if (xVals[indMinY] < xVals[i])
                                        {
                                            indMinY = i;
                                        }
                                    }
                                    minY = yVals[i];
                                }

                                // Value is more than target
                                if (yVals[i] >= targetY && yVals[i] <= maxY)
                                {
                                    if (yVals[i] != maxY)
                                    {
                                        indMaxY = i;
                                    }
                                    else
                                    {
                                        if (xVals[indMaxY] > xVals[i])
                                        {
                                            indMaxY = i;
                                        }
                                    }
                                    maxY = yVals[i];
                                }
                            }

                            // Example: x=[1,2,3] and y=[0,4,10] give a target of 5, a bracket of y
                            // 4 at x 2 and y 10 at x 3, and k=1/6, so the result is about 2.167.
                            // When all y are equal, k is 0 and the x of the first y minimum is
                            // returned.
                            var k = maxY != minY ? (targetY - minY) / (maxY - minY) : 0.0;

                            startValueRules.Add(xVals[indMinY] + k * (xVals[indMaxY] - xVals[indMinY]));
                            break;
                        }
                    case RegressionStartValueRules.YAtXMin:
                        {
                            int idxMin = ArgMin(xVals);
                            // ArgMin returns −1 only for an empty or null xVals. The fallback then
                            // uses the first y, or 1.0 when y is empty too.
                            startValueRules.Add(idxMin >= 0 ? yVals[idxMin] : (yVals.Length == 0 ? 1.0 : yVals[0]));
                            break;
                        }

                    case RegressionStartValueRules.YAtXMax:
                        {
                            int idxMax = ArgMax(xVals);
                            startValueRules.Add(idxMax >= 0 ? yVals[idxMax] : (yVals.Length == 0 ? 1.0 : yVals[^1]));
                            break;
                        }

                    case RegressionStartValueRules.XLeftOfExtremumAtHalfY:
                        {
                            startValueRules.Add(StartValueXAtHalfYBySide(xVals, yVals, true));
                            break;
                        }

                    case RegressionStartValueRules.XRightOfExtremumAtHalfY:
                        {
                            startValueRules.Add(StartValueXAtHalfYBySide(xVals, yVals, false));
                            break;
                        }

                    case RegressionStartValueRules.XAtYMax:
                        {
                            int idxMax = ArgMax(yVals);
                            // When yVals is empty, this falls back to the middle x, or 1.0 when x
                            // is also empty.
                            startValueRules.Add(idxMax >= 0 ? xVals[idxMax] : (xVals.Length == 0 ? 1.0 : xVals[xVals.Length / 2]));
                            break;
                        }

                    case RegressionStartValueRules.XAtYMin:
                        {
                            int idxMin = ArgMin(yVals);
                            startValueRules.Add(idxMin >= 0 ? xVals[idxMin] : (xVals.Length == 0 ? 1.0 : xVals[xVals.Length / 2]));
                            break;
                        }

                    case RegressionStartValueRules.OneOverXMedian:
                        {
                            // Example: x=[−4,2,8] gives magnitudes [4,2,8], a median of 4 and a
                            // start value of 0.25. A median that is tiny or NaN (from empty input)
                            // falls back to 1.0.
                            var absX = xVals.Select(Math.Abs).ToArray();
                            double med = ComputeMedian(absX);
                            startValueRules.Add(med > 1e-12 ? 1.0 / med : 1.0);
                            break;
                        }

                    case RegressionStartValueRules.YSpan:
                        {
                            // The 1.0 fallback covers no data and flat data, so a scale-like
                            // parameter never starts at zero.
                            double span = (yVals is null || yVals.Length == 0) ? 0.0 : yVals.Max() - yVals.Min();
                            startValueRules.Add(span > 1e-12 ? span : 1.0);   // fallback 1.0
                            break;
                        }

                    case RegressionStartValueRules.HalfYSpan:
                        {
                            double span = (yVals is null || yVals.Length == 0) ? 0.0 : yVals.Max() - yVals.Min();
                            startValueRules.Add(span > 1e-12 ? span / 2.0 : 1.0);
                            break;
                        }

                    case RegressionStartValueRules.PeakWidthQuarterXSpan:
                        {
                            // Starts a width at a quarter of the x range; example x from 0 to 20
                            // gives 5.
                            double span = (xVals is null || xVals.Length == 0) ? 0.0 : xVals.Max() - xVals.Min();
                            startValueRules.Add(span > 1e-12 ? span / 4.0 : 1.0);
                            break;
                        }

                    case RegressionStartValueRules.MidFraction:
                        {
                            startValueRules.Add(0.5);
                            break;
                        }

                    case RegressionStartValueRules.MidPercent:
                        {
                            startValueRules.Add(50.0);
                            break;
                        }

                    default:
                        {
                            startValueRules.Add(1.0);
                            break;
                        }
                }
            }

            //  Additionally, if the user entered manual start values, 
            // they will be used instead of calculated ones
            int startValuesCount = Math.Min(parameterStartValues.Count(), startValueRules.Count);
            // Overrides apply by position: entry i replaces result i only when it is non-null and
            // UseManualStartValue is set. Surplus entries on either side are ignored.
            // parameterStartValues must not be null, because Count() is called on it.
            for (int i = 0; i < startValuesCount; i++)
            {
                if (parameterStartValues[i] != null && parameterStartValues[i].UseManualStartValue)
                {
                    startValueRules[i] = parameterStartValues[i].ManualValue;
                }
            }

            return startValueRules.ToArray();
        }

        /// <summary>
        /// Builds one 0/1 indicator column per distinct group, then transposes it to one row per
        /// observation. Example: groups [a,b,a] give rows [1,0], [0,1], [1,0].
        /// </summary>
        public static double[][] GetDummyMatrix(string[] groups)
        {
            var uniqueGroups = groups.Distinct().ToList();
            var ncols = uniqueGroups.Count;

            var dummyMatrix = new List<List<double>>();

            foreach (var group in uniqueGroups)
            {
                var dummyColumn = new List<double>();
                foreach (var item in groups)
                {
                    if (group == item)
                    {
                        dummyColumn.Add(1.0);
                    }
                    else
                    {
                        dummyColumn.Add(0.0);
                    }
                }
                dummyMatrix.Add(dummyColumn);
            }

            // With no groups the transpose receives an empty array and returns it unchanged.
            return TransposeJagged(dummyMatrix.Select(inner => inner.ToArray()).ToArray());
        }

        /// <summary>
        /// Row i becomes [x_i, d0 … dk−1]. This matches the variable layout after the parameters in
        /// GetGlobalLeastSquaresModel: the input, then group0 to group(k−1). xVals needs at least
        /// as many entries as groups.
        /// </summary>
        public static double[][] GetInputMatrixForGlobal(double[] xVals, string[] groups)
        {
            var dummyMatrix = RegressionUtils.GetDummyMatrix(groups);
            for (int i = 0; i < dummyMatrix.Length; i++)
            {
                var arr = dummyMatrix[i];
                var newArr = new double[arr.Length + 1];
                newArr[0] = xVals[i];
                Array.Copy(arr, 0, newArr, 1, arr.Length);
                dummyMatrix[i] = newArr;
            }

            return dummyMatrix;
        }

        /// <summary>
        /// Rewrites each non-shared parameter p into "(p0 * group0 + p1 * group1 + …)". Exactly one
        /// indicator is 1 in each row, so each observation sees only its own group's copy. Shared
        /// names stay untouched. The fitted names and their start values are appended in the same
        /// order, so coefficient j matches name j.
        /// </summary>
        public static NonlinearLeastSquares GetGlobalLeastSquaresModel(
            string functionExpression, 
            string[] parameterNames,
            double[] xVals, 
            double[] yVals, 
            string[] groups, 
            List<RegressionStartValueRules> rules, 
            System.Collections.ObjectModel.ObservableCollection<Dortetro.Analysis.Regression.FunctionFamilies.ParameterStartValue> parameterStartValues, 
            int parameterOfInterestId = 0,
            string inputName = "x",
            IReadOnlyCollection<string>? sharedParameterNames = null,
            List<string>? fittedNamesSink = null)
        {
            // The rewrite introduces identifiers group0, group1 and so on, one per distinct group.
            string dummyVariable = "group";
            // Both this list and GetDummyMatrix apply Distinct to the same groups array, so
            // indicator column j and groupj refer to the same group.
            var uniqueGroups = groups.Distinct().ToList();
            var ncols = uniqueGroups.Count;

            // Set of names the caller flagged as shared across all groups. Without a selection the parameter
            // of interest alone is shared and every other parameter is fitted per group.
            string poiName = parameterNames[parameterOfInterestId];
            var sharedSet = sharedParameterNames != null && sharedParameterNames.Count > 0
                ? new HashSet<string>(sharedParameterNames, StringComparer.Ordinal)
                : new HashSet<string>(new[] { poiName }, StringComparer.Ordinal);

            // Splits the data by group so start values can be computed per-group and pooled for shared parameters.
            var xByGroup = new Dictionary<string, (List<double> xs, List<double> ys)>();
            // xVals, yVals and groups are parallel arrays, walked up to the length of xVals.
            for (int i = 0; i < xVals.Length; i++)
            {
                var g = groups[i];
                if (!xByGroup.TryGetValue(g, out var bucket))
                {
                    bucket = (new List<double>(), new List<double>());
                    xByGroup[g] = bucket;
                }
                bucket.xs.Add(xVals[i]);
                bucket.ys.Add(yVals[i]);
            }
            List<string> newParameterNames = new List<string>();

            var functionExpressionCopy = functionExpression;
            var newStartValues = new List<double>();

            foreach (var name in parameterNames)
            {
                if (sharedSet.Contains(name))
                {
                    // Shared across all groups: one parameter for this name joins the fit as-is (no dummy splice,
                    // no suffix). It gets one start value, its rule evaluated over the pooled data.
                    newParameterNames.Add(name);
                    // rules runs parallel to parameterNames. OnlyFor narrows the manual values to
                    // this name, so its manual value, if any, sits at index 0 next to the single
                    // rule.
                    var singleRule = new List<RegressionStartValueRules>() { rules[Array.IndexOf(parameterNames, name)] };
                    newStartValues.AddRange(GetStartValues2D(xVals, yVals, singleRule, OnlyFor(name, parameterStartValues)).ToList());
                    continue;
                }

                // The lookarounds match the name only as a whole identifier. For example, "k" is
                // not replaced inside "k2" or "peak".
                var identifierRegex = "(?<![a-zA-Z0-9_])" + name + "(?![a-zA-Z0-9_])";
                StringBuilder newName;
                string newNameExpression;
                newName = new StringBuilder(2 + ncols * 24);
                newName.Append('(');
                for (int j = 0; j < ncols; j++)
                {
                    // A parameter marked constant per group is pinned to that group's value instead of being fitted.
                    double? pinned = PinnedValueFor(name, uniqueGroups[j], parameterStartValues);
                    // Example: parameter p, groups A and B, with B pinned at −1.5, gives "(p0 *
                    // group0 + (-1.5) * group1)", and only p0 is fitted.
                    string groupTerm = pinned.HasValue
                        ? ConstantLiteral(pinned.GetValueOrDefault()) + " * " + dummyVariable + j
                        : name + j + " * " + dummyVariable + j;
                    if (j > 0) newName.Append(" + ").Append(groupTerm);
                    else newName.Append(groupTerm);

                    if (!pinned.HasValue)
                    {
                        // The suffix is the group's position rather than a count of fitted copies,
                        // so pinned groups leave gaps, such as p0 and p2 without p1.
                        newParameterNames.Add(name + j);
                        // Each group's own parameter gets a start value computed from that group's data only.
                        var startValueRule = new List<RegressionStartValueRules>() { rules[Array.IndexOf(parameterNames, name)] };
                        newStartValues.AddRange(GetStartValues2D(xByGroup[uniqueGroups[j]].xs.ToArray(), xByGroup[uniqueGroups[j]].ys.ToArray(), startValueRule, OnlyFor(name, parameterStartValues)).ToList());
                    }
                }
                newName.Append(')');
                newNameExpression = newName.ToString();

                // Replacements run in parameterNames order over the progressively rewritten
                // formula.
                functionExpressionCopy = Regex.Replace(functionExpressionCopy, identifierRegex, newNameExpression);
            }

            var (term, varDict) = MathExpressionParser.ParseExpression(functionExpressionCopy);

            var variableList = new List<Variable>();
            foreach (var name in newParameterNames)
            {
                // Each fitted name must occur in the rewritten formula to be found in varDict.
                variableList.Add(varDict[name]);
            }
            variableList.Add(varDict[inputName]);

            // The final layout is fitted parameters, then the input, then group0 to group(k−1),
            // matching the rows from GetInputMatrixForGlobal.
            var groupsList = Enumerable.Range(0, uniqueGroups.Count()).Select(n => dummyVariable + n).ToList();
            foreach (var groupName in groupsList)
            {
                variableList.Add(varDict[groupName]);
            }

            var compiled = term.Compile(variableList.ToArray());

            var model = new NonlinearLeastSquares()
            {
                NumberOfParameters = newParameterNames.Count,
                StartValues = newStartValues.ToArray(),
                Function = (w, x) =>
                {
                    var allArgs = new double[variableList.Count];

                    for (int j = 0; j < newParameterNames.Count; j++)
                    {
                        allArgs[j] = w[j];
                    }

                    // A row from GetInputMatrixForGlobal holds 1 + k values, which exactly fill
                    // the slots after the parameters.
                    for (int j = newParameterNames.Count; j < newParameterNames.Count + x.Length; j++)
                    {
                        allArgs[j] = x[j - newParameterNames.Count];
                    }

                    return compiled.Evaluate(allArgs);
                }
                ,
                Gradient = (w, x, r) =>
                {
                    var allArgs = new double[variableList.Count];

                    for (int j = 0; j < newParameterNames.Count; j++)
                    {
                        allArgs[j] = w[j];
                    }

                    for (int j = newParameterNames.Count; j < variableList.Count; j++)
                    {
                        allArgs[j] = x[j - newParameterNames.Count];
                    }

                    // Only the partials for the fitted parameters are read; those for x and the
                    // indicators are ignored.
                    var (grads, _) = compiled.Differentiate(allArgs);

                    for (int j = 0; j < newParameterNames.Count; j++)
                    {
                        var g = grads[j];
                        // NaN or infinite partials become 0, as in the single-curve model.
                        r[j] = double.IsFinite(g) ? g : 0.0;
                    }
                },
                MaxIterations = 100500,
                Tolerance = 1e-12
            };

            // The sink receives the fitted names in coefficient order, so a caller can map results
            // back to names.
            fittedNamesSink?.AddRange(newParameterNames);
            return model;

            // Returns a new collection holding at most the first entry whose ParameterName matches
            // ordinally. It is empty when all is null or nothing matches.
            System.Collections.ObjectModel.ObservableCollection<ParameterStartValue> OnlyFor(string parameterName, System.Collections.ObjectModel.ObservableCollection<ParameterStartValue> all)
            {
                var result = new System.Collections.ObjectModel.ObservableCollection<ParameterStartValue>();
                if (all == null) return result;
                var match = all.FirstOrDefault(es => string.Equals(es?.ParameterName, parameterName, StringComparison.Ordinal));
                if (match is not null) result.Add(match);
                return result;
            }

            // Returns null, meaning the group is fitted, unless the matching entry is flagged
            // IsConstantPerGroup and has a value for this group name.
            double? PinnedValueFor(string parameterName, string groupName, System.Collections.ObjectModel.ObservableCollection<ParameterStartValue> all)
            {
                if (all == null) return null;
                var match = all.FirstOrDefault(ex => string.Equals(ex?.ParameterName, parameterName, StringComparison.Ordinal));
                if (match is null || !match.IsConstantPerGroup) return null;
                return match.PerGroupValues.TryGetValue(groupName, out var value) ? value : null;
            }

            // Writes a value without exponent notation, trying round-trip, then G17, then 15 fixed
            // decimals with trailing zeros trimmed. Example: 1e20 gives "100000000000000000000",
            // and 1e-20 gives "0.000000000000000", which trims to "0". Negative values are wrapped
            // in parentheses so they stay one factor of the product.
            string ConstantLiteral(double value)
            {
                string text = value.ToString("R", CultureInfo.InvariantCulture);
                if (text.Contains('E') || text.Contains('e'))
                {
                    text = value.ToString("G17", CultureInfo.InvariantCulture);
                    if (text.Contains('E') || text.Contains('e'))
                        text = value.ToString("F15", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
                }
                return value < 0 ? "(" + text + ")" : text;
            }
        }

        /// <summary>
        /// Builds the global model, builds the matching input rows and fits them with Learn against
        /// yVals. The input name is always "x" here. Coefficients come back in the order written to
        /// fittedNamesSink.
        /// </summary>
        public static NonlinearRegression GetGlobalRegressionModel(
            string functionExpression,
            string[] parameterNames,
            double[] xVals,
            double[] yVals,
            string[] groups,
            List<RegressionStartValueRules> rules,
            System.Collections.ObjectModel.ObservableCollection<Dortetro.Analysis.Regression.FunctionFamilies.ParameterStartValue> parameterStartValues,
            int parameterOfInterestId = 0,
            IReadOnlyCollection<string>? sharedParameterNames = null,
            List<string>? fittedNamesSink = null)
        {
            var nlls = GetGlobalLeastSquaresModel(
                functionExpression, parameterNames, xVals, yVals, groups, rules,
                parameterStartValues, parameterOfInterestId, "x", sharedParameterNames, fittedNamesSink);
            var dummyMatrix = GetInputMatrixForGlobal(xVals, groups);

            return nlls.Learn(dummyMatrix, yVals);
        }

        /// <summary>
        /// Returns the index of the first smallest value, or −1 for null or empty input. A NaN is
        /// never picked past index 0, because comparisons with NaN are false.
        /// </summary>
        private static int ArgMin(double[] values)
        {
            if (values is null || values.Length == 0) return -1;
            int idx = 0;
            for (int i = 1; i < values.Length; i++)
                if (values[i] < values[idx]) idx = i;
            return idx;
        }

        /// <summary>
        /// Mirrors ArgMin: the first largest value, or −1 for null or empty input.
        /// </summary>
        private static int ArgMax(double[] values)
        {
            if (values is null || values.Length == 0) return -1;
            int idx = 0;
            for (int i = 1; i < values.Length; i++)
                if (values[i] > values[idx]) idx = i;
            return idx;
        }

        /// <summary>
        /// Start value for the x on one side of the dominant interior y-extremum where y crosses half-way
        /// between that side's endpoint and the extremum. The crossing is interpolated linearly (in log-x when
        /// both bracketing x are positive). When that side never crosses, falls back to the geometric mean of
        /// the endpoint x and the extremum x (the arithmetic mean if either is not positive); without an
        /// interior extremum the median x is returned.
        /// </summary>
        private static double StartValueXAtHalfYBySide(double[] xVals, double[] yVals, bool leftSide)
        {
            // At least three points are needed for an interior point to exist.
            if (xVals is null || yVals is null || xVals.Length < 3) return 1.0;

            int n = xVals.Length;
            // Indices are sorted by x, and OrderBy is stable, so equal x keep their input order.
            // yVals must be at least as long as xVals.
            var ascX = Enumerable.Range(0, n).OrderBy(i => xVals[i]).ToArray();
            var asX = ascX.Select(i => xVals[i]).ToArray();
            var asY = ascX.Select(i => yVals[i]).ToArray();

            int yMaxIdx = ArgMax(asY);
            int yMinIdx = ArgMin(asY);
            // Interior means neither first nor last in x order. If neither extreme is interior,
            // the median x is returned.
            bool yMaxInterior = yMaxIdx > 0 && yMaxIdx < n - 1;
            bool yMinInterior = yMinIdx > 0 && yMinIdx < n - 1;

            int extIdx;
            if (yMaxInterior && !yMinInterior) extIdx = yMaxIdx;
            else if (yMinInterior && !yMaxInterior) extIdx = yMinIdx;
            else if (yMaxInterior && yMinInterior)
            {
                // Both interior: keep the one farther from the ends (the maximum on a tie).
                int centreDistMax = Math.Min(yMaxIdx, n - 1 - yMaxIdx), centreDistMin = Math.Min(yMinIdx, n - 1 - yMinIdx);
                extIdx = centreDistMax >= centreDistMin ? yMaxIdx : yMinIdx;
            }
            else return ComputeMedian(asX);

            double extX = asX[extIdx];
            double extY = asY[extIdx];
            double halfY = ((leftSide ? asY[0] : asY[n - 1]) + extY) / 2.0;

            // The left side scans segments from the first point up to the extremum; the right side
            // scans from the extremum to the last point. The first crossing found is returned.
            int from = leftSide ? 0 : extIdx;
            int to = leftSide ? extIdx : n - 1;
            for (int i = from; i < to; i++)
            {
                double y0 = asY[i];
                double y1 = asY[i + 1];
                if ((y0 <= halfY && y1 >= halfY) || (y0 >= halfY && y1 <= halfY))
                {
                    // A flat segment lying on halfY returns its left x, which avoids dividing by
                    // zero.
                    if (Math.Abs(y1 - y0) < 1e-12) return asX[i];
                    double t = (halfY - y0) / (y1 - y0);
                    // Example: x=[1,2,3,4,5] and y=[0,2,10,4,0] put the extremum at x 3 with halfY
                    // 5. The segment from 2 to 3 gives t=0.375, and log interpolation yields about
                    // 2.33, where linear interpolation would give 2.375.
                    if (asX[i] > 0 && asX[i + 1] > 0)
                    {
                        double log0 = Math.Log10(asX[i]);
                        double log1 = Math.Log10(asX[i + 1]);
                        return Math.Pow(10, log0 + t * (log1 - log0));
                    }
                    return asX[i] + t * (asX[i + 1] - asX[i]);
                }
            }

            double endX = leftSide ? asX[0] : asX[n - 1];
            // Example: endpoint x 1 and extremum x 100 give 10. An endpoint of −2 with an extremum
            // of 4 gives the arithmetic mean, 1.
            if (!(endX > 0) || !(extX > 0)) return (endX + extX) / 2.0;
            return Math.Sqrt(endX * extX);
        }

        private static double ComputeMedian(double[] values)
        {
            // Sorts a copy so the caller's order is kept. Example: [3,1,2,10] sorts to [1,2,3,10],
            // giving a median of 2.5.
            if (values is null || values.Length == 0) return double.NaN;
            var copy = (double[])values.Clone();
            Array.Sort(copy);
            int mid = copy.Length / 2;
            return copy.Length % 2 != 0 ? copy[mid] : (copy[mid - 1] + copy[mid]) / 2.0;
        }

        private static double[][] TransposeJagged(double[][] matrix)
        {
            // The column count comes from the first row, so all rows must be the same length.
            if (matrix.Length == 0) return matrix;
            int rows = matrix.Length, cols = matrix[0].Length;
            var transposed = new double[cols][];
            for (int j = 0; j < cols; j++)
            {
                transposed[j] = new double[rows];
                for (int i = 0; i < rows; i++) transposed[j][i] = matrix[i][j];
            }
            return transposed;
        }
    }
}
