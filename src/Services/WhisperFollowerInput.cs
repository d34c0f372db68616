/*
 * Feeds microphone audio to a local Whisper model for the speech follower. The capture callback
 * appends scaled samples to a rolling four-second buffer. A background loop wakes every second,
 * copies that buffer, transcribes it and raises the trimmed text. The buffer is shared between the
 * capture thread and the loop under a lock on _samples. Each start calls Stop first, reuses the
 * loaded factory, and builds a fresh processor that the loop disposes when it ends.
 */
using System.Globalization;
using System.IO;
using System.Text;
using NAudio.Wave;
using Whisper.net;
using LorneRia.App.Models;

namespace LorneRia.App.Services;

/// <summary>
/// Local Whisper follower: captures 16 kHz mono and, about once a second, transcribes the last
/// few seconds with models/ggml-base.en.bin from beside the executable, raising what it heard.
/// </summary>
public sealed class WhisperFollowerInput : IDisposable
{
    private const int SampleRate = 16000;
    /// <summary>
    /// 64,000 samples, which is four seconds at 16 kHz.
    /// </summary>
    private const int WindowSamples = SampleRate * 4;
    private static readonly string ModelPath = Path.Combine(AppContext.BaseDirectory, "models", "ggml-base.en.bin");
    private readonly List<float> _samples = new();
    /// <summary>
    /// Loaded once and kept across Stop and restart; only Dispose lets go of it.
    /// </summary>
    private WhisperFactory? _factory;
    private WaveInEvent? _waveIn;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Begins as a completed task so Dispose can chain onto it even if StartAsync never ran.
    /// </summary>
    private Task _processing = Task.CompletedTask;

    public event EventHandler<string>? HypothesizedTextReceived;
    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// True only once the model has loaded and capture has begun.
    /// </summary>
    public bool IsRunning { get; private set; }

    public async Task StartAsync(AudioInputDevice? device)
    {
        // Cancels any earlier loop and clears old samples, so one transcription never mixes audio
        // from two runs.
        Stop();
        if (!File.Exists(ModelPath))
        {
            StatusChanged?.Invoke(this, $"Whisper model not found at {ModelPath}.");
            return;
        }

        try
        {
            // Loading the model runs on the thread pool so the caller is not blocked. After the
            // first success, ??= skips the load.
            _factory ??= await Task.Run(() => WhisperFactory.FromPath(ModelPath));
            _waveIn = new WaveInEvent
            {
                // -1 is the Windows default input.
                DeviceNumber = device is null ? -1 : int.Parse(device.Id, CultureInfo.InvariantCulture),
                WaveFormat = new WaveFormat(SampleRate, 16, 1),
                BufferMilliseconds = 100
            };
            _waveIn.DataAvailable += OnDataAvailable;
            _waveIn.StartRecording();
            var processor = _factory.CreateBuilder().WithLanguage("en").Build();
            var cancellation = new CancellationTokenSource();
            // The loop captures this local source's token, so a later Stop that cancels and clears
            // the field cancels exactly this run.
            _cancellation = cancellation;
            _processing = Task.Run(() => ProcessLoopAsync(processor, cancellation.Token));
            // Set last, so a throw anywhere above leaves it false, and the catch calls Stop to
            // undo partial setup.
            IsRunning = true;
            StatusChanged?.Invoke(this, "Whisper follower listening.");
        }
        catch (Exception ex)
        {
            Stop();
            StatusChanged?.Invoke(this, $"Whisper failed to start: {ex.Message}");
        }
    }

    public void Stop()
    {
        IsRunning = false;
        // Does not wait for the loop. A transcription in flight is abandoned through its token,
        // and the loop frees its own processor.
        _cancellation?.Cancel();
        _cancellation = null;
        if (_waveIn is not null)
        {
            _waveIn.DataAvailable -= OnDataAvailable;
            _waveIn.StopRecording();
            _waveIn.Dispose();
            _waveIn = null;
        }

        // Locked because the capture callback may still be appending on another thread.
        lock (_samples)
        {
            _samples.Clear();
        }
    }

    public void Dispose()
    {
        Stop();
        var factory = _factory;
        _factory = null;
        // The model is freed once the last transcription has let go of it.
        _processing.ContinueWith(_ => factory?.Dispose(), TaskScheduler.Default);
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_samples)
        {
            for (var offset = 0; offset + 1 < e.BytesRecorded; offset += 2)
            {
                // Uses the same 16-bit to -1..1 scaling as the level meter, but as floats for
                // Whisper.
                _samples.Add(BitConverter.ToInt16(e.Buffer, offset) / 32768f);
            }

            // Keeps only the newest 64,000 samples. For example, after 4.1 s, or 65,600 samples,
            // the oldest 1,600 are dropped.
            if (_samples.Count > WindowSamples)
            {
                _samples.RemoveRange(0, _samples.Count - WindowSamples);
            }
        }
    }

    /// <summary>
    /// Each start has its own processor, which this loop frees when it ends.
    /// </summary>
    private async Task ProcessLoopAsync(WhisperProcessor processor, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Delay throws once cancellation is requested, which ends the loop through the
                // silent OperationCanceledException catch.
                await Task.Delay(1000, cancellationToken);
                float[] window;
                lock (_samples)
                {
                    // The copy is taken under the lock so capture can keep appending while Whisper
                    // works on the snapshot.
                    window = _samples.ToArray();
                }

                // Under a second of audio is too little to transcribe.
                if (window.Length < SampleRate)
                {
                    continue;
                }

                var heard = new StringBuilder();
                await foreach (var segment in processor.ProcessAsync(window, cancellationToken))
                {
                    heard.Append(segment.Text);
                }

                var text = heard.ToString().Trim();
                // Silence or an empty result raises nothing.
                if (text.Length > 0)
                {
                    HypothesizedTextReceived?.Invoke(this, text);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any non-cancellation failure ends this loop and reports its message. Cancellation
            // stays silent because Stop caused it.
            IsRunning = false;
            StatusChanged?.Invoke(this, $"Whisper stopped: {ex.Message}");
        }
        finally
        {
            // Runs on every exit path, so each run's processor is freed once.
            await processor.DisposeAsync();
        }
    }
}
