/*
 * Models the reply as one of three closed cases, each holding only its own data.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradingJournal.Core.Licensing.Wire;

public abstract record EmailReply {
    /// <summary>
    /// Private, so only the nested records can derive.
    /// </summary>
    private EmailReply() { }

    public sealed record Verified(DateTimeOffset ServerTime, EmailWireResult Result) : EmailReply;
    public sealed record Infrastructure(InfrastructureError Error, int HttpStatus) : EmailReply;
    public sealed record Invalid(WireRejection Reason) : EmailReply;
}
