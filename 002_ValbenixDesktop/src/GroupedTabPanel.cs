/*
 * Lays out tab headers left to right in a single pass that both measure and arrange use, so the
 * two place headers identically. A new row starts when a header would overflow the width, or when
 * the first admin header follows a visible everyday one. Measure asks each child for its
 * unconstrained size, and arrange reuses those DesiredSize values.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valbenix.Desktop;

/// <summary>The header row of the main tabs: everyday tabs first, then the administration tabs as their own
/// group on the next line, ordered by <c>AdminOrder</c>. Rows wrap when the window is narrow.</summary>
public sealed class GroupedTabPanel : Panel
{
    /// <summary>
    /// Changing either attached value re-measures the parent panel, so the headers regroup straight
    /// away.
    /// </summary>
    public static readonly DependencyProperty IsAdminProperty = DependencyProperty.RegisterAttached(
        "IsAdmin", typeof(bool), typeof(GroupedTabPanel), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));
    public static readonly DependencyProperty AdminOrderProperty = DependencyProperty.RegisterAttached(
        "AdminOrder", typeof(int), typeof(GroupedTabPanel), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static void SetIsAdmin(UIElement element, bool value) => element.SetValue(IsAdminProperty, value);
    public static bool GetIsAdmin(UIElement element) => (bool)element.GetValue(IsAdminProperty);
    public static void SetAdminOrder(UIElement element, int value) => element.SetValue(AdminOrderProperty, value);
    public static int GetAdminOrder(UIElement element) => (int)element.GetValue(AdminOrderProperty);

    private IEnumerable<UIElement> Ordered()
    {
        var children = InternalChildren.Cast<UIElement>().ToList();
        // Everyday tabs keep their child order. Admin tabs sort by AdminOrder, and ties fall back
        // to their position among the children.
        return children.Where(child => !GetIsAdmin(child))
            .Concat(children.Where(GetIsAdmin).OrderBy(GetAdminOrder).ThenBy(children.IndexOf));
    }

    private Size Layout(Size available, bool arrange)
    {
        double x = 0, y = 0, row = 0, width = 0;
        // Stays null until a visible header has been placed. A collapsed header never sets it, so
        // it cannot cause or suppress the break before the admin group.
        bool? admin = null;
        foreach (var child in Ordered())
        {
            if (!arrange) child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = child.DesiredSize;
            var group = GetIsAdmin(child);
            // The x > 0 test puts a header wider than the row on a row of its own, instead of
            // first leaving an empty row.
            if (x > 0 && (x + size.Width > available.Width || (admin == false && group)))
            {
                y += row; x = 0; row = 0;
            }
            if (arrange) child.Arrange(new Rect(x, y, size.Width, size.Height));
            x += size.Width; row = Math.Max(row, size.Height); width = Math.Max(width, x);
            if (child.Visibility != Visibility.Collapsed) admin = group;
        }
        // With unbounded width the panel reports its widest row. During arrange it claims at least
        // the available width.
        return new Size(double.IsInfinity(available.Width) ? width : Math.Max(width, arrange ? available.Width : width), y + row);
    }

    protected override Size MeasureOverride(Size availableSize) => Layout(availableSize, false);

    protected override Size ArrangeOverride(Size finalSize)
    {
        Layout(finalSize, true);
        return finalSize;
    }
}
