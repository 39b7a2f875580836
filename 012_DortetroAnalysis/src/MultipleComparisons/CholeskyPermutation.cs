/*
 * Rescales a covariance matrix and its integration bounds to unit variances, then builds a pivoted
 * lower-triangular Cholesky factor in place. Each step moves into position i the remaining
 * variable whose bounds, shifted by earlier conditional means, enclose the least standard normal
 * probability. Its rows, columns and bounds are swapped into place with the helpers below. That
 * variable's truncated-normal mean is stored in yFunc and shifts every later candidate, so the
 * steps must run strictly in order. The method returns the factor and the permuted, rescaled
 * bounds.
 */
using System.Collections.Generic;
using MathNet.Numerics.Distributions;
namespace Dortetro.Analysis.MultipleComparisons;

public static class CholeskyPermutation
{
    /// <summary>
    /// covar must be n by n, and low and high must have length n; the clones leave the caller's
    /// arrays unchanged.
    /// </summary>
    public static (double[,] CholeskyFactor, double[] From, double[] To) PerformPermutedCholesky(double[,] covar, double[] low, double[] high, double tol = 1e-10)
    {
        int n = covar.GetLength(0);

        double[,] C = (double[,])covar.Clone();
        double[] cert = (double[])low.Clone();
        double[] dert = (double[])high.Clone();

        if (C.GetLength(0) != n || C.GetLength(1) != n) 
        {
            throw new ArgumentException("Expected a square symmetric array");
        }

        if (cert.Length != n || dert.Length != n) 
        {
            throw new ArgumentException("Expected integration boundaries the same dimensions as the covariance matrix");
        }

        double[] ds = new double[n];
        for(int i = 0; i < n; i ++)
        {
            // A zero or negative variance gets scale 1, which avoids division by zero.
            ds[i] = Math.Sqrt(Math.Max(C[i,i], 0));
            if(ds[i] == 0)
                ds[i] = 1;
        }

        for(int i = 0; i < n; i++)
        {
            // Bounds become standard units: variance 4 and low -2 give ds 2 and a bound of -1.
            cert[i] /= ds[i];
            dert[i] /= ds[i];
        }

        for(int i = 0;  i < n; i++)
        {
            for(int j = 0; j < n; j++)
                C[i,j] /= ds[i];
        }

        // After both passes, C[i,j] is covar[i,j]/(ds[i]*ds[j]).
        for(int i = 0; i < n; i++)
        {
            for(int j = 0; j < n; j++)
                C[i,j] /= ds[j];
        }

        double[] yFunc = new double[n];
        double cons = Math.Sqrt(2 * Math.PI); 

        for(int i = 0; i < n; i ++)
        {
            double epsilon = (i + 1) * tol;
            int j_star = i;
            double di_star = 0;
            double pmin = 1;
            double a_star = 0;
            double b_star = 0; 


            for(int j = i; j < n; j ++)
            {
                // C[j,j] is the variance j has left after earlier eliminations; candidates at or
                // below tol are skipped.
                if(C[j,j] > tol)
                {
                    double dj = Math.Sqrt(C[j, j]);
                    double c_jstar = 0;
                    if (j > 0) 
                    {
                        // Sum over the first 'i' elements (0 to i-1)
                        for (int k = 0; k < i; k++)
                        {
                            c_jstar += C[j, k] * yFunc[k];
                        }
                    }

                    // Now calculate a and b from the updated c_jstar
                    double a = (cert[j] - c_jstar) / dj;
                    double b = (dert[j] - c_jstar) / dj;
                    // Calculate the probability for the pivot selection
                    double p = Phi(b) - Phi(a);

                    // Starting pmin at 1 and using <= lets any eligible candidate win, with ties
                    // going to the later index; if no candidate is eligible, j_star stays i and
                    // di_star stays 0.
                    if (p <= pmin) 
                    {
                        di_star = dj;
                        pmin = p;
                        a_star = a;
                        b_star = b;
                        j_star = j;
                    }
                }
            }

            if(j_star > i)
            {
                // The pivot's own diagonal is carried by di_star, so only the old C[i,i] is moved
                // here; the three slice swaps reorder the lower-triangle entries to match the new
                // variable order.
                C[j_star, j_star] = C[i, i];
                SwapSlicesInRows(C, j_star, i, 0, i);
                SwapSlicesInColumns(C, j_star, i, j_star + 1, ArrayExtensions.Rows(C));
                SwapSlicesTranspo(C, j_star, i, i + 1, j_star );
                SwapValues(cert, i, j_star);
                SwapValues(dert, i, j_star);
            }

            if(di_star > epsilon)
            {
                C[i, i] = di_star;
                for(int k = i + 1; k < n; k++)
                    C[i, k] = 0;

                for(int j = i + 1; j < n; j ++)
                {   
                    // Column i is re-read after each division, so column[j] already holds the
                    // divided entry when row j is updated.
                    C[j, i] /= di_star;
                  
                    double[] column = ArrayExtensions.GetColumn(C, i);

                    var c = C[j,i];
                    for(int k = i + 1; k < j + 1; k ++)
                    {
                        C[j, k] -= c * column[k];
                    }
                }

                if(Math.Abs(pmin) > tol)
                {
                   // Truncated standard normal mean: a = 0 and b = +infinity give p = 0.5 and
                   // yFunc = 1/(sqrt(2*pi)*0.5), about 0.798.
                   yFunc[i] = (Math.Exp(- a_star * a_star / 2) - Math.Exp(- b_star * b_star / 2))/(cons*pmin);
                }
                else
                {
                    // when pmin approaches zero, find the limit of the above fraction using l'Hôpital's rule
                    yFunc[i] = (a_star + b_star)/2;
                    // For vanishing p the midpoint is used, except that a below -10 takes b, and
                    // otherwise b above 10 takes a.
                    if(a_star < -10)
                        yFunc[i] = b_star;
                    else if(b_star > 10)
                        yFunc[i] = a_star;
                }

                for(int j = 0; j < i + 1; j ++)
                {
                    // Dividing row i and its bounds by the pivot leaves a unit diagonal in the
                    // returned factor.
                    C[i, j] /= di_star;
                }
                cert[i] /= di_star;
                dert[i] /= di_star;
            }
            else
            {
                for(int j = i; j < n; j ++)
                {
                    // With no usable pivot, the column is zeroed and yFunc is the midpoint of the
                    // bounds.
                    C[j,i] = 0;
                }
                yFunc[i] = (cert[i] + dert[i])/2;
            }
        }

        return (C, cert, dert);
    }

