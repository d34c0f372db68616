/*
 * Activates, re-checks and validates offline a license key that is bound to this machine. The
 * constructor derives a stable machine id once. ActivateAsync and CheckAsync post the key, that id
 * and the app version as JSON to the license endpoint, then pass any signed envelope that comes
 * back through VerifyEnvelope. ValidateCached runs the same VerifyEnvelope checks on a stored
 * envelope without any network call. Every outcome comes back as a LicenseValidationResult rather
 * than an exception, and timeouts and transport failures are reported as network errors.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorneRia.App.Models;

namespace LorneRia.App.Services;

public sealed class LicenseService
{
    private const string LicenseApiUrl = "https://licensing.example/license/api.php";
    /// <summary>
    /// Joined to the raw machine identifier before hashing in CreateMachineId, so changing it
    /// changes every device id and previously activated envelopes then fail the device check.
    /// </summary>
    private const string MachineIdSalt = "LorneRia.Teleprompter.Machine.v1";
    /// <summary>
    /// Shared by all instances for every request; hitting the 10-second timeout raises an
    /// OperationCanceledException, which is reported as a network error.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so the anonymous request is
    /// written as action, licenseKey, deviceId, deviceName and appVersion.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public LicenseService()
    {
        // Computed once per instance; on first run this can read the registry or create a file.
        MachineId = CreateMachineId();
    }

    public string MachineId { get; }

    public async Task<LicenseValidationResult> ActivateAsync(
        string licenseKey,
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        return await SendLicenseRequestAsync("activate", licenseKey, appVersion, cancellationToken);
    }

    public async Task<LicenseValidationResult> CheckAsync(
        string licenseKey,
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        return await SendLicenseRequestAsync("check", licenseKey, appVersion, cancellationToken);
    }

    /// <summary>
    /// Needs both a stored key and a stored envelope, then reruns every VerifyEnvelope check
    /// against the current machine and date, so an envelope that has expired since it was saved is
    /// rejected here.
    /// </summary>
    public LicenseValidationResult ValidateCached(LicenseSettings settings)
    {
        if (settings.CachedLicense is null || string.IsNullOrWhiteSpace(settings.LicenseKey))
        {
            return LicenseValidationResult.Invalid("Enter a LorneRia license key to unlock this machine.");
        }

        var result = VerifyEnvelope(settings.CachedLicense);
        if (!result.IsValid)
        {
            return result;
        }

        // The status is rebuilt so it carries the cached marker; the status built inside
        // VerifyEnvelope is discarded.
        return LicenseValidationResult.Valid(BuildLicensedStatus(settings.CachedLicense.Payload, cached: true), settings.CachedLicense);
    }

    private async Task<LicenseValidationResult> SendLicenseRequestAsync(
        string action,
        string licenseKey,
        string appVersion,
        CancellationToken cancellationToken)
    {
        // Blank keys are refused before any network call; other keys are trimmed before sending.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return LicenseValidationResult.Invalid("Enter a LorneRia license key.");
        }

        try
        {
            var request = new
            {
                action,
                licenseKey = licenseKey.Trim(),
                deviceId = MachineId,
                deviceName = Environment.MachineName,
                appVersion
            };

            using var content = new StringContent(JsonSerializer.Serialize(request, JsonOptions), Encoding.UTF8, "application/json");
            using var response = await HttpClient.PostAsync(LicenseApiUrl, content, cancellationToken);
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
            // The body is parsed before the status code is checked, so the server's error text in
            // a failed response can still be shown; a non-JSON body throws and ends in the general
            // catch.
            var parsed = JsonSerializer.Deserialize<LicenseApiResponse>(responseText, JsonOptions);
            if (parsed is null)
            {
                return LicenseValidationResult.Invalid("The license server returned an unreadable response.");
            }

            if (!response.IsSuccessStatusCode || !parsed.Ok)
            {
                return LicenseValidationResult.Invalid(parsed.Error ?? "The license server rejected this license.");
            }

            if (parsed.License is null)
            {
                return LicenseValidationResult.Invalid("The license server did not return a signed license.");
            }

            var signatureResult = VerifyEnvelope(parsed.License);
            if (!signatureResult.IsValid)
            {
                return signatureResult;
            }

            return LicenseValidationResult.Valid(BuildLicensedStatus(parsed.License.Payload, cached: false), parsed.License);
        }
        catch (OperationCanceledException)
        {
            // Covers both the client timeout and cancellation requested through the caller's
            // token, and both are reported as a timeout.
            return LicenseValidationResult.NetworkError("License check timed out.");
        }
        catch (HttpRequestException ex)
        {
            return LicenseValidationResult.NetworkError("License server unavailable: " + ex.Message);
        }
        catch (Exception ex)
        {
            // Any other failure, such as malformed JSON, is reported as invalid rather than as a
            // network error.
            return LicenseValidationResult.Invalid("License check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs the field checks in this order: algorithm, required fields, device id, active status,
    /// expiry. Only after those does it check the RSA signature over the exact PayloadJson bytes.
    /// The first check that fails decides the message.
    /// </summary>
    private LicenseValidationResult VerifyEnvelope(SignedLicenseEnvelope envelope)
    {
        if (!string.Equals(envelope.SignatureAlgorithm, "RS256", StringComparison.OrdinalIgnoreCase))
        {
            return LicenseValidationResult.Invalid("Unsupported license signature.");
        }

        if (string.IsNullOrWhiteSpace(envelope.PayloadJson) ||
            string.IsNullOrWhiteSpace(envelope.Signature) ||
            string.IsNullOrWhiteSpace(envelope.PublicKey))
        {
            return LicenseValidationResult.Invalid("License signature data is incomplete.");
        }

        // Compared case-insensitively; MachineId is CLX- followed by uppercase hex.
        if (!string.Equals(envelope.Payload.DeviceId, MachineId, StringComparison.OrdinalIgnoreCase))
        {
            return LicenseValidationResult.Invalid("This license is activated for a different machine.");
        }

        if (!string.Equals(envelope.Payload.Status, "active", StringComparison.OrdinalIgnoreCase) || !envelope.Payload.Valid)
        {
            return LicenseValidationResult.Invalid("This license is not active.");
        }

        if (IsExpired(envelope.Payload.ExpiresAt))
        {
            return LicenseValidationResult.Invalid("This license is expired.");
        }

        try
        {
            using var rsa = RSA.Create();
            // A malformed PEM key, a signature that is not Base64, or any other crypto error is
            // caught below and reported as a signature failure.
            rsa.ImportFromPem(envelope.PublicKey);
            var signature = Convert.FromBase64String(envelope.Signature);
            var data = Encoding.UTF8.GetBytes(envelope.PayloadJson);
            // SHA-256 with PKCS#1 v1.5 padding is what the RS256 name accepted above denotes.
            var verified = rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return verified
                ? LicenseValidationResult.Valid(BuildLicensedStatus(envelope.Payload, cached: false), envelope)
                : LicenseValidationResult.Invalid("License signature could not be verified.");
        }
        catch (Exception ex)
        {
            return LicenseValidationResult.Invalid("License signature failed: " + ex.Message);
        }
    }

    /// <summary>
    /// For example, plan Pro with no expiry and cached true gives "Licensed: Pro. No expiry. Cached
    /// validation."
    /// </summary>
    private static string BuildLicensedStatus(LicensePayload payload, bool cached)
    {
        var cachedText = cached ? " Cached validation." : string.Empty;
        var expiry = string.IsNullOrWhiteSpace(payload.ExpiresAt) ? "No expiry" : "Expires " + payload.ExpiresAt;
        return $"Licensed: {payload.Plan}. {expiry}.{cachedText}";
    }

    /// <summary>
    /// Only an exact yyyy-MM-dd value is understood; blank or unparseable text counts as not
    /// expired. A license stays valid through its expiry day in UTC and fails from the next UTC
    /// day.
    /// </summary>
    private static bool IsExpired(string expiresAt)
    {
        if (string.IsNullOrWhiteSpace(expiresAt))
        {
            return false;
        }

        if (DateTime.TryParseExact(
            expiresAt,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var date))
        {
            return DateTime.UtcNow.Date > date.Date;
        }

        return false;
    }

    /// <summary>
    /// Prefers the Windows MachineGuid and otherwise uses a persisted random id. The salted SHA-256
    /// hex has 64 characters and is cut to its first 32, giving CLX- plus 32 uppercase hex
    /// characters.
    /// </summary>
    private static string CreateMachineId()
    {
        var windowsMachineGuid = ReadWindowsMachineGuid();
        if (string.IsNullOrWhiteSpace(windowsMachineGuid))
        {
            windowsMachineGuid = ReadOrCreateFallbackMachineId();
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(MachineIdSalt + "|" + windowsMachineGuid));
        return "CLX-" + Convert.ToHexString(bytes)[..32];
    }

    private static string ReadWindowsMachineGuid()
    {
        try
        {
            // Opens the 64-bit view explicitly so a 32-bit process reads the same key as a 64-bit
            // one; any failure, including the registry being unavailable on the platform, yields
            // an empty string.
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Kept under the machine-wide application data folder so all users share one id; the file is
    /// created once and read back on later runs.
    /// </summary>
    private static string ReadOrCreateFallbackMachineId()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LorneRia");
        var path = Path.Combine(root, "machine.id");
        try
        {
            if (File.Exists(path))
            {
                return File.ReadAllText(path).Trim();
            }

            Directory.CreateDirectory(root);
            var id = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, id);
            return id;
        }
        catch
        {
            // If the file can't be read or written, the id comes from the machine and user names,
            // so it then differs per user.
            return Environment.MachineName + "|" + Environment.UserName;
        }
    }

    /// <summary>
    /// Error is only read when Ok is false or the HTTP status is not a success.
    /// </summary>
    private sealed class LicenseApiResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("license")]
        public SignedLicenseEnvelope? License { get; set; }
    }
}
