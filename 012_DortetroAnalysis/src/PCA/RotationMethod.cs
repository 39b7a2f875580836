using System.ComponentModel.DataAnnotations;
using Dortetro.Preferences.Core.Views;

namespace Dortetro.Analysis.PCA;

/// <summary>
/// None is 0, so no rotation is the default.
/// </summary>
public enum RotationMethod
{
    None,
    Varimax,
    Promax
}
