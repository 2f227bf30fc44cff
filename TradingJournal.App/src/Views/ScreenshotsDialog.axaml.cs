/*
 * Code-behind for the screenshots dialog: both constructors build the XAML tree and call
 * ClickAwayToClose.Wire, and the second also rejects a null view model and sets it as DataContext.
 * The Close button closes the window. A double-tap on a thumbnail reads that item's
 * AttachmentViewModel from the panel's DataContext and runs its OpenFullSizeCommand.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TradingJournal.App.Views;

/// <summary>
/// Modal dialog listing every screenshot attached to the currently open trade,
/// each rendered at a fixed thumbnail width with its filename underneath.
/// Double-tapping a thumbnail runs the same "Open (full size)" command the
/// thumbnail's button runs, so both share one open-in-default-viewer code path.
/// Bound to <see cref="TradingJournal.App.ViewModels.AttachmentsPanelViewModel"/>.
/// </summary>
public partial class ScreenshotsDialog : Window
{
    /// <summary>
    /// Sets no DataContext, so the bindings resolve to nothing until a caller assigns one.
    /// </summary>
    public ScreenshotsDialog()
    {
        InitializeComponent();
        ClickAwayToClose.Wire(this);
    }

    public ScreenshotsDialog(ViewModels.AttachmentsPanelViewModel viewModel)
    {
        // Checked before InitializeComponent, so a null argument fails before any UI is built.
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        ClickAwayToClose.Wire(this);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Double-tap on a thumbnail delegates to the attachment's "Open (full size)" command.
    /// Reuses the existing tap event rather than wiring a separate per-thumbnail button,
    /// matching the conventional "double-click to open" interaction in desktop galleries.
    /// </summary>
    private void Thumbnail_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Taps whose sender has no AttachmentViewModel as its DataContext are ignored.
        if (sender is Control control
            && control.DataContext is ViewModels.AttachmentViewModel attachment)
        {
            // Passes null, matching the template's button, which sets no CommandParameter.
            attachment.OpenFullSizeCommand.Execute(null);
        }
    }
}
