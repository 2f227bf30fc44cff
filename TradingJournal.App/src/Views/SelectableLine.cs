/*
 * Turning IsWholeLine on for a SelectableTextBlock gives it a one-item Copy menu and adds it to a
 * weakly held list, and turning it off removes both; the class handler wired in the static
 * constructor does this. On each left press, the window handler from ClearSelectionOnClickAway
 * walks that list and clears every registered line except the one clicked. The menu copies through
 * TextToCopy, so it copies the selection or falls back to the full text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TradingJournal.App.Views;

/// <summary>
/// An attached property for <see cref="SelectableTextBlock"/> lines that are usually copied whole:
/// it gives the line a context menu whose Copy item copies the selected text, or the whole line
/// when nothing is selected.
/// </summary>
public static class SelectableLine
{
    public static readonly AttachedProperty<bool> IsWholeLineProperty =
        AvaloniaProperty.RegisterAttached<SelectableTextBlock, bool>(
            "IsWholeLine", typeof(SelectableLine));

    /// <summary>
    /// The lines that have the property set, held weakly so that they can still be collected.
    /// </summary>
    private static readonly List<WeakReference<SelectableTextBlock>> Registered = [];

    static SelectableLine()
    {
        // Wired once, before any line is touched, so every later change of the property on any
        // SelectableTextBlock reaches OnIsWholeLineChanged.
        IsWholeLineProperty.Changed.AddClassHandler<SelectableTextBlock>(OnIsWholeLineChanged);
    }

    public static bool GetIsWholeLine(SelectableTextBlock block) => block.GetValue(IsWholeLineProperty);

    public static void SetIsWholeLine(SelectableTextBlock block, bool value) => block.SetValue(IsWholeLineProperty, value);

    /// <summary>
    /// One selection at a time inside the window, like a text field: a left click elsewhere on
    /// the page clears the previous selection instead of leaving two lines highlighted. Install once,
    /// on the root window.
    /// </summary>
    public static void ClearSelectionOnClickAway(Window root)
    {
        // handledEventsToo is true, so presses that a control below has already handled, such as a
        // button click, still clear the selections.
        root.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
        {
            // Right presses return here, so opening the context menu keeps the selection that Copy
            // is about to use.
            if (!args.GetCurrentPoint(root).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // Passing true counts the source itself, so a press on a line keeps that line's
            // selection; when the press lands outside any SelectableTextBlock, clicked is null and
            // every line is cleared.
            var clicked = (args.Source as Visual)?.FindAncestorOfType<SelectableTextBlock>(true);

            foreach (var block in Lines())
            {
                if (!ReferenceEquals(block, clicked))
                {
                    block.ClearSelection();
                }
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>The line's selected chunk when there is one, the whole line otherwise.</summary>
    public static string TextToCopy(SelectableTextBlock block) =>
        string.IsNullOrEmpty(block.SelectedText) ? block.Text : block.SelectedText;

    /// <summary>Puts the text to copy on the window's clipboard; does nothing when there is no text or clipboard.</summary>
    internal static async Task CopyAsync(SelectableTextBlock block)
    {
        var text = TextToCopy(block);

        // A line with no selection and empty text has nothing to copy, and the clipboard is left
        // as it was.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // A line not attached to a window has no TopLevel, so nothing is copied.
        if (TopLevel.GetTopLevel(block)?.Clipboard is not IClipboard clipboard)
        {
            return;
        }

        await clipboard.SetTextAsync(text);
    }

    private static void OnIsWholeLineChanged(SelectableTextBlock block, AvaloniaPropertyChangedEventArgs args)
    {
        if (!GetIsWholeLine(block))
        {
            block.ContextFlyout = null;
            // Also drops references whose line has been collected, so the list is pruned each time
            // a line is switched off.
            Registered.RemoveAll(reference => !reference.TryGetTarget(out var target) || ReferenceEquals(target, block));

            return;
        }

        block.ContextFlyout = WholeLineMenu(block);
        // Dead references added before are skipped by Lines until the next removal prunes them.
        Registered.Add(new WeakReference<SelectableTextBlock>(block));
    }

    private static MenuFlyout WholeLineMenu(SelectableTextBlock block)
    {
        var copy = new MenuItem
        {
            Header = "Copy",
            InputGesture = new KeyGesture(Key.C, KeyModifiers.Control),
        };
        // The click handler returns without waiting for the clipboard write to finish.
        copy.Click += (_, _) => _ = CopyAsync(block);

        return new MenuFlyout { ItemsSource = new[] { copy } };
    }

    private static IEnumerable<SelectableTextBlock> Lines()
    {
        foreach (var reference in Registered)
        {
            if (reference.TryGetTarget(out var block))
            {
                yield return block;
            }
        }
    }
}
