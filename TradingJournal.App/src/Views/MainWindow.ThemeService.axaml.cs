/*
 * Sets up the main window: once the generated layout is loaded, opening the window starts the
 * platform theme service, but only on platforms where that service reports support.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using System;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

/// <summary>
/// Main window. Holds the sidebar navigation + the Operações tab strip
/// + the section's content area. Constructed per-window with a
/// per-window <see cref="MainWindowViewModel"/> instance — never a
/// process-wide singleton, so two MainWindows can coexist without
/// sharing state.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Opened += OnOpenedAsync;
    }

    /// <summary>
    /// Opened uses the EventHandler signature, so this handler is async void, and the window is
    /// already shown when it runs.
    /// </summary>
    private async void OnOpenedAsync(object? _, EventArgs __)
    {
        if (PlatformThemeService.IsSupported)
        {
            await PlatformThemeService.StartAsync();
        }
    }
}
