/*
 * Tests MessageVersions: Encode writes an edit history behind a fixed header. Decode reads it back
 * after checking it against the message's revision, and turns plain text into a single version at
 * that revision and receive time.
 */
namespace Valbenix.Tests.Core;

public class MessageVersionsTests
{
    static readonly DateTime At = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    [Fact]
    public void Edit_history_round_trips()
    {
        List<MessageVersion> versions = [new(1, At, "helo"), new(2, At.AddMinutes(1), "hello")];

        var text = MessageVersions.Encode(versions);

        Assert.StartsWith("ValbenixHistory/v1\n", text);
        // The time passed to Decode goes unused here, because the timestamps come from the
        // history.
        Assert.Equal(versions, MessageVersions.Decode(text, 2, DateTime.UtcNow));
    }

    [Fact]
    public void Plain_text_is_a_single_version_received_now() =>
        Assert.Equal([new MessageVersion(3, At, "just text")], MessageVersions.Decode("just text", 3, At));

    [Fact]
    public void History_that_disagrees_with_the_message_revision_is_refused()
    {
        var text = MessageVersions.Encode([new(1, At, "a"), new(2, At, "b")]);
        // The last version is 2 while the message says revision 3, so it is refused.
        Assert.Throws<InvalidDataException>(() => MessageVersions.Decode(text, 3, At));
    }

    [Fact]
    public void Invalid_histories_are_refused()
    {
        // An empty list, a revision gap from 1 to 3, text over 180 characters, and an empty
        // decoded list are all refused.
        Assert.Throws<InvalidDataException>(() => MessageVersions.Encode([]));
        Assert.Throws<InvalidDataException>(() => MessageVersions.Encode([new(1, At, "a"), new(3, At, "b")]));
        Assert.Throws<InvalidDataException>(() => MessageVersions.Encode([new(1, At, new string('a', 181))]));
        Assert.Throws<InvalidDataException>(() => MessageVersions.Decode("ValbenixHistory/v1\n[]", 1, At));
    }
}
