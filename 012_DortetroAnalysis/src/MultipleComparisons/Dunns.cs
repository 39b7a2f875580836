/*
 * Runs Dunn's rank test, comparing either each group with a control group or every pair, as
 * CompareToControlGroup selects. For each pair, TestStatistic ranks all groups' values together
 * and averages the ranks per group. It turns the difference of two average ranks into a
 * tie-corrected z value. PValue converts that to a two-sided normal p-value, which
 * BonferroniCorrectPValue multiplies by the number of comparisons. GroupIdDictionary supplies the
 * names and must contain every compared index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.MultipleComparisons
{
    public class DunnsResultEntry
    {
        public DunnsResultEntry()
        {
        }

        public string GroupName1 { get; set; }
        public string GroupName2 { get; set; }
        public double GroupId1 { get; set; }
        public double GroupId2 { get; set; }

        public double[] GroupArray1 { get; set; }
        public double[] GroupArray2 { get; set; }

        public double MeanRankDifference { get; set; }

        public double TestStatistic { get; set; }
        public double PValue { get; set; }

        public bool IsSignificantlyDifferent { get; set; }
    }

    public class DunnsTestParameter
    {
        public double alpha { get; set; } = 0.05;

        public double[][] GroupArrays { get; set; }

        public Dictionary<string, int> GroupIdDictionary { get; set; }
        /// <summary>
        /// This is an index into GroupArrays, and it is read only when CompareToControlGroup is
        /// true.
        /// </summary>
        public int ControlGroupId { get; set; }
        public bool CompareToControlGroup { get; set; }
    }

    public class DunnsTestResult
    {
        public DunnsTestResult()
        {
            DunnsResults = new List<DunnsResultEntry>();
        }

        public List<DunnsResultEntry> DunnsResults { get; set; }
    }

    public static class Dunns
    {
        public static DunnsTestResult PerformDunnsTest(DunnsTestParameter parameter)
        {
            if (parameter.CompareToControlGroup)
            {
                return DunnsTestWithControlGroup(parameter);
            }
            else
            {
                return DunnsTestCompareAllGroups(parameter);
            }
        }

        private static DunnsTestResult DunnsTestWithControlGroup(DunnsTestParameter parameter)
        {
            var result = new DunnsTestResult();

            for (int i = 0; i < parameter.GroupArrays.Length; i++)
            {
                if (i == parameter.ControlGroupId) continue; //if both ids are same no point in comparison

                DunnsResultEntry resultEntry = new DunnsResultEntry();

                // First throws InvalidOperationException when no name maps to the index; if
                // several names share one index, the first in enumeration order is used.
                resultEntry.GroupName1 = parameter.GroupIdDictionary.First(d => d.Value == parameter.ControlGroupId).Key;
                resultEntry.GroupName2 = parameter.GroupIdDictionary.First(d => d.Value == i).Key;

                // This is only an output slot: TestStatistic overwrites it with the signed
                // difference of average ranks, control minus group i.
                double sumOfTies = -1;
                var testStatistic = TestStatistic(parameter.GroupArrays, parameter.ControlGroupId, i, ref sumOfTies);
                var pValue = PValue(testStatistic);
                // Bonferroni over k − 1 comparisons; for example, 4 groups turn p = 0.02 into
                // 0.06.
                pValue = BonferroniCorrectPValue(pValue, (parameter.GroupArrays.Length - 1));

                resultEntry.PValue = pValue;
                resultEntry.TestStatistic = testStatistic;
                resultEntry.MeanRankDifference = sumOfTies;
                // A p-value exactly equal to alpha counts as significant.
                resultEntry.IsSignificantlyDifferent = pValue <= parameter.alpha ? true : false;

                resultEntry.GroupId1 = parameter.ControlGroupId;
                resultEntry.GroupId2 = i;

                // The arrays are fetched back through the dictionary by name, which gives the same
                // index as GroupId1 and GroupId2 when each index has a single name.
                resultEntry.GroupArray1 = parameter.GroupArrays[parameter.GroupIdDictionary[resultEntry.GroupName1]];
                resultEntry.GroupArray2 = parameter.GroupArrays[parameter.GroupIdDictionary[resultEntry.GroupName2]];

                result.DunnsResults.Add(resultEntry);
            }

            return result;
        }

        private static DunnsTestResult DunnsTestCompareAllGroups(DunnsTestParameter parameter)
        {
            var result = new DunnsTestResult();

            for (int i = 0; i < parameter.GroupArrays.Length - 1; i++)
            {
                for (int j = i + 1; j < parameter.GroupArrays.Length; j++)
                {
                    DunnsResultEntry resultEntry = new DunnsResultEntry();

                    resultEntry.GroupName1 = parameter.GroupIdDictionary.First(d => d.Value == i).Key;
                    resultEntry.GroupName2 = parameter.GroupIdDictionary.First(d => d.Value == j).Key;

                    double sumOfTies = -1;
                    var testStatistic = TestStatistic(parameter.GroupArrays, i, j, ref sumOfTies);
                    var pValue = PValue(testStatistic);
                    // All pairs give k(k − 1)/2 comparisons; for example, 4 groups give 6, so p =
                    // 0.01 becomes 0.06.
                    pValue = BonferroniCorrectPValue(pValue, (parameter.GroupArrays.Length * (parameter.GroupArrays.Length - 1) / 2));


                    resultEntry.PValue = pValue;
                    resultEntry.TestStatistic = testStatistic;
                    resultEntry.MeanRankDifference = sumOfTies;
                    resultEntry.IsSignificantlyDifferent = pValue <= parameter.alpha ? true : false;

                    resultEntry.GroupId1 = i;
                    resultEntry.GroupId2 = j;

                    resultEntry.GroupArray1 = parameter.GroupArrays[parameter.GroupIdDictionary[resultEntry.GroupName1]];
                    resultEntry.GroupArray2 = parameter.GroupArrays[parameter.GroupIdDictionary[resultEntry.GroupName2]];

                    result.DunnsResults.Add(resultEntry);
                }
            }
            return result;
        }

        public static double BonferroniCorrectPValue(double p, double numberOfComparisons)
        {
            // The product is capped at 1; for example, 0.4 × 3 = 1.2 becomes 1.
            double correctedP = p * numberOfComparisons;
            if (correctedP > 1)
            {
                correctedP = 1;
            }
            return correctedP;
        }

        public static double PValue(double testStatistic)
        {
            var normalDistribution = new Normal(0, 1);
            // testStatistic arrives as an absolute value, so this is twice the upper tail and lies
            // in [0, 1]; z = 1.96 gives about 0.05.
            var leftTails = 1 - normalDistribution.CumulativeDistribution(testStatistic);
            return 2 * leftTails;
        }

        public static double TestStatistic(double[][] array, int id1, int id2, ref double meanRankDifference)
        {
            double correctionFactor = 0;
            //convert to a list list
            List<List<double>> listList = new List<List<double>>();
            // Ranks are recomputed over all groups for each pair, so every comparison uses the
            // pooled ranking of the full data set.
            for (int i = 0; i < array.Length; i++)
            {
                listList.Add(array[i].ToList());
            }

            // correctionFactor starts at 0 here and collects Σ(t³ − t) over all tie groups.
            List<double> ranksSumList = GetRankSum(listList, ref correctionFactor);
            double difference = ranksSumList[id1] - ranksSumList[id2];
            double sampleSize1 = array[id1].Count();
            double sampleSize2 = array[id2].Count();
            double n = 0;
            foreach (var sample in listList)
            {
                n += sample.Count;
            }

            meanRankDifference = difference;
            // Example: 6 untied values in two groups of 3 give sqrt(3.5 · 2/3) ≈ 1.528, so a rank
            // difference of 3 gives z ≈ 1.96.
            double denominator = Math.Sqrt((n * (n + 1) / 12 - correctionFactor / (12 * (n - 1))) * (1 / sampleSize1 + 1 / sampleSize2));
            return (Math.Abs(difference / denominator));
        }

        private static List<double> GetRankSum(List<List<double>> groups, ref double correctionFactor)
        {
            // Values are pooled in group order, so allRanks follows that same order.
            List<double> allValues = groups.SelectMany(g => g).ToList();
            List<double> allRanks = CalculateRanks(allValues, ref correctionFactor).ToList();
            List<double> avgRanks = new List<double>();

            for (int j = 0; j < groups.Count; j++)
            {
                List<double> group = groups[j];
                List<double> currentGroupRanks = new List<double>();

                //now find the ranks that the group values belong to (by its index)
                foreach (double val in group)
                {
                    // IndexOf finds the first equal value anywhere in the pooled list. That is
                    // enough because equal values all share one average rank.
                    int indexAll = allValues.IndexOf(val);
                    currentGroupRanks.Add(allRanks[indexAll]);
                }

                double groupLength = group.Count;
                double sumCurrentGroupRanks = currentGroupRanks.Sum();

                // Stores the group's average rank; an empty group gives 0/0 = NaN.
                avgRanks.Add(sumCurrentGroupRanks / groupLength);
            }
            return avgRanks;
        }

        private static List<double> CalculateRanks(List<double> data, ref double correctionFactor)
        {
            // Sort data and store original indices
            List<(double value, int index)> sortedData = data.Select((value, index) => (value, index))
                                            .OrderBy(x => x.value)
                                            .ToList();

            // Initialize ranks list
            List<double> ranks = new(new double[data.Count]);

            // Assign ranks considering ties
            for (int i = 0; i < sortedData.Count; i++)
            {
                // Find all tied values
                var tiedValues = sortedData.Where(x => x.value == sortedData[i].value).ToList();

                // Calculate average rank for tied values
                double averageRank = 0;
                // For t ties starting at sorted position i, this averages ranks i+1 … i+t. For
                // example, [5, 3, 5, 7] sorts to 3, 5, 5, 7, and the two 5s at i = 1 get (2 + 3)/2
                // = 2.5.
                for (int j = 1; j <= tiedValues.Count; j++)
                {
                    averageRank += i + j;
                }
                double averageIndex = averageRank / tiedValues.Count;

                // Assign average rank to all tied values
                foreach (var indexValue in tiedValues)
                {
                    ranks[indexValue.index] = averageIndex;
                }
                // Each distinct value adds t³ − t: 0 when untied and 6 for a pair. The index then
                // jumps past the ties so each value is counted once.
                correctionFactor += (Math.Pow(tiedValues.Count(), 3) - tiedValues.Count());

                // Move index to the next unique value
                i += tiedValues.Count - 1;
            }

            return ranks;
        }
    }
}
