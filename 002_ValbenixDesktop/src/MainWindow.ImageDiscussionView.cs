/*
 * Shows and updates the comments, replies and reactions under one chat picture, working through
 * the view's ApiClient and LocalStore. LoadImageDiscussionAsync reads the comment pages, redraws
 * the rows only when the serialized list has changed, and then queries the picture's reactions.
 * SendImageDiscussionAsync posts a comment as a room or direct-chat message, refreshes the chat
 * and then reloads the thread. The loading, sending and reacting flags keep these calls from
 * overlapping. Available is checked again after server replies, so a view that was closed or
 * switched stops updating the screen.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
  /// <summary>Comments, replies and reactions under one picture of a direct or group chat (created by MountConversationImageDiscussion).</summary>
  private sealed class ImageDiscussionView
  {
  public MainWindow window = null!;
  public ApiClient client = null!;
  public LocalStore store = null!;
  public Guid user;
  public Guid? room;
  public Guid friend;
  public ImageDiscussionContext image = null!;
  public Panel parent = null!;
  public Func<bool> valid = null!;
  public Action? closeUnavailable;
  public ImageDiscussionDraft saved = null!;
  public string key = "";
  public string? token;
  public string path = "";
  public readonly CancellationTokenSource cancellation = new();
  public bool stopped, loading, sending, reacting;
  public int pages = 1;
  public string signature = "";
  public StackPanel rows = null!;
  public Button older = null!, send = null!;
  public TextBox input = null!;
  public TextBlock status = null!, target = null!;
  public WrapPanel reactions = null!;
  public List<MessageReaction> reactionValues = [];
  public MessageReactionSummary? imageReactionSummary;
  public List<Guid> visibleReactionIds = [];
  public DateTime reactionVisibleSince = DateTime.MaxValue;

  /// <summary>
  /// The view counts as usable only while it is not stopped, the valid callback agrees, the window
  /// still uses this same client, and the signed-in account is still the user the view was built
  /// for.
  /// </summary>
  bool Available => !stopped && valid() && ReferenceEquals(window.api, client) && window.account?.UserId == user;

  // The draft (text and the comment it replies to) stays on this device until it is sent or cleared.
  internal void SaveDraft()
  {
    saved.Text = input.Text;
    // A draft is kept if it has text or replies to a comment rather than to the picture itself; an
    // empty top-level draft removes the entry. The store is written on every call.
    if (!string.IsNullOrWhiteSpace(saved.Text) || saved.Parent != image.MessageId) store.Data.ImageDiscussionDrafts[key] = saved;
    else store.Data.ImageDiscussionDrafts.Remove(key);
    store.Save();
  }

  ImageCommentRow ConversationRow(HistoryRecord item)
  {
    // Held, blocked or banned-author content is shown as hidden, and such rows get neither Reply
    // nor reactions.
    var hidden = item.ContentHeld || item.ContentBlocked || item.AuthorBanned;
    var name = item.From == user ? "You" : window.friends.FirstOrDefault(f => f.UserId == item.From)?.DisplayName ?? item.Person;
    var text = item.Deleted ? "Comment deleted." : hidden ? "Comment hidden by your settings." : item.Versions.LastOrDefault()?.Text ?? "";
    // The time comes from SentAtUtc, or the first version when that is missing. A comment that is
    // not a reply gets the picture's message id as its parent, which later decides its
    // indentation.
    return new ImageCommentRow(item.Id, name, text, item.SentAtUtc ?? item.Versions[0].At, item.Reply?.MessageId ?? image.MessageId, item.Revision, !item.Deleted && !hidden);
  }

  // A sent comment is a message of the chat too: the chat is brought up to date.
  async Task RefreshConversationAsync()
  {
    // A room chat is reloaded only if its window is open; a direct chat is brought up to date by
    // polling.
    if (room is Guid roomId) { if (window.roomWindows.TryGetValue(roomId, out var chat)) await window.LoadRoom(chat, false); }
    else await window.Poll(false);
  }

  void RenderImageReactions()
  {
    reactions.Children.Clear();
    // Builds one button per reaction choice, adding the count when it is above zero. A button the
    // user already chose is highlighted, and clicking it sends the opposite state (selected
    // becomes removed).
    foreach (var (kind, emoji, name) in MessageReactionChoices)
    {
      var value = reactionValues.FirstOrDefault(v => v.Key == kind);
      var mine = value?.Mine == true;
      var button = new Button
      {
        Content = emoji + (value?.Count > 0 ? " " + value.Count : ""), Margin = new(0, 0, 4, 4), Padding = new(6, 2, 6, 2),
        IsEnabled = !reacting, Background = ThemePalette.Brush(mine ? "Notice" : "Surface"),
        ToolTip = ImageReactionLabel(imageReactionSummary!, kind, (mine ? "Remove " : "React ") + "(" + name + ")")
      };
      System.Windows.Automation.AutomationProperties.SetName(button, $"({name}){(value?.Count > 0 ? " · " + value.Count : "")}{(mine ? " · Selected" : "")}");
      button.Click += async (_, _) => await ReactAsync(kind, !mine);
      reactions.Children.Add(button);
    }
  }

  async Task ReactAsync(string kind, bool selected)
  {
    if (!Available || reacting) return;
    // Setting the flag and redrawing disables every reaction button before the request goes out,
    // so a second click cannot send a conflicting change.
    reacting = true;
    RenderImageReactions();
    try
    {
      var summary = await client.Post<MessageReactionSummary>($"{path}/image-reactions", new ImageDiscussionReaction(image, new MessageReactionChange(kind, selected, image.Revision, image)), cancellation.Token);
      if (!Available) return;
      reactionValues = summary.Reactions;
      imageReactionSummary = summary;
      status.Text = selected ? "Reaction added." : "Reaction removed.";
    }
    catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    catch (Exception error) { if (Available) status.Text = "Could not update the reaction. " + Friendly(error); }
    finally
    {
      reacting = false;
      // The buttons are redrawn after both success and failure so that they are enabled again.
      if (Available) RenderImageReactions();
    }
  }

  internal async Task LoadImageDiscussionAsync()
  {
    // A load is skipped while a send is running; the send reloads the thread itself once it ends.
    if (!Available || loading || sending) return;
    loading = true;
    try
    {
      var items = new List<ImageCommentRow>();
      // Every load rereads from the start, with each page's Next feeding the following request.
      // With pages = 3, if the second reply has HasMore false, only two requests are made.
      long cursor = 0;
      var hasMore = false;
      for (var page = 0; page < pages; page++)
      {
        if (room is Guid roomId)
        {
          var response = await client.Post<ImageDiscussionPage<RoomMessage>>($"{path}/image-comments", new ImageDiscussionRead(image, cursor), cancellation.Token);
          cursor = response.Next;
          hasMore = response.HasMore;
          // A room comment shows its text only when ContentState is "visible"; otherwise it is
          // marked deleted or hidden.
          items.AddRange(response.Items.Select(item => new ImageCommentRow(item.Id, item.DisplayName, item.Deleted ? "Comment deleted." : item.ContentState == "visible" ? item.Text ?? "" : "Comment hidden by your settings.", item.CreatedAt, item.ReplyToId, item.Revision, !item.Deleted && item.ContentState == "visible")));
        }
        else
        {
          var response = await client.Post<ImageDiscussionPage<HistoryRecord>>($"{path}/image-comments", new ImageDiscussionRead(image, cursor), cancellation.Token);
          cursor = response.Next;
          hasMore = response.HasMore;
          items.AddRange(response.Items.Select(ConversationRow));
        }
        if (!Available) return;
        if (!hasMore) break;
      }
      // The JSON of all rows serves as a change signature, so an identical reload leaves the
      // existing controls untouched.
      var next = JsonSerializer.Serialize(items);
      if (next != signature)
      {
        signature = next;
        rows.Children.Clear();
        if (items.Count == 0) rows.Children.Add(AdminText("No comments yet."));
        foreach (var item in items.OrderBy(item => item.At))
        {
          // Replies to other comments are indented by 16; comments on the picture itself are not.
          var group = new StackPanel { Margin = new(item.Parent == image.MessageId ? 0 : 16, 8, 0, 8) };
          var author = AdminText(item.Name + " · " + item.At.ToLocalTime().ToString("g"));
          author.FontWeight = FontWeights.SemiBold;
          group.Children.Add(author);
          group.Children.Add(item.Available ? PostAuthorText(item.Text, false) : AdminText(item.Text));
          rows.Children.Add(group);
          if (!item.Available) continue;
          var reply = ChatButton("Reply");
          group.Children.Add(reply);
          reply.Click += (_, _) =>
          {
            // Reply points the draft at this comment and saves it at once, so the target survives
            // a restart.
            saved.Parent = item.Id;
            target.Text = "Replying To " + item.Name;
            SaveDraft();
            input.Focus();
          };
          var reactionPanel = new WrapPanel();
          group.Children.Add(reactionPanel);
          var state = new ReactionSurface
          {
            Panel = reactionPanel,
            Client = client,
            Owner = user,
            Token = token ?? "",
            Message = item.Id,
            Revision = item.Revision,
            Room = room,
            ImageDiscussion = image,
            Current = () => Available && reactionPanel.IsLoaded,
            Feedback = text => status.Text = text
          };
          // The reaction surface is attached when the panel loads. Its Current check uses
          // IsLoaded, so it stops acting once the panel is removed.
          reactionPanel.Loaded += (_, _) => window.AttachReactionSurface(state);
        }
      }
      older.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed;
      send.IsEnabled = true;
      var reactionsInViewport = ImageReactionsInView(reactions);
      var elapsed = DateTime.UtcNow - reactionVisibleSince;
      // Attention ids are sent only when the reaction bar is in view and at least 750 ms have
      // passed since reactionVisibleSince. Because that time is MaxValue whenever the window was
      // inactive or hidden, the elapsed time is then negative and nothing is sent.
      var summary = await client.Post<MessageReactionSummary>($"{path}/image-reactions/query", new ImageDiscussionReaction(image, null, Available && reactionsInViewport && elapsed >= TimeSpan.FromMilliseconds(750) ? visibleReactionIds : null), cancellation.Token);
      // If a reaction change began during the query, the older result is dropped so it cannot
      // overwrite the newer state.
      if (!Available || reacting) return;
      reactionValues = summary.Reactions;
      imageReactionSummary = summary;
      visibleReactionIds = summary.AttentionIds ?? [];
      reactionVisibleSince = Window.GetWindow(parent)?.IsActive == true && parent.IsVisible ? DateTime.UtcNow : DateTime.MaxValue;
      RenderImageReactions();
    }
    catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    catch (Exception error)
    {
      if (!Available) return;
      // Clearing the signature makes the next successful load redraw everything.
      signature = "";
      rows.Children.Clear();
      reactions.Children.Clear();
      send.IsEnabled = false;
      status.Text = Friendly(error);
      closeUnavailable?.Invoke();
    }
    finally { loading = false; }
  }

  internal async Task SendImageDiscussionAsync()
  {
    if (!Available || sending || !send.IsEnabled || string.IsNullOrWhiteSpace(input.Text)) return;
    var text = input.Text;
    var expectedParent = saved.Parent;
    // The attempt id changes only when the parent or the text changes. For example, a failed
    // "P/hi" that is retried unchanged reuses its id, while editing the text creates a new one.
    var fingerprint = expectedParent + "/" + text;
    if (saved.AttemptContent != fingerprint)
    {
      saved.AttemptId = Guid.NewGuid();
      saved.AttemptContent = fingerprint;
    }
    sending = true;
    send.IsEnabled = false;
    var refreshed = false;
    try
    {
      // The draft, including the attempt id, is saved before posting so that a retry after a
      // restart reuses it.
      await store.SaveAsync();
      if (room is Guid roomId) await client.Post<RoomMessage>($"api/rooms/{roomId}/messages", new RoomSend(saved.AttemptId, text, [], expectedParent, image), cancellation.Token);
      else await client.Post("api/history/messages", new HistorySend(saved.AttemptId, friend, Guid.Empty, text, expectedParent, null, null, image), cancellation.Token);
      if (!Available) return;
      refreshed = true;
      // Text typed while the send was running is kept; the box is cleared only if it still holds
      // what was sent.
      if (input.Text == text) input.Clear();
      saved.AttemptContent = "";
      // After sending, the draft goes back to commenting on the picture itself.
      saved.Parent = image.MessageId;
      target.Text = "";
      await RefreshConversationAsync();
      status.Text = "Comment sent.";
      window.RequestCollectionAfterSend();
    }
    catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    catch (Exception error) { if (Available) status.Text = Friendly(error) + " Your comment remains here. Retry sends the same attempt."; }
    finally
    {
      sending = false;
      if (Available)
      {
        send.IsEnabled = true;
        // The reload runs after sending has been reset, because LoadImageDiscussionAsync returns
        // early while a send is in progress.
        if (refreshed) await LoadImageDiscussionAsync();
      }
    }
  }
  }
}
