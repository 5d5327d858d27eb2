/*
 * Keeps one shared brush for each colour role, such as Background, Text or Accent, and recolours
 * those brushes in place whenever a theme is applied or a Windows setting changes. Initialize
 * builds the brushes from the Light palette and publishes each one as an application resource
 * named "Valbenix.Theme." plus the role. It also hooks button loading and system changes, then
 * applies "Kine". Apply records the choice, sets the application's ThemeMode and calls Refresh.
 * Refresh takes a fresh role-to-hex dictionary from GetColors, swaps in system colours under
 * Windows high contrast, and writes each value into the RoleColor its brush is bound to. The brush
 * objects are never replaced, so anything that holds one follows every theme change.
 */
namespace Valbenix.Desktop;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

internal static class ThemePalette
{
    /// <summary>
    /// Holds "Kine" even before Initialize runs. Apply only ever stores a name found in Names, and
    /// falls back to "Kine" for anything else.
    /// </summary>
    internal static string Selected { get; private set; } = "Kine";

    /// <summary>
    /// Each entry carries a theme's name, group and space-separated keywords, with an optional
    /// tradition label. Names is derived from this list, so a theme missing here is rejected by
    /// Apply. A name listed here but handled by neither switch, such as "Pokémon", gets a copy of
    /// the Light palette.
    /// </summary>
    internal static IReadOnlyList<ThemeDefinition> Catalog { get; } = Array.AsReadOnly(
    [
        // Everyday & Accessible
        new ThemeDefinition("Kine", "Everyday & Accessible", "kine default community calm"),
        new ThemeDefinition("Pokémon", "Fantasy & Gothic", "pokemon classic collecting"),
        new ThemeDefinition("Dark", "Everyday & Accessible", "dark night"),

        // Fantasy & Gothic
        new ThemeDefinition("Vampire", "Fantasy & Gothic", "vampire crimson gothic"),
        new ThemeDefinition("Punk", "Fantasy & Gothic", "punk alternative charcoal acid lime violet diy"),
        new ThemeDefinition("Goth", "Fantasy & Gothic", "goth gothic purple"),
        new ThemeDefinition("Witch", "Fantasy & Gothic", "witch magic plum moss"),
        new ThemeDefinition("Fairy", "Fantasy & Gothic", "fairy pastel pink purple"),

        // Nature & Cozy
        new ThemeDefinition("Forest", "Nature & Cozy", "forest green woodland"),
        new ThemeDefinition("Ocean", "Nature & Cozy", "ocean blue water"),
        new ThemeDefinition("High Contrast", "Everyday & Accessible", "high contrast accessibility black yellow"),
        new ThemeDefinition("Follow Windows", "Everyday & Accessible", "system windows automatic light dark"),

        // Cultural & Religious Celebrations
        new ThemeDefinition("Halloween", "Cultural & Religious Celebrations", "pumpkin autumn spooky orange", "Halloween Traditions"),
        new ThemeDefinition("Christmas", "Cultural & Religious Celebrations", "christmas evergreen cranberry winter", "Christian Traditions"),

        // Seasons
        new ThemeDefinition("Spring Garden", "Seasons", "spring flowers lilac yellow green"),
        new ThemeDefinition("Summer Coast", "Seasons", "summer beach sea glass sand"),
        new ThemeDefinition("Harvest", "Seasons", "autumn fall leaves amber terracotta"),
        new ThemeDefinition("Winter Solstice", "Seasons", "winter stars snow candlelight"),

        // Pride & Community
        new ThemeDefinition("Pride", "Pride & Community", "pride rainbow lgbtq queer"),

        // Cultural & Religious Celebrations
        new ThemeDefinition("Lunar New Year", "Cultural & Religious Celebrations", "lunar new year red gold lantern", "East Asian Lunar New Year Traditions"),

        new ThemeDefinition("Cozy Cottage", "Nature & Cozy", "cozy cottage oatmeal moss rose"),
        new ThemeDefinition("Enchanted Forest", "Nature & Cozy", "forest enchanted fern woodland twilight"),
        new ThemeDefinition("Moonlit Ocean", "Nature & Cozy", "ocean moon sea pearl blue"),
        new ThemeDefinition("Library", "Nature & Cozy", "library books parchment walnut burgundy"),
        new ThemeDefinition("Aurora", "Nature & Cozy", "aurora night northern lights violet green"),

        // Low-stimulation themes (muted and gently contrasted)
        new ThemeDefinition("Low Stimulation", "Low Stimulation", "low stimulation calm quiet sensory muted"),
        new ThemeDefinition("Low Stimulation Dark", "Low Stimulation", "low stimulation dark calm quiet sensory muted night"),

        // Pagan Holidays
        new ThemeDefinition("Samhain", "Cultural & Religious Celebrations", "samhain autumn ancestors harvest pagan", "Pagan Holidays"),
        new ThemeDefinition("Yule", "Cultural & Religious Celebrations", "yule winter solstice evergreen pagan", "Pagan Holidays"),
        new ThemeDefinition("Imbolc", "Cultural & Religious Celebrations", "imbolc candle snowdrop early spring pagan", "Pagan Holidays"),
        new ThemeDefinition("Ostara", "Cultural & Religious Celebrations", "ostara spring equinox blossoms pagan", "Pagan Holidays"),
        new ThemeDefinition("Beltane", "Cultural & Religious Celebrations", "beltane may flowers spring pagan", "Pagan Holidays"),
        new ThemeDefinition("Litha", "Cultural & Religious Celebrations", "litha midsummer summer solstice sun pagan", "Pagan Holidays"),
        new ThemeDefinition("Lughnasadh / Lammas", "Cultural & Religious Celebrations", "lughnasadh lammas wheat first harvest pagan", "Pagan Holidays"),
        new ThemeDefinition("Mabon", "Cultural & Religious Celebrations", "mabon autumn equinox apples harvest pagan", "Pagan Holidays"),
    ]);

