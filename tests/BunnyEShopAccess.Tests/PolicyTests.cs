/*
 * Unit checks for the pure policy helpers: spoken-number trimming, markup cleaning, the
 * auto-dialogue toggle result, the subtitle speech mode cycle, market row item parsing and quote
 * matching, and vertical key navigation. Each test calls a static helper or one policy object
 * directly, with no controller or game frame involved.
 */
using Xunit;

namespace BunnyEShopAccess.Tests;

public class PolicyTests
{
    /// <summary>
    /// The third case shows that zeros are kept inside dates, times, grouped numbers, version
    /// strings and letter-prefixed codes. Only a standalone digit run such as 007, or the 00 before
    /// a decimal point, loses its leading zeros.
    /// </summary>
    [Theory]
    [InlineData("第007天", "第7天")]
    [InlineData("00.50元", "0.50元")]
    [InlineData("2024-01-05 09:05 1,000 v1.02.3 A007", "2024-01-05 09:05 1,000 v1.02.3 A007")]
    public void SpeechTextDropsLeadingZerosOfBareNumbersOnly(string text, string spoken) =>
        Assert.Equal(spoken, SpeechTextFormatter.Format(text));

    /// <summary>
    /// An unclosed tag takes the rest of the text with it, so the second case keeps only the part
    /// before it. Whitespace-only input cleans to an empty string.
    /// </summary>
    [Theory]
    [InlineData("<color=red>售价</color>\r\n  100 ", "售价 100")]
    [InlineData("库存 <b 未闭合", "库存")]
    [InlineData(" \t ", "")]
    public void SanitizerRemovesMarkupAndCollapsesWhitespace(string value, string clean) =>
        Assert.Equal(clean, TextSanitizer.Clean(value));

    [Fact]
    public void AutoDialogueToggleReportsWhatTheGameEndedWith()
    {
        bool mode = false;
        // The result is judged by what the getter returns after the setter runs. A setter that
        // does nothing therefore yields Unchanged rather than Enabled.
        Assert.Equal(AutoDialoguePolicy.Result.Enabled, AutoDialoguePolicy.Toggle(() => mode, value => mode = value));
        Assert.Equal(AutoDialoguePolicy.Result.Disabled, AutoDialoguePolicy.Toggle(() => mode, value => mode = value));
        Assert.Equal(AutoDialoguePolicy.Result.Unchanged, AutoDialoguePolicy.Toggle(() => false, _ => { }));
        // With every argument true, the policy still declines to handle.
        Assert.False(AutoDialoguePolicy.ShouldHandle(true, true, true));
    }

    [Fact]
    public void SubtitleModesCycleAndSkipTheSnapshotAfterAToggle()
    {
        var policy = new DialogueSpeechPolicy();
        Assert.True(policy.ShouldRead(true, "……"));
        // After each Toggle, the first BeginSnapshot returns false, so the snapshot right after a
        // mode change is skipped. In the second mode, only a line with false as its first argument
        // and real text is read.
        policy.Toggle();
        Assert.False(policy.BeginSnapshot());
        Assert.True(policy.BeginSnapshot());
        Assert.Equal("subtitles_partial", policy.AnnouncementKey);
        Assert.False(policy.ShouldRead(true, "你好"));
        Assert.False(policy.ShouldRead(false, "……"));
        Assert.True(policy.ShouldRead(false, "你好"));
        policy.Toggle();
        // The third mode reports false for both snapshots, and one more Toggle wraps back to All,
        // so the cycle has three modes.
        Assert.False(policy.BeginSnapshot());
        Assert.False(policy.BeginSnapshot());
        policy.Toggle();
        Assert.Equal(DialogueSpeechPolicy.SpeechMode.All, policy.Mode);
    }

    [Theory]
    [InlineData("itemButtonClickExp(12,3);tf.select_market_type=1", 3, true, 12)]
    [InlineData("itemButtonClickExp(12,3);tf.select_market_type=1", 4, false, 0)]
    [InlineData("itemButtonClickExp(12,3)", 3, false, 0)]
    public void MarketRowItemComesFromItsOwnClickExpression(string expression, int row, bool found, int item)
    {
        // A match needs the row to equal the second number in the call and needs the market-type
        // assignment after it. On a miss, itemId comes back as 0.
        Assert.Equal(found, MarketRetailPricePolicy.TryReadItemId(expression, row, out int itemId));
        Assert.Equal(item, itemId);
    }

    [Theory]
    [InlineData("苹果", "<b>苹果</b>", "1,200", true)]
    [InlineData("苹果", "梨", "1,200", false)]
    [InlineData("苹果", "苹果", "0", false)]
    [InlineData("", "", "5", false)]
    public void MarketQuoteMustNameTheShownProductWithAPositivePrice(string shown, string native, string price, bool matches) =>
        Assert.Equal(matches, MarketRetailPricePolicy.MatchesQuote(shown, native, price));

    [Fact]
    public void OnlyOneVerticalKeyMoves()
    {
        Assert.Equal(1, LinearNavigationPolicy.GetOffset(false, true, true, false));
        Assert.Equal(-1, LinearNavigationPolicy.GetOffset(true, false, false, true));
        Assert.Equal(0, LinearNavigationPolicy.GetOffset(true, true, false, false));
    }
}
