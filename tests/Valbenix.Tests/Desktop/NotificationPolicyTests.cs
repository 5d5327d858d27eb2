/*
 * Tests NotificationPolicy. WithinQuietHours checks a minute of the day against a start and end
 * window, and QuietHoursActive applies it to local time only when quiet hours are enabled. Allows
 * combines the global switch, quiet hours, a global mute and per-friend mutes. Each MuteDuration
 * option turns a mute choice into an end time.
 */
using Valbenix.Desktop;

namespace Valbenix.Tests.Desktop;

public class NotificationPolicyTests
{
    /// <summary>
    /// Times are minutes since midnight, so 17 * Hour is 1020.
    /// </summary>
    const int Hour = 60;

    [Fact]
    public void A_daytime_window_includes_its_start_and_ends_before_its_end()
    {
        Assert.True(NotificationPolicy.WithinQuietHours(9 * Hour, 17 * Hour, 9 * Hour));
        Assert.True(NotificationPolicy.WithinQuietHours(9 * Hour, 17 * Hour, 17 * Hour - 1));
        Assert.False(NotificationPolicy.WithinQuietHours(9 * Hour, 17 * Hour, 17 * Hour));
    }

    [Fact]
    public void A_night_window_runs_past_midnight()
    {
        // When the start is after the end, the window wraps midnight: 22:00 to 08:00 covers 1410
        // and 0 but not 480.
        Assert.True(NotificationPolicy.WithinQuietHours(22 * Hour, 8 * Hour, 23 * Hour + 30));
        Assert.True(NotificationPolicy.WithinQuietHours(22 * Hour, 8 * Hour, 0));
        Assert.False(NotificationPolicy.WithinQuietHours(22 * Hour, 8 * Hour, 8 * Hour));
    }

    [Fact]
    public void The_same_start_and_end_is_quiet_all_day()
    {
        // An equal start and end, 360 and 360, count as the whole day.
        Assert.True(NotificationPolicy.WithinQuietHours(6 * Hour, 6 * Hour, 18 * Hour));
    }

    [Fact]
    public void Minutes_outside_the_day_never_count_as_quiet()
    {
        // An end of 1440 or a current minute of 1440 lies outside 0 to 1439, so neither case is
        // quiet.
        Assert.False(NotificationPolicy.WithinQuietHours(0, 24 * Hour, 12 * Hour));
        Assert.False(NotificationPolicy.WithinQuietHours(22 * Hour, 8 * Hour, 24 * Hour));
    }

    [Fact]
    public void Quiet_hours_follow_the_local_clock_and_only_when_enabled()
    {
        // This is 23:00 local time converted to UTC, so the check must convert back to local time
        // to see minute 1380.
        var lateEvening = DateTime.Today.AddHours(23).ToUniversalTime();
        var data = new LocalData { QuietHoursEnabled = true, QuietHoursStartMinute = 22 * Hour, QuietHoursEndMinute = 8 * Hour };

        Assert.True(NotificationPolicy.QuietHoursActive(data, lateEvening));
        Assert.False(NotificationPolicy.QuietHoursActive(data, lateEvening.AddHours(-12)));
        data.QuietHoursEnabled = false;
        Assert.False(NotificationPolicy.QuietHoursActive(data, lateEvening));
    }

    [Fact]
    public void Notifications_are_held_back_by_each_setting()
    {
        var now = DateTime.UtcNow;
        var friend = Guid.NewGuid();
        // Mutes that ended a minute ago no longer hold notifications back.
        LocalData Data() => new() { FriendMutedUntil = { [friend] = now.AddMinutes(-1) }, NotificationsMutedUntil = now.AddMinutes(-1) };

        Assert.True(NotificationPolicy.Allows(Data(), friend, now));
        Assert.False(NotificationPolicy.Allows(new LocalData { NotificationsEnabled = false }, friend, now));
        Assert.False(NotificationPolicy.Allows(new LocalData { QuietHoursEnabled = true, QuietHoursStartMinute = 0, QuietHoursEndMinute = 0 }, friend, now));
        Assert.False(NotificationPolicy.Allows(new LocalData { NotificationsMutedUntil = now.AddMinutes(1) }, friend, now));
        Assert.False(NotificationPolicy.Allows(new LocalData { FriendMutedUntil = { [friend] = now.AddMinutes(1) } }, friend, now));
        // A friend's mute applies only to that friend.
        Assert.True(NotificationPolicy.Allows(new LocalData { FriendMutedUntil = { [friend] = now.AddMinutes(1) } }, Guid.NewGuid(), now));
    }

    [Fact]
    public void A_mute_lasts_its_duration_or_until_turned_back_on()
    {
        var now = new DateTime(2026, 12, 10, 18, 0, 0, DateTimeKind.Utc);

        Assert.Equal(now.AddHours(8), MuteDuration.Options.Single(o => o.Label == "8 hours").Until(now));
        // The zero-minute option lasts until notifications are turned back on and maps to
        // DateTime.MaxValue.
        Assert.Equal(DateTime.MaxValue, MuteDuration.Options.Single(o => o.Minutes == 0).Until(now));
    }
}
