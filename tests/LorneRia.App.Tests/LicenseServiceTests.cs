/*
 * Checks the licence service's refusals. These cover cached validation with no stored key, a
 * licence bound to another machine, and an expired licence, plus activating a blank key and a
 * check whose server call fails. Envelope builds a cached licence whose payload is otherwise
 * active and valid, so each case changes one input.
 */
using LorneRia.App.Models;
using LorneRia.App.Services;

namespace LorneRia.App.Tests;

/// <summary>
/// Every case here ends refused: the licence server is never reachable from this machine, and no
/// test makes a licence that passes.
/// </summary>
public class LicenseServiceTests
{
    private readonly LicenseService _service = new();

    private SignedLicenseEnvelope Envelope(string deviceId, string expiresAt) => new()
    {
        SignatureAlgorithm = "RS256",
        PayloadJson = "{}",
        Signature = "c2lnbmF0dXJl",
        PublicKey = "not a key",
        Payload = new LicensePayload
        {
            LicenseKey = "KEY-1",
            DeviceId = deviceId,
            Status = "active",
            Valid = true,
            ExpiresAt = expiresAt,
            Plan = "Pro"
        }
    };

    [Fact]
    public void ValidateCached_RefusesWhenNoKeyIsStored()
    {
        // Machine id matches and there is no expiry, so the missing key is the one difference from
        // the next cases.
        var result = _service.ValidateCached(new LicenseSettings { CachedLicense = Envelope(_service.MachineId, string.Empty) });

        Assert.False(result.IsValid);
        Assert.Equal("Enter a LorneRia license key to unlock this machine.", result.Message);
    }

    [Fact]
    public void ValidateCached_RefusesALicenceForAnotherMachine()
    {
        var result = _service.ValidateCached(new LicenseSettings { LicenseKey = "KEY-1", CachedLicense = Envelope("CLX-OTHER", string.Empty) });

        Assert.False(result.IsValid);
        Assert.Equal("This license is activated for a different machine.", result.Message);
    }

    [Fact]
    public void ValidateCached_RefusesAnExpiredLicence()
    {
        // Key and machine match, and the expiry is a past day in the payload's yyyy-MM-dd form.
        var result = _service.ValidateCached(new LicenseSettings { LicenseKey = "KEY-1", CachedLicense = Envelope(_service.MachineId, "2020-01-31") });

        Assert.False(result.IsValid);
        Assert.Equal("This license is expired.", result.Message);
    }

    [Fact]
    public async Task ActivateAsync_RefusesABlankKeyWithoutAsking()
    {
        // A whitespace-only key is refused as bad input rather than reported as a network failure.
        var result = await _service.ActivateAsync("   ", "1.0.0");

        Assert.False(result.IsValid);
        Assert.False(result.IsNetworkError);
    }

    [Fact]
    public async Task CheckAsync_EndsInANetworkErrorWhenTheServerCannotBeReached()
    {
        var result = await _service.CheckAsync("KEY-1", "1.0.0");

        Assert.False(result.IsValid);
        Assert.True(result.IsNetworkError);
    }
}
