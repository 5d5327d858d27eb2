/*
 * Holds the attachment download cache and the helpers behind the image viewer, plus a few message
 * and account actions. Attachment fetches are deduplicated in attachmentFetches by entry, entry
 * revision, content-preference revision and thumbnail flag, and the dictionary is reset whenever
 * the local store changes. The full-screen viewer is built in steps. One helper takes over the
 * owner window while the overlay is loaded. Another splits the overlay into an image area and an
 * optional discussion column. A third walks the visual tree to drop image sources when the viewer
 * closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace Valbenix.Desktop;
public partial class MainWindow
{
 /// <summary>
 /// Concurrent callers for the same key share one task. A successful fetch stays in the dictionary,
 /// so later calls get the completed task. A cancelled or failed fetch removes its key, so the next
 /// call starts a new fetch.
 /// </summary>
 Task EnsureAttachmentCached(HistoryEntry entry,bool thumbnail,bool background=false){
  // Fetches recorded against a previous store are discarded, so their keys are never reused for a
  // different store.
  if(!ReferenceEquals(attachmentFetchStore,local))ResetAttachmentFetches();
  // Captures the session values now, so the fetch keeps using them if the account or store is
  // swapped while it runs.
  var store=local; var owner=account; var client=api;
  // -1 stands for no loaded preferences. Because it is part of the key, a preference change
  // produces a new key and a new fetch.
  var revision=activeContentPreferences?.Revision??-1L;
  if(store==null||owner==null||client==null||!CanCacheAttachment(entry,store,owner,revision))return Task.CompletedTask;
  var key=new AttachmentCacheKey(entry.Id,entry.Revision,revision,thumbnail);
  if(attachmentFetches.TryGetValue(key,out var existing))return existing;
  var token=attachmentFetchCancellation.Token;
  var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
  // The task is registered before Fetch starts, so a repeated call for this key, even one made
  // during Fetch's synchronous part, finds it.
  attachmentFetches[key]=completion.Task;
  Fetch();
  return completion.Task;
  // This is async void, so every exception is caught inside and turned into the completion's state
  // instead of escaping.
  async void Fetch(){
   try{
    await new AttachmentFetch{window=this,store=store,key=key,background=background,token=token,client=client,entry=entry,thumbnail=thumbnail,completion=completion,owner=owner}.RunAsync();
    // AttachmentFetch also holds the completion. TrySetResult does nothing if the fetch has
    // already completed it.
    completion.TrySetResult();
   }catch(OperationCanceledException){attachmentFetches.Remove(key);completion.TrySetCanceled(token);}
   catch(Exception error){attachmentFetches.Remove(key);completion.TrySetException(error);}
  }
 }
 /// <summary>
 /// Returns true only for a loaded, visible element in the active window that overlaps the nearest
 /// ScrollViewer vertically. For example, with a viewport 600 high, bounds 590–700 count and bounds
 /// 600–700 do not. With no ScrollViewer it returns true.
 /// </summary>
 static bool ImageReactionsInView(FrameworkElement element){
  if(!element.IsLoaded||!element.IsVisible||Window.GetWindow(element)?.IsActive!=true)return false;
  var scroller=FindVisualAncestor<ScrollViewer>(element);
  if(scroller==null)return true;
  try{
   // TransformToAncestor throws InvalidOperationException when the scroller is not an ancestor of
   // the element, and that case is reported as not in view.
   var bounds=element.TransformToAncestor(scroller).TransformBounds(new Rect(element.RenderSize));
   return bounds.Bottom>0&&bounds.Top<scroller.ActualHeight;
  }catch(InvalidOperationException){return false;}
 }
 /// <summary>
 /// Returns fallback unchanged when there is no actor list for key. Otherwise it returns e.g. "X ·
 /// 3 reactions\nAnn\nBo\nAnd more…", with the count 0 when no reaction matches the key.
 /// </summary>
 static string ImageReactionLabel(MessageReactionSummary summary,string key,string fallback){
  if(summary?.Actors==null||!summary.Actors.TryGetValue(key,out var actors))return fallback;
  var count=summary.Reactions.FirstOrDefault(v=>v.Key==key)?.Count??0;
  return fallback+" · "+count+" reactions\n"+string.Join("\n",actors.Items.Select(a=>a.DisplayName))+(actors.HasMore?"\nAnd more…":"");
 }
 static TextBlock ImageUploadPrivacyHelp()=>ScreenHelp.Heading("Image Privacy",ImageUploadPrivacyText,12);
 /// <summary>
 /// Row and column spans of 100 and z-index 1000 make the overlay cover its grid, and Tab cycles
 /// inside it. The window's state is saved when this method runs, not on Loaded. The active flag
 /// makes repeated Loaded or Unloaded events do nothing.
 /// </summary>
 static void FullScreenImageOverlay(Window owner,Grid overlay,Action close){
  Grid.SetRowSpan(overlay,100);
  Grid.SetColumnSpan(overlay,100);
  Panel.SetZIndex(overlay,1000);
  KeyboardNavigation.SetTabNavigation(overlay,KeyboardNavigationMode.Cycle);
  var originalState=owner.WindowState;
  var originalStyle=owner.WindowStyle;
  var originalResize=owner.ResizeMode;
  var active=false;
  // Attached to the owner's PreviewKeyDown, so Escape is seen before any focused child handles it.
  KeyEventHandler escape=(_,args)=>{
   if(args.Key!=Key.Escape)return;
   args.Handled=true;
   close();
  };
  overlay.Loaded+=(_,_)=>{
   if(active)return;
   active=true;
   // Paired with EndTemporaryView in the Unloaded handler's finally.
   WindowPlacement.BeginTemporaryView(owner);
   owner.PreviewKeyDown+=escape;
   owner.WindowStyle=WindowStyle.None;
   owner.ResizeMode=ResizeMode.NoResize;
   owner.WindowState=WindowState.Maximized;
  };
  overlay.Unloaded+=(_,_)=>{
   if(!active)return;
   active=false;
   owner.PreviewKeyDown-=escape;
   try{
    // The saved style and state are restored only while the owner is still loaded.
    // EndTemporaryView runs either way.
    if(owner.IsLoaded){
     owner.WindowStyle=originalStyle;
     owner.ResizeMode=originalResize;
     owner.WindowState=originalState;
    }
   }finally{WindowPlacement.EndTemporaryView(owner);}
  };
 }
 /// <summary>
 /// Recursively sets Source to null on every Image in the subtree.
 /// </summary>
 static void ClearImageViewerPictures(DependencyObject node){
  if(node is Image image)image.Source=null;
  for(var i=0;i<VisualTreeHelper.GetChildrenCount(node);i++)ClearImageViewerPictures(VisualTreeHelper.GetChild(node,i));
 }
 /// <summary>
 /// The side column starts at 360 and then follows 28% of the layout width, clamped to 260–440. For
 /// example, a width of 1200 gives 336, 800 gives 260, and 2000 gives 440. When the discussion is
 /// hidden, the column is 0 wide and collapsed.
 /// </summary>
 static (Grid Layout,Grid Image,StackPanel Discussion) ImageDiscussionLayout(Grid overlay,bool showDiscussion=true){
  var layout=new Grid{Margin=new Thickness(12,54,12,12)};
  layout.ColumnDefinitions.Add(new ColumnDefinition());
  layout.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(360)});
  var imageArea=new Grid{Margin=new Thickness(0,0,12,0)};
  var discussion=new StackPanel{Margin=new Thickness(12)};
  var discussionScroll=new ScrollViewer{Content=discussion,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
  var side=new Border{Background=ThemePalette.Brush("Surface"),BorderBrush=ThemePalette.Brush("Border"),BorderThickness=new Thickness(1,0,0,0),Child=discussionScroll};
  Grid.SetColumn(side,1);
  layout.Children.Add(imageArea);
  layout.Children.Add(side);
  if(showDiscussion)layout.SizeChanged+=(_,_)=>layout.ColumnDefinitions[1].Width=new GridLength(Math.Clamp(layout.ActualWidth*0.28,260,440));
  else{layout.ColumnDefinitions[1].Width=new GridLength(0);side.Visibility=Visibility.Collapsed;}
  overlay.Children.Add(layout);
  return (layout,imageArea,discussion);
 }
 /// <summary>
 /// Returns true only if the preferences belong to the current account and the cache is the current
 /// store. The "general" category must then be evaluated as allowed and not held. Stale or missing
 /// preferences give false.
 /// </summary>
 bool AllowsAutomaticFriendContent(Guid friendId){
  var preferences=activeContentPreferences;
  if(preferences!=null&&contentPreferencesAccount==account?.UserId&&ReferenceEquals(contentPreferencesCache,local)){
   var result=ContentPolicy.Evaluate(preferences,friendId,new[]{"general"},"");
   return result!=null&&result.Allowed&&!result.Held;
  }
  return false;
 }
 /// <summary>
 /// An open direct-chat owner handles the revocation alone. Otherwise the window signs out, clears
 /// the password and shows the message.
 /// </summary>
 void AccessRevoked(AccountAccessRevokedException error){
  if(directChatOwner is {} owner){owner.AccessRevoked(error);return;}
  SignedOut();
  LoginPassword.Clear();
  Status(error.Message);
 }
 /// <summary>
 /// Does nothing for messages that are not pending or are being deleted or cancelled. It unblocks
 /// the message, clears the scheduled next attempt time, and saves before refreshing and pumping
 /// the outbox.
 /// </summary>
 void RetryQueuedMessage_Click(object sender,RoutedEventArgs e){
  if(local==null)return;
  var message=ActionMessage(sender);
  if(message==null||!message.PendingSend||message.DeletePending||message.CancelSendRequested||message.SendCancelled)return;
  message.SendBlocked=false;
  nextOutboxAttempt=DateTime.MinValue;
  local.Save();
  RefreshHistory();
  PumpOutbox();
 }
}
