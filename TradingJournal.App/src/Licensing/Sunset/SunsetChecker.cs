/*
 * Watches for the signed declaration that the licensing service has been switched off. A
 * declaration already accepted is kept beside the licence files and read at start; while the
 * program runs, one fetch asks the publication address for it. Only a declaration that Core's
 * SunsetDeclaration verifies under the build's SunsetTrust is accepted and stored. The address
 * is a setting (an environment variable) that points at this machine unless set otherwise.
 */
using TradingJournal.Core.Licensing.Sunset;

namespace TradingJournal.App.Licensing.Sunset;

internal sealed class SunsetChecker
{
    /// <summary>The setting naming where the declaration is published.</summary>
    public const string AddressVariable = "TRADINGJOURNAL_SUNSET_URL";

    /// <summary>Where the declaration is asked for when the setting is absent.</summary>
    public const string DefaultAddress = "http://127.0.0.1:8765/sunset";

    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(30);

    private readonly string _storedPath;
    private readonly Uri _address;
    private readonly SunsetTrust _trust;
    private readonly HttpMessageHandler _handler;
    private volatile SunsetCheck? _declaration;

    public SunsetChecker(string storedPath, Uri address, SunsetTrust trust, HttpMessageHandler handler)
    {
        _storedPath = storedPath;
        _address = address;
        _trust = trust;
        _handler = handler;
    }

    /// <summary>The current user's stored declaration, asked for at the configured address.</summary>
    public static SunsetChecker ForCurrentUser() => new(
        FileStore.PathFor("sunset.json"),
        new Uri(Environment.GetEnvironmentVariable(AddressVariable) is { Length: > 0 } address ? address : DefaultAddress),
        SunsetTrust.Production,
        new SocketsHttpHandler());

    /// <summary>The accepted declaration, or null while none is.</summary>
    public SunsetCheck? Declaration => _declaration;

    public bool IsAccepted => _declaration is { IsValid: true };

    /// <summary>Reads the stored declaration; true when it is accepted.</summary>
    public bool LoadStored()
    {
        try
        {
            if (File.Exists(_storedPath)) { Accept(File.ReadAllBytes(_storedPath)); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        return IsAccepted;
    }

    /// <summary>
    /// Asks the address once. An accepted declaration is stored and then reported through
    /// <paramref name="entered"/>; no answer, or anything that does not verify, changes nothing.
    /// </summary>
    public async Task RunAsync(Action entered, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(entered);
        if (IsAccepted) { return; }
        byte[] document;
        try
        {
            using var client = new HttpClient(_handler, disposeHandler: false) { Timeout = FetchTimeout };
            using var response = await client.GetAsync(_address, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > SunsetTrust.MaxEnvelopeBytes) { return; }
            document = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            // Nothing heard: the declaration stays as it was.
            return;
        }

        if (!Accept(document)) { return; }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_storedPath)!);
            File.WriteAllBytes(_storedPath, document);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Accepted for this run even when it cannot be kept for the next.
        }

        entered();
    }

    private bool Accept(byte[] document)
    {
        var check = SunsetDeclaration.Check(document, _trust);
        if (check.IsValid) { _declaration = check; }
        return check.IsValid;
    }
}
