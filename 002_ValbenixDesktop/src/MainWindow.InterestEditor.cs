/*
 * Lets the user edit their interest list, either in a modal dialog or embedded in the setup
 * screen, and keeps the server copy in step with local edits. Each edit goes through SetInterest,
 * which records a pending add or remove keyed by InterestLabels.Key in the local store. It then
 * redraws every active editor surface, saves the store in the background and starts
 * FlushInterestChanges. One autosave task at a time sends the merged selection to the server and
 * clears only the pending entries it actually sent. Async steps check that the account, ApiClient
 * and LocalStore captured at the start are still the window's current ones, and drop their results
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the selection the user currently sees by starting from the server-saved labels and
    /// applying pending changes on top. For example, if the saved labels are Chess and Go, and
    /// pending maps Go's key to null and Tea's key to Tea, the result is Chess and Tea. With no
    /// saved profile it starts empty.
    /// </summary>
    static List<string> PendingInterestSelection(LocalStore cache)
    {
        // Keyed by the ordinal label key, so saved labels that share a key collapse into one
        // entry, and the later one wins.
        Dictionary<string, string> selected = new(StringComparer.Ordinal);
        foreach (string label in cache.Data.Interests?.Labels ?? []) selected[InterestLabels.Key(label)] = label;
        foreach (KeyValuePair<string, string> change in cache.Data.PendingInterestChanges)
        {
            // A null value marks a removal. Removing a key that is not present does nothing.
            if (change.Value is null) selected.Remove(change.Key);
            else selected[change.Key] = change.Value;
        }
        // Sorted by key rather than by display text, so every editor lists labels in the same
        // order.
        return selected.Values.OrderBy(InterestLabels.Key, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Folds labels into the known vocabulary. Each entry is passed through InterestLabels.Display,
    /// empty results are dropped, and entries are deduplicated by key. Because DistinctBy keeps the
    /// first entry per key, an existing vocabulary spelling wins over the incoming one. When
    /// settlePending is true, pending additions for those labels are also cleared, but pending
    /// removals are left alone.
    /// </summary>
    static void MergeInterestVocabulary(LocalStore cache, IEnumerable<string> labels, bool settlePending)
    {
        // Materialized once because the labels are enumerated twice: once for the vocabulary and
        // once for settling pending entries.
        List<string> saved = labels.ToList();
        cache.Data.InterestVocabulary = cache.Data.InterestVocabulary
            .Concat(saved)
            .Select(InterestLabels.Display)
            .Where(label => label.Length > 0)
            .DistinctBy(InterestLabels.Key)
            .OrderBy(InterestLabels.Key, StringComparer.Ordinal)
            .ToList();
        // Every caller in this file passes false, so pending entries are only cleared by
        // SendPendingInterests, which checks what it actually sent.
        if (!settlePending) return;
        foreach (string key in saved.Select(InterestLabels.Key))
            if (cache.Data.PendingInterestChanges.GetValueOrDefault(key) is not null) cache.Data.PendingInterestChanges.Remove(key);
    }

    /// <summary>
    /// Iterates over a copy, so a surface being added to or removed from the list during a render
    /// cannot break the enumeration.
    /// </summary>
    void RenderInterestEditors()
    {
        foreach (InterestEditorSurface surface in interestEditorSurfaces.ToArray())
            if (surface.Active) surface.Render?.Invoke();
    }

    /// <summary>
    /// Saves the local store without waiting, so the edit survives even if the server send fails. A
    /// failure is reported only if the same user, ApiClient and LocalStore are still in use.
    /// Otherwise it is ignored.
    /// </summary>
    void PersistInterestIntent(LocalStore cache, ApiClient client, Guid ownerId)
    {
        _ = SaveIntent();
        async Task SaveIntent()
        {
            try { await cache.SaveAsync(); }
            catch (Exception ex)
            {
                // The session changed while saving, so this message would belong to another
                // account or store.
                if (account?.UserId != ownerId || !ReferenceEquals(api, client) || !ReferenceEquals(local, cache)) return;
                interestSaveStatus = "Your interest changes could not be kept on this device. " + Friendly(ex);
                RenderInterestEditors();
            }
        }
    }

    /// <summary>
    /// Joins an in-flight send instead of starting a second concurrent PUT. This is safe because
    /// the running loop re-reads PendingInterestChanges on each pass, so edits made meanwhile still
    /// get sent.
    /// </summary>
    Task FlushInterestChanges()
    {
        if (interestAutosaveTask is { IsCompleted: false } running) return running;
        // The task is stored so that later callers can join it. ResetInterestsUI sets it back to
        // null.
        return interestAutosaveTask = SendPendingInterests();
    }

    /// <summary>
    /// Sends pending changes until none remain. On success it updates the cached profile,
    /// vocabulary and dependent views. On failure the pending entries stay in the store for a
    /// retry.
    /// </summary>
    async Task SendPendingInterests()
    {
        // Captured so that a sign-out or account switch during any await can be detected by
        // Current() below.
        Account? owner = account;
        ApiClient? client = api;
        LocalStore? cache = local;
        if (owner is null || client is null || cache is null) return;
        bool Current() => account?.UserId == owner.UserId && ReferenceEquals(api, client) && ReferenceEquals(local, cache);
        try
        {
            // Loops because edits can arrive while a request is awaiting. Those edits are sent in
            // the next round.
            while (cache.Data.PendingInterestChanges.Count > 0)
            {
                // A copy of exactly what this round is sending, used afterwards to clear only
                // those entries.
                Dictionary<string, string> sent = new(cache.Data.PendingInterestChanges, StringComparer.Ordinal);
                // Sends the whole merged selection, not a diff, together with the last known
                // revision, which is 0 when no profile has been cached yet.
                InterestProfile profile = await client.Put<InterestProfile>("api/interests", new InterestProfile(PendingInterestSelection(cache), cache.Data.Interests?.Revision ?? 0), CancellationToken.None);
                if (!Current()) return;
                cache.Data.Interests = profile;
                // An entry is removed only if its value is unchanged since sending. For example,
                // if Tea was added, sent, and then removed during the request, its entry is now
                // null and no longer equals "Tea". It therefore stays pending and is sent in the
                // next round.
                foreach (KeyValuePair<string, string> change in sent)
                    if (cache.Data.PendingInterestChanges.TryGetValue(change.Key, out string? now) && now == change.Value) cache.Data.PendingInterestChanges.Remove(change.Key);
                // Adds labels returned by the server to the vocabulary, leaving pending entries
                // untouched.
                MergeInterestVocabulary(cache, profile.Labels, false);
                // Saved after each round, so a crash between rounds keeps only the still-unsent
                // changes pending.
                await cache.SaveAsync();
                if (!Current()) return;
            }
            // Reached only once nothing is pending and the session is unchanged. The generation
            // bump, the cleared check time and the emptied discovery count cache make state
            // derived from the old interests start over.
            interestSaveFailed = false;
            interestSaveStatus = "Interests saved.";
            interestsGeneration++;
            interestsCheckedAt = default;
            discoveryOwnInterests = cache.Data.Interests;
            discoveryCountCache.Clear();
            RefreshOwnProfileAfterChange();
            RefreshMutualInterests();
        }
        catch (Exception ex)
        {
            // On failure nothing pending is removed, so the Retry button or the next flush resends
            // the same changes.
            if (!Current()) return;
            interestSaveFailed = true;
            interestSaveStatus = "Your interest changes are kept on this device and were not saved yet. " + Friendly(ex);
        }
        finally
        {
            // Runs after both success and failure, so every open editor picks up the new status
            // text and retry visibility.
            if (Current()) RenderInterestEditors();
        }
    }

    /// <summary>
    /// Builds one editor surface: an entry row, a three-column grid (available list, move buttons,
    /// own list), feedback text and a retry button. It wires all handlers and registers the surface
    /// so RenderInterestEditors reaches it. The embedded setup editor passes a null dialog, and
    /// only EditInterests attaches CloseOnEscape, the member that uses it.
    /// </summary>
    InterestEditor CreateInterestEditor(Window? dialog, bool onboarding)
    {
        // The null-forgiving operators rely on callers having checked account, api and local
        // first, as EditInterests and EnsureSetupInterestEditor both do.
        InterestEditor editor = new()
        {
            window = this, owner = account!, client = api!, cache = local!, onboarding = onboarding, dialog = dialog!, saveOwner = this, renderedAvailable = [], renderedSelected = [],
            feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) },
            suggestions = new ListBox { Height = 220, AllowDrop = true },
            availableStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) },
            list = new ListBox { Height = 220, AllowDrop = true },
            count = new TextBlock { Margin = new Thickness(0, 4, 0, 0) },
            addInterest = new Button { Content = "Add Interest", IsEnabled = false, Margin = new Thickness(8, 0, 0, 0) },
            entry = new TextBox { MaxLength = 80 },
            retry = new Button { Content = "Retry Saving", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left },
            addSelectedInterest = new Button { Content = "Add →", IsEnabled = false, Margin = new Thickness(8, 0, 8, 8) },
            removeSelectedInterest = new Button { Content = "← Remove", IsEnabled = false, Margin = new Thickness(8, 0, 8, 0) }
        };
        StackPanel root = new() { Margin = new Thickness(16) };
        root.Children.Add(ScreenHelp.Heading("My Interests", "Choose up to 100 interests. Changes save automatically. Drag interests between the lists or double-click one to move it."));
        DockPanel entryRow = new() { Margin = new Thickness(0, 0, 0, 8) };
        // The button is docked right and added before the text box, so the text box, as the last
        // child, fills the remaining width.
        DockPanel.SetDock(editor.addInterest, Dock.Right);
        entryRow.Children.Add(editor.addInterest);
        entryRow.Children.Add(editor.entry);
        root.Children.Add(entryRow);
        Grid lists = new();
        lists.ColumnDefinitions.Add(new ColumnDefinition());
        // The auto-width middle column holds the move buttons, and the two star columns split the
        // remaining width equally between the lists.
        lists.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        lists.ColumnDefinitions.Add(new ColumnDefinition());
        StackPanel available = new();
        available.Children.Add(new TextBlock { Text = "Available Interests", FontWeight = FontWeights.SemiBold });
        available.Children.Add(editor.suggestions);
        available.Children.Add(editor.availableStatus);
        StackPanel moves = new() { VerticalAlignment = VerticalAlignment.Center };
        moves.Children.Add(editor.addSelectedInterest);
        moves.Children.Add(editor.removeSelectedInterest);
        Grid.SetColumn(moves, 1);
        StackPanel mine = new();
        mine.Children.Add(new TextBlock { Text = "My Interests", FontWeight = FontWeights.SemiBold });
        mine.Children.Add(editor.list);
        mine.Children.Add(editor.count);
        Grid.SetColumn(mine, 2);
        lists.Children.Add(available);
        lists.Children.Add(moves);
        lists.Children.Add(mine);
        root.Children.Add(lists);
        root.Children.Add(editor.feedback);
        root.Children.Add(editor.retry);
        // The Refresh and Render delegates let MainWindow update this editor without touching its
        // controls. OwnerId and Cache let EnsureSetupInterestEditor detect an editor left over
        // from another session.
        editor.state = new InterestEditorSurface { Root = root, OwnerId = editor.owner.UserId, Cache = editor.cache, Refresh = editor.RefreshInterests, Render = editor.RenderInterests };
        editor.entry.TextChanged += editor.OnEntryChanged;
        editor.entry.KeyDown += editor.OnEntryKeyDown;
        editor.addInterest.Click += editor.OnAddInterestClick;
        editor.suggestions.SelectionChanged += editor.OnSuggestionSelectionChanged;
        editor.list.SelectionChanged += editor.OnSelectedInterestChanged;
        editor.addSelectedInterest.Click += editor.AddSelectedSuggestion;
        editor.removeSelectedInterest.Click += editor.RemoveSelectedInterest;
        editor.suggestions.MouseDoubleClick += editor.AddClickedSuggestion;
        editor.list.MouseDoubleClick += editor.RemoveClickedInterest;
        editor.suggestions.KeyDown += editor.OnSuggestionsKeyDown;
        editor.list.KeyDown += editor.OnSelectedKeyDown;
        // The flag records which list a drag starts from. A drop is accepted only by the other
        // list.
        editor.EnableInterestDrag(editor.suggestions, false);
        editor.EnableInterestDrag(editor.list, true);
        editor.retry.Click += editor.Retry_Click;
        interestEditorSurfaces.Add(editor.state);
        return editor;
    }

    /// <summary>
    /// Opens the editor as a modal dialog and returns the surface's Saved flag. It returns false
    /// without opening when no session exists or a dialog is already open, in which case the open
    /// dialog is brought to the front.
    /// </summary>
    async Task<bool> EditInterests(bool onboarding)
    {
        if (account is null || api is null || local is null) return false;
        if (interestsEditor is { } open)
        {
            open.Activate();
            return false;
        }
        Window dialog = ValbenixDialog.Create(this, "Edit My Interests", 760, 640, "EditInterests");
        dialog.SizeToContent = SizeToContent.Height;
        InterestEditor editor = CreateInterestEditor(dialog, onboarding);
        Button done = new() { Content = "Done", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(16, 4, 16, 4) };
        done.Click += editor.Done_Click;
        ((StackPanel)editor.state.Root).Children.Add(done);
        dialog.Content = editor.state.Root;
        dialog.PreviewKeyDown += editor.CloseOnEscape;
        // Deactivates and unregisters the surface so later renders skip it. interestsEditor is
        // cleared only if it still points at this dialog.
        dialog.Closed += (_, _) =>
        {
            editor.state.Active = false;
            interestEditorSurfaces.Remove(editor.state);
            if (interestsEditor == dialog) interestsEditor = null;
        };
        interestsEditor = dialog;
        // Draws the cached state immediately, before the server refresh started on Loaded
        // finishes.
        editor.RenderInterests();
        dialog.Loaded += async (_, _) => { editor.entry.Focus(); await editor.RefreshInterests(); };
        // ShowDialog blocks until the dialog closes, so the flush below runs after the user is
        // done.
        dialog.ShowDialog();
        // Waits for any unsent edits so the caller sees the outcome of the whole session.
        if (editor.cache.Data.PendingInterestChanges.Count > 0) await FlushInterestChanges();
        return editor.state.Saved;
    }

    /// <summary>
    /// Tears down all interest editor state. Deactivated surfaces are skipped by
    /// RenderInterestEditors. Because the autosave task is forgotten, the next flush starts a new
    /// send, while an old send stops writing once its Current() check fails.
    /// </summary>
    void ResetInterestsUI()
    {
        interestsGeneration++;
        interestsRefreshing = false;
        interestVocabularyRefreshing = false;
        interestsCheckedAt = default;
        interestAutosaveTask = null;
        interestSaveStatus = "";
        interestSaveFailed = false;
        foreach (InterestEditorSurface surface in interestEditorSurfaces.ToArray()) surface.Active = false;
        interestEditorSurfaces.Clear();
        setupInterestEditor = null;
        SetupInterestsSection.Children.Clear();
        interestsEditor?.Close();
        mutualInterestsWindow?.Close();
        mutualInterestSummary.Text = "Choose a friend to see their interests.";
    }

    /// <summary>
    /// Reuses the embedded setup editor when it is active and belongs to the same user and the same
    /// LocalStore instance, asking it only to refresh. Otherwise it replaces the editor with a new
    /// one.
    /// </summary>
    void EnsureSetupInterestEditor()
    {
        if (account is null || api is null || local is null) return;
        if (setupInterestEditor is { Active: true } current && current.OwnerId == account.UserId && ReferenceEquals(current.Cache, local))
        {
            _ = current.Refresh?.Invoke();
            return;
        }
        // The old surface is deactivated and unregistered so it no longer renders into a store it
        // does not belong to.
        if (setupInterestEditor is { } stale)
        {
            stale.Active = false;
            interestEditorSurfaces.Remove(stale);
        }
        InterestEditor editor = CreateInterestEditor(null, true);
        setupInterestEditor = editor.state;
        SetupInterestsSection.Children.Clear();
        // Wrapped in a ScrollViewer because the setup section has no fixed height of its own.
        SetupInterestsSection.Children.Add(new ScrollViewer { Content = editor.state.Root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        editor.RenderInterests();
        _ = editor.RefreshInterests();
    }

    private sealed partial class InterestEditor
    {
        internal void CloseOnEscape(object sender, KeyEventArgs e)
        {
            // Marked handled so the Escape key does not also reach other handlers after the dialog
            // closes.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                dialog.Close();
            }
        }

        /// <summary>
        /// Filters the vocabulary on the thread pool to labels not already selected whose key
        /// starts with the query key. An empty query matches everything. For example, with Chess,
        /// Go and Golf, Go selected, and a query key that prefixes both Go's and Golf's keys, only
        /// Golf remains.
        /// </summary>
        internal async Task RenderAvailable(string[] vocabulary, string[] selected, string key, int generation)
        {
            string[] available = await Task.Run(() =>
            {
                HashSet<string> keys = selected.Select(InterestLabels.Key).ToHashSet(StringComparer.Ordinal);
                return vocabulary
                    .Where(label => !keys.Contains(InterestLabels.Key(label)) &&
                                    (key.Length == 0 || InterestLabels.Key(label).StartsWith(key, StringComparison.Ordinal)))
                    .ToArray();
            });
            // An older filter that finishes after a newer one has started is discarded, as are
            // results arriving for a stale editor.
            if (!IsCurrent() || generation != availableRenderGeneration) return;
            // ItemsSource is replaced only when the content changed. The previous selection is
            // restored if that label is still listed.
            if (!renderedAvailable.SequenceEqual(available, StringComparer.Ordinal))
            {
                string? previous = suggestions.SelectedItem as string;
                renderedAvailable = available;
                suggestions.ItemsSource = available;
                suggestions.SelectedItem = available.FirstOrDefault(label => label == previous);
            }
            // The hint changes depending on whether nothing is left at all or only the typed query
            // has no match.
            availableStatus.Text = available.Length == 0
                ? key.Length == 0 ? "Type a new interest above and choose Add Interest." : "No match. Choose Add Interest to add what you typed."
                : $"{available.Length} interests";
        }

        /// <summary>
        /// Redraws this editor from the store: the selected list, the count, the enabled state of
        /// Add Interest, and the shared save status. The available list is refiltered only when the
        /// vocabulary, query or selection changed.
        /// </summary>
        internal void RenderInterests()
        {
            if (!IsCurrent()) return;
            List<string> selected = PendingInterestSelection(cache);
            if (!renderedSelected.SequenceEqual(selected, StringComparer.Ordinal))
            {
                string? previous = list.SelectedItem as string;
                renderedSelected = selected.ToArray();
                list.ItemsSource = renderedSelected;
                list.SelectedItem = selected.FirstOrDefault(label => label == previous);
            }
            count.Text = $"{selected.Count} / 100 interests";
            addInterest.IsEnabled = !addingEnteredInterest && !string.IsNullOrWhiteSpace(entry.Text);
            string query = InterestLabels.Key(entry.Text);
            string selection = string.Join("\n", selected);
            // The vocabulary test compares list references. SetInterest and
            // MergeInterestVocabulary always assign a new list, so any vocabulary change triggers
            // a refilter.
            if (renderedVocabulary != cache.Data.InterestVocabulary || renderedQuery != query || renderedSelection != selection)
            {
                renderedVocabulary = cache.Data.InterestVocabulary;
                renderedQuery = query;
                renderedSelection = selection;
                // Deliberately not awaited, because the generation number lets a later call
                // supersede this one.
                RenderAvailable(renderedVocabulary.ToArray(), selected.ToArray(), query, ++availableRenderGeneration);
            }
            // The status lives on MainWindow, so every open editor shows the same message.
            feedback.Text = saveOwner.interestSaveStatus;
            // Retry appears only after a failed send while unsent changes still exist.
            retry.Visibility = saveOwner.interestSaveFailed && cache.Data.PendingInterestChanges.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Records one add or remove and returns whether it was accepted. The existing vocabulary
        /// spelling for the same key is preferred over the raw text, so a differently typed
        /// duplicate reuses the known label.
        /// </summary>
        internal bool SetInterest(string raw, bool included)
        {
            if (!IsCurrent()) return false;
            try
            {
                string label = InterestLabels.Display(cache.Data.InterestVocabulary.FirstOrDefault(existing => InterestLabels.Key(existing) == InterestLabels.Key(raw)) ?? raw);
                InterestLabels.Normalize([label]);
                // Empty after display normalization, so there is nothing to add or remove.
                if (label.Length == 0) return false;
                List<string> selected = PendingInterestSelection(cache);
                string key = InterestLabels.Key(label);
                // The 100 cap applies only to new keys. Re-adding a label that is already selected
                // and removing are always allowed.
                if (included && selected.Count >= 100 && !selected.Any(item => InterestLabels.Key(item) == key))
                {
                    feedback.Text = "You already have 100 interests.";
                    return false;
                }
                // Removal is stored as null rather than as a deleted entry, so the server learns
                // about it in the next send.
                cache.Data.PendingInterestChanges[key] = included ? label : null;
                // The label is added to the vocabulary even on removal, so it stays available to
                // pick again.
                cache.Data.InterestVocabulary = cache.Data.InterestVocabulary
                    .Append(label)
                    .Select(InterestLabels.Display)
                    .DistinctBy(InterestLabels.Key)
                    .OrderBy(InterestLabels.Key, StringComparer.Ordinal)
                    .ToList();
                saveOwner.interestSaveStatus = "Saving interests…";
                saveOwner.interestSaveFailed = false;
                // Order matters: first redraw every editor with the new pending state, then
                // persist it locally, then start the server send. The send is not awaited here.
                window.RenderInterestEditors();
                saveOwner.PersistInterestIntent(cache, client, owner.UserId);
                window.FlushInterestChanges();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while building the change is shown in this editor only, and the
                // change is not recorded.
                feedback.Text = Friendly(ex);
                return false;
            }
        }

        /// <summary>
        /// Adds the typed text, then clears the box only once the server profile contains that key,
        /// nothing is pending for it, and the user has not typed something else meanwhile. The flag
        /// blocks a second add during the await.
        /// </summary>
        internal async Task AddEnteredInterest()
        {
            if (!IsCurrent() || addingEnteredInterest || string.IsNullOrWhiteSpace(entry.Text)) return;
            string raw = entry.Text;
            string key = InterestLabels.Key(raw);
            addingEnteredInterest = true;
            addInterest.IsEnabled = false;
            try
            {
                // A rejected add (empty text, the cap, or an error) leaves the text so the user
                // can adjust it.
                if (!SetInterest(raw, true)) return;
                await window.FlushInterestChanges();
                if (IsCurrent() && !cache.Data.PendingInterestChanges.ContainsKey(key))
                {
                    bool saved = cache.Data.Interests?.Labels.Any(label => InterestLabels.Key(label) == key) ?? false;
                    if (saved && entry.Text == raw) entry.Clear();
                }
            }
            finally
            {
                addingEnteredInterest = false;
                // Recomputed from the current text, because the user may have typed while the add
                // was running.
                if (IsCurrent()) addInterest.IsEnabled = !string.IsNullOrWhiteSpace(entry.Text);
            }
        }

        internal void OnEntryChanged(object sender, TextChangedEventArgs e)
        {
            RenderInterests();
        }

        internal async void OnEntryKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Key repeat is ignored, so holding Enter adds only once.
                if (!e.IsRepeat) await AddEnteredInterest();
            }
        }

        internal async void OnAddInterestClick(object sender, RoutedEventArgs e)
        {
            await AddEnteredInterest();
        }

        internal void OnSuggestionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            addSelectedInterest.IsEnabled = suggestions.SelectedItem is string;
        }

        internal void OnSelectedInterestChanged(object sender, SelectionChangedEventArgs e)
        {
            removeSelectedInterest.IsEnabled = list.SelectedItem is string;
        }

        internal void AddSelectedSuggestion(object sender, RoutedEventArgs e)
        {
            if (suggestions.SelectedItem is string label) SetInterest(label, true);
        }

        internal void RemoveSelectedInterest(object sender, RoutedEventArgs e)
        {
            if (list.SelectedItem is string label) SetInterest(label, false);
        }

        /// <summary>
        /// Maps the clicked element to its list item, so double-clicking empty space or a scrollbar
        /// does nothing.
        /// </summary>
        internal void AddClickedSuggestion(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject source &&
                ItemsControl.ContainerFromElement(suggestions, source) is ListBoxItem { Content: string label })
            {
                SetInterest(label, true);
            }
        }

        internal void RemoveClickedInterest(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject source &&
                ItemsControl.ContainerFromElement(list, source) is ListBoxItem { Content: string label })
            {
                SetInterest(label, false);
            }
        }

        internal void OnSuggestionsKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && suggestions.SelectedItem is string label)
            {
                e.Handled = true;
                SetInterest(label, true);
            }
        }

        internal void OnSelectedKeyDown(object sender, KeyEventArgs e)
        {
            // Both Delete and Backspace remove the selected interest.
            if ((e.Key == Key.Delete || e.Key == Key.Back) && list.SelectedItem is string label)
            {
                e.Handled = true;
                SetInterest(label, false);
            }
        }

        /// <summary>
        /// Gives a list drag support. Each list keeps its own press point and candidate label in
        /// the closure. A drop is accepted only from the other list. Dropping onto the own list
        /// (fromSelected true) adds the label, and dropping onto the available list removes it.
        /// </summary>
        internal void EnableInterestDrag(ListBox box, bool fromSelected)
        {
            Point start = default;
            string? dragLabel = null;
            box.PreviewMouseLeftButtonDown += (_, e) =>
            {
                start = e.GetPosition(box);
                // Only a press on an actual item can start a drag.
                dragLabel = e.OriginalSource is DependencyObject source &&
                            ItemsControl.ContainerFromElement(box, source) is ListBoxItem { Content: string label }
                    ? label
                    : null;
            };
            box.PreviewMouseMove += (_, e) =>
            {
                if (e.LeftButton != MouseButtonState.Pressed || dragLabel is not { } label) return;
                Point position = e.GetPosition(box);
                // Small mouse movements below the system drag threshold do not start a drag.
                if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                // Cleared before the drag starts, so further moves during the same press cannot
                // start a second drag.
                dragLabel = null;
                DragDrop.DoDragDrop(box, new DataObject("Valbenix.Interest", new InterestDragData(label, fromSelected)), DragDropEffects.Move);
            };
            box.DragOver += (_, e) =>
            {
                e.Handled = true;
                // Showing None for drags from the same list tells the user a drop there has no
                // effect.
                e.Effects = e.Data.GetData("Valbenix.Interest") is InterestDragData data && data.FromSelected != fromSelected
                    ? DragDropEffects.Move
                    : DragDropEffects.None;
            };
            box.Drop += (_, e) =>
            {
                e.Handled = true;
                if (e.Data.GetData("Valbenix.Interest") is InterestDragData data && data.FromSelected != fromSelected)
                    SetInterest(data.Label, fromSelected);
            };
        }

        /// <summary>
        /// Starts a vocabulary refresh alongside loading the profile. If edits are pending, it
        /// flushes them, which also brings back the server profile. Otherwise it fetches the
        /// profile and accepts it only if no profile is cached or its revision is newer. The
        /// refreshing flag prevents overlapping runs.
        /// </summary>
        internal async Task RefreshInterests()
        {
            if (!IsCurrent() || refreshing) return;
            refreshing = true;
            Task vocabulary = window.RefreshInterestVocabulary();
            try
            {
                if (cache.Data.PendingInterestChanges.Count > 0)
                {
                    await window.FlushInterestChanges();
                }
                else
                {
                    InterestProfile profile = await client.Get<InterestProfile>("api/interests");
                    if (!IsCurrent()) return;
                    // An older or equal revision is ignored, so a slow response cannot overwrite a
                    // newer cached profile.
                    if (cache.Data.Interests is null || profile.Revision > cache.Data.Interests.Revision)
                    {
                        cache.Data.Interests = profile;
                        MergeInterestVocabulary(cache, profile.Labels, false);
                        await cache.SaveAsync();
                        if (!IsCurrent()) return;
                    }
                }
                // Drawn once with the profile, then again after the vocabulary arrives, so the
                // lists appear without waiting for both.
                if (IsCurrent()) RenderInterests();
                await vocabulary;
                if (IsCurrent()) RenderInterests();
            }
            catch (Exception ex)
            {
                // Cached data stays on screen, and the error is shown alongside it.
                if (IsCurrent()) feedback.Text = "Showing cached interests. " + Friendly(ex);
            }
            finally
            {
                refreshing = false;
            }
        }
    }

    private sealed class ModerationNoticeScope
    {
        public MainWindow window = null!;
        public Account owner = null!;
        public ApiClient client = null!;
        public int generation;

        internal bool IsCurrent()
        {
            // Current only while the same user and ApiClient are in use and no newer report
            // generation has started.
            return window.account?.UserId == owner.UserId && window.api == client && generation == window.reportGeneration;
        }

        internal async void MarkNoticesRead(object sender, RoutedEventArgs e)
        {
            await window.MarkVisibleModerationNoticesRead();
        }
    }

    private sealed class ReportLayout
    {
        public Border workspace = null!;
        public Grid grid = null!;
        public FrameworkElement reports = null!;

        /// <summary>
        /// Places the report list and the workspace side by side, or stacks them when the workspace
        /// is visible and the grid is narrower than 900. At width 1000 the reports get a fixed 360
        /// column and the workspace takes the rest. At width 800 the reports sit in row 0 capped at
        /// 200 high, with the workspace below. When the workspace is hidden, column 1 collapses to
        /// zero.
        /// </summary>
        internal void Arrange()
        {
            bool showWorkspace = workspace.Visibility == Visibility.Visible;
            bool stacked = showWorkspace && grid.ActualWidth < 900;
            grid.ColumnDefinitions[0].Width = showWorkspace && !stacked ? new GridLength(360) : new GridLength(1, GridUnitType.Star);
            grid.ColumnDefinitions[1].Width = showWorkspace && !stacked ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            Grid.SetRow(reports, 0);
            Grid.SetColumn(reports, 0);
            Grid.SetRowSpan(reports, stacked ? 1 : 2);
            reports.MaxHeight = stacked ? 200 : double.PositiveInfinity;
            Grid.SetRow(workspace, stacked ? 1 : 0);
            Grid.SetColumn(workspace, stacked ? 0 : 1);
            Grid.SetRowSpan(workspace, stacked ? 1 : 2);
            workspace.Margin = stacked ? new Thickness(0, 12, 0, 0) : new Thickness(16, 0, 0, 0);
        }

        /// <summary>
        /// Re-arranged on every size change, because the 900 threshold depends on the current
        /// width.
        /// </summary>
        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Arrange();
        }

        internal void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Arrange();
        }
    }

    private sealed partial class InvestigationWorkspace
    {
        public int generation;
        public MainWindow window = null!;
        public CancellationToken token;
        public Account owner = null!;
        public ApiClient client = null!;
        public Guid reportId;
        public bool loading;
        public int retryDirection;
        public Button earlier = null!;
        public Button later = null!;
        public Button retry = null!;
        public TextBlock status = null!;
        public ScrollViewer scroll = null!;
        public Guid? oldest;
        public Guid? newest;
        public TextBlock title = null!;
        public TextBlock participants = null!;
        public TextBlock reason = null!;
        public Button ban = null!;
        public InvestigationConversationPage? currentPage;
        public Dictionary<Guid, FrameworkElement> loaded = null!;
        public StackPanel history = null!;
        public int prepareAttempts;
        public bool hasEarlier;
        public bool hasLater;
        public StackPanel responsePanel = null!;

        /// <summary>
        /// All five conditions must hold: the same workspace generation, an uncancelled token, the
        /// same user, the same ApiClient, and the same selected report. Otherwise a result belongs
        /// to a report view that is no longer shown.
        /// </summary>
        internal bool IsCurrent()
        {
            return generation == window.investigationWorkspaceGeneration &&
                   !token.IsCancellationRequested &&
                   window.account?.UserId == owner.UserId &&
                   window.api == client &&
                   window.selectedModerationReportId == reportId;
        }

        internal void ShowInteractions(object sender, RoutedEventArgs e)
        {
            if (IsCurrent()) window.ShowInteractionInvestigation(reportId);
        }

        /// <summary>Opens the mute (or unmute) dialog for the reported person of this investigation.</summary>
        internal async Task MuteReportedUser(bool unmute)
        {
            // Does nothing until a conversation page has been loaded, because the reported user
            // comes from that page.
            if (!IsCurrent() || currentPage is null) return;
            try
            {
                AdminPage<AdminUser> users = await client.Get<AdminPage<AdminUser>>($"api/admin/users?userId={currentPage.Reported.UserId}&limit=1", token);
                if (!IsCurrent()) return;
                // The ID is checked again, and an empty result is reported as an unavailable
                // account rather than opening the dialog.
                AdminUser? user = users.Items.FirstOrDefault(x => x.UserId == currentPage.Reported.UserId);
                if (user is not null) window.ShowUserMuteDialog(user, reportId, unmute);
                else status.Text = "This account is no longer available.";
            }
            catch (Exception error)
            {
                if (IsCurrent()) status.Text = Friendly(error);
            }
        }
    }
}
