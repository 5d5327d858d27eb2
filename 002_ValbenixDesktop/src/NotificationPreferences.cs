/*
 * Decides whether a notification may be shown. Mute choices turn into an end time, and Allows
 * combines the global switch, quiet hours, a global mute and a per-friend mute.
 */
namespace Valbenix.Desktop;

public record MuteDuration(int Minutes, string Label)
{
    public static readonly MuteDuration[] Options =
    {
        new(15, "15 minutes"),
        new(60, "1 hour"),
        new(8 * 60, "8 hours"),
        new(24 * 60, "24 hours"),
        new(0, "Until I turn it back on")
    };

    public override string ToString() => Label;

    /// <summary>
    /// A zero-minute option has no end, so it returns DateTime.MaxValue marked as UTC, which any
    /// real time compares below.
    /// </summary>
    public DateTime Until(DateTime now) => Minutes == 0
        ? DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc)
        : now.AddMinutes(Minutes);
}

public static class NotificationPolicy
{
    /// <summary>
    /// Minutes count from midnight, 0 to 1439. Any out-of-range input gives false, and equal bounds
    /// mean all day. When start exceeds end the window wraps past midnight: start 1320 and end 420
    /// cover minute 30.
    /// </summary>
    public static bool WithinQuietHours(int startMinute, int endMinute, int minute)
    {
        if (startMinute is < 0 or >= 1440 || endMinute is < 0 or >= 1440 || minute is < 0 or >= 1440)
            return false;
        if (startMinute == endMinute) return true;
        return startMinute < endMinute
            ? minute >= startMinute && minute < endMinute
            : minute >= startMinute || minute < endMinute;
    }

    public static bool QuietHoursActive(LocalData data, DateTime utcNow) =>
        data.QuietHoursEnabled
        && WithinQuietHours(
            data.QuietHoursStartMinute,
            data.QuietHoursEndMinute,
            (int)utcNow.ToLocalTime().TimeOfDay.TotalMinutes);

    /// <summary>
    /// Quiet hours convert now from UTC to local time, while the mute end times are compared with
    /// now directly.
    /// </summary>
    public static bool Allows(
        LocalData data, Guid friend, DateTime now) =>
        data.NotificationsEnabled
        && !QuietHoursActive(data, now)
        && !(data.NotificationsMutedUntil is { } all && all > now)
        && !(data.FriendMutedUntil.TryGetValue(friend, out var one) && one > now);
}
