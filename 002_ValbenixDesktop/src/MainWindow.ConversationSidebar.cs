/*
 * Builds three parts of the main window's conversation sidebar: a comment thread for an image, the
 * Pokémon cards for the selected friend, and the mutual-consent tooltip.
 * MountConversationImageDiscussion creates the composer controls and passes them, with shared
 * state, to an ImageDiscussionView that loads and sends comments. It then wires timers and
 * handlers, which the action it returns tears down. The Pokémon sidebar builds a signature from
 * the account, friend and Pokémon so that a repeated refresh skips image loads it has already
 * started. Consent tooltips are built from the current agreement each time they open.
 */
#nullable enable
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds the comment UI for one image attachment to parent and starts polling it. The caller
    /// must invoke the returned action to stop the timers, flush the draft, detach every handler
    /// and remove the added controls.
    /// </summary>
    Action MountConversationImageDiscussion(ApiClient client,LocalStore store,Guid user,Guid? room,Guid friend,ImageDiscussionContext image,Panel parent,Func<bool> valid,Action? closeUnavailable=null)
    {
        // Drafts are kept per room, message and attachment. A direct chat uses "direct" in place
        // of the room id, giving a key such as direct/{messageId}/{attachmentId}.
        var key=$"{room?.ToString()??"direct"}/{image.MessageId}/{image.AttachmentId}";
        // A new draft sets Parent to the image's own message, which marks a top-level comment. Any
        // other Parent means the draft is a reply, and the notice below then reads "Replying To A
        // Comment".
        if(!store.Data.ImageDiscussionDrafts.TryGetValue(key,out var saved))store.Data.ImageDiscussionDrafts[key]=saved=new ImageDiscussionDraft{Parent=image.MessageId};
        var parentNotice=AdminText(saved.Parent==image.MessageId?"":"Replying To A Comment");
        // timer polls the discussion every 5 seconds. saveTimer debounces draft saves to 500 ms
        // after the last edit.
        DispatcherTimer timer=new(){Interval=TimeSpan.FromSeconds(5)},saveTimer=new(){Interval=TimeSpan.FromMilliseconds(500)};
        var title=AdminText("Comments And Replies");title.FontWeight=FontWeights.Bold;parent.Children.Add(title);
        var rows=new StackPanel();parent.Children.Add(rows);
        var older=ChatButton("Older Comments");older.Visibility=Visibility.Collapsed;parent.Children.Add(older);
        parent.Children.Add(parentNotice);
        // Direct chats allow comments of up to 180 characters, and rooms allow up to 4000.
        var input=new TextBox{Text=saved.Text,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=75,MaxHeight=180,MaxLength=room is null?180:4000,Margin=new Thickness(0,8,0,8)};
        AutomationProperties.SetName(input,"Comment on this picture");
        parent.Children.Add(input);
        var send=ChatButton("Comment");var clear=ChatButton("Clear");
        var actions=ValbenixDialog.Actions(send,clear);parent.Children.Add(actions);
        var status=AdminText("");parent.Children.Add(status);
        var reactionsHeading=AdminText("Picture Reactions");parent.Children.Add(reactionsHeading);var reactions=new WrapPanel();parent.Children.Add(reactions);
        // The server endpoint depends on the chat: direct chats use the history API and rooms use
        // their own room path.
        var path=room is null?"api/history":$"api/rooms/{room}";
        var view=new ImageDiscussionView{window=this,client=client,store=store,user=user,room=room,friend=friend,image=image,parent=parent,valid=valid,closeUnavailable=closeUnavailable,
            saved=saved,key=key,token=account?.SessionToken,path=path,rows=rows,older=older,send=send,input=input,status=status,target=parentNotice,reactions=reactions};
        // The stopped flag makes Stop run once only. It cancels in-flight work, saves the draft
        // one final time and unhooks each handler, so later timer ticks or clicks no longer reach
        // the view.
        void Stop()
        {
            if(view.stopped)return;
            view.stopped=true;
            view.cancellation.Cancel();
            timer.Stop();
            saveTimer.Stop();
            saveTimer.Tick-=SaveDraft;
            view.SaveDraft();
            input.TextChanged-=InputChanged;
            send.Click-=SendComment;
            clear.Click-=ClearComposer;
            input.PreviewKeyDown-=InputPreviewKeyDown;
            older.Click-=MoreClick;
            timer.Tick-=Tick;
        }
        MessageMarkup.EnableComposer(input);
        // Debounced save. It is skipped after Stop, or when the caller's valid() check reports the
        // context as gone.
        void SaveDraft(object? s,EventArgs e)
        {
            saveTimer.Stop();
            if(view.stopped||!valid())return;
            view.SaveDraft();
        }
        void InputChanged(object s,TextChangedEventArgs e)
        {
            // Text changes made while view.loading is set are ignored, so they neither schedule a
            // save nor clear the status.
            if(view.loading)return;
            // Restarting the timer pushes the save back. Typing three characters 200 ms apart
            // saves once, 500 ms after the third.
            saveTimer.Stop();saveTimer.Start();status.Text="";
        }
        void InputPreviewKeyDown(object s,KeyEventArgs e)
        {
            // Ctrl+Enter sends the comment. Marking the event handled keeps it from inserting a
            // newline, while a plain Enter still adds a line because AcceptsReturn is on.
            if(e.Key==Key.Enter&&Keyboard.Modifiers.HasFlag(ModifierKeys.Control)){e.Handled=true;SendComment(send,e);}
        }
        void ClearComposer(object s,RoutedEventArgs e)
        {
            input.Text="";
            // Clearing also drops any reply target. Only in that case is the draft saved at once;
            // a text-only clear goes through the TextChanged debounce.
            if(saved.Parent!=image.MessageId)
            {
                saved.Parent=image.MessageId;
                parentNotice.Text="";
                SaveDraft(s,EventArgs.Empty);
            }
        }
        async void Tick(object? s,EventArgs e)=>await view.LoadImageDiscussionAsync();
        async void SendComment(object s,RoutedEventArgs e)=>await view.SendImageDiscussionAsync();
        // Each click raises the number of pages to load, then reloads so that older comments are
        // included.
        void MoreClick(object s,RoutedEventArgs e){view.pages++;_=view.LoadImageDiscussionAsync();}
        saveTimer.Tick+=SaveDraft;
        input.TextChanged+=InputChanged;
        clear.Click+=ClearComposer;
        send.Click+=SendComment;
        input.PreviewKeyDown+=InputPreviewKeyDown;
        // The polling timer starts only after every handler is attached.
        older.Click+=MoreClick;timer.Tick+=Tick;timer.Start();
        // The first load runs at once rather than waiting for the first 5-second tick.
        _=view.LoadImageDiscussionAsync();
        // Removes from parent the controls this method added to it, after Stop has saved the
        // draft.
        return ()=>
        {
            Stop();
            parent.Children.Remove(input);parent.Children.Remove(send);parent.Children.Remove(status);parent.Children.Remove(rows);parent.Children.Remove(older);parent.Children.Remove(reactions);parent.Children.Remove(parentNotice);
            parent.Children.Remove(title);parent.Children.Remove(actions);parent.Children.Remove(reactionsHeading);
        };
    }

    /// <summary>
    /// The one-time setup is guarded by a flag because Loaded can fire again when the layout is
    /// reattached. The sidebar refresh and width updates still run on every load.
    /// </summary>
    void ConversationLayout_Loaded(object sender,RoutedEventArgs e)
    {
        if(!conversationLayoutInitialized)
        {
            conversationLayoutInitialized=true;
            ConversationConsentButton.HorizontalAlignment=HorizontalAlignment.Center;
            ChangeConversationPokemonButton.HorizontalAlignment=HorizontalAlignment.Center;
            foreach(var button in FriendConversationDetails.Children.OfType<Button>())button.HorizontalAlignment=HorizontalAlignment.Center;
            // Hiding the app view closes any open Pokémon picker.
            AppView.IsVisibleChanged+=(_,_)=>{if(!AppView.IsVisible)conversationPokemonPicker?.Close();};
        }
        RefreshConversationPokemonSidebar();
        UpdateResponsiveShell();
        UpdateConversationRailWidths();
    }

    void ConversationWorkspace_SizeChanged(object sender,SizeChangedEventArgs e)
    {
        UpdateConversationRailWidths();
    }

    void UpdateConversationRailWidths()
    {
        UpdateResponsiveConversation();
    }

    void RefreshConversationPokemonSidebar()
    {
        // Returns early until the named image elements exist.
        if(FriendPokemonImage==null||OwnPokemonImage==null)return;
        ConversationPokemonCards.Visibility=PokemonEnabled?Visibility.Visible:Visibility.Collapsed;ConversationConsentButton.IsEnabled=account!=null&&FriendsList.SelectedItem is Friend;
        if(!PokemonEnabled){FriendPokemonImage.Source=null;OwnPokemonImage.Source=null;return;}
        var friend=account==null?null:FriendsList.SelectedItem as Friend;
        var conversation=account;
        var own=friend==null?null:ConversationPokemonMine(friend.UserId);
        // If no conversation-specific Pokémon is set for the friend, the friend's own Messenger
        // Pokémon is shown.
        var theirs=friend==null?null:ConversationPokemonTheirs(friend.UserId)??friend.Messenger;
        ChangeConversationPokemonButton.IsEnabled=friend!=null&&conversation!=null;ConversationConsentButton.IsEnabled=friend!=null&&conversation!=null;FriendPokemonHeading.Text=friend?.DisplayName ?? "Your Friend";FriendPokemonName.Text=friend==null?"Choose A Friend":theirs?.Name??"Choosing A Pokémon…";MessengerLabel.Text=friend==null?"Choose A Friend":own?.Name??"Choosing A Pokémon…";
        // A picker opened for a different friend is closed when the selection changes.
        if(conversationPokemonPicker!=null&&pokemonPickerFriendId!=friend?.UserId)conversationPokemonPicker.Close();
        // The signature joins account, friend and both Pokémon ids and thumbnail paths. If none of
        // them changed, the images are not reset or reloaded.
        var signature=$"{conversation?.UserId}/{friend?.UserId}/{own?.Id}/{own?.ThumbnailPath}/{theirs?.Id}/{theirs?.ThumbnailPath}";
        if(signature==conversationSidebarSignature)return;
        // Each new signature bumps the generation, which is passed to every image load started
        // below. Thumbnails already in the images cache are shown at once, and the rest are
        // cleared until their load completes.
        conversationSidebarSignature=signature;var generation=++conversationSidebarGeneration;FriendPokemonImage.Source=theirs is not null&&images.TryGetValue(theirs.ThumbnailPath,out var friendImage)?friendImage:null;OwnPokemonImage.Source=own is not null&&images.TryGetValue(own.ThumbnailPath,out var ownImage)?ownImage:null;
        if(conversation==null||friend==null)return;
        if(theirs!=null)_=ShowPokemonImage(theirs,generation,conversation.UserId,friend.UserId,false);if(own!=null)_=ShowPokemonImage(own,generation,conversation.UserId,friend.UserId,true);
    }

    void CloseConversationPokemonPicker_Click(object sender,RoutedEventArgs e)
    {
        conversationPokemonPicker?.Close();
    }

    async void EditConversationConsent_Click(object sender, RoutedEventArgs e)
    {
        var agreement=currentContentAgreement;
        // If no agreement has loaded, or it does not allow messages, the agreement screen opens
        // instead of the per-friend preferences.
        if(agreement is null||!AgreementAllowsMessages(agreement)){ await OpenContentAgreement(); return; }
        if(FriendsList.SelectedItem is Friend friend) await OpenContentPreferences(friend,false);
    }

    async void ReviewConversationConsent_Click(object sender,RoutedEventArgs e)
    {
        if(FriendsList.SelectedItem is Friend) await OpenContentAgreement();
    }

    void ConversationConsent_ToolTipOpening(object sender,ToolTipEventArgs e)
    {
        // The tooltip is rebuilt on each opening so that it matches the current selection and
        // agreement.
        if(sender is FrameworkElement element)element.ToolTip=BuildConversationConsentTooltip();
    }

    object BuildConversationConsentTooltip()
    {
        if(FriendsList.SelectedItem is not Friend friend)return "Choose a friend to review mutual consent.";
        var agreement=currentContentAgreement;
        // An agreement that belongs to another friend is treated as not loaded yet.
        if(agreement is null||agreement.FriendId!=friend.UserId)return "Checking mutual consent… Click to review or retry.";
        // Size is clamped to 240–520 high and 280–520 wide. For example, a window 500 high gives a
        // MaxHeight of 400, and one 300 high gives 240.
        return new ScrollViewer{Content=BuildMutualConsentReviewBody(agreement),MaxHeight=Math.Max(240,Math.Min(520,ActualHeight-100)),Width=Math.Max(280,Math.Min(520,ActualWidth-96)),VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    }

    StackPanel BuildMutualConsentReviewBody(ContentAgreement agreement)
    {
        var body=new StackPanel();
        body.Children.Add(ConsentHelpPanel());
        body.Children.Add(ScreenHelp.Heading("Mutual Consent","Mutually Agreed shows your shared choices. Not Agreed means that a choice is not shared; it does not tell you which person declined or has not selected it. Your other private choices and blocked phrases stay private.",16));
        body.Children.Add(AdminText("Your defaults are included automatically. Edit your choices to add anything else for this friend. To withdraw a default, change it in Setup. Review these matches before your first message; you do not need to change choices or wait for your friend to review. Review again if your shared choices change."));
        body.Children.Add(AdminText("Shared choices are not blanket permission. Anyone can change their mind. Agreeing to discuss Sex or Romance does not agree to proposals, a relationship, or any particular action."));
        body.Children.Add(AdminText(AgreementStatusText(agreement),true));
        if(agreement.Shared.StrictReveal)body.Children.Add(AdminText("Message Viewing: At least one person asks before showing permitted messages. This is separate from the category choices below."));
        body.Children.Add(BuildConversationConsentGroups(agreement));
        return body;
    }

    /// <summary>
    /// Maps category ids to display headings. Any id not listed falls under Other Topics.
    /// </summary>
    static string ConversationConsentGroup(ContentCategory category)=>category.Id switch
    {
        "general" or "gender-sharing" or "images" or "videos" => "Everyday Sharing",
        "frontal-nudity" or "nudity" or "waist-up-nudity" or "exposed-genitals" => "Nudity",
        "romance" or "dating" or "flirting" or "romantic-propositions" => "Romance",
        "nsfw" or "sexual-discussion" or "explicit-sex" or "sexual-propositions" => "Sex",
        "trauma" or "mental-health" or "anxiety-depression" or "grief" or "self-harm" or "body-image" => "Mental Health",
        "discrimination" or "violence" or "gore" or "harassment-bullying" or "abuse" or "harm-abuse" => "Harm & Abuse",
        _ => "Other Topics"
    };

    StackPanel BuildConversationConsentGroups(ContentAgreement agreement)
    {
        var panel=new StackPanel();
        var counts=new Grid();counts.ColumnDefinitions.Add(new());counts.ColumnDefinitions.Add(new());
        panel.Children.Add(counts);
        // The categories "propositions" and "gender-sharing" are left out of both columns.
        var categories=ContentPolicy.Categories.Where(c=>c.Id!="propositions"&&c.Id!="gender-sharing").ToArray();
        // The copy has StrictReveal turned off, so each category's mode is worked out as if strict
        // reveal were off. Strict reveal is reported on its own line in the review body.
        var categorySummary=agreement.Shared with{StrictReveal=false};
        // Two passes over the same categories: mutually agreed ones go in grid column 0 and
        // not-agreed ones in column 1.
        foreach(var (allowed,column) in new[]{(true,new StackPanel{Margin=new Thickness(0,12,10,0)}),(false,new StackPanel{Margin=new Thickness(10,12,0,0)})})
        {
            Grid.SetColumn(column,allowed?0:1);counts.Children.Add(column);
            column.Children.Add(new TextBlock{Text=allowed?"Mutually Agreed":"Not Agreed",FontWeight=FontWeights.Bold,Foreground=ThemePalette.Brush("Text"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,4)});
            // Every mode except "Blocked" counts as agreed, so "Ask Before Showing" lands in the
            // agreed column and gets a suffix there.
            var values=categories.Where(c=>AgreementMode(categorySummary,c)!="Blocked"==allowed).ToArray();
            if(values.Length==0)column.Children.Add(AdminText("None."));
            // GroupBy keeps headings in the order their first category appears in
            // ContentPolicy.Categories.
            foreach(var group in values.GroupBy(ConversationConsentGroup))
            {
                column.Children.Add(new TextBlock{Text=group.Key,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,7,0,3)});
                // The "general" category is labelled Basic Messages. An agreed category whose mode
                // is Ask Before Showing is suffixed with "· Ask Me First".
                foreach(var category in group){var mode=AgreementMode(categorySummary,category);var gate=allowed&&mode=="Ask Before Showing"?" · Ask Me First":"";column.Children.Add(new TextBlock{Text=(category.Id=="general"?"Basic Messages":category.Name)+gate,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(10,2,0,2)});} 
            }
        }
        return panel;
    }
}
