using System;

namespace Valbenix;

/// <summary>
/// Per-friendship content negotiation state.
/// </summary>
public sealed record ContentAgreement(
    Guid FriendId,
    /// <summary>
    /// The content summary shared for this friendship.
    /// </summary>
    ContentSummary Shared,
    /// <summary>
    /// Version string of the agreement being acknowledged.
    /// </summary>
    string Version,
    /// <summary>True if this side has acknowledged the latest version.</summary>
    bool YouAcknowledged,
    /// <summary>
    /// True if the peer has acknowledged this version.
    /// </summary>
    bool TheyAcknowledged,
    /// <summary>
    /// True while the agreement still has to be reached.
    /// </summary>
    bool RequiresAgreement = true,
    /// <summary>
    /// True when this device has no age set up yet.
    /// </summary>
    bool AgeSetupRequired = false,
    /// <summary>
    /// True when this device has an adult and the friend has a teen.
    /// </summary>
    bool AdultTalkingToTeen = false
);
