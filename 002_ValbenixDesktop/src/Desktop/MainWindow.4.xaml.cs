using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    private sealed partial class ReportedMessageRow
    {
        internal void MarkRemoved()
        {
            @remove.IsEnabled = false;
            @remove.Content = "Message Removed";
            caption.Text += " · Removed";
        }

        internal async void ShowAttachment(object sender, RoutedEventArgs e)
        {
            if (!gff.geq())
            {
                return;
            }
            await gff.geo.ShowAdminAttachmentViewer(new AdminMessage(message.Id, message.SenderId, Guid.Empty, message.Username, message.DisplayName, "", "", message.At, message.Revision, message.Versions, message.Deleted, default(DateTime?), true, message.Attachment));
        }
    }

    private sealed class ReportedImageLink
    {
        public Guid attachment;

        public ReportedMessageRow row;

        internal async void ShowImage(object sender, RoutedEventArgs e)
        {
            if (!row.gff.geq())
            {
                return;
            }
            Guid? conversation = row.page.Report.SourceKind == "personal-post" ? row.gff.reportId : null;
            await row.gff.geo.ShowReportedRoomImage(attachment, row.gff.owner, row.gff.client, conversation, row.gff.reportId);
        }
    }

    private sealed class InvestigationResponseComposer
    {
        public (Guid Friend, Guid Report) draftKey;

        public TextBox message;

        public ComboBox recipients;

        public bool sending;

        public bool uncertain;

        public Guid responseId;

        public Button revise;

        public Button send;

        public TextBlock feedback;

        public InvestigationConversationPage page;

        public MainWindow.aaf investigation;

        internal void SaveDraft()
        {
            investigation.geo.investigationResponseDrafts[draftKey] = (message.Text, (recipients.SelectedItem as ComboBoxItem)?.Tag as string ?? "Reporter");
        }

        internal void MessageChanged(object sender, TextChangedEventArgs e)
        {
            SaveDraft();
        }

        internal void RecipientChanged(object sender, SelectionChangedEventArgs e)
        {
            SaveDraft();
        }

        internal void Revise(object sender, RoutedEventArgs e)
        {
            if (!investigation.geq() | sending)
            {
                return;
            }
            uncertain = false;
            responseId = Guid.NewGuid();
            message.IsReadOnly = false;
            recipients.IsEnabled = true;
            revise.Visibility = Visibility.Collapsed;
            send.Content = "Send Response";
            feedback.Text = "The earlier response may already have arrived. This will send a separate response.";
        }

        internal async void Send(object sender, RoutedEventArgs e)
        {
            if (!investigation.geq() | sending)
            {
                return;
            }
            string text = message.Text.Trim();
            if (text.Length == 0)
            {
                feedback.Text = "Enter a response first.";
                message.Focus();
                return;
            }
            string recipient = (recipients.SelectedItem as ComboBoxItem)?.Tag as string ?? "Reporter";
            sending = true;
            investigation.geo.investigationWritesInFlight = investigation.geo.investigationWritesInFlight + 1;
            send.IsEnabled = false;
            message.IsReadOnly = true;
            recipients.IsEnabled = false;
            try
            {
                await investigation.client.Post($"api/admin/reports/{investigation.reportId}/contact", new InvestigationContactSubmission(responseId, recipient, text));
                if (!investigation.geq())
                {
                    return;
                }
                feedback.Text = "Response sent to " + ((recipient == "Reporter") ? MainWindow.Person(page.Reporter) : MainWindow.Person(page.Reported)) + ".";
                uncertain = false;
                message.Clear();
                investigation.geo.investigationResponseDrafts.Remove(draftKey);
                responseId = Guid.NewGuid();
                revise.Visibility = Visibility.Collapsed;
                send.Content = "Send Response";
            }
            catch (Exception ex)
            {
                if (investigation.geq())
                {
                    uncertain = true;
                    feedback.Text = "Delivery could not be confirmed. Retry sends this same response. " + MainWindow.Friendly(ex);
                    send.Content = "Retry Response";
                    revise.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                investigation.geo.investigationWritesInFlight = investigation.geo.investigationWritesInFlight - 1;
                sending = false;
                if (investigation.geq())
                {
                    send.IsEnabled = true;
                    message.IsReadOnly = uncertain;
                    recipients.IsEnabled = !uncertain;
                }
            }
        }
    }

    private sealed class MemberWelcomeCard
    {
        public Button dismiss;

        public Button done;

        public TextBlock status;

        public Button open;

        public MainWindow window;

        public AdminUser member;

        internal void ShowState(string state)
        {
            dismiss.Visibility = done.Visibility = (state == "Pending") ? Visibility.Visible : Visibility.Collapsed;
            status.Text = (state == "Pending") ? "Welcome this new member — they have not been marked as welcomed." : ((state == "Welcomed") ? "Welcomed" : "Welcome Reminder Dismissed");
        }

        internal async void OpenConversation(object sender, RoutedEventArgs e)
        {
            open.IsEnabled = false;
            try
            {
                await window.OpenMemberWelcomeConversation(member);
            }
            finally
            {
                open.IsEnabled = true;
            }
        }

        internal async Task ChangeWelcome(string state)
        {
            Account owner = window.account;
            ApiClient client = window.api;
            if (!MainWindow.IsFeatureRequestOwner(owner) || client == null)
            {
                return;
            }
            done.IsEnabled = dismiss.IsEnabled = false;
            try
            {
                await client.Post($"api/admin/users/{member.UserId}/welcome", new MemberWelcomeChange(state));
                if (window.account?.UserId != owner.UserId || window.api != client)
                {
                    return;
                }
                ShowState(state);
                window.adminStatus.Text = (state == "Welcomed") ? "Member marked as welcomed." : "Welcome reminder dismissed.";
            }
            catch (Exception exception)
            {
                if (window.account?.UserId == owner.UserId && window.api == client)
                {
                    window.adminStatus.Text = MainWindow.Friendly(exception);
                }
            }
            finally
            {
                done.IsEnabled = dismiss.IsEnabled = true;
            }
        }

        internal async void MarkWelcomed(object sender, RoutedEventArgs e)
        {
            await ChangeWelcome("Welcomed");
        }

        internal async void DismissWelcome(object sender, RoutedEventArgs e)
        {
            await ChangeWelcome("Dismissed");
        }
    }

    private sealed class MemberWelcomeScope
    {
        public MainWindow window;

        public Account owner;

        public ApiClient client;

        public LocalStore store;

        public AdminUser member;

        internal bool IsCurrent()
        {
            Guid? userId = window.account?.UserId;
            return userId.GetValueOrDefault() == owner.UserId & userId.HasValue && window.api == client && window.local == store;
        }

        internal bool IsMemberFriend(Friend f)
        {
            return f.UserId == member.UserId;
        }

        internal bool IsMemberTile(FriendTile f)
        {
            return f.UserId == member.UserId;
        }
    }

    private sealed class MentionPageLoader
    {
        public ApiClient client;

        public CancellationToken token;

        public Func<bool> current;

        public MainWindow window;

        internal async Task<ConversationAttentionPage> LoadPage(long before)
        {
            ConversationAttentionPage page = await client.Get<ConversationAttentionPage>($"api/mention-notifications?before={before}", token);
            if (!current())
            {
                return page;
            }
            HashSet<Guid> ids = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(page.Items, (ConversationAttentionNotification x) => x.Attention.Id));
            foreach ((ConversationAttentionNotification Notification, DateTime CachedAtUtc) item in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(window.mentionNotificationCache.Values, x => (before == 0L || x.Item1.Attention.Sequence < before) && (!page.HasMore || x.Item1.Attention.Sequence >= page.Next))))
            {
                if (!ids.Contains(item.Notification.Attention.Id))
                {
                    window.mentionNotificationCache.Remove(item.Notification.Attention.Id);
                }
            }
            foreach (ConversationAttentionNotification notification in page.Items)
            {
                window.mentionNotificationCache[notification.Attention.Id] = (notification, DateTime.UtcNow);
            }
            return page;
        }
    }

    /// <summary>The session a notification was opened in: its client, account and local store.</summary>
    private struct NotificationSession
    {
        public ApiClient client;

        public Account owner;

        public LocalStore store;
    }

    private sealed class MentionNotificationItem
    {
        public Func<bool> current;

        public MainWindow window;

        public MessageAttention attention;

        internal async void Open(object sender, RoutedEventArgs e)
        {
            if (!current())
            {
                return;
            }
            MainWindow.NotificationSession session = default;
            session.client = window.api;
            if (session.client == null)
            {
                return;
            }
            session.owner = window.account;
            if (session.owner == null)
            {
                return;
            }
            session.store = window.local;
            if (session.store == null)
            {
                return;
            }
            if (!await window.OpenConversationNotification(attention.Scope, attention.ContextId))
            {
                return;
            }
            if (!IsCurrent(ref session))
            {
                return;
            }
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8.0));
            try
            {
                await session.client.Post("api/mention-notifications/read", new ConversationAttentionRead(attention.Id, attention.Revision), timeout.Token);
                if (IsCurrent(ref session))
                {
                    await window.RefreshPostNotifications(false);
                }
            }
            catch (Exception exception)
            {
                if (IsCurrent(ref session))
                {
                    window.Status("Could not mark this notification read. " + MainWindow.Friendly(exception));
                }
            }
        }

        internal bool IsCurrent(ref MainWindow.NotificationSession session)
        {
            if (window.api == session.client)
            {
                Guid? userId = window.account?.UserId;
                if (userId.GetValueOrDefault() == session.owner.UserId & userId.HasValue)
                {
                    return window.local == session.store;
                }
            }
            return false;
        }
    }

    private sealed class DraftMentionLookup
    {
        public MainWindow window;

        public ApiClient client;

        public LocalStore store;

        public Guid? owner;

        public Guid friend;

        internal bool IsCurrent()
        {
            if (window.api == client && window.local == store)
            {
                Account account = window.account;
                bool sameOwner = account == null ? !owner.HasValue : owner.HasValue && account.UserId == owner.GetValueOrDefault();
                if (sameOwner)
                {
                    Guid? draftFriend = window.draftFriend;
                    if (draftFriend.HasValue && draftFriend.GetValueOrDefault() == friend && window.FriendsList.SelectedItem is Friend selected)
                    {
                        return selected.UserId == friend;
                    }
                }
            }
            return false;
        }

        internal async Task<IReadOnlyList<MentionCandidate>> FindCandidates(string prefix, CancellationToken cancellation)
        {
            if (!IsCurrent())
            {
                return Array.Empty<MentionCandidate>();
            }
            List<MentionCandidate> candidates = await client.Get<List<MentionCandidate>>($"api/conversations/direct/{friend}/mentions?prefix={Uri.EscapeDataString(prefix)}", cancellation);
            if (!IsCurrent())
            {
                return Array.Empty<MentionCandidate>();
            }
            return candidates;
        }
    }

    private sealed class MessageImagePicker
    {
        public MainWindow window;

        public Account owner;

        public LocalStore store;

        public ApiClient client;

        public Guid friend;

        internal bool IsCurrent()
        {
            Guid? userId = window.account?.UserId;
            Guid? userId2 = owner?.UserId;
            if (userId.GetValueOrDefault() == userId2.GetValueOrDefault() & userId.HasValue == userId2.HasValue && window.local == store && window.api == client && window.FriendsList.SelectedItem is Friend selected)
            {
                return selected.UserId == friend;
            }
            return false;
        }

        internal Task ChooseFromLibrary()
        {
            return window.ChooseMessageLibrary(friend, IsCurrent);
        }

        internal async Task ChooseFromPc()
        {
            if (!IsCurrent())
            {
                return;
            }
            await window.ChooseMessageImagesFromPc();
        }
    }

    private sealed class AttachmentStagingCheck
    {
        public MainWindow window;

        public Account owner;

        public LocalStore store;

        public ApiClient client;

        public Guid friend;

        public long generation;

        internal bool IsCurrent()
        {
            Guid? userId = window.account?.UserId;
            Guid? userId2 = owner?.UserId;
            if (userId.GetValueOrDefault() == userId2.GetValueOrDefault() & userId.HasValue == userId2.HasValue && window.local == store && window.api == client)
            {
                if (window.FriendsList.SelectedItem is Friend selected && selected.UserId == friend)
                {
                    return window.AttachmentStagingGeneration(owner.UserId, friend) == generation;
                }
            }
            return false;
        }
    }
}
