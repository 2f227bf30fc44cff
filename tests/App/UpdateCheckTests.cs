/*
 * The update check end to end against the feed stand-in: the start-up notice, "check now" and
 * the update dialog's notes, download link and "don't remind".
 */
using System.Text;
using Avalonia.Headless.XUnit;
using System.Text.Json;
using TradingJournal.App.Settings;
using TradingJournal.App.Updates;
using TradingJournal.App.ViewModels;
using TradingJournal.App.Views;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Updates;

namespace TradingJournal.Tests.App;

/// <summary>
/// Each test gets its own feed server and its own settings, backed by a new temporary JSON file and
/// a registry path with a random suffix. Attempts and suppressions therefore stay within one test.
/// </summary>
public sealed class UpdateCheckTests : IDisposable
{
    /// <summary>
    /// The feed is expected to offer Offered, so Installed is older and a service built with
    /// Offered finds nothing newer.
    /// </summary>
    private static readonly AppVersion Installed = new(1, 0, 0);
    private static readonly AppVersion Offered = new(1, 1, 0);
    /// <summary>
    /// Every attempt is recorded at this fixed instant, so IsDue can be checked against Now and Now
    /// plus an hour.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2027, 1, 10, 9, 0, 0, TimeSpan.Zero);

    private readonly UpdateFeedStandIn _feed = new();
    private readonly UpdateSettings _settings = new(
        new AppScopedSettings(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json")),
        null,
        "Software\\Selbeno\\ProofTests\\" + Guid.NewGuid().ToString("N"));

    public void Dispose() => _feed.Dispose();

    /// <summary>
    /// Each call builds a service for the given URL and installed version, using the current trust
    /// store.
    /// </summary>
    private static UpdateService Service(string feedUrl, AppVersion installed) =>
        new(new HttpUpdateFeedSource(), feedUrl, installed, UpdateFeedTrustStore.Current);

    /// <summary>
    /// DecideAsync gets these inputs in order: the licence gate for the Unavailable state, the
    /// stored check-on-start setting, whether the notice was shown this session, and whether a
    /// check is due. It also gets a fetch that records the attempt first and stores the feed body
    /// only when there is one, a fallback that interprets the last stored feed, and MayAnnounce.
    /// </summary>
    private Task<FeedRelease?> StartupNotice(UpdateService service, bool alreadyShown) =>
        StartupUpdateNotice.DecideAsync(
            () => UpdateLicenceGate.IsOpen(LicenseRuntimeState.Unavailable),
            _settings.ReadCheckOnStartup(),
            alreadyShown,
            _settings.IsDue(Now, "en"),
            async () =>
            {
                _settings.RecordAttempt(Now, "en");
                var result = await service.CheckAsync("en");
                if (result.Feed is { } body)
                {
                    _settings.WriteLastFeed(body);
                }
                return result;
            },
            () => service.Interpret(_settings.ReadLastFeed(), "en"),
            _settings.MayAnnounce);

    [Fact]
    public async Task StartupNoticeAnnouncesTheNewerReleaseOnceAndNotWhenSilenced()
    {
        var service = Service(_feed.FeedUrl, Installed);

        // The first call is due, so it fetches and finds Offered. The attempt it recorded means no
        // check is due an hour later.
        var first = await StartupNotice(service, alreadyShown: false);
        Assert.Equal(Offered, first?.Version);
        Assert.False(_settings.IsDue(Now.AddHours(1), "en"));

        // Not due: the stored feed decides, and only once a session.
        Assert.Equal(Offered, (await StartupNotice(Service(UpdateFeedStandIn.DownUrl, Installed), false))?.Version);
        // With alreadyShown true nothing is announced, even though the stored feed still offers
        // Offered.
        Assert.Null(await StartupNotice(service, alreadyShown: true));

        // Once Offered is suppressed, MayAnnounce turns it away and the notice is null.
        _settings.SetSuppression(Offered, true);
        Assert.Null(await StartupNotice(service, alreadyShown: false));
    }

    [Fact]
    public async Task CheckNowFindsTheInstallUpToDateAndIsClosedForARevokedLicence()
    {
        // The service here is built as if Offered were installed, so a successful check finds
        // nothing newer.
        Task<UpdateCheckResult?> CheckNow(LicenseRuntimeState state) => ManualUpdateCheck.RunAsync(
            () => UpdateLicenceGate.IsOpen(state),
            () => _settings.RecordAttempt(Now, "en"),
            () => Service(_feed.FeedUrl, Offered).CheckAsync("en"));

        // A revoked licence closes the gate: the result is null, no attempt is recorded, and a
        // check is still due.
        Assert.Null(await CheckNow(LicenseRuntimeState.Revoked));
        Assert.True(_settings.IsDue(Now, "en"));

        // The Unavailable state passes the gate, the check reports UpToDate, and the recorded
        // attempt means no check is due.
        Assert.Equal(UpdateCheckOutcome.UpToDate, (await CheckNow(LicenseRuntimeState.Unavailable))?.Outcome);
        Assert.False(_settings.IsDue(Now, "en"));
    }

    [Fact]
    public async Task CheckFailsWhenTheServerIsDownOrTheFeedIsTampered()
    {
        // Nothing listens at DownUrl, so the check fails and has no feed body to store.
        var down = await Service(UpdateFeedStandIn.DownUrl, Installed).CheckAsync("en");
        Assert.Equal(UpdateCheckOutcome.Failed, down.Outcome);
        Assert.Null(down.Feed);

        // The payload re-encoded with another version after signing.
        var service = Service(_feed.FeedUrl, Installed);
        var signed = (await service.CheckAsync("en")).Feed!;
        // The payload property holds standard base64, which is decoded, edited and encoded again
        // the same way.
        var payload = JsonDocument.Parse(signed).RootElement.GetProperty("payload").GetString()!;
        var text = Encoding.UTF8.GetString(Convert.FromBase64String(payload)).Replace("1.1.0", "9.9.0");
        // Only the payload text changes and the signature stays as it was, so Interpret must
        // report Failed.
        var tampered = signed.Replace(payload, Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));

        Assert.Equal(UpdateCheckOutcome.Failed, service.Interpret(tampered, "en").Outcome);
    }

