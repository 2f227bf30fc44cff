/*
 * The licensing jobs as the program runs them here: the trial in its twin stores, the start
 * without a licensing configuration, the write gate and its permits, the installer's completion
 * of the runtime store, and licensing calls that find no server or a server that refuses.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using TradingJournal.App.Licensing;
using TradingJournal.App.Licensing.Activation;
using TradingJournal.App.Licensing.Runtime;
using TradingJournal.App.Licensing.Transport;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.Tests.App;

/// <summary>
/// Points the user's configuration and data folders at a temporary folder before any test runs,
/// so the registry and DPAPI stand-ins and the licence files never touch the real profile.
/// </summary>
internal static class TestProfile
{
    /// <summary>
    /// The process id in the folder name keeps separate test processes apart.
    /// </summary>
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "tradingjournal-tests-" + Environment.ProcessId);

    /// <summary>
    /// A module initializer runs when the assembly loads, before any test uses a path derived from
    /// these folders.
    /// </summary>
    [ModuleInitializer]
    internal static void Redirect()
    {
        // Each folder is created before the variable is set, so it exists from the first use. On
        // Unix, .NET reads XDG_CONFIG_HOME and XDG_DATA_HOME for the user's config and data
        // folders.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        // The whole root is removed at process exit. An IOException is ignored, which may leave
        // the folder behind.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); }
            catch (IOException) { }
        };
    }
}

/// <summary>
/// Every trial evaluation uses the fixed times below and a clock passed in, so results do not
/// depend on the real date.
/// </summary>
public sealed class LicensingTests
{
    /// <summary>
    /// Passed to ClockBounds in every evaluation. It lies before FirstStart.
    /// </summary>
    private static readonly DateTimeOffset Built = new(2026, 12, 15, 0, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset FirstStart = new(2027, 1, 10, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// CallerMemberName puts the test's own name into the registry key and the file path, so each
    /// test has its own pair of stores.
    /// </summary>
    private static IProtectedStore[] Twin([CallerMemberName] string name = "") =>
        [new RegistryStore("Ident", "Software\\Tests\\" + name), new FileStore(Path.Combine(TestProfile.Root, name, "ident.dat"))];

    /// <summary>
    /// Evaluates the trial as if the current time were now, over the given stores.
    /// </summary>
    private static TrialStatus StartAt(IReadOnlyList<IProtectedStore> stores, DateTimeOffset now) =>
        new TrialService(stores, new ClockBounds(Built), () => now, [], () => null).Evaluate();

    [Fact]
    public void FirstStartBeginsAFourteenDayTrialThatLaterStartsReadBack()
    {
        var stores = Twin();

        var first = StartAt(stores, FirstStart);
        Assert.Equal(FirstStart, first.StartedAt);
        Assert.Equal(TrialPeriod.Length, first.DaysLeft);
        Assert.All(stores, store => Assert.NotNull(store.Read()));

        var later = StartAt(stores, FirstStart.AddDays(3));
        Assert.Equal(FirstStart, later.StartedAt);
        // Three days after the start, 11 days are left, which makes TrialPeriod.Length 14.
        Assert.Equal(11, later.DaysLeft);

        var ended = StartAt(stores, FirstStart.AddDays(14));
        Assert.True(ended.IsExpired);
        // With an expired trial and runtime licensing Unavailable, the gate refuses both new
        // writes and permits.
        var gate = new JournalWriteGate(ended, LicenseRuntimeStatus.Unavailable, null);
        Assert.False(gate.CanStartWrite);
        Assert.Null(gate.TryOpenPermit(EditFormKind.Trade));
    }

    [Fact]
    public void ATamperedCopyNeitherRestartsTheTrialNorStaysTampered()
    {
        var stores = Twin();
        StartAt(stores, FirstStart);
        var copy = stores[1].Read()!;
        // XOR with 0x5A flips bits in the last byte of the file copy.
        copy[^1] ^= 0x5A;
        stores[1].Write(copy);

        // The intact registry copy keeps the original start, so the trial does not restart.
        Assert.Equal(FirstStart, StartAt(stores, FirstStart.AddDays(2)).StartedAt);
        // The file copy alone carries the trial again.
        Assert.Equal(FirstStart, StartAt([stores[1]], FirstStart.AddDays(2)).StartedAt);
    }

    [Fact]
    public void WithoutConfigurationTheStartIsUnavailableAndTheTrialDecides()
    {
        var stores = Twin();

        // The runtime factory throws if it is called, so the assertions also show that no runtime
        // is opened when the configuration is null.
        var start = LicensingStart.Open(LicensingConfiguration.Production,
            _ => throw new InvalidOperationException("No runtime opens without a configuration."),
            () => StartAt(stores, FirstStart),
            () => LicensingDecision.StartedTrial(stores, new ClockBounds(Built), FirstStart));

        Assert.Null(LicensingConfiguration.Production);
        Assert.Null(start.Runtime);
        Assert.Equal(LicenseRuntimeState.Unavailable, start.Status.State);
        Assert.True(start.OpensJournal);
        Assert.Equal(TrialPeriod.Length, start.Trial!.DaysLeft);
        Assert.True(new JournalWriteGate(start.Trial, start.Status, null).CanStartWrite);
    }

    [Fact]
    public void APermitIsOpenedConsumedAndRefusedOnceTheTrialRunsOut()
    {
        // Day 10 of the 14-day trial.
        var gate = new JournalWriteGate(TrialPeriod.Evaluate(FirstStart, FirstStart.AddDays(10), false),
            LicenseRuntimeStatus.Unavailable, null);
        // A permit is bound to a form kind and an id. The same permit is refused for id 8 and,
        // once consumed, for id 7 too.
        var permit = gate.TryOpenPermit(EditFormKind.Trade, 7);
        Assert.True(gate.CanCommit(permit, EditFormKind.Trade, 7));
        Assert.False(gate.CanCommit(permit, EditFormKind.Trade, 8));
        JournalWriteGate.Consume(permit);
        Assert.False(gate.CanCommit(permit, EditFormKind.Trade, 7));

        var watcher = new object();
        var told = 0;
        gate.Watch(watcher, _ => told++);
        var clock = new HeldClock(FirstStart.AddDays(10));
        // The trial clock's timer is due in 14 - 10 = 4 days.
        gate.StartTrialClock(clock);
        Assert.Equal(TimeSpan.FromDays(4), clock.DueIn);
        Assert.True(gate.CanStartWrite);

        clock.Now = FirstStart.AddDays(14);
        // The test moves time to day 14 and fires the held callback by hand, standing in for the
        // timer.
        clock.Fire!(null);

        Assert.False(gate.CanStartWrite);
        Assert.Equal(AccessReason.Trial, gate.Decision.Reason);
        Assert.Null(gate.TryOpenPermit(EditFormKind.Trade, 7));
        // The watcher is told once of the change to expired.
        Assert.Equal(1, told);
        // Keeps the watcher reachable until after the assertions.
        GC.KeepAlive(watcher);
    }

    [Fact]
    public void InstallerCompletionStartsTheStoreOnceAndLeavesItAfterwards()
    {
        // The store uses a folder named after the test, a test registry key, and a mutex name
        // carrying the process id.
        var store = RuntimeStore.At(Path.Combine(TestProfile.Root, nameof(InstallerCompletionStartsTheStoreOnceAndLeavesItAfterwards)),
            "Software\\Tests\\Runtime", new RuntimeProtector(null), new RuntimeMutex("Local\\TradingJournal.Tests." + Environment.ProcessId));

        Assert.True(InstallationInitializer.IsRequested(["--complete-installation"]));
        // The first run returns exit code 0 and leaves the store Ready.
        Assert.Equal(0, InstallationInitializer.Run(store));
        var started = store.Read();
        Assert.Equal(RuntimeStoreState.Ready, started.State);

        Assert.Equal(0, InstallationInitializer.Run(store));
        // A second run also returns 0, but keeps the record's transaction id, so the store is not
        // started again.
        Assert.Equal(started.Record!.TransactionId, store.Read().Record!.TransactionId);
    }

    [Fact]
    public async Task AHandshakeWithNoServerEndsWithoutAnAnswerAndAsNoConnection()
    {
        // Nothing listens on the probed port, so the request cannot connect.
        using var transport = new LicensingTransport(new Uri($"http://127.0.0.1:{FreePort()}/"), LicensingTransport.CreateHandler());
        // An empty trust list, and NoPause for any wait the call asks for.
        var call = new ActivationCall(transport, new LicensingTrust([]), new CallBudget(UnbiasedActiveClock.Instance), NoPause, Key);

        Assert.Null(await call.HandshakeAsync(TestContext.Current.CancellationToken));
        // NetworkOnly marks an attempt that found no server.
        Assert.Equal(DispatchSummary.NetworkOnly, call.Dispatches);
        Assert.Null(call.LicenseId);
    }

    [Fact]
    public async Task AHandshakeWithAServerThatRefusesEndsWithoutAnAnswer()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var served = 0;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                // Every request is answered with 403 Forbidden and counted.
                var context = await listener.GetContextAsync();
                Interlocked.Increment(ref served);
                context.Response.StatusCode = 403;
                context.Response.Close();
            }
        });
        using var transport = new LicensingTransport(new Uri($"http://127.0.0.1:{port}/"), LicensingTransport.CreateHandler());
        var call = new ActivationCall(transport, new LicensingTrust([]), new CallBudget(UnbiasedActiveClock.Instance), NoPause, Key);

        Assert.Null(await call.HandshakeAsync(TestContext.Current.CancellationToken));
        // A refusal counts as Other, not as a network failure.
        Assert.Equal(DispatchSummary.Other, call.Dispatches);
        Assert.Null(call.LicenseId);
        // Shows the request reached the listener.
        Assert.True(served > 0);
    }

    /// <summary>
    /// The key both handshake tests send.
    /// </summary>
    private const string Key = "0123ABCD-4567EF01-89ABCDEF-01234567-89ABCDEF";

    /// <summary>
    /// Finishes at once, so any pause the call asks for costs no time.
    /// </summary>
    private static Task NoPause(TimeSpan pause, CancellationToken token) => Task.CompletedTask;

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port. Disposing the probe releases it for the test to
        // use.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>A clock that stands still until moved, and holds the one timer made on it.</summary>
    private sealed class HeldClock(DateTimeOffset now) : TimeProvider
    {
        /// <summary>
        /// Moved by the test. GetUtcNow returns it unchanged.
        /// </summary>
        public DateTimeOffset Now { get; set; } = now;

        public TimerCallback? Fire { get; private set; }

        public TimeSpan DueIn { get; private set; }

        public override DateTimeOffset GetUtcNow() => Now;

        /// <summary>
        /// Records the callback and due time instead of scheduling anything. A later timer would
        /// replace the earlier one.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        {
            Fire = callback;
            DueIn = dueTime;
            return new HeldTimer();
        }

        /// <summary>
        /// Does nothing. Change reports success without rescheduling.
        /// </summary>
        private sealed class HeldTimer : ITimer
        {
            public bool Change(TimeSpan dueTime, TimeSpan period) => true;

            public void Dispose()
            {
            }

            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }
}
