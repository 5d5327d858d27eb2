namespace Valbenix.Desktop;

/// <summary>Activity cursors only move forward: a tab shows its indicator while the newest known
/// activity is beyond what this account has seen.</summary>
internal static class ActivityCursor
{
    internal static long Advance(long known, long latest) => Math.Max(known, latest);

    internal static bool Unread(long latest, long seen) => latest > seen;

    internal static void MarkSeen(Dictionary<string, long> seen, string key, long latest)
    {
        // Only raises the stored value, never lowers it. A missing key counts as 0, so a latest of
        // 0 or less stores nothing.
        if (latest > seen.GetValueOrDefault(key)) seen[key] = latest;
    }
}
