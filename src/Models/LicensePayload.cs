/*
 * Carries the licence fields: the key, the bound device, status, a validity flag, an optional
 * expiry day and the plan. The licence tests wrap one in a signed envelope.
 */
namespace LorneRia.App.Models;

public sealed class LicensePayload
{
    public string LicenseKey { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool Valid { get; set; }

    /// <summary>
    /// yyyy-MM-dd; empty means no expiry.
    /// </summary>
    public string ExpiresAt { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
}