    /// <summary>
    /// Builds a new array on each access, in Catalog order.
    /// </summary>
    internal static string[] Names => [.. Catalog.Select(theme => theme.Name)];

    /// <summary>
    /// Raised at the end of every Refresh with a null sender, after all role colours and window
    /// icons are updated.
    /// </summary>
    internal static event EventHandler? Changed;

    /// <summary>
    /// Initializes lazily, so callers never see an empty map. An unknown role gets the shared Text
    /// brush instead of throwing.
    /// </summary>
    internal static Brush Brush(string role)
    {
        if (!initialized) Initialize();
        return BrushesByRole.TryGetValue(role, out var brush) ? brush : BrushesByRole["Text"];
    }

    /// <summary>
    /// The flag is set before any work. Apply, which runs at the end, checks the flag and would
    /// otherwise call back into Initialize.
    /// </summary>
    internal static void Initialize()
    {
        if (initialized) return;
        initialized = true;

        // Light supplies the set of roles. Every palette is built by Palette with the same keys,
        // so later Refresh calls find a RoleColor for each key.
        foreach (var (role, value) in Light)
        {
            var color = new RoleColor { Color = (Color)ColorConverter.ConvertFromString(value) };
            var brush = new SolidColorBrush();
            // The brush's Color is bound to the RoleColor. Setting RoleColor.Color later recolours
            // this same brush instance, and with it every element and resource that refers to it.
            BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty,
                new Binding("Color") { Source = color });
            ColorsByRole[role] = color;
            BrushesByRole[role] = brush;
            Application.Current.Resources["Valbenix.Theme." + role] = brush;
        }

