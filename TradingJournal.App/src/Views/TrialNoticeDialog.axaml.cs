/*
 * Makes two paragraphs of the trial notice act like links. Pointer handlers hit-test the pointer
 * against each paragraph's text layout, show a hand cursor while it is over the target phrase, and
 * act on a left-button release over that phrase. The address phrase is passed to
 * ExternalLink.Launcher, and the key-offer phrase closes the dialog with result true. A view model
 * set as DataContext can also close the window through its CloseRequested event, and that
 * subscription follows every DataContext change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.TextFormatting;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class TrialNoticeDialog : Window
{
    /// <summary>
    /// One hand cursor is shared by both paragraphs and created once, not on every pointer move.
    /// </summary>
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);

    private TrialNoticeDialogViewModel? _viewModel;

    public TrialNoticeDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribing first stops a replaced view model from still closing this window.
        if (_viewModel is not null)
            _viewModel.CloseRequested -= OnCloseRequested;

        // A DataContext of any other type leaves _viewModel null, so nothing can request a close.
        _viewModel = DataContext as TrialNoticeDialogViewModel;

        if (_viewModel is not null)
            _viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, EventArgs e) => Close();

    internal bool IsOverAddress(Point point)
        => IsOver(TrialNoticeMessage, point, "https://vendor.example");

    internal bool IsOverKeyOffer(Point point)
        => IsOver(TrialNoticeKeyOffer, point, TradingJournal.App.Resources.Strings.ActionClickHere);

    /// <summary>
    /// Finds the first ordinal occurrence of fragment in the paragraph's combined run text, then
    /// checks that the character under point lies in that range. For example, a fragment found at
    /// index 4 with length 3 accepts positions 4, 5 and 6.
    /// </summary>
    private static bool IsOver(SelectableTextBlock paragraph, Point point, string fragment)
    {
        var text = paragraph.Inlines?.Text;
        if (string.IsNullOrEmpty(text))
            return false;

        var start = text.IndexOf(fragment, StringComparison.Ordinal);
        if (start < 0)
            return false;

        var layout = paragraph.TextLayout;
        var position = layout.HitTestPoint(point).TextPosition;

        // HitTestPoint picks the character nearest the coordinates, so a gap
        // still resolves to a character. The coordinates must actually fall
        // within the hit character or the one just before it.
        if (!Covers(layout, position, point) && Covers(layout, position - 1, point))
            position--;

        if (!Covers(layout, position, point))
            return false;

        return position >= start && position < start + fragment.Length;
    }

    /// <summary>
    /// Stepping back from position 0 gives -1, which counts as not covered.
    /// </summary>
    private static bool Covers(TextLayout layout, int position, Point point)
        => position >= 0 && layout.HitTestTextPosition(position).Contains(point);

    internal void FollowAddress(Point point)
    {
        if (TrialNoticeMessage.SelectionStart != TrialNoticeMessage.SelectionEnd)
            return;

        if (!IsOverAddress(point))
            return;

        try
        {
            ExternalLink.Launcher.Invoke("https://vendor.example");
        }
        catch (Exception)
        {
            // No browser to hand the link to; the dialog stays open.
        }
    }

    private void Message_PointerMoved(object? sender, PointerEventArgs args)
    {
        // Setting null clears the local cursor, so the control falls back to its default.
        TrialNoticeMessage.Cursor = IsOverAddress(args.GetPosition(TrialNoticeMessage))
            ? HandCursor
            : null;
    }

    private void Message_PointerReleased(object? sender, PointerReleasedEventArgs args)
    {
        // Only a press that began with the left button counts, so right and middle clicks do
        // nothing.
        if (args.InitialPressMouseButton != MouseButton.Left)
            return;

        FollowAddress(args.GetPosition(TrialNoticeMessage));
    }

    internal void OfferKeyEntry(Point point)
    {
        // A drag is a selection, not a click.
        if (TrialNoticeKeyOffer.SelectionStart != TrialNoticeKeyOffer.SelectionEnd)
            return;

        if (!IsOverKeyOffer(point))
            return;

        // Closing with result true gives a ShowDialog caller a value that Close() in
        // OnCloseRequested does not supply.
        Close(true);
    }

    private void KeyOffer_PointerMoved(object? sender, PointerEventArgs args)
    {
        TrialNoticeKeyOffer.Cursor = IsOverKeyOffer(args.GetPosition(TrialNoticeKeyOffer))
            ? HandCursor
            : null;
    }

    private void KeyOffer_PointerReleased(object? sender, PointerReleasedEventArgs args)
    {
        if (args.InitialPressMouseButton != MouseButton.Left)
            return;

        OfferKeyEntry(args.GetPosition(TrialNoticeKeyOffer));
    }
}
