/*
 * Checks that UsageScreenCatalog.Allows accepts a tab, an optional subtab and an optional modal
 * only when each is a catalogued name, matched case-sensitively, with null or empty meaning
 * absent.
 */
namespace Valbenix.Tests.Core;

public class UsageScreenCatalogTests
{
    [Theory]
    [InlineData("setup", "appearance", "age-setup", true)]
    [InlineData("messages", null, "", true)] // subtab and dialog are optional
    [InlineData("Messages", null, null, false)] // names are exact
    [InlineData("messages", "secret", null, false)]
    [InlineData("messages", null, "secret", false)]
    public void Allows_only_catalogued_screens(string tab, string? subtab, string? modal, bool allowed) =>
        Assert.Equal(allowed, UsageScreenCatalog.Allows(tab, subtab, modal));
}
