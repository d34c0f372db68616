namespace LorneRia.App.Models;

/// <summary>
/// One cue of the script: a paragraph, with its position counted from 0.
/// </summary>
public sealed record ScriptSegment(int Index, string Text);
