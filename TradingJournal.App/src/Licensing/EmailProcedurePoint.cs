/*
 * Where the licence runtime and the key window hand e-mail confirmation work to the e-mail
 * procedure, and what the procedure may ask of the runtime's store in return. NoEmailProcedure
 * is the point used where no procedure runs: it takes nothing and handles no key.
 */
using TradingJournal.Core.Licensing.Runtime;

namespace TradingJournal.App.Licensing;

/// <summary>Whose procedure an e-mail gate belongs to.</summary>
internal enum EmailProcedureOrigin
{
    Authorization,
    Activation,
}

/// <summary>How a write the procedure asked of the store came out.</summary>
internal enum EmailProcedureOutcome
{
    Written,
    NotWritten,
    NotApplicable,
    StateChanged,
    Rejected,
}

/// <summary>The e-mail procedure as the runtime and the key window see it.</summary>
internal interface IEmailProcedurePoint
{
    /// <summary>Once per launch, with the store the procedure reads and writes through.</summary>
    void OnStartup(IEmailProcedureHost host);

    /// <summary>The stored record already carries an e-mail gate.</summary>
    void Required(EmailProcedureOrigin origin, RuntimeEmailGate gate);

    void OnAuthorizationEmailRequired(AuthorizationEmailCase emailCase);

    void OnActivationEmailRequired(string key, ActivationEmailCase emailCase);

    /// <summary>Whether a typed key belongs to a procedure, which then takes it.</summary>
    bool TryHandleKey(string key);
}

/// <summary>The point where no e-mail procedure runs.</summary>
internal sealed class NoEmailProcedure : IEmailProcedurePoint
{
    public static NoEmailProcedure Instance { get; } = new();

    private NoEmailProcedure()
    {
    }

    public void OnStartup(IEmailProcedureHost host)
    {
    }

    public void Required(EmailProcedureOrigin origin, RuntimeEmailGate gate)
    {
    }

    public void OnAuthorizationEmailRequired(AuthorizationEmailCase emailCase)
    {
    }

    public void OnActivationEmailRequired(string key, ActivationEmailCase emailCase)
    {
    }

    public bool TryHandleKey(string key) => false;
}

/// <summary>The runtime's store as the e-mail procedure may use it.</summary>
internal interface IEmailProcedureHost
{
    /// <summary>What the store holds now, or null when it holds no coherent record.</summary>
    EmailProcedureRecord? Read();

    void ReevaluateAuthorization();

    EmailProcedureOutcome ApplyVerifiedRevocation(string licenseId, Func<RuntimeRecord, RuntimeRecord>? procedureBlock = null);

    EmailProcedureOutcome CommitResult(EmailProcedureResult result);

    EmailProcedureOutcome WriteProcedureBlock(string expectedTransactionId, Func<RuntimeRecord, RuntimeRecord> transform);
}

/// <summary>One read of the store, as the procedure needs it.</summary>
/// <param name="ReceiptEnvelope">The stored receipt's bytes exactly as kept.</param>
/// <param name="HasVerifiedReceipt">The receipt verifies and names the record's subject.</param>
internal sealed record EmailProcedureRecord(
    string TransactionId,
    string? LicenseId,
    string? ActivationId,
    string? Marker,
    byte[]? ReceiptEnvelope,
    bool HasVerifiedReceipt,
    RuntimeEmailGate? Gate,
    AuthorizationMode Mode);

/// <summary>A confirmed procedure's result, for the store to commit over the expected record.</summary>
internal sealed record EmailProcedureResult(
    string SuccessorMarker,
    byte[] ReceiptEnvelope,
    string ExpectedTransactionId,
    Func<RuntimeRecord, RuntimeRecord> ProcedureBlock);