        // A button without its own text colour takes black or white, whichever reads on its background.
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Button), FrameworkElement.LoadedEvent, new RoutedEventHandler(static (sender, _) =>
        {
            // Applies only to buttons that are not part of another control's template and have no
            // local Foreground. Once the binding is set, ReadLocalValue returns it, so a button
            // that loads again is not rebound. If Background is not a solid colour brush, the path
            // fails and FallbackValue supplies the shared Text brush, which still follows theme
            // changes.
            if (sender is System.Windows.Controls.Button { TemplatedParent: null } button && button.ReadLocalValue(System.Windows.Controls.Control.ForegroundProperty) == DependencyProperty.UnsetValue)
                button.SetBinding(System.Windows.Controls.Control.ForegroundProperty, new Binding("Background.Color") { RelativeSource = RelativeSource.Self, Converter = new ThemeButtonForeground(), FallbackValue = Brush("Text") });
        }));
        // Any system parameter change, such as turning high contrast on or off, schedules a
        // Refresh. The handler is detached when the application exits.
        SystemParameters.StaticPropertyChanged += SystemChanged;
        Application.Current.Exit += (_, _) => SystemParameters.StaticPropertyChanged -= SystemChanged;
        Apply("Kine");
    }

    /// <summary>
    /// For "Follow Windows", ThemeMode.System lets WPF follow the OS. Any other theme is Dark or
    /// Light according to its own Background. For example, Kine's #F4F3ED gives luminance 242.8, so
    /// ThemeMode.Light. Dark's #111827 gives 23.6, so ThemeMode.Dark.
    /// </summary>
    internal static void Apply(string name)
    {
        if (!initialized) Initialize();
        Selected = Names.Contains(name) ? name : "Kine";
        Application.Current.ThemeMode = Selected == "Follow Windows"
            ? ThemeMode.System
            : (IsDark((Color)ColorConverter.ConvertFromString(GetColors(Selected)["Background"]))
                ? ThemeMode.Dark
                : ThemeMode.Light);
        // The probe follows the ApplicationBackgroundBrush resource. When the theme swaps that
        // brush, the property callback runs Refresh again, so "Follow Windows" re-reads the
        // current system background. The direct Refresh call below covers the cases where the
        // brush does not change.
        probe ??= new ResourceProbe();
        probe.SetResourceReference(ResourceProbe.BrushProperty, "ApplicationBackgroundBrush");
        Refresh();
    }

    /// <summary>
    /// Deferred through BeginInvoke so Refresh runs on the UI thread after the current system
    /// change has finished.
    /// </summary>
    private static void SystemChanged(object? sender, PropertyChangedEventArgs e) =>
        Application.Current.Dispatcher.BeginInvoke(Refresh);

    /// <summary>
    /// Does nothing before Initialize, since ColorsByRole would still be empty.
    /// </summary>
    private static void Refresh()
    {
        if (!initialized) return;
        // Under Windows high contrast the selected theme is ignored. Every role is mapped to a
        // system colour: window for the backgrounds and bubbles, window text for text, muted and
        // border, highlight for accent, and hot-track for links. Color.ToString gives an #AARRGGBB
        // string, which ColorConverter parses back below.
        var colors = SystemParameters.HighContrast
            ? Palette(SystemColors.WindowColor.ToString(), SystemColors.WindowColor.ToString(), SystemColors.WindowTextColor.ToString(),
                SystemColors.WindowTextColor.ToString(), SystemColors.HighlightColor.ToString(), SystemColors.HighlightTextColor.ToString(),
                SystemColors.WindowTextColor.ToString(), SystemColors.WindowColor.ToString(), SystemColors.WindowColor.ToString(),
                SystemColors.WindowColor.ToString(), SystemColors.HotTrackColor.ToString())
            : GetColors(Selected);
        // Admin, warning and error would otherwise keep fixed palette colours. Here they reuse
        // accent, surface and text so that only the high-contrast set is shown.
        if (SystemParameters.HighContrast || Selected == "High Contrast")
        {
            colors["Admin"] = colors["Accent"];
            colors["OnAdmin"] = colors["OnAccent"];
            colors["AdminTab"] = colors["Accent"];
            colors["OnAdminTab"] = colors["OnAccent"];
            colors["Warning"] = colors["Surface"];
            colors["Error"] = colors["Text"];
        }
        // RoleColor ignores unchanged values, so only roles whose colour really differs notify
        // their brushes.
        foreach (var (role, hex) in colors) ColorsByRole[role].Color = (Color)ColorConverter.ConvertFromString(hex);
        ThemeIcons.ApplyToOpenWindows();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Each call returns a new dictionary, because MainColors copies the shared Kine, Dark and
    /// Light tables. Refresh and these overrides can edit the result without altering those tables.
    /// Overrides run in order: per-theme admin, warning and error replacements, then admin tab
    /// colours.
    /// </summary>
    private static Dictionary<string, string> GetColors(string name)
    {
        var colors = MainColors(name);
        if (name == "High Contrast")
        {
            colors["Admin"] = colors["Accent"];
            colors["OnAdmin"] = colors["OnAccent"];
            colors["Warning"] = colors["Surface"];
            colors["Error"] = colors["Text"];
        }
        if (name == "Low Stimulation Dark")
        {
            // Admin and OnAdmin match this theme's own Accent and OnAccent. Warning and Error
            // replace the generic dark-background values that Palette would choose.
            colors["Admin"] = "#435D56";
            colors["OnAdmin"] = "#E6ECE7";
            colors["Warning"] = "#464335";
            colors["Error"] = "#D4ABA5";
        }
        ApplyAdministrativeTabColors(colors, name);
        return colors;
    }

    /// <summary>
    /// Filled once in Initialize and never cleared. Both maps share the same role keys.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> BrushesByRole = [];
    private static readonly Dictionary<string, RoleColor> ColorsByRole = [];
    private static ResourceProbe? probe;
    private static bool initialized;
    /// <summary>
    /// Exists only to hold a resource reference. Its property callback turns resource changes into
    /// a Refresh.
    /// </summary>
    private sealed class ResourceProbe : FrameworkElement
    {
        internal static readonly DependencyProperty BrushProperty =
            DependencyProperty.Register(nameof(Brush), typeof(Brush), typeof(ResourceProbe),
                new PropertyMetadata(null, static (_, _) => Refresh()));
    }

    /// <summary>
    /// The binding source behind each role brush. Its equality check avoids change notifications
    /// when a theme sets the same colour again.
    /// </summary>
    private sealed class RoleColor : System.ComponentModel.INotifyPropertyChanged
    {
        private Color color;
        public Color Color
        {
            get => color;
            set
            {
                if (color == value) return;
                color = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Color)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Also the fallback for unknown names and for "Follow Windows" on a light system.
    /// </summary>
    private static readonly Dictionary<string, string> Light = Palette("#F3F5F9", "#FFFFFF", "#17243B", "#526078", "#C83240", "#FFFFFF", "#C9D2DF", "#FCEDEF", "#E7F0FD", "#E5EEFA", "#245CA6");
    private static readonly Dictionary<string, string> Kine = Palette("#F4F3ED", "#FFFDF8", "#253B3B", "#536766", "#276864", "#FFFFFF", "#A8BCB6", "#F4EDE8", "#E4F0EB", "#E9F0EB", "#205F63");
    private static readonly Dictionary<string, string> Dark = Palette("#111827", "#1F2937", "#F3F4F6", "#CBD5E1", "#33465D", "#F3F4F6", "#64748B", "#382B3C", "#233D52", "#263B52", "#93C5FD");

    // Main colours by theme.
    private static Dictionary<string, string> MainColors(string name) => name switch
    {
        "Kine" => new Dictionary<string,string>(Kine),
        "Dark" => new Dictionary<string, string>(Dark),
        "Vampire" => Palette("#160E13", "#25151C", "#FFF1E9", "#D9BBC5", "#ED91A1", "#210E16", "#8C596B", "#3B202C", "#322B48", "#382333", "#FFB3C2"),
        "Goth" => Palette("#100D17", "#1D1728", "#F5EEFF", "#CDC0DE", "#C4A0FA", "#1D102C", "#776386", "#302138", "#252D45", "#31243F", "#D8B9FF"),
        "Witch" => Palette("#211827", "#302537", "#F4ECDD", "#CBBFD0", "#C3C88B", "#242718", "#95849E", "#3B2B46", "#303E36", "#393345", "#E2C483"),
        "Fairy" => Palette("#FFF2FA", "#FFF9FE", "#402744", "#6E5071", "#E9B9E0", "#402744", "#B995C8", "#FCE1F0", "#E9DDFC", "#F3E7FF", "#74408C"),
        "Forest" => Palette("#101D17", "#192C22", "#EFF8EA", "#BDD2BF", "#9CD6A3", "#102017", "#678673", "#243C2E", "#293B39", "#263E31", "#B8E4AB"),
        "Ocean" => Palette("#0B1B2A", "#132C3D", "#EAF8FF", "#B7D0DE", "#77CEE4", "#08232F", "#527D93", "#213349", "#164451", "#1A3D50", "#91DDFA"),
        "High Contrast" => Palette("#000000", "#000000", "#FFFFFF", "#FFFFFF", "#FFFF00", "#000000", "#FFFFFF", "#000000", "#000000", "#000000", "#00FFFF"),
        "Follow Windows" => (probe?.GetValue(ResourceProbe.BrushProperty) is SolidColorBrush windowsBrush && IsDark(windowsBrush.Color))
            ? new Dictionary<string, string>(Dark)
            : new Dictionary<string, string>(Light),
        _ => ExtendedColors(name) ?? new Dictionary<string, string>(Light),
    };

    /// <summary>
    /// Returns null for names it does not know. MainColors then falls back to a copy of Light.
    /// </summary>
    private static Dictionary<string, string>? ExtendedColors(string name) => name switch
    {
        "Punk" => Palette("#18171C", "#242229", "#F3F1E9", "#C7C3CF", "#C8DE79", "#202415", "#89838F", "#392B43", "#303C2A", "#332C3C", "#D2B3F0"),
        "Halloween" => Palette("#211725", "#302337", "#F3F1EB", "#CBCDD2", "#F3AD76", "#19241F", "#84908D", "#382836", "#42312E", "#382836", "#F3AD76"),
        "Christmas" => Palette("#EDF3EF", "#FAFDF9", "#24302D", "#4D5855", "#26634A", "#FFFFFF", "#75817B", "#E5EEE7", "#F7E5E7", "#E5EEE7", "#26634A"),
        "Harvest" => Palette("#F6EEE2", "#FFF9F0", "#24302D", "#4D5855", "#8B4929", "#FFFFFF", "#75817B", "#EFE5D5", "#F5E3D5", "#EFE5D5", "#8B4929"),
        "Winter Solstice" => Palette("#131D30", "#1C2B40", "#F3F1EB", "#CBCDD2", "#E6C383", "#19241F", "#84908D", "#29364B", "#34404B", "#29364B", "#E6C383"),
        "Spring Garden" => Palette("#F3F4E9", "#FDFFF5", "#24302D", "#4D5855", "#576838", "#FFFFFF", "#75817B", "#E8EECF", "#EFE4F4", "#E8EECF", "#576838"),
        "Summer Coast" => Palette("#EBF3F1", "#F8FEFC", "#24302D", "#4D5855", "#216C70", "#FFFFFF", "#75817B", "#E1EDE8", "#DDECF2", "#E1EDE8", "#216C70"),
        "Pride" => Palette("#F5EFF8", "#FFF9FF", "#24302D", "#4D5855", "#735098", "#FFFFFF", "#75817B", "#F4E3EB", "#E5EBF8", "#F4E3EB", "#735098"),
        "Lunar New Year" => Palette("#F8EEE8", "#FFFAF2", "#24302D", "#4D5855", "#A12F39", "#FFFFFF", "#75817B", "#F9E3DF", "#F5ECCD", "#F9E3DF", "#A12F39"),
        "Cozy Cottage" => Palette("#F2EEE4", "#FCF9F2", "#24302D", "#4D5855", "#5E6946", "#FFFFFF", "#75817B", "#EEE4DB", "#E4EBDB", "#EEE4DB", "#5E6946"),
        "Enchanted Forest" => Palette("#14231E", "#21372E", "#F3F1EB", "#CBCDD2", "#B9D690", "#19241F", "#84908D", "#2E4034", "#303B48", "#2E4034", "#B9D690"),
        "Moonlit Ocean" => Palette("#101D2C", "#1D3040", "#F3F1EB", "#CBCDD2", "#91CDD2", "#19241F", "#84908D", "#293B4D", "#28464B", "#293B4D", "#91CDD2"),
        "Library" => Palette("#F2EBDF", "#FFF8EB", "#24302D", "#4D5855", "#754350", "#FFFFFF", "#75817B", "#EFE1D6", "#E6E6D6", "#EFE1D6", "#754350"),
        "Aurora" => Palette("#151C2D", "#242D43", "#F3F1EB", "#CBCDD2", "#ADB2EF", "#19241F", "#84908D", "#343348", "#28433F", "#343348", "#ADB2EF"),
        "Low Stimulation" => Palette("#E9ECE8", "#F2F4F0", "#24302D", "#4D5855", "#4D655D", "#FFFFFF", "#75817B", "#E4E9E3", "#DEE6E2", "#E4E9E3", "#4D655D"),
        "Low Stimulation Dark" => Palette("#1C2424", "#252E2E", "#DFE5DF", "#B5C0BB", "#435D56", "#E6ECE7", "#82958D", "#303C39", "#34433E", "#303D39", "#A9C9BC"),
        "Samhain" => Palette("#211924", "#312736", "#F3F1EB", "#CBCDD2", "#D9A979", "#19241F", "#84908D", "#3A2D3B", "#42372F", "#3A2D3B", "#D9A979"),
        "Yule" => Palette("#17251F", "#24382E", "#F3F1EB", "#CBCDD2", "#D5C18A", "#19241F", "#84908D", "#2E4236", "#3C3930", "#2E4236", "#D5C18A"),
        "Imbolc" => Palette("#F3F1E8", "#FFFEF4", "#24302D", "#4D5855", "#667044", "#FFFFFF", "#75817B", "#E9EDDD", "#F4EBD9", "#E9EDDD", "#667044"),
        "Ostara" => Palette("#F2EEF5", "#FFF9FF", "#24302D", "#4D5855", "#705286", "#FFFFFF", "#75817B", "#F0E2EE", "#E5EDDF", "#F0E2EE", "#705286"),
        "Beltane" => Palette("#F4EFE9", "#FFF9F3", "#24302D", "#4D5855", "#7A4458", "#FFFFFF", "#75817B", "#F2E0E7", "#E5EBD8", "#F2E0E7", "#7A4458"),
        "Litha" => Palette("#F6F0DB", "#FFFCED", "#24302D", "#4D5855", "#7A5A25", "#FFFFFF", "#75817B", "#F4E8C3", "#E7EBCF", "#F4E8C3", "#7A5A25"),
        "Lughnasadh / Lammas" => Palette("#F4EDDD", "#FFFAEB", "#24302D", "#4D5855", "#7B522C", "#FFFFFF", "#75817B", "#F2E3C6", "#E7E8D4", "#F2E3C6", "#7B522C"),
        "Mabon" => Palette("#F2E9DF", "#FFF8F0", "#24302D", "#4D5855", "#824634", "#FFFFFF", "#75817B", "#EFDDD2", "#E5E5D0", "#EFDDD2", "#824634"),
        _ => null,
    };

    /// <summary>
    /// High Contrast tabs reuse the accent pair. Every other theme gets its own tab background,
    /// with the theme's Text as foreground. For "Follow Windows" the choice depends on whichever
    /// palette, Dark or Light, was picked, judged by its Background.
    /// </summary>
    private static void ApplyAdministrativeTabColors(Dictionary<string, string> colors, string name)
    {
        if (name == "High Contrast")
        {
            colors["AdminTab"] = colors["Accent"];
            colors["OnAdminTab"] = colors["OnAccent"];
            return;
        }
        colors["AdminTab"] = name switch
        {
            // Administration tabs are deliberately cool and visibly distinct
            // from main application tabs in every themed appearance.
            "Kine" => "#BDCFC5",
            "Dark" => "#55415F",
            "Vampire" => "#584457",
            "Punk" => "#51405D",
            "Goth" => "#503C65",
            "Witch" => "#525340",
            "Fairy" => "#DDC8EF",
            "Forest" => "#405B4B",
            "Ocean" => "#36566C",
            "Halloween" => "#5C465F",
            "Christmas" => "#C7DCCB",
            "Harvest" => "#E6D0B3",
            "Winter Solstice" => "#45526A",
            "Spring Garden" => "#D5DFC0",
            "Summer Coast" => "#C2DED8",
            "Pride" => "#DDCAEA",
            "Lunar New Year" => "#E8D8AE",
            "Cozy Cottage" => "#D6DBC5",
            "Enchanted Forest" => "#415C4B",
            "Moonlit Ocean" => "#395970",
            "Library" => "#DBCEC0",
            "Aurora" => "#49496C",
            "Low Stimulation" => "#CBD5CE",
            "Low Stimulation Dark" => "#3C4D48",
            "Samhain" => "#5C4858",
            "Yule" => "#4B5B46",
            "Imbolc" => "#DCE0C8",
            "Ostara" => "#DCCCE5",
            "Beltane" => "#DFCAD7",
            "Litha" => "#E5D8B1",
            "Lughnasadh / Lammas" => "#E0D2B6",
            "Mabon" => "#DECCB7",
            "Follow Windows" => IsDark((Color)ColorConverter.ConvertFromString(colors["Background"])) ? "#55415F" : "#D5E5F5",
            _ => "#D5E5F5",
        };
        colors["OnAdminTab"] = colors["Text"];
    }

    /// <summary>
    /// Returns the full role map a theme would use, including its overrides, without selecting it.
    /// The high-contrast substitution done in Refresh is not applied.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Preview(string name) =>
        new ReadOnlyDictionary<string, string>(GetColors(name));

    internal static string DisplayName(string name) => name == "Kine" ? "Kine Default" : name;
    internal static bool IsLowStimulation => Selected is "Low Stimulation" or "Low Stimulation Dark";

    /// <summary>
    /// Weighted brightness of the 0–255 channels, with a cutoff of 128. For #111827: 17×.2126 +
    /// 24×.7152 + 39×.0722 ≈ 23.6, which counts as dark.
    /// </summary>
    private static bool IsDark(Color color) =>
        color.R * .2126 + color.G * .7152 + color.B * .0722 < 128;

    /// <summary>
    /// Takes eleven theme colours in a fixed order, so argument position decides the role. Admin,
    /// OnAdmin and AdminTab start with shared values. OnAdminTab copies text. Error and Warning
    /// each pick a light-background or dark-background value from the same IsDark test on
    /// background.
    /// </summary>
    private static Dictionary<string, string> Palette(string background, string surface, string text, string muted,
        string accent, string onAccent, string border, string incoming, string outgoing, string notice, string link) => new()
    {
        ["Background"] = background,
        ["Surface"] = surface,
        ["Text"] = text,
        ["Muted"] = muted,
        ["Accent"] = accent,
        ["OnAccent"] = onAccent,
        ["Border"] = border,
        ["Incoming"] = incoming,
        ["Outgoing"] = outgoing,
        ["Notice"] = notice,
        ["Link"] = link,
        ["Admin"] = "#A92331",
        ["OnAdmin"] = "#FFFFFF",
        ["AdminTab"] = "#D5E5F5",
        ["OnAdminTab"] = text,
        ["Error"] = IsDark((Color)ColorConverter.ConvertFromString(background)) ? "#FFB4AB" : "#A3192B",
        ["Warning"] = IsDark((Color)ColorConverter.ConvertFromString(background)) ? "#49390F" : "#FFEBAA",
    };
}

/// <summary>
/// The optional Tradition is null for themes that pass only three arguments.
/// </summary>
internal sealed record ThemeDefinition(string Name, string Group, string Keywords, string? Tradition = null);

public sealed class ThemeButtonForeground : IValueConverter
{
    /// <summary>
    /// Picks black or white text for a background colour, using sRGB-linearised relative luminance.
    /// Kine's accent #276864 linearises to about 0.020, 0.139 and 0.127. That gives luminance
    /// 0.113, which is below 0.179, so the result is white.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        double Linear(byte channel)
        {
            double value = channel / 255d;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        // Non-colour values and mostly transparent backgrounds, with alpha under 128, fall back to
        // the theme Text brush.
        if (value is not Color c || c.A < 128) return ThemePalette.Brush("Text");
        double luminance = 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);
        return luminance > 0.179 ? Brushes.Black : Brushes.White;
    }

    /// <summary>
    /// One-way only: any attempt to write back is ignored.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture) => Binding.DoNothing;
}
