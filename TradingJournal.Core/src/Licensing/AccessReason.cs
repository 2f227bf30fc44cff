/*
 * The small value sets of journal access: what decided an access decision, which edit form holds
 * a permit, and where that permit stands. EditPermitState.Open is the zero value, so a new permit
 * starts open.
 */
namespace TradingJournal.Core.Licensing;

/// <summary>Which state decided an <see cref="AccessDecision"/>.</summary>
public enum AccessReason
{
    /// <summary>The licence decided.</summary>
    Licence,

    /// <summary>The local trial decided.</summary>
    Trial,
}

/// <summary>The edit form an <see cref="OpenEditPermit"/> was issued to.</summary>
public enum EditFormKind
{
    Trade,
    Strategy,
    Rule,
    TagCreationDialog,
}

/// <summary>Where an <see cref="OpenEditPermit"/> stands.</summary>
public enum EditPermitState
{
    /// <summary>Issued and not yet used.</summary>
    Open = 0,

    /// <summary>Spent by an accepted save.</summary>
    Consumed,

    /// <summary>Released without a save.</summary>
    Discarded,
}
