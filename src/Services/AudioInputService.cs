/*
 * Lets the operator choose a Windows capture device and watch its level. GetInputDevicesAsync
 * lists WinMM devices off the calling thread. StartAsync replaces any running capture with 44.1
 * kHz 16-bit mono in 50 ms buffers, and each buffer raises AudioLevelChanged with its peak and RMS
 * scaled to 0..1. Start failures come back as StatusChanged text instead of exceptions, and
 * DeviceDisconnected fires only when capture ends with an error that StopCapture did not cause.
 */
using System.Globalization;
using NAudio.Wave;
using LorneRia.App.Models;

namespace LorneRia.App.Services;

/// <summary>
/// Captures one Windows input device and reports the peak and RMS level of every buffer. A
/// device's Id is its WinMM device number.
/// </summary>
public sealed class AudioInputService : IDisposable
{
    private WaveInEvent? _waveIn;

    public event EventHandler<AudioLevelChangedEventArgs>? AudioLevelChanged;
    public event EventHandler<string>? StatusChanged;
    public event EventHandler? DeviceDisconnected;

    public Task<IReadOnlyList<AudioInputDevice>> GetInputDevicesAsync()
    {
        // Device numbers run from 0 to DeviceCount - 1 and are stored as invariant-culture
        // strings, which StartAsync parses back.
        return Task.Run<IReadOnlyList<AudioInputDevice>>(() => Enumerable.Range(0, WaveInEvent.DeviceCount)
            .Select(number => new AudioInputDevice(
                number.ToString(CultureInfo.InvariantCulture),
                WaveInEvent.GetCapabilities(number).ProductName))
            .ToList());
    }

    public Task StartAsync(AudioInputDevice device)
    {
        // Stopping first means two captures never run at once, and the old one is unhooked before
        // the new one starts.
        StopCapture();
        var waveIn = new WaveInEvent
        {
            DeviceNumber = int.Parse(device.Id, CultureInfo.InvariantCulture),
            WaveFormat = new WaveFormat(44100, 16, 1),
            BufferMilliseconds = 50
        };
        waveIn.DataAvailable += OnDataAvailable;
        waveIn.RecordingStopped += OnRecordingStopped;
        try
        {
            waveIn.StartRecording();
            // Stored only after StartRecording succeeds. On failure _waveIn stays null, so a later
            // StopCapture does nothing.
            _waveIn = waveIn;
            StatusChanged?.Invoke(this, $"Audio capturing from {device.Name}.");
        }
        catch (Exception ex)
        {
            waveIn.Dispose();
            StatusChanged?.Invoke(this, $"Audio start failed: {ex.Message}");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        StopCapture();
        StatusChanged?.Invoke(this, "Audio stopped.");
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        StopCapture();
    }

    private void StopCapture()
    {
        if (_waveIn is null)
        {
            return;
        }

        // Unhooked first, so a deliberate stop never reads as a lost device.
        _waveIn.DataAvailable -= OnDataAvailable;
        _waveIn.RecordingStopped -= OnRecordingStopped;
        _waveIn.StopRecording();
        _waveIn.Dispose();
        _waveIn = null;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Two bytes per mono sample, so a 50 ms buffer of 4410 bytes holds 2205 samples. An empty
        // buffer returns early, so the RMS never divides by zero.
        var sampleCount = e.BytesRecorded / 2;
        if (sampleCount == 0)
        {
            return;
        }

        var peak = 0d;
        var sumOfSquares = 0d;
        // The offset + 1 bound skips an odd trailing byte.
        for (var offset = 0; offset + 1 < e.BytesRecorded; offset += 2)
        {
            // Dividing by 32768 maps -32768..32767 onto -1 up to just under 1, so both peak and
            // RMS stay within 0..1.
            var sample = BitConverter.ToInt16(e.Buffer, offset) / 32768d;
            peak = Math.Max(peak, Math.Abs(sample));
            sumOfSquares += sample * sample;
        }

        // Example: samples 0.5 and -0.5 give peak 0.5 and RMS sqrt((0.25 + 0.25) / 2) = 0.5.
        AudioLevelChanged?.Invoke(this, new AudioLevelChangedEventArgs(peak, Math.Sqrt(sumOfSquares / sampleCount)));
    }

    /// <summary>
    /// Capture stops with an error only when the device went away.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
        {
            DeviceDisconnected?.Invoke(this, EventArgs.Empty);
        }
    }
}
