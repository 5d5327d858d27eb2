/*
 * Builds the administrator dialogs for investigating adult–teen interactions inside one moderation
 * report. The first dialog creates the filter controls, status line, action buttons and result
 * area. It hands them all to an InteractionReviewDialog, whose handlers run searches, continuation
 * and cancellation, with fresh cursor and result collections for each dialog. The context dialog
 * is built the same way around an InteractionContextView, which owns a cancellation source and the
 * Earlier, Later and Retry actions. Image captions in results are shown as text with optional
 * revision history, and the images themselves are not opened.
 */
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
 /// <summary>
 /// Opens only for an administrator with an API client, and only when reportId is the currently
 /// selected report. Otherwise it returns silently.
 /// </summary>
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
  // Each item's Tag carries the source value sent with the search, where an empty string means all
  // sources. Index 0 selects All Sources.
  foreach(var(label,value)in new[]{("All Sources",""),("Messages","direct"),("Group Chats","room"),("Posts And Replies","post"),("Feature Discussions","feature")}) sources.Items.Add(new ComboBoxItem{Content=label,Tag=value});
  sources.SelectedIndex=0;
  Row("Message Text · Optional",phrase);
  Row("From · Optional",from); Row("Through · Optional",through); Row("Source",sources);
  // These local functions are callable above their declaration. Call order sets the order of
  // fields: Text fills the first row and Row fills the details row, each inside a labelled
  // StackPanel.
  TextBox Text(string label){var box=new TextBox{Width=280};AutomationProperties.SetName(box,label);filters.Children.Add(new StackPanel{Margin=new Thickness(0,0,12,12),Children={AdminText(label,true),box}});return box;}
  void Row(string label,Control c){detailFilters.Children.Add(new StackPanel{Margin=new Thickness(0,0,12,12),Children={AdminText(label,true),c}});}
  var status=AdminText("Choose filters, then search. Leave people blank to review all matching adult–teen interactions for this investigation.");
  // A polite live region, so screen readers announce status changes.
  AutomationProperties.SetLiveSetting(status,AutomationLiveSetting.Polite);
  header.Children.Add(status);
  var search=new Button{Content="Search Interactions"};
  // Cancel starts disabled and Continue Searching starts collapsed, and the review object's
  // handlers change them later.
  var cancel=new Button{Content="Cancel Search",IsEnabled=false};
  header.Children.Add(ValbenixDialog.Actions(search,cancel));
  var footer=new DockPanel{LastChildFill=false}; DockPanel.SetDock(footer,Dock.Bottom); root.Children.Add(footer);
  var close=new Button{Content="Close"}; DockPanel.SetDock(close,Dock.Left); footer.Children.Add(close);
  var more=new Button{Content="Continue Searching",Visibility=Visibility.Collapsed}; DockPanel.SetDock(more,Dock.Right); footer.Children.Add(more);
  var rows=new StackPanel();
  var scroll=new ScrollViewer{Content=rows,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
  AutomationProperties.SetName(scroll,"Adult–teen investigation results");
  root.Children.Add(scroll); dialog.Content=root;
  // Every control and the empty cursor, shown and ordered-result collections are handed to the
  // review object, which owns the search state from here on.
  var review=new InteractionReviewDialog{filters=filters,detailFilters=detailFilters,dialog=dialog,window=this,client=client,owner=account,reportId=reportId,from=from,through=through,status=status,device=device,ip=ip,first=first,second=second,phrase=phrase,sources=sources,cursors=new(),shown=new(),orderedResults=new(),rows=rows,more=more,cancel=cancel,scroll=scroll};
  review.filterKeyDown=review.OnFilterKeyDown;
  // The cast relies on Text placing each box directly in a StackPanel, so the lookup is added
  // beside the box.
  AddAdminIdentityLookup((Panel)first.Parent,first,review.ReloadOnFilterChangeAsync,false);
  AddAdminIdentityLookup((Panel)second.Parent,second,review.ReloadOnFilterChangeAsync,false);
  search.Click+=review.OnSearchClick;
  more.Click+=review.OnMoreClick;
  cancel.Click+=review.OnCancelClick;
  // Only the text filters get the key handler. The date pickers and source box do not.
  foreach(var control in new Control[]{first,second,phrase,ip,device})control.KeyDown+=review.filterKeyDown;
  dialog.Closed+=review.OnDialogClosed;
  close.Click+=review.OnCloseClick;
  dialog.ContentRendered+=review.OnDialogShown;
  ValbenixDialog.ShowTask(dialog);
 }
 /// <summary>
 /// Adds nothing for null or empty captions. Each block is tagged with its attachment id and shows
 /// the last version's text, or "Caption is empty." when there is no version or the text is empty.
 /// An edit-history expander is added only with two or more versions. For example, a second caption
 /// with 3 versions shows "Image 2 Caption" and lists all 3 revisions in local time.
 /// </summary>
 void AddInvestigationImageCaptions(Panel panel,List<InteractionCaptionReview> captions){
  if(captions==null||captions.Count==0)return;panel.Children.Add(AdminText("Image Captions · Images Are Not Opened",true));
  for(int i=0;i<captions.Count;i++){var caption=captions[i];var block=new StackPanel{Margin=new Thickness(12,6,0,6),Tag=caption.AttachmentId};AutomationProperties.SetName(block,$"Image {i+1} caption and edit history");block.Children.Add(AdminText($"Image {i+1} Caption",true));block.Children.Add(AdminText(caption.Versions.LastOrDefault()?.Text is {Length:>0}text?text:"Caption is empty."));if(caption.Versions.Count>1){var history=new StackPanel();foreach(var version in caption.Versions){history.Children.Add(AdminText($"Revision {version.Revision} · {version.At.ToLocalTime():g}",true));history.Children.Add(AdminText(version.Text.Length>0?version.Text:"Caption is empty."));}block.Children.Add(new System.Windows.Controls.Expander{Header="Caption Edit History",Content=history});}panel.Children.Add(block);}
 }
 /// <summary>
 /// If current() is already false, no dialog opens. The returned task is complete at once, and the
 /// context is fetched by the view's handlers after the dialog is shown.
 /// </summary>
 Task ShowInteractionContext(Guid reportId,InteractionReviewEntry entry,ApiClient client,Func<bool> current,Window owner){
  if(!current())return Task.CompletedTask;
  var dialog=ValbenixDialog.Create(owner,"Interaction Context",920,740,nameof(ShowInteractionContext));var root=new DockPanel{Margin=new Thickness(20)};var header=new StackPanel();DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
  header.Children.Add(AdminText("Surrounding Context",true));header.Children.Add(AdminText(entry.Relationship+" · Viewed content is recorded in this report investigation.",false));var status=AdminText("Loading context…");AutomationProperties.SetLiveSetting(status,AutomationLiveSetting.Polite);header.Children.Add(status);
  var footer=new DockPanel{LastChildFill=false};DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);var close=new Button{Content="Close"};DockPanel.SetDock(close,Dock.Left);footer.Children.Add(close);close.Click+=(_,_)=>dialog.Close();var retry=new Button{Content="Retry",Visibility=Visibility.Collapsed};DockPanel.SetDock(retry,Dock.Right);footer.Children.Add(retry);
  // The canonical flow remains a linear thread from cut-off to cut-off.
  // Boundary buttons at its ends load outside it without rendering both
  // directions simultaneously.
  var history=new StackPanel();var scroll=new ScrollViewer{Content=history,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};AutomationProperties.SetName(scroll,"Audited surrounding context");root.Children.Add(scroll);dialog.Content=root;var loaded=new Dictionary<Guid,FrameworkElement>();
  // Earlier and Later stay as the first and last children of history, so loaded entries go between
  // them. Both start hidden.
  var earlier=new Button{Content="Earlier",Visibility=Visibility.Collapsed,HorizontalAlignment=HorizontalAlignment.Left};var later=new Button{Content="Later",Visibility=Visibility.Collapsed,HorizontalAlignment=HorizontalAlignment.Right};history.Children.Add(earlier);history.Children.Add(later);
  var view=new InteractionContextView{dialog=dialog,current=current,retry=retry,earlier=earlier,later=later,status=status,scroll=scroll,client=client,reportId=reportId,entry=entry,history=history,loaded=loaded,owner=this,cancellation=new CancellationTokenSource()};
  // The token is copied after construction because the initializer cannot read the view's own
  // cancellation source.
  view.token=view.cancellation.Token;
  earlier.Click+=view.Earlier_Click; later.Click+=view.Later_Click; retry.Click+=view.Retry_Click;
  scroll.ScrollChanged+=view.Scroll_ScrollChanged;
  // The view handles closing the dialog and the first render.
  dialog.Closed+=view.Dialog_Closed; dialog.ContentRendered+=view.Dialog_ContentRendered;
  ValbenixDialog.ShowTask(dialog);
  return Task.CompletedTask;
 }
}
