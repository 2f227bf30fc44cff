/*
 * Why a licensing reply or an activation receipt was refused, and the gateway's infrastructure
 * error codes (ResponseBinding.TryReadInfrastructure). None is the zero value and means accepted.
 */
namespace TradingJournal.Core.Licensing.Wire;

/// <summary>Why a licensing reply was not accepted, in the order the checks run.</summary>
public enum WireRejection
{
    None = 0,

    /// <summary>The body is larger than the profile allows.</summary>
    TooLarge,

    /// <summary>The body is not a strict JSON object.</summary>
    NotJson,

    /// <summary>The signed envelope did not verify.</summary>
    Envelope,

    /// <summary>The signed payload is not the payload shape.</summary>
    Payload,

    /// <summary>An echo of the request does not match.</summary>
    Binding,

    /// <summary>The session id breaks the session rule.</summary>
    Session,

    /// <summary>The server time is missing or not canonical.</summary>
    ServerTime,

    /// <summary>The result carries no status.</summary>
    Result,

    /// <summary>A status the profile does not know.</summary>
    UnknownStatus,

    /// <summary>A known status that may not answer this route.</summary>
    RouteStatus,

    /// <summary>The HTTP status does not fit the result status.</summary>
    HttpStatus,

    /// <summary>The result's fields are not those its status carries.</summary>
    Fields,

    /// <summary>The embedded receipt did not verify or does not match.</summary>
    Receipt,
}

/// <summary>The closed <c>application/infrastructure-error</c> codes of the gateway.</summary>
public enum InfrastructureError
{
    FeatureDisabled,
    MethodNotAllowed,
    InvalidRequest,
    PayloadTooLarge,
    UnsupportedMediaType,
    TransportUnavailable,
}

/// <summary>Why an activation receipt was not accepted, in the order the checks run.</summary>
public enum ReceiptRejection
{
    None = 0,
    TooLarge,
    NotJson,
    Envelope,
    Payload,
    Profile,
    Fields,

    /// <summary>The signing key was not a trusted issuer at the receipt's issue time.</summary>
    Issuance,
}
