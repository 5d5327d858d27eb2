/*
 * Request payload carrying only the desired blocked-or-unblocked flag.
 */
namespace Valbenix;

public record UserBlockChoice(bool Blocked);
