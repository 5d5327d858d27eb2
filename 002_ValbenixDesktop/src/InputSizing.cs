/*
 * Sizes the desktop's text, password, date and choice controls to fit their content instead of
 * stretching across their layout slot. Initialize registers load handlers for those control types.
 * On load, each qualifying control gets one SizingState, which listens for size changes on its
 * parent and window and for list changes on combo boxes, and recomputes Width each time. The width
 * starts from a value chosen by control type, name, tooltip or measured item text. It is then
 * capped by the designed width, the room its grid cells or container give it, and MaxWidth.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valbenix.Desktop;

/// <summary>
/// Presses desktop controls into their practical shapes: entry boxes keep their
/// natural width instead of growing into empty space, while choice boxes size to
/// the source supplied to each particular control.
/// </summary>
internal static class InputSizing
{
    /// <summary>
    /// Stops Initialize from registering the class handlers a second time.
    /// </summary>
    static bool initialized;
    /// <summary>
    /// Keys one SizingState to each control without keeping the control alive, so a control that is
    /// loaded again reuses its state.
    /// </summary>
    static readonly ConditionalWeakTable<Control, SizingState> States = [];

    internal static void Initialize()
    {
        if(initialized) return;
        initialized = true;
        // Class handlers run for every instance of these types and their subclasses, so Initialize
        // must run before the first window loads.
        foreach(var type in new[] { typeof(TextBox), typeof(PasswordBox), typeof(ComboBox), typeof(DatePicker) })
            EventManager.RegisterClassHandler(type, FrameworkElement.LoadedEvent, (RoutedEventHandler)Loaded);
    }

    static void Loaded(object sender, RoutedEventArgs e)
    {
        // A control with a TemplatedParent is part of another control's template, such as a
        // DatePicker's inner text box, so that outer control's layout is left alone.
        if(sender is not Control control || control.TemplatedParent is not null) return;
        // Read-only, multi-line and wrapping text boxes are meant to show blocks of text, so they
        // keep their layout.
        if(control is TextBox { IsReadOnly: true } or TextBox { AcceptsReturn: true } or TextBox { TextWrapping: not TextWrapping.NoWrap }) return;
        States.GetValue(control, value => new(value)).Attach();
    }

    sealed class SizingState(Control control)
    {
        FrameworkElement? parent;
        Window? window;
        bool attached;
        /// <summary>
        /// Captured on the first load, before any Resize runs; an unset Width reads as NaN, and
        /// Resize then skips the designed-width cap.
        /// </summary>
        readonly double originalWidth = control.Width;
        /// <summary>
        /// Cached combo width; null forces a fresh measurement on the next Resize.
        /// </summary>
        double? measuredChoiceWidth;

        internal void Attach()
        {
            // A repeated Loaded while still hooked only resizes, which avoids adding every handler
            // twice.
            if(attached) { Resize(); return; }
            attached = true;
            parent = VisualTreeHelper.GetParent(control) as FrameworkElement ?? control.Parent as FrameworkElement;
            if(parent is not null) parent.SizeChanged += ParentSizeChanged;
            window = Window.GetWindow(control);
            // Skipped when the window is the parent, so Resize is not subscribed twice to the same
            // event.
            if(window is not null && window != parent) window.SizeChanged += ParentSizeChanged;
            control.Unloaded += Unloaded;
            if(control is ComboBox combo)
            {
                combo.SelectionChanged += SelectionChanged;
                combo.DropDownOpened += DropDownOpened;
                ((System.Collections.Specialized.INotifyCollectionChanged)combo.Items).CollectionChanged += ItemsChanged;
                // SetCurrentValue changes the effective value without removing bindings, and
                // styles keep their base values.
                combo.SetCurrentValue(FrameworkElement.MinHeightProperty, 0.0);
                combo.SetCurrentValue(Control.PaddingProperty, new Thickness(6, 2, 6, 2));
                combo.SetCurrentValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            }
            Resize();
        }

        void ParentSizeChanged(object? sender, SizeChangedEventArgs e) => Resize();
        void SelectionChanged(object? sender, SelectionChangedEventArgs e) => Resize();
        // The list may have been filled since it was last measured, so measure it
        // again whenever it is opened.
        void DropDownOpened(object? sender, EventArgs e) { measuredChoiceWidth = null; Resize(); }
        void ItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) { measuredChoiceWidth = null; Resize(); }
        void Unloaded(object sender, RoutedEventArgs e)
        {
            // Clearing attached makes the next Loaded hook everything up again, possibly to a
            // different parent.
            attached = false;
            if(parent is not null) parent.SizeChanged -= ParentSizeChanged;
            if(window is not null && window != parent) window.SizeChanged -= ParentSizeChanged;
            control.Unloaded -= Unloaded;
            if(control is ComboBox combo)
            {
                combo.SelectionChanged -= SelectionChanged;
                combo.DropDownOpened -= DropDownOpened;
                ((System.Collections.Specialized.INotifyCollectionChanged)combo.Items).CollectionChanged -= ItemsChanged;
            }
            parent = null;
            window = null;
        }

        void Resize()
        {
            var desired = control switch
            {
                ComboBox combo => ComboWidth(combo),
                PasswordBox => 280,
                DatePicker => 160,
                TextBox text => EntryWidth(text),
                _ => 280
            };
            // Entry boxes never grow beyond their designed width, even when the
            // enclosing row is unusually generous.
            if(control is not ComboBox && double.IsFinite(originalWidth)) desired = Math.Min(desired, originalWidth);
            var available = InputSizing.AvailableWidth(control);
            // Margins are subtracted, with a floor of 48; for example, available 300 with margins
            // 8+8 gives 284, so a desired 340 becomes 284.
            if(available > 0) desired = Math.Min(desired, Math.Max(48, available - control.Margin.Left - control.Margin.Right));
            desired = Math.Min(desired, control.MaxWidth);
            // MinWidth is lowered so it cannot force the control wider than the computed width.
            control.SetCurrentValue(FrameworkElement.MinWidthProperty, Math.Min(control.MinWidth, desired));
            control.SetCurrentValue(FrameworkElement.WidthProperty, desired);
            // With an explicit Width, Stretch would center the control in a wider slot; Left keeps
            // it against the start edge.
            if(control.HorizontalAlignment == HorizontalAlignment.Stretch)
                control.SetCurrentValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            control.SetCurrentValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        }

        double ComboWidth(ComboBox combo) =>
            measuredChoiceWidth ??= ChoiceWidth(combo);
    }

    static double AvailableWidth(FrameworkElement control)
    {
        if(VisualTreeHelper.GetParent(control) is Grid grid && grid.ColumnDefinitions.Count > 0)
        {
            // The column is clamped to the last one; for example, column 1 with span 2 in a
            // four-column grid gives start 1 and end 3, which covers columns 1 and 2.
            var start = Math.Min(Grid.GetColumn(control), grid.ColumnDefinitions.Count - 1);
            var end = Math.Min(start + Grid.GetColumnSpan(control), grid.ColumnDefinitions.Count);
            var columns = grid.ColumnDefinitions.Skip(start).Take(end - start).ToArray();
            // Auto columns take their width from their content, this control included, so they are
            // not used as a bound.
            if(columns.All(column => !column.Width.IsAuto))
            {
                var width = columns.Sum(column => column.ActualWidth);
                // Before layout the column widths are 0, so the search falls through to the
                // ancestor walk.
                if(width > 0) return width;
            }
        }

        // Fixed layouts still need an upper bound. XAML can load before the window has
        // been measured, so use the nearest measuring viewport and recalculate when its
        // size changes instead of assuming every dialog shares one width.
        for(var element = VisualTreeHelper.GetParent(control);
            element is not null;
            element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
        {
            // Ancestors that have not been measured yet are passed over.
            if(element is not FrameworkElement framework || framework.ActualWidth <= 0) continue;
            // A ScrollViewer's viewport is the visible width, not the width of its scrollable
            // content.
            if(framework is ScrollViewer { ViewportWidth: > 0 } viewport) return viewport.ViewportWidth;
            // Ancestors aligned Left, Center or Right without a fixed Width size to their content,
            // so they give no bound and the walk goes on upward.
            if(framework is Window || double.IsFinite(framework.Width) || framework.HorizontalAlignment is HorizontalAlignment.Stretch)
            {
                // Only Control ancestors have Padding here; for example, ActualWidth 500 with
                // padding 12+12 gives 476.
                var chrome = framework is Control borderedParent ? borderedParent.Padding.Left + borderedParent.Padding.Right : 0;
                return Math.Max(48, framework.ActualWidth - chrome);
            }
        }
        // 0 means no bound was found, and Resize then skips the available-width clamp.
        return 0;
    }

    static double EntryWidth(TextBox text)
    {
        // A ToolTip that is not a string adds nothing. The first matching cue wins, so
        // "emailaddress" gets 360, not 420.
        var cue = (text.Name + " " + (text.ToolTip as string)).ToLowerInvariant();
        if(cue.Contains("resetcode")) return 130;
        if(cue.Contains("pronoun")) return 160;
        if(cue.Contains("minute") || cue.Contains("radius") || cue.Contains("quantity")) return 90;
        if(cue.Contains("email")) return 360;
        if(cue.Contains("username")) return 260;
        if(cue.Contains("displayname")) return 300;
        if(cue.Contains("search")) return 340;
        if(cue.Contains("address") || cue.Contains("url")) return 420;
        if(cue.Contains("region") || cue.Contains("gender")) return 240;

        // MaxLength 0 is the unlimited default and gets 300; MaxLength 20 gets 260.
        return text.MaxLength switch
        {
            > 0 and <= 6 => 110,
            > 6 and <= 12 => 150,
            > 12 and <= 40 => 260,
            > 40 and <= 100 => 340,
            > 100 => 400,
            _ => 300
        };
    }

    /// <summary>
    /// Without items: 0 + 6 + 6 + 30 = 42, clamped up to 64; widest text 100 with Attach's padding
    /// gives 142.
    /// </summary>
    static double ChoiceWidth(ComboBox combo)
    {
        var width = 0.0;
        foreach(var item in combo.Items)
        {
            var text = ChoiceText(combo, item);
            if(string.IsNullOrEmpty(text)) continue;
            // The brush is a required argument only; colour does not affect the measured width.
            var measured = new FormattedText(text,
                System.Globalization.CultureInfo.CurrentUICulture,
                combo.FlowDirection,
                new Typeface(combo.FontFamily, combo.FontStyle, combo.FontWeight, combo.FontStretch),
                combo.FontSize,
                Brushes.Black,
                VisualTreeHelper.GetDpi(combo).PixelsPerDip);
            // Trailing spaces count toward the width.
            width = Math.Max(width, measured.WidthIncludingTrailingWhitespace);
        }
        return Math.Clamp(width + combo.Padding.Left + combo.Padding.Right + 30, 64, 620);
    }

    static string ChoiceText(ComboBox combo, object? item)
    {
        if(item is ComboBoxItem boxed) item = boxed.Content;
        if(item is TextBlock text) return text.Text;
        if(item is string plain) return plain;
        if(item is null) return "";
        // DisplayMemberPath takes precedence over TextSearch.TextPath.
        var path = string.IsNullOrWhiteSpace(combo.DisplayMemberPath) ? TextSearch.GetTextPath(combo) : combo.DisplayMemberPath;
        if(!string.IsNullOrWhiteSpace(path))
        {
            var value = item;
            // Each dotted segment is resolved by reflection as a public property; a missing
            // property yields null, and ToString is used instead.
            foreach(var part in path.Split('.'))
                value = value?.GetType().GetProperty(part)?.GetValue(value);
            if(value is not null) return value.ToString() ?? "";
        }
        return item.ToString() ?? "";
    }
}
