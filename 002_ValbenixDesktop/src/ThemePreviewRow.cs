/*
 * Builds one gallery row from its ThemeGalleryRow data context: either a heading, or a grid of
 * 152-pixel columns holding one preview button per theme name. The whole content is rebuilt when
 * the data context changes. Each card's name, button and caption are kept in cards, so selection
 * changes restyle the existing cards without rebuilding them. While loaded, the row listens to its
 * owner gallery's SelectionUpdated event. UpdateSelection then marks the chosen card with a check,
 * a thicker accent border and a different automation name, and clicking a card asks the owner to
 * choose that theme.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Valbenix.Desktop;

/// <summary>One row of the theme gallery. It builds the row's buttons only when
/// the row reaches the screen, and subscribes to the gallery only while it is loaded —
/// so preparing the gallery does no per-theme work and the list virtualizes.</summary>
public sealed class ThemePreviewRow : ContentControl
{
    /// <summary>
    /// Holds the gallery the handler was added to, so the handler can be removed from that same
    /// instance even after the data context has changed.
    /// </summary>
    private ThemeGallery subscribed;
    private readonly List<(string Name, Button Button, TextBlock Caption)> cards = [];

    public ThemePreviewRow()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Render can run before the row is loaded, as when a container is reused for another row,
        // so it subscribes only if IsLoaded is already true.
        DataContextChanged += (_, _) => Render();
        Loaded += (_, _) => Subscribe();
        Unloaded += (_, _) => Unsubscribe();
    }

    private void Unsubscribe()
    {
        if (subscribed is not null) subscribed.SelectionUpdated -= UpdateSelection;
        subscribed = null;
    }

    private void Subscribe()
    {
        // Removing any earlier handler first keeps repeated Loaded events from attaching
        // UpdateSelection twice.
        Unsubscribe();
        if (DataContext is ThemeGalleryRow row)
        {
            subscribed = row.Owner;
            subscribed.SelectionUpdated += UpdateSelection;
            // Catches the cards up with any selection made while the row was not listening.
            UpdateSelection();
        }
    }

    private void Render()
    {
        // A reused row drops the old subscription and card list first, so buttons from a previous
        // row are never restyled.
        Unsubscribe();
        cards.Clear();
        if (DataContext is not ThemeGalleryRow row) { Content = null; return; }

        // A row with a Group shows only a heading and adds no cards, so UpdateSelection has
        // nothing to restyle for it.
        if (row.Group is { } heading)
        {
            var headingText = new TextBlock
            {
                FontSize = row.IsSubheading ? 14 : 17, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(row.IsSubheading ? 4 : 0, 8, 0, 4),
                TextWrapping = TextWrapping.Wrap, Foreground = ThemePalette.Brush("Text"),
            };
            headingText.Inlines.Add(new Run(heading));
            // Note once, under this heading, that these themes also reduce motion.
            if (heading == "Low Stimulation")
                headingText.Inlines.Add(new Run(" · These themes also reduce motion.")
                { FontWeight = FontWeights.Normal, FontSize = 14 });
            Content = headingText;
            // When loaded, Subscribe also runs UpdateSelection; when not, the Loaded handler
            // subscribes later.
            if (IsLoaded) Subscribe(); else UpdateSelection();
            return;
        }

        // A card shows the theme as it will look: its window, messages, and buttons.
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        // Columns can exceed Names.Length: a last row of 2 themes in a 4-column gallery still gets
        // four columns, so its cards line up with the full rows above.
        for (var i = 0; i < row.Columns; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(152) });

        for (var i = 0; i < row.Names.Length; i++)
        {
            var name = row.Names[i];
            // Every role read below must hold a color string that ColorConverter can parse.
            var colors = ThemePalette.Preview(name);
            SolidColorBrush Swatch(string role)
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[role]));
                // A frozen brush skips change tracking, which matters because every card creates
                // about a dozen brushes.
                brush.Freeze();
                return brush;
            }

            var stack = new StackPanel();
            // The fixed 92-pixel height splits into a 20-pixel tab row and a body row for the
            // rest, and clipping keeps the bubbles inside the preview.
            var preview = new Grid { Background = Swatch("Background"), Height = 92, ClipToBounds = true };
            preview.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            preview.RowDefinitions.Add(new RowDefinition());

            preview.Children.Add(new Border
            {
                Background = Swatch("Accent"),
                CornerRadius = new CornerRadius(4, 4, 0, 0),
                Width = 65,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(7, 4, 0, 0),
                Child = new TextBlock { Text = "Messages", FontSize = 10,
                    Foreground = Swatch("OnAccent"), HorizontalAlignment = HorizontalAlignment.Center },
            });

            var body = new StackPanel { Background = Swatch("Surface"), Margin = new Thickness(5, 0, 5, 5) };
            // Text in every bubble uses the Text role, whatever background role the bubble has.
            Border Bubble(string text, string role, HorizontalAlignment side) => new()
            {
                Background = Swatch(role), CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(4, 3, 4, 0),
                HorizontalAlignment = side,
                Child = new TextBlock { Text = text, FontSize = 11, Foreground = Swatch("Text") },
            };
            body.Children.Add(Bubble("Hello!", "Incoming", HorizontalAlignment.Left));
            body.Children.Add(Bubble("Hi there", "Outgoing", HorizontalAlignment.Right));
            body.Children.Add(new Border
            {
                Background = Swatch("Accent"), CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(4, 3, 4, 0),
                Padding = new Thickness(5, 0, 5, 0),
                Child = new TextBlock { Text = "Send", FontSize = 10, Foreground = Swatch("OnAccent") },
            });
            Grid.SetRow(body, 1);
            preview.Children.Add(body);

            stack.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                BorderBrush = Swatch("Border"), Child = preview, ClipToBounds = true,
            });

            var caption = new TextBlock
            {
                Text = ThemePalette.DisplayName(name), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(1, 5, 1, 0), Foreground = ThemePalette.Brush("Text"),
                FontWeight = FontWeights.SemiBold,
            };
            stack.Children.Add(caption);

            // A width of 144 plus the 8-pixel right margin fills the 152-pixel column exactly.
            var button = new Button
            {
                Content = stack, Width = 144, Padding = new Thickness(4),
                Margin = new Thickness(0, 0, 8, 6),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
                Background = ThemePalette.Brush("Surface"), BorderBrush = ThemePalette.Brush("Border"),
                BorderThickness = new Thickness(1), MinHeight = 122,
                ToolTip = $"Apply {ThemePalette.DisplayName(name)}",
            };
            // UpdateSelection replaces this automation name with a selected or apply form once it
            // runs.
            AutomationProperties.SetName(button, $"Apply {ThemePalette.DisplayName(name)} theme");
            // The lambda captures this iteration's name, so each button applies its own theme.
            button.Click += (_, _) => row.Owner.Choose(name);
            cards.Add((name, button, caption));

            Grid.SetColumn(button, i);
            grid.Children.Add(button);
        }

        Content = grid;
        if (IsLoaded) Subscribe(); else UpdateSelection();
    }

    private void UpdateSelection()
    {
        if (DataContext is not ThemeGalleryRow row) return;
        foreach (var (name, button, caption) in cards)
        {
            // Every card is compared with SelectedName on each update, so the previously selected
            // card loses its mark when another theme is chosen.
            var selected = name == row.Owner.SelectedName;
            // The caption is rebuilt from DisplayName every time instead of trimming an earlier
            // check mark.
            caption.Text = selected ? "✓ " + ThemePalette.DisplayName(name) : ThemePalette.DisplayName(name);
            // Selection is a structural border, not just a colored check.
            button.BorderThickness = new Thickness(selected ? 2 : 1);
            button.BorderBrush = ThemePalette.Brush(selected ? "Accent" : "Border");
            AutomationProperties.SetName(button,
                ThemePalette.DisplayName(name) + (selected ? " theme, selected" : " theme, apply"));
        }
    }
}
