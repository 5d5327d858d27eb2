/*
 * Builds the Nearby Posts tab of the main window, along with the reaction strip that message views
 * share and an admin form for extra moderator accounts. Typing in the search box runs a debounced
 * place search, and choosing a suggestion sets nearbySelected and calls RefreshNearbyContent; the
 * radius and unit choices feed the same refresh. Async handlers capture the client, the account or
 * their own cancellation source before awaiting, and afterwards they drop results when these have
 * changed. Counters such as nearbyGeneration, nearbyLocationVersion, nearbyPreviewEpoch and
 * distanceUnitSaveGeneration are raised on resets and saves so that later checks can tell old work
 * from new.
 */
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
/// <summary>
/// The "disagree" key gets a drawn icon: a circle holding two short vertical strokes and one
/// horizontal stroke, set between angle quotes. Every other key just shows its symbol as 13pt text.
/// </summary>
static FrameworkElement ReactionIcon(string key, string symbol) => key == "disagree"
    ? new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
        Children = { new TextBlock { Text = "‹", FontSize = 13, VerticalAlignment = VerticalAlignment.Center },
        new Grid { Width = 14, Height = 14, Children = { new System.Windows.Shapes.Ellipse { Stroke = ThemePalette.Brush("Text"), StrokeThickness = 1 },
        new System.Windows.Shapes.Path { Data = Geometry.Parse("M4,5 L4,6 M10,5 L10,6 M4,10 L10,10"), Stroke = ThemePalette.Brush("Text"), StrokeThickness = 1 } } },
        new TextBlock { Text = "›", FontSize = 13, VerticalAlignment = VerticalAlignment.Center } } }
    : new TextBlock { Text = symbol, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
/// <summary>
/// Rebuilds the buttons of one reaction surface, or empties the panel when the surface is no longer
/// current. The signature joins each value's key, count and mine flag, then adds the busy flag; for
/// example, values a:2 (mine) and b:1 while idle give "a:2:True|b:1:False/False". When the
/// signature matches and the panel already has children, the rebuild is skipped.
/// </summary>
void RenderReactionSurface(ReactionSurface s){if(!ReactionCurrent(s)){s.Panel.Children.Clear();return;}
 var signature=string.Join("|",s.Values.Select(v=>$"{v.Key}:{v.Count}:{v.Mine}"))+"/"+s.Busy;
 if(s.Signature==signature&&s.Panel.Children.Count>0)return;
 s.Signature=signature;s.Panel.Children.Clear();
 // The leading button is disabled while a change is in flight, because s.Busy is part of the
 // signature and causes a redraw.
 var initial=new Button{Content="☺＋",FontSize=12,Padding=new(4,0,4,0),Margin=new(0,0,4,0),MinHeight=22,IsEnabled=!s.Busy,ToolTip="React To Message",Background=ThemePalette.Brush("Surface")};
 AutomationProperties.SetName(initial,"React To Message");s.Panel.Children.Add(initial);
 // The menu is built again on every click, so each item's checked state reflects s.Values at the
 // moment of the click.
 initial.Click+=(_,_)=>{if(!ReactionCurrent(s))return;
  ContextMenu m=new(){PlacementTarget=initial};
  foreach(var(k,sy,lb)in MessageReactionChoices){bool on=s.Values.Any(v=>v.Key==k&&v.Mine);
   var header=new StackPanel{Orientation=Orientation.Horizontal};header.Children.Add(ReactionIcon(k,sy));header.Children.Add(new TextBlock{Text=$" ({lb})",Margin=new(5,0,0,0)});
   var it=new MenuItem{Header=header,IsCheckable=true,IsChecked=on,ToolTip=(on?"Remove ":"React ")+"("+lb+")"};
   AutomationProperties.SetName(it,$"({lb}){(on?" · Selected":"")}");
   // Passing !on toggles the reaction: an unchecked choice adds it and a checked choice removes
   // it.
   it.Click+=async(_,_)=>await SetMessageReaction(s,k,!on);m.Items.Add(it);}
  initial.ContextMenu=m;m.IsOpen=true;};
 // Chips follow the order of MessageReactionChoices, not the order of s.Values, and a choice gets
 // a chip only when its count is above zero.
 foreach(var(k,_,_)in MessageReactionChoices){var v=s.Values.FirstOrDefault(v=>v.Key==k);if(v is null||v.Count<=0)continue;
  var content=new StackPanel{Orientation=Orientation.Horizontal};content.Children.Add(ReactionIcon(k,MessageReactionChoices.First(x=>x.Kind==k).Emoji));content.Children.Add(new TextBlock{Text=" "+v.Count,FontSize=11,VerticalAlignment=VerticalAlignment.Center});
   // The user's own reaction is highlighted with the Notice brush, and the tooltip text tells
   // whether clicking removes it or adds it.
   var chip=new Button{Content=content,FontSize=11,MinHeight=22,Padding=new(4,0,4,0),Margin=new(0,0,4,0),Background=ThemePalette.Brush(v.Mine?"Notice":"Surface"),IsEnabled=!s.Busy,
    ToolTip=$"({MessageReactionChoices.First(x=>x.Kind==k).Name}) · {v.Count}{(v.Mine?" · You reacted; click to remove":" · Click to react")}"};
  AutomationProperties.SetName(chip,$"({MessageReactionChoices.First(x=>x.Kind==k).Name}) · {v.Count}{(v.Mine?" · Selected":"")}");
  // AttachReactionActors replaces the string tooltip set just above with a ToolTip object whose
  // events are handled by ReactionActorsTooltip.
  chip.Click+=async(_,_)=>await SetMessageReaction(s,k,!v.Mine);AttachReactionActors(s,chip,k,MessageReactionChoices.First(x=>x.Kind==k).Name);s.Panel.Children.Add(chip);}
}
/// <summary>
/// Returns true only when the panel's window is active, visible and not minimized,
/// ReactionSurfaceVisible accepts the surface, and the panel has a nonzero laid-out width and
/// height.
/// </summary>
bool ReactionHasAttention(ReactionSurface state)
{
 var window=Window.GetWindow(state.Panel);
 return window!=null&&window.IsActive&&window.IsVisible&&window.WindowState!=WindowState.Minimized
  && ReactionSurfaceVisible(state)&&state.Panel.ActualWidth>0&&state.Panel.ActualHeight>0;
}
/// <summary>
/// Tells the server which attention ids the user has seen. Nothing is sent while an earlier report
/// is running, when the list is null, or when the surface is not in view.
/// </summary>
async Task AcknowledgeVisibleReactions(ReactionSurface state,List<Guid>? attentionIds)
{
 if(state.SeenBusy||attentionIds==null||!ReactionHasAttention(state))return;
 // Ids already acknowledged are filtered out and duplicates are removed. Nothing is sent if no id
 // remains or if no reaction has a positive count.
 var ids=attentionIds.Where(id=>!state.SeenAttention.Contains(id)).Distinct().ToList();
 if(ids.Count==0||!state.Values.Any(value=>value.Count>0))return;
 // SeenBusy stops overlapping reports and is cleared in finally, even after an early return or a
 // failure.
 state.SeenBusy=true;
 // The surface must still be in view after the 750 ms pause, so a surface that only flashed past
 // is not counted as seen.
 try{await Task.Delay(750);if(!ReactionHasAttention(state))return;
  using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(8));
  // Room messages and history messages post to different endpoints; the same split appears in
  // SetMessageReaction.
  string path=state.Room is Guid roomId?$"api/rooms/{roomId}/messages/{state.Message}/reactions/seen":$"api/history/{state.Message}/reactions/seen";
  // The call has an 8 second deadline. Every exception is swallowed, so unrecorded ids stay out of
  // SeenAttention and can be sent again on a later call.
  await state.Client.Post(path,new MessageReactionsSeen(state.Revision,ids),deadline.Token);
  // Ids are recorded only if the surface is still current after the await.
  if(ReactionCurrent(state))state.SeenAttention.UnionWith(ids);
 }catch{}finally{state.SeenBusy=false;}
}
/// <summary>
/// Gives the chip a ToolTip object placed above it that stays open, and lets a
/// ReactionActorsTooltip instance fill the rows when it opens. The show duration is raised to 60
/// seconds.
/// </summary>
void AttachReactionActors(ReactionSurface state,Button chip,string key,string label)
{
 var rows=new StackPanel{MinWidth=160,MaxWidth=280};
 var tip=new ToolTip{Content=rows,StaysOpen=true,MaxWidth=310,Placement=PlacementMode.Top,PlacementTarget=chip,VerticalOffset=-8};
 chip.ToolTip=tip;
 ToolTipService.SetShowDuration(chip,60_000);
 var tooltip=new ReactionActorsTooltip{state=state,tip=tip,rows=rows,label=label,key=key};
 tip.Opened+=tooltip.Opened;
 tip.Closed+=tooltip.Closed;
 // Unloaded is hooked as well, so the handler also runs when the chip leaves the visual tree.
 chip.Unloaded+=tooltip.Unloaded;
}
/// <summary>
/// Updates the reaction optimistically, sends the change, then replaces the values with the
/// server's summary. A call that arrives while busy or after the surface changed is ignored.
/// </summary>
async Task SetMessageReaction(ReactionSurface s,string key,bool selected)
{
 if(s.Busy||!ReactionCurrent(s))return;
 var previous=s.Values;
 // Builds a new value for every choice. The user's previous reaction is taken off its count and
 // one is added to the chosen key, so at most one key is mine. Example: a:3 (mine) and b:1, then
 // select b, gives a:2 and b:2 (mine). Deselecting a instead gives a:2 and b:1, with none mine.
 // Math.Max keeps counts from going below zero.
 s.Values=MessageReactionChoices.Select(choice=>{var existing=previous.FirstOrDefault(v=>v.Key==choice.Kind);bool mine=selected&&choice.Kind==key;
  return new MessageReaction(choice.Kind,Math.Max(0,(existing?.Count??0)-(existing?.Mine==true?1:0)+(mine?1:0)),mine);}).ToList();
 // Busy is set before the render, so the redrawn buttons are disabled until the request finishes.
 s.Busy=true;RenderReactionSurface(s);
 // The request has a 10 second deadline. On any failure of a current surface, the earlier values
 // come back and the feedback carries a friendly message. The finally block always clears Busy and
 // redraws if the surface is current.
 try{using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(10));
  string path=s.Room is Guid roomId?$"api/rooms/{roomId}/messages/{s.Message}/reaction":$"api/history/{s.Message}/reaction";
  var summary=await s.Client.Post<MessageReactionSummary>(path,new MessageReactionChange(key,selected,s.Revision,s.ImageDiscussion,null),deadline.Token);
  // A summary is applied only if the surface is still current and the summary matches this message
  // id and revision.
  if(!ReactionCurrent(s)||summary.MessageId!=s.Message||summary.MessageRevision!=s.Revision)return;
  s.Values=summary.Reactions;
  s.Feedback(selected?"Reaction added.":"Reaction removed.");
 }catch(Exception ex){if(ReactionCurrent(s)){s.Values=previous;s.Feedback("Could not update reaction. "+Friendly(ex));}}
 finally{s.Busy=false;if(ReactionCurrent(s))RenderReactionSurface(s);}
}
/// <summary>
/// Returns a collapsed Expander with a form that lets an administrator create a separate moderator
/// login tied to the email of an existing account.
/// </summary>
UIElement AdditionalModeratorAccountForm()
{
 var panel=new StackPanel{MaxWidth=440,HorizontalAlignment=HorizontalAlignment.Left};
 // These MaxLength values cap input on the client only: 32 for names, 254 for the email and 128
 // for the password.
 var username=new TextBox{MaxLength=32};var display=new TextBox{MaxLength=32};var email=new TextBox{MaxLength=254};
 var password=new PasswordBox{MaxLength=128};
 panel.Children.Add(AdminText("For an existing account owner who needs a separate moderator login. Use that account’s email. Only administrators can create this exception."));
 panel.Children.Add(AdminText("Username"));panel.Children.Add(username);
 panel.Children.Add(AdminText("Display Name"));panel.Children.Add(display);
 panel.Children.Add(AdminText("Existing Account Email"));panel.Children.Add(email);
 panel.Children.Add(AdminText("Temporary Password"));panel.Children.Add(password);
 panel.Children.Add(AdminText("8–128 characters, including uppercase, lowercase, and a number. Give the password to the moderator privately. They complete age setup and agreements themselves, and use their username for password recovery."));
 var status=AdminText("");var create=new Button{Content="Create Moderator Account",HorizontalAlignment=HorizontalAlignment.Right};
 panel.Children.Add(status);panel.Children.Add(create);
 create.Click+=async(_,_)=>{
  // The account and client are captured before the await, so a reply that comes back after
  // sign-out or a client swap is dropped.
  var requestOwner=account;var client=api;
  // Does nothing unless IsFeatureRequestOwner accepts the captured account and a client exists.
  if(!IsFeatureRequestOwner(requestOwner)||client is null)return;
  // The text fields are trimmed, but the password is sent exactly as typed.
  var request=new AdditionalModeratorAccountRequest(username.Text.Trim(),display.Text.Trim(),email.Text.Trim(),password.Password);
  create.IsEnabled=false;status.Text="Creating moderator account…";
  try
  {
   var result=await client.Post<AdditionalModeratorAccountResult>("api/admin/moderator-accounts",request);
   if(account?.UserId!=requestOwner.UserId||!ReferenceEquals(api,client))return;
   // The password box is cleared only after success, so a failed attempt keeps it for a retry. The
   // button is re-enabled in finally either way.
   password.Clear();
   status.Text="Created "+result.Username+" as a moderator. No email was sent. Extra moderator accounts must be banned when access ends; they cannot become ordinary accounts.";
   // Reloads the admin user list so the new account appears.
   await LoadAdminUsers(true);
  }catch(Exception ex){if(account?.UserId==requestOwner.UserId&&ReferenceEquals(api,client))status.Text=Friendly(ex);}
  finally{create.IsEnabled=true;}};
 var expander=new Expander{Header="Create Additional Moderator Account",Content=panel,Margin=new(0,10,0,10),ToolTip="Administrator-only exception to one account per email."};
 return expander;
}
/// <summary>
/// Previews are allowed only when an account is signed in, its content preferences are loaded for
/// that same user, and no preference save is running.
/// </summary>
bool NearbyPreviewAllowed=>account!=null&&contentPreferencesAccount==account.UserId&&activeContentPreferences!=null&&!contentPreferencesSaving;
/// <summary>
/// Lays out a two-column grid in a 1:2 width ratio. The left column holds the search box and the
/// pinned chats. The right column holds the selected place, radius, actions and post list.
/// </summary>
void InitializeNearbyUI()
{
 var split=new Grid{Margin=new(20),MaxWidth=1100,HorizontalAlignment=HorizontalAlignment.Left};
 split.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
 split.ColumnDefinitions.Add(new(){Width=new(2,GridUnitType.Star)});
 var controls=new DockPanel{Margin=new(0,0,18,0)};
 var intro=new StackPanel();
 var handlers=new NearbyTabHandlers{window=this};
 intro.Children.Add(ScreenHelp.Heading("Nearby Posts","Choose a city, neighborhood, or named area to read public posts within the selected distance. We never detect your location. Distances start at the selected place’s mapped center, not your home or neighborhood boundary. No street address is needed. Teenagers and adults may participate; age restrictions and reporting apply. Existing location chats remain available through Location Chats.",16));
 intro.Children.Add(ScreenHelp.Heading("City, Neighborhood, or Area","Neighborhood coverage varies by area. Try including the city or region if a neighborhood is not listed. Geographic data: GeoNames (CC BY 4.0), https://www.geonames.org/.",14));
 intro.Children.Add(nearbySearch);
 // The suggestion popup hangs from the search box and draws the nearbyPlaces list inside a
 // bordered surface.
 nearbySuggestions.PlacementTarget=nearbySearch;
 nearbySuggestions.Closed+=(_,_)=>CloseNearbySuggestions();
 nearbySuggestions.Child=new Border{Child=nearbyPlaces,CornerRadius=new(10),Background=ThemePalette.Brush("Surface"),BorderBrush=ThemePalette.Brush("Border"),BorderThickness=new(1),Padding=new(2)};
 // The popup width follows the search box, with a minimum of 240. Moving HorizontalOffset by one
 // and back makes an open popup work out its position again after the box resizes.
 nearbySearch.SizeChanged+=(_,_)=>{nearbySuggestions.Width=Math.Max(240,nearbySearch.ActualWidth);if(nearbySuggestions.IsOpen){double offset=nearbySuggestions.HorizontalOffset;nearbySuggestions.HorizontalOffset=offset+1;nearbySuggestions.HorizontalOffset=offset;}};
 // Down moves from the search box into the list: to the first item if none is selected, otherwise
 // to the next, stopping at the last. PageDown and PageUp move by the list height divided by 25,
 // at least one item; a 200 px list steps 8 items.
 nearbySearch.PreviewKeyDown+=async(_,e)=>{if(e.Key==Key.Down&&nearbyPlaces.Items.Count>0){e.Handled=true;nearbyPlaces.SelectedIndex=nearbyPlaces.SelectedIndex<0?0:Math.Min(nearbyPlaces.Items.Count-1,nearbyPlaces.SelectedIndex+1);nearbyPlaces.ScrollIntoView(nearbyPlaces.SelectedItem);}
  else if(e.Key==Key.PageDown&&nearbyPlaces.Items.Count>0){e.Handled=true;int item=Math.Max(1,(int)(nearbyPlaces.ActualHeight/Math.Max(1,nearbyPlaces.Items.Count==0?1:25)));nearbyPlaces.SelectedIndex=nearbyPlaces.SelectedIndex<0?0:Math.Min(nearbyPlaces.Items.Count-1,nearbyPlaces.SelectedIndex+item);nearbyPlaces.ScrollIntoView(nearbyPlaces.SelectedItem);}
  else if(e.Key==Key.PageUp&&nearbyPlaces.Items.Count>0){e.Handled=true;int item=Math.Max(1,(int)(nearbyPlaces.ActualHeight/Math.Max(1,nearbyPlaces.Items.Count==0?1:25)));nearbyPlaces.SelectedIndex=nearbyPlaces.SelectedIndex<0?0:Math.Max(0,nearbyPlaces.SelectedIndex-item);nearbyPlaces.ScrollIntoView(nearbyPlaces.SelectedItem);}};
 // Mouse selection in the list goes to handlers.PlacesMouseUp.
 nearbyPlaces.PreviewMouseLeftButtonUp+=handlers.PlacesMouseUp;
 // Enter opens the highlighted place, or runs the search again if none is highlighted. Escape
 // empties the list and closes the popup.
 nearbyPlaces.PreviewKeyDown+=async(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;if(nearbyPlaces.SelectedItem is ListBoxItem{Tag:ChatPlace place})await SelectNearbyPlace(place);else await SearchNearbyPlaces();}
  if(e.Key==Key.Escape){e.Handled=true;nearbyPlaces.ItemsSource=null;nearbySuggestions.IsOpen=false;}};
 nearbySearch.LostKeyboardFocus+=handlers.SearchFocusLost;
 nearbySearch.KeyDown+=handlers.SearchKeyDown;
 // Unloading the tab cancels any pending place search and room load.
 nearbyTab.Unloaded+=(_,_)=>{nearbySearchCancellation?.Cancel();nearbyRoomsCancellation?.Cancel();};
 Deactivated+=handlers.WindowDeactivated;
 AppView.SelectionChanged+=handlers.TabSelectionChanged;
 // If the list's highlighted place is the selected place and the text no longer equals its full
 // label or the part before the first comma, the selection is dropped and the content is
 // refreshed. Every text change then runs a debounced search.
 nearbySearch.TextChanged+=async(_,_)=>{var selectedName=nearbySelected?.Label;if(nearbyPlaces.SelectedItem is ListBoxItem{Tag:ChatPlace chosen}&&ReferenceEquals(chosen,nearbySelected)&&
  (nearbySearch.Text!=selectedName&&nearbySearch.Text!=(selectedName??String.Empty).Split(',')[0])){nearbySelected=null;nearbyOffset=null;nearbySelectedLabel.Text="Select a place to see public posts.";CloseNearbySuggestions();await RefreshNearbyContent(true);}await SearchNearbyPlaces(debounce:true);};
 intro.Children.Add(ScreenHelp.Heading("Pinned Location Chats","Open Location Chats to find existing chats. Right-click a chat, or press Shift+F10, to pin or unpin it.",14));
 DockPanel.SetDock(intro,Dock.Top);
 controls.Children.Add(intro);
 controls.Children.Add(new ScrollViewer{Content=nearbyPins,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
 split.Children.Add(controls);
 // A radius change refreshes content only when a place is selected. It stores the unit with the
 // range and resets paging.
 nearbyRadius.SelectionChanged+=async(_,_)=>{if(nearbySelected!=null&&nearbyRadius.SelectedValue is int value){nearbyRange=value;nearbyRangeMetric=nearbyMetric;nearbyOffset=null;await RefreshNearbyContent(true);}};
 var main=new DockPanel();Grid.SetColumn(main,1);
 var search=new StackPanel();search.Children.Add(nearbySelectedLabel);search.Children.Add(AdminText("Within"));
 var distance=new StackPanel{Orientation=Orientation.Horizontal};distance.Children.Add(nearbyRadius);distance.Children.Add(InitializeNearbyLocations());search.Children.Add(distance);
 var actions=new WrapPanel();
 nearbyCreate.Content="New Post";
 actions.Children.Add(nearbyCreate);
 // The chats button is kept on handlers so that ChatsToggled can work with it.
 var chats=RoomButton("Location Chats");actions.Children.Add(chats);handlers.chats=chats;
 search.Children.Add(actions);chats.Click+=handlers.ChatsToggled;
 nearbyCreate.Click+=handlers.ComposeClicked;
 search.Children.Add(nearbyStatus);
 DockPanel.SetDock(search,Dock.Top);main.Children.Add(search);
 var posts=new DockPanel();
 DockPanel.SetDock(nearbyMore,Dock.Bottom);posts.Children.Add(nearbyMore);
 posts.Children.Add(new ScrollViewer{Content=nearbyRooms,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
 var contentHost=new ContentControl{HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Stretch};
 main.Children.Add(contentHost);split.Children.Add(main);
 nearbyMore.Click+=handlers.RoomsRefreshClicked;
 InitializePostFeeds(split,contentHost,posts);
 // The tab goes in at index 4, or at the end when the tab control holds fewer than four items.
 AppView.Items.Insert(Math.Min(4,AppView.Items.Count),nearbyTab);
 nearbyTab.IsVisibleChanged+=handlers.TabVisibilityChanged;
 nearbySelectedLabel.Text="Select a place to browse nearby posts.";
 InitializeDistanceUnits();
 preferredDistanceUnit.SelectionChanged+=handlers.DistanceUnitChanged;
}
/// <summary>
/// Returns the tab to its empty state. The generation is raised and pending loads are cancelled
/// before anything is cleared.
/// </summary>
void ResetNearbyUI()
{
 ResetPostFeeds();
 // The radius and the stored range go back to 1, and the range unit follows the current unit
 // setting.
 nearbyGeneration++;ClearNearbyChatPreviews();nearbySearchCancellation?.Cancel();nearbyRoomsCancellation?.Cancel();nearbySearch.Clear();nearbySelected=null;nearbyRadius.SelectedValue=nearbyMetric?1:1;nearbyRange=1;nearbyRangeMetric=nearbyMetric;
 nearbyOffset=null;CloseNearbySuggestions();nearbyPlaces.ItemsSource=null;nearbyRooms.Children.Clear();nearbyPins.Children.Clear();nearbyStatus.Text = "";nearbyCreate.IsEnabled=false;nearbyMore.Visibility=Visibility.Collapsed;nearbySelectedLabel.Text="Select a place to browse public chats.";nearbyPinsLoading=false;ResetNearbyLocations();
}
/// <summary>
/// Splits a comma-separated label into a place and a wider region. "A, BC, D" gives ("A", "BC, D")
/// because the second part has two letters. "A, Town, D" gives ("A", "D"), "A, D" gives ("A", "D"),
/// and a single part gives null. Empty parts are removed after trimming.
/// </summary>
static (string Place,string Region)? NearbyDisplayParts(string value)
{
 string[] parts=value.Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries);
 return parts.Length switch{
  >=3 when parts[1].Length==2=>(parts[0],parts[1]+", "+parts[2]),
  >=3=>(parts[0],parts[2]),
  2=>(parts[0],parts[1]),
  _=>null};
}
/// <summary>
/// Fills the suggestion list with places matching the search text.
/// </summary>
async Task SearchNearbyPlaces(bool debounce=false)
{
 // Clearing the text always reveals saved suggestions, even where the API
 // deliberately returns no place for an empty query.
 if(nearbySearch.Text.Trim().Length<2&&!debounce){await OpenSavedNearbyPlaces();return;}
 // Typed text shorter than two characters closes the suggestions and cancels any search. Text that
 // still equals the highlighted, selected place's label does not search again.
 var query=nearbySearch.Text.Trim();if(query.Length<2){CloseNearbySuggestions();nearbySearchCancellation?.Cancel();return;}if(nearbyPlaces.SelectedItem is ListBoxItem{Tag:ChatPlace chosen}&&ReferenceEquals(chosen,nearbySelected)&&query==nearbySelected?.Label)return;
 // Each search cancels and replaces the one before it, so only the newest can fill the list.
 var cancellation=new CancellationTokenSource();var previous=nearbySearchCancellation;
 previous?.Cancel();previous?.Dispose();nearbySearchCancellation=cancellation;
 const int searchLimit=20;
 try
 {
  // A 200 ms debounce: a newer keystroke cancels this token during the delay, and the
  // OperationCanceledException that follows is swallowed.
  if(debounce)await Task.Delay(200,cancellation.Token);
  var result=await api!.Get<PlaceSearchResult>($"api/chat-locations/search?query={Uri.EscapeDataString(query)}&limit={searchLimit}",cancellation.Token);
  if(!cancellation.IsCancellationRequested)
  {
   CloseNearbySuggestions();
   // The search is async and may arrive after the user has typed again.
   if(nearbySearch.Text.Trim()!=query)return;
   // Moves the offset by one and back so the reopened popup lines up with the search box again.
   if(nearbySuggestions.Width>20){double offset=nearbySuggestions.HorizontalOffset;nearbySuggestions.HorizontalOffset=offset+1;nearbySuggestions.HorizontalOffset=offset;}
   // Nearby pairs may precede a country or region. Surface the meaningful
   // place and keep the broader context beside it.
   nearbyPlaces.ItemsSource=result.Places.Select(place=>(
    Compact:place.Label,Place:NearbyDisplayParts(place.Label)?.Place??place.Label,
    Region:NearbyDisplayParts(place.Label)?.Region??"",Source:place)).Select(item=>new ListBoxItem{Tag=item.Source,ToolTip=item.Compact,
    Content=new TextBlock{Text=item.Region.Length==0?item.Place:item.Place+" · "+item.Region,TextTrimming=TextTrimming.CharacterEllipsis}}).ToList();
   // The popup opens only when there is at least one result.
   nearbySuggestions.IsOpen=result.Places.Count>0;
   }
 }catch(OperationCanceledException){}
 catch(Exception ex)
 {
  // A failed search clears the selection, paging and list, and shows a hint along with the
  // friendly error.
  CloseNearbySuggestions();
  nearbySelected=null;nearbySelectedLabel.Text="Select a place to browse nearby posts.";
  nearbyStatus.Text="Couldn’t find that place. Try the city or region name.\n\n"+Friendly(ex);
  nearbyPlaces.ItemsSource=null;nearbyMore.Visibility=Visibility.Collapsed;nearbyOffset=null;
 }
}
/// <summary>
/// Shows the user's saved place as the only suggestion. This takes two requests: one for the saved
/// id and one for the full place. Nothing is shown when no place is saved.
/// </summary>
async Task OpenSavedNearbyPlaces()
{
 var client=api;var user=account?.UserId;if(client==null||user==null)return;
 var cancellation=new CancellationTokenSource();var previous=nearbySearchCancellation;
 previous?.Cancel();previous?.Dispose();nearbySearchCancellation=cancellation;
 try
 {
  var saved=await client.Get<SavedChatPlace>("api/chat-locations/saved",cancellation.Token);
  if(saved.PlaceId is not Guid id)return;
  var place=await client.Get<ChatPlace>($"api/chat-locations/{id}",cancellation.Token);
  // The result is dropped if this load was cancelled, the client or user changed, or the user has
  // typed two or more characters in the meantime.
  if(cancellation.IsCancellationRequested||!ReferenceEquals(api,client)||account?.UserId!=user||nearbySearch.Text.Trim().Length>=2)return;
  nearbyPlaces.ItemsSource=new[]{new ListBoxItem{Tag=place,ToolTip=place.Label,Content=new TextBlock{Text="Saved · "+place.Label,TextTrimming=TextTrimming.CharacterEllipsis}}};
  nearbySuggestions.IsOpen=true;
 }
 catch(OperationCanceledException){}
 catch(Exception){if(!cancellation.IsCancellationRequested)nearbySuggestions.IsOpen=false;}
}
/// <summary>
/// Cancelling here means a search still in flight cannot reopen the popup it closed.
/// </summary>
void CloseNearbySuggestions(){nearbySearchCancellation?.Cancel();nearbySuggestions.IsOpen=false;}
/// <summary>
/// nearbyFillingSuggestion is raised only while the text box is filled with the label, and finally
/// lowers it again.
/// </summary>
async Task SelectNearbyPlace(ChatPlace place)
{
 nearbyFillingSuggestion=true;
 try{nearbySelected=place;nearbySearch.Text=place.Label;nearbySearch.CaretIndex=nearbySearch.Text.Length;}
 finally{nearbyFillingSuggestion=false;}
 // The in-range list belonged to the old place, so it is reset before the content refresh.
 CloseNearbySuggestions();ResetNearbyLocations();
 nearbySelectedLabel.Text=place.Label;nearbyCreate.IsEnabled=true;nearbyOffset=null;
 await RefreshNearbyContent(true);
}
/// <summary>
/// Builds the distance query parameter; for example, (5, true) gives "kilometers=5".
/// </summary>
static string DistanceQuery(int range,bool metric)=>metric?$"kilometers={range}":$"miles={range}";
/// <summary>
/// The input is always in miles. Metric mode multiplies by NearbyDistances.KilometersPerMile. The
/// format keeps at most one decimal, so 3.0 miles gives "3 mi" and 2.5 gives "2.5 mi".
/// </summary>
static string DistanceLabel(double miles,bool metric)=>metric?$"{miles*NearbyDistances.KilometersPerMile:0.#} km":$"{miles:0.#} mi";
static bool RegionalMetricDefault()
{
 // Uses the current region's metric flag, and falls back to miles when the region cannot be read.
 try{return System.Globalization.RegionInfo.CurrentRegion.IsMetric;}catch(ArgumentException){return false;}
}
/// <summary>
/// Rebuilds the radius choices for the current unit. It keeps the same position rather than the
/// same number, falling back to the first entry when that position no longer exists.
/// </summary>
void FillNearbyRadius()
{
 int previous=nearbyRadius.SelectedIndex;
 // With SelectedValuePath set to "Tag", SelectedValue returns the int option that the handlers
 // check for.
 nearbyRadius.SelectedValuePath="Tag";nearbyRadius.Items.Clear();
 foreach(var option in nearbyMetric?NearbyDistances.KilometerOptions:NearbyDistances.Options)
  nearbyRadius.Items.Add(new ComboBoxItem{Content=nearbyMetric?$"{option} km":option==1?"1 mile":$"{option} miles",Tag=option});
 nearbyRadius.SelectedIndex=previous>=0&&previous<nearbyRadius.Items.Count?previous:0;
}
/// <summary>
/// Adds the unit picker as a setup tab. distanceUnitLoading stops the initial selection from
/// triggering a save.
/// </summary>
void InitializeDistanceUnits()
{
 preferredDistanceUnit.Items.Add(new ComboBoxItem{Content="Miles",Tag="mi"});
 preferredDistanceUnit.Items.Add(new ComboBoxItem{Content="Kilometers",Tag="km"});
 AutomationProperties.SetName(preferredDistanceUnit,"Distance units");
 distanceUnitLoading=true;
 try{preferredDistanceUnit.SelectedValue=nearbyMetric?"km":"mi";FillNearbyRadius();}
 finally{distanceUnitLoading=false;}
 // A user change sets the unit flag, rebuilds the radius choices and saves the preference.
 preferredDistanceUnit.SelectionChanged+=async(_,_)=>{if(distanceUnitLoading||preferredDistanceUnit.SelectedValue is not string unit)return;nearbyMetric=unit=="km";FillNearbyRadius();await SaveDistanceUnit();};
 distanceUnitRetry.Click+=async(_,_)=>await SaveDistanceUnit();
 var section=new StackPanel{Margin=new(20)};
 section.Children.Add(ScreenHelp.Heading("Distance Units","Choose how nearby distances are shown and searched. This choice is kept on this PC.",16));
 section.Children.Add(preferredDistanceUnit);section.Children.Add(distanceUnitStatus);section.Children.Add(distanceUnitRetry);
 SetupCategories.Items.Add(new TabItem{Header="Distance Units",Content=section});
}
/// <summary>
/// Applies the stored unit, or the regional default, without saving. Raising the generation makes
/// the status handling of any pending save ignore its result.
/// </summary>
void LoadDistanceUnits()
{
 distanceUnitSaveGeneration++;
 distanceUnitLoading=true;
 try
 {
  nearbyMetric=local?.Data.PreferredDistanceUnit is { } unit?unit=="km":RegionalMetricDefault();
  preferredDistanceUnit.SelectedValue=nearbyMetric?"km":"mi";FillNearbyRadius();
  // The working range follows the newly selected radius, or 1 if there is none.
  nearbyRange=nearbyRadius.SelectedValue is int range?range:1;nearbyRangeMetric=nearbyMetric;
  distanceUnitStatus.Text="";distanceUnitRetry.Visibility=Visibility.Collapsed;
 }
 finally{distanceUnitLoading=false;}
}
/// <summary>
/// Writes the unit to local data. Each save records a new generation and the owner, and only the
/// save that IsCurrentDistanceUnitSave accepts updates the status or shows Retry.
/// </summary>
async Task SaveDistanceUnit()
{
 if(local is null)return;
 var operation=new DistanceUnitSaveOperation{store=local,owner=account?.UserId,generation=++distanceUnitSaveGeneration};
 operation.store.Data.PreferredDistanceUnit=nearbyMetric?"km":"mi";
 distanceUnitRetry.Visibility=Visibility.Collapsed;distanceUnitStatus.Text="Saving…";
 try
 {
  await operation.store.SaveAsync();
  if(IsCurrentDistanceUnitSave(operation))distanceUnitStatus.Text=nearbyMetric?"Nearby distances use kilometers.":"Nearby distances use miles.";
 }
 catch(Exception ex){if(IsCurrentDistanceUnitSave(operation)){distanceUnitStatus.Text="Your distance unit could not be saved. "+Friendly(ex);distanceUnitRetry.Visibility=Visibility.Visible;}}
}
/// <summary>
/// Sets up a button that opens a popup listing other places within range of the selection. The
/// button is returned so it can sit beside the radius box.
/// </summary>
UIElement InitializeNearbyLocations()
{
 nearbyLocationListHint.Content="Places In Range";nearbyLocationListHint.IsEnabled=false;nearbyLocationListHint.Margin=new(8,0,0,0);
 var list=new StackPanel{Margin=new(8)};
 list.Children.Add(nearbyLocationNotice);
 list.Children.Add(new ScrollViewer{Content=nearbyLocationRows,MaxHeight=320,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
 list.Children.Add(nearbyLocationMore);
 nearbyLocationPopup.PlacementTarget=nearbyLocationListHint;nearbyLocationPopup.StaysOpen=false;
 nearbyLocationPopup.Child=new Border{Child=list,MinWidth=280,CornerRadius=new(10),Background=ThemePalette.Brush("Surface"),BorderBrush=ThemePalette.Brush("Border"),BorderThickness=new(1)};
 // Clicking toggles the popup. The first page loads only while nothing has been marked loaded.
 nearbyLocationListHint.Click+=async(_,_)=>{if(nearbyLocationPopup.IsOpen){CloseNearbyLocations();return;}nearbyLocationPinned=true;nearbyLocationPopup.IsOpen=true;if(!nearbyLocationLoaded)await LoadNearbyLocations(true);};
 nearbyLocationMore.Click+=async(_,_)=>await LoadNearbyLocations(false);
 nearbyLocationPopup.Closed+=(_,_)=>nearbyLocationPinned=false;
 return nearbyLocationListHint;
}
/// <summary>
/// Loads pages of places in range. A reset starts at offset 0 under a new version; otherwise it
/// continues from the stored next offset, and stops once that offset is null.
/// </summary>
async Task LoadNearbyLocations(bool reset)
{
 var place=nearbySelected;var client=api;
 if(place==null||client==null||nearbyRadius.SelectedValue is not int range)return;
 if(reset){nearbyLocationVersion++;nearbyLocationOffset=0;nearbyLocationRows.Children.Clear();}
 else if(nearbyLocationOffset is null)return;
 nearbyLocationCancellation?.Cancel();
 // The snapshot of version, client, user, place, unit and range lets IsCurrent and the row buttons
 // check whether it is still valid after the await.
 var search=new NearbyLocationSearch{cancellation=new CancellationTokenSource(),version=nearbyLocationVersion,owner=this,client=client,user=account?.UserId,place=place,metric=nearbyMetric,range=range};
 nearbyLocationCancellation=search.cancellation;nearbyLocationMore.IsEnabled=false;nearbyLocationNotice.Text="Loading places in range…";
 try
 {
  var page=await client.Get<NearbyPlacePage>($"api/locations/{place.Id}/nearby?{DistanceQuery(range,search.metric)}&offset={nearbyLocationOffset??0}",search.cancellation.Token);
  if(!search.IsCurrent())return;
  foreach(var row in page.Places)
  {
   var button=new Button{Content=$"{row.Place.Label} · {DistanceLabel(row.Miles,search.metric)}",HorizontalContentAlignment=HorizontalAlignment.Left,Margin=new(0,0,0,4)};
   button.Click+=new NearbyLocationRow{row=row,search=search}.Row_Click;
   nearbyLocationRows.Children.Add(button);
  }
  // The list counts as loaded only when the server reports it ready, so reopening the popup
  // retries while the area is still being prepared.
  nearbyLocationLoaded=page.Ready;nearbyLocationOffset=page.NextOffset;
  nearbyLocationMore.Visibility=page.NextOffset is null?Visibility.Collapsed:Visibility.Visible;
  nearbyLocationNotice.Text=!page.Ready?"This area is still being prepared. Open the list again in a moment.":nearbyLocationRows.Children.Count==0?"No other places within this range.":"Choose a place to browse it instead.";
 }
 catch(OperationCanceledException){}
 catch(Exception ex){if(search.IsCurrent())nearbyLocationNotice.Text=Friendly(ex);}
 finally{if(ReferenceEquals(nearbyLocationCancellation,search.cancellation)){nearbyLocationCancellation=null;nearbyLocationMore.IsEnabled=true;}search.cancellation.Dispose();}
}
void CloseNearbyLocations(){nearbyLocationPopup.IsOpen=false;nearbyLocationPinned=false;}
/// <summary>
/// Raising the version makes responses still in flight fail their check. The list button is enabled
/// only while a place is selected.
/// </summary>
void ResetNearbyLocations()
{
 nearbyLocationCancellation?.Cancel();nearbyLocationCancellation=null;nearbyLocationVersion++;
 CloseNearbyLocations();nearbyLocationRows.Children.Clear();nearbyLocationNotice.Text="";
 nearbyLocationLoaded=false;nearbyLocationOffset=null;nearbyLocationMore.Visibility=Visibility.Collapsed;
 nearbyLocationListHint.IsEnabled=nearbySelected!=null;
}
/// <summary>
/// Raises the preview epoch, then clears the preview on every card in both the post list and the
/// pins.
/// </summary>
void ClearNearbyChatPreviews()
{
 nearbyPreviewEpoch++;
 foreach(var element in nearbyRooms.Children.OfType<FrameworkElement>().Concat(nearbyPins.Children.OfType<FrameworkElement>()).ToList())
 {
  if(element.Tag is NearbyRoomCard card)card.ClearPreview();
  else if(element.Tag is NearbyRoomCardView view)view.ClearPreview();
 }
}
/// <summary>
/// Opens the new-chat dialog only when a place is selected, a client and local store exist, and
/// ReviewNewChatTerms returns true. The subject is capped at 100 characters and the post at 4000.
/// </summary>
void ShowNearbyComposer()
{
 if(nearbySelected is not { } place||api is null||local is null||!ReviewNewChatTerms())return;
 var dialog=new NewNearbyChatDialog{owner=this,client=api,store=local,user=account?.UserId,place=place,
  window=ValbenixDialog.Create(this,"New Chat · "+place.Label,560,440),name=new TextBox{MaxLength=100},opening=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=90,MaxLength=4000},
  status=new TextBlock{TextWrapping=TextWrapping.Wrap},create=RoomButton("Create Chat")};
 var panel=new StackPanel{Margin=new(16)};
 panel.Children.Add(ScreenHelp.Heading("New Chat At "+place.Label,"Start a public chat for this place. Teenagers and adults may participate; age restrictions and reporting apply.",16));
 panel.Children.Add(AdminText("Subject"));panel.Children.Add(dialog.name);
 panel.Children.Add(AdminText("Original Post"));panel.Children.Add(dialog.opening);
 panel.Children.Add(dialog.status);
 var cancel=RoomButton("Cancel");
 panel.Children.Add(ValbenixDialog.Actions(dialog.create,cancel));
 dialog.create.Click+=dialog.Create_Click;cancel.Click+=dialog.Cancel_Click;
 // Focus moves to the subject field once the dialog has rendered.
 dialog.window.ContentRendered+=dialog.FocusName;
 dialog.window.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
 ValbenixDialog.ShowTask(dialog.window);
}
}
