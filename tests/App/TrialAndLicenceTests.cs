/*
 * The trial, the licence key dialog and the sunset check as the program joins them: the banner
 * and the days-left warning shown once, the read-only journal after the trial with each edit form
 * refused and the reminder shown once, the key dialog's unavailable answer, and a sunset
 * declaration signed by another key turned away.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using TradingJournal.App;
using TradingJournal.App.Licensing;
using TradingJournal.App.Licensing.Sunset;
using TradingJournal.App.Resources;
using TradingJournal.App.ViewModels;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Licensing.Sunset;
using TradingJournal.Core.Licensing.Wire;
using TradingJournal.Data.Repositories;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

/// <summary>
/// Each test has its own journal. Trial names its registry key and file store after the calling
/// test, so trial state is not shared between tests.
/// </summary>
public sealed class TrialAndLicenceTests : IDisposable
{
    /// <summary>
    /// This instant is taken from the clock once and shared by every test in the class, so offsets
    /// such as AddDays(12) count from the same start.
    /// </summary>
    private static readonly DateTimeOffset FirstStart = DateTimeOffset.UtcNow;

    private readonly TestJournal _journal = new();

    public void Dispose() => _journal.Dispose();

    /// <summary>The trial as App.OpenTrial builds it for this journal, read at <paramref name="now"/>.</summary>
    private TrialService Trial(DateTimeOffset now, [CallerMemberName] string name = "") =>
        TradingJournal.App.Demo.DemoJournalSession.Trial(
            [new RegistryStore("Ident", "Software\\Tests\\" + name), new FileStore(Path.Combine(TestProfile.Root, name, "ident.dat"))],
            new ClockBounds(AppInfo.BuildDate), () => now, _journal.Factory, null);

    [Fact]
    public void TheBannerShowsTheTimeLeftAndTheLastDaysAreWarnedOfOnce()
    {
        // Read at its first start, the trial shows the full period in the banner, allows both
        // writing and key entry, and has no warning due.
        var first = Trial(FirstStart).Evaluate();
        var window = TestMainWindow.Build(_journal, first);
        Assert.Equal(Plural.TrialDaysLeft(TrialPeriod.Length), window.TrialBannerText);
        Assert.True(window.IsTrialRunning && window.CanEnterKey && window.CanWriteJournal);
        Assert.False(first.ShouldWarn);

        // Twelve days in, the evaluation is expected to report 2 days left with the warning due.
        // RecordWarningShown then stores that the warning was shown.
        var lastDays = Trial(FirstStart.AddDays(12));
        var due = lastDays.Evaluate();
        Assert.Equal((2, true), (due.DaysLeft, due.ShouldWarn));
        lastDays.RecordWarningShown();

        // A new TrialService built from the same test name uses the same stores. It reads the
        // recorded warning, so on day 13 it reports 1 day left and no warning.
        var next = Trial(FirstStart.AddDays(13)).Evaluate();
        Assert.Equal((1, false), (next.DaysLeft, next.ShouldWarn));
    }

    [Fact]
    public async Task AfterTheTrialTheJournalIsReadOnlyEveryFormIsRefusedAndTheReminderComesOnce()
    {
        // This trade gives EditTradeAsync below an existing trade to open.
        var tradeId = _journal.Trade(_journal.DefaultAccountId, FirstStart.AddDays(-20));
        // The journal's first trade, written just now, starts the trial; a day past its end is read.
        var ended = Trial(FirstStart.AddDays(TrialPeriod.Length + 1)).Evaluate();
        var window = TestMainWindow.Build(_journal, ended);
        // Each interaction and the rules dialog event increments formsOpened, so any form that
        // opens despite the gate shows up in the count.
        var reminders = 0;
        var formsOpened = 0;
        window.TrialReminderInteraction = () => { reminders++; return Task.CompletedTask; };
        window.TradeEntryInteraction = _ => { formsOpened++; return Task.FromResult(true); };
        window.Strategies.FormInteraction = _ => { formsOpened++; return Task.FromResult(true); };
        window.Rules.DialogOpenRequested += (_, _) => formsOpened++;

        Assert.True(ended.IsExpired);
        Assert.Equal(Strings.TrialEnded, window.TrialBannerText);
        Assert.True(window.IsTrialExpired && window.IsBannerReadOnly && window.CanEnterKey);
        Assert.False(window.CanWriteJournal);
        // Enum.GetValues lists every kind the enum declares, and TryOpenPermit must return null
        // for each of them.
        Assert.All(Enum.GetValues<EditFormKind>(), kind => Assert.Null(window.WriteGate.TryOpenPermit(kind)));

        // Four write attempts follow: add trade, edit trade, add strategy and add rule. The
        // expected (0, 1) means none of them opened a form and the reminder came only once across
        // all four.
        await window.AddTradeCommand.ExecuteAsync(null);
        await window.EditTradeAsync(tradeId);
        await window.Strategies.AddStrategyCommand.ExecuteAsync(null);
        window.Rules.StartAdd();
        // The tag dialog is built directly with the window's WriteGate, so its create command has
        // to refuse on its own.
        var tag = new TagCreationDialogViewModel(window.AccountId, window.LocalizedTagGroups,
            window.Tags.GetActive(window.AccountId), window.Tags, window.WriteGate) { InputName = "Unseen tag" };

        Assert.False(tag.CreateOrUseCommand.CanExecute(null));
        Assert.Equal((0, 1), (formsOpened, reminders));
        Assert.Empty(new StrategyRepository(_journal.Factory).GetAll(_journal.DefaultAccountId));
    }

    [Fact]
    public void AboutNamesTheBuildTheJournalTheKeyOfferAndTheAcceptedTermsShippedBesideTheProgram()
    {
        // The record the installer leaves beside the licence files, naming the shipped text.
        Directory.CreateDirectory(FileStore.DefaultDirectory);
        // The terms record JSON is written into the licence files' directory. TermsRecord.Load
        // reads it back, and AcceptedTermsText is expected to contain its agreement version.
        File.WriteAllText(FileStore.PathFor(TermsRecord.FileName),
            """{"agreement_version":"2.1","language":"en","accepted_at_utc":"2026-12-01T10:00:00Z","text_file":"terms.txt"}""");
        var window = TestMainWindow.Build(_journal);
        window.AcceptedTerms = TermsRecord.Load();

        Assert.Equal((AppInfo.Version, _journal.Factory.DatabasePath), (window.AboutVersionText, window.DatabasePath));
        Assert.True(window.HasLicenseBlock && window.CanEnterKey && !window.IsLicensed);
        Assert.True(window.HasAcceptedTerms && window.CanOpenAcceptedTerms);
        Assert.Contains("2.1", window.AcceptedTermsText);
    }

    [Fact]
    public void WithoutTheManifestTheKeyDialogSaysActivationIsUnavailable()
    {
        // The activation factory throws, so any attempt by the dialog to build an activation would
        // fail the test.
        var dialog = LicenseKeyDialogViewModel.ForConfiguration(LicensingConfiguration.Production,
            _ => throw new InvalidOperationException("No activation is built without a configuration."));
        var closed = false;
        dialog.CloseRequested += (_, _) => closed = true;

        // A key typed into DisplayKey is not taken over: Key stays empty and Activate cannot run.
        dialog.DisplayKey = "0123ABCD-4567EF01-89ABCDEF-01234567-89ABCDEF";

        Assert.Equal(Strings.MessageActivationUnavailable, dialog.Prompt);
        Assert.False(dialog.IsEditable || dialog.ShowsRestart);
        Assert.Equal(string.Empty, dialog.Key);
        Assert.False(dialog.ActivateCommand.CanExecute(null));
        dialog.CloseCommand.Execute(null);
        Assert.True(closed);
    }

    [Fact]
    public async Task ASunsetDeclarationSignedByAnotherKeyIsNeitherStoredNorAccepted()
    {
        // A well-formed declaration under the embedded key's name, signed by a key made here.
        var payload = SunsetDeclaration.PayloadFor(FirstStart);
        // This is a fresh P-256 key, separate from the key that SunsetTrust.Production holds.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] signature;
        // In the IEEE P1363 form, a P-256 signature is r then s, 32 bytes each. Byte 32 is
        // therefore the top byte of s, and signing is repeated until it is below 0x7F.
        do
        {
            signature = other.SignData(SignedEnvelope.SigningInput(SunsetTrust.Domain, SunsetTrust.ProductionKeyId, payload),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        while (signature[32] >= 0x7F); // low s, so only the key decides
        // The envelope is written by hand with version, type, key id, and the payload and
        // signature in base64url.
        var declaration = Encoding.UTF8.GetBytes(
            $"{{\"v\":1,\"type\":\"{SunsetTrust.DeclarationType}\",\"key_id\":\"{SunsetTrust.ProductionKeyId}\"," +
            $"\"payload_b64url\":\"{WirePrimitives.EncodeBase64Url(payload)}\",\"sig_b64url\":\"{WirePrimitives.EncodeBase64Url(signature)}\"}}");

        // The listener on a free loopback port answers a single request with the declaration
        // bytes, whatever path is asked for.
        using var listener = new HttpListener();
        var address = $"http://127.0.0.1:{FreePort()}/";
        listener.Prefixes.Add(address);
        listener.Start();
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(declaration);
            context.Response.Close();
        }, TestContext.Current.CancellationToken);
        var stored = Path.Combine(_journal.Directory, "sunset.json");
        // The checker fetches from address plus "sunset", which the listener's prefix covers.
        var checker = new SunsetChecker(stored, new Uri(address + "sunset"), SunsetTrust.Production, new SocketsHttpHandler());
        var entered = false;

        // Nothing has been stored yet, so LoadStored returns false.
        Assert.False(checker.LoadStored());
        // After the run, the callback must not have fired, the checker must not be accepted, and
        // no file may be written.
        await checker.RunAsync(() => entered = true, TestContext.Current.CancellationToken);

        Assert.False(entered || checker.IsAccepted || File.Exists(stored));
        // The same bytes written straight to disk must also be refused by LoadStored, so loading
        // does not rely on the download step having filtered them.
        File.WriteAllBytes(stored, declaration);
        // This checker's URL is never fetched; only LoadStored is called.
        Assert.False(new SunsetChecker(stored, new Uri(address), SunsetTrust.Production, new SocketsHttpHandler()).LoadStored());
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free loopback port. The probe is disposed
    /// on return, which frees the port for the HttpListener to bind.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
