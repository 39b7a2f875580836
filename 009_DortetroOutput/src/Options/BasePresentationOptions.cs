/*
 * Supplies the OutputDepth setting that every options class here inherits, through the
 * IPresentationOptions contract.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public abstract class BasePresentationOptions : IPresentationOptions
{
    /// <summary>
    /// Nullable with no initializer, so it is null until a caller sets it.
    /// </summary>
    [Category("OutOpts.Cat.Tiefe"), Display(Name = "OutOpts.Common.OutputDepth", Description = "OutOpts.Common.OutputDepth.Description")]
    public OutputDepth? OutputDepth { get; set; }
}
