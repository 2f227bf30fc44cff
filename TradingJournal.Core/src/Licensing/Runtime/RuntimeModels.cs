/*
 * Immutable records for the licence runtime state: a pending intent with its frozen environment,
 * an authorization holding the current attempt and failure events, and an anchor pairing server
 * and local time. Init-only members mean changes are made as copies with with-expressions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradingJournal.Core.Licensing.Runtime;

public sealed record RuntimeIntent
{
    public string? IntentId { get; init; }
    public FrozenEnvironment? Environment { get; init; }
    public IntentState State { get; init; }

    /// <summary>
    /// Shared default with no id, no environment and the default State; by record equality any
    /// fresh empty intent equals it.
    /// </summary>
    public static RuntimeIntent None { get; } = new();
}

public sealed record FrozenEnvironment(string ComputerName)
{
    public const string OsKind = "windows";
}

public sealed record AttemptOwner(long Pid, DateTimeOffset ProcessStartedAt);

public sealed record RuntimeAttempt
{
    public const string Operation = "auth";

    public required string AttemptId { get; init; }
    public required AttemptKind Kind { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public required AttemptOwner Owner { get; init; }

    public AttemptOutcome? Outcome { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    public bool FailureApplied { get; init; }

    /// <summary>
    /// An attempt stays open until an Outcome is recorded; CompletedAt and FailureApplied play no
    /// part here.
    /// </summary>
    public bool IsOpen => Outcome is null;
}

public sealed record FailureEvent(string AttemptId, DateTimeOffset At);

public sealed record RuntimeAuthorization
{
    public required AuthorizationMode Mode { get; init; }
    public DateTimeOffset? LastCountedStart { get; init; }
    public DateTimeOffset? NextAllowedAt { get; init; }
    public int RecoveryStep { get; init; }
    public RuntimeAttempt? Attempt { get; init; }

    public IReadOnlyList<FailureEvent> FailureEvents { get; init; } = [];

    public DateTimeOffset? LastSuccessAt { get; init; }
    public string? LastSuccessAttemptId { get; init; }

    public int FailureCount => FailureEvents.Count;
    /// <summary>
    /// Reads index 0, so this is the earliest failure only if events are appended in time order; an
    /// empty list gives null.
    /// </summary>
    public DateTimeOffset? FirstFailureAt =>
        FailureEvents.Count == 0 ? null : FailureEvents[0].At;

    public static RuntimeAuthorization Inactive { get; } = new() { Mode = AuthorizationMode.Inactive };
}

public sealed record ServerAnchor(
    DateTimeOffset ServerTime,
    DateTimeOffset LocalEffectiveAt);
