namespace Valbenix.Desktop;

/// <summary>Thrown when a chosen picture is not a profile photo Kine can accept.</summary>
public sealed class UnsupportedImageException()
    : Exception("Profile photos can be JPG, PNG, GIF, or WebP and must be 2 MB or smaller.");

/// <summary>Size rules a profile photo is checked against before it is uploaded.</summary>
public static class ProfileImagePolicy
{
    public const int MaximumSide = 8192;

    /// <summary>
    /// Only dimensions are checked here: each side must be 1 to 8192, so 0 × 100 or 9000 × 10
    /// throws.
    /// </summary>
    public static void Validate(int width, int height)
    {
        if (width < 1 || height < 1 || width > MaximumSide || height > MaximumSide)
            throw new UnsupportedImageException();
    }
}
