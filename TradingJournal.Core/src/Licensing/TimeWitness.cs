/*
 * Where a TimeEvidence candidate comes from. LicenseTime.Effective bounds a SystemClock reading on
 * both sides, takes a HighWaterMark as it is, and treats every other witness as recorded data.
 */
namespace TradingJournal.Core.Licensing;

/// <summary>What a candidate instant was measured from.</summary>
public enum TimeWitness
{
    /// <summary>A fresh reading of the system clock.</summary>
    SystemClock,

    /// <summary>The stored high-water mark, already accepted once.</summary>
    HighWaterMark,

    /// <summary>A time recorded by the local journal.</summary>
    LocalJournal,

    /// <summary>A time recorded on a store file.</summary>
    StoreFile,
}
