// Core/Services/SupportVaultAttachmentCrypto.cs
namespace Valbenix;

public static class SupportVaultAttachmentLimits
{
    public const int MaximumBytes = 12 * 1024 * 1024;
    /// <summary>
    /// Allows 5 MiB above the 12 MiB file cap, giving 17,825,792 bytes in total.
    /// </summary>
    public const int MaximumRequestBytes = MaximumBytes + 5 * 1024 * 1024;
}
