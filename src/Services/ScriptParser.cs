using System.Text.RegularExpressions;
using LorneRia.App.Models;

namespace LorneRia.App.Services;

public static class ScriptParser
{
    private static readonly Regex WordPattern = new(@"[\p{L}\p{N}'’]+", RegexOptions.Compiled);

    /// <summary>
    /// One segment per paragraph. Blank lines separate paragraphs, a paragraph's lines are trimmed
    /// and joined with single spaces, and empty paragraphs are skipped.
    /// </summary>
    public static IReadOnlyList<ScriptSegment> Parse(string text)
    {
        var segments = new List<ScriptSegment>();
        var paragraph = new List<string>();
        foreach (var line in text.Split('\n').Append(string.Empty))
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0)
            {
                paragraph.Add(trimmed);
                continue;
            }

            if (paragraph.Count > 0)
            {
                segments.Add(new ScriptSegment(segments.Count, string.Join(' ', paragraph)));
                paragraph.Clear();
            }
        }

        return segments;
    }

    /// <summary>
    /// Lower-case words with punctuation stripped. Apostrophes are dropped inside a word, so
    /// "Don't" gives "dont"; other punctuation separates words.
    /// </summary>
    public static string[] GetNormalizedWords(string text)
    {
        return WordPattern.Matches(text.ToLowerInvariant())
            .Select(match => match.Value.Replace("'", string.Empty).Replace("’", string.Empty))
            .Where(word => word.Length > 0)
            .ToArray();
    }

    public static string NormalizeForMatching(string text)
    {
        return string.Join(' ', GetNormalizedWords(text));
    }
}
