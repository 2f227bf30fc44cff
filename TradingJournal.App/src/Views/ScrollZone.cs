/*
 * Wheel events stay inside a bordered zone when the first ScrollViewer found beneath it has
 * content taller than its viewport, because the zone then marks the bubbling event handled.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;
using System.Linq;

namespace TradingJournal.App.Views;

/// <summary>
/// Confines mouse-wheel scrolling to its own list when the mouse is over it. Several
/// ScrollViewers share the window, and without this the wheel event keeps bubbling up to an
/// outer ScrollViewer.
/// </summary>
internal static class ScrollZone
{
    /// <summary>A zone that scrolls: if its list holds more than its zone, the wheel stops there.</summary>
    public static void Contain(Border zone)
    {
        ArgumentNullException.ThrowIfNull(zone);

        // With handledEventsToo false, this runs only for wheel events that nothing below the zone
        // has already handled.
        zone.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            // The ScrollViewer is looked up again on every wheel event, so one added to the zone
            // later is still found.
            var innerScroll = zone.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();

            // A zone with no ScrollViewer lets the event bubble on unchanged.
            if (innerScroll is null)
            {
                return;
            }

            // When the zone's content overflows, the event is marked handled here so it does not
            // bubble further up.
            if (innerScroll.Extent.Height > innerScroll.Viewport.Height)
            {
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, handledEventsToo: false);
    }
}
