/*
 * Tests VideoLinks. Extract pulls distinct web links from free text as absolute URIs. VideoId
 * reads an 11-character id only from YouTube video paths, and Canonical builds the watch address
 * from an id. RequiresVideoConsent and ReceivingEnabled turn a classification, message text and
 * content preferences into yes or no.
 */
namespace Valbenix.Tests.Core;

public class VideoLinksTests
{
    [Fact]
    public void Extract_finds_each_link_once_without_trailing_punctuation()
    {
        var links = VideoLinks.Extract("Watch www.youtube.com/watch?v=dQw4w9WgXcQ, then youtu.be/dQw4w9WgXcQ! (see http://example.com/a.) http://example.com/a");

        Assert.Equal(
            ["https://www.youtube.com/watch?v=dQw4w9WgXcQ", "https://youtu.be/dQw4w9WgXcQ", "http://example.com/a"],
            links.Select(u => u.AbsoluteUri));
        Assert.Empty(VideoLinks.Extract("no links, just youtube talk"));
        Assert.Empty(VideoLinks.Extract(null!));
    }

    [Theory]
    [InlineData("https://youtu.be/dQw4w9WgXcQ?t=5", "dQw4w9WgXcQ")]
    [InlineData("https://m.youtube.com/watch?feature=share&v=dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube-nocookie.com/embed/dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://youtube.com./live/dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/watch?v=short", null)] // not an 11-character id
    [InlineData("https://www.youtube.com/channel/dQw4w9WgXcQ", null)] // not a video path
    [InlineData("https://notyoutube.com/watch?v=dQw4w9WgXcQ", null)] // not a YouTube host
    public void VideoId_reads_only_youtube_video_addresses(string url, string? id) =>
        Assert.Equal(id, VideoLinks.VideoId(new Uri(url)));

    [Fact]
    public void Canonical_is_the_watch_address() =>
        Assert.Equal("https://www.youtube.com/watch?v=dQw4w9WgXcQ", VideoLinks.Canonical("dQw4w9WgXcQ"));

    [Theory]
    [InlineData(false, "https://youtu.be/dQw4w9WgXcQ", false)] // a classification wins over the text
    [InlineData(null, "see www.example.com", true)]
    [InlineData(null, "plain text", false)]
    public void Video_consent_follows_classification_then_links(bool? classified, string text, bool required) =>
        Assert.Equal(required, VideoLinks.RequiresVideoConsent(classified, text));

    [Theory]
    [InlineData("ask", true)]
    [InlineData("block", false)]
    public void Receiving_videos_needs_show_or_ask(string mode, bool enabled)
    {
        // Only the videos mode is set; the other arguments are false or empty.
        var prefs = new ContentPreferences(new() { ["videos"] = mode }, false, [], []);
        Assert.Equal(enabled, VideoLinks.ReceivingEnabled(prefs, Guid.NewGuid()));
    }
}
