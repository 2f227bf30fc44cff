/*
 * Starts the update feed stand-in (stubs/update-feed) in the test process on a free port of this
 * machine, serving stubs/update-feed/feed.json signed with the stand-in's test key.
 */
using System.Net;
using System.Net.Sockets;
using TradingJournal.Stubs.UpdateFeed;

namespace TradingJournal.Tests.App;

internal sealed class UpdateFeedStandIn : IDisposable
{
    private readonly UpdateFeedServer _server;

    public UpdateFeedStandIn()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "update-feed");
        _server = new UpdateFeedServer(
            File.ReadAllText(Path.Combine(folder, "feed.json")),
            File.ReadAllText(Path.Combine(folder, "feed-test-key.pem")));
        var port = FreePort();
        _server.Start(port);
        FeedUrl = $"http://127.0.0.1:{port}/proof/1/";
    }

    /// <summary>The feed folder the App's UpdateService is pointed at.</summary>
    public string FeedUrl { get; }

    /// <summary>A loopback address nothing listens on.</summary>
    public static string DownUrl => $"http://127.0.0.1:{FreePort()}/proof/1/";

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() => _server.Dispose();
}
