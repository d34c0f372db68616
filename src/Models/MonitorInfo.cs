namespace LorneRia.App.Models;

/// <summary>
/// A display; Id is its device name, which the settings keep. Position and size are in pixels.
/// </summary>
public sealed record MonitorInfo(string Id, string DisplayName, bool IsPrimary, int Left, int Top, int Width, int Height);
