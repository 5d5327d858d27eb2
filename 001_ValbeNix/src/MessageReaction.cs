/*
 * Immutable value record pairing a reaction key with its count and a Mine flag.
 */
namespace Valbenix;

public sealed record MessageReaction(string Key, int Count, bool Mine);
