/*
 * Saves a capture-consent choice and opens a per-friend Pokémon picker, both as async UI handlers
 * that recheck state after each await. SaveCaptureConsent snapshots the client, user id, revision
 * and a bumped generation, sends the change, and drops the reply if any of those moved on
 * meanwhile. The picker handler reuses an open dialog and builds a new one only if the same friend
 * is still selected.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    async Task SaveCaptureConsent(CaptureView view, bool allow)
    {
        if (view.Rendering || view.Disposed || view.State is null || api is null || account is null)
            return;
        // A save is already in flight, so only redraw and start no second request.
        if (view.Saving)
        {
            RenderCaptureView(view);
            return;
        }
        // Choosing the value already stored sends nothing.
        if (view.State.YouAllow == allow)
            return;
        var client = api;
        var userId = account.UserId;
        var revision = view.State.Revision;
        // Each save bumps Generation, and a reply is applied only if no newer save has bumped it
        // since.
        var generation = ++view.Generation;
        view.Saving = true;
        view.ValidUntil = default;
        view.Error = "";
        view.Choice.IsEnabled = false;
        ApplyCaptureWindows();
        try
        {
            // CancellationToken.None means disposing the view does not abort the request, hence
            // the Disposed check after it.
            var state = await client.Put<CaptureConsentState>(view.Path, new CaptureConsentChange(allow, revision), CancellationToken.None);
            if (view.Disposed || generation != view.Generation || !ReferenceEquals(api, client) || account?.UserId != userId)
                return;
            view.State = state;
            view.Error = "";
            // After success the state counts as valid for 8 seconds and the next read is due in 3.
            view.ValidUntil = DateTime.UtcNow.AddSeconds(8);
            view.NextRead = DateTime.UtcNow.AddSeconds(3);
            RenderCaptureView(view);
        }
        catch (Exception ex)
        {
            if (view.Disposed || generation != view.Generation || !ReferenceEquals(api, client) || account?.UserId != userId)
                return;
            view.Error = Friendly(ex);
            view.ValidUntil = default;
            view.NextRead = default;
            RenderCaptureView(view);
        }
        finally
        {
            // This also runs after a stale-reply return, so Saving is cleared once the request
            // ends.
            view.Saving = false;
            RenderCaptureView(view);
            ApplyCaptureWindows();
        }
    }

    async void ChangeConversationPokemon_Click(object sender, RoutedEventArgs e)
    {
        if (!PokemonEnabled || FriendsList.SelectedItem is not Friend friend || account is null)
            return;
        if (conversationPokemonPicker is not null)
        {
            conversationPokemonPicker.Activate();
            return;
        }
        var userId = account.UserId;
        try
        {
            await RefreshConversationPokemon(friend.UserId);
        }
        catch (Exception ex)
        {
            Status("Could not load your Pokémon choices. " + Friendly(ex));
            return;
        }
        // Loading awaited, so check again that the feature, account and selection are unchanged
        // and that a second click did not open a picker meanwhile.
        if (!PokemonEnabled || account?.UserId != userId || (FriendsList.SelectedItem as Friend)?.UserId != friend.UserId || conversationPokemonPicker is not null)
            return;
        pokemonPickerFriendId = friend.UserId;
        var dialog = ContentDialog("Your Pokémon With " + friend.DisplayName, "ChangeConversationPokemon_Click");
        dialog.Width = 680;
        dialog.Height = 560;
        dialog.MinWidth = 440;
        dialog.MinHeight = 380;
        conversationPokemonPicker = dialog;
        // The shared panel is detached from its stash first, because a WPF element can have only
        // one logical parent.
        PokemonPickerStash.Content = null;
        dialog.Content = PokemonPickerPanel;
        RefreshPokemon();
        dialog.Closed += (_, _) => ConversationPokemonPickerClosed(dialog);
        ValbenixDialog.ShowTask(dialog);
    }
}
