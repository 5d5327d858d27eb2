/*
 * Tracks read receipts for room messages and shows the read-only history of chats the user has
 * left. A message earns a receipt only after every part of it has been inside the scroll viewport,
 * possibly across several scrolls. Acknowledgements are sent in batches, and each batch is dropped
 * if the room's visibility epoch changes during an await. Only one retained-history view exists at
 * a time, held in retainedHistoryView. Every async callback checks RetainedCurrent and the view's
 * Epoch before it touches the UI. Leaving a room can also erase its local receipt caches.
 */
using Microsoft.Win32;
using Valbenix.Core;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
namespace Valbenix.Desktop;
public partial class MainWindow:Window {
 /// <summary>
 /// Rejects the message if it is the user's own, deleted, not visible, by a banned author, or has
 /// any attachment not yet in ReceiptImages at this revision. It also rejects it while another
 /// child covers Root or the user is editing. Otherwise it finds the message element by its Guid
 /// Tag.
 /// </summary>
 private bool RoomReceiptVisible(RoomChat s,RoomMessage message)
 {
  if(message.SenderId==s.UserId||message.Deleted||message.ContentState!="visible"||message.AuthorBanned)return false;
  if(message.Attachments.Any(a=>!s.ReceiptImages.Contains((message.Id,a.Id,message.Revision))))return false;
  if(s.Root.Children.Count>1||!RoomSurfaceActive(s)||s.Editing)return false;
  var element=s.History.Children.OfType<FrameworkElement>().FirstOrDefault(e=>e.Tag is Guid g&&g==message.Id);
  if(element is null||!element.IsVisible||element.ActualHeight<=0||s.Scroll.ViewportHeight<=0)return false;
  try{
   // TransformToAncestor throws InvalidOperationException when the element is not under the scroll
   // viewer; the catch below turns that into false.
   var bounds=element.TransformToAncestor(s.Scroll).TransformBounds(new Rect(0,0,element.ActualWidth,element.ActualHeight));
   if(bounds.Right<=0||bounds.Left>=s.Scroll.ActualWidth||bounds.Bottom<=0||bounds.Top>=s.Scroll.ViewportHeight)return false;
   var key=(message.Id,message.Revision);
   // An exposure record is reset when the element's height changes by more than 1 pixel, because
   // ranges measured against the old layout no longer apply.
   if(!s.ReceiptExposure.TryGetValue(key,out var exposure)||Math.Abs(exposure.Height-element.ActualHeight)>1)
    s.ReceiptExposure[key]=exposure=new RoomReceiptExposure{Height=element.ActualHeight};
   // Records the visible slice in the element's own coordinates. For height 200, bounds.Top -50
   // and viewport 100 it adds (50, 150).
   exposure.Ranges.Add((Math.Max(0,-bounds.Top),Math.Min(element.ActualHeight,s.Scroll.ViewportHeight-bounds.Top)));
   var merged=new List<(double,double)>();
   // Merges ranges sorted by start and bridges gaps up to 1 pixel, so (0, 60) and (61, 200) become
   // (0, 200).
   foreach(var range in exposure.Ranges.OrderBy(r=>r.Item1)){
    if(merged.Count>0&&range.Item1<=merged[^1].Item2+1)merged[^1]=(merged[^1].Item1,Math.Max(merged[^1].Item2,range.Item2));
    else merged.Add(range);
   }
   exposure.Ranges=merged;
   // The message is read only when one merged range runs from at most 1 to at least height minus
   // 1. A tall message can therefore be read in pieces.
   return merged.Count==1&&merged[0].Item1<=1&&merged[0].Item2>=element.ActualHeight-1;
  }catch(InvalidOperationException){return false;}
 }
 private async Task ObserveVisibleRoomReceipts(RoomChat s) {
  UpdateRoomReceiptLabels(s);
  // ReceiptReading stops overlapping runs, and receipts are only sent for the signed-in account
  // that owns this room view.
  if(s.ReceiptReading||s.Closed||account is null||account.UserId!=s.UserId||!RoomSurfaceActive(s))return;
  // The epoch is captured so that RoomReceiptCurrent can drop the result if visibility changed
  // during any await below.
  Account? captured=account;s.ReceiptReading=true;long epoch=s.VisibilityEpoch;
  try{
   var preference=await LoadReceiptPreferencesFor(captured,s.Client,false);
   if(!RoomReceiptCurrent(s,epoch)||preference is null||!preference.ShareReadReceipts||preference.EnabledAtUtc is null)return;
   // A new preference revision discards local read and exposure state, so messages already seen
   // are judged again.
   if(s.ReceiptPreferenceRevision!=preference.Revision){s.ReceiptReads.Clear();s.ReceiptExposure.Clear();s.ReceiptPreferenceRevision=preference.Revision;}
   // Only messages created at or after the time receipts were enabled and not yet acknowledged at
   // their current revision count. At most 50 are taken per pass.
   var visible=s.Messages.Values.Where(m=>m.CreatedAt.ToUniversalTime()>=preference.EnabledAtUtc.Value.ToUniversalTime()
    &&!s.ReceiptReads.Contains((m.Id,m.Revision))&&RoomReceiptVisible(s,m)).Take(50).ToArray();
   if(visible.Length==0)return;
   await s.Store.SaveReceiptProjectionAsync("room-"+s.Room.Id,visible);
   if(!RoomReceiptCurrent(s,epoch))return;
   // Filters again after the save, keeping only messages still present at the same revision and
   // still fully visible.
   visible=visible.Where(m=>s.Messages.TryGetValue(m.Id, out var current)&&current.Revision==m.Revision&&RoomReceiptVisible(s,current)).ToArray();
   if(visible.Length==0)return;
   using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(10));
   await s.Client.Post($"api/message-receipts/room/{s.Room.Id}/ack",new ReceiptAcknowledgement(visible.Select(m=>new MessageReceiptAck(m.Id,m.Revision,true)).ToList(),preference.Revision),timeout.Token);
   // Reads are recorded only if the room is still current. Any failure is swallowed, and the
   // finally block always releases the ReceiptReading flag.
   if(RoomReceiptCurrent(s,epoch))foreach(var message in visible)s.ReceiptReads.Add((message.Id,message.Revision));
  }catch{}finally{s.ReceiptReading=false;}
 }
 /// <summary>
 /// True only while this view is open and still the active one, and the API client, store and user
 /// are the same as when it was created.
 /// </summary>
 private bool RetainedCurrent(RetainedHistoryView s)
  => !s.Closed && ReferenceEquals(retainedHistoryView,s)
   && ReferenceEquals(api,s.Client) && ReferenceEquals(local,s.Store)
   && account?.UserId==s.User;
 /// <summary>
 /// Clears the field before closing, so the Unloaded handler's reference check fails and it does
 /// not close the view twice. Bumping Epoch makes in-flight callbacks that compare epochs give up.
 /// </summary>
 private void CloseRetainedHistory()
 {
  var view=retainedHistoryView;
  if(view is null)return;
  retainedHistoryView=null;
  view.Closed=true;
  view.Epoch++;
  view.Timer?.Stop();
  view.Cancellation.Cancel();
  // Iterates over a copy because each reveal window's Closed handler removes itself from Reveals.
  foreach(var window in view.Reveals.ToArray()) window.Close();
  view.Reveals.Clear();
  view.Root.Children.Clear();
 }
 /// <summary>
 /// Returns null without an API client, store or account. Otherwise it replaces any open view and
 /// bumps chatNavigationGeneration.
 /// </summary>
 private RetainedHistoryView? CreateRetainedView(string title)
 {
  if(api is null||local is null||account is null)return null;
  CloseRetainedHistory();
  chatNavigationGeneration++;
  var root=new DockPanel{Margin=new Thickness(12)};
  var status=RoomText("");
  // Docked children are added before the content, so the last child added later fills the
  // remaining space.
  DockPanel.SetDock(status,Dock.Bottom);
  root.Children.Add(status);
  var heading=RoomText(title);
  heading.FontSize=20;
  heading.FontWeight=FontWeights.Bold;
  DockPanel.SetDock(heading,Dock.Top);
  root.Children.Add(heading);
  var view=new RetainedHistoryView{Client=api,Store=local,User=account.UserId,Root=root,Status=status};
  retainedHistoryView=view;
  root.Unloaded+=(_,_)=>{if(ReferenceEquals(retainedHistoryView,view))CloseRetainedHistory();};
  root.Loaded+=async(_,_)=>{
   // The list is reloaded only when this view is already closed but its root is back as workspace
   // content with the same client, store and user, and the archive selector is on index 2.
   if(!view.Closed||!ReferenceEquals(RoomWorkspaceHost.Content,root)||!ReferenceEquals(api,view.Client)
    ||!ReferenceEquals(local,view.Store)||account?.UserId!=view.User
    ||conversationArchiveView?.SelectedIndex!=2)return;
   await ShowRetainedRoomList();
  };
  ShowRoomWorkspace(root);
  return view;
 }
 private async Task ShowRetainedRoomList()
 {
  if(CreateRetainedView("Left Chats")is not RetainedHistoryView view)return;
  var rows=new StackPanel();
  var scroll=new ScrollViewer{Content=rows,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  var more=ChatButton("Load More Chats");
  DockPanel.SetDock(more,Dock.Bottom);
  view.Root.Children.Add(more);
  view.Root.Children.Add(scroll);
  // The loader holds the paging state. Both the button and scrolling can ask it for more rows, and
  // hasMore starts true so the first load runs.
  var loader=new RetainedHistoryLoader{window=this,view=view,rows=rows,scroll=scroll,more=more,hasMore=true};
  more.Click+=loader.OnMoreClick;
  scroll.ScrollChanged+=loader.OnScrollChanged;
  await loader.LoadMoreAsync();
 }
 private async Task OpenRetainedRoom(RetainedRoomSummary room)
 {
  if(CreateRetainedView(room.Name+" · Read-Only History")is not RetainedHistoryView view)return;
  var toolbar=new WrapPanel();
  var back=ChatButton("Back To Left Chats");
  var forget=ChatButton("Remove My Retained History");
  toolbar.Children.Add(back);
  toolbar.Children.Add(forget);
  DockPanel.SetDock(toolbar,Dock.Top);
  view.Root.Children.Add(toolbar);
  var gate=new StackPanel();
  var content=new StackPanel();
  var scroll=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  var newer=new DockPanel();
  newer.Children.Add(scroll);
  view.Root.Children.Add(newer);
  var older=ChatButton("Earlier Messages");
  DockPanel.SetDock(older,Dock.Top);
  // Inserting at index 0 docks the button to the top before the scroll viewer, which fills the
  // rest. The button starts collapsed.
  newer.Children.Insert(0,older);
  older.Visibility=Visibility.Collapsed;
  var retained=new RetainedRoomView{Owner=this,View=view,Room=room,Messages=new SortedDictionary<long,RoomMessage>(),Content=content,Gate=gate,Scroll=scroll,Older=older,Toolbar=toolbar,Forget=forget,Policy=-1,VisibilityRevision=""};
  back.Click+=retained.BackClicked;
  forget.Click+=retained.ForgetClicked;
  older.Click+=retained.OlderClicked;
  // The 15-second refresh timer is stopped by CloseRetainedHistory.
  view.Timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(15)};
  view.Timer.Tick+=retained.RefreshIfVisible;
  view.Timer.Start();
  await retained.RefreshConsent();
 }
 /// <summary>
 /// Builds one card per message. Unavailable history shows a placeholder without a header, and a
 /// deleted message shows only its header. Visible or revealed content shows text and image
 /// buttons; other content shows a hidden notice with an optional one-time reveal.
 /// </summary>
 private void RenderRetainedMessage(RetainedHistoryView s,Guid room,RoomMessage message,Panel parent,bool revealed)
 {
  var card=new StackPanel{Margin=new Thickness(6)};
  parent.Children.Add(card);
  if(message.ContentState=="history-unavailable")
  {
   card.Children.Add(RoomText("This earlier message is not available."));
   return;
  }
  var header=RoomText(message.DisplayName+" · "+message.CreatedAt.ToLocalTime().ToString("g"));
  header.FontWeight=FontWeights.SemiBold;
  card.Children.Add(header);
  if(message.Deleted)
  {
   card.Children.Add(RoomText("Message deleted."));
   return;
  }
  if(message.ContentState=="visible"||revealed)
  {
   card.Children.Add(PostAuthorText(message.Text??"",message.AuthorBanned));
   foreach(var attachment in message.Attachments)
   {
    var image=ChatButton("View Image");
    card.Children.Add(image);
    image.Click+=async(_,_)=>{
     if(!RetainedCurrent(s)||!card.IsVisible)return;
     // If the view is closed or replaced while the image downloads, the epoch check below skips
     // the preview.
     int epoch=s.Epoch;
     image.IsEnabled=false;
     try
     {
      var endpoint=$"api/rooms/{room}/retained-history/messages/{message.Id}/attachments/{attachment.Id}";
      // Revealed content and banned authors' attachments are fetched with a reveal POST that
      // carries the message revisions. Other attachments use a plain GET.
      var bytes=(revealed||message.AuthorBanned)
       ?await s.Client.PostBytes(endpoint+"/reveal",new RoomReveal(message.Revision,message.PolicyRevision,true,message.VisibilityRevision),s.Cancellation.Token)
       :await s.Client.GetBytes(endpoint,s.Cancellation.Token);
      try
      {
       // The size check sits inside the try, so the finally block zeroes the downloaded bytes
       // whether decoding succeeds or fails.
       if(bytes.Length>LocalAttachments.MaximumBytes)throw new InvalidOperationException("This image exceeds the supported size.");
       // Decoding runs off the UI thread.
       var bitmap=await Task.Run(()=>RoomBitmap(bytes));
       if(!RetainedCurrent(s)||epoch!=s.Epoch||!card.IsVisible)return;
       var preview=ValbenixDialog.Create(this,"Retained Chat Image",720,620);
       var imageControl=new Image{Source=bitmap,Stretch=Stretch.Uniform};
       preview.Content=imageControl;
       s.Reveals.Add(preview);
       // Closing the preview releases the bitmap and stops tracking the window.
       preview.Closed+=(_,_)=>{imageControl.Source=null;s.Reveals.Remove(preview);};
       ValbenixDialog.ShowTask(preview);
      }finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);}
     }
     catch(OperationCanceledException){}
     catch(Exception exception){
      if(RetainedCurrent(s))s.Status.Text=Friendly(exception);
     }
     finally{if(RetainedCurrent(s))image.IsEnabled=true;}
    };
   }
  }
  else
  {
   card.Children.Add(RoomText("This message is hidden by your content settings."));
   // The one-time reveal is offered only when the message allows it, and it needs a second
   // confirming click.
   if(message.CanReveal)
   {
    var show=ChatButton("Show Once");
    card.Children.Add(show);
    show.Click+=(_,_)=>{
     show.IsEnabled=false;
     var confirm=ChatButton("Confirm: Show This Message Once");
     var decline=ChatButton("Keep Hidden");
     var decision=ValbenixDialog.Actions(confirm,decline);
     card.Children.Add(decision);
     decline.Click+=(_,_)=>{
      card.Children.Remove(decision);
      show.IsEnabled=true;
     };
     confirm.Click+=async(_,_)=>{
      int epoch=s.Epoch;
      confirm.IsEnabled=false;
      try
      {
       // The server's revealed copy is rendered in a separate window with revealed=true. The card
       // in the list stays hidden.
       var revealedMessage=await s.Client.Post<RoomMessage>($"api/rooms/{room}/retained-history/messages/{message.Id}/reveal",new RoomReveal(message.Revision,message.PolicyRevision,true,message.VisibilityRevision),s.Cancellation.Token);
       if(!RetainedCurrent(s)||epoch!=s.Epoch)return;
       var window=ValbenixDialog.Create(this,"Read Once",640,520);
       var stack=new StackPanel();
       window.Content=new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
       s.Reveals.Add(window);
       window.Closed+=(_,_)=>{stack.Children.Clear();s.Reveals.Remove(window);};
       RenderRetainedMessage(s,room,revealedMessage,stack,true);
       ValbenixDialog.ShowTask(window);
      }
      catch(OperationCanceledException){}
      catch(Exception exception){
       if(RetainedCurrent(s))s.Status.Text=Friendly(exception);
      }
      finally{card.Children.Remove(decision);show.IsEnabled=true;}
     };
    };
   }
  }
 }
 /// <summary>
 /// Removes the room's receipt snapshot and each snapshot message's attachment caches, then clears
 /// the receipt projection and saves the store.
 /// </summary>
 private async Task ClearRetainedRoomCache(LocalStore store,Guid room)
 {
  if(store.Data.RoomReceiptSnapshots.Remove(room,out var receiptMessages)){
   foreach(var message in receiptMessages)store.Attachments.ClearMessageCaches(message.Id);
  }
  await store.ClearRoomReceiptProjectionAsync(room);
  await store.SaveAsync();
 }
 private void ConfirmLeaveRoom(RoomChat s)
 {
  if(s.Closed)return;
  var decision=ValbenixDialog.Create(s.Window,"Leave Chat",500,270);
  var stack=new StackPanel{Margin=new Thickness(18)};
  stack.Children.Add(RoomText("Leave this chat? You can keep read-only access to messages you were allowed to see."));
  var eraseHistory=new CheckBox{Content="Remove my retained history",IsChecked=false,Margin=new Thickness(4,12,4,12)};
  stack.Children.Add(eraseHistory);
  var status=RoomText("");
  stack.Children.Add(status);
  var leave=ChatButton("Leave Chat");
  var cancel=ChatButton("Cancel");
  var actions=ValbenixDialog.Actions(leave,cancel);
  stack.Children.Add(actions);
  decision.Content=stack;
  cancel.Click+=(_,_)=>decision.Close();
  leave.Click+=async(_,_)=>{
   // Does nothing if the room was closed or the client, store or account changed after the dialog
   // opened.
   if(s.Closed||!ReferenceEquals(api,s.Client)||!ReferenceEquals(local,s.Store)||account?.UserId!=s.UserId)return;
   leave.IsEnabled=false;
   try
   {
   bool erase=eraseHistory.IsChecked==true;
   // The removeHistory flag is sent as lowercase "true" or "false".
   await s.Client.Post($"api/rooms/{s.Room.Id}/leave?removeHistory={erase.ToString().ToLowerInvariant()}",new{});
    // The room closes only after the server accepts the leave, and the local cache is cleared only
    // when erasing was chosen. A failure keeps the dialog open and enables the button again.
    CloseRoomChat(s);
   if(erase)
    await ClearRetainedRoomCache(s.Store,s.Room.Id);
    decision.Close();
    await PollRoomsSafely(true);
   }
   catch(Exception exception){status.Text=Friendly(exception);leave.IsEnabled=true;}
  };
  ValbenixDialog.ShowTask(decision);
 }
 private static string GroupAccessLabel(string mode)=>mode=="InviteOnly"?"Invite Only":mode;
 /// <summary>
 /// Any mode other than Open or InviteOnly gets the closed-group description.
 /// </summary>
 private static string GroupAccessDescription(string mode)=>mode switch{
  "Open"=>"Anyone can discover this group and choose to join. Members can invite friends.",
  "InviteOnly"=>"This group is not listed in discovery. Any member can invite friends; each friend must accept before joining.",
  _=>"This group is not listed in discovery. Only the creator can invite friends; each friend must accept before joining."};
 private static ComboBox GroupAccessChooser(string current="Closed"){
  var chooser=new ComboBox{Margin=new Thickness(4),MinWidth=180,HorizontalAlignment=HorizontalAlignment.Left};
  foreach(var mode in new[]{"Closed","InviteOnly","Open"})chooser.Items.Add(new ComboBoxItem{Content=GroupAccessLabel(mode),Tag=mode});
  // A value that is not Open or InviteOnly selects index 0, Closed.
  chooser.SelectedIndex=current=="Open"?2:current=="InviteOnly"?1:0;
  return chooser;
 }
 /// <summary>
 /// Returns the raw mode string stored in Tag, not the label shown to the user.
 /// </summary>
 private static string SelectedGroupAccess(ComboBox chooser)=>(string)((ComboBoxItem)chooser.SelectedItem).Tag;
}
