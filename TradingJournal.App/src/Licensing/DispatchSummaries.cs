/*
 * Folds transport failures into a three-level summary in which Other absorbs everything and
 * NetworkOnly outranks None.
 */
using TradingJournal.App.Licensing.Transport;

namespace TradingJournal.App.Licensing;

internal static class DispatchSummaries
{

    /// <summary>
    /// Once Other, the summary stays Other. Otherwise this failure alone decides: a refused
    /// connection or unresolved name gives NetworkOnly, and any other value gives Other.
    /// </summary>
    public static DispatchSummary With(this DispatchSummary summary, TransportFailure failure)
    {
        if (summary == DispatchSummary.Other) { return DispatchSummary.Other; }
        return failure is TransportFailure.ConnectionRefused or TransportFailure.NameUnresolved ? DispatchSummary.NetworkOnly : DispatchSummary.Other;
    }

    /// <summary>
    /// For example, None merged with NetworkOnly gives NetworkOnly.
    /// </summary>
    public static DispatchSummary Merge(this DispatchSummary first, DispatchSummary second)
    {
        if (first == DispatchSummary.Other || second == DispatchSummary.Other) { return DispatchSummary.Other; }
        return first == DispatchSummary.NetworkOnly || second == DispatchSummary.NetworkOnly ? DispatchSummary.NetworkOnly : DispatchSummary.None;
    }

}
