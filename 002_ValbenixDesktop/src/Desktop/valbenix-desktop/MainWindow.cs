using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Valbenix.Desktop;
public partial class MainWindow : Window
{
static FrameworkElement ReactionIcon(string key, string symbol) => key == "disagree"
    ? new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
        Children = { new TextBlock { Text = "‹", FontSize = 13, VerticalAlignment = VerticalAlignment.Center },
        new Grid { Width = 14, Height = 14, Children = { new System.Windows.Shapes.Ellipse { Stroke = ThemePalette.Brush("Text"), StrokeThickness = 1 },
        new System.Windows.Shapes.Path { Data = Geometry.Parse("M4,5 L4,6 M10,5 L10,6 M4,10 L10,10"), Stroke = ThemePalette.Brush("Text"), StrokeThickness = 1 } } },
        new TextBlock { Text = "›", FontSize = 13, VerticalAlignment = VerticalAlignment.Center } } }
    : new TextBlock { Text = symbol, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
void RenderReactionSurface(ReactionSurface s){if(!ReactionCurrent(s)){s.Panel.Children.Clear();return;}
 var signature=string.Join("|",s.Values.Select(v=>$"{v.Key}:{v.Count}:{v.Mine}"))+"/"+s.Busy;
 if(s.Signature==signature&&s.Panel.Children.Count>0)return;
 s.Signature=signature;s.Panel.Children.Clear();
 var initial=new Button{Content="☺＋",FontSize=12,Padding=new(4,0,4,0),Margin=new(0,0,4,0),MinHeight=22,IsEnabled=!s.Busy,ToolTip="React To Message",Background=ThemePalette.Brush("Surface")};
 AutomationProperties.SetName(initial,"React To Message");s.Panel.Children.Add(initial);
 initial.Click+=(_,_)=>{if(!ReactionCurrent(s))return;
  ContextMenu m=new(){PlacementTarget=initial};
  foreach(var(k,sy,lb)in MessageReactionChoices){bool on=s.Values.Any(v=>v.Key==k&&v.Mine);
   var header=new StackPanel{Orientation=Orientation.Horizontal};header.Children.Add(ReactionIcon(k,sy));header.Children.Add(new TextBlock{Text=$" ({lb})",Margin=new(5,0,0,0)});
   var it=new MenuItem{Header=header,IsCheckable=true,IsChecked=on,ToolTip=(on?"Remove ":"React ")+"("+lb+")"};
   AutomationProperties.SetName(it,$"({lb}){(on?" · Selected":"")}");
   it.Click+=async(_,_)=>await SetMessageReaction(s,k,!on);m.Items.Add(it);}
  initial.ContextMenu=m;m.IsOpen=true;};
 foreach(var(k,_,_)in MessageReactionChoices){var v=s.Values.FirstOrDefault(v=>v.Key==k);if(v is null||v.Count<=0)continue;
  var content=new StackPanel{Orientation=Orientation.Horizontal};content.Children.Add(ReactionIcon(k,MessageReactionChoices.First(x=>x.Key==k).Symbol));content.Children.Add(new TextBlock{Text=" "+v.Count,FontSize=11,VerticalAlignment=VerticalAlignment.Center});
   var chip=new Button{Content=content,FontSize=11,MinHeight=22,Padding=new(4,0,4,0),Margin=new(0,0,4,0),Background=ThemePalette.Brush(v.Mine?"Notice":"Surface"),IsEnabled=!s.Busy,
    ToolTip=$"({MessageReactionChoices.First(x=>x.Key==k).Label}) · {v.Count}{(v.Mine?" · You reacted; click to remove":" · Click to react")}"};
  AutomationProperties.SetName(chip,$"({MessageReactionChoices.First(x=>x.Key==k).Label}) · {v.Count}{(v.Mine?" · Selected":"")}");
  chip.Click+=async(_,_)=>await SetMessageReaction(s,k,!v.Mine);AttachReactionActors(s,chip,k,MessageReactionChoices.First(x=>x.Key==k).Label);s.Panel.Children.Add(chip);}
}
bool ReactionHasAttention(ReactionSurface state)
{
 var window=Window.GetWindow(state.Panel);
 return window!=null&&window.IsActive&&window.IsVisible&&window.WindowState!=WindowState.Minimized
  && ReactionSurfaceVisible(state)&&state.Panel.ActualWidth>0&&state.Panel.ActualHeight>0;
}
async Task AcknowledgeVisibleReactions(ReactionSurface state,List<Guid>? attentionIds)
{
 if(state.SeenBusy||attentionIds==null||!ReactionHasAttention(state))return;
 var ids=attentionIds.Where(id=>!state.SeenAttention.Contains(id)).Distinct().ToList();
 if(ids.Count==0||!state.Values.Any(value=>value.Count>0))return;
 state.SeenBusy=true;
 try{await Task.Delay(750);if(!ReactionHasAttention(state))return;
  using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(8));
  string path=state.Room is Guid roomId?$"api/rooms/{roomId}/messages/{state.Message}/reactions/seen":$"api/history/{state.Message}/reactions/seen";
  await state.Client.Post(path,new MessageReactionsSeen(state.Revision,ids),deadline.Token);
  if(ReactionCurrent(state))state.SeenAttention.UnionWith(ids);
 }catch{}finally{state.SeenBusy=false;}
}
void AttachReactionActors(ReactionSurface state,Button chip,string key,string label)
{
 var rows=new StackPanel{MinWidth=160,MaxWidth=280};
 var tip=new ToolTip{Content=rows,StaysOpen=true,MaxWidth=310,Placement=PlacementMode.Top,PlacementTarget=chip,VerticalOffset=-8};
 chip.ToolTip=tip;
 ToolTipService.SetShowDuration(chip,60_000);
 var generation=0;
 int offset=0;
 bool busy=false;
 ReactionActors? pending=null;
 tip.Opened+=async(_,_)=>{generation++;offset=0;rows.Children.Clear();busy=false;
  if(pending is not null){Show(pending);pending=null;}
  await Load();
 };
 tip.Closed+=(_,_)=>generation++;
 chip.Unloaded+=(_,_)=>generation++;
 async Task Load()
 {
  if(busy||!ReactionSurfaceVisible(state)||!tip.IsOpen||!ReactionCurrent(state))return;
  busy=true;int g=generation;
  try{using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(8));
   string basePath=state.Room is Guid roomId?$"api/rooms/{roomId}/messages/{state.Message}/reactions/people":$"api/history/{state.Message}/reactions/people";
   string path=$"{basePath}?revision={state.Revision}&key={Uri.EscapeDataString(key)}&offset={offset}&limit=21";
   var result=await state.Client.Get<ReactionActors>(path,deadline.Token);
   if(g!=generation||!tip.IsOpen)return;
   var visible=result.Actors.Take(20).ToList();
   if(result.RevisionChanged||result.TotalCount==0||visible.Count==0)rows.Children.Add(new TextBlock{Text="No one is still selecting this reaction.",Foreground=ThemePalette.Muted,TextWrapping=TextWrapping.Wrap});
   int first=offset+1,last=offset+visible.Count;
   rows.Children.Add(new TextBlock{Text=visible.Count==0?$"({label}) 0 people":visible.Count==1?$"One person selected ({label})":$"People {first}–{last} of {result.TotalCount}",
    FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,5)});
   int displayed=0;
   for (int index=0;index<visible.Count;index++)
   {
    string text=Truncate(visible[index].DisplayName,64);
    AgeBand? unavailableBand=null;
    if(string.IsNullOrWhiteSpace(text) && visible[index].Privacy is { Available:false, Band:var band }){unavailableBand=band;text=band switch{AgeBand.Child=>"Child account",AgeBand.Teen=>"Teen account",_=>"Adult account"};}
    var namePart=new StackPanel{Orientation=Orientation.Horizontal};
    if(unavailableBand is not null)namePart.Children.Add(AgeChildIcon(unavailableBand!.Value,size:24));
    namePart.Children.Add(new TextBlock{Text=(namePart.Children.Count==0?"":" ")+text});
    var nameBorder=new Border{BorderBrush=ThemePalette.Brush("Border"),BorderThickness=new(0,0,0,1),Margin=new(0,0,0,5),
     Child=new DockPanel{LastChildFill=false,Children={namePart}}};
    DockPanel.SetDock(namePart,Dock.Left);rows.Children.Add(nameBorder);
    displayed++;
    if(visible[index].Privacy is {Visible:false}or{Available:false}){string? reason=visible[index].Privacy!.Reason;if(!string.IsNullOrWhiteSpace(reason))SystemMessage(rows,reason,reason.Contains("message",StringComparison.OrdinalIgnoreCase)?"reactions.messageSafety":"reactions.accountSafety");}}
   int seen=offset+visible.Count;
   if(result.TotalCount>seen)
   {
    var more=new Button{Content="Load More People",Margin=new(0,5,0,0)};rows.Children.Add(more);
    more.Click+=async(_,_)=>{offset=seen;rows.Children.Clear();await Load();};
   }
   else if(result.TotalCount>20)
   {
    int current=(offset/20)+1,pages=(result.TotalCount+19)/20;
    var pager=new DockPanel();
    if(current>1)
    {
     var previous=new Button{Content="Previous People",HorizontalAlignment=HorizontalAlignment.Left};
     DockPanel.SetDock(previous,Dock.Left);pager.Children.Add(previous);
     previous.Click+=async(_,_)=>{offset=Math.Max(0,offset-20);rows.Children.Clear();await Load();};
    }
    if(current<pages)
    {
     var next=new Button{Content="Next People",HorizontalAlignment=HorizontalAlignment.Right};
     pager.Children.Add(next);
     next.Click+=async(_,_)=>{offset=seen;rows.Children.Clear();await Load();};
    }
    // Page position belongs at the visual center of the fixed 20-row
    // window. DockPanel supplies that by filling the remaining middle space.
    pager.Children.Add(new TextBlock{Text=$"Page {current} of {pages}",Foreground=ThemePalette.Muted,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center});
    rows.Children.Add(pager);
   }
   if(displayed==0&&result.TotalCount==0)rows.Children.Add(new TextBlock{Text="No ordinary public names are still selecting this reaction.",Foreground=ThemePalette.Muted,TextWrapping=TextWrapping.Wrap});
   else rows.Children.Add(new TextBlock{Text="Only ordinary public display names are shown. For reactions to your own posts, you can see whether adult, teen, or child accounts are involved, but not which accounts.",Foreground=ThemePalette.Muted,Margin=new(0,5,0,0),TextWrapping=TextWrapping.Wrap});
  }catch(Exception ex){if(g==generation&&tip.IsOpen){rows.Children.Clear();rows.Children.Add(new TextBlock{Text=$"Couldn’t load {label} selections. {Friendly(ex)}",Foreground=ThemePalette.Muted,TextWrapping=TextWrapping.Wrap});}}
  finally{busy=false;}
 }
 void Show(ReactionActors read)
 {
  rows.Children.Clear();rows.Children.Add(new TextBlock{Text=read.TotalCount==1?"One person selected this reaction.":$"{read.TotalCount:N0} people selected this reaction.",FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,5)});
  foreach(var actor in read.Actors){string display=Truncate(actor.DisplayName,64);if(string.IsNullOrWhiteSpace(display)&&actor.Privacy is { Available:false, Band:var band }){rows.Children.Add(new StackPanel{Orientation=Orientation.Horizontal,Margin=new(0,0,0,4),Children={AgeChildIcon(band,size:24),new TextBlock{Text=band switch{AgeBand.Child=>" Child account",AgeBand.Teen=>" Teen account",_=>" Adult account"}}}});if(actor.Privacy.Reason is { } lockedReason)SystemMessage(rows,lockedReason,lockedReason.Contains("message",StringComparison.OrdinalIgnoreCase)?"reactions.messageSafety":"reactions.accountSafety");}
  else{var namePart=new StackPanel{Orientation=Orientation.Horizontal};
  if(actor.Privacy is { Available:false, Band:var actorBand })namePart.Children.Add(AgeChildIcon(actorBand,size:24));
  namePart.Children.Add(new TextBlock{Text=(namePart.Children.Count==0?"":" ")+display});
  var nameBorder=new Border{BorderBrush=ThemePalette.Brush("Border"),BorderThickness=new(0,0,0,1),Margin=new(0,0,0,4),Child=new DockPanel{LastChildFill=false,Children={namePart}}};
  DockPanel.SetDock(namePart,Dock.Left);rows.Children.Add(nameBorder);}
  if(actor.Privacy is {Visible:false}or{Available:false}){string? reason=actor.Privacy!.Reason;if(!string.IsNullOrWhiteSpace(reason))SystemMessage(rows,reason,reason.Contains("message",StringComparison.OrdinalIgnoreCase)?"reactions.messageSafety":"reactions.accountSafety");continue;}
  if(actor.DisplayNameAvailable is {} available)rows.Children.Add(new TextBlock{Text=$"Display name {(available ? "mutual" : "only here")}",Foreground=ThemePalette.Muted,Margin=new(0,0,0,5),TextWrapping=TextWrapping.Wrap});
 }
 }
}
async Task SetMessageReaction(ReactionSurface s,string key,bool selected)
{
 if(s.Busy||!ReactionCurrent(s))return;
 var previous=s.Values;
 s.Values=MessageReactionChoices.Select(choice=>{var existing=previous.FirstOrDefault(v=>v.Key==choice.Key);bool mine=selected&&choice.Key==key;
  return new MessageReaction(choice.Key,Math.Max(0,(existing?.Count??0)-(existing?.Mine==true?1:0)+(mine?1:0)),mine);}).ToList();
 s.Busy=true;RenderReactionSurface(s);
 try{using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(10));
  string path=s.Room is Guid roomId?$"api/rooms/{roomId}/messages/{s.Message}/reaction":$"api/history/{s.Message}/reaction";
  var summary=await s.Client.Post<MessageReactionSummary>(path,new MessageReactionChange(key,selected,s.Revision,s.ImageDiscussion,null),deadline.Token);
  if(!ReactionCurrent(s)||summary.MessageId!=s.Message||summary.MessageRevision!=s.Revision)return;
  s.Values=summary.Reactions;
  s.Feedback(selected?"Reaction added.":"Reaction removed.");
 }catch(Exception ex){if(ReactionCurrent(s)){s.Values=previous;s.Feedback("Could not update reaction. "+Friendly(ex));}}
 finally{s.Busy=false;if(ReactionCurrent(s))RenderReactionSurface(s);}
}
UIElement AdditionalModeratorAccountForm()
{
 var panel=new StackPanel{MaxWidth=440,HorizontalAlignment=HorizontalAlignment.Left};
 var username=new TextBox{MaxLength=32};var display=new TextBox{MaxLength=32};var email=new TextBox{MaxLength=254};
 var password=new PasswordBox{MaxLength=128};
 panel.Children.Add(AdminText("For an existing account owner who needs a separate moderator login. Use that account’s email. Only administrators can create this exception.",muted:false));
 panel.Children.Add(AdminText("Username",muted:false));panel.Children.Add(username);
 panel.Children.Add(AdminText("Display Name",muted:false));panel.Children.Add(display);
 panel.Children.Add(AdminText("Existing Account Email",muted:false));panel.Children.Add(email);
 panel.Children.Add(AdminText("Temporary Password",muted:false));panel.Children.Add(password);
 panel.Children.Add(AdminText("8–128 characters, including uppercase, lowercase, and a number. Give the password to the moderator privately. They complete age setup and agreements themselves, and use their username for password recovery.",muted:false));
 var status=AdminText("",muted:false);var create=new Button{Content="Create Moderator Account",HorizontalAlignment=HorizontalAlignment.Right};
 panel.Children.Add(status);panel.Children.Add(create);
 create.Click+=async(_,_)=>{
  var requestOwner=account;var client=api;
  if(!IsFeatureRequestOwner(requestOwner)||client is null)return;
  var request=new AdditionalModeratorAccountRequest(username.Text.Trim(),display.Text.Trim(),email.Text.Trim(),password.Password);
  create.IsEnabled=false;status.Text="Creating moderator account…";
  try
  {
   var result=await client.Post<AdditionalModeratorAccountResult>("api/admin/moderator-accounts",request);
   if(account?.UserId!=requestOwner.UserId||!ReferenceEquals(api,client))return;
   password.Clear();
   status.Text="Created "+result.Username+" as a moderator. No email was sent. Extra moderator accounts must be banned when access ends; they cannot become ordinary accounts.";
   await LoadAdminUsers(refresh:true);
  }catch(Exception ex){if(account?.UserId==requestOwner.UserId&&ReferenceEquals(api,client))status.Text=Friendly(ex);}
  finally{create.IsEnabled=true;}};
 var expander=new Expander{Header="Create Additional Moderator Account",Content=panel,Margin=new(0,10,0,10),ToolTip="Administrator-only exception to one account per email."};
 return expander;
}
bool NearbyPreviewAllowed=>account!=null&&contentPreferencesAccount==account.UserId&&activeContentPreferences!=null&&!contentPreferencesSaving;
void InitializeNearbyUI()
{
 var split=new Grid{Margin=new(20),MaxWidth=1100,HorizontalAlignment=HorizontalAlignment.Left};
 split.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
 split.ColumnDefinitions.Add(new(){Width=new(2,GridUnitType.Star)});
 var controls=new DockPanel{Margin=new(0,0,18,0)};
 var intro=new StackPanel();
 intro.Children.Add(ScreenHelp.Heading("Nearby Posts","Choose a city, neighborhood, or named area to read public posts within the selected distance. We never detect your location. Distances start at the selected place’s mapped center, not your home or neighborhood boundary. No street address is needed. Teenagers and adults may participate; age restrictions and reporting apply. Existing location chats remain available through Location Chats.",16));
 intro.Children.Add(ScreenHelp.Heading("City, Neighborhood, or Area","Neighborhood coverage varies by area. Try including the city or region if a neighborhood is not listed. Geographic data: GeoNames (CC BY 4.0), https://www.geonames.org/.",14));
 intro.Children.Add(nearbySearch);
 nearbySuggestions.PlacementTarget=nearbySearch;
 nearbySuggestions.Closed+=(_,_)=>CloseNearbySuggestions();
 nearbySuggestions.Child=new Border{Child=nearbyPlaces,CornerRadius=new(10),Background=ThemePalette.Brush("Surface"),BorderBrush=ThemePalette.Brush("Border"),BorderThickness=new(1),Padding=new(2)};
 nearbySearch.SizeChanged+=(_,_)=>{nearbySuggestions.Width=Math.Max(240,nearbySearch.ActualWidth);if(nearbySuggestions.IsOpen){double offset=nearbySuggestions.HorizontalOffset;nearbySuggestions.HorizontalOffset=offset+1;nearbySuggestions.HorizontalOffset=offset;}};
 nearbySearch.PreviewKeyDown+=async(_,e)=>{if(e.Key==Key.Down&&nearbyPlaces.Items.Count>0){e.Handled=true;nearbyPlaces.SelectedIndex=nearbyPlaces.SelectedIndex<0?0:Math.Min(nearbyPlaces.Items.Count-1,nearbyPlaces.SelectedIndex+1);nearbyPlaces.ScrollIntoView(nearbyPlaces.SelectedItem);}
  else if(e.Key==Key.PageDown&&nearbyPlaces.Items.Count>0){e.Handled=true;int item=Math.Max(1,(int)(nearbyPlaces.ActualHeight/Math.Max(1,nearbyPlaces.Items.Count==0?1:25)));nearbyPlaces.SelectedIndex=nearbyPlaces.SelectedIndex<0?0:Math.Min(nearbyPlaces.Items.Count-1,nearbyPlaces.SelectedIndex+item);nearbyPlaces.ScrollIntoView(nearbyPlaces.SelectedItem);}
  else if(e.Key==Key.PageUp&&nearbyPlaces.Items.Count>0){e.Handled=true;int item=Math.Max(1,(int)(nearbyPlaces.ActualHeight/Math.Max(1,nearbyPlaces.Items.Count==0?1:25)));nearbyPlaces.SelectedIndex=nearbyPlaces.SelectedIndex<0?0:Math.Max(0,nearbyPlaces.SelectedIndex-item);nearbyPlaces.ScrollIntoView(nearbyPlaces.SelectedItem);}};
 nearbyPlaces.PreviewMouseLeftButtonUp+=async(_,_)=>await SearchNearbyPlaces();
 nearbyPlaces.PreviewKeyDown+=async(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;await SearchNearbyPlaces();}
  if(e.Key==Key.Escape){e.Handled=true;nearbyPlaces.ItemsSource=null;nearbySuggestions.IsOpen=false;}};
 nearbySearch.LostKeyboardFocus+=async(_,_)=>{await Task.Delay(50);if(!nearbySearch.IsKeyboardFocusWithin&&!nearbyPlaces.IsKeyboardFocusWithin){CloseNearbySuggestions();IncludeCurrentSearchText();}};
 nearbyTab.Unloaded+=(_,_)=>{nearbySearchCancellation?.Cancel();nearbyRoomsCancellation?.Cancel();};
 Deactivated+=(_,_)=>CloseNearbySuggestions();
 AppView.SelectionChanged+=(_,e)=>{if(!ReferenceEquals(AppView.SelectedItem,nearbyTab))CloseNearbySuggestions();};
 nearbySearch.TextChanged+=async(_,_)=>{var selectedName=nearbySelected?.DisplayName;if(ReferenceEquals(nearbyPlaces.SelectedItem,nearbySelected)&&
  (nearbySearch.Text!=selectedName&&nearbySearch.Text!=(selectedName??String.Empty).Split(',')[0])){nearbySelected=null;nearbyOffset=null;nearbySelectedLabel.Text="Select a place to see public posts.";CloseNearbySuggestions();await LoadNearbyRooms();}await SearchNearbyPlaces(debounce:true);};
 intro.Children.Add(ScreenHelp.Heading("Pinned Location Chats","Open Location Chats to find existing chats. Right-click a chat, or press Shift+F10, to pin or unpin it.",14));
 DockPanel.SetDock(intro,Dock.Top);
 controls.Children.Add(intro);
 controls.Children.Add(new ScrollViewer{Content=nearbyPins,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
 split.Children.Add(controls);
 nearbyRadius.SelectionChanged+=async(_,_)=>{if(nearbySelected!=null&&nearbyRadius.SelectedValue is int value){nearbyRange=value;nearbyRangeMetric=nearbyMetric;nearbyOffset=null;await LoadNearbyRooms();}};
 var main=new DockPanel();Grid.SetColumn(main,1);
 var search=new StackPanel();search.Children.Add(nearbySelectedLabel);search.Children.Add(AdminText("Within",muted:false));
 var distance=new StackPanel{Orientation=Orientation.Horizontal};distance.Children.Add(nearbyRadius);distance.Children.Add(InitializeNearbyLocations());search.Children.Add(distance);
 var actions=new WrapPanel();
 nearbyCreate.Content="New Post";
 actions.Children.Add(nearbyCreate);
 var chats=RoomButton("Location Chats");actions.Children.Add(chats);
 search.Children.Add(actions);chats.Click+=async(_,_)=>await ShowLocationChats();
 nearbyCreate.Click+=async(_,_)=>await CreatePostForNearby();
 search.Children.Add(nearbyStatus);
 DockPanel.SetDock(search,Dock.Top);main.Children.Add(search);
 var posts=new DockPanel();
 DockPanel.SetDock(nearbyMore,Dock.Bottom);posts.Children.Add(nearbyMore);
 posts.Children.Add(new ScrollViewer{Content=nearbyRooms,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
 var contentHost=new ContentControl{HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Stretch};
 main.Children.Add(contentHost);split.Children.Add(main);
 nearbyMore.Click+=async(_,_)=>await LoadNearbyRooms();
 InitializePostFeeds(split,contentHost,posts);
 AppView.Items.Insert(Math.Min(4,AppView.Items.Count),nearbyTab);
 nearbyTab.IsVisibleChanged+=async(_,_)=>{if(AppView.SelectedItem==nearbyTab)await LoadNearbyPins();};
 nearbySelectedLabel.Text="Select a place to browse nearby posts.";
 InitializeDistanceUnits();
}
void ResetNearbyUI()
{
 ResetPostFeeds();
 nearbyGeneration++;ClearNearbyChatPreviews();nearbySearchCancellation?.Cancel();nearbyRoomsCancellation?.Cancel();nearbySearch.Clear();nearbySelected=null;nearbyRadius.SelectedValue=nearbyMetric?1:1;nearbyRange=1;nearbyRangeMetric=nearbyMetric;
 nearbyOffset=null;CloseNearbySuggestions();nearbyPlaces.Items.Clear();nearbyRooms.Children.Clear();nearbyPins.Children.Clear();nearbyStatus.Text = "";nearbyCreate.IsEnabled=false;nearbyMore.Visibility=Visibility.Collapsed;nearbySelectedLabel.Text="Select a place to browse public chats.";nearbyPinsLoading=false;ResetNearbyLocations();
}
static (string Place,string Region)? NearbyDisplayParts(string value)
{
 string[] parts=value.Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries);
 return parts.Length switch{
  >=3 when parts[1].Length==2=>(parts[0],parts[1]+", "+parts[2]),
  >=3=>(parts[0],parts[2]),
  2=>(parts[0],parts[1]),
  _=>null};
}
async Task SearchNearbyPlaces(bool debounce=false)
{
 // Clearing the text always reveals saved suggestions, even where the API
 // deliberately returns no place for an empty query.
 if(nearbySearch.Text.Trim().Length<2&&!debounce)await OpenSavedNearbyPlaces();
 var query=nearbySearch.Text.Trim();if(query.Length<2){CloseNearbySuggestions();nearbySearchCancellation?.Cancel();return;}if(ReferenceEquals(nearbyPlaces.SelectedItem,nearbySelected)&&query==nearbySelected?.DisplayName)return;
 var cancellation=new CancellationTokenSource();var previous=nearbySearchCancellation;
 previous?.Cancel();previous?.Dispose();nearbySearchCancellation=cancellation;
 const int searchLimit=20;
 try
 {
  if(debounce)await Task.Delay(200,cancellation.Token);
  var result=await api!.Get<NearbyPlaceList>($"api/chat-locations/search?query={Uri.EscapeDataString(query)}&limit={searchLimit}",cancellation.Token);
  if(!cancellation.IsCancellationRequested)
  {
   CloseNearbySuggestions();
   // The search is async and may arrive after the user has typed again.
   if(nearbySearch.Text.Trim()!=query)return;
   if(nearbySuggestions.Width>20){double offset=nearbySuggestions.HorizontalOffset;nearbySuggestions.HorizontalOffset=offset+1;nearbySuggestions.HorizontalOffset=offset;}
   // Nearby pairs may precede a country or region. Surface the meaningful
   // place and keep the broader context beside it.
   nearbyPlaces.ItemsSource=result.Places.Select(place=>(
    Compact:place.DisplayName,Place:NearbyDisplayParts(place.DisplayName)?.Place??place.DisplayName,
    Region:NearbyDisplayParts(place.DisplayName)?.Region??"",Source:place)).ToList();
   nearbySuggestions.IsOpen=result.Places.Count>0;
   }
 }catch(OperationCanceledException){}
 catch(Exception ex)
 {
  CloseNearbySuggestions();
  nearbySelected=null;nearbySelectedLabel.Text="Select a place to browse nearby posts.";
  nearbyStatus.Text=PluralTerms.GeneralizeText("Couldn’t find that place. Try the city or region name.\n\n"+Friendly(ex));
  nearbyPlaces.Items.Clear();nearbyMore.Visibility=Visibility.Collapsed;nearbyOffset=null;
 }
}
void CloseNearbySuggestions(){nearbySearchCancellation?.Cancel();nearbySuggestions.IsOpen=false;}
}
