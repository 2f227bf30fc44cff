/*
 * Holds the e-mail confirmation state shown by the UI as an immutable record with init-only
 * properties, so a changed state is a new instance made with a with-expression. Every property is
 * optional or falls back to its default, and Empty is the all-default instance.
 */
using System;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing.Email;

/// <summary>
///  Состояние подтверждения по e-mail, которое показывает UI: источник и фаза процедуры,
///  состояние письма, сроки и время сервера, итог и флаги занятости.
/// </summary>
internal sealed record EmailConfirmationStatus
{
    public EmailBlockOrigin? Origin { get; init; }
    public EmailProcedureMode? Mode { get; init; }
    public EmailBlockPhase? Phase { get; init; }
    public EmailMailState? MailState { get; init; }
    /// <summary>
    /// Has no initializer, so it is null in Empty and in any instance that does not set it.
    /// </summary>
    public string DisplayAddress { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public DateTimeOffset? NextSendAt { get; init; }
    public DateTimeOffset? ServerTime { get; init; }
    public long ServerTimeAtMs { get; init; }
    /// <summary>
    /// Not nullable, so an unset outcome is the enum's zero value rather than null.
    /// </summary>
    public EmailOutcome Outcome { get; init; }
    public bool GateWithoutProcedure { get; init; }
    public bool EmailUnavailable { get; init; }
    public bool Busy { get; init; }

    /// <summary>Процедура ещё идёт: фаза задана и относится к трём первым фазам.</summary>
    public bool HasLiveProcedure =>
        Phase is EmailBlockPhase.BeforeStart or EmailBlockPhase.Prepared or EmailBlockPhase.Pending;

    /// <summary>Пустое состояние: все поля по умолчанию.</summary>
    public static EmailConfirmationStatus Empty { get; } = new();
}
