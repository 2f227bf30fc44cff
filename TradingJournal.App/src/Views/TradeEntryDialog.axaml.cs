/*
 * Code-behind for a modal trade-entry window that closes when its view model asks, with the saved
 * flag as the result, and builds date-and-time pickers on demand. A blank exit time is filled from
 * the entry time by the entry view model, both on focus and before its picker opens. Each picker
 * reads its start value from the entry view model and writes a formatted value back to its text
 * box only on Apply. Once opened, the window shrinks to the screen's working area and re-centers
 * when it is too large.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TradingJournal.App.Resources;
using TradingJournal.App.ViewModels;
using TradingJournal.Import;

namespace TradingJournal.App.Views;

/// <summary>
/// Modal dialog for manual trade entry; closes with whether the trade was saved.
/// </summary>
public partial class TradeEntryDialog : Window
{
    /// <summary>
    /// Margin in device-independent units taken off the working area's width and height.
    /// </summary>
    const double ScreenMargin = 40;

    TradeEntryDialogViewModel? _viewModel;

    public TradeEntryDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;

        ScrollZone.Contain(ChecklistZone);
        ScrollZone.Contain(TagZone);
    }

    void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unsubscribe from the previous view model first, so a replaced view model can no longer
        // close this window.
        if (_viewModel != null)
            _viewModel.CloseRequested -= OnCloseRequested;

        _viewModel = DataContext as TradeEntryDialogViewModel;

        if (_viewModel != null)
            _viewModel.CloseRequested += OnCloseRequested;
    }

    /// <summary>
    /// The dialog result is a bool; a missing view model gives false.
    /// </summary>
    void OnCloseRequested(object? sender, System.EventArgs e)
    {
        // signal whether the trade was saved
        Close(_viewModel?.IsSaved == true);
    }

    TradeEntryViewModel? Entry => _viewModel?.Entry;

    void OnExitTimeGotFocus(object? sender, FocusChangedEventArgs e)
    {
        // pre-fill the exit time with the entry time if the user left it empty, and
        // put the caret at the end so they can edit that value right away
        var entry = Entry;
        // Only a blank box is pre-filled, so typed text is never overwritten.
        if (entry is null || !string.IsNullOrWhiteSpace(ExitTimeBox.Text))
            return;

        entry.PrefillExitTimeFromEntry();
        // If the text is still null after pre-filling, the caret goes to 0.
        ExitTimeBox.CaretIndex = ExitTimeBox.Text?.Length ?? 0;
    }

    // each time box has its picker button; clicking it opens a flyout below the box
    // with a date and an hour/minute pick
    void OnEntryTimePickerClick(object? sender, RoutedEventArgs e)
        => OpenTimePicker(EntryTimeBox, isExit: false);

    void OnExitTimePickerClick(object? sender, RoutedEventArgs e)
    {
        // like the text box, an empty exit time starts at the entry time
        Entry?.PrefillExitTimeFromEntry();
        OpenTimePicker(ExitTimeBox, isExit: true);
    }

    internal Avalonia.Controls.Flyout OpenTimePicker(TextBox box, bool isExit)
    {
        // Without an entry view model, or when it returns null, the picker starts at the current
        // local time.
        var start = Entry?.GetPickerStart(box.Text, isExit) ?? System.DateTime.Now;

        // Only the date part is kept, wrapped with a zero offset, so the calendar shows the same
        // day as start.
        var calendar = new PeriodCalendar { SelectedDate = new System.DateTimeOffset(System.DateTime.SpecifyKind(start.Date, System.DateTimeKind.Unspecified), System.TimeSpan.Zero) };
        var hours = TimePart(start.Hour, 23);
        var minutes = TimePart(start.Minute, 59);
        // Columns hold hours, colon and minutes; the hours control stays in column 0 by default.
        var time = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        var colon = new TextBlock { Text = ":", Margin = new Avalonia.Thickness(4, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        Grid.SetColumn(colon, 1);
        Grid.SetColumn(minutes, 2);
        time.Children.Add(hours);
        time.Children.Add(colon);
        time.Children.Add(minutes);

        var flyout = new Avalonia.Controls.Flyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        var apply = new Button { Content = Strings.ActionApplyPickedTime, Padding = new Avalonia.Thickness(10, 3), FontSize = 12 };
        apply.Click += (_, _) =>
        {
            // A value is written only when a day, an hour and a minute are all set; hour 9 and
            // minute 5 become 09:05:00, with seconds always zero. The flyout hides either way.
            if (calendar.SelectedDate is { } day && hours.Value is { } h && minutes.Value is { } m)
                box.Text = TradeEntryViewModel.FormatPicked(day.Date, new System.TimeSpan((int)h, (int)m, 0));
            flyout.Hide();
        };
        var cancel = new Button { Content = Strings.ActionCancel, Padding = new Avalonia.Thickness(10, 3), FontSize = 12 };
        cancel.Click += (_, _) => flyout.Hide();

        flyout.Content = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                calendar,
                time,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Children = { apply, cancel }
                }
            }
        };
        // The flyout is anchored to the box and returned so a caller can keep or hide it.
        flyout.ShowAt(box);
        return flyout;
    }

    // hour or minute input from 0 to the given maximum, shown with two digits
    static NumericUpDown TimePart(int value, int maximum)
        => new()
        {
            Minimum = 0,
            Maximum = maximum,
            Increment = 1,
            Value = value,
            FormatString = "00",
            FontSize = 12,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        FitToScreen();
    }

    // shrinks and re-centers the window when it outgrows the working area;
    // runs once the window is open
    void FitToScreen()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
            return;

        // A non-positive scaling is treated as 1 so the divisions below stay valid.
        var scaling = screen.Scaling > 0 ? screen.Scaling : 1;
        var area = screen.WorkingArea;
        // The working area is in pixels, so it is divided by scaling: 1920 px at 1.5 gives 1280 −
        // 40 = 1240, capping a 1400 width, while MinWidth still wins if larger.
        var width = System.Math.Max(MinWidth, System.Math.Min(Width, area.Width / scaling - ScreenMargin));
        var height = System.Math.Max(MinHeight, System.Math.Min(Height, area.Height / scaling - ScreenMargin));
        // Within half a unit of the current size, the window keeps its size and position.
        if (System.Math.Abs(width - Width) < 0.5 && System.Math.Abs(height - Height) < 0.5)
            return;

        Width = width;
        Height = height;
        // Position is in pixels, so the size is scaled back: (1920 − 1240 × 1.5) / 2 = 30 px from
        // the area's left edge.
        Position = new Avalonia.PixelPoint(
            area.X + (int)((area.Width - width * scaling) / 2),
            area.Y + (int)((area.Height - height * scaling) / 2));
    }
}
