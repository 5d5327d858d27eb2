/*
 * Drives the Pokémon collection and trade indicators, the profile gender and pronoun editor,
 * moderator role changes, and the public moderation tab, all as part of the main window.
 * Collection and trade refreshes copy api, account and local before each await and drop their
 * results if any of these changed in the meantime. Public moderation uses
 * publicModerationGeneration and the publicModerationSession cancellation source as a session
 * token: ResetPublicModerationUI and window close bump the generation and cancel, so late replies
 * are ignored. The capability check decides whether the tab is shown. Loading fills report rows,
 * and choosing a row opens the investigation workspace, where responses and post removals are
 * sent.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Data;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// When directChatOwner is set, the request goes to that owner window and nothing runs here.
    /// Otherwise it sets collectionRefreshAgain, the same flag RefreshCollection raises when a
    /// refresh is already in flight, and starts a non-full refresh without awaiting it.
    /// </summary>
    private void RequestCollectionAfterSend()
    {
        if (!PokemonEnabled) return;
        if (directChatOwner is { } owner)
        {
            owner.RequestCollectionAfterSend();
            return;
        }
        collectionRefreshAgain = true;
        _ = RefreshCollectionSafely(full: false);
    }

    /// <summary>
    /// Swallows every exception so fire-and-forget callers never leave a faulted task behind; a
    /// failed refresh is simply silent.
    /// </summary>
    private async Task RefreshCollectionSafely(bool full = true)
    {
        try { await RefreshCollection(full); }
        catch { }
    }

    /// <summary>
    /// Coalesces refreshes. While a refresh task is running for the same ApiClient and LocalStore
    /// objects, callers get that task back instead of a new one. For example, two quick sends both
    /// receive the one running task, and a full request only raises flags on it.
    /// </summary>
    private Task RefreshCollection(bool full = true)
    {
        if (!PokemonEnabled) return Task.CompletedTask;
        // The reference checks mean that after api or local is replaced, a new loop bound to the
        // new objects is started instead of reusing the old one.
        if (collectionRefreshTask is { IsCompleted: false } && ReferenceEquals(collectionRefreshClient, api) && ReferenceEquals(collectionRefreshStore, local))
        {
            if (full)
            {
                collectionFullRefreshRequested = true;
                collectionRefreshAgain = true;
            }
            return collectionRefreshTask;
        }

        // The loop receives this snapshot of client, store and owner, so it keeps working against
        // the objects that were current when it started.
        ApiClient? client = api;
        Account? owner = account;
        LocalStore? store = local;
        if (client is null || store is null || owner is null) return Task.CompletedTask;
        collectionRefreshClient = client;
        collectionRefreshStore = store;
        collectionFullRefreshRequested = full;
        // CollectionRefreshLoop returns a delegate that is invoked at once; the resulting task is
        // stored so later calls can join it.
        return collectionRefreshTask = CollectionRefreshLoop(client, store, owner)();
    }

    /// <summary>
    /// Loads progress first and updates the labels. It downloads the full card list only when asked
    /// or when the unlocked count no longer matches the cached set, then announces newly seen
    /// cards.
    /// </summary>
    private async Task RefreshCollectionCore(bool full)
    {
        ApiClient? client = api;
        Account? owner = account;
        LocalStore? cache = local;
        if (client is null || owner is null || cache is null) return;

        var progress = await client.Get<PokemonProgress>("api/pokemon/progress");
        // Re-checked after the await: if Pokémon was turned off or the account, client or store
        // changed, the reply belongs to a stale session and nothing is shown.
        if (!PokemonEnabled || account != owner || !ReferenceEquals(api, client) || !ReferenceEquals(local, cache)) return;
        // The first matching case wins. For example, 7 messages with StarterClaimed false shows
        // the starter arriving. With the starter claimed and 30 of 30 unlocked it shows the
        // complete message. Otherwise it shows the remaining count.
        AlwaysProgress.Text = !progress.StarterClaimed && progress.SentMessages >= 5
            ? "Your random starter reward is arriving!"
            : progress.UnlockedCount >= progress.TotalCount ? "You have every available Pokémon!"
            : $"Next Pokémon in {progress.MessagesUntilNext} messages";
        PokemonProgressLabel.Text = $"{progress.UnlockedCount} of {progress.TotalCount} Pokémon · {progress.SentMessages} messages sent. {AlwaysProgress.Text}";
        StarterBanner.Visibility = progress.StarterClaimed ? Visibility.Collapsed : Visibility.Visible;
        // Uses the same five-message threshold as the starter case above.
        StarterEncouragement.Text = progress.SentMessages < 5
            ? $"Send {progress.MessagesUntilNext} more messages to earn your second Pokémon. A random Starter from the regions awaits!"
            : "You earned your random Starter! It will join your collection automatically.";
        // A light refresh stops here when the cached set already holds as many ids as
        // UnlockedCount, for example 12 and 12. A null knownCollection never matches, so the first
        // refresh always downloads the list.
        if (!full && knownCollection?.Count == progress.UnlockedCount) return;

        List<PokemonCard> collection = await client.Get<List<PokemonCard>>("api/pokemon");
        if (!PokemonEnabled || account != owner || !ReferenceEquals(api, client) || !ReferenceEquals(local, cache)) return;
        RestorePokemonReveals();
        // The baseline is the in-memory set, else the ids persisted in the local store. Null means
        // no earlier record exists.
        var baseline = knownCollection ?? local?.Data.KnownPokemonIds;
        // firstWelcome applies only with no baseline, zero messages sent and exactly one card.
        // Then that card counts as new. Any other first load announces nothing, so an existing
        // collection is not presented as fresh.
        bool firstWelcome = baseline is null && progress.SentMessages == 0 && collection.Count == 1;
        var fresh = baseline is null
            ? (firstWelcome ? collection : new List<PokemonCard>())
            : collection.Where(p => !baseline.Contains(p.Id)).ToList();
        knownCollection = collection.Select(p => p.Id).ToHashSet();
        // Saves only when the stored set is missing or differs. `?.SetEquals(...) != true` treats
        // a null stored set as different.
        if (local is not null && local.Data.KnownPokemonIds?.SetEquals(knownCollection) != true)
        {
            local.Data.KnownPokemonIds = knownCollection;
            local.Save();
        }
        pokemon = collection;
        RefreshPokemon();
        if (fresh.Count > 0)
        {
            PokemonCollectionNotice.Text = "New in your collection: " + string.Join(", ", fresh.Select(p => p.Name)) + "!";
            // Reveals are queued one at a time, in collection order, each awaited before the next.
            foreach (var card in fresh) await QueuePokemonReveal(card, firstWelcome);
        }
        ShowNextPokemonReveal();
        _ = RefreshCollectionTradeSafely();
    }

    /// <summary>
    /// Single-flight guard: a call made while another trade refresh is running returns at once.
    /// Errors are ignored, and the flag is cleared in finally so a failure cannot block later
    /// refreshes.
    /// </summary>
    private async Task RefreshCollectionTradeSafely()
    {
        if (collectionTradeRefreshing) return;
        collectionTradeRefreshing = true;
        try { await RefreshTrade(); }
        catch { }
        finally { collectionTradeRefreshing = false; }
    }

    private void TradeMotionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RefreshTradeAttention();

    private void RefreshTradeFriends() => RefreshTradeAttention();

    /// <summary>
    /// Checks run in order and the first hit is returned. For example, Pokémon on, a friend
    /// selected, your status Away and the friend offline gives "must be online". Null means trading
    /// is possible.
    /// </summary>
    private string? TradeUnavailableReason() => !PokemonEnabled ? "Enable Pokémon in Setup to trade."
        : FriendsList.SelectedItem is not Friend ? "Choose a friend to trade Pokémon."
        : currentPresenceStatus == "Offline" ? "Set your status to Online or Away to trade Pokémon."
        : FriendsList.SelectedItem is Friend { Online: false } ? "Your friend must be online to trade Pokémon." : null;

    /// <summary>
    /// Keeps the trade button label, tooltip and the animated attention border in step with whether
    /// the selected friend is waiting on you. The animation is rebuilt only when that state or the
    /// motion setting changes.
    /// </summary>
    private void RefreshTradeAttention()
    {
        if (!tradeMotionObserved)
        {
            tradeMotionObserved = true;
            // Subscribes once through the weak PropertyChangedEventManager, only for
            // AnimationsAllowed, so a motion setting change reruns this method without the policy
            // holding the window alive.
            System.ComponentModel.PropertyChangedEventManager.AddHandler(MotionPolicy.Current, TradeMotionChanged, nameof(MotionPolicy.AnimationsAllowed));
        }

        if (!PokemonEnabled)
        {
            // Passing null to BeginAnimation removes the running dash animation before the border
            // is hidden.
            TradeAttentionBorder.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
            tradeAttention = false;
            TradeAttentionBorder.Visibility = Visibility.Collapsed;
            TradeActionPanel.Visibility = Visibility.Collapsed;
            TradeStatus.Visibility = Visibility.Collapsed;
            return;
        }

        // The selected friend must be online and have no trade window open. It also needs either
        // an Active trade history entry sent from them to you, or a current trade for this friend
        // holding their offer that you have not confirmed.
        bool waitingForYou = FriendsList.SelectedItem is Friend { Online: true } friend && account is not null && local is not null
            && !tradeWindows.ContainsKey(friend.UserId)
            && (local.Data.History.Any(e => e.From == friend.UserId
                && e.To == account.UserId && e.TradeId.HasValue && e.TradeStatus == "Active")
                || currentTrade is { TheirPokemon: not null, YouConfirmed: false } && currentTrade.FriendId == friend.UserId);
        TradeButton.Content = waitingForYou ? "Trade Offered" : "⇄ Trade Pokémon";
        var reason = TradeUnavailableReason();
        // The button stays enabled even when a reason exists. The reason appears in the tooltip
        // and the status text instead.
        TradeButton.IsEnabled = true;
        ToolTipService.SetShowOnDisabled(TradeButton, true);
        TradeButton.ToolTip = reason ?? (waitingForYou ? "Your friend invited you to trade. Open the trade to respond." : "Trade Pokémon with this friend");
        if (reason is not null) TradeStatus.Text = reason;
        bool motionAllowed = MotionPolicy.Current.AnimationsAllowed;
        // Returns early when neither the attention state nor the motion setting changed, so
        // repeated calls do not restart the animation.
        if (tradeAttention == waitingForYou && tradeMotionAllowed == motionAllowed) return;

        tradeAttention = waitingForYou;
        tradeMotionAllowed = motionAllowed;
        TradeAttentionBorder.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
        TradeAttentionBorder.Visibility = waitingForYou ? Visibility.Visible : Visibility.Collapsed;
        // Moving StrokeDashOffset from 0 to -8 every 1.2 seconds, repeating forever, makes the
        // dashes march. It only runs when motion is allowed.
        if (waitingForYou && motionAllowed)
            TradeAttentionBorder.BeginAnimation(Shape.StrokeDashOffsetProperty,
                new DoubleAnimation(0, -8, TimeSpan.FromSeconds(1.2)) { RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>
    /// The friend is captured before the await, so an error message is shown only if that same
    /// friend is still selected when it fails.
    /// </summary>
    private async Task RefreshSelectedFriendTrade()
    {
        var friend = FriendsList.SelectedItem as Friend;
        try { await RefreshTrade(); }
        catch (Exception ex)
        {
            if (friend is not null && (FriendsList.SelectedItem as Friend)?.UserId == friend.UserId)
                TradeStatus.Text = "Could not load this friend’s trade. " + Friendly(ex);
        }
    }

    /// <summary>
    /// Loads the trade state for the selected friend and then the trade catalog. After each await
    /// it checks that the account, the store and the selected friend are unchanged before using the
    /// reply.
    /// </summary>
    private async Task RefreshTrade()
    {
        if (!PokemonEnabled) return;
        RefreshTradeAttention();
        // Stays enabled here as well; RefreshTradeAttention has just set the tooltip that explains
        // any reason.
        TradeButton.IsEnabled = true;
        if (FriendsList.SelectedItem is not Friend friend)
        {
            currentTrade = null;
            TradeStatus.Text = "Choose a friend to exchange Pokémon.";
            return;
        }

        Account? owner = account;
        LocalStore? cache = local;
        ApiClient? client = api;
        if (client is null || owner is null || cache is null) return;
        var trade = await client.Get<TradeState>($"api/pokemon/trades/{friend.UserId}");
        if (account != owner || !ReferenceEquals(local, cache) || (FriendsList.SelectedItem as Friend)?.UserId != friend.UserId) return;
        currentTrade = trade;
        RefreshTradeAttention();
        // The catalog is fetched only while tradeCatalog is null and is kept for later calls.
        var catalog = tradeCatalog ?? await client.Get<List<PokemonCard>>("api/pokemon/trade-catalog");
        if (account != owner || !ReferenceEquals(local, cache) || (FriendsList.SelectedItem as Friend)?.UserId != friend.UserId) return;
        tradeCatalog = catalog;
        // Priority runs: unavailable reason, then the friend's offer, then your own offer, then
        // the default text. The friend's offer is named only if AllowsAutomaticFriendContent
        // allows it for this friend; otherwise the text only says it is hidden.
        TradeStatus.Text = TradeUnavailableReason() ?? (currentTrade.TheirPokemon is not null
            ? AllowsAutomaticFriendContent(friend.UserId)
                ? friend.DisplayName + " offered " + OfferName(currentTrade.TheirPokemon, new() { catalog = catalog }) + " — open Trade Pokémon to review."
                : "Trade content is hidden by your preferences. Open Trade Pokémon to review your options."
            : currentTrade.YourPokemon is not null ? $"You offered {OfferName(currentTrade.YourPokemon, new() { catalog = catalog })}. Waiting for {friend.DisplayName}."
            : "Exchange Pokémon with this friend.");
    }

    /// <summary>
    /// Fills the profile editor from the host's saved preferences. The reply is discarded if the
    /// account or client changed during the request.
    /// </summary>
    private async Task LoadProfilePreferences()
    {
        Account? owner = account;
        ApiClient? client = api;
        if (owner is null || client is null) return;
        var preferences = await client.Get<ProfilePreferences>("api/profile/preferences");
        if (account != owner || !ReferenceEquals(api, client)) return;
        // The ListCollectionView groups the gender choices by their Group property so the dropdown
        // shows headed sections.
        var genders = new ListCollectionView(GenderChoices.All.ToList());
        genders.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        GenderDropdown.ItemsSource = genders;
        ProfileGender.Text = preferences.Gender;
        // A saved value that Resolve recognises selects its choice. Any other non-empty text
        // selects "Other" and keeps the text in ProfileGender. An empty value leaves nothing
        // selected. First throws if no "Other" entry exists.
        GenderDropdown.SelectedItem = GenderChoices.Resolve(preferences.Gender)
            ?? (string.IsNullOrEmpty(preferences.Gender) ? null : GenderChoices.All.First(x => x.Name == "Other"));
        PronounHe.IsChecked = preferences.HeHim;
        PronounShe.IsChecked = preferences.SheHer;
        PronounThey.IsChecked = preferences.TheyThem;
        PronounOther.IsChecked = preferences.Other;
        var custom = preferences.Custom;
        // A null custom set leaves every custom pronoun box empty and PronounPlural unchecked.
        PronounSubject.Text = custom?.Subject ?? ""; PronounObject.Text = custom?.Object ?? "";
        PronounAdjective.Text = custom?.PossessiveAdjective ?? ""; PronounPossessive.Text = custom?.PossessivePronoun ?? "";
        PronounReflexive.Text = custom?.Reflexive ?? ""; PronounPlural.IsChecked = custom?.PluralAgreement ?? false;
        PronounExamples.Text = string.Join("\n", preferences.Selected().Select(s => s.Example));
    }

    private void GenderDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check covers the handler running before the named element is assigned, which
        // can happen while the XAML is still loading.
        if (ProfileGender is not null)
            ProfileGender.Visibility = GenderDropdown.SelectedItem is GenderChoice { Name: "Other" } ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PronounOther_Changed(object sender, RoutedEventArgs e)
    {
        // Same guard as above, for CustomPronouns.
        if (CustomPronouns is not null) CustomPronouns.Visibility = PronounOther.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SavePronouns_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // The custom set is always built from the boxes, even when Other is unchecked.
        var custom = new PronounSet(PronounSubject.Text, PronounObject.Text, PronounAdjective.Text, PronounPossessive.Text,
            PronounReflexive.Text, PronounPlural.IsChecked == true);
        var confirmedGender = (GenderDropdown.SelectedItem as GenderChoice)?.Name;
        // With "Other" chosen the free text is saved. Otherwise the choice name is saved, or an
        // empty string when nothing is selected. The whole set is validated before posting.
        var preferences = new ProfilePreferences(
            confirmedGender == "Other" ? ProfileGender.Text : confirmedGender ?? "",
            PronounHe.IsChecked == true, PronounShe.IsChecked == true, PronounThey.IsChecked == true,
            PronounOther.IsChecked == true, custom).Validate();
        await api!.Post("api/profile/preferences", preferences);
        RefreshOwnProfileAfterChange();
        // The examples are rebuilt from the saved preferences rather than reloaded from the host.
        PronounExamples.Text = string.Join("\n", preferences.Selected().Select(s => s.Example));
        Status("Your gender and pronoun preferences are saved for your account.");
    });

    /// <summary>
    /// Flips the selected user's moderator flag, and only for an owner accepted by
    /// IsFeatureRequestOwner. The button is disabled while saving, and every later UI update first
    /// checks that the same account and client are still active.
    /// </summary>
    private async Task ChangeModeratorRole()
    {
        Account? owner = account;
        ApiClient? client = api;
        AdminUser? target = selectedAdminUser;
        if (!IsFeatureRequestOwner(owner) || client is null || target is null) return;
        bool enabled = !target.IsModerator;
        adminModeratorRole.IsEnabled = false;
        adminStatus.Text = "Saving moderator role…";
        try
        {
            await client.Put($"api/admin/users/{target.UserId}/moderator", new ModeratorRoleChange(enabled));
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
            // The selection is replaced with a copy carrying the new flag, and only if that user
            // is still the one selected.
            if (selectedAdminUser?.UserId == target.UserId) SelectAdminUser(target with { IsModerator = enabled });
            await LoadAdminUsers(true);
            adminAudit.Children.Clear();
            adminStatus.Text = enabled ? "Moderator granted. Public moderation access does not include private conversations."
                : "Moderator removed. New moderation requests will be denied by the host.";
        }
        catch (Exception error)
        {
            if (account?.UserId == owner.UserId && ReferenceEquals(api, client)) adminStatus.Text = Friendly(error);
        }
        finally
        {
            if (account?.UserId == owner.UserId && ReferenceEquals(api, client))
                adminModeratorRole.IsEnabled = selectedAdminUser is { Banned: false };
        }
    }

    /// <summary>
    /// Builds the moderation tab: heading, Finish Investigation button, status line, report list
    /// and Older button, with the investigation host beside it. The timer, the tab selection and
    /// window close then drive loading and teardown.
    /// </summary>
    private void InitializePublicModerationUI()
    {
        var panel = new StackPanel { Margin = new Thickness(20), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(ScreenHelp.Heading("Public Group Reports", "Review public-room reports, respond to the reporter, and remove public posts. Private conversations and their reports are not available here.", 16));
        var finish = RoomButton("Finish Investigation");
        finish.HorizontalAlignment = HorizontalAlignment.Left;
        finish.Click += async (_, _) => await FinishModerationInvestigation();
        panel.Children.Add(finish);
        panel.Children.Add(publicModerationStatus);
        panel.Children.Add(publicModerationItems);
        panel.Children.Add(publicModerationOlder);
        // Older loads the next page without reset, so the existing rows stay and
        // publicModerationBefore is used as the cursor.
        publicModerationOlder.Click += async (_, _) => await LoadPublicModeration(false);
        publicModerationTab.Content = InvestigationSplit(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, publicInvestigationHost);
        AppView.Items.Add(publicModerationTab);
        RegisterAdminBadge(publicModerationTab, "public-reports", "Public Moderation");
        publicModerationTab.AddHandler(Selector.SelectedEvent, new RoutedEventHandler(async (_, e) =>
        {
            // Selector.SelectedEvent bubbles up from nested selectors as well, so only the tab's
            // own selection triggers a fresh load.
            if (Equals(e.OriginalSource, publicModerationTab)) await LoadPublicModeration(true);
        }));
        // Each tick re-checks access and, when the tab is showing, reloads the first page; both
        // run at the same time.
        publicModerationTimer.Tick += async (_, _) => await Task.WhenAll(RefreshPublicModerationCapability(),
            AppView.SelectedItem == publicModerationTab ? LoadPublicModeration(true) : Task.CompletedTask);
        Closed += (_, _) =>
        {
            publicModerationTimer.Stop();
            // Bumping the generation and cancelling make any request still in flight discard its
            // reply.
            publicModerationGeneration++;
            publicModerationSession.Cancel();
        };
    }

    /// <summary>
    /// Starts a new moderation session. The old generation and token are invalidated, shown data
    /// and busy flags are cleared, and the tab stays hidden until the host confirms access again.
    /// The timer and a capability check start only when someone is signed in.
    /// </summary>
    private void ResetPublicModerationUI()
    {
        publicModerationGeneration++;
        publicModerationTimer.Stop();
        publicModerationSession.Cancel();
        // The old source is disposed after cancelling and replaced, so later requests get a live
        // token.
        publicModerationSession.Dispose();
        publicModerationSession = new();
        publicModerationRows.Clear();
        publicCapabilityBusy = publicModerationBusy = publicCanModerate = false;
        publicModerationItems.Children.Clear();
        publicModerationStatus.Text = "";
        publicModerationBefore = 0;
        publicModerationOlder.Visibility = Visibility.Collapsed;
        publicModerationTab.Visibility = Visibility.Collapsed;
        if (account is not null)
        {
            publicModerationTimer.Start();
            _ = RefreshPublicModerationCapability();
        }
    }

    /// <summary>
    /// Asks the host whether this account may moderate public reports and shows or hides the tab to
    /// match. publicCapabilityBusy drops calls that overlap a check already running.
    /// </summary>
    private async Task RefreshPublicModerationCapability()
    {
        if (publicCapabilityBusy) return;
        publicCapabilityBusy = true;
        CancellationToken token = publicModerationSession.Token;
        int generation = publicModerationGeneration;
        try
        {
            AdminOverview status = await api!.Get<AdminOverview>("api/admin/status");
            if (token.IsCancellationRequested || generation != publicModerationGeneration) return;
            bool enabled = status.CanModeratePublicReports;
            // Computed before the fields are updated, so RememberNavigation runs only when access
            // or tab visibility actually changes.
            bool accessChanged = enabled != publicCanModerate || publicModerationTab.Visibility != (enabled ? Visibility.Visible : Visibility.Collapsed);
            publicCanModerate = enabled;
            publicModerationTab.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            if (!enabled)
            {
                // If the tab is hidden while selected, selection moves to the first tab and the
                // listed reports are removed.
                if (publicModerationTab.IsSelected) AppView.SelectedIndex = 0;
                publicModerationItems.Children.Clear();
            }
            if (accessChanged && account is not null) RememberNavigation();
        }
        catch { if (!token.IsCancellationRequested && generation == publicModerationGeneration) publicModerationStatus.Text = "Unable to verify public moderation access. Reports will remain unavailable to this account until the host confirms moderator status."; }
        finally
        {
            // Only the same generation clears the busy flag. After a reset a new check may already
            // hold it, and a stale run must not release it.
            if (generation == publicModerationGeneration) publicCapabilityBusy = false;
            // A cancelled run within the current generation falls back to EnforcePrivacyInterface,
            // which removes report content unless access is still confirmed.
            if (token.IsCancellationRequested && generation == publicModerationGeneration) EnforcePrivacyInterface();
        }
    }

    /// <summary>
    /// Loads one page of up to 50 reports, either fresh or older than the cursor. When a public
    /// investigation is open, it reopens that report, or clears the workspace if the host no longer
    /// lists it.
    /// </summary>
    private async Task LoadPublicModeration(bool reset)
    {
        if (publicModerationBusy || !publicCanModerate) return;
        ApiClient? client = api;
        Account? owner = account;
        int generation;
        // The scope's UserId is filled from selectedModerationReportId, so here it holds the id of
        // the report or reply under investigation.
        Guid? scoped = investigationScope?.Scope == "public" ? investigationScope.UserId : null;
        int? scopedGeneration = investigationScope?.Scope == "public" ? investigationScope.Generation : null;
        CancellationToken token;
        // This returns when a non-public (private) investigation scope is open, so public loading
        // waits until that investigation ends.
        if (client is null || owner is null
            || (investigationScope is not null && scoped is not Guid user
                && !string.Equals(investigationScope.Scope, "public", StringComparison.Ordinal))) return;
        publicModerationBusy = true; publicModerationStatus.Text = "Loading reports…";
        // A reset clears the rows, hides Older and drops the paging cursor, so the request asks
        // for the newest page.
        if (reset) { publicModerationItems.Children.Clear(); publicModerationOlder.Visibility = Visibility.Collapsed; publicModerationBefore = 0; }
        token = publicModerationSession.Token;
        generation = publicModerationGeneration;
        try
        {
            // The cursor is omitted on reset or while it is 0. Otherwise before carries the Unix
            // milliseconds of the last report received; for example, a report created one second
            // after the epoch gives before=1000.
            var reports = await client.Get<List<PublicModerationReport>>("api/admin/public-moderation?take=50" + (reset || publicModerationBefore == 0 ? "" : "&before=" + publicModerationBefore));
            // Beyond the session, client and account checks, the reply is dropped if the
            // investigation scope or its workspace generation changed during the request.
            if (token.IsCancellationRequested || generation != publicModerationGeneration || !ReferenceEquals(api, client) || account?.UserId != owner.UserId
                || scoped != investigationScope?.UserId || !Equals(scopedGeneration, investigationScope?.Generation)) return;
            foreach (PublicModerationReport report in reports) publicModerationItems.Children.Add(PublicReportCard(report, client, owner.UserId, generation));
            // SpecifyKind marks the time as UTC. The DateTimeOffset constructor would otherwise
            // read an Unspecified value as local time and shift the cursor.
            if (reports.Count > 0) publicModerationBefore = new DateTimeOffset(DateTime.SpecifyKind(reports[^1].CreatedAtUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            if (scoped is Guid target)
            {
                // The target may be a report id or a reply id, so the report is found through
                // either.
                PublicModerationReport? main = reports.FirstOrDefault(report => report.Id == target || report.Replies.Any(reply => reply.Id == target));
                if (main is null)
                {
                    FocusInvestigation("Public report unavailable");
                    publicInvestigationHost.Child = null;
                    publicModerationStatus.Text = "The host no longer lists this public report. Review the current public report queue.";
                    return;
                }
                await OpenPublicInvestigation(main, client, owner, generation, target);
            }
            else publicModerationOlder.Visibility = reports.Count >= 50 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception error) { if (!token.IsCancellationRequested && generation == publicModerationGeneration) publicModerationStatus.Text = Friendly(error); }
        finally { if (generation == publicModerationGeneration) publicModerationBusy = false; if (token.IsCancellationRequested && generation == publicModerationGeneration) EnforcePrivacyInterface(); }
    }

    /// The investigation the operator surfaces are scoped to: the open report and its workspace generation.
    /// Public moderation stays on the open public report until it is finished.
    private sealed record InvestigationScope(string Scope, Guid? UserId, int Generation);

    /// <summary>
    /// Rebuilt on each read: "public" while the public host holds content, otherwise "private",
    /// tagged with the current workspace generation.
    /// </summary>
    private InvestigationScope? investigationScope => selectedModerationReportId is { } report
        ? new InvestigationScope(publicInvestigationHost.Child is not null ? "public" : "private", report, investigationWorkspaceGeneration)
        : null;

    /// Access to public moderation changed: the visible surfaces changed, so usage is captured again.
    private void RememberNavigation() => CaptureUsage();

    /// Once the moderation session ends, nothing from public reports stays on screen unless access is confirmed.
    private void EnforcePrivacyInterface()
    {
        // Nothing is removed while access is confirmed and an account is signed in.
        if (publicCanModerate && account is not null) return;
        publicModerationTab.Visibility = Visibility.Collapsed;
        if (publicModerationTab.IsSelected) AppView.SelectedIndex = 0;
        publicModerationRows.Clear();
        publicModerationItems.Children.Clear();
        publicInvestigationHost.Child = null;
        publicInvestigationHost.Visibility = Visibility.Collapsed;
    }

    /// Shows the investigation workspace beside the report list and names it for screen readers.
    private void FocusInvestigation(string title)
    {
        publicInvestigationHost.Visibility = Visibility.Visible;
        System.Windows.Automation.AutomationProperties.SetName(publicInvestigationHost, title);
        // Focus is moved at Loaded priority, after pending layout and render work, so the newly
        // placed content can take it.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            () => publicInvestigationHost.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First)));
    }

    /// <summary>
    /// Switches the workspace to a report. A different open report must be finished first, and the
    /// choice is dropped if FinishModerationInvestigation returns false. The clicked button is
    /// disabled while the report opens.
    /// </summary>
    private async Task ChooseInvestigation(PublicModerationReport report, ApiClient client, Guid user, int generation, object sender, Border host)
    {
        if (generation != publicModerationGeneration || !ReferenceEquals(api, client) || account is not { } owner || owner.UserId != user) return;
        if (selectedModerationReportId is { } selected && selected != report.Id && !await FinishModerationInvestigation()) return;
        // Checked again because finishing the previous investigation awaited, and the session or
        // account may have changed meanwhile.
        if (generation != publicModerationGeneration || !ReferenceEquals(api, client) || account?.UserId != user) return;
        var choice = sender as UIElement;
        if (choice is not null) choice.IsEnabled = false;
        try
        {
            await OpenPublicInvestigation(report, client, owner, generation, report.Id);
            // The host is hidden again if nothing was placed in it.
            if (generation == publicModerationGeneration) host.Visibility = host.Child is null ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception error) { if (generation == publicModerationGeneration) publicModerationStatus.Text = Friendly(error); }
        finally { if (choice is not null) choice.IsEnabled = true; }
    }

    /// Opens a public report in the investigation workspace: the full workspace for the administrator,
    /// the report with its evidence and response controls for a moderator.
    private async Task OpenPublicInvestigation(PublicModerationReport report, ApiClient client, Account owner, int generation, Guid target)
    {
        // Does nothing when this report is already open in the public host. Administrators get the
        // full investigation workspace; others get the detailed report card in a scroll viewer.
        if (generation != publicModerationGeneration || !ReferenceEquals(api, client) || account?.UserId != owner.UserId) return;
        if (selectedModerationReportId == report.Id && publicInvestigationHost.Child is not null) return;
        if (owner.IsAdministrator)
        {
            await OpenInvestigationWorkspace(report.Id, true);
            return;
        }
        selectedModerationReportId = report.Id;
        publicInvestigationHost.Child = new ScrollViewer
        {
            Content = PublicReportCard(report, client, owner.UserId, generation, true),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        publicInvestigationHost.Visibility = Visibility.Visible;
        // A target that differs from the report id is a reply, so the status explains which report
        // is being shown.
        publicModerationStatus.Text = target == report.Id ? "" : "Showing the public report that contains the selected response.";
    }

    /// <summary>
    /// Reads as response state, local short date and time (format g), then the reporter's name.
    /// </summary>
    private static string PublicReportSummary(PublicModerationReport report) => $"{(report.Responded ? "Responded" : "Awaiting Response")} · {report.CreatedAtUtc.ToLocalTime():g} · {report.ReporterName}";

    /// <summary>
    /// Builds either a list row or the detailed investigation card. Rows are recorded in
    /// publicModerationRows by report id, and a repeated id replaces the earlier entry.
    /// </summary>
    private Border PublicReportCard(PublicModerationReport report, ApiClient client, Guid user, int generation, bool details = false)
    {
        if (!details)
        {
            var row = new StackPanel();
            var summary = AdminText(PublicReportSummary(report), true);
            row.Children.Add(summary);
            var groupChoice = RoomButton("Investigate Report");
            row.Children.Add(groupChoice);
            var progress = AdminText("", false);
            row.Children.Add(progress);
            var card = AdminCard(row);
            publicModerationRows[report.Id] = (card, summary);
            groupChoice.Click += async (sender, _) =>
            {
                // The workspace is titled by scope: "public", "direct", or any other value as a
                // private group. It is made visible before ChooseInvestigation runs its checks.
                FocusInvestigation(report.Scope == "public" ? "Public group report" : report.Scope == "direct" ? "Private direct-message report" : "Private group report");
                await ChooseInvestigation(report, client, user, generation, sender, publicInvestigationHost);
            };
            return card;
        }
        var panel = new StackPanel();
        panel.Children.Add(AdminText($"{(report.Responded ? "Responded" : "Awaiting Response")} · {report.CreatedAtUtc.ToLocalTime():g} · {report.ReporterName}", true));
        panel.Children.Add(AdminText(report.Reason, false));
        var evidence = new StackPanel();
        foreach (var version in report.Evidence)
        {
            evidence.Children.Add(AdminText($"Revision {version.Revision} · {version.At.ToLocalTime():g}", true));
            evidence.Children.Add(AdminText(version.Text, false));
        }
        // The evidence revisions sit inside a collapsed Expander whose header notes when the post
        // was deleted.
        panel.Children.Add(new Expander { Header = report.Deleted ? "Reported Public Post · Deleted" : "Reported Public Post", Content = evidence });
        foreach (var reply in report.Replies)
        {
            panel.Children.Add(AdminText($"{reply.AdminName} · {reply.CreatedAtUtc.ToLocalTime():g}", true));
            panel.Children.Add(AdminText(reply.Message, false));
        }
        // The context block gets a predicate that reports whether this card's generation is still
        // current.
        panel.Children.Add(PublicInvestigationContext(report, client, () => publicModerationGeneration == generation));
        var response = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 2000, MinHeight = 70 };
        panel.Children.Add(AdminText("Respond To Reporter", false));
        panel.Children.Add(response);
        var status = AdminText("", false);
        panel.Children.Add(status);
        var send = RoomButton("Send Response");
        var remove = RoomButton("Remove Public Post");
        remove.IsEnabled = !report.Deleted;
        var actions = new WrapPanel();
        actions.Children.Add(send); actions.Children.Add(remove);
        panel.Children.Add(actions);
        // responseId goes with each submission. It stays the same if a send fails and the same
        // text is sent again, and it is replaced after a successful send or by Edit As New
        // Response.
        Guid responseId = Guid.NewGuid(); Button revise = RoomButton("Edit As New Response");
        revise.Visibility = Visibility.Collapsed; actions.Children.Add(revise);
        revise.Click += (_, _) => { response.IsReadOnly = false; send.Content = "Send Corrected Response"; revise.Visibility = Visibility.Collapsed; status.Text = ""; responseId = Guid.NewGuid(); response.Focus(); response.SelectAll(); };
        send.Click += async (_, _) => await Run(async () =>
        {
            // The token and generation are checked before and after the request, so a reset during
            // the send leaves the UI untouched.
            CancellationToken token = publicModerationSession.Token;
            if (publicModerationGeneration != generation || token.IsCancellationRequested) return;
            // Blank text throws, and the message is handed to Run instead of a request being sent.
            if (string.IsNullOrWhiteSpace(response.Text)) throw new InvalidOperationException("Write a response before sending it to the reporter.");
            // Copied before the await so the id sent cannot change mid-request.
            Guid requestId = responseId;
            await client.Put($"api/admin/public-moderation/{report.Id}/response", new ModerationReplySubmission(requestId, response.Text));
            if (publicModerationGeneration != generation || token.IsCancellationRequested || account?.UserId != user || !ReferenceEquals(api, client)) return;
            response.Clear(); responseId = Guid.NewGuid(); status.Text = "Response sent to the reporter."; await LoadPublicModeration(true);
        }, "PublicModerationResponse_" + report.Id);
        bool confirm = false;
        remove.Click += async (_, _) => await Run(async () =>
        {
            CancellationToken token = publicModerationSession.Token;
            if (publicModerationGeneration != generation || token.IsCancellationRequested) return;
            // The first click only relabels the button and explains the effect; the next click
            // sends the delete.
            if (!confirm) { remove.Content = "Confirm Public Removal"; confirm = true; status.Text = "The public message will disappear normally and can be restored in the collections manager."; return; }
            // Non-blank response text goes along as an escaped message parameter; for example,
            // "spam link" becomes message=spam%20link. Blank text sends no parameter.
            await client.Delete(response.Text.Trim() is { Length: > 0 } text ? $"api/admin/public-moderation/{report.Id}/content?message={Uri.EscapeDataString(text)}" : $"api/admin/public-moderation/{report.Id}/content");
            if (publicModerationGeneration != generation || token.IsCancellationRequested || account?.UserId != user || !ReferenceEquals(api, client)) return;
            // The list is reloaded from the first page so the removed post shows its new state.
            status.Text = "Public content removed from normal viewing."; await LoadPublicModeration(true);
        }, "PublicModerationRemove_" + report.Id);
        return AdminCard(panel);
    }
}
