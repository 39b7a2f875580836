namespace ObtaRen.Desktop.Localization;

/// <summary>
/// The two UI languages. <see cref="Tr"/> is the program's second language, German; Loc maps it to
/// the core's German messages.
/// </summary>
public enum AppLanguage
{
    En,
    Tr,
}
