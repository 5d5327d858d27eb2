/*
 * Repositions tooltips that have no locally set Placement. Initialize registers one class-wide
 * Loaded handler, which records each tooltip it adopts in a weak table and then recomputes
 * placement and offsets on every load.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Valbenix.Desktop;

internal static class TooltipPlacement
{
    private static bool initialized;

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ToolTip, object> managed = new();

    public static void Initialize()
    {
        if (initialized) return;
        initialized = true;

        // Hover tooltips open beside the pointer rather than anchored to the
        // hovered element. Per-instance, so a tooltip with an explicit
        // Placement keeps it.
        EventManager.RegisterClassHandler(typeof(ToolTip), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, eventArgs) =>
        {
            if (sender is not ToolTip tip) return;
            // Adopted tooltips skip the local-value check, so they are repositioned again on each
            // later load.
            if (!managed.TryGetValue(tip, out _))
            {
                if (tip.ReadLocalValue(ToolTip.PlacementProperty) != DependencyProperty.UnsetValue) return;
                managed.Add(tip, new object());
            }

            // When the cursor is over the target, the offsets add the cursor size so the tip
            // clears it (a 32×32 cursor gives 37 and 37). Otherwise the tip sits 5 below the
            // target.
            bool overTarget = tip.PlacementTarget?.IsMouseOver ?? false;

            tip.SetCurrentValue(ToolTip.PlacementProperty, overTarget ? PlacementMode.MousePoint : PlacementMode.Bottom);
            tip.SetCurrentValue(ToolTip.HorizontalOffsetProperty, overTarget ? SystemParameters.CursorWidth + 5.0 : 5.0);
            tip.SetCurrentValue(ToolTip.VerticalOffsetProperty, overTarget ? SystemParameters.CursorHeight + 5.0 : 5.0);
        }));
    }
}
