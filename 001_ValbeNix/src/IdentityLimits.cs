namespace Valbenix;

/// <summary>Text limits shared by the client and the host for profile posts.</summary>
public static class IdentityLimits
{
    /// <summary>Longest body of a personal post, comment or reply.</summary>
    public const int PostBodyMaximum = 5000;
}
