/*
 * Runs the main window's background loads: composer image previews, the administrator's
 * contribution summary and activity pages, each side's chosen card for a conversation, pinned and
 * nearby location chats, and the paged list of upcoming features. Each loader captures the current
 * api client, account, local store or a generation counter before its first await. After every
 * await it checks them again, through the Current overloads or direct comparisons, and drops the
 * result if the session changed. Busy flags, cursors or offsets, and generation counters keep
 * loads from overlapping and let later calls continue paging. Finally blocks clear a loader's
 * flags only while its generation is unchanged.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Reads the draft's bytes, decodes them into a preview image and caches it under the draft's
    /// Id. A failure marks the draft in composerPreviewUnavailable instead. In every outcome the
    /// draft is removed from composerPreviewLoads, so a later request can start a new load.
    /// </summary>
    private async Task SetConversationPreview(AttachmentDraft draft, LocalStore store, Guid owner, Guid friend)
    {
        try
        {
            // If ReadDraft throws, there are no bytes to wipe, so the error goes straight to the
            // outer catch.
            var bytes = await store.Attachments.ReadDraft(draft.Id);
            try
            {
            // The inner try makes sure the raw attachment bytes are zeroed whether decoding
            // succeeds or throws.
            var image = await DecodeAttachment(bytes, true);
            // Discards the image if the local store was replaced, the account changed, or the
            // draft is no longer in this friend's saved batch while decoding ran.
            if (!ReferenceEquals(local, store) || account?.UserId != owner ||
                store.Data.AttachmentBatches.GetValueOrDefault(friend)?.Any(saved => saved.Id == draft.Id) != true) return;
            composerImagePreviews[draft.Id] = image;
            // The previews are redrawn only when this friend's conversation is the one on screen;
            // otherwise the cached image is used when it is next opened.
            if ((FriendsList.SelectedItem as Friend)?.UserId == friend) RefreshImagePreviews();
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        catch { if (ReferenceEquals(local, store) && account?.UserId == owner) { composerPreviewUnavailable.Add(draft.Id); if ((FriendsList.SelectedItem as Friend)?.UserId == friend) RefreshImagePreviews(); } }
        finally { composerPreviewLoads.Remove(draft.Id); }
    }

    /// <summary>
    /// With reset it loads the period summary and then the newest page; without reset it appends
    /// the page after contributionActivityNext. Status text reports the outcome, and the finally
    /// block may queue more pages to fill the view.
    /// </summary>
    private async Task LoadContributions(bool reset)
    {
        var client = api; var user = account;
        // Captured so the finally block can tell whether ResetContributionActivity ran during the
        // awaits.
        var generation = contributionActivityGeneration;
        // Nothing happens without a client, for a non-administrator, while another load runs, when
        // the tab is hidden, or when a non-reset call finds every page already read.
        if (client == null || user?.IsAdministrator != true || contributionActivityLoading || !contributionActivityTab.IsSelected ||
            (!reset && contributionActivityLoaded && contributionActivityNext == null)) return;
        contributionActivityLoading = true;
        contributionActivityProgress.Visibility = Visibility.Visible;
        // The earlier source is disposed before being replaced; the 20-second timeout surfaces as
        // OperationCanceledException in the catch below.
        contributionActivityCancellation?.Dispose();
        contributionActivityCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var cancellation = contributionActivityCancellation.Token;
        var filled = false;
        try
        {
            if (reset)
            {
                // The summary is fetched only on reset, for the number of days in the selected
                // period.
                var summary = await client.Get<ContributionSummary>($"api/admin/contributions/summary?days={ContributionDays}", cancellation);
                if (!Current(client, user)) return;
                RenderContributionSummary(summary);
            }
            var cursor = reset ? null : contributionActivityNext;
            // A null cursor asks for the newest 50 entries; otherwise the cursor is escaped into
            // before=, so later pages continue from where the last one ended.
            var page = await client.Get<ContributionActivityPage>($"api/admin/contributions?take=50{(cursor == null ? "" : $"&before={Uri.EscapeDataString(cursor)}")}", cancellation);
            if (!Current(client, user)) return;
            // Clearing happens only once the new page has arrived, so the old list stays visible
            // during the fetch.
            if (reset) { contributionActivitySequences.Clear(); contributionActivityItems.Children.Clear(); }
            // contributionActivitySequences.Add returns false for a Sequence already shown, so an
            // entry returned on two pages gets one card.
            foreach (var item in page.Items)
                if (contributionActivitySequences.Add(item.Sequence))
                    contributionActivityItems.Children.Add(ContributionActivityCard(item));
            contributionActivityNext = page.NextCursor;
            contributionActivityLoaded = true;
            filled = true;
            // Empty when the last page is reached, a hint when more pages exist, and a notice when
            // nothing has been recorded at all.
            contributionActivityStatus.Text = contributionActivitySequences.Count == 0 ? "No support activity recorded yet." : page.NextCursor is null ? "" : "Scroll for older activity.";
        }
        catch (OperationCanceledException) { if (Current(client, user)) contributionActivityStatus.Text = "Activity is taking longer than expected. We’ll try again automatically."; }
        catch (Exception ex) { if (Current(client, user)) contributionActivityStatus.Text = $"Could not load contribution activity. {Friendly(ex)} We’ll try again automatically."; }
        finally
        {
            // After a reset the generation differs, and the flags and progress bar are left as the
            // reset or a newer load set them.
            if (generation == contributionActivityGeneration)
            {
                contributionActivityLoading = false; contributionActivityProgress.Visibility = Visibility.Collapsed;
                // When the cards do not fill the viewport (ScrollableHeight below 1), no scroll
                // event can ever ask for more, so the next page is queued. The post-increment test
                // passes for 0 to 3, so at most four such pages load per counter reset.
                if (filled && contributionActivityTab.IsSelected && contributionActivityNext != null &&
                    contributionActivityScroll?.ScrollableHeight < 1 && contributionActivityFillPages++ < 4)
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, () => _ = LoadContributions(false));
            }
        }
    }

    /// <summary>
    /// Reads the day count stored in the selected item's Tag and falls back to 30 when nothing
    /// usable is selected.
    /// </summary>
    private int ContributionDays => contributionPeriod.SelectedItem is ComboBoxItem { Tag: int days } ? days : 30;

    /// <summary>
    /// Builds the contribution tab's layout, fills the period choices and wires period changes,
    /// scrolling, tab selection and the refresh timer to LoadContributions.
    /// </summary>
    private void InitializeContributionActivityUI()
    {
        foreach (var (label, days) in new[] { ("Last 7 Days", 7), ("Last 30 Days", 30), ("Last 90 Days", 90), ("Last 365 Days", 365) })
            contributionPeriod.Items.Add(new ComboBoxItem { Content = label, Tag = days });
        // Index 1 is the 30-day entry. It is set before the SelectionChanged handler is attached,
        // so building the UI starts no load.
        contributionPeriod.SelectedIndex = 1;
        // A new period needs a new summary and the list rebuilt from the newest entry, so the
        // fill-page allowance is restarted as well.
        contributionPeriod.SelectionChanged += async (_, _) => { contributionActivityFillPages = 0; await LoadContributions(true); };
        var period = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        period.Children.Add(new TextBlock { Text = "Period", VerticalAlignment = VerticalAlignment.Center });
        period.Children.Add(contributionPeriod);
        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(period);
        body.Children.Add(contributionSummaryItems);
        body.Children.Add(new TextBlock { Text = "Support Activity", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) });
        body.Children.Add(contributionActivityProgress);
        body.Children.Add(contributionActivityItems);
        body.Children.Add(contributionActivityStatus);
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        contributionActivityScroll = scroll;
        // Asks for the next page only while scrolling down and within 80 pixels of the bottom; the
        // loading flag in LoadContributions drops repeated triggers.
        scroll.ScrollChanged += async (_, e) =>
        {
            if (e.VerticalChange > 0 && scroll.VerticalOffset >= scroll.ScrollableHeight - 80) await LoadContributions(false);
        };
        contributionActivityTab.Content = scroll;
        adminSections.Items.Add(contributionActivityTab);
        adminSections.SelectionChanged += async (_, e) =>
        {
            // SelectionChanged bubbles up from nested selectors, so events whose Source is not
            // adminSections are ignored.
            if (!ReferenceEquals(e.Source, adminSections) || !contributionActivityTab.IsSelected) return;
            contributionActivityFillPages = 0;
            // The first visit loads from the top; later visits only continue paging if pages
            // remain.
            await LoadContributions(!contributionActivityLoaded);
        };
        contributionActivityTimer.Tick += async (_, _) =>
        {
            // New activity appears at the top; refresh only while the newest entries are in view.
            if (contributionActivityTab.IsSelected && scroll.VerticalOffset < 1) await LoadContributions(true);
        };
    }

    /// <summary>
    /// Returns the contribution tab to an empty state for the current account, shows or hides it
    /// and starts or stops the timer by administrator status.
    /// </summary>
    private void ResetContributionActivity()
    {
        // Bumping the generation keeps a pending load's finally block from touching the flags and
        // progress bar that are reset here.
        contributionActivityGeneration++;
        // The source is only cancelled here; the next LoadContributions disposes it before
        // creating a new one.
        contributionActivityCancellation?.Cancel();
        contributionActivityLoading = contributionActivityLoaded = false;
        contributionActivityNext = null;
        contributionActivityFillPages = 0;
        contributionActivitySequences.Clear();
        contributionActivityItems.Children.Clear();
        contributionSummaryItems.Children.Clear();
        contributionActivityStatus.Text = "";
        contributionActivityProgress.Visibility = Visibility.Collapsed;
        var administrator = account?.IsAdministrator == true;
        contributionActivityTab.Visibility = administrator ? Visibility.Visible : Visibility.Collapsed;
        if (administrator) contributionActivityTimer.Start(); else contributionActivityTimer.Stop();
    }

    /// <summary>
    /// Rebuilds the summary block: a date range and open count line, one line per provider, one
    /// line per currency total, or a single empty-period line.
    /// </summary>
    private void RenderContributionSummary(ContributionSummary summary)
    {
        contributionSummaryItems.Children.Clear();
        contributionSummaryItems.Children.Add(new TextBlock
        {
            Text = $"{summary.FromUtc.ToLocalTime():d} – {summary.ToUtc.ToLocalTime():d} · {summary.SupportOpens} support page opens",
            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        foreach (var provider in summary.Providers)
        {
            // For example, a provider with 12 clicks that cannot confirm payments reads "12 clicks
            // · this provider does not confirm payments…", followed by its per-currency net
            // amounts.
            var text = $"{provider.Provider}: {provider.Clicks} clicks · " + (provider.PaymentConfirmationSupported
                ? $"{provider.ConfirmedDonations} confirmed contributions"
                : "this provider does not confirm payments to Kine");
            foreach (var amount in provider.Amounts) text += $" · {amount.Currency} {amount.NetAmount:0.00} net";
            contributionSummaryItems.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        }
        foreach (var amount in summary.Amounts)
            contributionSummaryItems.Children.Add(new TextBlock
            {
                Text = $"{amount.Currency}: {amount.NetAmount:0.00} net ({amount.CompletedAmount:0.00} completed, {amount.RefundedOrReversedAmount:0.00} refunded or reversed)",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
            });
        // The empty message appears only when there are neither providers nor currency totals.
        if (summary.Providers.Count == 0 && summary.Amounts.Count == 0)
            contributionSummaryItems.Children.Add(new TextBlock { Text = "No support activity in this period.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
    }

    /// <summary>
    /// Builds one bordered activity card with a who and what line, a status and amount line, and a
    /// faded timestamp line.
    /// </summary>
    private Border ContributionActivityCard(ContributionActivity item)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = $"{(item.UserId is null ? "Signed-out visitor" : item.DisplayName)} · {item.Kind}{(item.Provider is null ? "" : " · " + item.Provider)}",
            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        // A confirmed amount takes precedence over a requested one. ConfirmedAmount 5 with
        // Currency USD gives "5.00 USD confirmed"; only RequestedAmount 10 with no currency gives
        // "10.00 chosen, not confirmed"; neither gives an empty string.
        var amount = item.ConfirmedAmount is { } confirmed ? $"{confirmed:0.00} {item.Currency} confirmed"
            : item.RequestedAmount is { } requested ? $"{requested:0.00}{(item.Currency is null ? "" : " " + item.Currency)} chosen, not confirmed" : "";
        text.Children.Add(new TextBlock { Text = item.Status + (amount.Length == 0 ? "" : " · " + amount), TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock
        {
            Text = item.CreatedAtUtc.ToLocalTime().ToString("g") + (item.ConfirmedAtUtc is { } at ? " · Confirmed " + at.ToLocalTime().ToString("g") : ""),
            Opacity = .75, TextWrapping = TextWrapping.Wrap
        });
        var border = new Border { Child = text, BorderThickness = new(1), Padding = new(8), Margin = new(0, 0, 0, 6) };
        // Resource references rather than fixed brushes let the card follow theme changes while it
        // is on screen.
        border.SetResourceReference(Border.BackgroundProperty, "Panel");
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        return border;
    }

    /// <summary>
    /// Returns null when there is no local store, no saved entry for this friend, or no card
    /// chosen.
    /// </summary>
    private PokemonCard? ConversationPokemonMine(Guid friend) => local?.Data.ConversationPokemon.GetValueOrDefault(friend)?.Mine;

    private PokemonCard? ConversationPokemonTheirs(Guid friend) => local?.Data.ConversationPokemon.GetValueOrDefault(friend)?.Theirs;

    /// Loads the Pokémon each side uses in the conversation with this friend and keeps it in the local cache.
    private async Task RefreshConversationPokemon(Guid friend)
    {
        if (!PokemonEnabled || api is not { } client || account is not { } owner || local is not { } store) return;
        // One fetch per store and friend pair at a time; a second call returns at once while the
        // first is still running.
        if (!conversationPokemonLoads.Add((store, friend))) return;
        try
        {
            var loaded = await client.Get<ConversationPokemon>($"api/pokemon/conversations/{friend}");
            // The fetched choice is saved only if the feature is still enabled and the client,
            // account and store are the ones captured before the request.
            if (!PokemonEnabled || !ReferenceEquals(api, client) || account?.UserId != owner.UserId || !ReferenceEquals(local, store)) return;
            store.Data.ConversationPokemon[friend] = loaded;
            await store.SaveAsync();
            RefreshConversationPokemonSidebar();
        }
        finally { conversationPokemonLoads.Remove((store, friend)); }
    }

    /// Chooses which of your Pokémon represents you in the conversation with this friend.
    private async Task SetConversationPokemon(Guid friend, Guid pokemonId)
    {
        if (!PokemonEnabled || api is not { } client || account is not { } owner || local is not { } store) return;
        // Selecting the card that is already chosen sends no request.
        if (ConversationPokemonMine(friend)?.Id == pokemonId) return;
        // The server replies with the conversation's updated choices, which replace the cached
        // entry below.
        var updated = await client.Put<ConversationPokemon>($"api/pokemon/conversations/{friend}", new ConversationPokemonChoice(pokemonId), default);
        if (!PokemonEnabled || !ReferenceEquals(api, client) || account?.UserId != owner.UserId || !ReferenceEquals(local, store)) return;
        store.Data.ConversationPokemon[friend] = updated;
        await store.SaveAsync();
        RefreshConversationPokemonSidebar();
        // The messenger preview refresh is started without waiting for it.
        _ = RefreshMessengerPreview();
    }

    /// <summary>
    /// Runs when a card picker window closes and acts only for the picker currently tracked. It
    /// clears the picker state and moves the shared picker panel back into PokemonPickerStash.
    /// </summary>
    private void ConversationPokemonPickerClosed(Window dialog)
    {
        if (!ReferenceEquals(conversationPokemonPicker, dialog)) return;
        conversationPokemonPicker = null;
        pokemonPickerFriendId = null;
        // WPF allows an element only one parent, so the dialog must release the panel before the
        // stash can take it.
        dialog.Content = null;
        PokemonPickerStash.Content = PokemonPickerPanel;
        RefreshPokemon();
    }

    /// <summary>
    /// Loads a card's picture and sets it on one side of the sidebar. The picture is dropped if the
    /// sidebar generation, account, selected friend or feature flag changed meanwhile.
    /// </summary>
    private async Task ShowPokemonImage(PokemonCard card, int generation, Guid owner, Guid friend, bool mine)
    {
        try
        {
            var image = await Picture(card, true);
            if (!PokemonEnabled || generation != conversationSidebarGeneration || account?.UserId != owner ||
                (FriendsList.SelectedItem as Friend)?.UserId != friend) return;
            if (mine) OwnPokemonImage.Source = image;
            else FriendPokemonImage.Source = image;
        }
        catch { }
    }

    /// <summary>
    /// Fetches the user's rooms and renders the pinned location chats; nearbyPinsLoading keeps a
    /// second call from overlapping a running one.
    /// </summary>
    private async Task LoadNearbyPins()
    {
        var client = api; var user = account?.UserId;
        var generation = nearbyGeneration;
        // Captured before the request, so RenderNearbyPins can tell whether previews changed while
        // it was in flight.
        var previewGeneration = nearbyPreviewEpoch;
        if (client == null || user == null || nearbyPinsLoading) return;
        nearbyPinsLoading = true;
        try
        {
            var rooms = await client.Get<List<RoomSummary>>("api/rooms");
            // Results are dropped if the client or account changed, or nearbyGeneration moved on,
            // while the request ran.
            if (!ReferenceEquals(api, client) || account?.UserId != user || generation != nearbyGeneration)
                return;
            RenderNearbyPins(rooms, previewGeneration);
        }
        catch (Exception ex)
        { if (ReferenceEquals(api, client) && account?.UserId == user && generation == nearbyGeneration) nearbyStatus.Text = $"{Friendly(ex)} Pinned chats will refresh automatically."; }
        finally { if (generation == nearbyGeneration) nearbyPinsLoading = false; }
    }

    /// Pinned location chats, shown beside the nearby search.
    private void RenderNearbyPins(List<RoomSummary> rooms, int previewGeneration)
    {
        // Only rooms of Kind "location" that are pinned are kept, ordered by name without regard
        // to case in the current culture.
        nearbyPins.Children.Clear();
        foreach (var room in rooms.Where(room => room.Kind == "location" && room.Pinned).OrderBy(room => room.Name, StringComparer.CurrentCultureIgnoreCase))
            nearbyPins.Children.Add(CreateNearbyRoomCard(
                nearbyPreviewEpoch != previewGeneration ? room with { Preview = null } : room,
                room.MemberCount == 1 ? "1 member" : $"{room.MemberCount} members"));
        if (nearbyPins.Children.Count == 0)
            nearbyPins.Children.Add(new TextBlock { Text = "No pinned location chats yet.", TextWrapping = TextWrapping.Wrap, Foreground = ThemePalette.Brush("Muted") });
    }

    /// A public chat card: opens the chat on click; its menu pins or unpins it.
    private Button CreateNearbyRoomCard(RoomSummary room, string detail)
    {
        // The NearbyRoomCard keeps this window, the client and the user taken at creation, and its
        // Card_Click and Pin_Click handlers run through that object.
        var view = new NearbyRoomCard { owner = this, client = api, user = account?.UserId };
        var top = new DockPanel();
        view.unreadText = new TextBlock { FontSize = 11, Foreground = ThemePalette.Brush("OnAccent"), HorizontalAlignment = HorizontalAlignment.Center };
        view.unread = new Border { Child = view.unreadText, Background = ThemePalette.Brush("Accent"), CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(view.unread, Dock.Right);
        top.Children.Add(view.unread);
        view.title = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        top.Children.Add(view.title);
        var body = new StackPanel();
        body.Children.Add(top);
        body.Children.Add(new TextBlock { Text = detail, FontSize = 11, Foreground = ThemePalette.Brush("Muted"), TextWrapping = TextWrapping.Wrap });
        view.preview = new TextBlock { TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 40, Margin = new Thickness(0, 4, 0, 0) };
        body.Children.Add(view.preview);
        view.pin = new MenuItem();
        // The view is stored in the button's Tag so it can be found from the button later.
        view.card = new Button { Content = body, Tag = view, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 6) };
        view.card.ContextMenu = new ContextMenu();
        view.card.ContextMenu.Items.Add(view.pin);
        view.card.Click += view.Card_Click;
        view.pin.Click += view.Pin_Click;
        // view.Update fills the title, unread badge, preview and pin menu item from the room.
        view.Update(room);
        return view.card;
    }

    /// <summary>
    /// Loads public chats near the selected place, one page per call. Reset starts at offset 0 with
    /// the chosen distance; otherwise the next page is appended at the saved offset.
    /// </summary>
    private async Task LoadNearbyRooms(bool reset)
    {
        var client = api;
        var user = account?.UserId;
        var previewGeneration = nearbyPreviewEpoch;
        if (client == null || user == null) return;
        if (nearbySelected == null) { nearbyStatus.Text = "Search for and select a place first."; return; }
        // A null offset without reset means the last page has already been shown.
        if (!reset && nearbyOffset is null) return;
        if (reset)
        {
            // The radius must be an int from the supported list for the current unit, miles or
            // kilometers.
            if (nearbyRadius.SelectedValue is not int range ||
                (!nearbyMetric && !NearbyDistances.IsSupported(range)) ||
                (nearbyMetric && !NearbyDistances.IsSupportedKilometers(range)))
            { nearbyStatus.Text = "Choose a distance from the list."; return; }
            // The range and unit are stored so later pages use the same query even if the controls
            // change in between.
            nearbyRange = range;
            nearbyRangeMetric = nearbyMetric;
            nearbyOffset = 0;
            nearbyRooms.Children.Clear();
        }
        // Cancels the request still in flight; that call's catch ignores its own cancellation. The
        // using declaration disposes this source when the method ends.
        nearbyRoomsCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        nearbyRoomsCancellation = cancellation;
        nearbyMore.IsEnabled = false;
        nearbyStatus.Text = "Loading saved nearby results…";
        var selectedRange = nearbyRange;
        var selectedMetric = nearbyRangeMetric;
        var path = $"api/locations/{nearbySelected.Id}/rooms?{DistanceQuery(selectedRange, selectedMetric)}&offset={nearbyOffset ?? 0}";
        try
        {
            var page = await client.Get<NearbyRoomPage>(path, cancellation.Token);
            // While the server reports the area not ready, it waits 2 << attempt seconds (2, then
            // 4, then 8) and asks again: at most four requests and 14 seconds of waiting.
            for (var attempt = 0; !page.Ready && attempt < 3; attempt++)
            {
                if (!Current(client, user)) return;
                nearbyStatus.Text = "Preparing chats for this area… Results will appear automatically.";
                await Task.Delay(TimeSpan.FromSeconds(2 << attempt), cancellation.Token);
                page = await client.Get<NearbyRoomPage>(path, cancellation.Token);
            }
            if (!Current(client, user)) return;
            nearbyOffset = page.NextOffset;
            nearbyMore.Visibility = page.NextOffset is null ? Visibility.Collapsed : Visibility.Visible;
            // Still not ready after the retries, so the list is cleared and paging stops until the
            // place is selected again.
            if (!page.Ready)
            {
                nearbyRooms.Children.Clear();
                nearbyOffset = null;
                nearbyMore.Visibility = Visibility.Collapsed;
                nearbyStatus.Text = $"This area is taking longer to prepare. Select the location again in a moment to try again.";
                return;
            }
            foreach (var featured in page.Rooms)
                nearbyRooms.Children.Add(CreateNearbyRoomCard(
                    nearbyPreviewEpoch != previewGeneration ? featured.Room with { Preview = null } : featured.Room,
                    $"{featured.PlaceLabel} · {DistanceLabel(featured.Miles, selectedMetric)}"));
            nearbyStatus.Text = nearbyRooms.Children.Count == 0
                ? "No public chats within this range yet. You can create one at the selected place."
                : "Public Chats · Distances use the selected places' map centers.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        { }
        catch (Exception ex) { if (Current(client, user)) nearbyStatus.Text = $"{Friendly(ex)} Select the location again to try again."; }
        finally
        {
            // Only the newest request clears the shared source and re-enables the More button, so
            // an older finished call cannot do it early.
            if (ReferenceEquals(nearbyRoomsCancellation, cancellation))
            { nearbyRoomsCancellation = null; nearbyMore.IsEnabled = true; }
        }
    }

    /// <summary>
    /// Loads upcoming features page by page. A reset reloads from the start, a probe rereads the
    /// list only if the server's revision changed, and a plain call appends the next page.
    /// </summary>
    private async Task LoadOfficialFeatures(bool reset, bool probe)
    {
        var client = api; var user = account;
        var generation = officialFeaturesGeneration;
        if (client == null || user == null) return;
        // A reset asked for during a running load is not lost: it is flagged and run once the
        // current load finishes.
        if (officialFeaturesBusy) { if (reset) officialFeaturesRefreshPending = true; return; }
        if (!reset && !probe && officialFeaturesLoaded && officialFeaturesNext == null) return;
        officialFeaturesBusy = true;
        officialFeaturesLoading.Visibility = officialFeaturesAdminLoading.Visibility = Visibility.Visible;
        officialFeaturesCancellation?.Dispose();
        officialFeaturesCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var cancellation = officialFeaturesCancellation.Token;
        var mutationEpoch = officialFeaturesMutationEpoch;
        // load carries the captured client, user, generation, mutation epoch and token;
        // load.Current() decides whether a page still applies, and load.Reload is what gets queued
        // for a pending refresh.
        var load = new OfficialFeaturesLoad { main = this, client = client, user = user.UserId, generation = generation, mutationEpoch = mutationEpoch, cancellation = cancellation };
        try
        {
            // A reset or a probe reads again as many pages as are shown, so the list keeps its length.
            var fresh = reset || probe || !officialFeaturesLoaded;
            var cursor = fresh ? null : officialFeaturesNext;
            // If two pages were shown (officialFeaturesAutoPages 2), a reset rereads up to two
            // pages from the start; if the first page has no NextCursor, the loop stops at read 1
            // and the count becomes 1.
            var pages = fresh ? Math.Max(1, officialFeaturesAutoPages) : 1;
            var loaded = new List<OfficialFeature>(); var read = 0;
            OfficialFeaturePage? page = null;
            while (read < pages)
            {
                page = await client.Get<OfficialFeaturePage>("api/official-features" + (cursor == null ? "" : "?cursor=" + Uri.EscapeDataString(cursor)), cancellation);
                // A stale page is discarded; if a change was made locally during the request, a
                // fresh reload is scheduled instead.
                if (!load.Current()) { if (mutationEpoch != officialFeaturesMutationEpoch) officialFeaturesRefreshPending = true; return; }
                // The probe compares only the first page's revision, and an unchanged revision
                // leaves the list and status as they are.
                if (probe && read == 0 && page.Revision == officialFeaturesRevision) return;
                // When the server says the cursor no longer fits while appending, a full reload is
                // scheduled rather than mixing old and new pages.
                if (!fresh && page.ResetRequired) { officialFeaturesRefreshPending = true; return; }
                loaded.AddRange(page.Items); read++;
                cursor = page.NextCursor;
                if (cursor == null) break;
            }
            if (page == null) return;
            // Fresh loads replace the dictionary and remember how many pages they read; appends
            // grow that count by one.
            if (fresh) { officialFeatures.Clear(); officialFeaturesAutoPages = read; } else officialFeaturesAutoPages++;
            // Entries are keyed by Id, so an item returned again overwrites the earlier copy
            // instead of being added twice.
            foreach (var item in loaded) officialFeatures[item.Id] = item;
            officialFeaturesNext = cursor;
            officialFeaturesRevision = page.Revision;
            officialFeaturesCanManage = page.CanManage;
            // The admin tab is shown only when the server reports that this user can manage
            // features.
            officialFeaturesAdminTab.Visibility = page.CanManage ? Visibility.Visible : Visibility.Collapsed;
            officialFeaturesLoaded = true;
            RenderOfficialFeatures();
            OfficialFeaturesSetStatus(officialFeatures.Count == 0 ? "No upcoming features right now." : officialFeaturesNext == null ? "" : "Scroll for more upcoming features.");
        }
        catch (OperationCanceledException) { if (Current(client, user)) OfficialFeaturesSetStatus("This is taking longer than expected. We’ll try again automatically."); }
        catch (Exception ex) { if (Current(client, user)) OfficialFeaturesSetStatus($"Could not load upcoming features. {Friendly(ex)} We’ll try again automatically."); }
        finally
        {
            // An unchanged generation means this load still owns the busy flag and spinners.
            if (generation == officialFeaturesGeneration)
            {
                officialFeaturesBusy = false; officialFeaturesLoading.Visibility = officialFeaturesAdminLoading.Visibility = Visibility.Collapsed;
                if (officialFeaturesRefreshPending)
                {
                    officialFeaturesRefreshPending = false;
                    // The queued reload runs at background priority after this call returns, so it
                    // sees the busy flag already cleared.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)load.Reload);
                }
            }
        }
    }

    /// <summary>
    /// Renders the same snapshot into the public list and, for managers only, into the admin list,
    /// then refreshes the discussion header if one is set.
    /// </summary>
    private void RenderOfficialFeatures()
    {
        var order = officialFeatures.Values.ToArray();
        RenderOfficialFeatureList(officialFeaturesItems, officialFeatureCards, order, false, officialFeaturesScroll);
        if (officialFeaturesCanManage) RenderOfficialFeatureList(officialFeaturesAdminItems, officialFeatureAdminCards, order, true, officialFeaturesAdminScroll);
        refreshFeatureDiscussionHeader?.Invoke();
    }

    /// <summary>
    /// Keeps the public and admin status lines showing the same text.
    /// </summary>
    private void OfficialFeaturesSetStatus(string text) => officialFeaturesStatus.Text = officialFeaturesAdminStatus.Text = text;

    /// <summary>
    /// True while the same client object is active and the signed-in account has the captured
    /// user's Id.
    /// </summary>
    private bool Current(ApiClient client, Account user) => ReferenceEquals(api, client) && account?.UserId == user.UserId;

    /// <summary>
    /// Same check for a captured nullable user Id; a null Id matches only while no one is signed
    /// in.
    /// </summary>
    private bool Current(ApiClient client, Guid? user) => ReferenceEquals(api, client) && account?.UserId == user;
}
