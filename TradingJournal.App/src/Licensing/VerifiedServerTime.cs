/*
 * Holds one server time with the monotonic stamps taken around its request.
 */
using System.Security.Cryptography;
using System.Security.Principal;

namespace TradingJournal.App.Licensing;

internal sealed record VerifiedServerTime(DateTimeOffset ServerTime, long SentAtMonotonicMs, long ReceivedAtMonotonicMs);
