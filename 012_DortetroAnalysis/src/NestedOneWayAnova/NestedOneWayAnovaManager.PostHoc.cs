/*
 * Runs the extra post-hoc comparisons requested for a nested one-way ANOVA on its single grouping
 * factor. ComputeGenericPostHoc pools the values by group, then runs each distinct requested test
 * from the registry. Each test gets the cluster mean square and cluster degrees of freedom already
 * stored in the result, so those must be filled before this runs. Tables are stored in
 * result.PostHocResults under their keys, and a test that throws is logged and skipped.
 */
using MathNet.Numerics.Distributions;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using Dortetro.Analysis.MultipleComparisons;
using Dortetro.Analysis.OneWayAnova;
using Dortetro.Analysis.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.NestedOneWayAnova
{
	public partial class NestedOneWayAnovaManager
	{
		static readonly ILogger<NestedOneWayAnovaManager> _logger = LogHost.For<NestedOneWayAnovaManager>();

		private static void ComputeGenericPostHoc(NestedOneWayAnovaParameter parameter, NestedOneWayAnovaResult result)
		{
			if (parameter.ExtraPostHoc == null || parameter.ExtraPostHoc.Count == 0)
				return;
			if (parameter.GroupColumn == null || parameter.DataColumns == null)
				return;
			if (parameter.DataColumns.Count == 0)
				return;

			var cellGroups = CollapseCellsByGroup(parameter);
			if (cellGroups.Count < 2)
				return;

			// The cluster mean square is the error term, so groups are compared against variation
			// between clusters, not between single values.
			double mse = result.MSClusters; // nested MSE_cluster
			int residualDf = result.DfClusters;

			foreach (var key in parameter.ExtraPostHoc.Distinct())
			{
				var test = PostHocRegistry.GetById(key.TestId);
				if (test == null || !test.SupportsEffect(1, key.Effect))
					continue;
				// Only an effect on factor index 0 alone is accepted.
				if (key.Effect.FactorIndices.Count != 1 || key.Effect.FactorIndices[0] != 0)
					continue;
				// Parametric tests need a finite positive error term and at least 2 df, while
				// non-parametric ones run anyway.
				if (!test.IsNonParametric && (double.IsNaN(mse) || mse <= 0 || residualDf < 2))
					continue;

				var input = new PostHocInput
				{
					CellGroups = cellGroups,
					PooledMSE = mse,
					ResidualDf = residualDf,
					Alpha = parameter.Alpha,
					ControlLabel = null
				};

				try
				{
					var table = test.Compute(input);
					result.PostHocResults[key] = new PostHocTable
					{
						TestId = table.TestId,
						Effect = key.Effect,
						Rows = table.Rows
					};
				}
				catch (Exception ex)
				{
					// No entry is written for this key, and the remaining keys still run.
					_logger.LogDebug(ex, "NestedOneWayAnova post-hoc {Key} failed", key);
				}
			}
		}

		/// <summary>
		/// Pool the stored DataColumns values back into one array per group, skipping NaN
		/// values. The nested data layout flattens all clusters into column 0; this
		/// re-derives the per-group grouping via
		/// <see cref="NestedOneWayAnovaParameter.GroupColumn"/>.
		/// </summary>
		private static Dictionary<string, double[]> CollapseCellsByGroup(NestedOneWayAnovaParameter parameter)
		{
			var dataCol = parameter.DataColumns[0];
			var groups = parameter.GroupColumn;
			int n = Math.Min(dataCol.Count, groups.Count);
			var byGroup = new Dictionary<string, List<double>>(StringComparer.Ordinal);
			// For example, labels A, A, B with values 1, NaN, 2 give A=[1] and B=[2]. A group
			// whose values are all NaN still appears with an empty array and counts toward the
			// two-group minimum.
			for (int i = 0; i < n; i++)
			{
				string g = groups[i] ?? "";
				if (!byGroup.TryGetValue(g, out var list))
					byGroup[g] = list = new List<double>();
				if (!double.IsNaN(dataCol[i]))
					list.Add(dataCol[i]);
			}
			return byGroup.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray(), StringComparer.Ordinal);
		}
	}
}
