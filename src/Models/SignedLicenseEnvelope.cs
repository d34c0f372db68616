namespace LorneRia.App.Models;

/// <summary>
/// A licence as the server signs it: Signature covers PayloadJson, and Payload is its parsed form.
/// </summary>
public sealed class SignedLicenseEnvelope
{
    public string SignatureAlgorithm { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public LicensePayload Payload { get; set; } = new();
}
