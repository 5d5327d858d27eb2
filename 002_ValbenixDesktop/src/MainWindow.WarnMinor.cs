using System.Windows;

namespace Valbenix.Desktop;

// Left out of the build (README, "Left out of the build"): it calls a teen advisory that exists nowhere in this program, and nothing calls it.
public partial class MainWindow
{
    private async Task<bool> WarnMinor(Friend friend, bool onboarding)
    {
        // When IgnoresLocalMinor is false, no advisory shows and the caller may go ahead.
        if (!TagSafety.IgnoresLocalMinor(friend.Age, friend.AgeTag, DateTime.Now)) return true;
        bool completed = await AdaptiveCardSafety.ShowAdvisory(this, await CatalogueContent.Origination("minor", onboarding: onboarding));
        if (!completed)
        {
            MessageBox.Show(this, onboarding ? "Onboarding is still incomplete. Continue onboarding when you are ready, or sign out." : "Nothing was sent. Tell a Kine moderator if this information is hurting someone right now.", "Continue with care", MessageBoxButton.OK, MessageBoxImage.Information);
            // Outside onboarding, a dismissed advisory also opens the vent portal after the
            // notice.
            if (!onboarding) await OpenVentPortal();
        }
        return completed;
    }
}
