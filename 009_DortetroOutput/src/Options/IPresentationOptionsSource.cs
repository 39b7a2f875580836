/*
 * Lets an object export its presentation options and import a replacement set.
 */
namespace Dortetro.Output.Options;

public interface IPresentationOptionsSource
{
    IPresentationOptions ExportOptions();
    void ImportOptions(IPresentationOptions options);
}
