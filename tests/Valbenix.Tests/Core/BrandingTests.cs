/*
 * Checks that Branding.CommunityFor(adult) returns the full about text for adults and the youth
 * text otherwise, and how the adult text is put together from parts.
 */
namespace Valbenix.Tests.Core;

public class BrandingTests
{
    [Fact]
    public void Adults_get_the_full_about_text()
    {
        var about = Branding.CommunityFor(adult: true);

        Assert.Equal(Branding.AboutCommunity, about);
        Assert.StartsWith("ABOUT Kine\n" + Branding.CommunityIntroduction + "\n\n", about);
        Assert.EndsWith("\n\nABOUT AI\n" + Branding.CommunityAiStatement, about);
        // Each statement must appear in CommunityValues as its heading, a newline, then its text.
        Assert.All(Branding.CommunityStatements, s => Assert.Contains(s.Heading + "\n" + s.Text, Branding.CommunityValues));
        Assert.EndsWith("\n\n" + Branding.CommunityHost, Branding.CommunityValues);
    }

    [Fact]
    public void Teens_get_the_youth_text_with_its_age_limits()
    {
        var youth = Branding.CommunityFor(adult: false);

        Assert.StartsWith(Branding.YouthCommunity + "\n\n", youth);
        Assert.Contains("unavailable in conversations involving anyone under 18", youth);
        // The first adult statement's heading must be absent, so the youth text does not include
        // the adult statements.
        Assert.DoesNotContain(Branding.CommunityStatements[0].Heading, youth);
    }
}