    [Fact]
    public async Task DownloadLinkOnTheTrustedDomainIsAllowedAndOthersRefused()
    {
        var release = (await Service(_feed.FeedUrl, Installed).CheckAsync("en")).Newer[0];
        var domains = UpdateFeedTrustStore.Current.DownloadDomains;

        // The same URL is refused when the host only starts with the trusted name, and also when
        // the scheme is http.
        Assert.True(DownloadLink.IsAllowed(release.DownloadUrl, domains));
        Assert.False(DownloadLink.IsAllowed(release.DownloadUrl.Replace("updates.example", "updates.example.net"), domains));
        Assert.False(DownloadLink.IsAllowed(release.DownloadUrl.Replace("https:", "http:"), domains));
    }

    [AvaloniaFact]
    public async Task TheUpdateDialogShowsTheNotesAndItsDownloadOpensOnlyATrustedLink()
    {
        var newest = (await Service(_feed.FeedUrl, Installed).CheckAsync("en")).Newer[0];
        // The dialog gets the release twice, the second copy with an http link.
        var dialog = new UpdateAvailableDialogViewModel(Installed,
            [newest, newest with { DownloadUrl = newest.DownloadUrl.Replace("https:", "http:") }]);
        var opened = new List<string>();
        // The launcher is swapped for a recorder and restored in finally, so later tests get the
        // original back even if a command throws.
        var launcher = ExternalLink.Launcher;
        ExternalLink.Launcher = opened.Add;
        try
        {
            foreach (var release in dialog.Releases)
            {
                // Download runs on both entries, and only the https link may reach the launcher.
                release.DownloadCommand.Execute(null);
            }
        }
        finally
        {
            ExternalLink.Launcher = launcher;
        }

        Assert.Equal(Offered, dialog.Newest);
        Assert.True(dialog.Releases[0].HasNotes);
        Assert.Equal([newest.DownloadUrl], opened);
    }

    [Fact]
    public void DontRemindSilencesOnlyThatVersion()
    {
        // Ticking "don't remind" in a dialog not opened silenced yields a value to store. A dialog
        // opened silenced yields null, meaning no change.
        if (UpdateSuppressionChoice.Decide(openedSilenced: false, dontRemind: true) is { } suppressed)
        {
            _settings.SetSuppression(Offered, suppressed);
        }

        // Only Offered is silenced; a later version such as 1.2.0 may still be announced.
        Assert.True(_settings.IsSuppressed(Offered));
        Assert.True(_settings.MayAnnounce(new AppVersion(1, 2, 0)));
        Assert.Null(UpdateSuppressionChoice.Decide(openedSilenced: true, dontRemind: true));
    }
}
