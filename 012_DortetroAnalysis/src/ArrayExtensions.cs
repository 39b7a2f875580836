/*
 * Extension helpers for jagged and rectangular double arrays: column extraction, shape queries,
 * dot products, transposes, index gathering, subtraction, median, transpose-times-matrix products,
 * scalar scaling and inversion through MathNet.Numerics. Jagged-array methods accept ragged rows
 * by reading missing cells as 0.0, while rectangular methods index directly. Each method returns a
 * new array instead of changing its inputs.
 */
namespace Dortetro.Analysis;

internal static class ArrayExtensions
{
    // --- Row/Column access ---
    public static double[] GetColumn(this double[][] matrix, int columnIndex)
    {
        // A row shorter than columnIndex+1 gives 0.0 instead of throwing; e.g. rows [1,2] and [3]
        // with column 1 give [2, 0].
        var result = new double[matrix.Length];
        for (int i = 0; i < matrix.Length; i++)
        {
            result[i] = columnIndex < matrix[i].Length ? matrix[i][columnIndex] : 0.0;
        }
        return result;
    }

    public static double[] GetColumn(this double[,] matrix, int columnIndex)
    {
        int rows = matrix.GetLength(0);
        var result = new double[rows];
        for (int i = 0; i < rows; i++)
        {
            result[i] = matrix[i, columnIndex];
        }
        return result;
    }

    public static int Rows(this double[,] matrix) => matrix.GetLength(0);

    public static int Columns(this double[,] matrix) => matrix.GetLength(1);

    public static int Rows(this double[][] matrix) => matrix.Length;

    // --- Vector operations ---
    public static double Dot(this double[] a, double[] b)
    {
        double sum = 0;
        // Only the overlapping prefix counts, so [1,2,3]·[4,5] = 1·4 + 2·5 = 14.
        int len = Math.Min(a.Length, b.Length);
        for (int i = 0; i < len; i++)
        {
            sum += a[i] * b[i];
        }
        return sum;
    }

    /// <summary>
    /// Row vector times matrix: result[j] is the sum over i of vector[i]·matrix[i, j]. i stops at
    /// the shorter of the vector length and the row count, so extra entries on either side are
    /// ignored.
    /// </summary>
    public static double[] Dot(this double[] vector, double[,] matrix)
    {
        int rows = matrix.GetLength(0);
        int cols = matrix.GetLength(1);
        var result = new double[cols];
        for (int j = 0; j < cols; j++)
        {
            double sum = 0;
            for (int i = 0; i < Math.Min(vector.Length, rows); i++)
            {
                sum += vector[i] * matrix[i, j];
            }
            result[j] = sum;
        }
        return result;
    }

    // --- Transpose ---
    public static double[][] Transpose(this double[][] matrix)
    {
        if (matrix.Length == 0) return [];
        int rows = matrix.Length;
        // The first row sets the output width: cells past the end of a shorter row become 0.0, and
        // entries of rows longer than row 0 are dropped.
        int cols = matrix[0].Length;
        var result = new double[cols][];
        for (int j = 0; j < cols; j++)
        {
            result[j] = new double[rows];
            for (int i = 0; i < rows; i++)
            {
                result[j][i] = j < matrix[i].Length ? matrix[i][j] : 0.0;
            }
        }
        return result;
    }

    // --- Indexing ---
    public static T[] Get<T>(this T[] array, int[] indices)
    {
        // Gathers elements in the order given by indices; a repeated index repeats the element.
        var result = new T[indices.Length];
        for (int i = 0; i < indices.Length; i++)
        {
            result[i] = array[indices[i]];
        }
        return result;
    }

    public static int[] Find<T>(this T[] array, Func<T, bool> predicate)
    {
        // Returns matching positions in ascending order, so array.Get(array.Find(p)) yields the
        // matching elements.
        return array.Select((val, idx) => (val, idx)).Where(x => predicate(x.val)).Select(x => x.idx).ToArray();
    }

    // --- Element-wise operations ---
    public static double[] Subtract(this double[] a, double[] b)
    {
        // The result has the shorter input's length; trailing elements of the longer array are
        // dropped.
        int len = Math.Min(a.Length, b.Length);
        var result = new double[len];
        for (int i = 0; i < len; i++)
        {
            result[i] = a[i] - b[i];
        }
        return result;
    }

    public static double[] Subtract(this double[] a, double scalar)
    {
        var result = new double[a.Length];
        for (int i = 0; i < a.Length; i++)
        {
            result[i] = a[i] - scalar;
        }
        return result;
    }

    public static double Median(this double[] data)
    {
        if (data == null || data.Length == 0)
            throw new ArgumentException("Array must not be null or empty.", nameof(data));

        // Sorting a copy leaves the caller's array in its original order.
        double[] sorted = (double[])data.Clone();
        Array.Sort(sorted);
        int n = sorted.Length;
        int mid = n / 2;

        // Odd length? Return middle value; even? Return average of two middle values
        return n % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    /// <summary>
    /// Computes matrixᵀ·other without building the transpose: result[i, j] is the sum over k of
    /// matrix[k, i]·other[k, j]. Both inputs therefore share the row count, and the result is cols
    /// × otherCols.
    /// </summary>
    public static double[,] TransposeAndDot(this double[,] matrix, double[,] other)
    {
        int rows = matrix.GetLength(0);
        int cols = matrix.GetLength(1);
        int otherCols = other.GetLength(1);
        var result = new double[cols, otherCols];
        for (int i = 0; i < cols; i++)
        {
            for (int j = 0; j < otherCols; j++)
            {
                double sum = 0;
                for (int k = 0; k < rows; k++)
                {
                    sum += matrix[k, i] * other[k, j];
                }
                result[i, j] = sum;
            }
        }
        return result;
    }

    public static double[,] Inverse(this double[,] matrix)
    {
        int rows = matrix.GetLength(0);
        int cols = matrix.GetLength(1);
        // Copies into a MathNet dense matrix, inverts it there, then copies the inverse back into
        // a new rectangular array.
        var mat = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(rows, cols, (i, j) => matrix[i, j]);
        var inv = mat.Inverse();
        var result = new double[rows, cols];
        for (int i = 0; i < rows; i++)
            for (int j = 0; j < cols; j++)
                result[i, j] = inv[i, j];
        return result;
    }

    public static double[,] Multiply(this double[,] matrix, double scalar)
    {
        int rows = matrix.GetLength(0);
        int cols = matrix.GetLength(1);
        var result = new double[rows, cols];
        for (int i = 0; i < rows; i++)
            for (int j = 0; j < cols; j++)
                result[i, j] = matrix[i, j] * scalar;
        return result;
    }
}
