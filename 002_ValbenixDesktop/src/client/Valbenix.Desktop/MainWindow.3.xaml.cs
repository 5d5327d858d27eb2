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
    private sealed partial class zo
    {
        internal void CloseOnEscape(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                dialog.Close();
            }
        }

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
            if (!gce() || generation != availableRenderGeneration) return;
            if (!renderedAvailable.SequenceEqual(available, StringComparer.Ordinal))
            {
                string? previous = suggestions.SelectedItem as string;
                renderedAvailable = available;
                suggestions.ItemsSource = available;
                suggestions.SelectedItem = available.FirstOrDefault(label => label == previous);
            }
            availableStatus.Text = available.Length == 0
                ? key.Length == 0 ? "Type a new interest above and choose Add Interest." : "No match. Choose Add Interest to add what you typed."
                : $"{available.Length} interests";
        }

        internal void RenderInterests()
        {
            if (!gce()) return;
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
            if (renderedVocabulary != cache.Data.InterestVocabulary || renderedQuery != query || renderedSelection != selection)
            {
                renderedVocabulary = cache.Data.InterestVocabulary;
                renderedQuery = query;
                renderedSelection = selection;
                RenderAvailable(renderedVocabulary.ToArray(), selected.ToArray(), query, ++availableRenderGeneration);
            }
            feedback.Text = saveOwner.interestSaveStatus;
            retry.Visibility = saveOwner.interestSaveFailed && cache.Data.PendingInterestChanges.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal bool SetInterest(string raw, bool included)
        {
            if (!gce()) return false;
            try
            {
                string label = InterestLabels.Display(cache.Data.InterestVocabulary.FirstOrDefault(existing => InterestLabels.Key(existing) == InterestLabels.Key(raw)) ?? raw);
                InterestLabels.Normalize([label]);
                if (label.Length == 0) return false;
                List<string> selected = PendingInterestSelection(cache);
                string key = InterestLabels.Key(label);
                if (included && selected.Count >= 100 && !selected.Any(item => InterestLabels.Key(item) == key))
                {
                    feedback.Text = "You already have 100 interests.";
                    return false;
                }
                cache.Data.PendingInterestChanges[key] = included ? label : null;
                cache.Data.InterestVocabulary = cache.Data.InterestVocabulary
                    .Append(label)
                    .Select(InterestLabels.Display)
                    .DistinctBy(InterestLabels.Key)
                    .OrderBy(InterestLabels.Key, StringComparer.Ordinal)
                    .ToList();
                saveOwner.interestSaveStatus = "Saving interests…";
                saveOwner.interestSaveFailed = false;
                gcd.RenderInterestEditors();
                saveOwner.PersistInterestIntent(cache, client, owner.UserId);
                gcd.FlushInterestChanges();
                return true;
            }
            catch (Exception ex)
            {
                feedback.Text = Friendly(ex);
                return false;
            }
        }

        internal async Task AddEnteredInterest()
        {
            if (!gce() || addingEnteredInterest || string.IsNullOrWhiteSpace(entry.Text)) return;
            string raw = entry.Text;
            string key = InterestLabels.Key(raw);
            addingEnteredInterest = true;
            addInterest.IsEnabled = false;
            try
            {
                if (!SetInterest(raw, true)) return;
                await gcd.FlushInterestChanges();
                if (gce() && !cache.Data.PendingInterestChanges.ContainsKey(key))
                {
                    bool saved = cache.Data.Interests?.Labels.Any(label => InterestLabels.Key(label) == key) ?? false;
                    if (saved && entry.Text == raw) entry.Clear();
                }
            }
            finally
            {
                addingEnteredInterest = false;
                if (gce()) addInterest.IsEnabled = !string.IsNullOrWhiteSpace(entry.Text);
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
            if ((e.Key == Key.Delete || e.Key == Key.Back) && list.SelectedItem is string label)
            {
                e.Handled = true;
                SetInterest(label, false);
            }
        }

        internal void EnableInterestDrag(ListBox box, bool fromSelected)
        {
            Point start = default;
            string? dragLabel = null;
            box.PreviewMouseLeftButtonDown += (_, e) =>
            {
                start = e.GetPosition(box);
                dragLabel = e.OriginalSource is DependencyObject source &&
                            ItemsControl.ContainerFromElement(box, source) is ListBoxItem { Content: string label }
                    ? label
                    : null;
            };
            box.PreviewMouseMove += (_, e) =>
            {
                if (e.LeftButton != MouseButtonState.Pressed || dragLabel is not { } label) return;
                Point position = e.GetPosition(box);
                if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                dragLabel = null;
                DragDrop.DoDragDrop(box, new DataObject("Valbenix.Interest", new InterestDragData(label, fromSelected)), DragDropEffects.Move);
            };
            box.DragOver += (_, e) =>
            {
                e.Handled = true;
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

        internal async Task RefreshInterests()
        {
            if (!gce() || refreshing) return;
            refreshing = true;
            Task vocabulary = gcd.RefreshInterestVocabulary();
            try
            {
                if (cache.Data.PendingInterestChanges.Count > 0)
                {
                    await gcd.FlushInterestChanges();
                }
                else
                {
                    InterestProfile profile = await client.Get<InterestProfile>("api/interests");
                    if (!gce()) return;
                    if (cache.Data.Interests is null || profile.Revision > cache.Data.Interests.Revision)
                    {
                        cache.Data.Interests = profile;
                        MergeInterestVocabulary(cache, profile.Labels, false);
                        await cache.SaveAsync();
                        if (!gce()) return;
                    }
                }
                if (gce()) RenderInterests();
                await vocabulary;
                if (gce()) RenderInterests();
            }
            catch (Exception ex)
            {
                if (gce()) feedback.Text = "Showing cached interests. " + Friendly(ex);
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

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Arrange();
        }

        internal void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Arrange();
        }
    }

    private sealed partial class aaf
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
    }
}
