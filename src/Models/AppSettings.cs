/*
 * Holds the operator window's persisted settings as a mutable set of properties whose initializers
 * are the defaults. The settings tests show that a malformed or missing file loads as exactly
 * these values, and that nested branding and licence objects survive a save and reload.
 */
using System.IO;

namespace LorneRia.App.Models;

/// <summary>
/// Everything the operator window keeps between runs. The defaults are the view model's starting
/// values, so a first start without a settings file looks the same as before settings load.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Raw string literal whose paragraphs are split by blank lines, which the script parser turns
    /// into separate cues. The settings tests compare a failed load against it.
    /// </summary>
    public const string DefaultScriptText = """
Welcome everyone, and thank you for joining us today.

We are going to move quickly, stay sharp, and keep the room connected.

If you are reading this on the downstage monitor, LorneRia is ready.

Advance manually from the operator controls, or enable local AI follow when the speech engine is connected.
""";

    /// <summary>
    /// Resolved once per process under the user's roaming application data folder. The settings
    /// tests avoid it by giving the settings service their own path.
    /// </summary>
    public static string DefaultSettingsPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorneRia",
        "settings.json");

    public BrandingSettings Branding { get; set; } = new();
    public LicenseSettings License { get; set; } = new();
    public string ScriptText { get; set; } = DefaultScriptText;
    /// <summary>
    /// Zero on a fresh start, which is the first cue.
    /// </summary>
    public int CurrentSegmentIndex { get; set; }
    public double PromptSpeedWordsPerMinute { get; set; } = 145;
    public PrompterReadLinePlacement ReadLinePlacement { get; set; }
    public double OutputFontSize { get; set; } = 74;
    public double PreviewFontSize { get; set; } = 46;
    public double OutputHeaderScale { get; set; } = 1;
    public int PrompterVisibleLineCount { get; set; } = 4;
    public bool MirrorOutput { get; set; }
    public bool ShowNextLine { get; set; } = true;
    public string SelectedAudioDeviceId { get; set; } = string.Empty;
    public string SelectedOutputMonitorId { get; set; } = string.Empty;
    public bool LeftPanelCollapsed { get; set; }
    public bool RightPanelCollapsed { get; set; }
    public bool AutoFollowEnabled { get; set; }
    public string BackupHost { get; set; } = "127.0.0.1";
    public int SyncPort { get; set; } = 52880;
}
