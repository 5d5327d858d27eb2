/*
 * Shows post-catch reveal windows one at a time, manages the celebration-music settings and the
 * incoming-request contact settings, and builds the agreement, consent and credits panels. Reveals
 * come off revealQueue: ShowNextPokemonReveal opens a CatchWindow, and that window's Closed
 * handler reports the reveal to the server and then chains the next reveal. ResetPokemonReveals
 * bumps revealGeneration so handlers from an earlier session skip the report. Contact settings
 * live in a ContactSettingsState tied to one account and API client, and every load or save
 * re-checks ContactSettingsCurrent after each await so results for a replaced or cancelled state
 * are dropped. Saves use a revision counter so toggles made while a request is in flight are sent
 * afterward.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using Valbenix.Core;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Clears every piece of reveal state. The generation is bumped and the queue emptied before
    /// the open window is closed, so the Closed handler that the close triggers skips the server
    /// report, and its chained ShowNextPokemonReveal call finds nothing to show.
    /// </summary>
    void ResetPokemonReveals()
    {
        revealGeneration++;
        revealQueue.Clear();
        tradeRevealedPokemon.Clear();
        preparingReveal = false;
        preparingPokemon = null;
        revealOwner = null;
        currentReveal?.Close();
        currentReveal = null;
        currentRevealPokemon = null;
        CatchCelebrationSound.Stop();
    }
    Task ShowNextPokemonReveal()
    {
        // Only one reveal runs at a time, and none runs while any trade window is mid-trade or
        // revealing. Every path returns an already completed task, so callers can discard it.
        if (!PokemonEnabled || preparingReveal || currentReveal is not null || account is null || revealQueue.Count == 0 || tradeWindows.Values.Any(w => w.IsTradeActive || w.IsRevealing)) return Task.CompletedTask;
        preparingReveal = true;
        // The generation and owner are captured so the Closed handler can tell whether the same
        // session is still active when the window closes.
        var generation = revealGeneration;
        var owner = account;
        var item = revealQueue.Dequeue();
        preparingPokemon = item.Pokemon.Id;
        // Prefers the full image and falls back to the thumbnail. If neither is cached, image
        // stays null and the window opens without it.
        images.TryGetValue(item.Pokemon.ImagePath, out var image);
        image ??= images.GetValueOrDefault(item.Pokemon.ThumbnailPath);
        preparingReveal = false;
        preparingPokemon = null;
        // A card already revealed through a trade is dropped and its pending entry removed. The
        // recursive call then dequeues the next item, so the recursion ends once the queue is
        // empty.
        if (tradeRevealedPokemon.Remove(item.Pokemon.Id))
        {
            RemovePendingReveal(item.Pokemon.Id);
            _ = ShowNextPokemonReveal();
            return Task.CompletedTask;
        }
        // Checks the trade windows again after dequeuing. If one has become busy, the item goes to
        // the back of the queue instead of being shown.
        if (tradeWindows.Values.Any(w => w.IsTradeActive || w.IsRevealing))
        {
            revealQueue.Enqueue(item);
            return Task.CompletedTask;
        }
        // PlayPokemonCelebration is passed in as a callback, so the window itself decides when to
        // start the tune, and that method's checks decide whether it plays.
        var reveal = new CatchWindow(item.Pokemon, image, item.First, false, PlayPokemonCelebration) { Owner = this };
        currentReveal = reveal; currentRevealPokemon = item.Pokemon.Id;
        reveal.Closed += (_, _) =>
        {
            // A handler for a window that is no longer currentReveal, for example after a reset
            // replaced it, does nothing, so it cannot clear or report a newer reveal.
            if (!ReferenceEquals(currentReveal, reveal)) return;
            var shown = currentRevealPokemon;
            if (shown is Guid id) RemovePendingReveal(id);
            currentReveal = null; currentRevealPokemon = null;
            // The reveal is reported only when the generation and the account object are
            // unchanged, a local store exists, and the card is still in the collection. The empty
            // ContinueWith observes the post's outcome, so a failed request is ignored.
            if (generation == revealGeneration && ReferenceEquals(account, owner) && account is not null && shown is Guid opened && local is not null && pokemon.Any(p => p.Id == opened)) _ = api?.Post("api/pokemon/reveal", new PokemonRevealRequest { AccountId = account.UserId, PokemonId = opened }).ContinueWith(_ => { });
            // Chains the next queued reveal, so closing one window is what advances the queue.
            _ = ShowNextPokemonReveal();
        };
        // The window is shown before its picture loads, so the celebration is not held up by image
        // loading.
        reveal.Show();
        _ = ShowRevealPicture(reveal, item.Pokemon);
        return Task.CompletedTask;
    }
    // The celebration opens at once; the card's picture joins its stage as soon as it is loaded.
    async Task ShowRevealPicture(CatchWindow reveal, PokemonCard card)
    {
        try { if (await Picture(card, false) is { } picture) reveal.SetPicture(picture); }
        catch { /* The celebration plays without its picture; the collection still shows it. */ }
    }
    void InitializeCelebrationSoundUI()
    {
        SetupCelebrationSection.Children.Add(ScreenHelp.Heading("Pokémon Celebration Music","A short original tune for your first Pokémon and later catches. App-wide notification mute, scheduled quiet hours, and Windows quiet modes silence it.",16));
        SetupCelebrationSection.Children.Add(celebrationMusicEnabled);
        SetupCelebrationSection.Children.Add(new TextBlock{Text="Volume",Margin=new(0,0,0,4)});
        SetupCelebrationSection.Children.Add(celebrationMusicVolume);
        AutomationProperties.SetName(celebrationMusicVolume, "Pokémon celebration music volume");
        // Every click and every slider movement saves. While preferences are being loaded,
        // loadingCelebrationMusic makes these saves return at once.
        celebrationMusicEnabled.Click += async (_, _) => await SaveCelebrationMusicPreferences();
        celebrationMusicVolume.ValueChanged += async (_, _) => await SaveCelebrationMusicPreferences();
        // Stops any playing tune when the main window closes.
        Closed += (_, _) => CatchCelebrationSound.Stop();
    }
    void LoadCelebrationSoundPreferences()
    {
        // Setting IsChecked and Value below raises the handlers wired up in
        // InitializeCelebrationSoundUI. The flag keeps them from writing these values straight
        // back to the store, and finally clears it even if a setter throws.
        loadingCelebrationMusic=true;
        try
        {
            celebrationMusicEnabled.IsChecked=local?.Data.CelebrationMusicEnabled ?? true;
            // Stored volume is a 0 to 1 fraction, while the slider runs 0 to 100. The default .35
            // shows as 35, and a stored 1.4 is clamped to 1 and shows as 100.
            celebrationMusicVolume.Value=Math.Clamp(local?.Data.CelebrationMusicVolume ?? .35,0,1)*100;
        }
        finally{loadingCelebrationMusic=false;}
    }
    async Task SaveCelebrationMusicPreferences()
    {
        // Returns without saving while values are being loaded or when no local store exists.
        if(loadingCelebrationMusic||local is null)return;
        local.Data.CelebrationMusicEnabled=celebrationMusicEnabled.IsChecked==true;
        // Converts the slider value back to a fraction, so 35 is stored as .35.
        local.Data.CelebrationMusicVolume=celebrationMusicVolume.Value/100;
        // Stops any tune that is playing whenever a setting changes, before the store is saved.
        CatchCelebrationSound.Stop();
        try{await local.SaveAsync();}catch(Exception ex){Status("Could not save celebration sound settings: "+Friendly(ex));}
    }
    /// <summary>
    /// Returns the playing sound's handle, or null when nothing plays. It plays only when the
    /// feature is on, a store and account exist, music is enabled, no mute is still running and
    /// quiet hours are not active. For example, a mute ending ten minutes from now yields null.
    /// </summary>
    IDisposable? PlayPokemonCelebration(bool first)=>PokemonEnabled && local is not null && account is not null && local.Data.CelebrationMusicEnabled && !(local.Data.NotificationsMutedUntil is { } mutedUntil && mutedUntil > DateTime.UtcNow) && !NotificationPolicy.QuietHoursActive(local.Data,DateTime.UtcNow)? CatchCelebrationSound.Play(first,local.Data.CelebrationMusicVolume):null;
    /// <summary>
    /// Swaps the conversation workspace for the room content and selects the conversation tab.
    /// HideRoomWorkspace reverses this and drops the content.
    /// </summary>
    void ShowRoomWorkspace(UIElement content) { ConversationWorkspace.Visibility=Visibility.Collapsed; RoomWorkspaceHost.Content=content; RoomWorkspaceHost.Visibility=Visibility.Visible; AppView.SelectedItem=ConversationTab; }
    void HideRoomWorkspace() { RoomWorkspaceHost.Content=null; RoomWorkspaceHost.Visibility=Visibility.Collapsed; ConversationWorkspace.Visibility=Visibility.Visible; }
    /// <summary>
    /// A read-only, borderless TextBox is used instead of a TextBlock, so readers can select and
    /// copy agreement text while it still looks like plain wrapped text.
    /// </summary>
    static TextBox AgreementText(string text, bool bold = false, double fontSize = 14) => new() { Text=text, IsReadOnly=true, IsReadOnlyCaretVisible=false, TextWrapping=TextWrapping.Wrap, AcceptsReturn=true, BorderThickness=new(0), Background=Brushes.Transparent, Foreground=ThemePalette.Brush("Text"), Padding=new(0), FontSize=fontSize, FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal, Margin=new(0,3,0,6), HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled, VerticalScrollBarVisibility=ScrollBarVisibility.Disabled, MinWidth=0, MinHeight=0 };
    static StackPanel CommunityAgreementPanel(bool adult = false)
    {
        var panel = new StackPanel();
        // Split with a limit of 2 separates the upper-case first line from the body. That first
        // line is replaced by a mixed-case heading, and if the text had no newline the whole
        // string is used as the body.
        void AddCollectionFuture() { var parts = "POKÉMON AND OUR FUTURE\nKine is an unofficial fan project and is not approved or endorsed by The Pokémon Company. If The Pokémon Company asks us to remove Pokémon content, we will remove it. Our intention is to continue Kine as a communication app and introduce another collection mechanic. That replacement is a plan, not a completed feature; its details are still to be decided.".Split('\n', 2); panel.Children.Add(AgreementText("Pokémon And Our Future", true)); panel.Children.Add(AgreementText(parts.Length > 1 ? parts[1] : parts[0])); }
        panel.Children.Add(AgreementText("Kine operates on mutual consent. I agree to respect the boundaries other people ask me to respect, including their choices about topics, images, and personal information. I will not pressure, bully, harass, or exploit anyone. I understand that violating these boundaries may result in a ban.", true));
        panel.Children.Add(ConsentHelpPanel());
        // The non-adult agreement is a short panel that returns here. Only the adult branch adds
        // the statement cards, the host note and the chat and image terms.
        if (!adult)
        {
            panel.Children.Add(AgreementText(Branding.CommunityFor(false)));
            AddCollectionFuture();
            panel.Children.Add(AgreementText("Kine is an unofficial, fan-made app, not affiliated with or endorsed by The Pokémon Company, Nintendo, Game Freak, or Creatures. Pokémon names, characters, and artwork belong to their respective owners. Distribution will stop if a rights holder requests removal."));
            return panel;
        }
        panel.Children.Add(AgreementText("Built with neurodivergent people in mind. Everyone is welcome. Our community includes neurodivergent people, and we value honest discussion, clear communication, and respect for individual boundaries.\n\nA community, not a cash grab. Kine is a noncommercial fan project, not a money-making business. For people who grew up with Pokémon and still want a familiar face to bring a message from a friend."));
        panel.Children.Add(AgreementText("These are our community values. The separate Data & Privacy Terms explain host access, encryption, and retention."));
        foreach (var statement in Branding.CommunityStatements)
        {
            var card = new DockPanel();
            // Each statement's Geometry string is parsed as WPF path markup, so a malformed string
            // makes Geometry.Parse throw while the panel is being built.
            var badge=new Border{Width=54,Height=54,CornerRadius=new(27),Background=ThemePalette.Brush("Notice"),Margin=new(0,0,12,0),VerticalAlignment=VerticalAlignment.Top,Child=new Path{Data=Geometry.Parse(statement.Geometry),Stroke=ThemePalette.Brush("Accent"),StrokeThickness=2,Stretch=Stretch.Uniform,Margin=new(10)}};
            DockPanel.SetDock(badge,Dock.Left);card.Children.Add(badge);
            var text=new StackPanel();text.Children.Add(AgreementText(statement.Heading,true));
            text.Children.Add(AgreementText(statement.Text));card.Children.Add(text);
            panel.Children.Add(AdminCard(card));
        }
        panel.Children.Add(AgreementText("Hosted by Rowan Vale, a neurodivergent product manager and developer, and a goth trans girl witch whose practice focuses on hope and love."));
        panel.Children.Add(AgreementText("CHAT, IMAGES, AND YOUR CHOICES\nKine runs on mutual consent. Respect other people’s boundaries; bullying, pressure, exploitation, and repeated violations can lead to a permanent ban. Adults agree on conversation boundaries before messaging. Conversations involving teens use basic messaging with mandatory age protections; teens cannot exchange uploaded images or enable adult content.\n\nImages you choose not to open stay inside a Poké Ball. An age-eligible adult can confirm a one-time reveal; closing the viewer returns the image to its closed placeholder. The app keeps private image data in its encrypted local cache, not a normal pictures folder. Encryption does not make screenshots or extraction by someone controlling the device impossible. Server history is encrypted but the host can decrypt it for recovery and moderation; this is not end-to-end encryption.\n\nTopic choices communicate boundaries, not blanket permission. You can change your mind, and a shared interest never means you owe someone a conversation, image, relationship, or meeting."));
        AddCollectionFuture();
        panel.Children.Add(AgreementText("About AI",true));
        panel.Children.Add(AgreementText("AI is a bane to humanity. But it exists, and we use the tools of our oppressors to crush evil in all forms."));
        panel.Children.Add(AgreementText("Kine is an unofficial, fan-made app, not affiliated with or endorsed by The Pokémon Company, Nintendo, Game Freak, or Creatures. Pokémon names, characters, and artwork belong to their respective owners. Distribution will stop if a rights holder requests removal."));
        return panel;
    }
    /// <summary>
    /// Each credits button opens its address through the shell. Failures are reported in the status
    /// line instead of being thrown.
    /// </summary>
    StackPanel CommunityCreditsPanel() { var panel=new StackPanel{Margin=new(0,16,0,0)}; panel.Children.Add(AgreementText("Credits",true)); panel.Children.Add(AgreementText("Place data comes from GeoNames under the Creative Commons Attribution 4.0 license. Place labels may be customized in Kine.")); var links=new WrapPanel(); foreach (var (name,address) in new[] { ("GeoNames","https://www.geonames.org/"), ("CC BY 4.0","https://creativecommons.org/licenses/by/4.0/") }) { var link=new Button{Content=name,ToolTip=address,Margin=new(0,0,10,0)}; link.Click += (_,_)=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address){UseShellExecute=true});}catch(Exception ex){Status("Could not open the credits link: "+ex.Message);}}; links.Children.Add(link);} panel.Children.Add(links); return panel; }
    /// <summary>
    /// ChatButton is created with empty text and its content is then replaced by a drawn
    /// picture-frame icon. The tooltip and automation name supply the label.
    /// </summary>
    static Button PictureComposerButton() { var button=ChatButton(""); button.Content=new Path{Data=Geometry.Parse("M1,1 L21,1 21,17 1,17 Z M3,14 L8,8 12,12 15,9 19,14 M16,5 A1,1 0 1 1 14,5 A1,1 0 1 1 16,5"),Stroke=Brushes.White,StrokeThickness=1.5,Width=22,Height=18,Stretch=Stretch.Uniform}; button.ToolTip="Add Images"; AutomationProperties.SetName(button,"Add Images"); return button; }
    async void ClearMessageText_Click(object sender, RoutedEventArgs e)
    {
        // The store and account are captured before the await, so a save failure is reported only
        // if the same session is still signed in.
        var store=local;var owner=account;
        PokeMessage.Clear();
        PokeMessage.Focus();
        // Stops the pending draft-save timer, then saves the cleared text directly.
        draftSaveTimer.Stop();
        if(store is null)return;
        try{await store.SaveAsync();}catch(Exception ex){if(ReferenceEquals(local,store)&&account==owner)Status(Friendly(ex)+" The cleared text could not yet be saved.");}
    }
    static Expander ConsentHelpPanel()
    {
        var help = new Expander{Header="Why Consent Matters",ToolTip="Consent is voluntary, specific and changeable. Click or press Enter to read more.",Margin=new(0,8,0,12),Content=new TextBlock{Text="Consent helps people feel comfortable and stay in control of their conversations. It must be freely given, specific to what is happening, and something either person can change.\n\nBeing friends, sharing an interest, or choosing a setting is not permission for everything. Silence, a delayed reply, or not saying no does not mean yes. Ask if you are unsure; accept no or a change of mind without pressure.\n\nOrdinary conversation does not need a formal question before every sentence. Pay attention to the context and what someone tells you. If they ask you to stop, change the subject, or keep something private, respect that boundary. Settings help communicate choices; they do not replace listening to each other. You can still ask a trusted person or support for help if someone makes you feel unsafe.",TextWrapping=TextWrapping.Wrap,Margin=new(8)}};
        // Enter toggles the expander. Marking the key handled keeps the press from reaching other
        // handlers.
        help.PreviewKeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Enter){help.IsExpanded=!help.IsExpanded;e.Handled=true;}};
        AutomationProperties.SetName(help,"Why Consent Matters");
        AutomationProperties.SetHelpText(help,"Expand for an explanation of respecting boundaries in conversation.");
        return help;
    }
    void InitializeContactPreferencesUI()
    {
        var panel=new StackPanel{Margin=new(0,20,0,0)};
        panel.Children.Add(new Separator{Margin=new(0,0,0,16)});
        panel.Children.Add(ScreenHelp.Heading("Incoming Requests","These choices apply to new requests. Turning a choice off does not remove existing friends, conversations, or pending requests. You can still accept a pending request or send your own. Basic Messages consent controls whether a friend may message you.",20));
        panel.Children.Add(allowIncomingFriends);
        panel.Children.Add(allowIncomingGroups);
        panel.Children.Add(contactSettingsStatus);panel.Children.Add(contactSettingsRetry);
        SetupConsentsSection.Children.Add(panel);
        AutomationProperties.SetName(allowIncomingFriends,"Allow New Friend Requests");AutomationProperties.SetName(allowIncomingGroups,"Allow Group Invitations From Friends");
        AutomationProperties.SetLiveSetting(contactSettingsStatus,AutomationLiveSetting.Polite);
        // Each checkbox change saves at once. SaveContactSettings returns without sending until
        // the state has loaded, so the values set during a load are not sent back.
        allowIncomingFriends.Checked+=(_,_)=>_=SaveContactSettings(EnsureContactSettings()!);
        allowIncomingFriends.Unchecked+=(_,_)=>_=SaveContactSettings(EnsureContactSettings()!);
        allowIncomingGroups.Checked+=(_,_)=>_=SaveContactSettings(EnsureContactSettings()!);
        allowIncomingGroups.Unchecked+=(_,_)=>_=SaveContactSettings(EnsureContactSettings()!);
        // Retry is ignored while a save runs. After a successful load it re-sends the current
        // choices; otherwise it clears both flags so that LoadContactSettings will not return
        // early.
        contactSettingsRetry.Click+=(_,_)=>{var state=EnsureContactSettings();if(state is null||state.Saving)return;if(state.Loaded)_=SaveContactSettings(state);else{state.Loaded=state.Loading=false;_=LoadContactSettings(state);}};
        // Loads are triggered whenever visibility changes. Repeated triggers are harmless because
        // LoadContactSettings returns early while loading or once loaded.
        panel.IsVisibleChanged+=(_,_)=>{var state=EnsureContactSettings();if(state is not null)_=LoadContactSettings(state);};
        AppView.IsVisibleChanged+=(_,_)=>_=LoadContactSettings(EnsureContactSettings()!);
        Closed+=(_,_)=>ResetContactSettings();
    }
    /// <summary>Whether the state still belongs to the signed-in account and its client and has not been cancelled.</summary>
    bool ContactSettingsCurrent(ContactSettingsState state)=>ReferenceEquals(contactSettings,state)&&account?.UserId==state.Owner.UserId&&ReferenceEquals(api,state.Client)&&!state.Cancellation.IsCancellationRequested;
    /// <summary>
    /// Returns null when signed out or when there is no API client. Otherwise it reuses the current
    /// state if it still matches the account and client, or resets and creates a fresh one, which
    /// cancels the old state's requests.
    /// </summary>
    ContactSettingsState? EnsureContactSettings()
    {
        if(account is null||api is null)return null;
        if(contactSettings is { } current&&ContactSettingsCurrent(current))return current;
        ResetContactSettings();
        return contactSettings=new(account,api);
    }
    void ResetContactSettings()
    {
        // The old state's token is cancelled before it is disposed, so in-flight requests stop.
        // The toggles stay disabled and unchecked until a load succeeds.
        var old=contactSettings;contactSettings=null;old?.Cancellation.Cancel();old?.Cancellation.Dispose();allowIncomingFriends.IsEnabled=allowIncomingGroups.IsEnabled=false;allowIncomingFriends.IsChecked=allowIncomingGroups.IsChecked=false;contactSettingsRetry.Visibility=Visibility.Collapsed;contactSettingsStatus.Text="";
    }
    async Task LoadContactSettings(ContactSettingsState state)
    {
        // Allows one load at a time and none after a success. The retry button is hidden while
        // loading.
        if(state.Loading||state.Loaded||!ContactSettingsCurrent(state))return;state.Loading=true;contactSettingsRetry.Visibility=Visibility.Collapsed;contactSettingsStatus.Text="Loading incoming-request settings…";
        // The request stops after ten seconds or when the state is cancelled, whichever comes
        // first.
        using var timeout=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(state.Cancellation.Token);timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            var settings=await state.Client.Get<ContactPreferences>("api/contact-preferences",timeout.Token);
            // Re-checked after the await, so a result that arrives after a reset or account switch
            // does not overwrite the new state's controls.
            if(!ContactSettingsCurrent(state))return;
            allowIncomingFriends.IsChecked=settings.AllowFriendRequests;allowIncomingGroups.IsChecked=settings.AllowGroupInvitations;state.Loaded=true;allowIncomingFriends.IsEnabled=allowIncomingGroups.IsEnabled=true;
            contactSettingsStatus.Text="Changes save automatically.";
        }
        catch(OperationCanceledException) when(!ContactSettingsCurrent(state)){}
        catch(Exception ex)
        {
            // A timeout while the state is still current fails the filter on the cancellation
            // catch and lands here, so it shows the failure and a retry button. A cancellation
            // caused by a reset is swallowed silently.
            if(ContactSettingsCurrent(state)){contactSettingsStatus.Text="Could not load these settings. "+Friendly(ex);contactSettingsRetry.Content="Retry Loading";contactSettingsRetry.Visibility=Visibility.Visible;}
        }
        finally{state.Loading=false;}
    }
    async Task SaveContactSettings(ContactSettingsState state)
    {
        // Revision is bumped even when a save is already running. For example, revision 1 is being
        // sent when the user toggles again and it becomes 2; the running loop sees the mismatch
        // after its request and sends again, and this call returns.
        if(!state.Loaded||!ContactSettingsCurrent(state))return;state.Revision++;if(state.Saving)return;state.Saving=true;contactSettingsRetry.Visibility=Visibility.Collapsed;
        try
        {
            while(ContactSettingsCurrent(state))
            {
                // The checkbox values are read anew on each pass, so a repeated pass sends the
                // latest choices, not the ones from when the save began.
                var revision=state.Revision;var settings=new ContactPreferences(allowIncomingFriends.IsChecked==true,allowIncomingGroups.IsChecked==true);contactSettingsStatus.Text="Saving incoming-request settings…";
                using var timeout=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(state.Cancellation.Token);timeout.CancelAfter(TimeSpan.FromSeconds(10));
                try
                {
                    await state.Client.Post<ContactPreferences>("api/contact-preferences",settings,timeout.Token);
                    if(!ContactSettingsCurrent(state))return;
                    // A newer change arrived during the request, so the loop sends again instead
                    // of reporting Saved.
                    if(state.Revision!=revision)continue;
                    contactSettingsStatus.Text="Saved.";break;
                }
                catch(OperationCanceledException) when(!ContactSettingsCurrent(state)){return;}
                catch(Exception ex)
                {
                    if(!ContactSettingsCurrent(state))return;
                    // A failure is ignored when a newer change is waiting, and that change is sent
                    // instead. Only a failure of the latest revision shows the retry button and
                    // ends the loop.
                    if(state.Revision!=revision)continue;
                    contactSettingsStatus.Text="Your choices are still here, but they have not been saved. "+Friendly(ex);contactSettingsRetry.Content="Retry Saving";contactSettingsRetry.Visibility=Visibility.Visible;break;
                }
            }
        }
        finally{state.Saving=false;}
    }
    /// <summary>Messaging needs completed age setup and, where an agreement is required or an adult talks to a teen, the user's acknowledgement.</summary>
    static bool AgreementAllowsMessages(ContentAgreement agreement)=>!agreement.AgeSetupRequired&&(!agreement.RequiresAgreement&&!agreement.AdultTalkingToTeen||agreement.YouAcknowledged);
    /// <summary>
    /// The friend is whichever side of the entry is not the current user. Reading is allowed only
    /// when the current agreement belongs to that friend and permits messaging.
    /// </summary>
    bool CanReadReviewedConversation(HistoryEntry entry)
    {
        if(account is not {} current||currentContentAgreement is not {} agreement)return false;
        return agreement.FriendId==(entry.From==current.UserId?entry.To:entry.From)&&AgreementAllowsMessages(agreement);
    }
    bool CurrentFriendAllowsMessages()
    {
        // Also requires the selected friend to match the agreement and the direct conversation to
        // allow messages, so a stale agreement from a previously selected friend does not count.
        return FriendsList.SelectedItem is Friend f &&
               currentContentAgreement is { } agreement &&
               agreement.FriendId == f.UserId &&
               AgreementAllowsMessages(agreement) &&
               DirectConversationAllowsMessages(f.UserId);
    }
}
