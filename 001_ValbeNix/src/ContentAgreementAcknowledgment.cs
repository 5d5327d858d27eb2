using System;
using Valbenix;

namespace Valbenix;

/// <summary>
/// Wire envelope a peer sends to acknowledge a content agreement version.
/// </summary>
public sealed record ContentAgreementAcknowledgment(
    // Stable identity of the agreed version.
    string Version
);
