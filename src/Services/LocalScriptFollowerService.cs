/*
 * Locates the current reading position in a script by comparing recently recognized text with
 * nearby script segments. Match looks at up to five segments starting one before the current
 * index. ScoreSegment tries several trailing windows of the recognized words against each segment,
 * and GetOrderedMatch counts how many of those words appear in script order. The highest-scoring
 * segment is returned with the word position reached, or null when no segment reaches the
 * threshold.
 */
using LorneRia.App.Models;

namespace LorneRia.App.Services;

public sealed class LocalScriptFollowerService
{
    /// <summary>
    /// Minimum clamped coverage score; when the best segment scores below this, Match returns null.
    /// </summary>
    private const double MatchThreshold = 0.42;

    public RecognitionMatch? Match(
        IReadOnlyList<ScriptSegment> segments,
        int currentIndex,
        string recognizedText)
    {
        if (segments.Count == 0 || string.IsNullOrWhiteSpace(recognizedText))
        {
            return null;
        }

        var recognizedWords = ScriptParser.GetNormalizedWords(recognizedText);
        if (recognizedWords.Length == 0)
        {
            return null;
        }

        // For example, with 10 segments, currentIndex 3 scans segments 2 to 6 and currentIndex 0
        // scans 0 to 4. Near the end the count shrinks: with 4 segments and currentIndex 3 only 2
        // and 3 are scanned.
        var start = Math.Max(0, currentIndex - 1);
        var count = Math.Min(5, segments.Count - start);
        RecognitionMatch? best = null;

        foreach (var index in Enumerable.Range(start, count))
        {
            var scriptWords = ScriptParser.GetNormalizedWords(segments[index].Text);
            if (scriptWords.Length == 0)
            {
                continue;
            }

            var phraseMatch = ScoreSegment(index, scriptWords, recognizedWords);
            // Only a strictly higher score replaces best, so on a tie the earlier segment is kept.
            if (phraseMatch is not null && (best is null || phraseMatch.Score > best.Score))
            {
                best = phraseMatch;
            }
        }

        if (best is null || best.Score < MatchThreshold)
        {
            return null;
        }

        return best;
    }

    /// <summary>
    /// Scores the last 5, 8, 12, 18, 28 and 40 recognized words and keeps the window with the
    /// highest score. When fewer words have been recognized than a window holds, the windows give
    /// identical results.
    /// </summary>
    private static RecognitionMatch? ScoreSegment(
        int segmentIndex,
        string[] segmentWords,
        string[] recognizedWords)
    {
        RecognitionMatch? best = null;

        foreach (var windowSize in new[] { 5, 8, 12, 18, 28, 40 })
        {
            var recent = recognizedWords
                .Skip(Math.Max(0, recognizedWords.Length - windowSize))
                .ToArray();
            if (recent.Length == 0)
            {
                continue;
            }

            var matched = GetOrderedMatch(segmentWords, recent);
            if (matched.MatchedWords == 0)
            {
                continue;
            }

            var meaningfulWords = recent.Count(word => word.Length >= 2);
            // The denominator is the number of meaningful words in the window, at least 3 and
            // capped by the segment length and by 16. For example, 8 meaningful words against a
            // 20-word segment with 6 matched gives 6/8 = 0.75, plus 0.12 if three matched words
            // were consecutive.
            var requiredWords = Math.Min(Math.Max(3, meaningfulWords), Math.Min(segmentWords.Length, 16));
            var coverage = (double)matched.MatchedWords / requiredWords;
            if (matched.LongestRun >= 3)
            {
                coverage += 0.12;
            }

            // Clamped because the run bonus, or more matches than the capped denominator, can push
            // the ratio above 1.
            coverage = Math.Clamp(coverage, 0, 1);
            // One past the last matched script word, so it reads as the number of segment words
            // reached.
            var observedWord = Math.Clamp(matched.LastWordIndex + 1, 0, segmentWords.Length);
            var candidate = new RecognitionMatch(
                segmentIndex,
                observedWord,
                segmentWords.Length,
                coverage,
                $"{matched.MatchedWords}/{requiredWords} ordered words, word {observedWord}/{segmentWords.Length}");
            if (best is null || candidate.Score > best.Score)
            {
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// Matches greedily in order, retried from every segment start: each recognized word of two or
    /// more characters jumps to its next occurrence at or after the current position. For example,
    /// segment "we go to the sea" against "go the sea" matches at 1, 3 and 4, giving 3 matches,
    /// last index 4 and longest run 2.
    /// </summary>
    private static (int MatchedWords, int LastWordIndex, int LongestRun) GetOrderedMatch(
        string[] segmentWords,
        string[] recognizedWords)
    {
        var bestMatchedWords = 0;
        var bestLastWordIndex = -1;
        var bestLongestRun = 0;

        // Later starts can only match as many words or fewer, but for repeated words they can end
        // later, which the tie-break below prefers.
        for (var startSegmentWord = 0; startSegmentWord < segmentWords.Length; startSegmentWord++)
        {
            var segmentWordIndex = startSegmentWord;
            var matchedWords = 0;
            var lastWordIndex = -1;
            var currentRun = 0;
            var longestRun = 0;

            foreach (var recognizedWord in recognizedWords)
            {
                if (recognizedWord.Length < 2)
                {
                    continue;
                }

                var foundIndex = FindNextWord(segmentWords, segmentWordIndex, recognizedWord);
                if (foundIndex < 0)
                {
                    // A word not found ahead resets the run, while words under two characters are
                    // skipped without resetting it.
                    currentRun = 0;
                    continue;
                }

                matchedWords++;
                currentRun = foundIndex == lastWordIndex + 1 ? currentRun + 1 : 1;
                longestRun = Math.Max(longestRun, currentRun);
                lastWordIndex = foundIndex;
                segmentWordIndex = foundIndex + 1;

                // Stops once the segment's last word is matched, since no later position remains.
                if (segmentWordIndex >= segmentWords.Length)
                {
                    break;
                }
            }

            if (matchedWords > bestMatchedWords ||
                (matchedWords == bestMatchedWords && lastWordIndex > bestLastWordIndex))
            {
                bestMatchedWords = matchedWords;
                bestLastWordIndex = lastWordIndex;
                bestLongestRun = longestRun;
            }
        }

        return (bestMatchedWords, bestLastWordIndex, bestLongestRun);
    }

    /// <summary>
    /// Linear search from startIndex; returns -1 when the word does not occur at or after it.
    /// </summary>
    private static int FindNextWord(string[] words, int startIndex, string recognizedWord)
    {
        for (var index = startIndex; index < words.Length; index++)
        {
            if (string.Equals(words[index], recognizedWord, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }
}
