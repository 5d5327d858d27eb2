/*
 * Shows a friend's mutual interests in a button inserted at the top of the conversation details,
 * with the grouped interest chips rendered into its tooltip. Interests are fetched from the
 * profiles API for the selected friend and cached in the local store's MutualInterests map.
 * Loading goes through the cache first. Each await is followed by a check that the account, API
 * client and store are unchanged, so results from an earlier session are dropped.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace Valbenix.Desktop;
public partial class MainWindow
{
 /// <summary>
 /// For example, 3 shared labels and null OtherLabels give "3 shared · 0 other interests".
 /// </summary>
 static string InterestSummary(MutualInterests row)=>$"{row.Labels.Count} shared · {row.OtherLabels?.Count??0} other interests";
 FrameworkElement CreateFriendInterestsSummaryControl()
 {
  var stack=new StackPanel();
  stack.Children.Add(new TextBlock{Text="Interests",FontWeight=System.Windows.FontWeights.SemiBold});
  stack.Children.Add(mutualInterestSummary);
  var button=new Button{Content=stack,Background=ThemePalette.Brush("Surface"),HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch,Padding=new System.Windows.Thickness(8),Margin=new System.Windows.Thickness(0,8,0,0),ToolTip="Friend Interests"};
  var handlers=new MutualInterestsButton{owner=this,button=button};
  button.Click+=handlers.Button_Click;
  button.ToolTipOpening+=handlers.Button_ToolTipOpening;
  // On every tooltip opening it loads the interests, fetching them only if they are not cached,
  // and renders the groups into the tooltip when it is a Panel.
  button.ToolTipOpening+=async(_,_)=>RenderFriendInterestGroups(button.ToolTip as System.Windows.Controls.Panel??new System.Windows.Controls.WrapPanel(),await LoadFriendInterestsAsync());
  return button;
 }
 /// <summary>
 /// A null row shows a placeholder. Otherwise it shows Shared and then Other groups, each with a
 /// heading and either an empty-group message or a WrapPanel of chips. A null OtherLabels counts as
 /// empty.
 /// </summary>
 void RenderFriendInterestGroups(System.Windows.Controls.Panel target,MutualInterests? row)
 {
  target.Children.Clear();
  if(row==null){target.Children.Add(new TextBlock{Text="Interests are not available yet. Open this panel to refresh.",TextWrapping=TextWrapping.Wrap});return;}
  foreach(var(titleText,labels)in new[]{("Shared Interests",row.Labels),("Other Interests",row.OtherLabels??new List<string>())})
  {
   target.Children.Add(new TextBlock{Text=titleText,FontWeight=System.Windows.FontWeights.SemiBold,Margin=new System.Windows.Thickness(0,10,0,6)});
   if(labels.Count==0)target.Children.Add(new TextBlock{Text=titleText=="Shared Interests"?"No shared interests yet.":"No other interests to show.",TextWrapping=TextWrapping.Wrap});
   else{var panel=new System.Windows.Controls.WrapPanel();foreach(var label in labels)panel.Children.Add(CreateDiscoveryInterestChip(label));target.Children.Add(panel);}
  }
 }
 /// <summary>
 /// Session checks run both after the GET and after the save. This keeps a response from another
 /// account, client or store from entering the cache or the UI. The summary text is updated only if
 /// the same friend is still selected.
 /// </summary>
 async Task RefreshMutualInterests()
 {
  if(FriendsList.SelectedItem is not Friend friend||account is null||api is null||local is null)return;
  var owner=account;var client=api;var cache=local;
  try
  {
   var interests=await client.Get<MutualInterests>($"api/profiles/people/{friend.UserId}/mutual-interests");
   if(account?.UserId!=owner.UserId||!ReferenceEquals(api,client)||!ReferenceEquals(local,cache))return;
   cache.Data.MutualInterests[friend.UserId]=interests;
   interestsCheckedAt=DateTime.UtcNow;
   await cache.SaveAsync();
   if(account?.UserId!=owner.UserId||!ReferenceEquals(local,cache))return;
   if(FriendsList.SelectedItem is Friend selected&&selected.UserId==friend.UserId)mutualInterestSummary.Text=InterestSummary(interests);
   renderMutualInterestsWindow?.Invoke();
  }
  catch(Exception ex){if(account?.UserId==owner.UserId&&ReferenceEquals(api,client))mutualInterestSummary.Text=Friendly(ex);}
 }
 /// <summary>
 /// Refreshes only when nothing is cached for the friend. If the refresh fails, the lookup still
 /// returns null. It also returns null if the store was replaced meanwhile.
 /// </summary>
 async Task<MutualInterests?> LoadFriendInterestsAsync()
 {
  if(FriendsList.SelectedItem is not Friend friend||local is null)return null;
  var cache=local;
  if(!cache.Data.MutualInterests.ContainsKey(friend.UserId))await RefreshMutualInterests();
  return ReferenceEquals(local,cache)?cache.Data.MutualInterests.GetValueOrDefault(friend.UserId):null;
 }
 void InitializeInterestsUI(){
  // Build the setup interest editor only when Setup is shown.
  SetupInterestsSection.IsVisibleChanged+=(_,_)=>{if(SetupInterestsSection.IsVisible)EnsureSetupInterestEditor();};
  // Inserted at index 0, so the interests button heads the friend details.
  FriendConversationDetails.Children.Insert(0,CreateFriendInterestsSummaryControl());
 }
}
