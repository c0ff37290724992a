/*
 * A problem met while re-checking the licence at start; it is only written to the crash log.
 */
namespace UwDiff.App;

public sealed class LicenseRevalidateException(string message) : Exception(message);
