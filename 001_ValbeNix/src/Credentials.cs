/*
 * A username and password carried together as one immutable record.
 */
namespace Valbenix;

public record Credentials(string Username, string Password);
