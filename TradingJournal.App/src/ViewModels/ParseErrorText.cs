/*
 * Turns a structured ParseError into user-facing text only at display time, reading templates from
 * the current Strings resources. The displayed message therefore follows whatever language Strings
 * holds when Describe runs, not the language at import. Converter exposes Describe to XAML
 * bindings. FieldLabel translates the raw column key carried by a missing-field error into a
 * localized field name.
 */
using Avalonia.Data.Converters;
using TradingJournal.App.Resources;
using TradingJournal.Import;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// The *view model* of a pre-validation error is a structured
/// <see cref="ParseError"/> (enumerated kind + value + extra), and THIS is where
/// the text shown to the user is generated — from the current <see cref="Strings"/>.
/// The view is dumb — it does not "describe" errors, only displays them.
/// </summary>
public static class ParseErrorText
{
    /// <summary>Shared converter for <c>{Binding Error, Converter={x:Static ...ParseErrorText.Converter}}</c>.</summary>
    public static readonly IValueConverter Converter =
        new FuncValueConverter<ParseError, string>(e => e is null ? string.Empty : Describe(e));

    /// <summary>Text of an error in the current culture.</summary>
    public static string Describe(ParseError error)
    {
        // Converter never reaches this throw, because it maps a null error to an empty string
        // before calling Describe.
        ArgumentNullException.ThrowIfNull(error);
        // Null Value and Extra become empty strings, so the format calls below always receive
        // non-null arguments.
        var value = error.Value ?? string.Empty;
        var extra = error.Extra ?? string.Empty;

        // Each known kind picks its own resource template. Only the date-with-format,
        // nonexistent-local-time and not-executed kinds also pass Extra. Any kind not listed falls
        // back to error.Message, which is used as is and not localized here.
        return error.Kind switch
        {
            ParseErrorKind.MissingField =>
                Strings.Format(Strings.ParseErrorMissingField, FieldLabel(value)),
            ParseErrorKind.BadDateWithFormat =>
                Strings.Format(Strings.ParseErrorBadDateWithFormat, value, extra),
            ParseErrorKind.BadDateText =>
                Strings.Format(Strings.ParseErrorBadDate, value),
            ParseErrorKind.NonexistentLocalTime =>
                Strings.Format(Strings.ParseErrorNonexistentLocalTime, value, extra),
            ParseErrorKind.BadNumber =>
                Strings.Format(Strings.ParseErrorBadNumber, value),
            ParseErrorKind.BadDirection =>
                Strings.Format(Strings.ParseErrorBadDirection, value),
            ParseErrorKind.BadSide =>
                Strings.Format(Strings.ParseErrorBadSide, value),
            ParseErrorKind.UnknownSymbol =>
                Strings.Format(Strings.ParseErrorUnknownSymbol, value),
            ParseErrorKind.WrongAccount =>
                Strings.Format(Strings.ParseErrorWrongAccount, value),
            ParseErrorKind.NotExecuted =>
                Strings.Format(Strings.ParseErrorNotExecuted, value, extra),
            _ => error.Message,
        };
    }

    /// <summary>
    /// Maps a known lowercase field key to its localized label. Any unknown key is shown exactly as
    /// given; for example, "commission" stays "commission".
    /// </summary>
    private static string FieldLabel(string key) => key switch
    {
        "symbol" => Strings.MapFieldSymbol,
        "side" => Strings.MapFieldSide,
        "datetime" => Strings.MapFieldDateTime,
        "quantity" => Strings.MapFieldQuantity,
        "price" => Strings.MapFieldPrice,
        "direction" => Strings.MapFieldDirection,
        "entry_datetime" => Strings.MapFieldEntryDateTime,
        "entry_price" => Strings.MapFieldEntryPrice,
        _ => key,
    };
}
