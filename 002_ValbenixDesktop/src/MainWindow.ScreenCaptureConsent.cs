/*
 * Handles three jobs for the main window: cancelling a queued outgoing message and later restoring
 * it as a draft, showing and applying screenshot and recording consent for the direct conversation
 * and for room chats, and keeping a persisted queue of Pokémon reveal celebrations. For consent,
 * captureTimer, window activation and selection changes call CaptureTick. CaptureTick resets
 * everything when the signed-in user or API client changes, rebuilds the direct view when the
 * selected conversation changes, and starts refreshes of the role and of each visible view.
 * ApplyCaptureWindows then passes the resulting allow flags to PrivacyWindow. Send and draft
 * actions snapshot local and account first and check them again after each await, so a store
 * swapped mid-operation is left alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Controls;
using Microsoft.Win32;
using AccelKey = System.Windows.Input.Key;
using AccelKeyConverter = System.Windows.Input.KeyConverter;
using WpfColor = System.Windows.Media.Color;
using WpfControls = System.Windows.Controls;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfImage = System.Windows.Controls.Image;
using WpfPanel = System.Windows.Controls.Panel;

namespace Valbenix.Desktop
{
public partial class MainWindow : Window
{
 /// <summary>
 /// Draws a crossed-out picture icon in the muted colour: a frame, a hill line inside it and a
 /// corner-to-corner slash.
 /// </summary>
 static FrameworkElement BannedImageCover()=>new Path{Data=Geometry.Parse("M 3,6 L 29,6 29,26 3,26 Z M 6,22 L 12,15 17,20 21,16 26,22 M 2,2 L 30,30"),Stroke=ThemePalette.Brush("Muted"),StrokeThickness=2,Width=36,Height=36,Stretch=Stretch.Uniform,HorizontalAlignment=WpfHorizontalAlignment.Left,Margin=new Thickness(0,5,0,5),ToolTip="Image from a banned user"};
 /// <summary>
 /// Read-only, scroll-free text box whose tooltip depends on whether the author is banned.
 /// </summary>
 static FrameworkElement PostAuthorText(string text,bool banned)=>new RichTextBox(MessageMarkup.Document(text,banned)){IsReadOnly=true,IsDocumentEnabled=false,BorderThickness=new Thickness(0),Background=Brushes.Transparent,Margin=new Thickness(0,6,0,12),VerticalScrollBarVisibility=ScrollBarVisibility.Disabled,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,ToolTip=banned?"This author is banned. Previous messages remain visible unless deleted.":"Select text and press Ctrl+C to copy."};
 /// <summary>
 /// Does nothing when ActionMessage finds no entry for the sender.
 /// </summary>
 async void CancelQueuedMessage_Click(object sender,RoutedEventArgs e){var entry=ActionMessage(sender);if(entry!=null)await RequestSendCancellation(entry);}
        /// <summary>
        /// Acts only on the signed-in user's own messages that are still pending. It marks the
        /// entry as a cancel request and blocks sending, then persists that state before the outbox
        /// runs.
        /// </summary>
        async Task RequestSendCancellation(HistoryEntry entry)
        {
            // Snapshots so that the later local==store check can tell whether the store was
            // replaced during the awaits.
            var store=local;
            var user=account;
            if(store==null||user==null||entry.From!=user.UserId||!entry.PendingSend)return;
            entry.CancelSendRequested=true;entry.DeletePending=false;entry.SendBlocked=true;
            RefreshHistory();
            Status("Stopping this send. Your draft is kept while Kine confirms the outcome…");
            // Setting nextOutboxAttempt to DateTime.MinValue puts the next attempt time in the
            // past, so this PumpOutbox call is not held back by an earlier retry time.
            try{await store.SaveAsync();nextOutboxAttempt=DateTime.MinValue;await PumpOutbox();}
            catch(Exception ex){if(local==store)Status("Your draft is still here. The cancellation outcome is not confirmed yet. "+Friendly(ex));}
        }
        /// <summary>
        /// Asks the server to cancel and learns whether the message had already been delivered.
        /// Either way every pending flag is cleared. If Delivered is true, the entry becomes server
        /// history and its local draft attachment is dropped. Otherwise it becomes SendCancelled
        /// and keeps its attachment for Restore Draft.
        /// </summary>
        async Task ReconcileSendCancellation(HistoryEntry entry,LocalStore store,ApiClient client)
        {
            var outcome=await client.Post<QueuedSendCancellationResult>($"api/history/messages/{entry.Id}/cancel",new QueuedSendCancellation(entry.To));
            entry.CancelSendRequested=false;entry.PendingSend=false;entry.SendBlocked=false;entry.DeletePending=false;entry.AgreementRequired=false;entry.AttachmentRejected=false;
            entry.SendCancelled=!outcome.Delivered;entry.ServerHistory=outcome.Delivered;
            if(outcome.Delivered&&entry.LocalAttachmentId is Guid attachment){store.Attachments.RemoveDraft(attachment);entry.LocalAttachmentId=null;}
            // Saved before any UI update, and the UI is touched only if this store is still the
            // active one.
            await store.SaveAsync();
            if(local==store){RefreshHistory();Status(outcome.Delivered?"This message had already been sent. It was not deleted; use Delete Message if you want to remove it.":"Send cancelled. Your text and image are kept here as a saved draft. Choose Restore Draft when ready.");}
        }
        /// <summary>
        /// Moves a cancelled message back into the composer for its recipient. It refuses if that
        /// friend already has draft text or a non-empty attachment batch, and checks again after
        /// the awaits because the draft may have changed meanwhile.
        /// </summary>
        async void RestoreCancelledDraft_Click(object sender,RoutedEventArgs e)
        {
            var store=local;var owner=account;var entry=ActionMessage(sender);
            if(store==null||owner==null||entry==null||!entry.SendCancelled||entry.From!=owner.UserId)return;
            // A missing batch gives null from ?.Count, and null>0 is false, so it counts as no
            // draft.
            if(!string.IsNullOrEmpty(store.Data.Drafts.GetValueOrDefault(entry.To))||store.Data.AttachmentBatches.GetValueOrDefault(entry.To)?.Count>0)
            {Status("You already have a draft for this friend. Send or clear that draft first; this cancelled draft stays safe here.");return;}
            AttachmentDraft? staged=null;
            try
            {
                if(entry.LocalAttachmentId is Guid attachment)
                {
                    // The stored draft is read and staged as a new attachment; the staged copy is
                    // what the composer uses.
                    var bytes=await store.Attachments.ReadDraft(attachment);
                    try{staged=await store.Attachments.StageBytes(bytes,string.IsNullOrEmpty(entry.AttachmentName)?"Saved Image":entry.AttachmentName);}
                    finally{CryptographicOperations.ZeroMemory(bytes);}
                }
                // If the store or user changed while staging, the new copy is deleted so it is not
                // left orphaned.
                if(local!=store||account?.UserId!=owner.UserId){if(staged!=null)store.Attachments.RemoveDraft(staged.Id);return;}
                if(!string.IsNullOrEmpty(store.Data.Drafts.GetValueOrDefault(entry.To))||store.Data.AttachmentBatches.GetValueOrDefault(entry.To)?.Count>0)
                {if(staged!=null)store.Attachments.RemoveDraft(staged.Id);Status("Your current draft changed. The cancelled draft is still here.");return;}
                // The draft is written and saved before the history entry is removed. If that
                // first save fails, the cancelled entry still holds the text.
                store.Data.Drafts[entry.To]=entry.Text;
                if(entry.Reply!=null)store.Data.ReplyDrafts[entry.To]=entry.Reply;
                if(staged!=null)store.Data.AttachmentBatches[entry.To]=[staged];
                await store.SaveAsync();
                store.Data.History.Remove(entry);
                await store.SaveAsync();
                // The old attachment is deleted only after the history removal has been saved, so
                // no saved entry points at a deleted file.
                if(entry.LocalAttachmentId is Guid oldAttachment)store.Attachments.RemoveDraft(oldAttachment);
                if(local==store){RestoreFriendDraft();RefreshComposerReply();RefreshHistory();Status("Draft restored. Sending it will create a new message.");}
            }
            catch(Exception ex){if(local==store)Status("Could not finish restoring the draft. Your saved text is retained. "+Friendly(ex));}
        }
        /// <summary>
        /// Runs once, guarded by captureInitialized. It protects this window and wires every
        /// trigger that can change which conversation is on screen.
        /// </summary>
        void InitializeCaptureConsentUI()
        {
            if(captureInitialized)return;captureInitialized=true;PrivacyWindow.Protect(this);
            captureTimer.Tick+=(_,_)=>CaptureTick();
            // Closing stops polling and leaves every window in the denied state.
            Loaded+=(_,_)=>{captureTimer.Start();CaptureTick();};Closed+=(_,_)=>{captureTimer.Stop();ResetCaptureConsent();};
            FriendsList.SelectionChanged+=(_,_)=>InvalidateDirectCapture();
            ConversationWorkspace.IsVisibleChanged+=(_,_)=>{InvalidateDirectCapture();ApplyCaptureWindows();};
            // SelectionChanged is a bubbling routed event, so changes from nested selectors are
            // ignored here.
            AppView.SelectionChanged+=(_,e)=>{if(e.Source==AppView){InvalidateDirectCapture();ApplyCaptureWindows();}};
            Activated+=(_,_)=>CaptureTick();
        }
        /// <summary>
        /// Returns to a fully denied state. It disposes all views, disables the room buttons,
        /// denies capture on every room host and on this window, and clears the cached role bypass
        /// and read times. It also bumps captureGeneration.
        /// </summary>
        void ResetCaptureConsent()
        {
            captureGeneration++;captureRoleBusy=false;if(directCaptureView!=null)directCaptureView.Disposed=true;directCaptureView=null;
            foreach(var v in roomCaptureViews.Values){v.Disposed=true;v.Choice.IsEnabled=false;PrivacyWindow.SetConversationAllowed(v.Host(),false);}
            roomCaptureViews.Clear();ConversationCapturePanel.Children.Clear();captureClient=null;captureUser=null;captureRoleBypass=false;captureRoleValidUntil=default;nextCaptureRoleRead=default;
            PrivacyWindow.SetModeratorBypass(this,false);PrivacyWindow.SetConversationAllowed(this,false);
        }
        /// <summary>
        /// Does nothing while the selected conversation's path is unchanged. Otherwise it disposes
        /// the old view and denies capture before building a view for the new path.
        /// </summary>
        void InvalidateDirectCapture()
        {
            var path=CurrentDirectCapturePath();
            if(directCaptureView?.Path==path)return;
            if(directCaptureView!=null)directCaptureView.Disposed=true;directCaptureView=null;ConversationCapturePanel.Children.Clear();PrivacyWindow.SetConversationAllowed(this,false);
            // The new view counts as visible only while the current path still equals the path it
            // was built for.
            if(path!=null)directCaptureView=MakeCaptureView(path,ConversationCapturePanel,()=>CurrentDirectCapturePath()==path,()=>this,false);
            // This does not loop back into CaptureTick endlessly: after a rebuild,
            // directCaptureView.Path equals the current path, and when the path is null both sides
            // are null.
            CaptureTick();
        }
        string? CurrentDirectCapturePath()
        {
            // Null unless signed in, the conversation tab is selected and visible, and a friend is
            // selected. For a friend whose UserId is 42, the result is "api/capture/direct/42".
            if(account==null||api==null||AppView.SelectedItem!=ConversationTab||!ConversationWorkspace.IsVisible||FriendsList.SelectedItem is not Friend friend)return null;
            return "api/capture/direct/"+friend.UserId;
        }
        /// <summary>
        /// Builds a notice and a status button that start in the disabled Checking state until a
        /// read arrives.
        /// </summary>
        CaptureView MakeCaptureView(string path,StackPanel panel,Func<bool> visible,Func<Window> host,bool group)
        {
            var notice=new TextBlock{Text="Checking screenshot and recording consent…",TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,5,0,3)};
            var button=new Button{Content="Screenshots And Recording · Checking…",IsEnabled=false,HorizontalAlignment=WpfHorizontalAlignment.Left,Padding=new Thickness(10,5,10,5),Margin=new Thickness(0,2,0,5),ToolTip="Review or change your choice. Clicking this status does not change permission. Everyone must allow screenshots and recording before this conversation permits them."};
            AutomationProperties.SetName(button,"Screenshot and recording consent status. Open choices.");
            var view=new CaptureView{Path=path,Panel=panel,Visible=visible,Host=host,Notice=notice,Choice=button,Group=group};
            panel.Children.Add(notice);panel.Children.Add(button);button.Click+=async(_,_)=>
            {
                // A null result means the dialog was dismissed, so nothing is saved.
                if(ChooseCaptureConsent(view) is bool allow)await SaveCaptureConsent(view,allow);
            };
            return view;
        }
        void InitializeRoomCapture(RoomChat chat,WpfControls.Panel top)
        {
            // Ticking first lets any account or client reset happen before registration. A reset
            // after this point would clear the new view from roomCaptureViews.
            CaptureTick();
            var panel=new StackPanel{Margin=new Thickness(4,0,4,4)};top.Children.Add(panel);
            // The room view is visible only while the chat is open and its root is shown.
            roomCaptureViews[chat]=MakeCaptureView("api/capture/rooms/"+chat.Room.Id,panel,()=>!chat.Closed&&chat.Root.IsVisible,()=>chat.Window,true);
        }
        void CaptureTick()
        {
            if(!captureInitialized)return;
            // A new client or user throws away all consent state before the new identity is
            // recorded.
            if(!ReferenceEquals(api,captureClient)||account?.UserId!=captureUser){ResetCaptureConsent();captureClient=api;captureUser=account?.UserId;}
            if(account==null||api==null){ApplyCaptureWindows();return;}
            var path=CurrentDirectCapturePath();
            // Returns early because InvalidateDirectCapture ticks again itself.
            if(directCaptureView?.Path!=path){InvalidateDirectCapture();return;}
            if(!captureRoleBusy&&DateTime.UtcNow>=nextCaptureRoleRead)_=RefreshCaptureRole();
            // Copied with ToArray because removing from a dictionary while enumerating it throws.
            foreach(var stale in roomCaptureViews.Keys.Where(chat=>chat.Closed).ToArray()){roomCaptureViews[stale].Disposed=true;roomCaptureViews.Remove(stale);}
            foreach(var view in roomCaptureViews.Values.Concat(directCaptureView==null?[]:new[]{directCaptureView}).ToArray())
            {
                if(!view.Visible())continue;
                // Once ValidUntil passes, re-rendering turns the button back to Checking and
                // disables it.
                if(DateTime.UtcNow>=view.ValidUntil&&view.State!=null)RenderCaptureView(view);
                // At most one read per view at a time, none while a save is in flight, and only
                // when NextRead is due.
                if(!view.Busy&&!view.Saving&&DateTime.UtcNow>=view.NextRead)_=RefreshCaptureConsentView(view);
            }
            ApplyCaptureWindows();
        }
        bool? ChooseCaptureConsent(CaptureView view)
        {
            // No dialog while there is no state to show or a save is running.
            if(view.Disposed||view.Saving||view.State==null)return null;
            var dialog=ValbenixDialog.Create(view.Host(),"Screenshots And Recording",540,370,"capture-consent-choice");bool? choice=null;
            var panel=new StackPanel{Margin=new Thickness(20)};panel.Children.Add(new TextBlock{Text="Allow screenshots and recording?",FontWeight=FontWeights.SemiBold,FontSize=18,TextWrapping=TextWrapping.Wrap});
            panel.Children.Add(new TextBlock{Text="Your current choice: "+(view.State.YouAllow?"Allow":"Don’t Allow"),Margin=new Thickness(0,12,0,8),TextWrapping=TextWrapping.Wrap});panel.Children.Add(new TextBlock{Text="Everyone in this conversation must allow screenshots and recording before mutual permission is granted. You can change your choice later. Moderator and TEST exceptions still apply. Windows protection cannot prevent every recorder or an external camera.",TextWrapping=TextWrapping.Wrap});
            var cancel=new Button{Content="Cancel",IsCancel=true};var dont=new Button{Content="Don’t Allow",Margin=new Thickness(0,4,12,4)};var allow=new Button{Content="Allow",Margin=new Thickness(0,4,0,4)};
            // Cancel closes the dialog and leaves choice null. The two choice buttons set false or
            // true.
            cancel.Click+=(_,_)=>dialog.Close();dont.Click+=(_,_)=>{choice=false;dialog.DialogResult=true;};allow.Click+=(_,_)=>{choice=true;dialog.DialogResult=true;};
            // Focus starts on Cancel. The method returns whatever choice holds once ShowTask
            // returns.
            panel.Children.Add(ValbenixDialog.Actions(allow,cancel,dont));dialog.Content=panel;dialog.Loaded+=(_,_)=>cancel.Focus();ValbenixDialog.ShowTask(dialog);return choice;
        }
        /// <summary>
        /// Stale state counts as denied even if the server last said Allowed.
        /// </summary>
        static bool CaptureAllowed(CaptureView view)=>!view.Disposed&&view.State?.Allowed==true&&DateTime.UtcNow<view.ValidUntil;
        void RenderCaptureView(CaptureView view)
        {
            // Rendering is raised only while the controls are being updated and is cleared in
            // finally.
            view.Rendering=true;
            try{
                var freshState=view.State!=null&&DateTime.UtcNow<view.ValidUntil;var allowed=CaptureAllowed(view);
                view.Choice.Content="Screenshots And Recording · "+(freshState?allowed?"Yes — Allowed":"No — Not Allowed":"Checking…");
                // Green means allowed and red means not, except in high contrast. The button can
                // be clicked only with fresh state, no save in flight and an undisposed view.
                view.Choice.Background=SystemParameters.HighContrast?SystemColors.ControlBrush:new SolidColorBrush(allowed?WpfColor.FromRgb(22,101,52):WpfColor.FromRgb(153,27,27));view.Choice.Foreground=SystemParameters.HighContrast?SystemColors.ControlTextBrush:Brushes.White;view.Choice.IsEnabled=!view.Disposed&&!view.Saving&&freshState;
                AutomationProperties.SetName(view.Choice,(freshState?allowed?"Screenshots and recording allowed.":"Screenshots and recording not allowed.":"Checking screenshots and recording permission.")+" Open choices.");
                // The notice is chosen in this order: allowed, then any error, then expired state,
                // then waiting, then denied. For example, fresh state with YouAllow true and
                // Allowed false gives "Waiting for everyone…" followed by " Your choice: Allow."
                view.Notice.Text=CaptureAllowed(view)?view.Group?"Screenshots and recording are allowed in this group.":"Screenshots and recording are allowed in this chat.":!string.IsNullOrEmpty(view.Error)?view.Error:DateTime.UtcNow>=view.ValidUntil?"Checking screenshot and recording consent…":view.State?.YouAllow==true?"Waiting for everyone to allow screenshots and recording.":"Screenshots and recording are not mutually allowed.";
                if(freshState)view.Notice.Text+=" Your choice: "+(view.State!.YouAllow?"Allow.":"Don’t Allow.");
                if(view.NativeFailure)view.Notice.Text+=" Windows could not apply screenshot protection to this window. Avoid displaying sensitive content until this is resolved.";
            }finally{view.Rendering=false;}
        }
        void ApplyCaptureWindows()
        {
            // The moderator bypass applies only while captureRoleValidUntil has not passed. The
            // main window starts from the direct view's permission.
            bool roleBypass=account!=null&&captureRoleBypass&&DateTime.UtcNow<captureRoleValidUntil;PrivacyWindow.SetModeratorBypass(this,roleBypass);var main=directCaptureView;bool current=main?.Visible()==true&&CaptureAllowed(main);
            foreach(var item in roomCaptureViews)
            {
                var chat=item.Key;var view=item.Value;bool allowed=view.Visible()&&CaptureAllowed(view);
                // Detached rooms set their own windows. A visible docked room replaces the main
                // window's value, and when several are visible the last one enumerated wins.
                if(chat.Detached)PrivacyWindow.SetConversationAllowed(chat.Window,allowed);else if(view.Visible())current=allowed;
            }
            PrivacyWindow.SetConversationAllowed(this,current);
            foreach(var view in roomCaptureViews.Values.Concat(directCaptureView==null?[]:new[]{directCaptureView}))
            { bool required=view.Visible()&&PrivacyWindow.ProtectionUnavailable(view.Host());if(view.NativeFailure!=required){view.NativeFailure=required;RenderCaptureView(view);} }
        }
        void RestorePokemonReveals()
        {
            // Runs once per signed-in user, tracked by revealOwner. It rebuilds the in-memory
            // queue from the persisted pending list and skips ids that are already queued.
            if(!PokemonEnabled||local==null||account==null||revealOwner==account.UserId)return;ResetPokemonReveals();revealOwner=account.UserId;
            foreach(var pending in local.Data.PendingPokemonReveals)
            {
                if(!revealQueue.Any(x=>x.Pokemon.Id==pending.Pokemon.Id))revealQueue.Enqueue((pending.Pokemon,pending.First));
            }
        }
        void SaveRevealState()
        {
            // A failed save is only reported, so the in-memory queue stays ahead of the saved one.
            try{local?.Save();}
            catch(Exception ex){Status("Could not save the celebration queue: "+ex.Message);}
        }
        void RemovePendingReveal(Guid id)
        {
            // Saves only when at least one entry was removed. A null store makes the comparison
            // false.
            if(local?.Data.PendingPokemonReveals.RemoveAll(x=>x.Pokemon.Id==id)>0)SaveRevealState();
        }
        Task QueuePokemonReveal(PokemonCard card,bool first)
        {
            // A card already revealed through a trade is dropped from the pending list rather than
            // shown again.
            if(tradeRevealedPokemon.Remove(card.Id)){RemovePendingReveal(card.Id);return Task.CompletedTask;}
            if(local!=null&&!local.Data.PendingPokemonReveals.Any(x=>x.Pokemon.Id==card.Id))
            {
                local.Data.PendingPokemonReveals.Add(new(card,first));SaveRevealState();
            }
            // The card is not queued again if it is currently showing, being prepared, or already
            // waiting.
            if(currentRevealPokemon!=card.Id&&preparingPokemon!=card.Id&&!revealQueue.Any(x=>x.Pokemon.Id==card.Id))revealQueue.Enqueue((card,first));
            ShowNextPokemonReveal();return Task.CompletedTask;
        }
        void TradePokemonRevealed(Guid id)
        {
            // Queue has no remove by value, so it is rebuilt without the id.
            var current=revealQueue.Any(x=>x.Pokemon.Id==id);var others=revealQueue.Where(x=>x.Pokemon.Id!=id).ToArray();
            revealQueue.Clear();foreach(var reveal in others)revealQueue.Enqueue(reveal);
            RemovePendingReveal(id);
            // If the card was not waiting in the queue and is unknown to the collection or is
            // being prepared, it is remembered so that a later QueuePokemonReveal for it is
            // skipped.
            if(!current&&(knownCollection?.Contains(id)!=true||preparingPokemon==id))tradeRevealedPokemon.Add(id);
        }
    }
}
