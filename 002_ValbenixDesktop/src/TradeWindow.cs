/*
 * A WPF window for one live trade room with a friend. It polls the server every three seconds
 * through Refresh, which posts presence, reloads the player's Pokémon and redraws both offers.
 * Offer, confirm, cancel and the polling all run through Execute, which lets one action run at a
 * time and shows failures in TradeNotice; SetButtons recomputes which buttons are enabled before
 * and after each action. When the room turns Completed, AnimateExchange shows a TradeReveal
 * overlay once. Closing the window stops polling and, if the room is still Active, posts a leave
 * for this visitor.
 */
using System.Text.Json;
using System.Windows;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Common = System.Windows.Controls.Image;
using System.Windows.Threading;
using MediaImageSource = System.Windows.Media.ImageSource;
using System.Windows.Controls;
using UiBorder = System.Windows.Controls.Border;
using UiButton = System.Windows.Controls.Button;
using UiComboBox = System.Windows.Controls.ComboBox;
using UiImage = System.Windows.Controls.Image;
using UiTextBlock = System.Windows.Controls.TextBlock;

namespace Valbenix.Desktop;

public partial class TradeWindow : Window
{
    /// True while the reveal frames are being prepared or the reveal overlay is on screen.
    public bool IsRevealing => preparingTradeReveal || RevealHost.Visibility == Visibility.Visible;
    /// <summary>
    /// False when no room was supplied, as well as for any status other than "Active".
    /// </summary>
    public bool IsTradeActive => room?.Status == "Active";

    private readonly Friend friend;
    private readonly ApiClient api;
    private readonly Func<PokemonCard, Task<System.Windows.Media.Imaging.BitmapImage>> picture;
    private readonly Func<Guid, bool> pendingMessage;
    private readonly Action<Guid>? pokemonRevealed;
    private readonly Func<IDisposable?>? playCelebrationMusic;
    /// <summary>
    /// Started in Loaded only if the room is Active after the first refresh, and stopped once the
    /// room leaves Active or its content is hidden.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Read only through null-conditional checks until Refresh first assigns it from room.Offers.
    /// </summary>
    private TradeState state = null!;
    private List<PokemonCard> catalog = new();
    /// <summary>
    /// busy blocks reentrant actions, loading mutes Choice_Changed while Refresh repopulates the
    /// list, completed keeps the reveal to a single run, and preparingTradeReveal keeps IsRevealing
    /// true while reveal artwork loads.
    /// </summary>
    private bool busy, loading, completed, preparingTradeReveal;
    private TradeRoom? room;
    private readonly Guid visitor;
    /// <summary>
    /// Bumped on each new preview and on close, so an art lookup can tell whether its result is
    /// still wanted.
    /// </summary>
    private int previewGeneration;

    public TradeWindow(Friend friend, ApiClient api,
        Func<PokemonCard, Task<System.Windows.Media.Imaging.BitmapImage>> picture, Func<Guid, bool> pendingMessage,
        TradeRoom? room = null, Guid visitor = default, Action<Guid>? pokemonRevealed = null, Func<IDisposable?>? playCelebrationMusic = null)
    {
        InitializeComponent();
        this.friend = friend;
        this.api = api;
        this.picture = picture;
        this.pendingMessage = pendingMessage;
        this.room = room;
        this.visitor = visitor;
        this.pokemonRevealed = pokemonRevealed;
        this.playCelebrationMusic = playCelebrationMusic;
        PartnerHeading.Text = $"Trading with {friend.DisplayName}";
        TheirTrainer.Text = friend.DisplayName.ToUpperInvariant() + "’S OFFER";
        SourceInitialized += (_, _) =>
        {
            ValbenixDialog.Apply(this);
            PrivacyWindow.Set(this);
        };
        // A tick that arrives while another action is running is dropped by Execute rather than
        // queued.
        Loaded += async (_, _) => { await Execute(Refresh); if (this.room?.Status == "Active") timer.Start(); };
        timer.Tick += async (_, _) => await Execute(Refresh);
        Closed += async (_, _) =>
        {
            timer.Stop();
            previewGeneration++; // any in-flight art lookup belongs to a closed window
            // Leave errors are swallowed because the window is already gone and has nowhere to
            // report them.
            if (this.room?.Status == "Active")
                try { await api.Post<TradeRoom>($"api/trade-rooms/{this.room.Id}/leave", new TradeVisit(visitor, false)); } catch { }
        };
    }

