namespace LorneRia.App.Models;

/// <summary>
/// A capture device; Id is what the settings keep.
/// </summary>
public sealed record AudioInputDevice(string Id, string Name);
