using System;
using System.Globalization;

namespace ObtaRen.Core.Transforms
{
    /// <summary>
    /// Response-transformation strategy (INPUT Registry §17.26): the same expression is used both for the
    /// fit (<see cref="Forward"/>) and the back-transformation for reporting (<see cref="Inverse"/> and its
    /// Excel formula).
    /// </summary>
    /// <remarks>
    /// <c>Box-Cox</c> uses \(y(\lambda)=(y^{\lambda}-1)/\lambda\) for \(\lambda\ne 0\) and \(\ln y\) for \(\lambda= 0\).
    /// </remarks>
    public abstract class ResponseTransform
    {
        /// <summary>Display-/audit label (e.g. <c>None</c>, <c>Log</c>, <c>BoxCox(λ=0)</c>).</summary>
        public abstract string Name { get; }

        /// <summary>
        /// The fixed transforms are shared singletons with no state. BoxCox creates a new instance
        /// for each λ.
        /// </summary>
        public static ResponseTransform None { get; } = new NoneTransform();

        public static ResponseTransform Log { get; } = new LogTransform();

        public static ResponseTransform Sqrt { get; } = new SqrtTransform();

        public static ResponseTransform InverseSqrt { get; } = new InverseSqrtTransform();

        public static ResponseTransform Reciprocal { get; } = new ReciprocalTransform();

        /// <summary>Logit \(\ln(y/(1-y))\) — requires \(0 &lt; y &lt; 1\); the inverse is the standard logistic.</summary>
        public static ResponseTransform Logit { get; } = new LogitTransform();

        public static ResponseTransform BoxCox(double lambda) => new BoxCoxTransform(lambda);

        /// <summary>
        /// Forward does not check its domain. Log gives NaN for y &lt; 0, and Reciprocal gives
        /// ±Infinity at 0.
        /// </summary>
        public abstract double Forward(double y);

        /// <summary>Back-transform a fitted value to the original scale (Presentation Guide §6.5).</summary>
        public abstract double Inverse(double z);

        /// <summary>The fitted-scale values of positive responses: the whole line unless a transform says otherwise.</summary>
        protected virtual (double Min, double Max) Range => (double.NegativeInfinity, double.PositiveInfinity);

        /// <summary>
        /// An interval of the fitted scale taken back to the original scale and ordered again (a decreasing
        /// transform such as 1/y swaps its bounds). A bound outside <see cref="Range"/> stands at its edge
        /// first, so the interval holds its prediction: √y's interval reaching below 0 starts at 0.
        /// </summary>
        public (double Lower, double Upper) InverseInterval(double lower, double upper)
        {
            double a = Inverse(Math.Clamp(lower, Range.Min, Range.Max)), b = Inverse(Math.Clamp(upper, Range.Min, Range.Max));
            return (Math.Min(a, b), Math.Max(a, b));
        }

        /// <summary>
        /// Excel worksheet formula for the back-transform (<c>naming-register.md</c> §4.8), referencing
        /// <paramref name="cell"/> — e.g. the fitted value's address.
        /// </summary>
        public abstract string InverseExcelFormula(string cell);

        private sealed class NoneTransform : ResponseTransform
        {
            public override string Name => "None";

            public override double Forward(double y) => y;

            public override double Inverse(double z) => z;

            public override string InverseExcelFormula(string cell) => cell;
        }

        private sealed class LogTransform : ResponseTransform
        {
            public override string Name => "Log";

            public override double Forward(double y) => Math.Log(y);

            public override double Inverse(double z) => Math.Exp(z);

            public override string InverseExcelFormula(string cell) => $"EXP({cell})";
        }

        private sealed class SqrtTransform : ResponseTransform
        {
            public override string Name => "Sqrt";

            public override double Forward(double y) => Math.Sqrt(y);

            public override double Inverse(double z) => z * z;

            protected override (double Min, double Max) Range => (0d, double.PositiveInfinity);

            /// <summary>
            /// cell is wrapped in brackets so that an expression passed as cell keeps its
            /// precedence. Excel's ^ binds tighter than unary minus.
            /// </summary>
            public override string InverseExcelFormula(string cell) => $"({cell})^2";
        }

        private sealed class InverseSqrtTransform : ResponseTransform
        {
            public override string Name => "InverseSqrt";

            public override double Forward(double y) => 1d / Math.Sqrt(y);

            public override double Inverse(double z) => 1d / (z * z);

            protected override (double Min, double Max) Range => (0d, double.PositiveInfinity);

            /// <summary>
            /// Like Inverse, this formula gives the same result for z and -z, so the sign of the
            /// transformed value is lost.
            /// </summary>
            public override string InverseExcelFormula(string cell) => $"1/({cell})^2";
        }

        private sealed class ReciprocalTransform : ResponseTransform
        {
            public override string Name => "Reciprocal";

            public override double Forward(double y) => 1d / y;

            public override double Inverse(double z) => 1d / z;

            protected override (double Min, double Max) Range => (0d, double.PositiveInfinity);

            public override string InverseExcelFormula(string cell) => $"1/({cell})";
        }

        private sealed class LogitTransform : ResponseTransform
        {
            public override string Name => "Logit";

            public override double Forward(double y) => Math.Log(y / (1d - y));

            public override double Inverse(double z) => 1d / (1d + Math.Exp(-z));

            public override string InverseExcelFormula(string cell) => $"1/(1+EXP(-({cell})))";
        }
    }

    /// <summary>
    /// Box-Cox transform with a supplied λ
    /// (<c>naming-register.md</c> §4.8: \(y(\lambda)=(y^{\lambda}-1)/\lambda\) for \(\lambda\ne 0\), \(\ln y\) for \(\lambda= 0\)).
    /// </summary>
    public sealed class BoxCoxTransform : ResponseTransform
    {
        public BoxCoxTransform(double lambda) => Lambda = lambda;

        public double Lambda { get; }

        /// <summary>
        /// The name is shown to 3 decimals. λ values that differ further out get the same label,
        /// although Lambda itself keeps full precision.
        /// </summary>
        public override string Name => $"BoxCox(λ={Lambda:0.###})";

        public override double Forward(double y)
        {
            // The 1e-12 threshold matches BoxCoxEstimator, so a λ that round-trips to about 0 uses
            // the log branch in both places.
            return Math.Abs(Lambda) < 1e-12d ? Math.Log(y) : (Math.Pow(y, Lambda) - 1d) / Lambda;
        }

        public override double Inverse(double z)
        {
            // This inverts (y^λ-1)/λ. When λz+1 < 0 and 1/λ is not an integer, Math.Pow returns
            // NaN.
            return Math.Abs(Lambda) < 1e-12d ? Math.Exp(z) : Math.Pow(Lambda * z + 1d, 1d / Lambda);
        }

        /// <summary>(y^λ-1)/λ of a positive y lies above -1/λ for λ &gt; 0 and below it for λ &lt; 0.</summary>
        protected override (double Min, double Max) Range => Math.Abs(Lambda) < 1e-12d ? base.Range
            : Lambda > 0 ? (-1d / Lambda, double.PositiveInfinity) : (double.NegativeInfinity, -1d / Lambda);

        public override string InverseExcelFormula(string cell)
        {
            if (Math.Abs(Lambda) < 1e-12d)
            {
                return $"EXP({cell})";
            }

            // "R" with the invariant culture gives a '.' decimal point and the full value, so the
            // worksheet formula matches Inverse exactly.
            var lam = Lambda.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            return $"(({cell})*{lam}+1)^(1/{lam})";
        }
    }
}
