/*
 * Declares immutable record types for profile edits, photo requests, friend requests and avatar
 * choices; being records, their instances compare by value rather than by reference.
 */
namespace Valbenix;

using System;

public record ProfileUpdate(string AboutMe, long ExpectedRevision, string? Headline = null, ProfilePrivacy? Privacy = null);

public record ProfilePhotoOpen(long Revision, bool Reveal = false, bool Thumbnail = false);

public record ProfileFriendRequest(Guid UserId, FriendRequestOrigin? Origin = null);
/// <summary>
/// Origin and context carry the same optional room, message and interest fields, but context also
/// requires a Label.
/// </summary>
public record FriendRequestOrigin(string Kind, Guid? RoomId = null, Guid? MessageId = null, string? InterestKey = null);
public record FriendRequestContext(string Kind, string Label, Guid? RoomId = null, Guid? MessageId = null, string? InterestKey = null);

public record ProfilePhotoStatus(long Revision, bool HasPhoto, bool Visible, bool CanReveal, bool AuthorBanned = false);

public record ProfilePokemonAvatarChoice(Guid? PokemonId, long ExpectedRevision);
