/*
 * Tests that ProfileAudience values in ProfilePrivacy are written and read as their names,
 * including inside the InterestOverrides map. A number or an unknown name throws JsonException.
 */
using System.Text.Json;

namespace Valbenix.Tests.Core;

public class ProfileAudienceJsonConverterTests
{
    [Fact]
    public void Audiences_travel_as_their_names()
    {
        var privacy = new ProfilePrivacy(ProfileAudience.Friends, ProfileAudience.KineMembers,
            InterestOverrides: new() { ["spoilers"] = ProfileAudience.OnlyMe });

        var json = JsonSerializer.Serialize(privacy);

        // Interests was not passed, yet it serializes as "OnlyMe".
        Assert.Equal("""{"About":"Friends","Photo":"KineMembers","Interests":"OnlyMe","InterestOverrides":{"spoilers":"OnlyMe"}}""", json);
        var back = JsonSerializer.Deserialize<ProfilePrivacy>(json)!;
        Assert.Equal((privacy.About, privacy.Photo, privacy.Interests), (back.About, back.Photo, back.Interests));
        Assert.Equal(ProfileAudience.OnlyMe, back.InterestOverrides!["spoilers"]);
    }

    [Theory]
    [InlineData("""{"About":1}""")] // numbers are not accepted
    [InlineData("""{"About":"Everyone"}""")]
    public void Numbers_and_unknown_names_are_refused(string json) =>
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ProfilePrivacy>(json));
}
