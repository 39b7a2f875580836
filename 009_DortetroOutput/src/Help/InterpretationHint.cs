/*
 * Two severity scales: the interpretation scale adds Ok and Info, while the validation scale has
 * only Warning and Error.
 */
namespace Dortetro.Output.Help;

public enum InterpretationSeverity { Ok, Info, Warning, Error }
public enum ValidationSeverity { Warning, Error }
