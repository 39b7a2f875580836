namespace ObtaRen.Core.Localization;

/// <summary>
/// An error shown to the user, identified by a message-catalogue key. The exception message
/// is the English text; <see cref="LocalizedMessage"/> is the text in the current UI culture.
/// </summary>
public class CoreUserException : InvalidOperationException
{
    /// <summary>
    /// The base message is always the English text, so logs and Exception.Message stay in English
    /// whatever the UI culture; the localized text is built separately from the same key and
    /// arguments.
    /// </summary>
    public CoreUserException(string key, params object[] args)
        : base(CoreMessages.English(key, args))
    {
        Key = key;
        LocalizedMessage = CoreMessages.Localized(key, args);
    }

    /// <summary>The message-catalogue key.</summary>
    public string Key { get; }

    /// <summary>The message in the current UI culture.</summary>
    public string LocalizedMessage { get; }
}
