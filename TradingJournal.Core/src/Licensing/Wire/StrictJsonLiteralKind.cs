/*
 * Which of the three JSON literals a StrictJsonLiteral holds.
 */
namespace TradingJournal.Core.Licensing.Wire;

/// <summary>The JSON literal <c>true</c>, <c>false</c> or <c>null</c>.</summary>
public enum StrictJsonLiteralKind
{
    True,
    False,
    Null,
}
