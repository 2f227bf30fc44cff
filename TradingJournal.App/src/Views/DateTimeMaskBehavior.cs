/*
 * Hooks three input paths of a TextBox: typed digits go to TypeDigit, BackSpace right after a
 * separator goes to OnKeyDown, and every other edit, such as a paste, is reformatted in
 * OnTextChanged. The first two build a candidate string, reformat it with DateTimeMask and write
 * it back through Apply. They place the caret by digit count, so separators that are added or
 * removed don't shift it. Apply's Text assignment fires TextChanged again, which returns at once
 * because the text is already in its formatted shape.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TradingJournal.App.Views;

// Attached behavior that masks a TextBox to the fixed YYYY-MM-DD HH:MM
// shape. Text is built from the digits only: typing a digit inserts it at the
// caret and the separators are added automatically; any other typed
// character is dropped.
// BackSpace right after a separator removes the separator together with the
// digit to its left.
// Formatting is just text -> text + caret.
public static class DateTimeMaskBehavior
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("IsEnabled", typeof(DateTimeMaskBehavior));

    static DateTimeMaskBehavior()
    {
        IsEnabledProperty.Changed.AddClassHandler<TextBox>(OnIsEnabledChanged);
    }

    public static bool GetIsEnabled(TextBox box) => box.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(TextBox box, bool value) => box.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(TextBox box, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.NewValue is not true)
            return;

        // Tunnel: the TextBox handles these events itself, so bubbling
        // handlers would never see digit / BackSpace input.
        box.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
        box.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        box.TextChanged += OnTextChanged;
    }

    private static void OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (sender is not TextBox box || string.IsNullOrEmpty(e.Text))
            return;

        // The box inserts characters only from this event: marking it handled
        // blocks any other character, and digits are placed by TypeDigit.
        e.Handled = true;
        // Each digit of a multi-character input is inserted separately and reads the text the
        // previous digit left behind.
        foreach (char c in e.Text)
            if (char.IsAsciiDigit(c))
                TypeDigit(box, c);
    }

    private static void TypeDigit(TextBox box, char digit)
    {
        string text = box.Text ?? string.Empty;
        // Normalized because a leftward selection has SelectionStart after SelectionEnd.
        int start = Math.Min(box.SelectionStart, box.SelectionEnd);
        int end = Math.Max(box.SelectionStart, box.SelectionEnd);

        // All 12 digits present and nothing selected: the extra digit overtypes
        // the next one to the right instead of being dropped and eaten by TextChanged.
        if (start == end && DateTimeMask.CountDigits(text, text.Length) == DateTimeMask.MaxDigits)
        {
            int overwriteAt = start;
            // Skips separators from the selection start to the next digit. At index 4 of
            // "2024-01-15 09:30" the '-' is passed, the digit at 5 is replaced and the caret ends
            // at 6; at the end of the text there is no digit, so the key is ignored.
            while (overwriteAt < text.Length && !char.IsAsciiDigit(text[overwriteAt]))
                overwriteAt++;

            if (overwriteAt >= text.Length)
                return;

            string result = text.Remove(overwriteAt, 1).Insert(overwriteAt, digit.ToString());
            Apply(box, result, overwriteAt + 1);
            return;
        }

        string candidate = text.Remove(start, end - start).Insert(start, digit.ToString());
        // Counting up to start + 1 includes the new digit. Typing 5 after "2024" gives "20245",
        // five digits, "2024-5" and caret 6, past the added separator.
        int digits = DateTimeMask.CountDigits(candidate, start + 1);
        string formatted = DateTimeMask.Format(candidate);
        Apply(box, formatted, DateTimeMask.CaretAfterDigits(formatted, digits));
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox box || e.Key != Key.Back)
            return;

        // Only BackSpace directly after a separator is taken over: it removes
        // the separator and the digit to its left; every other key keeps its
        // default behavior.
        string text = box.Text ?? string.Empty;
        int caret = box.CaretIndex;
        if (box.SelectionStart != box.SelectionEnd
            || caret < 2 || caret > text.Length
            || !DateTimeMask.IsSeparator(text[caret - 1])
            || !char.IsAsciiDigit(text[caret - 2]))
            return;

        e.Handled = true;

        // Removes the separator and the digit before it, then reformats so later digits shift
        // left. Caret 5 in "2024-01" leaves "20201", three digits before the caret, formatted as
        // "2020-1" with the caret at 3.
        string candidate = text.Remove(caret - 2, 2);
        int digits = DateTimeMask.CountDigits(candidate, caret - 2);
        string formatted = DateTimeMask.Format(candidate);
        Apply(box, formatted, DateTimeMask.CaretAfterDigits(formatted, digits));
    }

    private static void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox box)
            return;

        // Catches anything that bypasses the handlers above, notably pasting.
        string text = box.Text ?? string.Empty;
        string formatted = DateTimeMask.Format(text);
        // Returning on already-formatted text ends the loop that Apply's own Text assignment would
        // otherwise start.
        if (formatted == text)
            return;

        // The caret goes to the end, so pasting "2024/01/15" yields "2024-01-15 " with the caret
        // after the space.
        Apply(box, formatted, formatted.Length);
    }

    // Setting Text clears the selection, so restore the caret afterwards.
    private static void Apply(TextBox box, string text, int caret)
    {
        box.Text = text;
        box.ClearSelection();
        box.CaretIndex = Math.Clamp(caret, 0, text.Length);
    }
}
