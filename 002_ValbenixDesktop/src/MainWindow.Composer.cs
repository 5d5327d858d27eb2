/*
 * Drives the message composer: sending the batch, encrypting one envelope per device of a friend,
 * previewing the chosen PokemonCard in a popup, filtering the picker list and editing a sent
 * message. The picker has two modes. When pokemonPickerFriendId is set, the selection belongs to
 * that conversation and changes are saved through SetConversationPokemon. Otherwise
 * chosenMessenger or the stored SelectedPokemonId is shown. Async work captures the account, api
 * and a generation counter and drops its result when any of them has changed.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    async void Poke_Click(object sender, RoutedEventArgs e) => await SendComposerBatchAsync();

    /// <summary>
    /// Builds one encrypted envelope for each device of the friend, each using that device's public
    /// key and id, while all share the message id, sender, recipient and revision; revision
    /// defaults to 1. A friend with no devices throws instead of producing an empty batch.
    /// </summary>
    EnvelopeBatch EncryptDevices(Guid id, Guid to, Guid pokemonId, string text, Friend friend, int revision = 1)
    {
        var devices = friend.Devices;
        if (devices is null || devices.Count == 0) throw new InvalidOperationException("Your friend needs to sign in on a device before receiving private pokes.");
        return new EnvelopeBatch(friend.Devices.Select(d => MessageCrypto.Encrypt(id, account!.UserId, to, pokemonId, text, d.PublicKey, d.DeviceId, revision)).ToList());
    }

    async void Preview_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (!PokemonEnabled) return;
        // Uses the conversation's own choice when the picker is tied to a friend, and
        // chosenMessenger otherwise; an empty composer falls back to a fixed sample text. The
        // entry gets a fresh id and is neither stored nor sent.
        var c=(pokemonPickerFriendId is { } friendId ? ConversationPokemonMine(friendId) : chosenMessenger)??throw new InvalidOperationException("Choose a Pokémon first."); var entry=new HistoryEntry{Id=Guid.NewGuid(),Person="Preview",Pokemon=c,Text=string.IsNullOrWhiteSpace(PokeMessage.Text)?"Pika pika!":PokeMessage.Text};
        var previewOwner = account; var previewClient = api; var previewGeneration = pokemonFeatureGeneration;
        // After the image loads, the popup is skipped if the feature was turned off, the account
        // or client changed, or the feature generation moved on.
        var image=await Picture(c); if (!PokemonEnabled || account != previewOwner || !ReferenceEquals(api, previewClient) || pokemonFeatureGeneration != previewGeneration) return;
        var popup=new PokeWindow(entry,image){Owner=this};popups.Add(popup);popup.Closed+=(_,_)=>popups.Remove(popup);popup.Show();Status("Preview only. No message was sent or saved.");
    });

    void PokemonSearch_TextChanged(object sender, TextChangedEventArgs e) { if (PokemonList!=null) RefreshPokemon(); }

    void RefreshPokemon()
    {
        if (!PokemonEnabled) return;
        // Picks the conversation's choice first, then chosenMessenger, then the stored selection;
        // if no card matches, the first card is used.
        var currentId = (pokemonPickerFriendId.HasValue
            ? ConversationPokemonMine(pokemonPickerFriendId.Value)?.Id
            : chosenMessenger?.Id ?? local?.Data.SelectedPokemonId);
        var selectedCard = pokemon.FirstOrDefault(p => p.Id == currentId) ?? pokemon.FirstOrDefault();
        var filtered = pokemon.Where(p => Valbenix.PokemonSearch.Matches(p, PokemonSearch.Text)).ToList();
        // refreshingPokemon stays true while ItemsSource and SelectedItem change, so the selection
        // handler ignores these changes instead of saving them. If the selected card is filtered
        // out, SelectedItem becomes null.
        refreshingPokemon = true;
        try
        {
            PokemonList.ItemsSource = filtered;
            PokemonList.SelectedItem = filtered.FirstOrDefault(p => p.Id == selectedCard?.Id);
        }
        finally { refreshingPokemon = false; }
        _ = RefreshMessengerPreview();
        RefreshConversationPokemonSidebar();
    }

    async void PokemonList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!PokemonEnabled || refreshingPokemon || PokemonList.SelectedItem is not PokemonCard card) return;
        // Only a picker tied to a conversation saves the selection; in the other mode the change
        // is ignored here.
        if (pokemonPickerFriendId is not { } id) return;
        // On failure the list is redrawn so it shows the stored choice again.
        try { await SetConversationPokemon(id, card.Id); }
        catch (Exception ex) { Status(Friendly(ex)); RefreshPokemon(); }
    }

    async Task RefreshMessengerPreview()
    {
        if (!PokemonEnabled) return;
        // Each call takes a new generation number; an image that arrives after a newer call began
        // is dropped, so the latest request wins.
        var generation = ++messengerPreviewGeneration;
        var selected = pokemonPickerFriendId is { } friendId ? ConversationPokemonMine(friendId) : chosenMessenger;
        MessengerLabel.Text = selected is null
            ? "Choose a Pokémon for this conversation."
            : $"Your Pokémon: {selected.Name}";
        if (selected is null) { PokemonPreview.Source=null; return; }
        try
        {
            var image=await Picture(selected);
            if (generation == messengerPreviewGeneration) PokemonPreview.Source=image;
        }
        catch(Exception ex){Status(Friendly(ex));}
    }

    void RefreshHistory()
    {
        // When another window owns direct chat, that window refreshes; without a store nothing is
        // drawn.
        if (directChatOwner is { } primary) { primary.RefreshHistory(); return; }
        if (local is null) return;
        RefreshFriends();
        RefreshTradeAttention();
        RefreshConversation();
    }

    async void Edit_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var entry = ActionMessage(sender);
        // Only the user's own messages that have finished sending can be edited; EditText
        // returning null means the edit was cancelled.
        if (entry is null || entry.From != account!.UserId) throw new InvalidOperationException("Select a message you sent.");
        if (entry.PendingSend) throw new InvalidOperationException("Wait for this message to finish sending first.");
        var replacement = EditText(entry.Text);
        if (replacement is null) return;
        await ApplyEdit(entry, replacement);
    });

    async Task ApplyEdit(HistoryEntry entry, string text)
    {
        // The current version is archived locally before the edit is posted with the revision it
        // replaces; history is then resynced from the server.
        await ArchiveLocal(entry);
        await api!.Post($"api/history/messages/{entry.Id}/edit", new HistoryEdit(entry.Revision, text));
        await SyncServerHistory(); RefreshHistory(); Status("Message updated. Previous versions are kept in the conversation history.");
    }
}
