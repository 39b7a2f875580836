using System.Text;

namespace ObtaRen.Core.Models;

/// <summary>
/// A model term in an RSM/mixture polynomial: either a single monomial
/// x_1^p1 * … * x_q^pq with coefficient 1 (the classical case) or a labelled
/// composite of monomials each carrying its own coefficient, such as the mixture
/// term x_a x_b (x_a − x_b) = x_a²x_b − x_a x_b².
/// </summary>
public sealed class ModelTerm
{
    private readonly IReadOnlyList<Monomial>? _monomials;
    private readonly string? _label;

    /// <summary>
    /// A simple monomial term with coefficient 1 — the classical case
    /// (e.g. main effect, interaction, quadratic, special-cubic blend).
    /// </summary>
    public ModelTerm(params IEnumerable<(int Index, int Power)> powers)
    {
        ArgumentNullException.ThrowIfNull(powers);
        // Zero powers are dropped and the list is ordered by index, so terms that differ only in
        // order or in zero entries have equal power vectors.
        var p = powers.Where(x => x.Power != 0).OrderBy(x => x.Index).ToArray();

        if (p.Length == 0)
        {
            throw new ArgumentException("A model term must involve at least one factor.", nameof(powers));
        }

        // Runs after the zero filter, so this rejects negatives only; an all-zero input has
        // already failed as empty.
        if (p.Any(x => x.Power < 0))
        {
            throw new ArgumentException("Model term powers must be positive.", nameof(powers));
        }

        _monomials = [new Monomial(1.0, p)];
        _label = null;
    }

    /// <summary>
    /// A composite term formed from one or more monomials with explicit
    /// coefficients, shown by <paramref name="label"/>.
    /// </summary>
    public ModelTerm(IReadOnlyList<Monomial> monomials, string label)
    {
        ArgumentNullException.ThrowIfNull(monomials);
        ArgumentNullException.ThrowIfNull(label);
        if (monomials.Count == 0)
        {
            throw new ArgumentException("A composite term needs at least one monomial.", nameof(monomials));
        }

        _monomials = monomials;
        _label = label;
    }

    /// <summary>
    /// True for the classical case of a single monomial with coefficient 1.
    /// In this case <see cref="Powers"/> returns the monomial's power vector.
    /// </summary>
    public bool IsSimpleMonomial => _monomials!.Count == 1 && _monomials[0].Coefficient == 1.0 && _label is null;

    /// <summary>
    /// For simple monomial terms, the power vector. Throws for composite
    /// terms — callers must use <see cref="Monomials"/> for those (or filter on
    /// <see cref="IsSimpleMonomial"/>).
    /// </summary>
    public IReadOnlyList<(int Index, int Power)> Powers
    {
        get
        {
            if (!IsSimpleMonomial)
            {
                throw new InvalidOperationException("A composite model term has no single power vector.");
            }

            return _monomials![0].Powers;
        }
    }

    /// <summary>Constituent monomials with coefficients (always non-empty).</summary>
    public IReadOnlyList<Monomial> Monomials => _monomials!;

    /// <summary>
    /// Maximum total degree across all constituent monomials.
    /// </summary>
    public int Degree => _monomials!.Max(m => m.Powers.Sum(p => p.Power));

    /// <summary>
    /// Evaluates the term at a coded run point (one value per factor,
    /// in coded units): the sum of its monomials.
    /// </summary>
    public double Evaluate(IReadOnlyList<double> codedPoint)
    {
        double sum = 0.0;
        foreach (var m in _monomials!)
        {
            double product = m.Coefficient;
            foreach (var (index, power) in m.Powers)
            {
                // Repeated multiplication keeps integer powers exact and gives 1 for power 0; e.g.
                // 2·x₀²·x₁ at (0.5, 2) gives 2 · 0.25 · 2 = 1.
                double value = codedPoint[index];
                for (int i = 0; i < power; i++)
                {
                    product *= value;
                }
            }

            sum += product;
        }

        return sum;
    }

    /// <summary>
    /// Formats a label from factor names: a simple monomial repeats each
    /// factor name by its power, joined with '·' (e.g. "Temp·Pressure·Pressure");
    /// a composite term returns its label.
    /// </summary>
    public string Label(IReadOnlyList<string> factorNames)
    {
        if (_label is not null)
        {
            return _label;
        }

        var sb = new StringBuilder();
        int count = 0;
        // Only reached for simple terms, which hold exactly one monomial, so the first one is the
        // whole term.
        foreach (var (index, power) in _monomials![0].Powers)
        {
            for (int i = 0; i < power; i++)
            {
                if (count++ > 0)
                {
                    sb.Append('·');
                }

                sb.Append(factorNames[index]);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// A constituent monomial: a coefficient and a power vector.
    /// </summary>
    /// <param name="Coefficient">Monomial coefficient.</param>
    /// <param name="Powers">Factor power vector.</param>
    public readonly record struct Monomial(
        double Coefficient, IReadOnlyList<(int Index, int Power)> Powers);
}
