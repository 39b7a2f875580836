/*
 * One point on a continuous scale: a numeric position with a hex color.
 */
namespace Dortetro.ColorSchemes.Domain;

public sealed record ColorStop(double Position, string Hex);
