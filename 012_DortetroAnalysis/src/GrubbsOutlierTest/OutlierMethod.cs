/*
 * Outlier-detection methods available to the outlier test; the default value is Grubbs.
 */
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.GrubbsOutlierTest;

public enum OutlierMethod
{
    Grubbs,
    ROUT,
    DixonQ,
    GeneralizedESD,
    Hampel,
    IQR
}
