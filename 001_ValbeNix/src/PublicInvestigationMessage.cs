/*
 * Non-sealed record describing one room message: its sender, sequence, creation time, revision,
 * deleted flag and versions.
 */
namespace Valbenix;

public record PublicInvestigationMessage(Guid Id, Guid RoomId, Guid SenderId, string SenderName, long Sequence,
    DateTime CreatedAtUtc, int Revision, bool Deleted, List<MessageVersion> Versions);
