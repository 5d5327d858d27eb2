using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace Valbenix.Desktop;
public partial class MainWindow
{
 static string InterestSummary(MutualInterests row)=>$"{row.Labels.Count} shared · {row.OtherLabels?.Count??0} other interests";
 FrameworkElement CreateFriendInterestsSummaryControl()
 {
  var stack=new StackPanel();
  stack.Children.Add(new TextBlock{Text="Interests",FontWeight=System.Windows.FontWeights.SemiBold});
  stack.Children.Add(mutualInterestSummary);
  var button=new Button{Content=stack,Background=ThemePalette.Brush("Surface"),HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch,Padding=new System.Windows.Thickness(8),Margin=new System.Windows.Thickness(0,8,0,0),ToolTip="Friend Interests"};
  button.Click+=(_,_)=>((ContentControl)((StackPanel)button.Parent).Parent).Content=friendDetailsContent;
  button.ToolTipOpening+=async(_,_)=>RenderFriendInterestGroups(button.ToolTip as System.Windows.Controls.Panel??new System.Windows.Controls.WrapPanel(),await LoadFriendInterestsAsync());
  return button;
 }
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
 void InitializeInterestsUI(){
  // Build the setup interest editor only when Setup is shown.
  SetupInterestsSection.IsVisibleChanged+=(_,_)=>{if(SetupInterestsSection.IsVisible)EnsureSetupInterestEditor();};
  FriendConversationDetails.Children.Insert(0,CreateFriendInterestsSummaryControl());
 }
}
