/*
 * Round-trips settings through the settings service in a temporary folder per test instance, which
 * Dispose deletes afterwards. One test saves a populated AppSettings to a path whose parent
 * folders do not exist yet, reloads it, and checks the values, nested branding and licence
 * included. The other shows that truncated JSON and an absent file both load as the defaults.
 */
using LorneRia.App.Models;
using LorneRia.App.Services;

namespace LorneRia.App.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps parallel or repeated runs from sharing files.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "LorneRiaTests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    [Fact]
    public async Task SaveThenLoad_KeepsTheValues()
    {
        // The nested folder does not exist yet, so SaveAsync has to create it.
        var service = new SettingsService(Path.Combine(_directory, "nested", "settings.json"));
        var settings = new AppSettings
        {
            ScriptText = "One.\n\nTwo.",
            CurrentSegmentIndex = 1,
            PromptSpeedWordsPerMinute = 180,
            ReadLinePlacement = PrompterReadLinePlacement.Center,
            MirrorOutput = true,
            SelectedOutputMonitorId = @"\\.\DISPLAY2",
            SyncPort = 53000,
            Branding = new BrandingSettings { AppName = "Studio B", AccentColor = "#112233" },
            License = new LicenseSettings { LicenseKey = "KEY-1", MachineId = "CLX-1" }
        };

        await service.SaveAsync(settings);
        var loaded = await service.LoadAsync();

        Assert.Equal("One.\n\nTwo.", loaded.ScriptText);
        Assert.Equal(1, loaded.CurrentSegmentIndex);
        Assert.Equal(180, loaded.PromptSpeedWordsPerMinute);
        Assert.Equal(PrompterReadLinePlacement.Center, loaded.ReadLinePlacement);
        Assert.True(loaded.MirrorOutput);
        // A value full of backslashes checks that escaping survives the JSON round trip.
        Assert.Equal(@"\\.\DISPLAY2", loaded.SelectedOutputMonitorId);
        Assert.Equal(53000, loaded.SyncPort);
        Assert.Equal("Studio B", loaded.Branding.AppName);
        Assert.Equal("#112233", loaded.Branding.AccentColor);
        Assert.Equal("KEY-1", loaded.License.LicenseKey);
    }

    [Fact]
    public async Task Load_OfAMalformedOrMissingFile_GivesTheDefaults()
    {
        var path = Path.Combine(_directory, "settings.json");
        Directory.CreateDirectory(_directory);
        // Cut off mid-value so parsing fails instead of producing a partial object.
        await File.WriteAllTextAsync(path, "{ \"SyncPort\": ");

        var loaded = await new SettingsService(path).LoadAsync();
        var missing = await new SettingsService(Path.Combine(_directory, "none.json")).LoadAsync();

        Assert.Equal(AppSettings.DefaultScriptText, loaded.ScriptText);
        Assert.Equal(145, loaded.PromptSpeedWordsPerMinute);
        Assert.Equal(52880, loaded.SyncPort);
        // This file is never created.
        Assert.Equal(52880, missing.SyncPort);
    }
}
