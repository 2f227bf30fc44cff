/*
 * Stand-in for the update feed server, for local runs and tests only. It serves, on 127.0.0.1,
 * the signed per-language feed built from feed.json and signed with feed-test-key.pem, the
 * stand-in's own test key that TradingJournal.App/update-trust.json trusts.
 *
 *   dotnet run --project stubs/update-feed -- --port 5080
 *
 * Point the App at it with TRADINGJOURNAL_UPDATE_FEED=http://127.0.0.1:5080/proof/1/.
 */
using TradingJournal.Stubs.UpdateFeed;

var port = 5080;
var feedPath = Path.Combine(AppContext.BaseDirectory, "feed.json");
var keyPath = Path.Combine(AppContext.BaseDirectory, "feed-test-key.pem");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 1;
    }
}

using var server = new UpdateFeedServer(File.ReadAllText(feedPath), File.ReadAllText(keyPath));
server.Start(port);
Console.WriteLine($"Update feed stand-in on http://127.0.0.1:{port}/ (any path ending in /{{language}}.json). Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
