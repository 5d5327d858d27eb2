/*
 * Helper objects behind the main window cover four jobs. One removes a drafted image from a
 * friend's pending batch and puts it back if saving fails. One runs a panel that polls and edits a
 * shared image's download consent and saves a fresh copy to disk. One fills the local attachment
 * cache under shared semaphores, and one holds state for an administrator's interaction review
 * dialog. Each keeps references captured when it was created and compares them with the window's
 * live fields after awaits, dropping results that belong to a stale store, client, account or
 * closed view; generation counters invalidate overlapping requests the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Valbenix.Core;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the store, account and friend as they were when the remove action was created, so
    /// Remove can detect that the window has since switched store or signed-in user.
    /// </summary>
    private sealed class AttachmentRemovalScope
    {
        public MainWindow window;
        public LocalStore store;
        public Account owner;
        public Friend friend;
    }

    private sealed class AttachmentRemoval
    {
        public AttachmentDraft draft;
        public AttachmentRemovalScope scope;
        /// <summary>
        /// Position of the draft before removal, kept so a failed save can reinsert it where it
        /// was.
        /// </summary>
        private int index;

        internal async void Remove(object sender,RoutedEventArgs e)
        {
            var main=scope.window;
            // Reference and user-id checks: if the window now uses another store or account, the
            // click belongs to a stale composer and is ignored.
            if((object)main.local!=(object)scope.store||main.account?.UserId!=scope.owner.UserId)return;
            var batch=scope.store.Data.AttachmentBatches.GetValueOrDefault(scope.friend.UserId);
            // Matching is by draft Id; a missing batch or no match yields -1, and nothing changes.
            index=batch?.FindIndex(new DraftMatch{draft=draft}.Matches)??-1;
            if(index<0)return;
            batch!.RemoveAt(index);
            // An emptied batch drops the friend's key entirely rather than leaving an empty list.
            if(batch.Count==0)scope.store.Data.AttachmentBatches.Remove(scope.friend.UserId);
            main.composerImagePreviews.Remove(draft.Id);
            main.composerPreviewUnavailable.Remove(draft.Id);
            main.RefreshAttachmentComposer();
            // Stored draft data is removed only after SaveAsync succeeds, so a failed save still
            // has the data behind the restored entry.
            try
            {
                await scope.store.SaveAsync();
                scope.store.Attachments.RemoveDraft(draft.Id);
            }
            catch(Exception ex)
            {
                // Rollback recreates the batch if it was dropped and reinserts the draft unless it
                // is already present; the index is clamped, so a saved index of 3 with 2 items
                // left inserts at the end (2).
                if(!scope.store.Data.AttachmentBatches.TryGetValue(scope.friend.UserId,out var restored))
                    scope.store.Data.AttachmentBatches[scope.friend.UserId]=restored=new List<AttachmentDraft>();
                if(!restored.Any(new DraftMatch{draft=draft}.Matches))restored.Insert(Math.Min(index,restored.Count),draft);
                // UI feedback is given only if the window still shows the same store and user, and
                // the composer is redrawn only when the affected friend is selected.
                if((object)main.local==(object)scope.store&&main.account?.UserId==scope.owner.UserId)
                {
                    if((main.FriendsList.SelectedItem as Friend)?.UserId==scope.friend.UserId)main.RefreshAttachmentComposer();
                    main.Status("Could not save the image removal. Your image is still attached. "+Friendly(ex));
                }
            }
        }
    }

    /// <summary>
    /// Predicate object comparing by Id, shared by FindIndex in removal and Any in rollback.
    /// </summary>
    private sealed class DraftMatch
    {
        public AttachmentDraft draft;

        internal bool Matches(AttachmentDraft d)=>d.Id==draft.Id;
    }

    /// <summary>
    /// Per-panel state: busy blocks overlapping actions, generation invalidates in-flight requests,
    /// detached is set while unloaded, and current is a caller-supplied check that the panel still
    /// belongs to what is shown.
    /// </summary>
    private sealed class ImageDownloadPanel
    {
        public bool rendering;
        public CheckBox choice;
        public ImageDownloadConsent? consent;
        public bool busy;
        public Button save;
        public TextBlock status;
        public bool detached;
        public Func<bool> current;
        public int generation;
        public ApiClient client;
        public string policyPath;
        public bool changing;
        public Func<Task<byte[]>> freshDownload;
        public StackPanel panel;
        public MainWindow window;
        public DispatcherTimer refresh;
        public bool postGallery;

        internal void Render()
        {
            // Setting IsChecked can raise the checkbox's change events; OnChoiceChanged returns
            // while this flag is set, so drawing the state is never taken as a user choice.
            rendering=true;
            try
            {
                // With no consent loaded (or cleared by an error), the checkbox is hidden and
                // unchecked, Save is disabled and the not-allowed text is shown.
                choice.Visibility=(consent?.CanChange??false)?Visibility.Visible:Visibility.Collapsed;
                choice.IsChecked=consent?.Allowed??false;
                choice.IsEnabled=!busy;
                save.IsEnabled=!busy&&(consent?.CanDownload??false);
                status.Text=(consent?.CanDownload??false)?"Downloads are allowed. A saved copy stays outside Kine.":"The person who shared this image has not allowed downloads.";
            }
            finally{rendering=false;}
        }

        internal async Task RefreshAsync()
        {
            // A tick arriving during another action does nothing; the next tick tries again.
            if(busy||detached||!current())return;
            busy=true;
            // The captured epoch lets a later change or unload invalidate this GET: if generation
            // moved from 4 to 5 meanwhile, the result is dropped and busy is left to the newer
            // owner.
            var epoch=++generation;
            try
            {
                var latest=await client.Get<ImageDownloadConsent>(policyPath);
                if(detached||!current()||epoch!=generation)return;
                consent=latest;
            }
            catch(Exception ex)
            {
                // An error clears consent so Save stays disabled until a later refresh succeeds.
                if(!detached&&current()&&epoch==generation){consent=null;status.Text=Friendly(ex);}
            }
            finally
            {
                if(epoch==generation)
                {
                    busy=false;
                    if(!detached&&current())
                    {
                        // Without consent, Render is skipped so the error text set above stays
                        // visible, and both controls are disabled.
                        if(consent!=null)Render();
                        else{save.IsEnabled=false;choice.IsEnabled=false;}
                    }
                }
            }
        }

        internal async void OnChoiceChanged(object sender,RoutedEventArgs e)
        {
            // changing stops a second PUT from starting while one is pending; only a consent with
            // CanChange true may be edited.
            if(rendering||changing||consent?.CanChange!=true||!current())return;
            var allowed=choice.IsChecked==true;
            var revision=consent.Revision;
            var epoch=++generation;
            changing=true;busy=true;
            save.IsEnabled=false;choice.IsEnabled=false;
            try
            {
                // The PUT is never cancelled; on unload its result is simply ignored through the
                // detached and epoch checks.
                var updated=await client.Put<ImageDownloadConsent>(policyPath,new ImageDownloadChange(allowed,revision),CancellationToken.None);
                if(!detached&&current()&&epoch==generation){consent=updated;Render();}
            }
            catch(Exception ex)
            {
                if(!detached&&current()&&epoch==generation){consent=null;status.Text=Friendly(ex);}
            }
            finally
            {
                if(epoch==generation)
                {
                    changing=false;busy=false;
                    if(!detached&&current()&&consent!=null)Render();
                }
            }
        }

        internal async void OnSaveClick(object sender,RoutedEventArgs e)
        {
            // The image is downloaded twice: once only to pick the file type for the dialog, and
            // again after a path is chosen; each buffer is zeroed once used.
            if(busy||consent?.CanDownload!=true||!current())return;
            byte[]? formatBytes=null;
            bool gif;
            try
            {
                busy=true;save.IsEnabled=false;
                formatBytes=await freshDownload();
                if(detached||!current())return;
                // GIF needs at least 6 bytes starting with "GIF"; anything else, including a
                // 4-byte "GIF8", is saved as PNG.
                gif=formatBytes.Length>=6&&formatBytes[0]==(byte)'G'&&formatBytes[1]==(byte)'I'&&formatBytes[2]==(byte)'F';
            }
            catch(Exception ex){status.Text=Friendly(ex);return;}
            finally
            {
                if(formatBytes!=null)CryptographicOperations.ZeroMemory(formatBytes);
                busy=false;
                // Unlike refresh, busy is reset here without an epoch check.
                save.IsEnabled=consent?.CanDownload??false;
            }
            var extension=gif?".gif":".png";
            var picker=new SaveFileDialog{Title="Save Image",Filter=gif?"GIF Image|*.gif":"PNG Image|*.png",DefaultExt=extension,AddExtension=true,FileName="Kine Image"+extension,OverwritePrompt=true};
            // The post surfaces under the gallery clear on deactivation, except for this dialog.
            window.postGallerySaveOpen=postGallery;
            bool? chosen;
            try{chosen=ValbenixDialog.ShowFileDialog(picker,Window.GetWindow(panel)??window,"file-save");}
            finally{window.postGallerySaveOpen=false;}
            // Cancelling the dialog or losing the panel ends the save without a second download.
            if(chosen!=true||!current())return;
            busy=true;save.IsEnabled=false;choice.IsEnabled=false;
            status.Text="Downloading the permitted image…";
            byte[]? bytes=null;
            try
            {
                bytes=await freshDownload();
                if(detached||!current())return;
                await File.WriteAllBytesAsync(picker.FileName,bytes);
                if(!detached&&current())status.Text="Image saved.";
            }
            catch(Exception ex)
            {
                // A failed download or write clears consent, keeping Save disabled until the next
                // refresh reloads it.
                if(!detached&&current()){status.Text=Friendly(ex);consent=null;}
            }
            finally
            {
                if(bytes!=null)CryptographicOperations.ZeroMemory(bytes);
                busy=false;
                if(!detached&&current())
                {
                    save.IsEnabled=consent?.CanDownload??false;
                    choice.IsEnabled=consent?.CanChange??false;
                }
            }
        }

        /// <summary>
        /// Ticks refresh only while the panel is visible.
        /// </summary>
        internal async void OnRefreshTick(object sender,EventArgs e)
        {
            if(panel.IsVisible)await RefreshAsync();
        }

        /// <summary>
        /// Loading undoes OnUnloaded, so a panel can be detached and reattached repeatedly.
        /// </summary>
        internal async void OnLoaded(object sender,RoutedEventArgs e)
        {
            detached=false;
            refresh.Start();
            await RefreshAsync();
        }

        internal void OnUnloaded(object sender,RoutedEventArgs e)
        {
            detached=true;
            // The bump makes pending refresh and change finally blocks see a different epoch and
            // skip their resets, so busy and changing are cleared here instead.
            generation++;
            busy=false;changing=false;
            refresh.Stop();
        }
    }

    /// <summary>
    /// One cache fill for a key; completion lets other callers await it, and the window's fetch map
    /// points to its task while it runs.
    /// </summary>
    private sealed class AttachmentFetch
    {
        public LocalStore store;
        public AttachmentCacheKey key;
        public bool background;
        public MainWindow window;
        public CancellationToken token;
        public ApiClient client;
        public HistoryEntry entry;
        public bool thumbnail;
        public TaskCompletionSource completion;
        public Account owner;

        internal async Task RunAsync()
        {
            byte[]? bytes=null;
            bool entered=false,backgroundEntered=false;
            try
            {
                if(!IsCurrent())return;
                // The local cache is tried first; semaphores are taken only on a miss.
                bytes=await store.Attachments.ReadCache(key.Message,key.Revision,key.Policy,key.Thumbnail);
                if(bytes==null)
                {
                    // Background fetches take their own slot before the shared download semaphore,
                    // limiting background work separately from the total; the flags record exactly
                    // which were taken so finally releases only those, even after a cancelled
                    // wait.
                    if(background)
                    {
                        await window.attachmentBackgroundSlot.WaitAsync(token);
                        backgroundEntered=true;
                    }
                    await window.attachmentDownloads.WaitAsync(token);
                    entered=true;
                    // Checked again after waiting, since the queue may have taken long enough for
                    // the entry, client or policy to change.
                    if(!IsCurrent())return;
                    // The boolean is lowercased to true or false for the query string.
                    bytes=await client.GetBytes($"api/history/messages/{entry.Id}/attachment/prefetch?thumbnail={thumbnail.ToString().ToLowerInvariant()}",token);
                    if(!IsCurrent())return;
                    await store.Attachments.Cache(key.Message,key.Revision,key.Policy,key.Thumbnail,bytes);
                }
                // Even a cache hit marks the key prefetched, but only while still current.
                if(IsCurrent())window.prefetchedAttachments.Add(key);
                completion.TrySetResult();
            }
            catch(OperationCanceledException){completion.TrySetCanceled(token);}
            catch(Exception ex)
            {
                // A failed fetch blocks retries of this key for 30 seconds, e.g. a failure at
                // 12:00:00 UTC allows another try after 12:00:30.
                if(IsCurrent())window.attachmentRetryAfter[key]=DateTime.UtcNow.AddSeconds(30);
                completion.TrySetException(ex);
            }
            finally
            {
                if(bytes!=null)CryptographicOperations.ZeroMemory(bytes);
                if(entered)window.attachmentDownloads.Release();
                if(backgroundEntered)window.attachmentBackgroundSlot.Release();
                // Settles the completion on early returns; after an earlier result, cancel or
                // error this call has no effect.
                completion.TrySetResult();
                // The map entry is removed only if it still holds this fetch's task for the same
                // store, so a newer fetch for the key is kept.
                if((object)window.attachmentFetchStore==(object)store&&(object?)window.attachmentFetches.GetValueOrDefault(key)==(object)completion.Task)
                    window.attachmentFetches.Remove(key);
            }
        }

        /// <summary>
        /// Current means not cancelled, the window still uses this client, the entry's revision
        /// still matches the key, and CanCacheAttachment still allows caching for this store, owner
        /// and policy.
        /// </summary>
        internal bool IsCurrent()=>
            !token.IsCancellationRequested&&(object)window.api==(object)client&&entry.Revision==key.Revision&&window.CanCacheAttachment(entry,store,owner,key.Policy);
    }

    private sealed partial class InteractionReviewDialog
    {
        public WrapPanel filters;
        public WrapPanel detailFilters;
        public Window dialog;
        public bool closed;
        public MainWindow window;
        public ApiClient client;
        public Account owner;
        public Guid reportId;
        public bool loading;
        public DatePicker from;
        public DatePicker through;
        public TextBlock status;
        public TextBox device;
        public Guid? installationId;
        public string? ipSnapshot;
        public TextBox ip;
        public string? networkCursor;
        public string? personSnapshot;
        public TextBox first;
        public string? secondSnapshot;
        public TextBox second;
        public string? querySnapshot;
        public TextBox phrase;
        public string? sourceSnapshot;
        public ComboBox sources;
        public Guid? firstId;
        public Guid? secondId;
        public DateTime? fromUtc;
        public DateTime? toUtc;
        public Dictionary<string,long> cursors;
        public HashSet<(string,Guid)> shown;
        public List<InteractionReviewEntry> orderedResults;
        public StackPanel rows;
        public int scanned;
        public Button more;
        public CancellationTokenSource? cancellation;
        public int generation;
        public Button cancel;
        public ScrollViewer scroll;
        public KeyEventHandler filterKeyDown;

        /// <summary>
        /// Adds a labelled field 300 wide to the main filter row, caps input at 250 characters and
        /// gives the box its label as its automation name.
        /// </summary>
        internal TextBox AddTextFilter(string label)
        {
            var field=new StackPanel{Width=300,Margin=new Thickness(0,8,16,4)};
            field.Children.Add(AdminText(label,false));
            var box=new TextBox{MaxLength=250};
            AutomationProperties.SetName(box,label);
            field.Children.Add(box);
            filters.Children.Add(field);
            return box;
        }

        /// <summary>
        /// Detail filters go to the second row and keep the control's own width.
        /// </summary>
        internal void AddDetailFilter(string label,FrameworkElement control)
        {
            var field=new StackPanel{Margin=new Thickness(0,4,16,4)};
            field.Children.Add(AdminText(label,false));
            field.Children.Add(control);
            detailFilters.Children.Add(field);
        }

        internal void OnCloseClick(object sender,RoutedEventArgs e)
        {
            dialog.Close();
        }

        /// <summary>
        /// Any sign-out, session token change, loss of administrator rights, report switch or close
        /// makes the dialog stale.
        /// </summary>
        internal bool IsCurrent()=>
            !closed&&(object)window.api==(object)client
            &&window.account?.UserId==owner.UserId
            &&window.account?.SessionToken==owner.SessionToken
            &&(window.account?.IsAdministrator??false)
            &&window.selectedModerationReportId==reportId;

        /// <summary>
        /// Maps the card's bottom edge into the scroll viewer; Y at least 0 means it is not
        /// scrolled fully above the viewport, while 20 pixels above gives -20 and false.
        /// </summary>
        internal bool IsCardInView(FrameworkElement card)=>
            card.TranslatePoint(new Point(0,card.ActualHeight),scroll).Y>=0;

        internal FrameworkElement CreateEntryCard(InteractionReviewEntry entry)
        {
            var card=new StackPanel();
            // Known source codes get display names; any other value is shown as-is.
            var source=entry.Source switch
            {
                "direct"=>"Messages",
                "room"=>"Group Chat",
                "post"=>"Post / Reply",
                "feature"=>"Feature Discussion",
                _=>entry.Source
            };
            // The "g" format gives short date and time in the current culture; a missing time
            // shows a placeholder.
            card.Children.Add(AdminText(source+" · "+entry.Relationship+" · "+(entry.AtUtc?.ToLocalTime().ToString("g")??"Date unavailable"),true));
            card.Children.Add(AdminText(InteractionReviewLabel(entry.Author),true));
            foreach(var person in entry.Counterparts)card.Children.Add(AdminText(InteractionReviewLabel(person),false));
            if(entry.Deleted)card.Children.Add(AdminText("Removed · Retained For Moderation",false));
            // The last version is the latest text; an empty list shows a placeholder.
            card.Children.Add(AdminText(entry.Versions.LastOrDefault()?.Text??"No retained text is available.",false));
            // Edit history appears only when there is more than one version.
            if(entry.Versions.Count>1)
            {
                var history=new StackPanel();
                foreach(var version in entry.Versions)
                {
                    history.Children.Add(AdminText($"Revision {version.Revision} · {version.At.ToLocalTime():g}",true));
                    history.Children.Add(AdminText(version.Text,false));
                }
                card.Children.Add(new Expander{Header="Edit History",Content=history});
            }
            window.AddInvestigationImageCaptions(card,entry.ImageCaptions);
            var context=new Button{Content="View Surrounding Context",HorizontalAlignment=HorizontalAlignment.Right};
            context.Click+=(_,_)=>ShowSurroundingContext(entry);
            card.Children.Add(context);
            return AdminCard(card);
        }

        /// <summary>
        /// Both reloads pass true, like Search and Enter; only More passes false.
        /// </summary>
        internal Task ReloadAsync()=>LoadAsync(true);

        internal Task ReloadOnFilterChangeAsync()=>LoadAsync(true);

        internal async void OnSearchClick(object sender,RoutedEventArgs e)
        {
            await LoadAsync(true);
        }

        internal async void OnMoreClick(object sender,RoutedEventArgs e)
        {
            await LoadAsync(false);
        }

        /// <summary>
        /// Only signals the current token source; disposal happens on close.
        /// </summary>
        internal void OnCancelClick(object sender,RoutedEventArgs e)
        {
            cancellation?.Cancel();
        }

        internal async void OnFilterKeyDown(object sender,KeyEventArgs e)
        {
            if(e.Key==Key.Enter)
            {
                // Marked handled so Enter is not processed further by the box or window.
                e.Handled=true;
                await LoadAsync(true);
            }
        }

        internal void OnDialogClosed(object sender,EventArgs e)
        {
            // Setting closed and bumping generation make IsCurrent false and mark pending loads
            // stale before the token is cancelled and disposed.
            closed=true;
            generation++;
            cancellation?.Cancel();
            cancellation?.Dispose();
            rows.Children.Clear();
        }

        internal void OnDialogShown(object sender,EventArgs e)
        {
            first.Focus();
        }
    }
}
