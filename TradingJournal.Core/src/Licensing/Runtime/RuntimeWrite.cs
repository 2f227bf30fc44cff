/*
 * Defines the values the write path carries. StateParts holds a signed state's subject,
 * authorization, time and optional email gate, plus an optional email procedure block.
 * RuntimeSplit pairs a marker with the receipt and state that an adoption produced.
 */

namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>
///   One signed state, seen as its two halves.  Installing a license needs both
///   together — a subject copied over an existing state keeps the old
///   authorization and fingerprint, which is exactly the splicing the envelope
///   exists to forbid — and so does refreshing entitlements, which keeps the
///   subject and rotates the authorization.  They travel as one value so a
///   caller cannot pass them the wrong way round or leave one behind.
/// </summary>
public sealed record StateParts(RuntimeSubject       Subject,
                                RuntimeAuthorization Authorization,
                                RuntimeTime          Time,
                                RuntimeEmailGate?    EmailGate)
{
    /// <summary>
    ///   A state that has not been bound to a subject yet: what a record has
    ///   before any license is installed.
    /// </summary>
    public static StateParts Default { get; } =
        new(RuntimeSubject.None, RuntimeAuthorization.Inactive,
            RuntimeTime.None, null);

    /// <summary>
    /// This is an init property outside the positional parameters, so the constructor never sets
    /// it. Default leaves it null, and only an initializer such as the one in From fills it.
    /// </summary>
    public EmailProcedureBlock? EmailProcedure { get; init; }

    /// <summary>
    ///   The halves of a signed state, in the shape the write path carries.
    /// </summary>
    public static StateParts From(StateRecord state)
    {
        // A null state throws ArgumentNullException before any field is read.
        ArgumentNullException.ThrowIfNull(state);
        // All four positional parts and EmailProcedure come from the same state, so the halves of
        // one StateParts can never come from two different states.
        return new(state.Subject, state.Authorization, state.Time,
                   state.EmailGate)
        {
            EmailProcedure = state.EmailProcedure,
        };
    }
}

/// <summary>
///   The state and receipt that an adoption settled together.
/// </summary>
public sealed record RuntimeSplit(MarkerRecord Marker,
                                  ReceiptRecord NewReceipt,
                                  StateRecord NewState);
