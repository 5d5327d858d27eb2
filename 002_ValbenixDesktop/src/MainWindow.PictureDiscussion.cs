/*
 * Builds and runs a comment thread for one picture in a personal post. MountImageDiscussion
 * creates a PictureDiscussion, lays its controls out in a host panel, starts a five-second polling
 * timer and returns a teardown action. LoadAsync reads the post again, pages through the picture's
 * comments and rebuilds the rows only when a JSON signature of the result changes. SendAsync posts
 * a comment under a reusable attempt id and then reloads. A load is skipped while another load or
 * a send is running, and IsCurrent is checked again after every await so that a torn-down or stale
 * view is left alone. Small helper classes tie reply buttons, picture browsing for drafts and
 * gallery navigation to their shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Valbenix.Desktop
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// The caller must keep the returned action and call it to stop polling. Until then, the
        /// timer keeps reloading the thread for as long as IsCurrent holds.
        /// </summary>
        private Action MountImageDiscussion(PersonalPostView owner, PersonalPost source, Guid imageId, Panel parent, Func<bool> valid, bool reveal)
        {
            PictureDiscussion discussion = new PictureDiscussion();
            discussion.window = this;
            discussion.owner = owner;
            discussion.source = source;
            discussion.imageId = imageId;
            discussion.valid = valid;
            discussion.reveal = reveal;
            // An empty RootPostId means the post is itself the root. rootId is compared with
            // ReplyToId when deciding whether a comment is drawn as top-level.
            discussion.rootId = source.RootPostId == Guid.Empty ? source.Id : source.RootPostId;
            // parent starts at the post itself, so a comment sent without choosing Reply is a
            // top-level comment. SendAsync resets it to this value after a successful send.
            discussion.parent = source.Id;
            // Both the revision and the image visibility are captured at mount time. LoadAsync
            // closes the thread if either differs from what the server now reports.
            discussion.imageAccess = new PersonalPostImageOpen(source.Revision, source.ImageVisibility, reveal, false);
            discussion.imageContext = new PersonalPostImageContext(source.Id, imageId, discussion.imageAccess);
            // The linked source is cancelled either when the profile's token is cancelled or when
            // the teardown action runs. Either way, IsCurrent turns false.
            discussion.cancellation = CancellationTokenSource.CreateLinkedTokenSource(owner.Profile.Cancellation.Token);
            // This separate view only holds the Rows, Status, Timer and Signature for this thread.
            // It stays apart from the owner view.
            discussion.state = new PersonalPostView { Profile = owner.Profile };
            discussion.state.Timer.Interval = TimeSpan.FromSeconds(5);
            StackPanel host = new StackPanel();
            TextBlock title = MainWindow.AdminText("Comments And Replies", false);
            title.FontWeight = FontWeights.Bold;
            host.Children.Add(title);
            host.Children.Add(discussion.state.Rows);
            discussion.more = MainWindow.ChatButton("Older Comments");
            // The button stays hidden until the last page fetched reports HasMore.
            discussion.more.Visibility = Visibility.Collapsed;
            // Each click raises pageCount by one. The next load then fetches that many pages
            // again, starting from the first.
            discussion.more.Click += async (_, _) => { discussion.pageCount++; await discussion.LoadAsync(); };
            host.Children.Add(discussion.more);
            // The box stays disabled until a load finds CanComment true.
            discussion.draft = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 75, MaxHeight = 180, MaxLength = IdentityLimits.PostBodyMaximum, Margin = new Thickness(0, 8, 0, 8), IsEnabled = false };
            System.Windows.Automation.AutomationProperties.SetName(discussion.draft, "Comment on this picture");
            host.Children.Add(discussion.draft);
            discussion.send = MainWindow.ChatButton("Comment");
            discussion.send.IsEnabled = false;
            discussion.send.Click += async (_, _) => await discussion.SendAsync();
            host.Children.Add(discussion.send);
            host.Children.Add(discussion.state.Status);
            discussion.rootReactions = new StackPanel();
            host.Children.Add(discussion.rootReactions);
            parent.Children.Add(host);
            // Ticks that arrive during a load or a send return at once, because of the guard in
            // LoadAsync.
            discussion.state.Timer.Tick += async (_, _) => await discussion.LoadAsync();
            discussion.state.Timer.Start();
            // The first load is not awaited. LoadAsync catches its own errors and shows them in
            // the status line.
            _ = discussion.LoadAsync();
            return () =>
            {
                // Cancelling first makes any pending request end, and makes IsCurrent false for
                // code that resumes after an await.
                discussion.cancellation.Cancel();
                discussion.state.Timer.Stop();
                parent.Children.Remove(host);
            };
        }

        private sealed partial class PictureDiscussion
        {
            public MainWindow window;
            public PersonalPostView owner, state;
            public PersonalPost source;
            public Guid imageId, rootId, parent, attemptId;
            public PersonalPostImageOpen imageAccess;
            public PersonalPostImageContext imageContext;
            public Func<bool> valid;
            public bool reveal, loading, sending;
            public int pageCount = 1;
            public System.Threading.CancellationTokenSource cancellation;
            public StackPanel rootReactions;
            public Button send, more;
            public TextBox draft;
            public string attemptText = "";

            /// <summary>
            /// All three conditions must hold: the thread has not been torn down, the caller's
            /// check passes, and the owner view is still the current personal view.
            /// </summary>
            internal bool IsCurrent() => !cancellation.IsCancellationRequested && valid() && window.PersonalCurrent(owner);

            internal Task RefreshAsync() => LoadAsync();

            /// <summary>
            /// This only changes the target of the next send. The status text is overwritten by the
            /// next load, which comes within about five seconds.
            /// </summary>
            internal void ReplyTo(PersonalPost item)
            {
                parent = item.Id;
                state.Status.Text = "Replying to " + item.DisplayName + ".";
                draft.Focus();
            }

            internal async Task LoadAsync()
            {
                // A load is skipped while another load or a send is running, and also once the
                // view is no longer current.
                if (loading | sending || !IsCurrent())
                {
                    return;
                }
                loading = true;
                try
                {
                    PersonalPost current;
                    // With reveal set, the post is fetched through the open endpoint, passing the
                    // mount-time revision. Otherwise a plain GET is used.
                    if (reveal)
                    {
                        current = await owner.Profile.Client.Post<PersonalPost>($"api/posts/{source.Id}/open", new PersonalPostOpen(source.Revision, true), cancellation.Token);
                    }
                    else
                    {
                        current = await owner.Profile.Client.Get<PersonalPost>($"api/posts/{source.Id}", cancellation.Token);
                    }
                    if (!IsCurrent())
                    {
                        return;
                    }
                    // A new revision or visibility means imageAccess no longer matches the post.
                    // The thread shuts itself off instead of showing comments for a changed
                    // picture.
                    if (current.Deleted || current.Blocked || current.Held || current.Revision != source.Revision || current.ImageVisibility != source.ImageVisibility)
                    {
                        state.Rows.Children.Clear();
                        rootReactions.Children.Clear();
                        send.IsEnabled = draft.IsEnabled = false;
                        state.Status.Text = "This discussion is no longer available.";
                        return;
                    }

                    // Each poll reads from cursor 0 again. For example, with pageCount 3 and the
                    // second page reporting HasMore false, two requests are made and the loop
                    // stops.
                    List<PersonalPost> loaded = new List<PersonalPost>();
                    long cursor = 0L;
                    PersonalPostPage page = null;
                    for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                    {
                        page = await owner.Profile.Client.Post<PersonalPostPage>($"api/posts/{source.Id}/images/{imageId}/comments/query", new PersonalPostImageDiscussionRead(imageAccess, cursor), cancellation.Token);
                        if (!IsCurrent())
                        {
                            return;
                        }
                        loaded.AddRange(page.Items);
                        cursor = page.Next;
                        if (!page.HasMore)
                        {
                            break;
                        }
                    }

                    // Only comments that belong to this post and this picture are kept, whatever
                    // else the query returned.
                    List<PersonalPost> list = loaded
                        .Where(item => item.CommentSourcePostId == source.Id && item.CommentAttachmentId == imageId)
                        .ToList();
                    // The signature covers the revision, CanComment and every comment field that
                    // gets serialized. Setting Signature to "" elsewhere forces the next load to
                    // rebuild the rows.
                    string text = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        current.Revision,
                        current.CanComment,
                        Items = list
                    });
                    if (text != state.Signature)
                    {
                        state.Signature = text;
                        state.Rows.Children.Clear();
                        if (list.Count == 0)
                        {
                            state.Rows.Children.Add(MainWindow.AdminText("No comments yet.", false));
                        }
                        // Sequence sets the display order, whatever order the pages arrived in.
                        foreach (PersonalPost comment in list.OrderBy(item => item.Sequence))
                        {
                            CommentReply reply = new CommentReply();
                            reply.discussion = this;
                            reply.item = comment;
                            StackPanel stackPanel = new StackPanel();
                            // Direct replies to the post or to its root sit flush left. Any deeper
                            // reply is indented by 16.
                            bool topLevel = comment.ReplyToId == source.Id || comment.ReplyToId == rootId;
                            stackPanel.Margin = new Thickness(topLevel ? 0.0 : 16.0, 8.0, 0.0, 8.0);
                            TextBlock textBlock = MainWindow.AdminText(comment.DisplayName + " · " + comment.CreatedAtUtc.ToLocalTime().ToString("g"), false);
                            textBlock.FontWeight = FontWeights.SemiBold;
                            stackPanel.Children.Add(textBlock);
                            // A deleted comment shows the deletion notice. A blocked or held
                            // comment shows the content-settings notice. Otherwise the text is
                            // shown, with null drawn as empty.
                            stackPanel.Children.Add(MainWindow.AdminText((!comment.Deleted) ? ((!comment.Blocked && !comment.Held) ? (comment.Text ?? "") : "This comment is hidden by your content settings.") : "This comment was deleted.", false));
                            if (!comment.Deleted && !comment.Blocked && !comment.Held)
                            {
                                if (comment.CanComment)
                                {
                                    Button button = MainWindow.ChatButton("Reply");
                                    button.Click += reply.OnReplyClick;
                                    stackPanel.Children.Add(button);
                                }
                                // Comment reactions receive the picture context, so they are tied
                                // to this picture.
                                window.AddPersonalPostReactions(state, comment, stackPanel, null, null, imageContext);
                            }
                            state.Rows.Children.Add(stackPanel);
                        }
                        rootReactions.Children.Clear();
                        rootReactions.Children.Add(MainWindow.AdminText("Picture Reactions", false));
                        // The picture's own reactions are attached to the post returned by the
                        // load, together with imageId and imageAccess.
                        window.AddPersonalPostReactions(state, current, rootReactions, imageId, imageAccess, null);
                    }
                    // The input state and the button state are refreshed after every successful
                    // load, even when the rows were not rebuilt.
                    send.IsEnabled = draft.IsEnabled = current.CanComment;
                    // page is null only when pageCount is below 1. Otherwise it holds the last
                    // page fetched.
                    more.Visibility = page?.HasMore == true ? Visibility.Visible : Visibility.Collapsed;
                    state.Status.Text = current.CanComment ? "" : "Comments are closed on this post.";
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    // Clearing the signature makes the next successful poll rebuild everything
                    // that was just cleared.
                    if (IsCurrent())
                    {
                        state.Rows.Children.Clear();
                        rootReactions.Children.Clear();
                        state.Signature = "";
                        send.IsEnabled = false;
                        state.Status.Text = MainWindow.Friendly(ex);
                    }
                }
                finally
                {
                    // The flag is cleared on every path, including an early return, so later ticks
                    // can load again.
                    loading = false;
                }
            }

            internal async Task SendAsync()
            {
                // A disabled send button also covers the case where comments are closed or the
                // last load failed.
                if (!IsCurrent() | sending || !send.IsEnabled || string.IsNullOrWhiteSpace(draft.Text))
                {
                    return;
                }
                string body = draft.Text;
                // The attempt key joins the reply target and the text. A retry of the same comment
                // to the same target reuses attemptId, while any change gets a new id.
                string text = parent.ToString() + "/" + body;
                if (text != attemptText)
                {
                    attemptId = Guid.NewGuid();
                    attemptText = text;
                }
                // While sending is set, every LoadAsync call, from the timer or elsewhere, returns
                // at once.
                sending = true;
                send.IsEnabled = false;
                bool sent = false;
                try
                {
                    try
                    {
                        // The comment is created as a reply to parent, carrying imageId, the
                        // source post id and the picture context.
                        await owner.Profile.Client.Post<PersonalPost>("api/posts", new PersonalPostCreate(attemptId, body, null, parent, null, null, true, null, imageId, source.Id, imageContext), cancellation.Token);
                        if (!IsCurrent())
                        {
                            return;
                        }
                        // The draft is cleared only if the user has not edited it while the
                        // request was pending.
                        if (draft.Text == body)
                        {
                            draft.Clear();
                        }
                        attemptText = "";
                        parent = source.Id;
                        // Clearing the signature forces the reload below to rebuild the rows so
                        // the new comment appears.
                        state.Signature = "";
                        sent = true;
                        window.InvalidatePostNotificationPreviews();
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                    }
                    catch (Exception ex)
                    {
                        if (IsCurrent())
                        {
                            // The draft and attemptText are kept, so pressing Comment again
                            // resends under the same attemptId.
                            state.Status.Text = MainWindow.Friendly(ex) + " Your comment is still here.";
                        }
                    }
                }
                finally
                {
                    // sending must be cleared before RefreshAsync runs; otherwise the load would
                    // return at once.
                    sending = false;
                    if (IsCurrent())
                    {
                        if (sent)
                        {
                            // After a success, the send button is left disabled here. The reload
                            // then enables it again from CanComment.
                            await RefreshAsync();
                        }
                        else
                        {
                            // After a failure or a cancellation, the button is enabled again so
                            // the user can retry.
                            send.IsEnabled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ties one comment to its Reply button, so a click passes that comment to the discussion.
        /// </summary>
        private sealed class CommentReply
        {
            public PersonalPost item;

            public MainWindow.PictureDiscussion discussion;

            public CommentReply()
            {
            }

            internal void OnReplyClick(object sender, RoutedEventArgs e)
            {
                discussion.ReplyTo(item);
            }
        }

        /// <summary>
        /// Holds the state shared by a draft's picture browse button and the handlers it starts.
        /// </summary>
        private sealed class PostPictureBrowse
        {
            public Button browse;

            public MainWindow owner;

            public PostImageComposer draft;

            public TextBlock status;

            public ProfileView view;

            public TextBox input;

            public Func<Task> chooseLibrary;

            public Func<bool> draftCurrent;

            public Func<Task> chooseFiles;

            public Action<string> report;

            public PostPictureBrowse()
            {
            }

            /// <summary>
            /// The library and file delegates, and the report callback, are created on the first
            /// click and reused after that.
            /// </summary>
            internal void OnBrowseClick(object sender, RoutedEventArgs e)
            {
                Button button = browse;
                Func<Task> library = chooseLibrary;
                if (library == null)
                {
                    library = chooseLibrary = new Func<Task>(ChooseLibrary);
                }
                Func<Task> files = chooseFiles;
                if (files == null)
                {
                    files = chooseFiles = new Func<Task>(ChooseFilesAsync);
                }
                MainWindow.ShowPictureSources(button, library, files, report ?? (report = new Action<string>(Report)));
            }

            internal Task ChooseLibrary()
            {
                return owner.ChoosePostLibrary(draft, status);
            }

            internal async Task ChooseFilesAsync()
            {
                // While the draft is still preparing a picture, a second pick is refused and a
                // message says so.
                if (draft.Busy)
                {
                    status.Text = "A picture is still being prepared. You can keep writing while it finishes.";
                    return;
                }
                if (!owner.PostDraftCurrent(draft))
                {
                    return;
                }
                // A null account counts as not allowed.
                if (owner.account?.CanExchangeImages != true)
                {
                    status.Text = "Image sharing is available only to adult accounts after age setup.";
                    return;
                }
                status.Text = "Opening the picture chooser…";
                Microsoft.Win32.OpenFileDialog openFileDialog = await MainWindow.CreatePicturePicker(draft.Store);
                // Opening the picker is awaited, so the draft is checked again before the dialog
                // is shown.
                if (!owner.PostDraftCurrent(draft))
                {
                    return;
                }
                bool? result;
                try
                {
                    result = ValbenixDialog.ShowFileDialog(openFileDialog, view.Window, "image-upload");
                }
                finally
                {
                    // This runs in a finally block, so focus goes back to the composer even if
                    // showing the dialog throws.
                    MainWindow.RestorePictureComposerFocus(input, draftCurrent ?? (draftCurrent = new Func<bool>(IsDraftCurrent)));
                }
                // A null dialog result is treated the same as a cancel.
                if (result.GetValueOrDefault())
                {
                    if (!owner.PostDraftCurrent(draft))
                    {
                        return;
                    }
                    await owner.StagePostFiles(draft, openFileDialog.FileNames, status);
                }
                else if (owner.PostDraftCurrent(draft))
                {
                    status.Text = "No pictures selected. Your draft is unchanged.";
                }
            }

            internal bool IsDraftCurrent()
            {
                return owner.PostDraftCurrent(draft);
            }

            internal void Report(string message)
            {
                status.Text = message;
            }

            internal void OnDiscard(object sender, EventArgs e)
            {
                owner.DiscardPostImages(draft);
            }
        }

        private sealed partial class PostImageGallery
        {
            public PersonalPostView state;

            public bool checking;

            public MainWindow owner;

            public PersonalPost post;

            public bool reveal;

            /// <summary>
            /// epoch is passed unchanged to both showing and checking the image, together with the
            /// post and the reveal flag.
            /// </summary>
            public int epoch;

            public Guid? selected;

            public int navigationEpoch;

            public (Grid, Grid, StackPanel) layout;

            public StackPanel images;

            public Button previous;

            public int index;

            public Button next;

            public List<PersonalPostAttachment> entries;

            public TextBlock count;

            public Grid overlay;

            public PostImageGallery()
            {
            }

            /// <summary>
            /// The current index is passed in, so the navigation handlers change index first and
            /// then call this.
            /// </summary>
            internal Task ShowAsync() => owner.ShowPostImageAsync(state, post, overlay, images, count, previous, next, layout, entries, index, reveal, epoch, this);

            internal void Close()
            {
                MainWindow.ClosePostImageGallery(state);
            }

            internal void OnCloseClick(object sender, RoutedEventArgs e)
            {
                MainWindow.ClosePostImageGallery(state);
            }

            /// <summary>
            /// The checking flag keeps a new check from starting while one is still awaiting. A
            /// stale result or any exception closes the gallery.
            /// </summary>
            internal async void OnCurrentCheck(object sender, EventArgs e)
            {
                if (checking)
                {
                    return;
                }
                checking = true;
                try
                {
                    if (!(await owner.PostImageStillCurrent(state, post, reveal, epoch)))
                    {
                        MainWindow.ClosePostImageGallery(state);
                    }
                }
                catch
                {
                    MainWindow.ClosePostImageGallery(state);
                }
                finally
                {
                    checking = false;
                }
            }

            /// <summary>
            /// Returns false when nothing is selected. Otherwise it compares the attachment id with
            /// the selected id.
            /// </summary>
            internal bool IsSelected(PersonalPostAttachment item)
            {
                Guid id = item.Id;
                Guid? guid = selected;
                if (!guid.HasValue)
                {
                    return false;
                }
                return id == guid.GetValueOrDefault();
            }

            internal async void OnPreviousClick(object sender, RoutedEventArgs e)
            {
                // On the first image this does nothing, so the index never goes below zero.
                if (index <= 0)
                {
                    return;
                }
                index--;
                await ShowAsync();
            }

            internal async void OnNextClick(object sender, RoutedEventArgs e)
            {
                // On the last image this does nothing, so the index stays inside entries.
                if (index >= entries.Count - 1)
                {
                    return;
                }
                index++;
                await ShowAsync();
            }
        }
    }
}
