/*
 * A Dapper handler that stores DateTimeOffset values as whole-second UTC text and reads them back
 * from whatever value the provider returns. Writing converts to UTC before formatting, so
 * 10:30:15.9 at +02:00 is written as 08:30:15Z and the fraction is dropped.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;

namespace TradingJournal.Data.Repositories;

/// <summary>
/// Writes <see cref="DateTimeOffset"/> parameters as UTC <c>yyyy-MM-ddTHH:mm:ssZ</c> text.
/// </summary>
/// <remarks>
/// Reads accept a <see cref="DateTimeOffset"/>, a <see cref="DateTime"/> taken as UTC, or
/// invariant text taken as UTC.
/// </remarks>
internal sealed class Utc8601DateTimeOffsetHandler : SqlMapper.TypeHandler<DateTimeOffset>
{
    private const string Format = "yyyy-MM-ddTHH:mm:ssZ";

    public override DateTimeOffset Parse(object value) => value switch
    {
        DateTimeOffset offset => offset.ToUniversalTime(),
        DateTime dateTime => new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)),
        string text => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
        _ => throw new InvalidCastException(
            $"Cannot read a DateTimeOffset from {value?.GetType().Name ?? "null"}."),
    };

    public override void SetValue(IDbDataParameter parameter, DateTimeOffset value)
    {
        parameter.DbType = DbType.String;
        parameter.Value = value.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture);
    }
}
