namespace Valbenix;

// Sent by the client with the username a rename will register.
public sealed record UsernameChange(string Username);
