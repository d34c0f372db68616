/*
 * Tests splitting a script into paragraph segments and matching recognised speech against them. A
 * shared four-paragraph script feeds the matcher, which returns a segment and word position, or
 * null when too few words agree. The last case shows it searches back no further than one cue
 * before the current index.
 */
using LorneRia.App.Models;
using LorneRia.App.Services;

namespace LorneRia.App.Tests;

public class ScriptTests
{
    private static readonly IReadOnlyList<ScriptSegment> Segments = ScriptParser.Parse(
        "Welcome everyone, and thank you for joining us today.\n\n" +
        "We are going to move quickly and stay sharp tonight.\n\n" +
        "The downstage monitor shows the next cue in order.\n\n" +
        "Advance manually from the operator controls when needed.");

    [Fact]
    public void Parse_GivesOneSegmentPerParagraph_JoiningItsLines()
    {
        // CRLF and LF both end lines, and a run of blank or whitespace-only lines counts as one
        // break. Lines inside a paragraph are joined with one space, with outer whitespace
        // trimmed.
        var segments = ScriptParser.Parse("  First line\r\nstill first.\r\n\r\n\r\n   \nSecond one.\n");

        Assert.Equal(
            [new ScriptSegment(0, "First line still first."), new ScriptSegment(1, "Second one.")],
            segments);
    }

    [Fact]
    public void Match_PlacesSpokenWordsOnTheirCueAndWord()
    {
        var match = new LocalScriptFollowerService().Match(Segments, 0, "We are going to move quickly");

        Assert.NotNull(match);
        Assert.Equal(1, match.SegmentIndex);
        // Six spoken words put the position at word 6 of the ten-word second cue.
        Assert.Equal(6, match.WordIndex);
        Assert.Equal(10, match.WordCount);
    }

    [Fact]
    public void Match_GivesNullWhenTooFewWordsAgree()
    {
        Assert.Null(new LocalScriptFollowerService().Match(Segments, 0, "completely unrelated chatter about lunch orders"));
    }

    [Fact]
    public void Match_LooksBackOnlyToTheCueBeforeTheCurrentOne()
    {
        var follower = new LocalScriptFollowerService();
        // Lowercase and without punctuation, so a match here means words are compared regardless
        // of case and commas.
        const string firstCue = "welcome everyone and thank you for joining us";

        // From cue 1, cue 0 is one back and matches. From cue 2 it is two back and is not
        // searched.
        Assert.Equal(0, follower.Match(Segments, 1, firstCue)?.SegmentIndex);
        Assert.Null(follower.Match(Segments, 2, firstCue));
    }
}
