/*
 * Ties one edit form instance to a single grant for a given form kind and optional subject record.
 * `Covers` is true only while the permit is open and all three values match, and the issuer is
 * compared by reference, so an equal but distinct object does not match. `Consume` and `Discard`
 * each move the permit out of the open state once. The constructor never sets `State`, so a new
 * permit starts at the enum's default value.
 */
namespace TradingJournal.Core.Licensing;

/// <summary>
/// One edit form's standing permission to write its table's counter, obtained once when the form
/// opens and on which every later save relies.
/// </summary>
public sealed class OpenEditPermit
{
    // The exact instance the permit was issued to, compared by reference rather than by value.
    private readonly object _issuer;

    public OpenEditPermit(object issuer, EditFormKind kind, int? subjectId)
    {
        // A null issuer is refused because `ReferenceEquals(null, null)` is true, which would let
        // any caller passing null match the permit.
        ArgumentNullException.ThrowIfNull(issuer);
        _issuer = issuer;
        Kind = kind;
        SubjectId = subjectId;
    }

    /// <summary>Whether the grant is still open, consumed or discarded.</summary>
    public EditPermitState State { get; private set; }

    public EditFormKind Kind { get; }

    /// <summary>
    /// The protected record this permit was issued for, or <c>null</c> for a slice that carries no
    /// such record.
    /// </summary>
    public int? SubjectId { get; }

    /// <summary>
    /// Whether this permit is still open and was issued to the same instance, for the same kind and
    /// subject.
    /// </summary>
    public bool Covers(object issuer, EditFormKind kind, int? subjectId) =>
        State is EditPermitState.Open
        && ReferenceEquals(_issuer, issuer)
        && Kind == kind
        && SubjectId == subjectId;

    /// <summary>Marks the grant spent once the form's response has been accepted.</summary>
    public void Consume()
    {
        // The state only changes while the permit is open, so a consumed permit cannot later
        // become discarded, and repeated calls do nothing.
        if (State is EditPermitState.Open)
        {
            State = EditPermitState.Consumed;
        }
    }

    /// <summary>Releases a grant that was never accepted.</summary>
    public void Discard()
    {
        // Like `Consume`, this has no effect once the permit has left the open state.
        if (State is EditPermitState.Open)
        {
            State = EditPermitState.Discarded;
        }
    }
}
