/*
 * An init-only copy of the prompt state that the sync host broadcasts. The sync tests check that
 * the script, position, run state, speed, mirroring and branding arrive at a backup unchanged.
 */
namespace LorneRia.App.Models;

/// <summary>
/// The shared prompt state that a primary sends to its backups.
/// </summary>
public sealed class PrompterSnapshot
{
    public string SourceMachine { get; init; } = string.Empty;
    /// <summary>
    /// A backup that connects after several broadcasts receives only the newest one. In the sync
    /// tests it gets revision 2 after revisions 1 and 2 were sent.
    /// </summary>
    public long Revision { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public string ScriptText { get; init; } = string.Empty;
    public int CurrentSegmentIndex { get; init; }
    public int CurrentSegmentWordIndex { get; init; }
    public PrompterRunState RunState { get; init; }
    public double PromptSpeedWordsPerMinute { get; init; }
    public PrompterReadLinePlacement ReadLinePlacement { get; init; }
    public double OutputFontSize { get; init; }
    public double PreviewFontSize { get; init; }
    public double OutputHeaderScale { get; init; }
    public int PrompterVisibleLineCount { get; init; }
    public bool MirrorOutput { get; init; }
    public bool ShowNextLine { get; init; }
    public BrandingSettings Branding { get; init; } = new();
}
