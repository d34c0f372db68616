namespace LorneRia.App.Models;

/// <summary>
/// The activated key and the last signed licence the server returned for this machine.
/// </summary>
public sealed class LicenseSettings
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public SignedLicenseEnvelope? CachedLicense { get; set; }
    public DateTimeOffset? LastValidatedAtUtc { get; set; }
}
