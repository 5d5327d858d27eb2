namespace Valbenix;

/// <summary>Asks the host to e-mail a password reset code to the account with this address.</summary>
public record PasswordRecoveryRequest(string Email);

/// <summary>Sets a new password with the reset code the host e-mailed.</summary>
public record PasswordReset(string Email, string Code, string NewPassword);
