/*
 * Import outcomes: the file-level errors plus unreadable, wrong-machine and expired cases.
 */
namespace ObtaRen.Licensing;

public enum LicenseImportError
{
    None,
    FileUnreadable,
    BadFormat,
    BadSignature,
    WrongMachine,
    Expired,
}
