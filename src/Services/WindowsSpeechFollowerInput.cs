/*
 * A fallback follower built on the System.Speech recognizer. StartAsync builds a fresh engine with
 * a free dictation grammar on the default input and listens continuously. It forwards interim
 * hypotheses and final results as separate events. Failures end in a status message and IsRunning
 * false, not an exception.
 */
using System.Speech.Recognition;

namespace LorneRia.App.Services;

/// <summary>
/// Windows speech recognition with a dictation grammar on the default audio device, used when
/// Whisper cannot start.
/// </summary>
public sealed class WindowsSpeechFollowerInput : IDisposable
{
    private SpeechRecognitionEngine? _engine;

    public event EventHandler<string>? HypothesizedTextReceived;
    public event EventHandler<string>? RecognizedTextReceived;
    public event EventHandler<string>? StatusChanged;

    public bool IsRunning { get; private set; }

    public Task StartAsync()
    {
        Stop();
        try
        {
            _engine = new SpeechRecognitionEngine();
            _engine.LoadGrammar(new DictationGrammar());
            _engine.SpeechHypothesized += (_, e) => HypothesizedTextReceived?.Invoke(this, e.Result.Text);
            _engine.SpeechRecognized += (_, e) => RecognizedTextReceived?.Invoke(this, e.Result.Text);
            _engine.SetInputToDefaultAudioDevice();
            // Multiple keeps recognising phrase after phrase until Stop calls
            // RecognizeAsyncCancel.
            _engine.RecognizeAsync(RecognizeMode.Multiple);
            IsRunning = true;
            StatusChanged?.Invoke(this, "Windows speech follower listening.");
        }
        catch (Exception ex)
        {
            // Disposes any half-built engine so the next start begins from nothing.
            Stop();
            StatusChanged?.Invoke(this, $"Windows speech unavailable: {ex.Message}");
        }

        return Task.CompletedTask;
    }

    public void Stop()
    {
        IsRunning = false;
        if (_engine is null)
        {
            return;
        }

        _engine.RecognizeAsyncCancel();
        _engine.Dispose();
        _engine = null;
    }

    public void Dispose()
    {
        Stop();
    }
}