    private static double Phi(double x)
    {
        return Normal.CDF(0, 1, x);
    }

    private static void SwapValues(double[] arr, int index1, int index2)
    {
        double tmp = arr[index1];
        arr[index1] = arr[index2];
        arr[index2] = tmp;
    }

    private static void SwapSlicesInRows(double[,] arr, int Row1, int Row2, int startId, int endId)
    {
        for (int i = startId; i < endId; i++)
        {
            double tmp = arr[Row1, i];
            arr[Row1, i] = arr[Row2, i];
            arr[Row2, i] = tmp;
        }
    }

    private static void SwapSlicesInColumns(double[,] arr, int Column1, int Column2, int startId, int endId)
    {
        for (int i = startId; i < endId; i++)
        {
            double tmp = arr[i, Column1];
            arr[i, Column1] = arr[i, Column2];
            arr[i, Column2] = tmp;
        }
    }

    /// <summary>
    /// Exchanges arr[Row, k] with arr[k, Column] for k in [startId, endId); both slices are copied
    /// first, so no value is overwritten before it is read.
    /// </summary>
    private static void SwapSlicesTranspo(double[,] arr, int Row, int Column, int startId, int endId)
    {
        List<double> list1 = new List<double>();
        for (int j = startId; j < endId; j++)
        {
            list1.Add(arr[Row, j]);
        }

        List<double> list2 = new List<double>();
        for (int i = startId; i < endId; i++)
        {
            list2.Add(arr[i, Column]);
        }

        for (int i = startId; i < endId; i++)
        {
            arr[Row, i] = list2[0];
            list2.RemoveAt(0);
            arr[i, Column] = list1[0];
            list1.RemoveAt(0);
        }
    }

}
