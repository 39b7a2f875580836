/*
 * Binds a scheme Id to an override policy; reversal defaults off and both scale bounds default to
 * null.
 */
namespace Dortetro.ColorSchemes.Domain;

public sealed record ColorAssignment(
    string                SchemeId,
    ColorSchemeKind       Kind,
    ManualOverridePolicy  ManualOverrides,
    bool                  ReverseScale = false,
    double?               ScaleMin     = null,
    double?               ScaleMax     = null);
