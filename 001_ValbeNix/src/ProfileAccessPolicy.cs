/*
 * Audience levels for a profile, serialized to JSON through ProfileAudienceJsonConverter.
 */
using System.Text.Json.Serialization;

namespace Valbenix;

[JsonConverter(typeof(ProfileAudienceJsonConverter))]
public enum ProfileAudience
{
    OnlyMe = 0,
    Friends = 1,
    KineMembers = 2
}
