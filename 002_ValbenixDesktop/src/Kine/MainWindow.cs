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
  private async Task LoadImageDiscussionAsync()
  {
    if (!Available || loading || sending) return;
    loading = true;
    try
    {
      var items = new List<ImageCommentRow>();
      long cursor = 0;
      var hasMore = false;
      for (var page = 0; page < pages; page++)
      {
        if (room is Guid roomId)
        {
          var response = await client.Post<ImageDiscussionPage<RoomMessage>>($"{path}/image-comments", new ImageDiscussionRead(image, cursor), cancellation.Token);
          cursor = response.Next;
          hasMore = response.HasMore;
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
      var next = JsonSerializer.Serialize(items);
      if (next != signature)
      {
        signature = next;
        rows.Children.Clear();
        if (items.Count == 0) rows.Children.Add(AdminText("No comments yet."));
        foreach (var item in items.OrderBy(item => item.At))
        {
          var group = new StackPanel { Margin = new(item.Parent == image.MessageId ? 0 : 16, 8, 0, 8) };
          var author = AdminText(item.Name + " · " + item.At.ToLocalTime().ToString("g"));
          author.FontWeight = FontWeights.SemiBold;
          group.Children.Add(author);
          group.Children.Add(item.Available ? PostAuthorText(item.Text) : AdminText(item.Text));
          rows.Children.Add(group);
          if (!item.Available) continue;
          var reply = ChatButton("Reply");
          group.Children.Add(reply);
          reply.Click += (_, _) =>
          {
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
          reactionPanel.Loaded += (_, _) => images.AttachReactionSurface(state);
        }
      }
      older.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed;
      send.IsEnabled = true;
      var reactionsInViewport = ImageReactionsInView(reactions);
      var elapsed = DateTime.UtcNow - reactionVisibleSince;
      var summary = await client.Post<MessageReactionSummary>($"{path}/image-reactions/query", new ImageDiscussionReaction(image, null, Available && reactionsInViewport && elapsed >= TimeSpan.FromMilliseconds(750) ? visibleReactionIds : null), cancellation.Token);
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
      signature = "";
      rows.Children.Clear();
      reactions.Children.Clear();
      send.IsEnabled = false;
      status.Text = Friendly(error);
      closeUnavailable?.Invoke();
    }
    finally { loading = false; }
  }

  private async Task SendImageDiscussionAsync()
  {
    if (!Available || sending || !send.IsEnabled || string.IsNullOrWhiteSpace(input.Text)) return;
    var text = input.Text;
    var expectedParent = saved.Parent;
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
      await store.SaveAsync();
      if (room is Guid roomId) await client.Post<RoomMessage>($"api/rooms/{roomId}/messages", new RoomSend(saved.AttemptId, text, [], expectedParent, image), cancellation.Token);
      else await client.Post("api/history/messages", new HistorySend(saved.AttemptId, friend, Guid.Empty, text, expectedParent, null, null, image), cancellation.Token);
      if (!Available) return;
      refreshed = true;
      if (input.Text == text) input.Clear();
      saved.AttemptContent = "";
      saved.Parent = image.MessageId;
      target.Text = "";
      await RefreshConversationAsync();
      status.Text = "Comment sent.";
      images.RequestCollectionAfterSend();
    }
    catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    catch (Exception error) { if (Available) status.Text = Friendly(error) + " Your comment remains here. Retry sends the same attempt."; }
    finally
    {
      sending = false;
      if (Available)
      {
        send.IsEnabled = true;
        if (refreshed) await LoadImageDiscussionAsync();
      }
    }
  }
}
