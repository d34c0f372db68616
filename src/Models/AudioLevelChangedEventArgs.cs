namespace LorneRia.App.Models;

/// <summary>
/// Levels of one captured buffer, each from 0 to 1.
/// </summary>
public sealed class AudioLevelChangedEventArgs(double peak, double rms) : EventArgs
{
    public double Peak { get; } = peak;

    public double Rms { get; } = rms;
}
