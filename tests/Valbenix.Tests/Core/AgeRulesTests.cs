namespace Valbenix.Tests.Core;

/// <summary>
/// Age counts completed years, so the birthday itself adds the year; registration needs 13 by today
/// and refuses a birth date after today.
/// </summary>
public class AgeRulesTests
{
    [Theory]
    [InlineData("2010-06-15", "2023-06-14", 12)] // the day before the birthday
    [InlineData("2010-06-15", "2023-06-15", 13)] // on the birthday
    public void Age_counts_completed_years(string birth, string today, int age) =>
        Assert.Equal(age, AgeRules.Age(DateOnly.Parse(birth), DateOnly.Parse(today)));

    [Theory]
    [InlineData("2010-06-15", "2023-06-15", true)]
    [InlineData("2010-06-16", "2023-06-15", false)] // one day short of 13
    [InlineData("2023-06-16", "2023-06-15", false)] // born in the future
    public void Registration_needs_age_13(string birth, string today, bool allowed) =>
        Assert.Equal(allowed, AgeRules.CanRegister(DateOnly.Parse(birth), DateOnly.Parse(today)));
}
