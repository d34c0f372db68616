using LorneRia.App.Models;

namespace LorneRia.App.Services;

/// <summary>
/// Represents a license validation result.
/// </summary>
/// <param name="IsValid">Whether the license is valid.</param>
/// <param name="IsNetworkError">Whether the failure was transport related.</param>
/// <param name="Message">User-facing status or failure message.</param>
/// <param name="License">Validated license envelope when available.</param>
public sealed record LicenseValidationResult(
    bool IsValid,
    bool IsNetworkError,
    string Message,
    SignedLicenseEnvelope? License)
{
    /// <summary>
    /// Creates a successful validation result.
    /// </summary>
    public static LicenseValidationResult Valid(string message, SignedLicenseEnvelope license) =>
        new(true, false, message, license);

    /// <summary>
    /// Creates an invalid validation result.
    /// </summary>
    public static LicenseValidationResult Invalid(string message) =>
        new(false, false, message, null);

    /// <summary>
    /// Creates a network-error validation result.
    /// </summary>
    public static LicenseValidationResult NetworkError(string message) =>
        new(false, true, message, null);
}
