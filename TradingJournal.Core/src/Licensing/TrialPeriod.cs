/*
 * Turns a trial start time and the current time into a TrialStatus. DaysLeft counts whole elapsed
 * days and clamps what remains into the range 0 to Length. Evaluate builds on it and adds whether
 * the countdown should be shown, given whether one was already shown. Both methods depend only on
 * their arguments, so callers supply the clock and keep the warned flag themselves.
 */
namespace TradingJournal.Core.Licensing;

/// <summary>The fourteen day trial and its closing countdown.</summary>
public sealed record TrialStatus
{
    /// <summary>When the trial began.</summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>Whole days left, never below zero or above the trial length.</summary>
    public required int DaysLeft { get; init; }

    /// <summary>True once the local trial has run out.</summary>
    public bool IsExpired => DaysLeft == 0;

    /// <summary>True when a countdown message is worth showing.</summary>
    public required bool ShouldWarn { get; init; }
}

/// <summary>Evaluation of the local trial clock.</summary>
public static class TrialPeriod
{
    /// <summary>The fourteen day limit on an unlicensed copy, counted locally.</summary>
    public const int Length = 14;

    /// <summary>The countdown appears this many days before the end of the trial.</summary>
    public const int WarningThreshold = 3;

    /// <summary>Whole days left, never below zero or above the trial length.</summary>
    public static int DaysLeft(DateTimeOffset startedAt, DateTimeOffset now)
    {
        // A clock that runs backwards cannot add days, and a clock that runs
        // forwards stops at the end of the trial.
        var elapsed = (int)Math.Floor((now - startedAt).TotalDays);
        // Floor counts only completed days. For example, 2.5 days after the start gives elapsed 2
        // and 12 left, half a day before the start gives elapsed -1 and so 15, clamped to 14, and
        // 20 days after gives -6, clamped to 0.
        return Math.Clamp(Length - elapsed, 0, Length);
    }

    /// <summary>The status right now.</summary>
    public static TrialStatus Evaluate(DateTimeOffset startedAt, DateTimeOffset now, bool alreadyWarned)
    {
        // ShouldWarn is true only when 1 to 3 days are left and no warning has been shown: 3 left
        // with alreadyWarned false warns, while 0 left never does.
        var daysLeft = DaysLeft(startedAt, now);

        // Once zero is reached the trial ends without another warning.
        // After a countdown day has been shown once, the next launch is quiet.
        return new TrialStatus
        {
            StartedAt = startedAt,
            DaysLeft = daysLeft,
            ShouldWarn = !alreadyWarned && daysLeft > 0 && daysLeft <= WarningThreshold,
        };
    }
}
