/*
 * The Avalonia application the UI tests run in: the program's own App, with the styles and
 * resources of App.axaml, on the headless platform. Only its start-up sequence (journal, licensing,
 * main window) is left out, so each test builds what it shows.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TradingJournal.Tests.App.HeadlessSetup))]

namespace TradingJournal.Tests.App;

public sealed class HeadlessSetup : TradingJournal.App.App
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessSetup>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void OnFrameworkInitializationCompleted()
    {
    }
}