    private async Task Execute(Func<Task> action)
    {
        // A second call while one is running returns at once; for example, a timer tick during an
        // offer post does nothing.
        if (busy) return;
        busy = true;
        SetButtons();
        try { await action(); }
        catch (Exception ex) { TradeNotice.Text = "Could not update the trade: " + ex.Message + " Your Pokémon stay yours until both offers are confirmed."; }
        finally { busy = false; SetButtons(); }
    }

    private void SetButtons()
    {
        // With no room, the list stays usable but Cancel stays off, and Refresh reports "Open this
        // trade from your chat." through Execute.
        var active = room is null || room.Status == "Active";
        Choices.IsEnabled = !busy && active;
        // Cards that need an evolution choice cannot be offered until a string is picked in
        // EvolutionChoice.
        OfferButton.IsEnabled = !busy && active && Choices.SelectedItem is PokemonCard selected &&
            (!TradeEvolutions.NeedsChoice(selected.Name) || EvolutionChoice.SelectedItem is string);
        // Confirm requires both trainers present and both offers set, and that this side has not
        // already confirmed. The listed selection and its evolution choice must also match the
        // offer already sent, so a Pokémon that is only being previewed cannot be confirmed.
        ConfirmButton.IsEnabled = !busy && active && (room is null || (room.YouPresent && room.TheyPresent)) &&
            !completed && state?.YourPokemon is { } your && state.TheirPokemon is not null &&
            !state.YouConfirmed && Choices.SelectedItem is PokemonCard card && card.Id == state.YourPokemon &&
            (!TradeEvolutions.NeedsChoice(card.Name) || (EvolutionChoice.SelectedItem as string) == state.YourEvolution);
        CancelButton.IsEnabled = !busy && active && room is not null;
    }

    private async Task Refresh()
    {
        if (room is null) throw new InvalidOperationException("Open this trade from your chat.");
        // The presence post serves as both a heartbeat and the fetch, and its reply replaces room.
        room = await api.Post<TradeRoom>($"api/trade-rooms/{room.Id}/presence", new TradeVisit(visitor, false));
        if (room.ContentHeld || room.ContentBlocked)
        {
            YourPicture.Source = TheirPicture.Source = null;
            YourName.Text = TheirName.Text = "Content hidden";
            YourDetails.Text = TheirDetails.Text = YourEvolution.Text = TheirEvolution.Text = "";
            RevealHost.Child = null; RevealHost.Visibility = Visibility.Collapsed;
            // Close raises Closed, which still posts a leave if the status is Active.
            timer.Stop(); Close(); return;
        }
        YourPresence.Text = room.YouPresent ? "● In this trade" : "○ Not in this trade";
        TheirPresence.Text = room.TheyPresent ? "● In this trade" : "○ Not in this trade";
        YourPresence.Foreground = room.YouPresent ? Brushes.LightGreen : Brushes.LightGray;
        TheirPresence.Foreground = room.TheyPresent ? Brushes.LightGreen : Brushes.LightGray;
        if (room.Status != "Active")
        {
            if (room.Status == "Completed") LeaveButton.Content = "Done Trading";
            timer.Stop(); TradeNotice.Text = room.Reason;
            YourReady.Text = TheirReady.Text = room.Status == "Completed" ? "Trade complete" : "Trade cancelled";
            // completed is set before awaiting the animation, so a later refresh that sees
            // Completed does not start the reveal again.
            if (room.Status == "Completed" && !completed) { completed = true; await AnimateExchange(); }
            return;
        }
        var next = room.Offers;
        // Owned Pokémon are fetched on every refresh. The catalog is fetched again only while it
        // is still empty.
        var owned = await api.Get<List<PokemonCard>>("api/pokemon");
        // The trade catalog is loaded once and used to show both offers.
        if (this.catalog.Count == 0)
            this.catalog = await api.Get<List<PokemonCard>>("api/pokemon/trade-catalog");
        state = next;
        // This keeps the user's current pick across refreshes and falls back to the sent offer. If
        // that Pokémon is no longer owned, the first owned card is selected instead.
        var selection = Choices.SelectedItem is PokemonCard selected ? selected.Id : state.YourPokemon;
        loading = true;
        try
        {
            Choices.ItemsSource = owned;
            Choices.SelectedItem = owned.FirstOrDefault(p => p.Id == selection) ?? owned.FirstOrDefault();
        }
        finally { loading = false; }
        UpdateEvolutionChoice();
        if (completed) return;

        // Offers are looked up in the catalog rather than the owned list, so the friend's Pokémon
        // can be resolved too.
        var yours = catalog.FirstOrDefault(p => p.Id == state.YourPokemon);
        var theirs = catalog.FirstOrDefault(p => p.Id == state.TheirPokemon);
        await ShowCard(yours, true);
        await ShowCard(theirs, false);
        YourEvolution.Text = EvolutionLabel(yours, state.YourEvolution);
        TheirEvolution.Text = EvolutionLabel(theirs, state.TheirEvolution);
        YourReady.Text = state.YouConfirmed ? "Ready to trade ✓" : yours is null ? "Choose a Pokémon below" : "Offer sent · awaiting your confirmation";
        TheirReady.Text = state.TheyConfirmed ? "Ready to trade ✓" : theirs is null ? "Waiting for your friend" : "Offer received · awaiting confirmation";
        TradeNotice.Text = state.YouConfirmed
            ? "You confirmed these offers. Waiting for your friend. Changing an offer resets both confirmations."
            : "Review both Pokémon, then choose Trade It. The exchange happens only after both trainers confirm.";
    }

