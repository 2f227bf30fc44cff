/*
 * Wraps the activation coordinator so both of its calls first ask the sunset check. When that
 * check passes, each call runs under a token that fires on either the caller's cancellation or the
 * shared closing token.
 */
using TradingJournal.App.Licensing.Activation;

namespace TradingJournal.App.Licensing;

// Once the shop has switched off, activation and resend requests are stopped here before anything leaves the machine; otherwise they go through and are also cancelled when the program closes.
internal sealed class SunsetActivationGate : ILicenseActivation, IDeviceConfirmationResend
{

    private readonly ActivationCoordinator _inner;

    private readonly Func<bool> _isSunset;

    private readonly CancellationToken _closing;


    public SunsetActivationGate(ActivationCoordinator inner, Func<bool> isSunset, CancellationToken closing) { _inner = inner; _isSunset = isSunset; _closing = closing; }

    public async Task<ActivationResult> ActivateAsync(string key, CancellationToken token)
    {
        // _isSunset is asked on every call rather than once, so the answer can change while the
        // program runs. A refusal comes back as an ordinary result, not an exception.
        if (_isSunset()) { return new ActivationResult(ActivationOutcome.TemporarilyUnavailable); }
        // The linked source lives until the inner call completes and is disposed by the using
        // declaration.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _closing);
        return await _inner.ActivateAsync(key, linked.Token).ConfigureAwait(false);
    }

    public async Task<DeviceResendResult> ResendAsync(string key, CancellationToken token)
    {
        if (_isSunset()) { return new DeviceResendResult(DeviceResendOutcome.NotSent); }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _closing);
        return await _inner.ResendAsync(key, linked.Token).ConfigureAwait(false);
    }

}
