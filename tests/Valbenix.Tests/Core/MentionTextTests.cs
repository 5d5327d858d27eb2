/*
 * Tests MentionText: Usernames pulls @mentions out of text and skips addresses, links and names of
 * the wrong length. TryCompletion finds the mention being typed at the caret. AllowsNotification
 * and RequireMode handle the notification mode names.
 */
namespace Valbenix.Tests.Core;

public class MentionTextTests
{
    [Fact]
    public void Usernames_lists_each_mention_once_in_order() =>
        Assert.Equal(["Ash", "misty_99"], MentionText.Usernames("Hey @Ash, @misty_99 and @ash again!"));

    [Theory]
    [InlineData("mail me at ash@example.com")] // part of a word or address
    [InlineData("@ab is too short")]
    [InlineData("@abcdefghijklmnopqrstuvwxyz1234567 is too long")]
    [InlineData("see www.example.com,@ash")] // inside a link
    [InlineData("see https://example.com/(@ash)")]
    [InlineData(null)]
    public void Usernames_ignores_what_is_not_a_mention(string? text) =>
        Assert.Empty(MentionText.Usernames(text));

    [Fact]
    public void Usernames_refuses_overlong_text() =>
        Assert.Throws<ArgumentException>(() => MentionText.Usernames(new string('a', 100_001)));

    [Theory]
    [InlineData("hello @", 7, 6, "")]
    [InlineData("@ash and more", 4, 0, "ash")]
    public void Completion_finds_the_mention_being_typed(string text, int caret, int start, string prefix)
    {
        Assert.True(MentionText.TryCompletion(text, caret, out var foundStart, out var foundPrefix));
        Assert.Equal((start, prefix), (foundStart, foundPrefix));
    }

    [Theory]
    [InlineData("hello as", 8)] // no @
    [InlineData("mail me@ex", 10)] // @ inside a word
    [InlineData("see https://x.io/(@ab", 21)] // inside a link
    [InlineData("@abcdefghijklmnopqrstuvwxyz1234567", 34)] // prefix over 32 characters
    [InlineData("hello @as", 10)] // caret outside the text
    public void Completion_declines_outside_a_mention(string text, int caret)
    {
        Assert.False(MentionText.TryCompletion(text, caret, out var start, out var prefix));
        // On refusal the out values are always -1 and "".
        Assert.Equal((-1, ""), (start, prefix));
    }

    [Theory]
    [InlineData("All", false, false, true)]
    [InlineData("RepliesAndMentions", false, true, true)]
    [InlineData("RepliesAndMentions", false, false, false)]
    [InlineData("Muted", true, true, false)]
    [InlineData("Unknown", true, true, false)]
    public void Notification_follows_the_chosen_mode(string mode, bool mentioned, bool replied, bool allowed) =>
        Assert.Equal(allowed, MentionText.AllowsNotification(mode, mentioned, replied));

    [Fact]
    public void RequireMode_accepts_only_known_modes()
    {
        Assert.Equal("Muted", MentionText.RequireMode("Muted"));
        // Mode names are case-sensitive, and null is refused.
        Assert.Throws<ArgumentException>(() => MentionText.RequireMode("muted"));
        Assert.Throws<ArgumentException>(() => MentionText.RequireMode(null));
    }
}
