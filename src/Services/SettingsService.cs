/*
 * Loads and saves AppSettings as indented JSON at one file path, which defaults to
 * AppSettings.DefaultSettingsPath. Saving writes to a temporary file beside the target, then
 * copies it over the target.
 */
using System.IO;
using System.Text.Json;
using LorneRia.App.Models;

namespace LorneRia.App.Services;

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _settingsPath;

    public SettingsService()
        : this(AppSettings.DefaultSettingsPath)
    {
    }

    public SettingsService(string settingsPath)
    {
        _settingsPath = settingsPath;
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, yields default settings instead of
    /// an error. A cancelled load throws, so the caller does not take defaults for saved settings.
    /// </summary>
    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file counts as a first run and gets defaults without attempting a read.
        if (!File.Exists(_settingsPath))
        {
            return new AppSettings();
        }

        try
        {
            await using var stream = File.OpenRead(_settingsPath);
            return await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions, cancellationToken)
                ?? new AppSettings();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new AppSettings();
        }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(_settingsPath);
        // A bare file name has no directory part, so nothing is created and the current directory
        // is used.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The settings file is only overwritten once the whole JSON has been written to the .tmp
        // file, so a failed or cancelled serialization leaves the previous settings intact.
        var tempPath = _settingsPath + ".tmp";
        await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions, cancellationToken);
        }

        File.Copy(tempPath, _settingsPath, overwrite: true);
        File.Delete(tempPath);
    }
}
