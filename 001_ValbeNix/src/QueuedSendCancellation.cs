/*
 * Positional record naming the single Guid target, To, whose queued send is cancelled.
 */
namespace Valbenix;

public record QueuedSendCancellation(Guid To);
