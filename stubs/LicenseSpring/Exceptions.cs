// Stand-in for the LicenseSpring SDK (see LicenseManager.cs). Each error derives directly from
// LicenseSpringException.
namespace LicenseSpring;

public class InvalidApiKeyException(string message) : LicenseSpringException(message);

public class RevokedApiKeyException(string message) : LicenseSpringException(message);

public class ReadOnlyApiKeyException(string message) : LicenseSpringException(message);

public class ApiKeyProductNotAllowedException(string message) : LicenseSpringException(message);

public class ApiKeyException(string message) : LicenseSpringException(message);

public class ConfigurationException(string message) : LicenseSpringException(message);

public class ProductNotFoundException(string message) : LicenseSpringException(message);

public class NetworkException(string message) : LicenseSpringException(message);

public class APINotFoundException(string message) : LicenseSpringException(message);

public class LicenseServerException(string message) : LicenseSpringException(message);

public class TrialLicenseExpiredException(string message) : LicenseSpringException(message);

public class LicenseExpiredException(string message) : LicenseSpringException(message);

public class LicenseDeletedException(string message) : LicenseSpringException(message);

public class LicenseDisabledException(string message) : LicenseSpringException(message);

public class LicenseInactiveException(string message) : LicenseSpringException(message);

public class LicenseNotFoundException(string message) : LicenseSpringException(message);

public class ProductMismatchException(string message) : LicenseSpringException(message);

public class LicenseActivationException(string message) : LicenseSpringException(message);

public class CannotBeActivatedNowException(string message) : LicenseSpringException(message);

public class DeviceNotLicensedException(string message) : LicenseSpringException(message);

public class DeviceBlacklistedException(string message) : LicenseSpringException(message);

public class VMIsNotAllowedException(string message) : LicenseSpringException(message);

public class SignatureMismatchException(string message) : LicenseSpringException(message);

public class ActivationFileException(string message) : LicenseSpringException(message);

public class LocalLicenseException(string message) : LicenseSpringException(message);

public class AirGapActivationException(string message) : LicenseSpringException(message);

public class DateTimeCheatingException(string message) : LicenseSpringException(message);
