/*
 * A moderation tab edits either safety-signal phrases (guidance false) or community-guidance
 * documents, and typing indicators run for direct and room conversations. Load, OpenDocument, Save
 * and LoadHistory all go through Run, which allows one request at a time and uses an epoch counter
 * so a reset or newer request makes late answers stale. The editor shares draft state (id,
 * revision, chunks, chunkIndex, dirty), and the filling flag stops programmatic edits from
 * counting as unsaved changes. For typing, a timer drives RefreshTyping, which keeps the direct
 * view in step, sends stop pulses and polls snapshots through ReadTyping, while TypingInput sends
 * pulses on keystrokes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class SafetyManagementPanel
    {
        // Safety Signals (guidance == false) edits the phrases that flag messages for review; Community Guidance edits
        // long documents one section at a time. Both list a page of items and show the recorded changes of the open one.
        internal SafetyManagementPanel(MainWindow owner, bool guidance)
        {
            this.owner = owner;
            this.guidance = guidance;
            // The tab starts collapsed; Visit and Reset show it according to Allowed.
            Tab = new TabItem { Header = guidance ? "Community Guidance" : "Safety Signals", Visibility = Visibility.Collapsed };
            rows = new ListBox { DisplayMemberPath = nameof(Row.Label), MinHeight = 220, Margin = new(0, 8, 0, 8) };
            history = new ListBox { DisplayMemberPath = nameof(Row.Label), MinHeight = 120, Margin = new(0, 8, 0, 8) };
            status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
            section = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) };
            // Document titles use CommunityGuidanceLimits.TitleCharacters, while phrases use 160.
            title = Input(guidance ? CommunityGuidanceLimits.TitleCharacters : 160);
            // The body box only ever holds one section; BodyPasting and the splitting in
            // OpenDocument and PasteFullDocument use the same SectionSize.
            body = Input(SectionSize, 320);
            rationale = Input(1000, 80);
            benign = Input(1000, 80);
            note = Input(CommunityGuidanceLimits.NoteCharacters, 60);
            // The first category is the default, and Save falls back to Categories[0] when nothing
            // is selected.
            category = new ComboBox { ItemsSource = SafetySignalMatching.Categories, SelectedIndex = 0, Margin = new(0, 4, 0, 10) };
            enabled = new CheckBox { Content = "Enabled", IsChecked = true, Margin = new(0, 4, 0, 10) };
            archived = new CheckBox { Content = "Archived", Margin = new(0, 4, 0, 10) };
            nextPage = Button("Load More", LoadMore);
            // Load More stays hidden until a loaded page reports HasMore.
            nextPage.Visibility = Visibility.Collapsed;
            previousSection = Button("Previous Section", PreviousSection);
            nextSection = Button("Next Section", NextSection);
            appendSection = Button("Add Section", AddSection);
            actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(Button(guidance ? "New Document" : "New Signal", StartNewDocument));
            actions.Children.Add(Button("Reload", Reload));
            editor = new StackPanel();
            // The section navigation row is only visible for documents.
            sections = new StackPanel { Orientation = Orientation.Horizontal, Visibility = guidance ? Visibility.Visible : Visibility.Collapsed };
            sections.Children.Add(section);
            sections.Children.Add(previousSection);
            sections.Children.Add(nextSection);
            sections.Children.Add(appendSection);
            sections.Children.Add(Button("Paste Full Document", PasteFullDocument));
            Field(guidance ? "Title" : "Phrase", title);
            // Documents get section navigation, a text box and Archived; signals get category,
            // rationale, harmless uses and Enabled.
            if (guidance)
            {
                editor.Children.Add(sections);
                Field("Text", body);
                editor.Children.Add(archived);
            }
            else
            {
                Field("Category", category);
                Field("Why This Phrase Is Flagged", rationale);
                Field("Harmless Uses To Keep In Mind", benign);
                editor.Children.Add(enabled);
            }
            Field("Change Note", note);
            var editorActions = new StackPanel { Orientation = Orientation.Horizontal };
            editorActions.Children.Add(Button("Save", Save));
            editorActions.Children.Add(Button("Discard Draft", DiscardDraft));
            editor.Children.Add(editorActions);
            editor.Children.Add(status);
            editor.Children.Add(new TextBlock { Text = "Recorded Changes", FontWeight = FontWeights.SemiBold, Margin = new(0, 12, 0, 0) });
            var historyActions = new StackPanel { Orientation = Orientation.Horizontal };
            historyActions.Children.Add(Button("Recent Changes", LoadRecentHistory));
            historyActions.Children.Add(Button("Older Changes", LoadOlderHistory));
            if (guidance) historyActions.Children.Add(Button("Read Selected Version", ReadVersion));
            editor.Children.Add(historyActions);
            editor.Children.Add(history);
            var list = new StackPanel { Margin = new(0, 0, 16, 0) };
            list.Children.Add(ScreenHelp.Heading(guidance ? "Community Guidance" : "Safety Signals", guidance
                ? "Documents shown to members. Long documents are edited one section at a time; every saved change is recorded."
                : "Literal phrases that flag a message for review. A signal never blocks a message on its own; every change is recorded."));
            list.Children.Add(actions);
            list.Children.Add(rows);
            list.Children.Add(nextPage);
            var layout = new Grid { Margin = new(16) };
            // The list takes two fifths of the width and the editor three fifths.
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            Grid.SetColumn(editor, 1);
            layout.Children.Add(list);
            layout.Children.Add(editor);
            Tab.Content = new ScrollViewer { Content = layout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            rows.MouseDoubleClick += DocumentDoubleClick;
            // Pasting into the body is checked so a single paste can't push one section past
            // SectionSize.
            DataObject.AddPastingHandler(body, BodyPasting);
            // Text and selection changes mark the draft dirty unless filling is set; the check
            // boxes mark it dirty unconditionally.
            foreach (var box in new[] { title, body, rationale, benign, note }) box.TextChanged += EditorTextChanged;
            category.SelectionChanged += EditorSelectionChanged;
            foreach (var option in new[] { enabled, archived }) { option.Checked += OptionChecked; option.Unchecked += OptionUnchecked; }
            // This starts from an empty draft with one empty section, so chunkIndex 0 is valid
            // from the start.
            ClearDraft();
        }

        /// <summary>
        /// This path is used for listing, opening and saving; LoadHistory writes the same prefixes
        /// out in full.
        /// </summary>
        private string ListPath => guidance ? "api/moderation/community-guidance" : "api/moderation/safety-signals";

        // Shown to administrators and moderators; the first visit loads the list.
        internal async Task Visit()
        {
            // Visibility is recomputed on every visit, but the list is loaded only while loaded is
            // false, which Reset and Reload set.
            Tab.Visibility = Allowed ? Visibility.Visible : Visibility.Collapsed;
            if (!Allowed || loaded) return;
            await Load(false);
        }

        // Signing out or closing forgets everything shown, including an unsaved draft.
        internal void Reset()
        {
            // Bumping epoch makes Current() false for any request in flight, so its answer is
            // dropped instead of filling a signed-out screen.
            epoch++;
            operation?.Cancel();
            operation = null;
            // busy is cleared here because the stale run's finally will not clear it once epoch
            // has moved on.
            busy = false;
            loaded = false;
            next = 0;
            rows.ItemsSource = null;
            nextPage.Visibility = Visibility.Collapsed;
            ClearDraft();
            status.Text = "";
            Tab.Visibility = Allowed ? Visibility.Visible : Visibility.Collapsed;
        }

        // One request at a time, for the signed-in moderator who started it; a newer request or a reset makes it stale.
        private async Task Run(Func<ApiClient, CancellationToken, Func<bool>, Task> work)
        {
            // A call made while another request runs returns at once and is not queued, so callers
            // that need a follow-up request must await this one first.
            if (busy || !Allowed || owner.api is not { } client) return;
            var user = owner.account?.UserId;
            // Each run takes a ticket; a later Reset or run raises epoch past it.
            var mine = ++epoch;
            // Each request gets 30 seconds before its token cancels.
            var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            operation = cancellation;
            // A run is current only while its ticket is newest, the same ApiClient instance and
            // user are signed in, and access is still allowed; work checks this after every await
            // before touching the screen.
            bool Current() => mine == epoch && ReferenceEquals(owner.api, client) && owner.account?.UserId == user && Allowed;
            busy = true;
            try { await work(client, cancellation.Token, Current); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                if (Current()) status.Text = "The host took too long to answer. Please try again.";
            }
            catch (Exception error) { if (Current()) status.Text = Friendly(error); }
            finally
            {
                // After a Reset, a new run may already have set busy, so an older run must not
                // clear it.
                if (mine == epoch) busy = false;
                // operation is only cleared if it still points at this run's source.
                if (ReferenceEquals(operation, cancellation)) operation = null;
                cancellation.Dispose();
            }
        }

        // True when there is nothing unsaved, or the moderator agrees to lose it.
        private bool Discard() => !dirty || ValbenixDialog.Confirm(owner, "Discard your unsaved changes?", "Unsaved Changes",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, "safety-management-discard") == MessageBoxResult.Yes;

        private void ClearDraft()
        {
            // filling is held for the whole reset so clearing the boxes doesn't set dirty; dirty
            // is cleared last because the check boxes' handlers ignore filling.
            filling = true;
            id = null;
            revision = 0;
            auditNext = 0;
            title.Clear(); rationale.Clear(); benign.Clear(); note.Clear();
            category.SelectedIndex = 0;
            enabled.IsChecked = true;
            archived.IsChecked = false;
            // One empty section keeps ShowSection's chunks[chunkIndex] in range.
            chunks = [""];
            chunkIndex = 0;
            history.ItemsSource = null;
            filling = false;
            ShowSection();
            dirty = false;
        }

        private Task Load(bool more) => Run(async (client, ct, current) =>
        {
            // A first load asks for before=0; Load More passes the cursor the previous page
            // returned in Next.
            var before = more ? next : 0L;
            List<Row> page;
            bool hasMore;
            if (guidance)
            {
                var result = await client.Get<CommunityGuidancePage>($"{ListPath}?before={before}", ct);
                if (!current()) return;
                // A label reads, for example, "Title · r3 · archived".
                page = result.Items.Select(x => new Row($"{x.Title} · r{x.Revision}{(x.Archived ? " · archived" : "")}", x)).ToList();
                next = result.Next; hasMore = result.HasMore;
            }
            else
            {
                var result = await client.Get<SafetySignalPage>($"{ListPath}?before={before}", ct);
                if (!current()) return;
                // A disabled signal's label ends in " · off".
                page = result.Items.Select(x => new Row($"{x.Phrase} · {x.Category}{(x.Enabled ? "" : " · off")}", x)).ToList();
                next = result.Next; hasMore = result.HasMore;
            }
            // Load More appends to the rows already shown; otherwise the page replaces them.
            // ToList always gives the ListBox a new list.
            rows.ItemsSource = more && rows.ItemsSource is IEnumerable<Row> shown ? shown.Concat(page).ToList() : page;
            nextPage.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed;
            loaded = true;
            // The "nothing yet" message appears only for an empty first page, not an empty
            // follow-up page.
            status.Text = page.Count == 0 && !more ? (guidance ? "No documents yet." : "No safety signals yet.") : "";
        });

        private async Task OpenSelected()
        {
            // Nothing opens while a request runs, when no row is selected, or when the moderator
            // keeps an unsaved draft.
            if (busy || rows.SelectedItem is not Row { Value: var value } || !Discard()) return;
            // Documents are fetched in full from the host, while signals are filled straight from
            // the list item without a request.
            if (value is CommunityGuidanceSummary summary) { await OpenDocument(summary.Id, summary.Revision, false); return; }
            if (value is not SafetySignal signal) return;
            filling = true;
            id = signal.Id; revision = signal.Revision;
            title.Text = signal.Phrase; rationale.Text = signal.Rationale; benign.Text = signal.BenignContext; note.Clear();
            category.SelectedItem = signal.Category;
            enabled.IsChecked = signal.Enabled;
            // The previous item's history no longer applies, so it is cleared and its cursor
            // reset.
            history.ItemsSource = null; auditNext = 0;
            filling = false;
            // dirty is cleared after filling because setting Enabled marks the draft dirty even
            // while filling.
            dirty = false;
            status.Text = $"Editing “{signal.Phrase}”, changed by {signal.ChangedByName} on {signal.ChangedAtUtc.ToLocalTime():g}.";
        }

        // Opens a document (or one of its recorded versions, to read or restore) into the editor.
        private Task OpenDocument(Guid documentId, long at, bool version) => Run(async (client, ct, current) =>
        {
            // Reading a version fetches that revision's text; otherwise the current document is
            // fetched.
            var document = await client.Get<CommunityGuidanceDocument>(version
                ? $"{ListPath}/{documentId}/versions/{at}" : $"{ListPath}/{documentId}", ct);
            if (!current()) return;
            filling = true;
            id = document.Summary.Id;
            // Saving a version read from the history restores it over the current text.
            revision = version && rows.ItemsSource is IEnumerable<Row> shown
                && shown.Select(x => x.Value).OfType<CommunityGuidanceSummary>().FirstOrDefault(x => x.Id == documentId) is { } head
                ? head.Revision : document.Summary.Revision;
            title.Text = document.Summary.Title;
            archived.IsChecked = document.Summary.Archived;
            note.Clear();
            // The body is split into ceil(length / SectionSize) pieces with the remainder in the
            // last, so a body of two and a half sections' length gives three sections. An empty
            // body gives one empty section.
            chunks = document.Body.Length == 0 ? [""]
                : Enumerable.Range(0, (document.Body.Length + SectionSize - 1) / SectionSize)
                    .Select(i => document.Body.Substring(i * SectionSize, Math.Min(SectionSize, document.Body.Length - i * SectionSize))).ToList();
            chunkIndex = 0;
            filling = false;
            ShowSection();
            // A version read from history counts as unsaved, so leaving it asks first and Save
            // restores it.
            dirty = version;
            status.Text = version
                ? $"Showing version {document.Summary.Revision}. Saving makes it the current text."
                : $"Revision {document.Summary.Revision} · {document.Summary.ChangedByName} · {document.Summary.ChangedAtUtc.ToLocalTime():g}";
        });

        private async Task Save()
        {
            // Set only when a current run completes the save.
            var savedNow = false;
            await Run(async (client, ct, current) =>
        {
            // The visible section is written back into chunks before they are joined, or its edits
            // would be lost.
            CaptureSection();
            // A blank note is sent as null.
            var changeNote = string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim();
            if (guidance)
            {
                var saved = await client.Post<CommunityGuidanceDocument>(ListPath,
                    new CommunityGuidanceChange(id, title.Text.Trim(), string.Concat(chunks), changeNote, archived.IsChecked == true, revision), ct);
                if (!current()) return;
                // Id and revision come from the host's answer, so the next save continues from the
                // stored revision.
                id = saved.Summary.Id; revision = saved.Summary.Revision;
            }
            else
            {
                // The phrase goes through SafetySignalMatching.ValidatePhrase, and what it returns
                // is what gets posted.
                var phrase = SafetySignalMatching.ValidatePhrase(title.Text);
                var saved = await client.Post<SafetySignal>(ListPath, new SafetySignalChange(id, phrase,
                    category.SelectedItem as string ?? SafetySignalMatching.Categories[0], rationale.Text.Trim(), benign.Text.Trim(),
                    enabled.IsChecked == true, revision), ct);
                if (!current()) return;
                id = saved.Id; revision = saved.Revision;
            }
            dirty = false;
            // The note is cleared under filling so clearing it doesn't mark the draft dirty again.
            filling = true; note.Clear(); filling = false;
            status.Text = "Saved. The change is recorded with your name.";
            savedNow = true;
        });
            // The list shows the saved title, phrase or state.
            if (savedNow) await Load(false);
        }

        private Task MoveSection(int direction)
        {
            // The current section is saved before moving. Clamp keeps the index in range, so
            // "previous" on section 1 stays on section 1.
            CaptureSection();
            chunkIndex = Math.Clamp(chunkIndex + direction, 0, chunks.Count - 1);
            ShowSection();
            return Task.CompletedTask;
        }

        private void CaptureSection()
        {
            // The guard keeps an index past the end from writing outside the list.
            if (chunkIndex < chunks.Count) chunks[chunkIndex] = body.Text;
        }

        private void ShowSection()
        {
            // The caller's filling state is kept, so ShowSection inside ClearDraft leaves filling
            // set, while navigation restores false after the body is filled and does not mark
            // dirty.
            var wasFilling = filling;
            filling = true;
            body.Text = chunks[chunkIndex];
            filling = wasFilling;
            section.Text = $"Section {chunkIndex + 1} of {chunks.Count}";
            // Previous is disabled on the first section and Next on the last.
            previousSection.IsEnabled = chunkIndex > 0;
            nextSection.IsEnabled = chunkIndex < chunks.Count - 1;
        }

        private Task LoadHistory(bool older) =>
            Run(async (client, ct, current) =>
            {
                if (guidance)
                {
                    // Document history is per document, so a document must be open first; signal
                    // history is a single audit feed for all signals.
                    if (id is not Guid documentId)
                    {
                        status.Text = "Open a document first.";
                        return;
                    }
                    // Recent asks for before=0 and Older passes the cursor from the last history
                    // page. Each page replaces the history list; it is not appended.
                    var page = await Task.Run(
                        () => client.Get<CommunityGuidancePage>(
                            $"api/moderation/community-guidance/{documentId}/versions?before={(older ? auditNext : 0L)}",
                            ct),
                        ct);
                    // The answer is dropped if the run went stale while waiting.
                    if (!current())
                        return;
                    history.ItemsSource = page.Items
                        .Select(x => new Row(
                            $"v{x.Revision} · {x.ChangedByName} · {x.ChangedAtUtc.ToLocalTime():g} · {x.ChangeNote}",
                            x))
                        .ToList();
                    auditNext = page.Next;
                }
                else
                {
                    // The audit page is read from the shared safety-signals audit path, with no
                    // signal id.
                    var page = await client.Get<SafetySignalAuditPage>(
                        $"api/moderation/safety-signals/audit?before={(older ? auditNext : 0L)}",
                        ct);
                    if (!current())
                        return;
                    history.ItemsSource = page.Items
                        .Select(x => new Row(
                            $"{x.AtUtc.ToLocalTime():g} · {x.ActorName} · {x.Action}: {x.Description}",
                            x))
                        .ToList();
                    auditNext = page.Next;
                }
                status.Text = "Showing a bounded page of recorded changes.";
            });

        private Task ReadVersion()
        {
            // Only a selected row from document history, not a signal audit entry, can be opened
            // as a version, and only after any unsaved draft is dealt with.
            if (!busy &&
                history.SelectedItem is Row { Value: CommunityGuidanceSummary summary } &&
                Discard())
                return OpenDocument(summary.Id, summary.Revision, true);
            return Task.CompletedTask;
        }

        private async Task StartNewDocument()
        {
            // An unsaved draft is only cleared once the moderator agrees.
            if (Discard())
                ClearDraft();
            await Task.CompletedTask;
        }

        private async Task Reload()
        {
            // If Load is refused because a run is busy, loaded stays false and the next Visit
            // loads again.
            loaded = false;
            await Load(false);
        }

        private Task LoadMore() => Load(true);

        private async void DocumentDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Errors from the request are handled inside Run and shown in the status line.
            await OpenSelected();
        }

        private void BodyPasting(object sender, DataObjectPastingEventArgs e)
        {
            var text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            // The room left is SectionSize minus the text that stays, counting the selection as
            // replaced. With a 900-character body and 100 selected, a paste may hold up to
            // SectionSize - 800 characters.
            if (text is not null && text.Length > SectionSize - (body.Text.Length - body.SelectionLength))
            {
                e.CancelCommand();
                status.Text = "This text is longer than one section. Use Paste Full Document to replace the document without truncating it.";
            }
        }

        // Replaces the whole document with the clipboard text, split into sections as OpenDocument splits a stored one.
        private Task PasteFullDocument()
        {
            var text = Clipboard.GetText();
            // An empty clipboard leaves the draft untouched.
            if (text.Length == 0) { status.Text = "The clipboard holds no text."; return Task.CompletedTask; }
            // Every section is replaced, so the visible section is not captured first; this does
            // not check busy or ask about unsaved changes.
            chunks = Enumerable.Range(0, (text.Length + SectionSize - 1) / SectionSize)
                .Select(i => text.Substring(i * SectionSize, Math.Min(SectionSize, text.Length - i * SectionSize))).ToList();
            chunkIndex = 0;
            ShowSection();
            dirty = true;
            status.Text = $"Pasted {text.Length:N0} characters in {chunks.Count} sections. Save to replace the document.";
            return Task.CompletedTask;
        }

        private Task PreviousSection() => MoveSection(-1);

        private Task NextSection() => MoveSection(1);

        private async Task AddSection()
        {
            CaptureSection();
            // The limit counts all sections after the current one is captured; no new section is
            // added once the total reaches 2,000,000.
            if (chunks.Sum(x => x.Length) >= 2000000)
            {
                status.Text = "The document has reached its 2,000,000-character limit.";
                return;
            }
            chunks.Add("");
            // The editor jumps to the new empty section.
            chunkIndex = chunks.Count - 1;
            ShowSection();
            dirty = true;
            await Task.CompletedTask;
        }

        private async Task DiscardDraft()
        {
            // This behaves the same as StartNewDocument.
            if (Discard())
                ClearDraft();
            await Task.CompletedTask;
        }

        private Task LoadRecentHistory() => LoadHistory(false);

        private Task LoadOlderHistory() => LoadHistory(true);

        private void EditorTextChanged(object sender, TextChangedEventArgs e)
        {
            // Loading data into the boxes sets filling, so only the moderator's edits count.
            if (!filling)
                dirty = true;
        }

        private void EditorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!filling)
                dirty = true;
        }

        private void OptionChecked(object sender, RoutedEventArgs e)
        {
            // Unlike the text handlers, this ignores filling, so callers that fill the boxes clear
            // dirty afterwards.
            dirty = true;
        }

        private void OptionUnchecked(object sender, RoutedEventArgs e)
        {
            dirty = true;
        }

        /// <summary>
        /// Label is what the ListBoxes show through DisplayMemberPath, and Value holds the item the
        /// host returned.
        /// </summary>
        private sealed record Row(string Label, object Value);
    }

    /// <summary>
    /// Holds the state of the typing indicator for one conversation, shared by the input handler,
    /// the timer and the poller.
    /// </summary>
    private sealed class TypingView
    {
        public required ApiClient Client;
        public required LocalStore Store;
        public required Guid User;
        public required string Path;
        public required Guid Target;
        public required TextBox Input;
        public required TextBlock Label;
        public required Func<bool> Visible;
        /// <summary>
        /// Raised before each pulse, so a view's pulses carry increasing numbers.
        /// </summary>
        public long Revision;
        public bool Closed;
        /// <summary>
        /// True while the last pulse sent said "typing", so only one stop pulse follows.
        /// </summary>
        public bool Published;
        /// <summary>
        /// Set while a poll is in flight so the timer does not start a second one.
        /// </summary>
        public bool Reading;
        public DateTime LastInput;
        public DateTime LastPulse;
        public DateTime NextRead;
        /// <summary>
        /// When the shown names lapse; set from the host's ExpiresAfterMilliseconds.
        /// </summary>
        public DateTime Expires;
        /// <summary>
        /// The last time the typing sound played, used to space sounds at least 30 seconds apart.
        /// </summary>
        public DateTime LastCue;
        /// <summary>
        /// A random id for this view, sent with every pulse.
        /// </summary>
        public Guid ViewId = Guid.NewGuid();
        public string LastPeople = "";
    }

    // Typing indicators: the composer sends a pulse while its owner types, and the line under it says who else is typing.
    private void InitializeTyping()
    {
        // The direct-chat label sits right below the message box.
        ConversationComposerPanel.Children.Insert(ConversationComposerPanel.Children.IndexOf(PokeMessage) + 1, directTypingLabel);
        // The direct view is re-synced first, so the pulse goes to the currently selected friend.
        PokeMessage.TextChanged += (_, _) => { SyncDirectTyping(); TypingInput(directTyping); };
        typingTimer.Tick += (_, _) => RefreshTyping();
        typingTimer.Start();
        // Closing the window stops polling and hands the direct view to CloseTyping; room views
        // are not handled here.
        Closed += (_, _) => { typingTimer.Stop(); if (directTyping is not null) CloseTyping(directTyping); };
    }

    private void InitializeRoomTyping(RoomChat chat, Panel bottom)
    {
        var label = TypingLabel();
        bottom.Children.Insert(bottom.Children.IndexOf(chat.Input) + 1, label);
        // A room view counts as visible while its chat is open and its root is on screen.
        roomTyping[chat] = new TypingView { Client = chat.Client, Store = chat.Store, User = chat.UserId, Path = $"api/conversations/room/{chat.Room.Id}/typing", Target = chat.Room.Id, Input = chat.Input, Label = label, Visible = () => !chat.Closed && chat.Root.IsVisible };
        chat.Input.TextChanged += (_, _) => TypingInput(roomTyping.GetValueOrDefault(chat));
    }

    // The direct view follows the selected friend and the signed-in session.
    private void SyncDirectTyping()
    {
        var friend = FriendsList.SelectedItem as Friend;
        // The existing view is kept while it is current and still points at the selected friend.
        if (directTyping is { } view && TypingCurrent(view) && view.Target == friend?.UserId) return;
        if (directTyping is not null) CloseTyping(directTyping);
        directTyping = null;
        // No direct view exists without a selected friend, an ApiClient, a local store and a
        // signed-in account.
        if (friend is null || api is not { } client || local is not { } store || account is not { } owner) return;
        directTyping = new TypingView { Client = client, Store = store, User = owner.UserId, Path = $"api/conversations/direct/{friend.UserId}/typing", Target = friend.UserId, Input = PokeMessage, Label = directTypingLabel, Visible = new ConversationFocus { main = this, id = friend.UserId }.IsShowing };
    }

    // Only keys typed into the focused composer count; a restored draft does not.
    private void TypingInput(TypingView? view)
    {
        // Keystrokes only count when the box has keyboard focus, the view is current and the
        // conversation is visible.
        if (view is null || !view.Input.IsKeyboardFocusWithin || !TypingCurrent(view) || !view.Visible()) return;
        view.LastInput = DateTime.UtcNow;
        // Emptying the box sends a stop. Otherwise the first keystroke pulses at once, and steady
        // typing repeats the pulse only once more than 3 seconds have passed.
        if (view.Input.Text.Length == 0) PublishTyping(view, false);
        else if (!view.Published || DateTime.UtcNow - view.LastPulse > TimeSpan.FromSeconds(3)) PublishTyping(view, true);
    }

    private void PublishTyping(TypingView view, bool typing)
    {
        // A stop is sent only after a typing pulse, so repeated stops are not sent.
        if (!typing && !view.Published) return;
        view.Published = typing;
        view.LastPulse = DateTime.UtcNow;
        // The publish is not awaited; the input handler and the timer go on without waiting for
        // the host.
        _ = new TypingPublish { view = view, pulse = new TypingPulse(view.ViewId, ++view.Revision, typing), main = this }.PublishAsync();
    }

    private void RefreshTyping()
    {
        // The direct view is re-synced first, so a changed friend or session is picked up before
        // polling.
        SyncDirectTyping();
        // The views are copied into an array, and OfType drops a null direct view.
        foreach (var view in roomTyping.Values.Append(directTyping).OfType<TypingView>().ToArray())
        {
            var now = DateTime.UtcNow;
            // A view stops on its own after 5 seconds without keystrokes, or as soon as its
            // conversation is hidden.
            if (view.Published && (now - view.LastInput > TimeSpan.FromSeconds(5) || !view.Visible())) PublishTyping(view, false);
            // Names the host has not renewed before Expires are cleared from the label.
            if (view.LastPeople.Length > 0 && now > view.Expires) { view.Label.Text = ""; view.LastPeople = ""; }
            // A poll starts only when none is in flight, the 2-second wait has passed, and the
            // view is visible and current.
            if (!view.Reading && now >= view.NextRead && view.Visible() && TypingCurrent(view)) _ = ReadTyping(view);
        }
    }

    private async Task ReadTyping(TypingView view)
    {
        view.Reading = true;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Each poll gets 5 seconds.
            var snapshot = await view.Client.Get<TypingSnapshot>(view.Path, timeout.Token);
            if (!TypingCurrent(view)) return;
            // The signed-in user is left out of the names shown.
            var people = snapshot.Participants.Where(p => p.UserId != view.User).Select(p => p.DisplayName).ToList();
            var names = string.Join(", ", people);
            view.Expires = DateTime.UtcNow.AddMilliseconds(snapshot.ExpiresAfterMilliseconds);
            // The sound plays only when the label goes from nobody to somebody, at most once per
            // 30 seconds, and only if the typing sound is enabled and automatic notifications are
            // allowed.
            if (names.Length > 0 && view.LastPeople.Length == 0 && DateTime.UtcNow - view.LastCue > TimeSpan.FromSeconds(30)
                && view.Store.Data.TypingSoundEnabled && AutomaticNotificationsAllowed)
            {
                view.LastCue = DateTime.UtcNow;
                TypingCueSound.Play();
            }
            view.LastPeople = names;
            // One name gives "X is typing…" and several give "X, Y are typing…".
            view.Label.Text = people.Count == 0 ? "" : names + (people.Count == 1 ? " is typing…" : " are typing…");
        }
        catch
        {
            // Any failure clears the label, as long as the view is still current.
            if (TypingCurrent(view)) { view.Label.Text = ""; view.LastPeople = ""; }
        }
        finally
        {
            view.Reading = false;
            // The next poll waits 2 seconds from when this one ends, whether it succeeded or
            // failed.
            view.NextRead = DateTime.UtcNow.AddSeconds(2);
        }
    }
}
