/*
 * An import failure that carries both an English message, kept as the exception message, and a
 * localized message built from the same resource key and arguments.
 */
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Import;

public sealed class DesignExpertImportException : Exception
{
    /// <summary>
    /// Text from a caller that is not keyed is used as both messages.
    /// </summary>
    public DesignExpertImportException(string message, Exception? inner = null)
        : base(message, inner)
    {
        LocalizedMessage = message;
    }

    private DesignExpertImportException(string english, string localized, Exception? inner)
        : base(english, inner)
    {
        LocalizedMessage = localized;
    }

    public string LocalizedMessage { get; }

    /// <summary>
    /// The same key and arguments produce both texts; the overload below also keeps the underlying
    /// exception.
    /// </summary>
    internal static DesignExpertImportException FromKey(string key, params object[] args) =>
        new(CoreMessages.English(key, args), CoreMessages.Localized(key, args), null);

    internal static DesignExpertImportException FromKey(string key, Exception inner, params object[] args) =>
        new(CoreMessages.English(key, args), CoreMessages.Localized(key, args), inner);
}
