using System.Windows;
using LorneRia.App.Services;

namespace LorneRia.App.ViewModels;

/// <summary>
/// One cue as the prompter lists show it.
/// </summary>
public sealed class PrompterLineViewModel : ObservableObject
{
    private bool _isCurrent;
    private bool _isPast;

    public PrompterLineViewModel(int index, string text, Thickness margin)
    {
        Index = index;
        Text = text;
        Margin = margin;
        WordCount = ScriptParser.GetNormalizedWords(text).Length;
    }

    public int Index { get; }
    public string Text { get; }
    public Thickness Margin { get; }

    /// <summary>
    /// Counted in the follower's normalized words, the unit of its WordIndex.
    /// </summary>
    public int WordCount { get; }

    public bool IsCurrent
    {
        get => _isCurrent;
        set => SetProperty(ref _isCurrent, value);
    }

    public bool IsPast
    {
        get => _isPast;
        set => SetProperty(ref _isPast, value);
    }
}
