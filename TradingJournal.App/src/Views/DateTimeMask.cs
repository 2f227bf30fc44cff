/*
 * Rebuilds any text into the masked date-time shape and places carets by counting digits instead
 * of characters. Format starts over from the raw characters each time, so callers may edit freely
 * and then reformat the whole string. CountDigits records how many digits lie left of a position
 * before formatting, and CaretAfterDigits maps that count back to an index in the result.
 */
using System;
using System.Linq;
using System.Text;

namespace TradingJournal.App.Views;

// Pure masking logic for date-time text boxes: the text is forced into the
// fixed YYYY-MM-DD HH:MM shape. No Avalonia types are used here.
public static class DateTimeMask
{
    /// <summary>
    /// Four year digits plus two each for month, day, hour and minute.
    /// </summary>
    public const int MaxDigits = 12;

    // Placed right after the previous group's last digit.
    private static readonly (int digits, char separator)[] Separators =
    {
        (4, '-'),
        (6, '-'),
        (8, ' '),
        (10, ':'),
    };

    // Format arbitrary text: keep digits in order, cap them at MaxDigits and
    // inject each separator as its group completes. Letters, pasted noise and
    // surplus digits are dropped.
    public static string Format(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var sb = new StringBuilder(16);
        int digits = 0;

        foreach (char c in text)
        {
            if (!char.IsAsciiDigit(c))
                continue;
            // Tested before appending, so the thirteenth digit ends the loop: "2024011509301"
            // gives "2024-01-15 09:30".
            if (digits == MaxDigits)
                break;

            sb.Append(c);
            digits++;

            // A group that has just filled gets its separator at once, so "2024" formats as
            // "2024-" with a trailing separator.
            foreach (var (d, sep) in Separators)
                if (digits == d)
                    sb.Append(sep);
        }

        return sb.ToString();
    }

    public static int CountDigits(string? text, int length)
    {
        if (text == null)
            return 0;

        int count = 0;
        for (int i = 0; i < Math.Min(length, text.Length); i++)
            if (char.IsAsciiDigit(text[i]))
                count++;
        return count;
    }

    // Caret right after the `digits`-th digit of an already formatted text.
    public static int CaretAfterDigits(string formatted, int digits)
    {
        if (digits <= 0)
            return 0;
        if (digits >= CountDigits(formatted, formatted.Length))
            return formatted.Length;

        int seen = 0;
        for (int i = 0; i < formatted.Length; i++)
        {
            if (!char.IsAsciiDigit(formatted[i]))
                continue;
            if (++seen == digits)
                return i + 1;
        }
        return formatted.Length;
    }

    public static bool IsSeparator(char c)
    {
        return c == '-' || c == ' ' || c == ':';
    }
}
