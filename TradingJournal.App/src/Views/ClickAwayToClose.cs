/*
 * Closes a dialog when its owner window gets activated, hooking the owner on open and unhooking on
 * close.
 */
using System;
using Avalonia.Controls;

namespace TradingJournal.App.Views;

// auto-close a side dialog when its owner is activated.
public static class ClickAwayToClose
{
    public static void Wire(Window dialog)
    {
        dialog.Opened += (_, _) =>
        {
            if (dialog.Owner is Window owner)
                owner.Activated += OnOwnerActivated;
        };

        dialog.Closed += (_, _) =>
        {
            if (dialog.Owner is Window owner)
                owner.Activated -= OnOwnerActivated;
        };

        // Unhooking matches because both delegates wrap this one closure.
        void OnOwnerActivated(object? sender, EventArgs e) => dialog.Close();
    }
}
