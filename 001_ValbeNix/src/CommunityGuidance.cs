// Core/Services/CommunityGuidance.cs
namespace Valbenix;

public static class CommunityGuidanceLimits
{
    public const int TitleCharacters = 160;
    public const int BodyCharacters = 2_000_000;
    public const int NoteCharacters = 1000;
    /// <summary>
    /// Computed as a long: 16 × 1024 × 1024 = 16,777,216 bytes.
    /// </summary>
    public const long RequestBytes = 16L * 1024 * 1024;
}
