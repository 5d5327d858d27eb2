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
    private async Task SetConversationPreview(AttachmentDraft draft, LocalStore store, Guid owner, Guid friend)
    {
        try
        {
            var bytes = await store.Attachments.ReadDraft(draft.Id);
            try
            {
            var image = await DecodeAttachment(bytes, upload: true);
            if (!ReferenceEquals(local, store) || account?.UserId != owner ||
                store.Data.AttachmentBatches.GetValueOrDefault(friend)?.Any(saved => saved.Id == draft.Id) != true) return;
            composerImagePreviews[draft.Id] = image;
            if ((FriendsList.SelectedItem as Friend)?.UserId == friend) RefreshImagePreviews();
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        catch { if (ReferenceEquals(local, store) && account?.UserId == owner) { composerPreviewUnavailable.Add(draft.Id); if ((FriendsList.SelectedItem as Friend)?.UserId == friend) RefreshImagePreviews(); } }
        finally { composerPreviewLoads.Remove(draft.Id); }
    }

    private async Task LoadContributions(bool reset)
    {
        var client = api; var user = account;
        var generation = contributionActivityGeneration;
        if (client == null || user?.IsAdministrator != true || contributionActivityLoading || !contributionActivityTab.IsSelected ||
            (!reset && contributionActivityLoaded && contributionActivityNext == null)) return;
        contributionActivityLoading = true;
        contributionActivityProgress.Visibility = Visibility.Visible;
        contributionActivityCancellation?.Dispose();
        contributionActivityCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var cancellation = contributionActivityCancellation.Token;
        var filled = false;
        try
        {
            if (reset)
            {
                var summary = await client.Get<ContributionSummary>($"api/admin/contributions/summary?days={ContributionDays}", cancellation);
                if (!Current(client, user)) return;
                RenderContributionSummary(summary);
            }
            var cursor = reset ? null : contributionActivityNext;
            var page = await client.Get<ContributionActivityPage>($"api/admin/contributions?take=50{(cursor == null ? "" : $"&before={Uri.EscapeDataString(cursor)}")}", cancellation);
            if (!Current(client, user)) return;
            if (reset) { contributionActivitySequences.Clear(); contributionActivityItems.Children.Clear(); }
            foreach (var item in page.Items)
                if (contributionActivitySequences.Add(item.Sequence))
                    contributionActivityItems.Children.Add(ContributionActivityCard(item));
            contributionActivityNext = page.NextCursor;
            contributionActivityLoaded = true;
            filled = true;
            contributionActivityStatus.Text = contributionActivitySequences.Count == 0 ? "No support activity recorded yet." : page.NextCursor is null ? "" : "Scroll for older activity.";
        }
        catch (OperationCanceledException) { if (Current(client, user)) contributionActivityStatus.Text = "Activity is taking longer than expected. We’ll try again automatically."; }
        catch (Exception ex) { if (Current(client, user)) contributionActivityStatus.Text = $"Could not load contribution activity. {Friendly(ex)} We’ll try again automatically."; }
        finally
        {
            if (generation == contributionActivityGeneration)
            {
                contributionActivityLoading = false; contributionActivityProgress.Visibility = Visibility.Collapsed;
                if (filled && contributionActivityTab.IsSelected && contributionActivityNext != null &&
                    contributionActivityScroll?.ScrollableHeight < 1 && contributionActivityFillPages++ < 4)
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, () => _ = LoadContributions(false));
            }
        }
    }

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

    private async Task LoadNearbyRooms()
    {
        var client = api; var user = account?.UserId;
        var generation = nearbyGeneration;
        var previewGeneration = nearbyPreviewEpoch;
        if (client == null || user == null || nearbyPinsLoading) return;
        nearbyPinsLoading = true;
        try
        {
            var rooms = await client.Get<List<RoomSummary>>("api/rooms");
            if (!ReferenceEquals(api, client) || account?.UserId != user || generation != nearbyGeneration)
                return;
            RenderNearbyPins(rooms, previewGeneration);
        }
        catch (Exception ex)
        { if (ReferenceEquals(api, client) && account?.UserId == user && generation == nearbyGeneration) nearbyStatus.Text = $"{Friendly(ex)} Pinned chats will refresh automatically."; }
        finally { if (generation == nearbyGeneration) nearbyPinsLoading = false; }
    }

    private async Task LoadNearbyResults(bool reset)
    {
        var client = api;
        var user = account?.UserId;
        var previewGeneration = nearbyPreviewEpoch;
        if (client == null || user == null) return;
        if (nearbySelected == null) { nearbyStatus.Text = "Search for and select a place first."; return; }
        if (!reset && nearbyOffset is null) return;
        if (reset)
        {
            if (nearbyRadius.SelectedValue is not int range ||
                (!nearbyMetric && !NearbyDistances.IsSupported(range)) ||
                (nearbyMetric && !NearbyDistances.IsSupportedKilometers(range)))
            { nearbyStatus.Text = "Choose a distance from the list."; return; }
            nearbyRange = range;
            nearbyRangeMetric = nearbyMetric;
            nearbyOffset = 0;
            nearbyRooms.Children.Clear();
        }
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
            if (!page.Ready)
            {
                nearbyRooms.Children.Clear();
                nearbyOffset = null;
                nearbyMore.Visibility = Visibility.Collapsed;
                nearbyStatus.Text = $"This area is taking longer to prepare. Select the location again in a moment to try again.";
                return;
            }
            foreach (var featured in page.Rooms)
                nearbyRooms.Children.Add(NearbyRoomCard(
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
            if (ReferenceEquals(nearbyRoomsCancellation, cancellation))
            { nearbyRoomsCancellation = null; nearbyMore.IsEnabled = true; }
        }
    }

    private async Task LoadOfficialFeatures(bool reset, bool probe)
    {
        var client = api; var user = account;
        var generation = officialFeatureGeneration;
        if (client == null || user == null || user.IsAdministrator || user.IsSupporter ||
            officialFeaturesLoading || officialFeatureLoaded || !officialFeatureTab.IsSelected)
            return;
        officialFeaturesLoading = true;
        officialFeatureProgress.Visibility = Visibility.Visible;
        officialFeatureCancellation?.Dispose();
        officialFeatureCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var cancellation = officialFeatureCancellation.Token;
        try
        {
            var page = await client.Get<OfficialFeaturePage>("api/official-features", cancellation);
            if (!Current(client, user)) return;
            officialFeatureItems.Children.Clear();
            foreach (var item in page.Features)
            {
                var watched = watchedOfficialFeatures.Contains(item.FeatureNumber);
                var button = new Button
                {
                    Content = watched ? "Watching" : "Don’t watch this",
                    Tag = item, ToolTip = "Watch this number in Appearance or Appearance & Compatibility", Padding = new(0, 3, 0, 3), MinWidth = 116
                };
                button.Click += async (_, _) =>
                {
                    if (button.Tag is not OfficialFeature current) return;
                    try { await WatchOfficialFeature(current.FeatureNumber, !watchedOfficialFeatures.Contains(current.FeatureNumber), cancellation); }
                    catch (Exception ex) { if (Current(client, user)) officialFeatureStatus.Text = $"Couldn’t update watching. {Friendly(ex)}"; }
                };
                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = $"{item.Title}  #{item.FeatureNumber}", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new TextBlock { Text = item.Summary, TextWrapping = TextWrapping.Wrap, Opacity = .86 });
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(button, 1);
                row.Children.Add(text); row.Children.Add(button);
                var border = new Border { Child = row, BorderThickness = new(1), Padding = new(8), Margin = new(0, 0, 0, 6) };
                border.SetResourceReference(Border.BackgroundProperty, "Panel");
                border.SetResourceReference(Border.BorderBrushProperty, "Line");
                officialFeatureItems.Children.Add(border);
            }
            officialFeatureLoaded = true;
            officialFeatureStatus.Text = page.Features.Length == 0 ? "No official feature announcements right now." : "";
        }
        catch (OperationCanceledException) { if (Current(client, user)) officialFeatureStatus.Text = "This is taking longer than expected. We’ll try again automatically."; }
        catch (Exception ex) { if (Current(client, user)) officialFeatureStatus.Text = $"Could not load announcements. {Friendly(ex)} We’ll try again automatically."; }
        finally
        {
            if (generation == officialFeatureGeneration)
            { officialFeaturesLoading = false; officialFeatureProgress.Visibility = Visibility.Collapsed; }
        }
    }
}
