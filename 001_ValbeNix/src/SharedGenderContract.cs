/*
 * Record that holds a single gender value as one string.
 */
namespace Valbenix;

public record SharedGender(string Gender);
