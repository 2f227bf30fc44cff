/*
 * Moves the filter's named controls between the primary row and the two second-row panels declared
 * in the markup, depending on Stacked. The constructor loads the markup, arranges once, and
 * arranges again each time Stacked changes. Each arrangement empties all three panels and then
 * refills them in display order.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;

namespace TradingJournal.App.Views;

/// <summary>
/// The period filter strip. Its single <see cref="Stacked"/> property selects
/// between two internal arrangements:
///
/// <list type="bullet">
///   <item><description>
///     <c>Stacked = false</c> — everything (period kind picker, anchor tabs, pickers, step arrows and the
///     custom range) on a single WrapPanel row.
///   </description></item>
///   <item><description>
///     <c>Stacked = true</c> — two rows: the primary WrapPanel (period kind picker + day/year/month pickers),
///     then a secondary row holding the custom range's "from" label in the label column and the anchor tabs
///     plus the custom range pickers beside it.
///   </description></item>
/// </list>
///
/// Children are always re-distributed via ApplyArrangement rather than toggling Visible.
/// </summary>
public sealed partial class PeriodFilterBar : UserControl
{
    /// <summary>
    /// Defaults to false, so the bar starts as a single row.
    /// </summary>
    public static readonly StyledProperty<bool> StackedProperty =
        AvaloniaProperty.Register<PeriodFilterBar, bool>(nameof(Stacked), false);

    public bool Stacked
    {
        get => GetValue(StackedProperty);
        set => SetValue(StackedProperty, value);
    }

    public PeriodFilterBar()
    {
        InitializeComponent();
        // Only a change to Stacked triggers a rearrangement; other property changes are ignored.
        PropertyChanged += (_, change) =>
        {
            if (change.Property == StackedProperty) ApplyArrangement();
        };
        // Keeping the default value raises no change notification, so the first arrangement has to
        // be done explicitly here.
        ApplyArrangement();
    }

    private void ApplyArrangement()
    {
        // Returns without touching anything if the named panels were not resolved.
        if (PeriodPrimary == null || PeriodSecondary == null) return;
        // An Avalonia control can have only one parent, so every panel is emptied before any
        // control is added to a different one.
        PeriodPrimary.Children.Clear();
        PeriodSecondary.Children.Clear();
        PeriodSecondaryLabel.Children.Clear();

        if (Stacked)
        {
            // Row 1 — period kind picker + day/year/month pickers.
            Fill(PeriodPrimary,
                PeriodKindPicker, PeriodDayPicker, PeriodYearPicker, PeriodMonthPicker);
            // Row 2 — "from" label in the label column, anchor tabs + custom range beside it.
            Fill(PeriodSecondaryLabel, PeriodCustomFromLabel);
            Fill(PeriodSecondary,
                PeriodAnchorTabs, PeriodCustomFrom, PeriodCustomToLabel, PeriodCustomTo);
            return;
        }

        // One row: picker + anchor tabs + pickers + arrows + custom range inline.
        Fill(PeriodPrimary,
            PeriodKindPicker, PeriodAnchorTabs, PeriodDayPicker, PeriodYearPicker, PeriodMonthPicker,
            PeriodArrows, PeriodCustomFromLabel, PeriodCustomFrom, PeriodCustomToLabel, PeriodCustomTo);
    }

    /// <summary>
    /// Appends the controls in argument order, which becomes the order they appear in the panel.
    /// </summary>
    private static void Fill(Avalonia.Controls.Panel panel, params Control[] controls)
    {
        foreach (var c in controls) panel.Children.Add(c);
    }
}
