namespace Valbenix;

// One row of the vault-recovery operational record: which actor opened which owner's vault,
// under which ticket and when.
//
// Raw names + timestamp are the provenance: the challenge "you read my vault" must be
// answerable from this record alone.
//
// Reason is the ticket's free-text justification.
public sealed record VaultRecoveryAuditEntry(
    long Id,
    string ActorUsername,
    string ActorDisplayName,
    string OwnerUsername,
    string OwnerDisplayName,
    Guid TicketId,
    DateTime AtUtc,
    string Reason);
