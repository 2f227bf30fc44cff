/*
 * Describes one step of a repair as a record, an action, a place and optional ciphertext. Phase
 * ranks each step so that a plan sorted by it runs in the required order.
 */
namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>
///   One step of a multi-file repair.
/// </summary>
public sealed record RuntimeRepairStep(RuntimeRecordKind Record,
                                       RepairAction Action,
                                       RuntimePlace Place,
                                       byte[]? Ciphertext)
{
    /// <summary>
    ///   The order in which the repair must run: publishing first, then
    ///   writing the `next` copies, then writing the other copies, and
    ///   deleting last.
    /// </summary>
    public int Phase => Action switch
    {
        RepairAction.Publish => 0,
        RepairAction.Write when Place is RuntimePlace.Next => 1,
        RepairAction.Write => 2,
        _ => 3,
    };

    /// <summary>
    /// Publish carries no ciphertext and always names the Next place, and its phase is always 0
    /// whatever the place.
    /// </summary>
    internal static RuntimeRepairStep Publish(RuntimeRecordKind record)
        => new(record, RepairAction.Publish,
               RuntimePlace.Next, null);

    /// <summary>
    /// A write to Next gets phase 1; a write to any other place gets phase 2.
    /// </summary>
    internal static RuntimeRepairStep Write(RuntimeRecordKind record,
                                            RuntimePlace   place,
                                            byte[]         ciphertext)
        => new(record, RepairAction.Write, place, ciphertext);

    /// <summary>
    /// Delete falls to the default arm of Phase, so it gets 3 and sorts after every write.
    /// </summary>
    internal static RuntimeRepairStep Delete(RuntimeRecordKind record,
                                             RuntimePlace   place)
        => new(record, RepairAction.Delete, place, null);
}
