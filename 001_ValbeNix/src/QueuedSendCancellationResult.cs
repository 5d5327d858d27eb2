/*
 * Record carrying one boolean, Delivered, as the outcome of a queued-send cancellation.
 */
namespace Valbenix;

public record QueuedSendCancellationResult(bool Delivered);
