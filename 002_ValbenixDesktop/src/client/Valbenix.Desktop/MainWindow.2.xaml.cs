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
 private bool RoomReceiptVisible(RoomChat s,RoomMessage message)
 {
  if(message.SenderId==s.UserId||message.Deleted||message.ContentState!="visible"||message.AuthorBanned)return false;
  if(message.Attachments.Any(a=>!s.ReceiptImages.Contains((message.Id,a.Id,message.Revision))))return false;
  if(s.Root.Children.Count>1||!RoomSurfaceActive(s)||s.Editing)return false;
  var element=s.History.Children.OfType<FrameworkElement>().FirstOrDefault(e=>e.Tag is Guid g&&g==message.Id);
  if(element is null||!element.IsVisible||element.ActualHeight<=0||s.Scroll.ViewportHeight<=0)return false;
  try{
   var bounds=element.TransformToAncestor(s.Scroll).TransformBounds(new Rect(0,0,element.ActualWidth,element.ActualHeight));
   if(bounds.Right<=0||bounds.Left>=s.Scroll.ActualWidth||bounds.Bottom<=0||bounds.Top>=s.Scroll.ViewportHeight)return false;
   var key=(message.Id,message.Revision);
   if(!s.ReceiptExposure.TryGetValue(key,out var exposure)||Math.Abs(exposure.Height-element.ActualHeight)>1)
    s.ReceiptExposure[key]=exposure=new RoomReceiptExposure{Height=element.ActualHeight};
   exposure.Ranges.Add((Math.Max(0,-bounds.Top),Math.Min(element.ActualHeight,s.Scroll.ViewportHeight-bounds.Top)));
   var merged=new List<(double,double)>();
   foreach(var range in exposure.Ranges.OrderBy(r=>r.Item1)){
    if(merged.Count>0&&range.Item1<=merged[^1].Item2+1)merged[^1]=(merged[^1].Item1,Math.Max(merged[^1].Item2,range.Item2));
    else merged.Add(range);
   }
   exposure.Ranges=merged;
   return merged.Count==1&&merged[0].Item1<=1&&merged[0].Item2>=element.ActualHeight-1;
  }catch(InvalidOperationException){return false;}
 }
 private async Task ObserveVisibleRoomReceipts(RoomChat s) {
  UpdateRoomReceiptLabels(s);
  if(s.ReceiptReading||s.Closed||account is null||account.UserId!=s.UserId||!RoomSurfaceActive(s))return;
  Account? captured=account;s.ReceiptReading=true;long epoch=s.VisibilityEpoch;
  try{
   var preference=await LoadReceiptPreferencesFor(captured,s.Client,false);
   if(!RoomReceiptCurrent(s,epoch)||preference is null||!preference.ShareReadReceipts||preference.EnabledAtUtc is null)return;
   if(s.ReceiptPreferenceRevision!=preference.Revision){s.ReceiptReads.Clear();s.ReceiptExposure.Clear();s.ReceiptPreferenceRevision=preference.Revision;}
   var visible=s.Messages.Values.Where(m=>m.CreatedAt.ToUniversalTime()>=preference.EnabledAtUtc.Value.ToUniversalTime()
    &&!s.ReceiptReads.Contains((m.Id,m.Revision))&&RoomReceiptVisible(s,m)).Take(50).ToArray();
   if(visible.Length==0)return;
   await s.Store.SaveReceiptProjectionAsync("room-"+s.Room.Id,visible);
   if(!RoomReceiptCurrent(s,epoch))return;
   visible=visible.Where(m=>s.Messages.TryGetValue(m.Id, out var current)&&current.Revision==m.Revision&&RoomReceiptVisible(s,current)).ToArray();
   if(visible.Length==0)return;
   using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(10));
   await s.Client.Post($"api/message-receipts/room/{s.Room.Id}/ack",new ReceiptAcknowledgement(visible.Select(m=>new MessageReceiptAck(m.Id,m.Revision,true)).ToList(),preference.Revision),timeout.Token);
   if(RoomReceiptCurrent(s,epoch))foreach(var message in visible)s.ReceiptReads.Add((message.Id,message.Revision));
  }catch{}finally{s.ReceiptReading=false;}
 }
 private bool RetainedCurrent(RetainedHistoryView s)
  => !s.Closed && ReferenceEquals(retainedHistoryView,s)
   && ReferenceEquals(api,s.Client) && ReferenceEquals(local,s.Store)
   && account?.UserId==s.User;
 private void CloseRetainedHistory()
 {
  var view=retainedHistoryView;
  if(view is null)return;
  retainedHistoryView=null;
  view.Closed=true;
  view.Epoch++;
  view.Timer?.Stop();
  view.Cancellation.Cancel();
  foreach(var window in view.Reveals.ToArray()) window.Close();
  view.Reveals.Clear();
  view.Root.Children.Clear();
 }
 private RetainedHistoryView? CreateRetainedView(string title)
 {
  if(api is null||local is null||account is null)return null;
  CloseRetainedHistory();
  chatNavigationGeneration++;
  var root=new DockPanel{Margin=new Thickness(12)};
  var status=RoomText("");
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
  int offset=0;bool busy=false,hasMore=true;
  async Task LoadPage(bool reset)
  {
   if(!RetainedCurrent(view)||busy||(!reset&&!hasMore))return;
   int epoch=view.Epoch;busy=true;more.IsEnabled=false;
   try{
    if(reset){rows.Children.Clear();offset=0;hasMore=true;}
    var page=await view.Client.Get<RetainedRoomPage>($"api/rooms/retained-history?offset={offset}&limit=50",view.Cancellation.Token);
    if(!RetainedCurrent(view)||epoch!=view.Epoch)return;
    foreach(var room in page.Rooms)
    {
     var row=new StackPanel{Margin=new Thickness(6)};
     row.Children.Add(RoomText(room.Name));
     var visibility=room.Visibility();
     var open=ChatButton(visibility.Label+"   cached "+room.MessageCount);
     row.Children.Add(open);
     var status=RoomText(visibility.Description);
     row.Children.Add(status);
     var visible=ChatButton(room.OwnerVisible?"Hide From Creator":"Allow Creator To See");
     row.Children.Add(visible);
     var selector=new ComboBox{Margin=new Thickness(4),MinWidth=240,HorizontalAlignment=HorizontalAlignment.Left};
     foreach(var option in RoomVisibilityPolicy.Options)selector.Items.Add(new ComboBoxItem{Content=option.Label,ToolTip=option.Description,Tag=option.Mode});
     selector.SelectedIndex=System.Array.IndexOf(RoomVisibilityPolicy.Options.Select(o=>o.Mode).ToArray(),visibility.Mode);
     var save=ChatButton("Save Discovery Setting");
     var visibilityRow=ValbenixDialog.Actions(save);
     row.Children.Add(selector);
     row.Children.Add(visibilityRow);
     void RefreshVisibilityState(long? known=null)
     {
      if(known is >=0 and<long.MaxValue)save.Tag=known.Value;
      int revision=(int)(long)(save.Tag??room.VisibilityRevision);
      bool needs=revision<RoomVisibilityPolicy.CurrentRevision;
      save.IsEnabled=needs;
      visible.IsEnabled=!needs;
     }
     RefreshVisibilityState();
     open.Click+=async(_,_)=>await OpenRetainedRoom(room);
     visible.Click+=async(_,_)=>{
      if(!RetainedCurrent(view)||epoch!=view.Epoch)return;
      visible.IsEnabled=false;
      try{
       bool next=!room.OwnerVisible;
       await view.Client.Put($"api/rooms/retained-history/{room.Id}/owner-visibility",new{value=next});
       if(!RetainedCurrent(view)||epoch!=view.Epoch)return;
       status.Text=RetainedCurrent(view)?"Creator visibility updated.":status.Text;
       await LoadPage(true);
      }catch(OperationCanceledException){}
      catch(Exception exception){
       if(RetainedCurrent(view)&&epoch==view.Epoch)status.Text=Friendly(exception);
      }
      finally{if(RetainedCurrent(view)&&epoch==view.Epoch)visible.IsEnabled=true;}
     };
     save.Click+=async(_,_)=>{
      if(!RetainedCurrent(view)||epoch!=view.Epoch||selector.SelectedItem is not ComboBoxItem item)return;
      if(!RoomVisibilityPolicy.IsCurrent((int)(long)(save.Tag??room.VisibilityRevision))){RefreshVisibilityState();return;}
      var option=RoomVisibilityPolicy.Find((string)item.Tag);
      if(option.Requirement==ConfirmationRequirement.Significant&&!await ConfirmSignificantChange("Room Discovery","Update discovery for "+room.Name,room.Name+" becomes "+option.Label+". "+option.Description,"Update Discovery"))return;
      if(!RetainedCurrent(view)||epoch!=view.Epoch)return;
      save.IsEnabled=false;
      try{
       long expected=(int)(long)(save.Tag??room.VisibilityRevision);
       var response=await view.Client.Put<RoomVisibilityResponse>($"api/rooms/retained-history/{room.Id}/visibility",new{mode=option.Mode,expectedRevision=expected});
       if(!RetainedCurrent(view)||epoch!=view.Epoch)return;
       status.Text=RetainedCurrent(view)?"Discovery updated.":status.Text;
       RefreshVisibilityState(response.Revision);
       await LoadPage(true);
      }catch(OperationCanceledException){}
      catch(Exception exception){
       if(RetainedCurrent(view)&&epoch==view.Epoch)status.Text=Friendly(exception);
       try{await LoadPage(true);}catch{}finally{if(RetainedCurrent(view)&&epoch==view.Epoch)RefreshVisibilityState();}
      }
      finally{if(RetainedCurrent(view)&&epoch==view.Epoch)RefreshVisibilityState();}
     };
     rows.Children.Add(new Border{BorderBrush=Brushes.Gainsboro,BorderThickness=new Thickness(0,0,0,1),Child=row});
    }
    hasMore=page.Rooms.Count==50;
    offset+=page.Rooms.Count;
    more.Visibility=hasMore?Visibility.Visible:Visibility.Collapsed;
    if(rows.Children.Count==0)rows.Children.Add(RoomText("Left chats keep read-only access unless you remove them. Enable discovery to make your own retained chat findable."));
   }catch(OperationCanceledException){}
   catch(Exception exception){
    if(RetainedCurrent(view)&&epoch==view.Epoch)view.Status.Text=Friendly(exception);
   }
   finally{
    busy=false;
    if(RetainedCurrent(view)&&epoch==view.Epoch)more.IsEnabled=hasMore;
   }
  }
  more.Click+=async(_,_)=>await LoadPage(false);
  scroll.ScrollChanged+=async(_,e)=>{
   if(e.VerticalOffset+e.ViewportHeight>=e.ExtentHeight-60)await LoadPage(false);
  };
  await LoadPage(true);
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
  back.Click+=async(_,_)=>await ShowRetainedRoomList();
  var gate=new StackPanel();
  var content=new StackPanel();
  var scroll=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  var newer=new DockPanel();
  newer.Children.Add(scroll);
  view.Root.Children.Add(newer);
  var older=ChatButton("Earlier Messages");
  DockPanel.SetDock(older,Dock.Top);
  newer.Children.Insert(0,older);
  older.Visibility=Visibility.Collapsed;
  Guid? reviewedVersion=null,displayedReviewVersion=null;long before=0,change=0,policy=-1;string visibility="";
  bool loading=false,consentBusy=false,more=false;
  var messages=new SortedDictionary<long,RoomMessage>();
  void UpdateOlderControl()=>older.Visibility=messages.Count==0&&more&&(reviewedVersion is null||displayedReviewVersion is not null)?Visibility.Visible:Visibility.Collapsed;
  void RenderHistoryPanel()
  {
   content.Children.Clear();
   gate.Children.Clear();
   if(reviewedVersion is null)
   {
    var notice=RoomText("This imported history was removed from active room moderation. Review it separately before display. Visiting your profile, accepting private content, or updating profile searchability does not make this imported history readable.");
    var show=ChatButton("Review Removed History");
    gate.Children.Add(notice);
    gate.Children.Add(show);
    content.Children.Add(gate);
    show.Click+=async(_,_)=>await LoadMessages(true);
   }
   else displayedReviewVersion=reviewedVersion;
   foreach(var message in messages.Values.OrderByDescending(m=>m.CreatedAt))
    RenderRetainedMessage(view,room.Id,message,content,false);
   UpdateOlderControl();
  }
  async Task LoadMessages(bool reset,bool auditConsent=true)
  {
   if(!RetainedCurrent(view)||loading||consentBusy)return;
   bool beginsReview=reset&&auditConsent;
   if(reviewedVersion is not null&&!beginsReview&&displayedReviewVersion!=reviewedVersion)
   {
    reviewedVersion=null;displayedReviewVersion=null;
    RenderHistoryPanel();
    return;
   }
   int epoch=view.Epoch;
   loading=true;consentBusy=beginsReview;UpdateOlderControl();
   if(beginsReview)
   {
    reviewedVersion=null;displayedReviewVersion=null;
    RenderHistoryPanel();
   }
   try
   {
    if(beginsReview)
    {
     await view.Client.Post($"api/rooms/retained-history/visibility-events/{room.VisibilityChangeId}/review",new{});
     if(!RetainedCurrent(view)||epoch!=view.Epoch)return;
     reviewedVersion=room.VisibilityChangeId;
     await local.MarkRetainedRoomHistoryPolicyVisibleAsync(view.User,room.Id);
     return;
    }
    if(reset)
    {
     messages.Clear();before=0;change=0;policy=-1;visibility="";more=false;
    }
    var page=await view.Client.Get<RetainedRoomMessagesPage>($"api/rooms/retained-history/{room.Id}/messages?beforeSequence={before}&limit=50",view.Cancellation.Token);
    if(!RetainedCurrent(view)||epoch!=view.Epoch)return;
    before=page.BeforeSequence;change=page.ChangeSequence;policy=page.ContentPolicyRevision;visibility=page.RoomVisibility;more=page.HasMore;
    foreach(var message in page.Messages)messages[message.Sequence]=message;
    displayedReviewVersion=reviewedVersion;
    RenderHistoryPanel();
   }
   catch(OperationCanceledException){}
   catch(Exception exception){
    if(RetainedCurrent(view)&&epoch==view.Epoch)
    {
     view.Status.Text=Friendly(exception);
     displayedReviewVersion=null;
     RenderHistoryPanel();
    }
   }
   finally
   {
    loading=false;consentBusy=false;
    if(RetainedCurrent(view)&&epoch==view.Epoch)UpdateOlderControl();
   }
  }
  forget.Click+=async(_,_)=>{
   if(!RetainedCurrent(view))return;
   int epoch=view.Epoch;
   var decision=ValbenixDialog.Create(this,"Remove Retained History",520,190);
   var stack=new StackPanel{Margin=new Thickness(18)};
   stack.Children.Add(RoomText("This removes this history from this device and from your account. It cannot be undone."));
   var confirm=ChatButton("Remove History");
   var cancel=ChatButton("Keep History");
   var decisionActions=ValbenixDialog.Actions(confirm,cancel);
   stack.Children.Add(decisionActions);
   decision.Content=stack;
   cancel.Click+=(_,_)=>decision.Close();
   confirm.Click+=async(_,_)=>{
    if(!RetainedCurrent(view)||epoch!=view.Epoch)return;
    confirm.IsEnabled=false;
    try
    {
     await view.Client.Delete($"api/rooms/retained-history/{room.Id}");
     if(!RetainedCurrent(view)||epoch!=view.Epoch)return;
     await ClearRetainedRoomCache(local,room.Id);
     if(!RetainedCurrent(view)||epoch!=view.Epoch)return;
     decision.Close();
     await ShowRetainedRoomList();
    }catch(OperationCanceledException){}
    catch(Exception exception){
     if(RetainedCurrent(view)&&epoch==view.Epoch)view.Status.Text=Friendly(exception);
    }
   };
   await ValbenixDialog.ShowTask(decision);
  };
  older.Click+=async(_,_)=>await LoadMessages(false,false);
  view.Timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(15)};
  view.Timer.Tick+=async(_,_)=>{
   if(!RetainedCurrent(view))return;
   try
   {
    var state=await view.Client.Get<RetainedRoomChangesPage>($"api/rooms/retained-history/{room.Id}/changes?afterSequence={change}&beforeSequence={before}&limit=100",view.Cancellation.Token);
    if(!RetainedCurrent(view)||loading)return;
    if(state.ChangeSequence!=change||state.ContentPolicyRevision!=policy||state.RoomVisibility!=visibility)
    {
     reviewedVersion=null;displayedReviewVersion=null;await LoadMessages(true,false);return;
    }
   }
   catch(Exception exception){if(RetainedCurrent(view))view.Status.Text=Friendly(exception);}
  };
  view.Timer.Start();
  await LoadMessages(true);
 }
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
     int epoch=s.Epoch;
     image.IsEnabled=false;
     try
     {
      var endpoint=$"api/rooms/{room}/retained-history/messages/{message.Id}/attachments/{attachment.Id}";
      var bytes=(revealed||message.AuthorBanned)
       ?await s.Client.PostBytes(endpoint+"/reveal",new RoomReveal(message.Revision,message.PolicyRevision,true,message.VisibilityRevision),s.Cancellation.Token)
       :await s.Client.GetBytes(endpoint,s.Cancellation.Token);
      try
      {
       if(bytes.Length>10_000_000)throw new InvalidOperationException("This image exceeds the supported size.");
       var bitmap=await Task.Run(()=>RoomBitmap(bytes));
       if(!RetainedCurrent(s)||epoch!=s.Epoch||!card.IsVisible)return;
       var preview=ValbenixDialog.Create(this,"Retained Chat Image",720,620);
       var imageControl=new Image{Source=bitmap,Stretch=Stretch.Uniform};
       preview.Content=imageControl;
       s.Reveals.Add(preview);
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
   if(s.Closed||!ReferenceEquals(api,s.Client)||!ReferenceEquals(local,s.Store)||account?.UserId!=s.UserId)return;
   leave.IsEnabled=false;
   try
   {
   bool erase=eraseHistory.IsChecked==true;
   await s.Client.Post($"api/rooms/{s.Room.Id}/leave?removeHistory={erase.ToString().ToLowerInvariant()}",new{});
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
 private static string GroupAccessDescription(string mode)=>mode switch{
  "Open"=>"Anyone can discover this group and choose to join. Members can invite friends.",
  "InviteOnly"=>"This group is not listed in discovery. Any member can invite friends; each friend must accept before joining.",
  _=>"This group is not listed in discovery. Only the creator can invite friends; each friend must accept before joining."};
 private static ComboBox GroupAccessChooser(string current="Closed"){
  var chooser=new ComboBox{Margin=new Thickness(4),MinWidth=180,HorizontalAlignment=HorizontalAlignment.Left};
  foreach(var mode in new[]{"Closed","InviteOnly","Open"})chooser.Items.Add(new ComboBoxItem{Content=GroupAccessLabel(mode),Tag=mode});
  chooser.SelectedIndex=current=="Open"?2:current=="InviteOnly"?1:0;
  return chooser;
 }
 private static string SelectedGroupAccess(ComboBox chooser)=>(string)((ComboBoxItem)chooser.SelectedItem).Tag;
}
