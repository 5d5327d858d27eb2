using System.IO;

namespace Valbenix.Desktop;

/// <summary>Folders where Kine keeps pictures are marked hidden, so that Windows photo views and
/// search do not list a person's private images.</summary>
internal static class AppPictureFolders
{
    /// <summary>
    /// Best effort: folders that are missing, unreadable or locked are left as they are. Existing
    /// attributes are kept.
    /// </summary>
    internal static void HideIfExists(string? directory)
    {
        try
        {
            if (string.IsNullOrEmpty(directory)) return;
            var info = new DirectoryInfo(directory);
            if (info.Exists && (info.Attributes & FileAttributes.Hidden) == 0) info.Attributes |= FileAttributes.Hidden;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Unlike hiding, creation errors propagate. Null or empty does nothing.
    /// </summary>
    internal static void EnsureHiddenDirectory(string? directory)
    {
        if (string.IsNullOrEmpty(directory)) return;
        Directory.CreateDirectory(directory);
        HideIfExists(directory);
    }
}
