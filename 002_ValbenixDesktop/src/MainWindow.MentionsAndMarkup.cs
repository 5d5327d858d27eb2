/*
 * Provides four helpers for the desktop message composer and message display: a mention
 * autocomplete popup attached to a TextBox, a renderer that turns marked-up message text into
 * styled WPF runs, Ctrl+B/I/U formatting toggles, a fixed list of notification sounds, and a
 * shared switch that says whether animations may run. MentionComposer waits for a pause in typing,
 * runs the async lookup, and drops stale results by comparing a generation counter that every
 * reset bumps. MessageMarkup re-renders a TextBlock whenever its attached Source property changes.
 * MotionPolicy re-evaluates on theme or system changes and raises notifications on the dispatcher
 * thread only when the value flips.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Valbenix.Core;

namespace Valbenix.Desktop;

public partial class MainWindow
{
}

internal sealed record NotificationSoundOption(string Id, string Name)
{
    /// <summary>
    /// Controls that display items through ToString show the friendly name rather than the record's
    /// generated text.
    /// </summary>
    public override string ToString() => Name;
}

internal static class NotificationSoundOptions
{
    /// <summary>
    /// Twenty entries, each a hyphenated Id paired with a display Name, kept in display order.
    /// </summary>
    internal static readonly NotificationSoundOption[] All = [new("soft-chime", "Soft Chime"), new("crystal-drop", "Crystal Drop"), new("warm-bell", "Warm Bell"), new("starlight", "Starlight"),
        new("gentle-knock", "Gentle Knock"), new("wooden-tap", "Wooden Tap"), new("glass-ripple", "Glass Ripple"), new("tiny-orbit", "Tiny Orbit"),
        new("morning-dew", "Morning Dew"), new("velvet-ping", "Velvet Ping"), new("pocket-spark", "Pocket Spark"), new("moonbeam", "Moonbeam"),
        new("rain-pearl", "Rain Pearl"), new("mellow-pluck", "Mellow Pluck"), new("airy-bloom", "Airy Bloom"), new("copper-note", "Copper Note"),
        new("quiet-bubble", "Quiet Bubble"), new("little-lantern", "Little Lantern"), new("silver-leaf", "Silver Leaf"), new("friendly-wave", "Friendly Wave")];
}

/// <summary>
/// Attaches to one TextBox and must be disposed to detach its handlers, since each subscription
/// makes the composer keep this object reachable.
/// </summary>
internal sealed class MentionComposer : IDisposable
{
    private readonly TextBox composer;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<MentionCandidate>>> lookup;
    private readonly Popup popup;
    private readonly ListBox choices = new() { MaxHeight = 220, MinWidth = 240 };
    private readonly DispatcherTimer delay = new() { Interval = TimeSpan.FromMilliseconds(180) };
    /// <summary>
    /// Cancellation source for the lookup started by the latest tick; it is replaced each time a
    /// new lookup starts.
    /// </summary>
    private CancellationTokenSource? request;
    /// <summary>
    /// Every reset increments this, so a lookup finishing after a newer edit sees a different value
    /// and discards its results.
    /// </summary>
    private int generation;
    /// <summary>
    /// inserting is set while InsertChoice edits the text, because Select and SelectedText raise
    /// TextChanged and SelectionChanged, which would otherwise close the popup and reschedule a
    /// lookup.
    /// </summary>
    private bool disposed, inserting;
    /// <summary>
    /// The text range the shown choices were built for; InsertChoice replaces it only if the caret
    /// still matches.
    /// </summary>
    private int tokenStart, tokenEnd;
    public MentionComposer(TextBox composer, Func<string, CancellationToken, Task<IReadOnlyList<MentionCandidate>>> lookup)
    {
        this.composer = composer;
        this.lookup = lookup;
        AutomationProperties.SetName(choices, "People to mention. Use the arrow keys, then Enter to choose.");
        // Placed above the composer; StaysOpen false lets a click elsewhere close it.
        popup = new() { PlacementTarget = composer, Placement = PlacementMode.Top, StaysOpen = false, AllowsTransparency = false, Child = choices };
        composer.IsVisibleChanged += VisibilityChanged;
        composer.TextChanged += Changed; composer.SelectionChanged += SelectionChanged;
        composer.PreviewKeyDown += KeyDown;
        choices.PreviewMouseLeftButtonUp += ChooseWithMouse; delay.Tick += Tick;
    }
    private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!composer.IsVisible) { generation++; request?.Cancel(); delay.Stop(); popup.IsOpen = false; }
    }
    private void Changed(object sender, TextChangedEventArgs e) { if (!inserting) Schedule(); }
    private void SelectionChanged(object sender, RoutedEventArgs e) { if (!inserting) Schedule(); }
    /// <summary>
    /// Any edit or caret move invalidates the open popup and any pending lookup, then restarts the
    /// 180 ms timer only when nothing is selected and the caret is inside a completable token.
    /// Continuous typing keeps restarting the timer, so a single lookup runs after the pause.
    /// </summary>
    private void Schedule() { if (disposed) return; generation++; request?.Cancel(); delay.Stop(); popup.IsOpen = false; if (composer.IsVisible && composer.SelectionLength == 0 && MentionText.TryCompletion(composer.Text, composer.CaretIndex, out _, out _)) delay.Start(); }
    private async void Tick(object? sender, EventArgs e)
    {
        // Re-checks the token because the text may have changed during the delay; start and prefix
        // come from this check.
        delay.Stop(); if (disposed || !MentionText.TryCompletion(composer.Text, composer.CaretIndex, out var start, out var prefix)) return;
        // The previous source is disposed here, after Schedule has already cancelled it.
        var current = ++generation; var end = composer.CaretIndex; request?.Dispose(); var cancellation = request = new CancellationTokenSource();
        try
        {
            var results = await lookup(prefix, cancellation.Token);
            // Results are dropped if the composer was disposed, a newer edit bumped the
            // generation, the request was cancelled, or the caret moved while awaiting.
            if (disposed || current != generation || cancellation.IsCancellationRequested || composer.CaretIndex != end) return;
            choices.Items.Clear();
            foreach (var candidate in results.Take(10))
                choices.Items.Add(new ListBoxItem { Content = candidate.DisplayName + " (@" + candidate.Username + ")", Tag = candidate });
            tokenStart = start; tokenEnd = end;
            // The first choice is preselected so Enter works immediately, and an empty result
            // leaves the popup closed.
            choices.SelectedIndex = choices.Items.Count > 0 ? 0 : -1;
            popup.IsOpen = choices.Items.Count > 0;
        }
        catch (OperationCanceledException) { }
        catch { if (current == generation) popup.IsOpen = false; }
    }
    private void KeyDown(object sender, KeyEventArgs e) => HandleKey(e);
    /// <summary>
    /// Returns true when the key was consumed; keys are left alone unless the popup is open.
    /// </summary>
    internal bool HandleKey(KeyEventArgs e)
    {
        if (e.Handled) return true;
        if (!popup.IsOpen)
            return false;
        if (e.Key == Key.Escape) { popup.IsOpen = false; e.Handled = true; return true; }
        if (e.Key is Key.Down or Key.Up)
        {
            // Clamped at both ends: pressing Up on index 0 stays at 0, and pressing Down on the
            // last of 10 items stays at 9.
            choices.SelectedIndex = Math.Clamp(choices.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, choices.Items.Count - 1);
            choices.ScrollIntoView(choices.SelectedItem);
            e.Handled = true; return true;
        }
        if (e.Key is Key.Enter or Key.Tab) { InsertChoice(); e.Handled = true; return true; }
        return false;
    }
    private void ChooseWithMouse(object sender, MouseButtonEventArgs e) { InsertChoice(); e.Handled = true; }
    private void InsertChoice()
    {
        // Inserts nothing and just closes the popup when no candidate is selected or the caret no
        // longer sits at the end of the same token the choices were built for.
        if (choices.SelectedItem is not ListBoxItem { Tag: MentionCandidate candidate } || !MentionText.TryCompletion(composer.Text, composer.CaretIndex, out var start, out _) || start != tokenStart || composer.CaretIndex != tokenEnd) { popup.IsOpen = false; return; }
        var replacement = "@" + candidate.Username + " ";
        // Example: with 100 characters, a 3-character token "@ab", and the 8-character replacement
        // "@abcdef ", the result would be 105, so a MaxLength of 104 rejects it.
        if (composer.MaxLength > 0 && composer.Text.Length - (tokenEnd - tokenStart) + replacement.Length > composer.MaxLength) { popup.IsOpen = false; composer.Focus(); return; }
        inserting = true;
        // The caret is placed after the trailing space, clamped in case the text ended up shorter.
        try { composer.Select(tokenStart, tokenEnd - tokenStart); composer.SelectedText = replacement; composer.CaretIndex = Math.Min(composer.Text.Length, tokenStart + replacement.Length); }
        finally { inserting = false; popup.IsOpen = false; composer.Focus(); }
    }
    public void Dispose()
    {
        // Disposing twice does nothing; bumping generation makes any lookup still in flight
        // discard its results.
        if (disposed) return;
        disposed = true; generation++; delay.Stop(); request?.Cancel(); request?.Dispose(); popup.IsOpen = false;
        composer.IsVisibleChanged -= VisibilityChanged;
        composer.TextChanged -= Changed; composer.SelectionChanged -= SelectionChanged; composer.PreviewKeyDown -= KeyDown;
        choices.PreviewMouseLeftButtonUp -= ChooseWithMouse; delay.Tick -= Tick;
    }
}

internal static class MessageMarkup
{
    /// <summary>
    /// An attached string property whose change callback rebuilds the inlines of a TextBlock; on
    /// other element types the value is stored but nothing is rendered.
    /// </summary>
    public static readonly DependencyProperty SourceProperty = DependencyProperty.RegisterAttached("Source", typeof(string), typeof(MessageMarkup), new PropertyMetadata(null, Changed));
    public static string GetSource(DependencyObject value) => (string)value.GetValue(SourceProperty);
    public static void SetSource(DependencyObject value, string source) => value.SetValue(SourceProperty, source);
    /// <summary>
    /// Setting Source triggers Changed, which fills the block; banned strikes through the whole
    /// block on top of any run styling.
    /// </summary>
    public static TextBlock Body(string source, bool banned = false)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
        if (banned) block.TextDecorations = TextDecorations.Strikethrough;
        SetSource(block, source);
        return block;
    }
    private static void Changed(DependencyObject value, DependencyPropertyChangedEventArgs e)
    {
        if (value is not TextBlock block) return;
        Fill(block.Inlines, e.NewValue as string);
        // The accessible name is the plain text of the runs just built.
        AutomationProperties.SetName(block, new TextRange(block.ContentStart, block.ContentEnd).Text);
    }
    /// <summary>
    /// Same rendering for a FlowDocument, with margin and padding zeroed so it lines up like a
    /// TextBlock.
    /// </summary>
    public static FlowDocument Document(string source, bool banned)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        Fill(paragraph.Inlines, source);
        if (banned) paragraph.TextDecorations = TextDecorations.Strikethrough;
        return new(paragraph) { PagePadding = new Thickness(0) };
    }
    /// <summary>
    /// Each parsed part becomes one Run, and its style flags combine. Underline and strikethrough
    /// go into one collection, because assigning TextDecorations twice would keep only the last.
    /// </summary>
    private static void Fill(InlineCollection inlines, string? source)
    {
        inlines.Clear();
        foreach (var part in MessageTextMarkup.Parse(source))
        {
            var run = new Run(part.Text);
            if (part.Style.HasFlag(MessageTextStyle.Bold)) run.FontWeight = FontWeights.Bold;
            if (part.Style.HasFlag(MessageTextStyle.Italic)) run.FontStyle = FontStyles.Italic;
            if (part.Style.HasFlag(MessageTextStyle.Code)) run.FontFamily = new("Consolas");
            var decorations = new TextDecorationCollection();
            if (part.Style.HasFlag(MessageTextStyle.Underline)) decorations.Add(TextDecorations.Underline[0]);
            if (part.Style.HasFlag(MessageTextStyle.Strike)) decorations.Add(TextDecorations.Strikethrough[0]);
            if (decorations.Count > 0) run.TextDecorations = decorations;
            inlines.Add(run);
        }
    }
    public static void EnableComposer(TextBox input)
    {
        // Removing before adding keeps repeated calls from attaching the handler twice.
        input.PreviewKeyDown -= Shortcut; input.PreviewKeyDown += Shortcut;
        AutomationProperties.SetHelpText(input, "Formatting: Ctrl+B bold, Ctrl+I italic, and Ctrl+U underline. Type **bold**, *italic*, __underline__, ~~strikethrough~~, or backticks for code. Formatting counts toward the character limit.");
    }
    private static void Shortcut(object sender, KeyEventArgs e)
    {
        // Requires exactly Ctrl, so Ctrl+Shift+B is ignored; read-only or disabled boxes are
        // skipped.
        if (sender is not TextBox { IsReadOnly: false, IsEnabled: true } input || Keyboard.Modifiers != ModifierKeys.Control) return;
        string? marker = e.Key switch { Key.B => "**", Key.I => "*", Key.U => "__", _ => null };
        if (marker == null) return;
        // Auto-repeats are marked handled so the TextBox does not act on the shortcut, but they do
        // not toggle again.
        e.Handled = true;
        if (e.IsRepeat) return;
        ToggleSelection(input, marker!);
    }
    /// <summary>
    /// Removes the marker when the selection includes it, removes it when it sits just outside the
    /// selection, and otherwise wraps the selection in it. The selection keeps covering the same
    /// inner text afterwards.
    /// </summary>
    internal static void ToggleSelection(TextBox input, string marker)
    {
        if (input.IsReadOnly || !input.IsEnabled) return;
        var start = input.SelectionStart; var length = input.SelectionLength; var selected = input.SelectedText;
        // Example: a selection "**hi**" of length 6 is at least 4 and starts and ends with "**",
        // so it counts as wrapped.
        var wrapped = length >= marker.Length * 2 && selected.StartsWith(marker, StringComparison.Ordinal) && selected.EndsWith(marker, StringComparison.Ordinal);
        var surrounding = !wrapped && start >= marker.Length && start + length + marker.Length <= input.Text.Length && input.Text.AsSpan(start - marker.Length, marker.Length).SequenceEqual(marker.AsSpan()) && input.Text.AsSpan(start + length, marker.Length).SequenceEqual(marker.AsSpan());
        // Only wrapping adds characters (two markers), so only that case is refused when it would
        // exceed MaxLength.
        if (!wrapped && !surrounding && input.MaxLength > 0 && input.Text.Length + marker.Length * 2 > input.MaxLength) return;
        // Groups the edits into one change block.
        input.BeginChange();
        try
        {
            // Example: in "**hi**" with "hi" selected at index 2, it selects indices 0 to 6,
            // replaces them with "hi", then selects indices 0 to 2.
            if (surrounding) { input.Select(start - marker.Length, length + marker.Length * 2); input.SelectedText = selected; input.Select(start - marker.Length, length); }
            else if (wrapped) { input.SelectedText = selected[marker.Length..^marker.Length]; input.Select(start, length - marker.Length * 2); }
            else { input.SelectedText = marker + selected + marker; input.Select(start + marker.Length, length); }
        }
        finally { input.EndChange(); }
    }
}

/// <summary>
/// One shared instance that bindings can observe to turn animations on or off.
/// </summary>
public sealed class MotionPolicy : INotifyPropertyChanged
{
    public static MotionPolicy Current { get; } = new();
    /// <summary>
    /// The value last announced, so notifications fire only when it actually flips.
    /// </summary>
    private bool lastAllowed;
    /// <summary>
    /// Animations need the system client-area animation setting on and the low-stimulation theme
    /// off.
    /// </summary>
    public bool AnimationsAllowed => SystemParameters.ClientAreaAnimation && !ThemePalette.IsLowStimulation;
    public PopupAnimation DropdownAnimation => AnimationsAllowed ? PopupAnimation.Fade : PopupAnimation.None;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Needs Application.Current at construction, and detaches from both event sources when the
    /// application exits.
    /// </summary>
    private MotionPolicy() { ThemePalette.Initialize(); lastAllowed = AnimationsAllowed; ThemePalette.Changed += ThemeChanged; SystemParameters.StaticPropertyChanged += SystemChanged; Application.Current.Exit += (_, _) => { ThemePalette.Changed -= ThemeChanged; SystemParameters.StaticPropertyChanged -= SystemChanged; }; }
    private void ThemeChanged(object? sender, EventArgs e) => Refresh();
    private void SystemChanged(object? sender, PropertyChangedEventArgs e) => Refresh();
    private void Refresh()
    {
        var dispatcher = Application.Current.Dispatcher;
        if (dispatcher.HasShutdownStarted) return;
        // Change events may arrive on other threads, so the work is re-posted to the UI
        // dispatcher.
        if (!dispatcher.CheckAccess()) { dispatcher.BeginInvoke(Refresh); return; }
        var value = AnimationsAllowed;
        if (lastAllowed == value) return; lastAllowed = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AnimationsAllowed)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DropdownAnimation)));
    }
}
