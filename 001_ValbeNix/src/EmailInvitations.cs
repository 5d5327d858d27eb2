namespace Valbenix;

/// <summary>Asks the host to e-mail a Kine invitation to a friend who has no account yet.</summary>
public sealed record EmailInvitationInput(string Email);
