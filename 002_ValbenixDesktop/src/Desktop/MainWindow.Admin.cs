using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
namespace Valbenix.Desktop;
public partial class MainWindow:Window
{
 void ShowInteractionInvestigation(Guid reportId){
  if(account?.IsAdministrator!=true||api is not {} client||!Equals(selectedModerationReportId,reportId))return;
  var dialog=ValbenixDialog.Create(this,"Adult–Teen Interactions",1080,780,nameof(ShowInteractionInvestigation));
  var root=new DockPanel{Margin=new Thickness(20)};
  var header=new StackPanel{}; DockPanel.SetDock(header,Dock.Top); root.Children.Add(header);
  header.Children.Add(ScreenHelp.Heading("Adult–Teen Interactions","Search within this active report investigation. Results combine Messages, group messages, posts and replies, and feature discussions. Ages are current, self-reported account age bands—not verified identities or ages when the content was written. Sharing a group is not proof of direct contact. IP searches match verified access records within the selected dates, not a message’s sending IP. Shared IPs and device IDs do not uniquely identify a person. Searches and reviewed content are recorded.",20));
  var filters=new WrapPanel(); header.Children.Add(filters);
  var first=Text("First Person · Username, Display Name, Or Email");
  var second=Text("Second Person · Optional");
  var ip=Text("Exact IP Address · Optional"); ip.MaxLength=64;
  var device=Text("Device / Installation ID · Optional"); device.MaxLength=36;
  var detailFilters=new WrapPanel(); header.Children.Add(detailFilters);
  // WrapPanel gives child widths an effectively infinite constraint.
  // Using star widths with Width="NaN" made WPF fall back to zero, which
  // collapsed these controls into unusable vertical slivers. Give the
  // controls stable widths that can wrap cleanly in this window and dialog.
  var phrase=new TextBox{Width=280,MaxLength=250};
  AutomationProperties.SetName(phrase,"Message text to find");
  var from=new DatePicker{Width=150};
  AutomationProperties.SetName(from,"From date");
  var through=new DatePicker{Width=150};
  AutomationProperties.SetName(through,"Through date, inclusive");
  var sources=new ComboBox{Width=200};
  AutomationProperties.SetName(sources,"Communication source");
  foreach(var(label,value)in new[]{("All Sources",""),("Messages","direct"),("Group Chats","room"),("Posts And Replies","post"),("Feature Discussions","feature")}) sources.Items.Add(new ComboBoxItem{Content=label,Tag=value});
  sources.SelectedIndex=0;
  Row("Message Text · Optional",phrase);
  Row("From · Optional",from); Row("Through · Optional",through); Row("Source",sources);
  TextBox Text(string label){var box=new TextBox{Width=280};AutomationProperties.SetName(box,label);filters.Children.Add(new StackPanel{Margin=new Thickness(0,0,12,12),Children={AdminText(label,true),box}});return box;}
  void Row(string label,Control c){detailFilters.Children.Add(new StackPanel{Margin=new Thickness(0,0,12,12),Children={AdminText(label,true),c}});}
  var status=AdminText("Choose filters, then search. Leave people blank to review all matching adult–teen interactions for this investigation.");
  AutomationProperties.SetLiveSetting(status,AutomationLiveSetting.Polite);
  header.Children.Add(status);
  var search=new Button{Content="Search Interactions"};
  var cancel=new Button{Content="Cancel Search",IsEnabled=false};
  header.Children.Add(ValbenixDialog.Actions(search,cancel));
  var footer=new DockPanel{LastChildFill=false}; DockPanel.SetDock(footer,Dock.Bottom); root.Children.Add(footer);
  var close=new Button{Content="Close"}; DockPanel.SetDock(close,Dock.Left); footer.Children.Add(close);
  var more=new Button{Content="Continue Searching",Visibility=Visibility.Collapsed}; DockPanel.SetDock(more,Dock.Right); footer.Children.Add(more);
  var rows=new StackPanel();
  var scroll=new ScrollViewer{Content=rows,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
  AutomationProperties.SetName(scroll,"Adult–teen investigation results");
  root.Children.Add(scroll); dialog.Content=root;
  var cursors=new Dictionary<string,long>(); var shown=new HashSet<(string Source,Guid Identifier)>();
  var orderedResults=new List<InteractionReviewEntry>();
  CancellationTokenSource? cancellation=null; var closed=false; var loading=false; var generation=0L;
  var scanned=0;
  string personSnapshot="",secondSnapshot="",querySnapshot="",sourceSnapshot="",ipSnapshot="";
  string? networkCursor=null;
  Guid? installationId=null,firstId=null,secondId=null; DateTime? fromUtc=null,toUtc=null;
  AddAdminIdentityLookup((Panel)first.Parent,first,LookupFirstAsync,false);
  AddAdminIdentityLookup((Panel)second.Parent,second,LookupSecondAsync,false);
  Task LookupFirstAsync(){firstId=null;return Task.CompletedTask;}
  Task LookupSecondAsync(){secondId=null;return Task.CompletedTask;}
  void SetSearching(bool searching){loading=searching;phrase.IsEnabled=!searching;from.IsEnabled=!searching;through.IsEnabled=!searching;sources.IsEnabled=!searching;first.IsEnabled=!searching;second.IsEnabled=!searching;ip.IsEnabled=!searching;device.IsEnabled=!searching;cancel.IsEnabled=searching;}
  async Task NetworkPageAsync(bool resume){
   if(closed||cancellation==null)return;
   var token=cancellation.Token; var version=generation;
   try{
    var network=ipSnapshot.Length==0?null:System.Net.IPAddress.Parse(ipSnapshot).ToString();
    var page=await client.SearchInteractionNetworkAccountsAsync(reportId,network,installationId,fromUtc,toUtc,50,resume?networkCursor:null,token);
    if(closed||token.IsCancellationRequested||version!=generation)return;
    networkCursor=page.NextCursor;
    foreach(var result in page.Results)if(shown.Add(("network:"+result.MatchedBy.ToString().ToLowerInvariant(),result.UserId))){
     var s=result.FirstSeenAt.ToLocalTime(); var e=result.LastSeenAt.ToLocalTime();
     var when=s.Date==e.Date?$"between {s:g} and {e:t} local time":$"between {s:g} and {e:g} local time";
     var field=result.MatchedBy==InteractionNetworkMatch.Ip?"network access IP address":"device ID";
     var warnings=(result.BandChangedWhileMonitoring?"age range changed while monitoring":"")+(result.UsernameChangedWhileMonitoring?(result.BandChangedWhileMonitoring?" and ":"")+"username changed while monitoring":"");
     var context=$"Matched {field} {when} · Monitored {result.FirstMonitoredAt.ToLocalTime():d}–{result.LastMonitoredAt.ToLocalTime():d} as @{result.MonitoredUsername}" + (warnings.Length==0?"":". Warning: "+warnings+".");
     var entry=new InteractionReviewEntry(result.MatchType.ToString().ToLowerInvariant(),result.UserId,"network:"+result.MatchedBy.ToString().ToLowerInvariant(),result.ParticipantUsername,result.CurrentUsername,result.DisplayName,result.Age,"Holder "+result.Relationship,context,result.SourceAvailable,null,result.SourceId,result.FirstSeenAt);
     orderedResults.Add(entry);
     AddInteractionResult(rows,entry,()=>!closed&&!token.IsCancellationRequested&&version==generation,owner:this);
    }
    if(networkCursor==null&&orderedResults.Count==0)rows.Children.Add(AdminText("No adult–teen interactions matched this exact network-access criterion. Verified access records may be absent if neither account opened Valbenix during the selected dates."));
    if(networkCursor==null&&orderedResults.Count>0) AddAdminEmptyState(rows,$"Investigation complete · {orderedResults.Count} interaction{(orderedResults.Count==1?"":"s")} found");
    status.Text=orderedResults.Count==0&&networkCursor==null?"No adult–teen interactions matched this exact network-access criterion. The search did not find every possible record of access.":$"{orderedResults.Count} network result{(orderedResults.Count==1?"":"s")} found.";
    more.Content="Continue Network Search";
    more.Visibility=networkCursor==null?Visibility.Collapsed:Visibility.Visible;
   }catch(OperationCanceledException){}
   catch(Exception){if(!closed&&version==generation)status.Text="Valbenix could not finish searching this network access. Try again.";}
  }
  async Task ConsumeAsync(bool resume){
   if(closed||cancellation==null)return;
   var token=cancellation.Token; var version=generation;
   if(QueryCompletenessScanLimit>0&&scanned+50>QueryCompletenessScanLimit){more.Visibility=Visibility.Collapsed;status.Text="Complete text review requires exact Message, group, post/reply, and feature discussion date coverage. Terminal review did not sample older text; narrow the date range to review it.";return;}
   try{
    var page=await client.SearchAdultTeenInteractionsAsync(reportId,firstId,secondId,querySnapshot.Length==0?null:querySnapshot,sourceSnapshot.Length==0?null:sourceSnapshot,installationId,ipSnapshot.Length==0?null:ipSnapshot,fromUtc,toUtc,150,resume?cursors:null,token);
    if(closed||token.IsCancellationRequested||version!=generation)return;
    cursors.Clear();
    if(page.NextCursors!=null)foreach(var pair in page.NextCursors)cursors[pair.Key]=pair.Value;
    var added=0;
    foreach(var result in page.Results)if(shown.Add((result.SourceType,result.SourceId))){
     var entry=new InteractionReviewEntry(result.SourceType,result.AuthorId,result.AuthorUsername,result.AuthorUsername,null,null,result.AuthorAge,result.MatchedAuthorUsername,result.TextPreview,result.SourceAvailable,result.ParentId,result.SourceId,result.At,null,result.Captions);
     if(querySnapshot.Length>0&&result.MatchedText is string exact)entry=entry with{ExactContext=exact}; orderedResults.Add(entry);
     AddInteractionResult(rows,entry,()=>!closed&&!token.IsCancellationRequested&&version==generation,owner:this);
     added++;
    }
    status.Text=$"Searching · {orderedResults.Count} found";
    if(cursors.Count==0){
     if(orderedResults.Count==0)status.Text="No adult–teen interactions matched these filters. The search did not find every possible interaction.";
     AddAdminEmptyState(rows,$"Investigation complete · {orderedResults.Count} interaction{(orderedResults.Count==1?"":"s")} found");
     more.Visibility=Visibility.Collapsed;return;
    }
    more.Content="Continue Searching";
    more.Visibility=Visibility.Visible;
    if(added==0){
     scanned+=50;
     var needsScan=querySnapshot.Length>0 || sourceSnapshot is "direct" or "room" or "post" or "feature";
     status.Text=needsScan? "No exact matches in this page. Continue searching to check older records." : "No more matches in the selected records. Narrow filters or search a different account to check older results.";
    }
   }catch(OperationCanceledException){}
   catch(Exception){if(!closed&&version==generation)status.Text=InteractionSearchFailedMessage;}
  }
  search.Click+=async(_,_)=>{
   var personText=first.Text.Trim(); var secondText=second.Text.Trim(); var ipText=ip.Text.Trim(); var deviceText=device.Text.Trim(); var query=phrase.Text.Trim(); var source=(sources.SelectedItem as ComboBoxItem)?.Tag as string??"";
   personSnapshot=personText; secondSnapshot=secondText; querySnapshot=query; sourceSnapshot=source; ipSnapshot=ipText;
   if(!from.SelectedDate.HasValue&&!through.SelectedDate.HasValue){fromUtc=null;toUtc=null;}
   else if(from.SelectedDate is not DateTime start||through.SelectedDate is not DateTime end||start>end){status.Text="Choose optional From and Through dates. From must be on or before Through.";return;}
   else {fromUtc=start.ToUniversalTime();toUtc=end.AddDays(1).ToUniversalTime();}
   if(ipText.Length>0&&!TryParsePublicIp(ipText,out _)){status.Text="Enter a valid IPv4 address.";return;}
   var deviceGuid=Guid.Empty;
   if(deviceText.Length>0&&(!Guid.TryParse(deviceText,out deviceGuid)||deviceGuid==Guid.Empty)){status.Text="Enter a valid random device ID.";return;}
   installationId=deviceText.Length==0?null:deviceGuid;
   cancellation?.Cancel(); cancellation=new CancellationTokenSource(); var token=cancellation.Token;
   var version=++generation; cursors.Clear(); shown.Clear(); networkCursor=null; scanned=0; orderedResults.Clear(); rows.Children.Clear(); more.Visibility=Visibility.Collapsed;
   firstId=secondId=null;
   try{
    SetSearching(true);
    if(ipText.Length>0||deviceText.Length>0){await NetworkPageAsync(false);return;}
    if(personText.Length>0&&Guid.TryParse(personText,out var directId)) firstId=directId;
    else if(personText.Length>0){firstId=await client.LookupInteractionSearchPersonAsync(personText,token); if(!firstId.HasValue){status.Text="Nobody matched that first-person lookup.";return;}}
    if(secondText.Length>0&&Guid.TryParse(secondText,out var direct2Id)) secondId=direct2Id;
    else if(secondText.Length>0){secondId=await client.LookupInteractionSearchPersonAsync(secondText,token); if(!secondId.HasValue){status.Text="Nobody matched that second-person lookup.";return;}}
    if(firstId.HasValue&&secondId.HasValue&&firstId.Value==secondId.Value){status.Text="Choose two different accounts.";return;}
    await ConsumeAsync(false);
   }catch(OperationCanceledException){}
   catch(Exception){if(!closed&&version==generation)status.Text=InteractionSearchFailedMessage;}
   finally{if(!closed&&cancellation?.Token==token)SetSearching(false);}
  };
  more.Click+=async(_,_)=>{
   if(loading||closed||cancellation is not {IsCancellationRequested:false})return;
   more.IsEnabled=false;var generationSnapshot=generation;
   SetSearching(true);
   try{if(ipSnapshot.Length>0||installationId.HasValue)await NetworkPageAsync(true);else await ConsumeAsync(true);}
   finally{if(!closed&&generationSnapshot==generation){SetSearching(false);more.IsEnabled=true;}}
  };
  cancel.Click+=(_,_)=>{generation++;cancellation?.Cancel();loading=false;first.IsEnabled=true;second.IsEnabled=true;ip.IsEnabled=true;device.IsEnabled=true;phrase.IsEnabled=true;from.IsEnabled=true;through.IsEnabled=true;sources.IsEnabled=true;cancel.IsEnabled=false;status.Text="Search canceled before completion. No partial results were recorded as a finished review.";};
  foreach(var control in new Control[]{first,second,phrase,ip,device})control.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;search.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));}};
  dialog.Closed+=(_,_)=>{closed=true;generation=-1;cancellation?.Cancel();cancellation?.Dispose();};
  close.Click+=(_,_)=>dialog.Close();
  dialog.ContentRendered+=(_,_)=>Dispatcher.BeginInvoke(new Action(()=>ValbenixDialog.FocusFirst(dialog,first)),System.Windows.Threading.DispatcherPriority.ApplicationIdle);
  ValbenixDialog.ShowTask(dialog);
 }
 void AddInvestigationImageCaptions(Panel panel,List<InteractionCaptionReview> captions){
  if(captions==null||captions.Count==0)return;panel.Children.Add(AdminText("Image Captions · Images Are Not Opened",true));
  for(int i=0;i<captions.Count;i++){var caption=captions[i];var block=new StackPanel{Margin=new Thickness(12,6,0,6),Tag=caption.AttachmentId};AutomationProperties.SetName(block,$"Image {i+1} caption and edit history");block.Children.Add(AdminText($"Image {i+1} Caption",true));block.Children.Add(AdminText(caption.Versions.LastOrDefault()?.Text is {Length:>0}text?text:"Caption is empty."));if(caption.Versions.Count>1){var history=new StackPanel();foreach(var version in caption.Versions){history.Children.Add(AdminText($"Revision {version.Revision} · {version.At.ToLocalTime():g}",true));history.Children.Add(AdminText(version.Text.Length>0?version.Text:"Caption is empty."));}block.Children.Add(new System.Windows.Controls.Expander{Header="Caption Edit History",Content=history});}panel.Children.Add(block);}
 }
 Task ShowInteractionContext(Guid reportId,InteractionReviewEntry entry,ApiClient client,Func<bool> current,Window owner){
  if(!current())return Task.CompletedTask;
  string? before=null,after=null; bool hasEarlier=false,hasLater=false,busy=false,closed=false;var retryDirection=0;
  var dialog=ValbenixDialog.Create(owner,"Interaction Context",920,740,nameof(ShowInteractionContext));var root=new DockPanel{Margin=new Thickness(20)};var header=new StackPanel();DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
  header.Children.Add(AdminText("Surrounding Context",true));header.Children.Add(AdminText(entry.Relationship+" · Viewed content is recorded in this report investigation.",false));var status=AdminText("Loading context…");AutomationProperties.SetLiveSetting(status,AutomationLiveSetting.Polite);header.Children.Add(status);
  var footer=new DockPanel{LastChildFill=false};DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);var close=new Button{Content="Close"};DockPanel.SetDock(close,Dock.Left);footer.Children.Add(close);close.Click+=(_,_)=>dialog.Close();var retry=new Button{Content="Retry",Visibility=Visibility.Collapsed};DockPanel.SetDock(retry,Dock.Right);footer.Children.Add(retry);
  // The canonical flow remains a linear thread from cut-off to cut-off.
  // Boundary buttons at its ends load outside it without rendering both
  // directions simultaneously.
  var history=new StackPanel();var scroll=new ScrollViewer{Content=history,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};AutomationProperties.SetName(scroll,"Audited surrounding context");root.Children.Add(scroll);dialog.Content=root;var loaded=new Dictionary<Guid,FrameworkElement>();
  var earlier=new Button{Content="Earlier",Visibility=Visibility.Collapsed,HorizontalAlignment=HorizontalAlignment.Left};var later=new Button{Content="Later",Visibility=Visibility.Collapsed,HorizontalAlignment=HorizontalAlignment.Right};history.Children.Add(earlier);history.Children.Add(later);
  var cancellation=new CancellationTokenSource();
  try{
   var token=cancellation.Token;
   async Task Load(string? cursor,string? direction){
    if(busy||closed||!current())return;
    busy=true;retry.Visibility=Visibility.Collapsed;earlier.IsEnabled=later.IsEnabled=false;
    try{
     var page=await client.ReadInteractionContextAsync(reportId,entry.SourceType,entry.SourceId,cursor,direction,token);
     if(closed||token.IsCancellationRequested||!current())return;
     FrameworkElement? highlighted=null;
     var insertAt=direction=="before"?history.Children.IndexOf(earlier)+1:history.Children.IndexOf(later);
     foreach(var item in page.Items){
      if(loaded.ContainsKey(item.Id))continue;
      var subject=item.Id==entry.SourceId;
      var relation=item.Relationship=="requested"?"Reviewed interaction":item.Relationship;
      var block=new StackPanel{Margin=new Thickness(0,6,0,6)};
      block.Children.Add(AdminText($"{relation} · {DisplayTimestamp(item.At)}",true));
      block.Children.Add(AdminText(item.Text??"[No message text]"));
      AddInvestigationImageCaptions(block,item.Captions);
      history.Children.Insert(insertAt++,block);
      loaded[item.Id]=block;
      if(subject)highlighted=block;
     }
     if(direction!="after")before=page.BeforeCursor;
     if(direction!="before")after=page.AfterCursor;
     hasEarlier=before!=null;hasLater=after!=null;
     earlier.Visibility=hasEarlier?Visibility.Visible:Visibility.Collapsed;
     later.Visibility=hasLater?Visibility.Visible:Visibility.Collapsed;
     retryDirection=0;
     status.Text=direction=="before"?"Surrounding context loading completed. Loaded earlier context.":direction=="after"?"Surrounding context loading completed. Loaded later context.":"Surrounding context loading completed.";
     highlighted?.BringIntoView();
    }catch(OperationCanceledException){}
    catch(Exception){
     if(closed)return;
     status.Text="Surrounding context is unavailable.";
     retryDirection=direction=="before"?-1:direction=="after"?1:0;
     retry.Visibility=Visibility.Visible;retry.IsEnabled=true;
    }finally{busy=false;earlier.IsEnabled=later.IsEnabled=true;}
   }
   earlier.Click+=(_,_)=>Load(before,"before");
   later.Click+=(_,_)=>Load(after,"after");
   retry.Click+=(_,_)=>{if(retryDirection<0)Load(before,"before");else if(retryDirection>0)Load(after,"after");else Load(null,null);};
   scroll.ScrollChanged+=(_,e)=>{if(busy||closed||e.VerticalChange==0)return;if(e.VerticalOffset<=0&&hasEarlier)Load(before,"before");else if(e.VerticalOffset>=scroll.ScrollableHeight&&hasLater)Load(after,"after");};
   dialog.Closed+=(_,_)=>{closed=true;try{cancellation.Cancel();}catch(ObjectDisposedException){}};
   dialog.ContentRendered+=(_,_)=>Dispatcher.BeginInvoke(new Action(()=>Load(null,null)),System.Windows.Threading.DispatcherPriority.ApplicationIdle);
   ValbenixDialog.ShowTask(dialog);
   return Task.CompletedTask;
  }finally{cancellation.Dispose();}
 }
}
