/*
 * Holds one room's consent state: shared content, version, agreement and age flags, caller and
 * group acknowledgement, and members.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Valbenix;

public sealed record RoomConsent(
    Guid RoomId,
    ContentSummary? Shared,
    string Version,
    bool RequiresAgreement,
    bool AgeSetupRequired,
    bool YouAcknowledged,
    bool AllAcknowledged,
    List<RoomConsentMember> Members,
    bool AdultTalkingToTeen = false,
    bool PublicTeenAudience = false);
