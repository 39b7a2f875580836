namespace ObtaRen.Core.Localization;

/// <summary>The language of the core's messages: German, or English for every other value.</summary>
public enum CoreLanguage
{
    De,
    En,
    Tr,
}
