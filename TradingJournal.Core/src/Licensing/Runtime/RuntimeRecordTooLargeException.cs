/*
 * Defines the exception for a record that is too large to be split into segments; it always
 * carries one fixed message.
 */
namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>A single record is at least as large as whole segments and so cannot be segmented (design
/// §15.9). Configuration-class, deterministic, never retried.</summary>
public sealed class RuntimeRecordTooLargeException : Exception
{
    /// <summary>
    /// Takes no arguments, so every instance has the same message and no inner exception.
    /// </summary>
    public RuntimeRecordTooLargeException()
        : base("The record is larger than a copy may be.")
    {
    }
}
