/*
 * Adapts the main window's layout to its current size and runs two features for each open room:
 * consent to see group messages from before a member joined, and delivery and read receipts.
 * History panels live in roomHistoryAccessViews, keyed by the RoomChat. Receipt state lives on the
 * chat itself. After each await, the asynchronous steps check again that the chat is open and that
 * the client, store and signed-in user have not changed, and they drop the result if any has. A
 * history save cancels any pending read through the shared Read, Write and Busy fields, then
 * refreshes once it has finished.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Automation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow:Window
{
    /// <summary>
    /// The null check skips the layout while the named elements do not exist yet. The method ends
    /// by reflowing the conversation workspace, so every shell resize also resizes the rails.
    /// </summary>
    private void UpdateResponsiveShell()
    {
        if(MainShell is null||AccountForm is null||ConversationsListColumn is null)return;
        bool compact=ActualWidth<1000;
        // Preserve a comfortable desktop workspace by default.
        MainShell.Margin=new(compact?12:24);
        // With a medium-to-large display, keep the fixed sign-in panel beside
        // the introduction. On narrower screens the sign-in column collapses
        // to zero and the sign-in surface moves below.
        const double wideAccountBreakpoint=900;
        bool narrowAccount=ActualWidth<wideAccountBreakpoint;
        AccountFormColumn.Width=narrowAccount?new(0):new(420);
        Grid.SetColumn(AccountForm,narrowAccount?0:1);Grid.SetRow(AccountForm,narrowAccount?1:0);
        AccountForm.MaxWidth=540;AccountForm.HorizontalAlignment=narrowAccount?HorizontalAlignment.Center:HorizontalAlignment.Stretch;
        AccountIntro.Margin=narrowAccount?new(12,8,12,18):new(24,30,40,0);
        // Use one stable logo so that simply resizing never changes it.
        SignInBrandLogo.Source=ThemeIcons.CommunityLogo;
        // The 256-pixel logo needs a window at least 1200 wide and at least 800 tall, so a 1300 by
        // 700 window still gets the 160-pixel logo.
        SignInBrandLogo.Width=SignInBrandLogo.Height=ActualWidth>=1200&&ActualHeight>=800?256:160;
        ConversationsListColumn.Width=new(compact?180:220);
        UpdateResponsiveConversation();
    }
    private void UpdateResponsiveConversation()
    {
        if(ConversationWorkspace is null||FriendPokemonRail is null||ConversationBody is null)return;
        double width=ConversationWorkspace.ActualWidth;
        // A width of zero means no layout pass has measured the workspace yet, so the current
        // sizes are left untouched.
        if(width<=0)return;
        // Minimums are fixed by design; above them the rails expand to
        // larger artwork in fixed width steps.
        int rail=width<620?192:width<800?216:248;
        ConversationRailRow.Height=new(1,GridUnitType.Star);
        FriendPokemonColumn.Width=new(rail);
        // The gap narrows to 8 only with the smallest rail. The composer test below reads this new
        // value back.
        ConversationWorkspace.ColumnDefinitions[1].Width=new(width<620?8:12);
        OwnPokemonColumn.Width=new(1,GridUnitType.Star);
        Grid.SetRow(ConversationBody,0);Grid.SetColumn(ConversationBody,2);Grid.SetColumnSpan(ConversationBody,1);
        ConversationBody.Margin=new(0);
        // Artwork follows the rail step: a 192 rail gives 56, 216 gives 64 and 248 gives 80.
        int artwork=rail<216?56:rail<248?64:80;
        FriendPokemonArtwork.Width=FriendPokemonArtwork.Height=artwork;
        OwnPokemonArtwork.Width=OwnPokemonArtwork.Height=artwork;
        // Use a shorter composer when the workspace is not tall enough.
        bool shortConversation=ConversationWorkspace.ActualHeight>0&&ConversationWorkspace.ActualHeight<620;
        // A height of zero counts as unmeasured and keeps the taller 60-pixel composer.
        PokeMessage.Height=shortConversation?44:60;
        // Only a narrow composer wraps. Do not reflow simply because the
        // window is short; composer buttons need stable pointer targets.
        bool stackedComposer=width-rail-ConversationWorkspace.ColumnDefinitions[1].Width.Value<520;
        // Width 700 gives rail 216 and gap 12, leaving 472, so the primary actions drop to row 1
        // and span both columns. Width 780 leaves 552, so they stay beside the input.
        Grid.SetRow(ComposerPrimaryActions,stackedComposer?1:0);Grid.SetColumn(ComposerPrimaryActions,stackedComposer?0:1);Grid.SetColumnSpan(ComposerPrimaryActions,stackedComposer?2:1);
        Grid.SetColumnSpan(ComposerSecondaryActions,stackedComposer?2:1);
    }
    /// <summary>
    /// Debounces draft saves: each text change copies the text into chat.Draft and restarts a 400
    /// ms timer, so only the last change in a burst of typing reaches the store.
    /// </summary>
    private void InitializeRoomDraftPersistence(RoomChat chat)
    {
        var save=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(400)};
        chat.DraftSaveTimer=save;
        save.Tick+=async(_,_)=>
        {
            // Stopping the timer first makes it fire once; the next text change starts it again.
            save.Stop();
            if(chat.Closed)return;
            try{await chat.Store.SaveAsync();}catch(Exception exception)
            {
                // The error is shown only if the store and the user are still this chat's, so a
                // failure from an earlier session never writes into the current view.
                if(!chat.Closed&&local==chat.Store&&account?.UserId==chat.UserId)chat.Status.Text=
                    "Your draft is still here, but could not be saved. "+Friendly(exception);
            }
        };
        chat.Input.TextChanged+=(_,_)=>
        {
            if(chat.Closed)return;
            chat.Draft.Text=chat.Input.Text;save.Stop();save.Start();
        };
    }
    private void StopRoomDraftSaveTimers()
    {
        foreach(var w in roomWindows.Values)w.DraftSaveTimer?.Stop();
    }
    /// <summary>
    /// Only group rooms get a panel and a registry entry, so refresh and close return at once for
    /// other rooms.
    /// </summary>
    private void InitializeRoomHistoryAccess(RoomChat chat,Panel header)
    {
        if(chat.Room.Kind!="group")return;
        var panel=new StackPanel{Margin=new(2,3,2,5),Visibility=Visibility.Collapsed};
        AutomationProperties.SetName(panel,"Earlier Message Access");
        header.Children.Add(panel);
        var access=new RoomHistoryAccessView{Chat=chat,Panel=panel};
        roomHistoryAccessViews[chat]=access;
        chat.Root.IsVisibleChanged+=(_,_)=>
        {
            // Hiding the room cancels an in-flight read. Showing it starts a refresh whose task is
            // not awaited.
            if(!chat.Root.IsVisible)access.Read?.Cancel();else RefreshRoomHistoryAccess(chat);
        };
    }
    /// <summary>
    /// True only while this exact view is still registered for an open chat whose client, store and
    /// user match the current session. The history code applies this check after each await.
    /// </summary>
    private bool CurrentHistoryView(RoomHistoryAccessView access)=>
        !access.Chat.Closed&&api==access.Chat.Client&&local==access.Chat.Store&&
        account?.UserId==access.Chat.UserId&&roomHistoryAccessViews.TryGetValue(access.Chat,out var active)&&
        ReferenceEquals(active,access);
    private void CloseRoomHistoryAccess(RoomChat chat)
    {
        // Tear down this consent interface with the rest of the conversation view.
        if(!roomHistoryAccessViews.Remove(chat,out var access))return;
        // Cancelling ends any pending read or save. Their continuations then fail
        // CurrentHistoryView, because the chat is no longer registered.
        access.Read?.Cancel();access.Write?.Cancel();access.Panel.Children.Clear();
    }
    private async Task RefreshRoomHistoryAccess(RoomChat chat)
    {
        // Allows at most one read per view, and none while a save is running or while the room is
        // off screen.
        if(!roomHistoryAccessViews.TryGetValue(chat,out var access)||!CurrentHistoryView(access)||
            access.Read is not null||access.Busy||!RoomSurfaceVisible(chat))return;
        // Holding the token in Read lets hiding, closing or a save cancel the request before the
        // 12-second timeout. The finally block clears Read only if it still holds this token.
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(12));access.Read=timeout;
        try
        {
            var state=await chat.Client.Get<RoomHistoryAccessState>($"api/rooms/{chat.Room.Id}/history-access",timeout.Token);
            // A reply for a different room id, or one that arrives after cancellation, is dropped
            // rather than rendered.
            if(!CurrentHistoryView(access)||timeout.IsCancellationRequested||state.RoomId!=chat.Room.Id)return;
            access.State=state;RenderRoomHistoryAccess(access);
        }
        catch(OperationCanceledException)when(timeout.IsCancellationRequested){}
        catch(Exception exception)
        {
            if(!CurrentHistoryView(access))return;
            // Clearing Signature makes the next successful state render even if it matches the
            // last one, which replaces this error text.
            access.Signature="";access.Panel.Children.Clear();access.Panel.Visibility=Visibility.Visible;
            access.Panel.Children.Add(RoomText("Earlier-message permissions could not be checked. "+Friendly(exception)));
            var retry=ChatButton("Check Earlier Message Access");
            retry.Click+=async(_,_)=>await RefreshRoomHistoryAccess(chat);
            access.Panel.Children.Add(retry);
        }
        finally{if(ReferenceEquals(access.Read,timeout))access.Read=null;}
    }
    private void RenderRoomHistoryAccess(RoomHistoryAccessView access)
    {
        var chat=access.Chat;var panel=access.Panel;var state=access.State;
        if(state is null)return;
        // The serialized state acts as a change signature: any field change, such as a new
        // approval count, yields a different string.
        string signature=JsonSerializer.Serialize(state);
        // An identical re-render would replace buttons under a keyboard user.
        // Refresh only when consent changed.
        if(access.Signature==signature)return;
        access.Signature=signature;panel.Children.Clear();
        // Show only requests this user may decide or made themselves.
        var visible=state.Requests.Where(x=>x.CanDecide||x.RequesterId==chat.UserId).ToArray();
        // For example, a member who already has earlier history, may not request it and has no
        // visible requests gets an emptied, collapsed panel.
        panel.Visibility=state.CanRequest||!state.EarlierHistoryAvailable||visible.Length>0
            ?Visibility.Visible:Visibility.Collapsed;
        if(panel.Visibility!=Visibility.Visible)return;
        var title=RoomText("Earlier Messages");title.FontWeight=FontWeights.SemiBold;panel.Children.Add(title);
        if(!state.EarlierHistoryAvailable)
        {
            panel.Children.Add(RoomText("You joined an existing chat. Messages from before you joined are not available unless every other current member agrees to share them."));
            if(state.CanRequest)
            {
                var request=ChatButton("Request Earlier Messages");
                request.Click+=async(_,_)=>await ChangeRoomHistoryAccess(access,$"api/rooms/{state.RoomId}/history-access/request",new{});
                panel.Children.Add(request);
            }
        }
        if(!string.IsNullOrWhiteSpace(state.Notice))panel.Children.Add(RoomText(state.Notice));
        var list=new StackPanel();
        panel.Children.Add(new ScrollViewer
        {
            Content=list,MaxHeight=160,
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled
        });
        foreach(var request in visible)
        {
            // Only a member who can decide gets the Allow and Deny buttons.
            var item=new StackPanel{Margin=new(4,2,4,4)};list.Children.Add(item);
            bool mine=request.RequesterId==chat.UserId;
            // Reads like "Your request · {State} · 2 of 3 approvals"; the state and the counts
            // come straight from the server.
            item.Children.Add(RoomText($"{(mine?"Your request":request.RequesterName+" requested earlier messages")} · {request.State} · {request.AllowedApprovals} of {request.RequiredApprovals} approvals"));
            // A null YourDecision means this user has not decided yet, and no line is shown.
            if(request.YourDecision is bool decided)item.Children.Add(RoomText("Your decision: "+(decided?"Allow":"Deny")));
            if(!request.CanDecide)continue;
            var answers=new WrapPanel();item.Children.Add(answers);
            var deny=ChatButton("✕ Deny");var allow=ChatButton("✓ Allow");
            AutomationProperties.SetName(deny,"Deny earlier messages for "+request.RequesterName);
            AutomationProperties.SetName(allow,"Allow earlier messages for "+request.RequesterName);
            answers.Children.Add(deny);answers.Children.Add(allow);
            deny.Click+=async(_,_)=>await ChangeRoomHistoryAccess(access,$"api/rooms/{state.RoomId}/history-access/{request.Id}/decision",new RoomHistoryDecision(false));
            allow.Click+=async(_,_)=>await ChangeRoomHistoryAccess(access,$"api/rooms/{state.RoomId}/history-access/{request.Id}/decision",new RoomHistoryDecision(true));
        }
    }
    /// <summary>
    /// Saves one consent change at a time. Busy blocks new saves and refreshes, the pending read is
    /// cancelled so an older state cannot render over the choice, and the panel stays disabled
    /// until the post ends.
    /// </summary>
    private async Task ChangeRoomHistoryAccess(RoomHistoryAccessView access,string path,object body)
    {
        if(!CurrentHistoryView(access)||access.Busy)return;access.Busy=true;access.Read?.Cancel();
        access.Panel.IsEnabled=false;using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));
        access.Write=timeout;access.Chat.Status.Text="Saving earlier-message choice…";
        try
        {
            await access.Chat.Client.Post(path,body,timeout.Token);
            if(!CurrentHistoryView(access))return;access.Chat.Status.Text="Earlier-message choice saved.";
            LoadRoom(access.Chat,false);
        }
        catch(Exception exception)
        {
            // A failed or timed-out post may still have reached the server, so the message
            // promises a status check instead of reporting a rejection.
            if(CurrentHistoryView(access))access.Chat.Status.Text=
                "Could not confirm that choice. Checking its current status… "+Friendly(exception);
        }
        finally
        {
            // Busy must be false and Signature empty before the refresh below. Otherwise
            // RefreshRoomHistoryAccess would return early, or RenderRoomHistoryAccess would skip
            // an unchanged state.
            access.Busy=false;access.Write=null;access.Panel.IsEnabled=true;access.Signature="";
            if(CurrentHistoryView(access))await RefreshRoomHistoryAccess(access.Chat);
        }
    }
    /// <summary>
    /// The 2-second timer runs only while the root is visible and the chat is open. The last line
    /// covers a room that is already showing, since no visibility change fires for it.
    /// </summary>
    private void InitializeRoomReceipts(RoomChat s)
    {
        s.ReceiptTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
        s.ReceiptTimer.Tick+=async(_,_)=>await ObserveVisibleRoomReceipts(s);
        s.Root.IsVisibleChanged+=(_,_)=>
        {
            if(s.Root.IsVisible&&!s.Closed)s.ReceiptTimer.Start();else s.ReceiptTimer.Stop();
        };
        if(s.Root.IsVisible)s.ReceiptTimer.Start();
    }
    /// <summary>
    /// Like CurrentHistoryView, plus the VisibilityEpoch captured when a sync starts; if the epoch
    /// changes, that sync discards its results.
    /// </summary>
    private bool RoomReceiptCurrent(RoomChat s,long epoch)=>
        !s.Closed&&api==s.Client&&local==s.Store&&account?.UserId==s.UserId&&s.VisibilityEpoch==epoch;
    /// <summary>
    /// Clearing ReceiptDelivered and the stored snapshot makes the next sync acknowledge those
    /// messages again.
    /// </summary>
    private static void ClearRoomReceiptState(RoomChat s)
    {
        s.ReceiptStatuses.Clear();s.ReceiptLabels.Clear();s.ReceiptImages.Clear();
        s.ReceiptReads.Clear();s.ReceiptDelivered.Clear();s.ReceiptExposure.Clear();s.ReceiptStatusScan=0;
        // Clear both the durable copy and its parsed-item cache.
        s.Store.Data.RoomReceiptSnapshots.Remove(s.Room.Id);s.Store.ClearReceiptProjections();
    }
    private async Task SyncRoomReceipts(RoomChat s)
    {
        // ReceiptSyncing stops syncs from overlapping.
        if(s.ReceiptSyncing||s.Closed||account is not {} account0||account0.UserId!=s.UserId)return;
        s.ReceiptSyncing=true;long epoch=s.VisibilityEpoch;
        try
        {
            if(!RoomReceiptCurrent(s,epoch)||string.IsNullOrEmpty(s.Visibility))return;
            // Acknowledge delivery of at most the 50 newest visible messages
            // from others that have not been acknowledged yet.
            var pending=s.Messages.Values.Where(m=>m.SenderId!=s.UserId&&!m.Deleted&&m.ContentState=="visible"&&
                !s.ReceiptDelivered.Contains((m.Id,m.Revision))).OrderByDescending(m=>m.Sequence).Take(50).ToArray();
            // Persist the exact snapshot before any server-visible ACK.
            var received=pending.Select(m=>new MessageReceiptAck(m.Id,m.Revision,false)).ToList();
            // A single 12-second token covers both the acknowledgement and the status request.
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(12));
            if(received.Count>0)
            {
                // Acks are keyed by id and revision, so an edited message is acknowledged again.
                // ReceiptDelivered grows only after a successful post in the same epoch, so failed
                // acks are retried on the next sync.
                await s.Store.SaveReceiptProjectionAsync("room-"+s.Room.Id,pending);
                if(!RoomReceiptCurrent(s,epoch))return;
                await s.Client.Post($"api/message-receipts/room/{s.Room.Id}/ack",
                    new ReceiptAcknowledgement(received,0),timeout.Token);
                if(RoomReceiptCurrent(s,epoch))foreach(var ack in received)s.ReceiptDelivered.Add((ack.MessageId,ack.Revision));
            }
            if(!RoomReceiptCurrent(s,epoch))return;
            var ids=RoomReceiptStatusIds(s);
            if(ids.Count>0)
            {
                var page=await s.Client.Post<MessageReceiptPage>($"api/message-receipts/room/{s.Room.Id}/status",
                    new ReceiptStatusRequest(ids),timeout.Token);
                if(!RoomReceiptCurrent(s,epoch))return;
                // Statuses are replaced wholesale, so a message not asked about in this round
                // shows only Sent until a later round includes it.
                s.ReceiptStatuses.Clear();
                foreach(var item in page.Items)s.ReceiptStatuses[item.MessageId]=item;
                s.ReceiptCheckedAt=DateTime.UtcNow;UpdateRoomReceiptLabels(s);
            }
        }
        catch
        {
            // Drop stale statuses so the labels fall back to Sent.
            if(RoomReceiptCurrent(s,epoch))
            {
                s.ReceiptStatuses.Clear();
                UpdateRoomReceiptLabels(s);
            }
        }
        finally{s.ReceiptSyncing=false;}
    }
    /// <summary>
    /// Picks up to 50 of the user's own non-deleted messages in priority order: panels that overlap
    /// the viewport, then the 5 newest, then a rotating slice that resumes where the last call
    /// stopped.
    /// </summary>
    private List<Guid> RoomReceiptStatusIds(RoomChat s)
    {
        var own=s.Messages.Values.Where(m=>m.SenderId==s.UserId&&!m.Deleted)
            .OrderByDescending(m=>m.Sequence).ToArray();
        if(own.Length==0)
        {
            s.ReceiptStatusScan=0;return[];
        }
        var ids=new List<Guid>(50);var selected=new HashSet<Guid>();
        void Add(Guid id){if(ids.Count<50&&selected.Add(id))ids.Add(id);}
        if(RoomSurfaceActive(s)&&s.Scroll.ViewportHeight>0)
            foreach(var panel in s.History.Children.OfType<FrameworkElement>())
            {
                if(ids.Count==50)break;
                if(panel.Tag is not Guid id||!s.Messages.TryGetValue(id,out var message)||
                    message.SenderId!=s.UserId||message.Deleted||!panel.IsVisible||panel.ActualHeight<=0)continue;
                try
                {
                    // TransformToAncestor throws when the panel is not under the scroller; such a
                    // panel is skipped. The overlap test counts a partly visible message.
                    var bounds=panel.TransformToAncestor(s.Scroll).TransformBounds(new(0,0,panel.ActualWidth,panel.ActualHeight));
                    if(bounds.Right>0&&bounds.Left<s.Scroll.ActualWidth&&bounds.Bottom>0&&bounds.Top<s.Scroll.ViewportHeight)Add(id);
                }
                catch(InvalidOperationException){}
            }
        foreach(var message in own.Take(5))Add(message.Id);
        // Fill the remaining slots from a rotating window so older own
        // messages do not permanently lose their read/delivered status.
        int first=s.ReceiptStatusScan%own.Length;int checks=0;
        // Example: 120 own messages, none on screen, scan 0. The 5 newest fill 5 slots, checks 0–4
        // hit duplicates, checks 5–49 add 45 more, and the scan moves to 50. Since checks never
        // exceed own.Length, each message is tried at most once per call.
        while(ids.Count<50&&checks<own.Length){Add(own[(first+checks)%own.Length].Id);checks++;}
        // Reducing both indexes modulo own.Length keeps them in range when own messages are
        // deleted between calls.
        s.ReceiptStatusScan=(first+checks)%own.Length;return ids;
    }
    private void AddRoomReceiptLabel(RoomChat s,RoomMessage message,Panel heading)
    {
        if(message.SenderId!=s.UserId||message.Deleted)return;
        var label=new TextBlock{FontSize=11,Margin=new(4,0,6,0),VerticalAlignment=VerticalAlignment.Center,
            // Explain what each receipt term means.
            ToolTip="Sent means accepted by the host. Delivered counts people whose devices saved the message. Read counts only people who chose to share read receipts."};
        // Keying labels by message id replaces any older label for that message, so later status
        // rounds update the newest one.
        s.ReceiptLabels[message.Id]=label;heading.Children.Add(label);
        UpdateRoomReceiptLabel(s,message,label);
    }
    /// <summary>
    /// Counts are added only if the last status round is under 25 seconds old and its revision
    /// matches. For example, 3 delivered and 1 read gives "Sent · Delivered to 3 · Read by 1",
    /// while stale data or an edited message shows just "Sent".
    /// </summary>
    private void UpdateRoomReceiptLabel(RoomChat s,RoomMessage message,TextBlock label)
    {
        var text="Sent";
        if(DateTime.UtcNow-s.ReceiptCheckedAt<TimeSpan.FromSeconds(25)&&
            s.ReceiptStatuses.TryGetValue(message.Id,out var state)&&state.Revision==message.Revision)
        {
            if(state.DeliveredCount>0)text+=$" · Delivered to {state.DeliveredCount}";
            if(state.ReadCount>0)text+=$" · Read by {state.ReadCount}";
        }
        label.Text=text;AutomationProperties.SetName(label,text);
    }
    private void UpdateRoomReceiptLabels(RoomChat s)
    {
        // Labels for messages no longer in Messages are skipped but stay in the dictionary.
        foreach(var (id,label) in s.ReceiptLabels)
            if(s.Messages.TryGetValue(id,out var message))UpdateRoomReceiptLabel(s,message,label);
    }
}
