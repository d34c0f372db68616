namespace LorneRia.App.Models;

/// <summary>
/// Where heard speech was placed in the script. WordIndex counts the cue's words read so far, out
/// of WordCount; Score runs from 0 to 1; Detail says what matched.
/// </summary>
public sealed record RecognitionMatch(int SegmentIndex, int WordIndex, int WordCount, double Score, string Detail);
