/*
 * Rotation choices for PCA; the default value is None.
 */
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.PCA;

public enum RotationMethod
{
    None,
    Varimax,
    Promax
}