    private async Task ShowCard(PokemonCard? card, bool yours)
    {
        var image = yours ? YourPicture : TheirPicture;
        (yours ? YourName : TheirName).Text = card?.Name ?? (yours ? "No offer yet" : "Waiting for an offer");
        (yours ? YourDetails : TheirDetails).Text = card is null ? "" : $"{card.Region} · {card.Ball}";
        // Clearing first keeps old art from staying on screen while the new lookup is awaited. If
        // the lookup throws, the image stays empty and the exception reaches the caller.
        image.Source = null;
        if (card is not null) image.Source = await picture(card);
    }

    private async void Choice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!loading) UpdateEvolutionChoice();
        SetButtons();
        if (loading || Choices.SelectedItem is not PokemonCard card) return;
        // If selections A then B are made and A's art arrives last, A's generation no longer
        // matches and its result is discarded.
        var generation = ++previewGeneration;
        try
        {
            var image = await picture(card);
            // Ignore responses from slower, earlier selections after the user
            // has chosen something else or closed the window.
            if (generation != previewGeneration) return;
            YourPicture.Source = image;
            YourName.Text = card.Name;
            YourDetails.Text = $"{card.Region} · {card.Ball}";
            // The ready text tells an actual offer apart from a local preview of another card.
            YourReady.Text = state?.YourPokemon == card.Id ? "Current offer" : "Preview · choose Offer Up to send this offer";
        }
        catch (Exception ex) { TradeNotice.Text = ex.Message; }
    }

    private async void Offer_Click(object sender, RoutedEventArgs e) => await Execute(async () =>
    {
        if (Choices.SelectedItem is not PokemonCard card) return;
        // The offer is refused while queued chat messages still reference this Pokémon; the
        // exception text is shown through Execute.
        if (pendingMessage(card.Id)) throw new InvalidOperationException("Wait for queued messages using this Pokémon to finish sending.");
        if (room is null) return;
        // An evolution result is sent only for cards that need a choice; otherwise null.
        string? result = TradeEvolutions.NeedsChoice(card.Name) ? EvolutionChoice.SelectedItem as string : null;
        await api.Post<TradeRoom>(
            $"api/trade-rooms/{room.Id}/offer",
            new TradeRoomOffer(visitor, card.Id, result));
        completed = false;
        await Refresh();
    });
    private async void Confirm_Click(object sender, RoutedEventArgs e) => await Execute(async () =>
    {
        // This repeats ConfirmButton's enable check, because state or the selection may have
        // changed since the button was enabled. The Revision sent is the one this window last
        // displayed.
        if (state?.YourPokemon is not { } selectedOffer || state.TheirPokemon is null || Choices.SelectedItem is not PokemonCard card || card.Id != selectedOffer) return;
        if (room is null) return;
        await api.Post<TradeRoom>($"api/trade-rooms/{room.Id}/confirm", new TradeRoomConfirmation(visitor, state.Revision));
        await Refresh();
    });
    private async void Cancel_Click(object sender, RoutedEventArgs e) => await Execute(async () =>
    {
        if (room is null) return;
        await api.Post<TradeRoom>($"api/trade-rooms/{room.Id}/cancel", new TradeVisit(visitor, false));
        await Refresh();
    });
    private void Back_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// For example, Shelmet with no result gives "Evolves when exchanged for Karrablast". Any card
    /// with result "Gorebyss" that differs from its own name gives "Evolves into Gorebyss on
    /// arrival".
    /// </summary>
    private static string EvolutionLabel(PokemonCard? card, string? result) =>
        card is null ? "" : result is not null && result != card.Name ? $"Evolves into {result} on arrival" :
            card.Name is "Karrablast" or "Shelmet" ? $"Evolves when exchanged for {(card.Name == "Karrablast" ? "Shelmet" : "Karrablast")}" : "";

    private void UpdateEvolutionChoice()
    {
        // Selection handlers can run while the XAML is still loading, before this field is set.
        if (EvolutionChoice is null) return;
        var card = Choices.SelectedItem as PokemonCard;
        bool visible = card is not null && TradeEvolutions.NeedsChoice(card.Name);
        EvolutionChoice.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible && EvolutionChoice.ItemsSource is null)
            EvolutionChoice.ItemsSource = new[] { "Huntail", "Gorebyss" };
        // The saved evolution choice is restored only when the selected card is the current offer
        // and nothing is picked yet, so a user's fresh pick is not overwritten.
        if (visible && state?.YourPokemon == card!.Id && EvolutionChoice.SelectedItem is null)
            EvolutionChoice.SelectedItem = state.YourEvolution;
        // Clearing the choice when hidden keeps a stale choice from being sent with a different
        // card.
        if (!visible) EvolutionChoice.SelectedItem = null;
    }
    private void EvolutionChoice_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Same load-order guard as in UpdateEvolutionChoice.
        if (Choices is null) return;
        SetButtons();
        if (Choices.SelectedItem is PokemonCard card && TradeEvolutions.NeedsChoice(card.Name))
            YourEvolution.Text = EvolutionChoice.SelectedItem is string result
                ? $"Will evolve into {result} · Offer Up to apply"
                : "Choose Huntail or Gorebyss below";
    }

    private async Task AnimateExchange()
    {
        if (room?.Exchange is not { } exchange) return;
        // The half sent by the friend is the one this player receives; the other half is the one
        // sent away.
        var incoming = exchange.First.From == friend.UserId ? exchange.First : exchange.Second;
        var outgoing = exchange.First.From == friend.UserId ? exchange.Second : exchange.First;
        preparingTradeReveal = true;
        // The received Pokémon is reported by its post-exchange Id before any artwork loads.
        pokemonRevealed?.Invoke(incoming.After.Id);
        // The lookups run in order, so one failure leaves that image and every later one null. For
        // example, a failure on received leaves sent set but received and evolved null.
        MediaImageSource? sent = null, received = null, evolved = null;
        try
        {
            // A missing image must not stop the reveal from playing.
            sent = await picture(outgoing.Before);
            received = await picture(incoming.Before);
            evolved = await picture(incoming.After);
        }
        catch { /* The reveal still plays without artwork. */ }
        var reveal = new TradeReveal(outgoing, incoming, sent, received, evolved, playCelebrationMusic);
        RevealHost.Child = reveal;
        RevealHost.Visibility = Visibility.Visible;
        preparingTradeReveal = false;
        // Finished only hides the overlay; DoneTrading closes the whole window.
        reveal.Finished += () => { RevealHost.Visibility = Visibility.Collapsed; RevealHost.Child = null; };
        reveal.DoneTrading += Close;
        // After the exchange, this player's side shows the arrived Pokémon and the friend's side
        // shows the departed one, each in its post-exchange form.
        await ShowCard(incoming.After, true);
        await ShowCard(outgoing.After, false);
        YourReady.Text = "Received"; TheirReady.Text = "Received";
        // An arrow label appears only when the Pokémon's Id changed during the exchange.
        YourEvolution.Text = incoming.Before.Id == incoming.After.Id ? "" : $"{incoming.Before.Name} → {incoming.After.Name}";
        TheirEvolution.Text = outgoing.Before.Id == outgoing.After.Id ? "" : $"{outgoing.Before.Name} → {outgoing.After.Name}";
    }
}
