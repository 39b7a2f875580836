/*
 * Covariance structures selectable for the linear mixed model; the default value is Unstructured.
 */
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.LinearMixedModel;

public enum MmrmCovarianceStructure
{
    Unstructured,
    CompoundSymmetry,
    AutoRegressive1,
    Toeplitz
}
